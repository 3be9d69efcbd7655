using GarsaNex.Util.Aliyun.Oss.Internals;

namespace GarsaNex.Util.Aliyun.Oss;

public static class OssProvider
{
    /// <summary>
    ///     根据Bucket帐号简称获取Bucket帐户
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static OssBucket GetBucket(string name)
    {
        return ConfigEnvironment.Instance.GetBucket(name);
    }

    /// <summary>
    ///     获取指定图片访问url
    /// </summary>
    /// <param name="url"></param>
    /// <param name="style"></param>
    /// <returns></returns>
    public static string GetPictureVisitUrl(string url,
        OssPictureStyle style)
    {
        // The enum name is lower-cased into the style name, so JPG becomes "jpg".
        return GetPictureVisitUrl(url, style.ToString().ToLower());
    }

    public static string GetPictureVisitUrl(string url, string ossStyle)
    {
        // An empty or null url gives "", so a failed save never turns into a bare style query.
        if (string.IsNullOrEmpty(url))
            return "";
        return url + "?x-oss-process=style/" + ossStyle;
    }
}
