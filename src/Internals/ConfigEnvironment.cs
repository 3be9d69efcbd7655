/*
 * Reads the AliyunOss section of appsettings.json in the application's base directory once, when
 * the singleton is first touched, and hands out one OssBucket per configured name. An unknown name
 * throws before the cache is touched. Known names are cached as Lazy values in a concurrent
 * dictionary, so racing first calls still share a single OssBucket built from that entry and the
 * common Encrypt value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GarsaNex.Util.Aliyun.Oss.Models;

namespace GarsaNex.Util.Aliyun.Oss.Internals;

/// <summary>
///     读取应用目录下 appsettings.json 的 AliyunOss 节，每个 Bucket 只创建一次
/// </summary>
internal class ConfigEnvironment
{
    public static ConfigEnvironment Instance { get; } = new();

    private readonly ConcurrentDictionary<string, Lazy<OssBucket>> buckets = new();
    private readonly OssSettings settings;

    private ConfigEnvironment()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        settings = document.RootElement.GetProperty("AliyunOss").Deserialize<OssSettings>();
    }

    public OssBucket GetBucket(string name)
    {
        var config = settings.Buckets.FirstOrDefault(x => x.Name == name)
                     ?? throw BusinessException.Get("未配置该Bucket", new { name }, "GetBucket");
        return buckets.GetOrAdd(name, _ => new Lazy<OssBucket>(() => new OssBucket(config, settings.Encrypt))).Value;
    }

    private class OssSettings
    {
        public string Encrypt { get; set; }
        public List<OssBucketConfig> Buckets { get; set; } = new();
    }
}
