/*
 * Takes the last path segment of an object key or an uploaded file name.
 */
namespace GarsaNex.Util;

public static class FileHelper
{
    /// <summary>
    ///     路径最后一个"/"之后的部分；以"/"结尾的目录得到""
    /// </summary>
    public static string GetFileName(string key)
    {
        // A key with no slash gives LastIndexOf -1, so the whole key comes back.
        return key.Substring(key.LastIndexOf('/') + 1);
    }

    /// <summary>
    ///     去掉目录部分（"/"或"\"）及首尾空白
    /// </summary>
    public static string TrimFileName(string name)
    {
        // Backslashes count too, so "C:\docs\ report.pdf " gives "report.pdf".
        return name.Substring(name.LastIndexOfAny(['/', '\\']) + 1).Trim();
    }
}
