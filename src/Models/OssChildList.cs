/*
 * Child listing result: folder prefixes and file items, both start empty.
 */
using System.Collections.Generic;

namespace GarsaNex.Util.Aliyun.Oss.Models;

public class OssChildList
{
    public List<string> FolderList { get; set; } = new();
    public List<OssFileItem> FileList { get; set; } = new();
}
