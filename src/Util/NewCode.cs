/*
 * Produces random codes and timestamps. CurrentTime is the 14 digits of the local clock, and Key
 * is a fresh GUID as 32 hex characters without hyphens. GetString draws length characters from the
 * chosen alphabets through the cryptographic RandomNumberGenerator, so GetLower(4) gives four
 * lowercase letters.
 */
using System;
using System.Security.Cryptography;

namespace GarsaNex.Util;

/// <summary>
///     随机码与时间戳
/// </summary>
public static class NewCode
{
    /// <summary>
    ///     当前本地时间，精确到秒，仅数字
    /// </summary>
    public static string CurrentTime => DateTime.Now.ToString("yyyyMMddHHmmss");

    /// <summary>
    ///     每次取值都不同
    /// </summary>
    public static string Key => Guid.NewGuid().ToString("N");

    public static string GetLower(int length)
    {
        return GetString(length, true, false, false);
    }

    public static string GetString(int length, bool lower, bool upper, bool digits)
    {
        // With all three flags false the alphabet is empty, which RandomNumberGenerator.GetString
        // rejects with an ArgumentException.
        var chars = (lower ? "abcdefghijklmnopqrstuvwxyz" : "") + (upper ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "") +
                    (digits ? "0123456789" : "");
        return RandomNumberGenerator.GetString(chars, length);
    }
}
