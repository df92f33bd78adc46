/*
 * Tests QiNiuSDK's upload, its MD5-checked download and its signed private URLs, with QINIU_HOST
 * set to the stub server's base address.
 */
using System.Security.Cryptography;
using System.Text;
using Q.Subtitle.Common;

namespace Engine.Tests;

public class QiNiuTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the variable is set again before every test.
    /// </summary>
    public QiNiuTests()
    {
        Environment.SetEnvironmentVariable("QINIU_HOST", StubServer.Url);
    }

    [Fact]
    public async Task Upload_then_DownFile_checks_the_md5()
    {
        var data = Encoding.UTF8.GetBytes("subtitle data " + Guid.NewGuid());
        var key = "files/" + Guid.NewGuid().ToString("N");
        Assert.Equal(200, QiNiuSDK.Upload(data, key).Code);

        var savePath = Path.Combine(Path.GetTempPath(), key.Replace('/', '_'));
        // The expected MD5 is the lowercase hex digest of the uploaded bytes. The checks below
        // expect a wrong digest to throw with the "md5" message, and an unknown key to throw as
        // well.
        await QiNiuSDK.DownFile(false, key, savePath, Convert.ToHexString(MD5.HashData(data)).ToLower());
        Assert.Equal(data, File.ReadAllBytes(savePath));

        var ex = await Assert.ThrowsAsync<Exception>(() => QiNiuSDK.DownFile(true, key, savePath, "0123"));
        Assert.Equal("下载文件失败:md5", ex.Message);
        await Assert.ThrowsAsync<Exception>(() => QiNiuSDK.DownFile(false, "missing", savePath, "0123"));
    }

    [Theory]
    [InlineData(false, "https://files-cn.example/")]
    [InlineData(true, "https://files-intl.example/")]
    public void Private_urls_are_signed(bool dog, string domain)
    {
        var url = dog ? QiNiuSDK.GetPrivateUrl_Dog("a.bin") : QiNiuSDK.GetPrivateUrl("a.bin");
        var parts = url.Split("&token=");
        // The part before "&token=" holds the domain, the key and e=, a Unix deadline in seconds.
        Assert.Matches("^" + domain + @"a\.bin\?e=\d+$", parts[0]);
        var deadline = long.Parse(parts[0].Split("?e=")[1]);
        // The deadline must lie about one hour ahead, between 3590 s and 3600 s from now.
        Assert.InRange(deadline - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3600);
        // The token is the access key, a colon, and the HMAC-SHA1 of the URL part in base64, with
        // '+' and '/' replaced by '-' and '_'.
        var sign = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes("YOUR_QINIU_SECRET_KEY"), Encoding.UTF8.GetBytes(parts[0])))
            .Replace('+', '-').Replace('/', '_');
        Assert.Equal("YOUR_QINIU_ACCESS_KEY:" + sign, parts[1]);
    }
}
