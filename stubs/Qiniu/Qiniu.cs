// Stand-in for the Qiniu storage SDK (not served by any registry here): only the members that
// Q.Subtitle.Common.QiNiuSDK calls. Tokens and signed URLs are computed for real; uploads and
// downloads go over HTTP to the zone's host, or to QINIU_HOST (scheme and host) when it is set.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Qiniu.Common
{
    public enum ZoneID { CN_South, US_North }

    /// <summary>
    /// 存储区域：上传地址
    /// </summary>
    public class Zone
    {
        public string UpHost { get; init; } = "";

        public static Zone GetZone(ZoneID zoneId, bool useHttps)
        {
            // These upload hosts are fixed example names, while the Qiniu SDK gives each zone its
            // real upload domains.
            var host = zoneId == ZoneID.US_North ? "upload-us-north.example" : "upload-cn-south.example";
            return new Zone { UpHost = (useHttps ? "https://" : "http://") + host };
        }
    }

    public static class Config
    {
        public static Zone ZONE { get; set; } = Zone.GetZone(ZoneID.CN_South, false);

        /// <summary>
        /// QINIU_HOST 指向本机的存储替身时，替换地址的协议与主机
        /// </summary>
        internal static string Redirect(string url)
        {
            var host = Environment.GetEnvironmentVariable("QINIU_HOST");
            if (string.IsNullOrWhiteSpace(host)) return url;
            var uri = new Uri(url);
            return host.TrimEnd('/') + uri.PathAndQuery;
        }
    }
}

namespace Qiniu.Http
{
    public class HttpResult
    {
        public int Code { get; set; }
    }
}

namespace Qiniu.Util
{
    public class Mac
    {
        public Mac(string accessKey, string secretKey)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
        }

        public string AccessKey { get; }
        public string SecretKey { get; }

        /// <summary>
        /// accessKey:urlsafe-base64(HMAC-SHA1(secretKey, data))
        /// </summary>
        public string Sign(string data)
        {
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(SecretKey));
            return AccessKey + ":" + Base64.UrlSafe(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }
    }

    public static class Base64
    {
        public static string UrlSafe(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');

        public static string UrlSafe(string text) => UrlSafe(Encoding.UTF8.GetBytes(text));
    }

    public static class Auth
    {
        /// <summary>
        /// 上传凭证：accessKey:签名:encodedPolicy
        /// </summary>
        public static string CreateUploadToken(Mac mac, string putPolicyJson)
        {
            var encodedPolicy = Base64.UrlSafe(putPolicyJson);
            return mac.Sign(encodedPolicy) + ":" + encodedPolicy;
        }
    }
}

namespace Qiniu.IO.Model
{
    /// <summary>
    /// 上传策略
    /// </summary>
    public class PutPolicy
    {
        public string Scope { get; set; } = "";
        public long Deadline { get; private set; }

        public void SetExpires(int seconds)
        {
            Deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;
        }

        public string ToJsonString()
        {
            return JsonSerializer.Serialize(new { scope = Scope, deadline = Deadline });
        }
    }
}

namespace Qiniu.IO
{
    using Qiniu.Common;
    using Qiniu.Http;
    using Qiniu.Util;

    /// <summary>
    /// 表单上传
    /// </summary>
    public class FormUploader
    {
        public FormUploader(bool chunkUpload)
        {
        }

        public HttpResult UploadData(byte[] data, string key, string token)
        {
            using var client = new HttpClient();
            using var form = new MultipartFormDataContent
            {
                { new StringContent(token), "token" },
                { new StringContent(key), "key" },
                { new ByteArrayContent(data), "file", key }
            };
            using var response = client.Send(new HttpRequestMessage(HttpMethod.Post, Config.Redirect(Config.ZONE.UpHost + "/")) { Content = form });
            // Only the HTTP status code is kept; the SDK's HttpResult also carries the response
            // text.
            return new HttpResult { Code = (int)response.StatusCode };
        }
    }

    /// <summary>
    /// 私有空间下载
    /// </summary>
    public static class DownloadManager
    {
        /// <summary>
        /// url?e=deadline&amp;token=accessKey:urlsafe-base64(HMAC-SHA1(secretKey, "url?e=deadline"))
        /// </summary>
        public static string CreateSignedUrl(Mac mac, string url, int expireInSeconds)
        {
            var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expireInSeconds;
            var urlToSign = url + (url.Contains('?') ? "&" : "?") + "e=" + deadline;
            return urlToSign + "&token=" + mac.Sign(urlToSign);
        }

        public static async Task<HttpResult> DownloadAsync(string url, string saveFile)
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(Config.Redirect(url));
            if (response.IsSuccessStatusCode)
            {
                await File.WriteAllBytesAsync(saveFile, await response.Content.ReadAsByteArrayAsync());
            }
            return new HttpResult { Code = (int)response.StatusCode };
        }
    }
}
