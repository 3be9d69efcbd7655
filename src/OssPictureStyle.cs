namespace GarsaNex.Util.Aliyun.Oss;

/// <summary>
///     图片样式，名称小写后即 OSS 样式名
/// </summary>
public enum OssPictureStyle
{
    JPG,
    AVATAR,
    THUMB,
    BANNER
}
