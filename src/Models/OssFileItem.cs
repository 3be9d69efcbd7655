/*
 * One listed object: its key (Path), last segment (Name), public Url, byte Size and formatted
 * Timestamp.
 */
namespace GarsaNex.Util.Aliyun.Oss.Models;

public class OssFileItem
{
    public string ETag { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string Url { get; set; }
    public long Size { get; set; }
    public string Timestamp { get; set; }
}
