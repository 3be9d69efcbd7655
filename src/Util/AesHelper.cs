using System;
using System.Security.Cryptography;
using System.Text;

namespace GarsaNex.Util;

/// <summary>
///     AES-256-CBC (PKCS7)：密钥为 key 的 UTF-8 字节的 SHA-256，密文为 Base64(16字节IV + 密文)
/// </summary>
public class AesHelper(string key)
{
    public string Decrypt(string text)
    {
        var data = Convert.FromBase64String(text);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
