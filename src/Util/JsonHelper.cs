using System.Text.Json;

namespace GarsaNex.Util;

public static class JsonHelper
{
    /// <summary>
    ///     缩进格式
    /// </summary>
    public static readonly JsonSerializerOptions DocumentOptions = new() { WriteIndented = true };

    /// <summary>
    ///     options 为 null 时使用默认设置
    /// </summary>
    public static string Serialize(object data, JsonSerializerOptions options)
    {
        return JsonSerializer.Serialize(data, options);
    }
}
