/*
 * Uploads byte arrays to object storage, builds time-limited signed download links and downloads a
 * file checked against an expected MD5. SetConfig switches the shared bucket name and the
 * library's global zone between an overseas and a domestic region, and Upload reads that bucket,
 * so SetConfig should run first. The download helpers pick their host from their own method or
 * flag, not from SetConfig.
 */
using Qiniu.Common;
using Qiniu.Http;
using Qiniu.IO;
using Qiniu.IO.Model;
using Qiniu.Util;

namespace Q.Subtitle.Common
{
    /// <summary>
    /// 文件存储器
    /// </summary>
    public class QiNiuSDK
    {
        public static string Bucket { get; set; } = "YOUR_BUCKET";

        /// <summary>
        /// 设置配置文件
        /// </summary>
        /// <param name="isEn">是除国内</param>
        public static void SetConfig(bool isEn)
        {
            if (isEn)
            {
                Bucket = "YOUR_OVERSEAS_BUCKET";
                // Config.ZONE is process-wide, so this affects every later upload through the
                // library.
                Config.ZONE = Zone.GetZone(ZoneID.US_North, false);
            }
            else
            {
                Bucket = "YOUR_BUCKET";
                Config.ZONE = Zone.GetZone(ZoneID.CN_South, false);
            }
        }

        #region 文件方法

        #region 上传数据 小文件直接上传到青牛

        /// <summary>
        /// 把数据上传到仓库
        /// </summary>
        /// <returns>key是标准文件数据，info包含错误信息</returns>
        public static HttpResult Upload(byte[] data, string key)
        {
            string accessKey = "YOUR_QINIU_ACCESS_KEY"; //密匙AccessKey
            string secretKey = "YOUR_QINIU_SECRET_KEY"; //密匙SecretKey
            Mac mac = new Mac(accessKey, secretKey);
            PutPolicy p = new PutPolicy();
            // The upload token expires 3600 seconds, one hour, after it is made.
            p.SetExpires(3600);
            // A scope of bucket:key ties the token to this one key.
            p.Scope = Bucket + ":" + key;
            string jstr = p.ToJsonString();
            string token = Auth.CreateUploadToken(mac, jstr);
            FormUploader fu = new FormUploader(false);
            return fu.UploadData(data, key, token);
        }

        #endregion

        #region 生成临时签名的url
        
        /// <summary>
        /// 需要签名的URL
        /// </summary>
        /// <returns></returns>
        public static string GetPrivateUrl(string key)
        {
            string accessKey = "YOUR_QINIU_ACCESS_KEY"; //密匙AccessKey
            string secretKey = "YOUR_QINIU_SECRET_KEY"; //密匙SecretKey
            Mac mac = new Mac(accessKey, secretKey);
            string privateUrl = "https://files-cn.example/" + key;
            // The link is signed for 3600 seconds and points at the domestic host whatever
            // SetConfig chose.
            return DownloadManager.CreateSignedUrl(mac, privateUrl, 3600);
        }

        /// <summary>
        /// 需要签名的URL
        /// </summary>
        /// <returns></returns>
        public static string GetPrivateUrl_Dog(string key)
        {
            string accessKey = "YOUR_QINIU_ACCESS_KEY"; //密匙AccessKey
            string secretKey = "YOUR_QINIU_SECRET_KEY"; //密匙SecretKey
            Mac mac = new Mac(accessKey, secretKey);
            string privateUrl = "https://files-intl.example/" + key;
            // Same as GetPrivateUrl but against the international host.
            return DownloadManager.CreateSignedUrl(mac, privateUrl, 3600);
        }
        
        #endregion

        #region 下载文件

        public static async Task  DownFile(bool isEN,string key, string savePath, string md5)
        {
            string accessKey = "YOUR_QINIU_ACCESS_KEY"; //密匙AccessKey
            string secretKey = "YOUR_QINIU_SECRET_KEY"; //密匙SecretKey
            Mac mac = new Mac(accessKey, secretKey);
            string urls="https://files-cn.example/" + key;
            // isEN chooses the host independently of SetConfig.
            if (isEN)
            {
                urls="https://files-intl.example/" + key;
            }
            string durl = DownloadManager.CreateSignedUrl(mac, urls, 3600);
            // An earlier file at savePath is removed first so it cannot be mistaken for this
            // download's output.
            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            HttpResult result = await DownloadManager.DownloadAsync(durl, savePath);
            
            // Any status other than 200 throws; a file already written is not removed here.
            if (result.Code != (int)System.Net.HttpStatusCode.OK)
            {
                
                throw new Exception("下载文件异常");
            }
            else
            {
                //通过md5校验文件
                using (QuickFileMd5 fileMd5 = new QuickFileMd5(savePath))
                {
                    //计算文件全部MD5
                    
                    if (fileMd5.FullMD5() != md5)
                    {
                        // Reached when the lowercase hex from FullMD5 differs from md5 under a
                        // case-sensitive comparison, so the expected value must be lowercase hex
                        // too.
                        throw new Exception("下载文件失败:md5");
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
