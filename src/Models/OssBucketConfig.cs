namespace GarsaNex.Util.Aliyun.Oss.Models;

public class OssBucketConfig
{
    /// <summary>
    ///     Bucket帐号简称，OssProvider.GetBucket 按此查找
    /// </summary>
    public string Name { get; set; }

    public string BucketName { get; set; }
    public string Region { get; set; }
    public string KeyID { get; set; }

    /// <summary>
    ///     加密保存的密钥，使用配置的 Encrypt 解密
    /// </summary>
    public string KeySecret { get; set; }

    public string BucketUrl { get; set; }
}
