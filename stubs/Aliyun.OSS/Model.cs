// Stand-in for the Aliyun OSS SDK's request and result types: only the members that the library
// calls, and those the stand-in client reads.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aliyun.OSS;

public enum SignatureVersion
{
    V4
}

public class ObjectMetadata
{
    public string ContentType { get; set; }
    public long ContentLength { get; set; }
}

/// <summary>
/// Only Content is modelled here; the SDK's OssObject also exposes Key, BucketName and Metadata.
/// </summary>
public class OssObject : IDisposable
{
    public Stream Content { get; set; }

    public void Dispose()
    {
        Content?.Dispose();
    }
}

public class OssObjectSummary
{
    public string Key { get; set; }
    public string ETag { get; set; }
    public long Size { get; set; }
    public DateTime LastModified { get; set; }
}

public class ObjectListing
{
    public List<OssObjectSummary> ObjectSummaries { get; } = new();
    public List<string> CommonPrefixes { get; } = new();
    public bool IsTruncated { get; set; }
    public string NextMarker { get; set; }
}

public class ListObjectsRequest(string bucketName)
{
    public string BucketName { get; } = bucketName;
    public string Prefix { get; set; } = "";
    public string Marker { get; set; } = "";
    public string Delimiter { get; set; } = "";
    public int MaxKeys { get; set; } = 100;
}

public class DeleteObjectsRequest(string bucketName, IList<string> keys, bool quiet)
{
    public string BucketName { get; } = bucketName;
    public IList<string> Keys { get; } = keys;
    public bool Quiet { get; } = quiet;
}

public class CopyObjectRequest(string sourceBucketName, string sourceKey, string destinationBucketName, string destinationKey)
{
    public string SourceBucketName { get; } = sourceBucketName;
    public string SourceKey { get; } = sourceKey;
    public string DestinationBucketName { get; } = destinationBucketName;
    public string DestinationKey { get; } = destinationKey;
}

public class AppendObjectRequest(string bucketName, string key)
{
    public string BucketName { get; } = bucketName;
    public string Key { get; } = key;
    public ObjectMetadata ObjectMetadata { get; set; }
    public Stream Content { get; set; }
    public long Position { get; set; }
}

public class AppendObjectResult
{
    public long NextAppendPosition { get; set; }
}

public class PartETag(int partNumber, string eTag)
{
    public int PartNumber { get; } = partNumber;
    public string ETag { get; } = eTag;
}

public class InitiateMultipartUploadRequest(string bucketName, string key, ObjectMetadata objectMetadata = null)
{
    public string BucketName { get; } = bucketName;
    public string Key { get; } = key;
    public ObjectMetadata ObjectMetadata { get; } = objectMetadata;
}

public class InitiateMultipartUploadResult
{
    public string UploadId { get; set; }
}

public class UploadPartRequest(string bucketName, string key, string uploadId)
{
    public string BucketName { get; } = bucketName;
    public string Key { get; } = key;
    public string UploadId { get; } = uploadId;
    public Stream InputStream { get; set; }
    public long PartSize { get; set; }
    public int PartNumber { get; set; }
}

public class UploadPartResult
{
    public PartETag PartETag { get; set; }
}

public class CompleteMultipartUploadRequest(string bucketName, string key, string uploadId)
{
    public string BucketName { get; } = bucketName;
    public string Key { get; } = key;
    public string UploadId { get; } = uploadId;
    public List<PartETag> PartETags { get; } = new();
}

public class AbortMultipartUploadRequest(string bucketName, string key, string uploadId)
{
    public string BucketName { get; } = bucketName;
    public string Key { get; } = key;
    public string UploadId { get; } = uploadId;
}
