// Stand-in for the Aliyun OSS SDK's common types: only the members that the library calls.
using System;

namespace Aliyun.OSS.Common;

public class OssException : Exception
{
    public OssException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}

/// <summary>Kept as given; the stand-in makes no network calls, so none of it is used.</summary>
public class ClientConfiguration
{
    public int ConnectionTimeout { get; set; }
    public int MaxErrorRetry { get; set; }
    public Aliyun.OSS.SignatureVersion SignatureVersion { get; set; }
}
