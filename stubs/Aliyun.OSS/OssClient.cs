// Stand-in for the Aliyun OSS SDK's client and the service behind it. Each bucket is a folder under
// OSS_STUB_ROOT and each object one file in it named by the escaped key; multipart parts wait under
// .uploads/<uploadId>/. The one key pair accepted is OSS_STUB_ACCESS_KEY ("KeyID:secret").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Aliyun.OSS.Common;

namespace Aliyun.OSS;

public class OssClient
{
    private readonly string accessKeyId;
    private readonly string accessKeySecret;

    // The endpoint, configuration and region mean nothing to the local store, so they are not kept.
    public OssClient(Uri endpoint, string accessKeyId, string accessKeySecret, ClientConfiguration configuration)
    {
        this.accessKeyId = accessKeyId;
        this.accessKeySecret = accessKeySecret;
    }

    /// <summary>
    /// Empty in this stub; the SDK's SetRegion stores the region used for V4 request signing.
    /// </summary>
    public void SetRegion(string region)
    {
    }

    /// <summary>
    /// Metadata is ignored in this stub, so no content type is kept; the real service stores it as
    /// the object's Content-Type.
    /// </summary>
    public void PutObject(string bucketName, string key, Stream content, ObjectMetadata metadata = null)
    {
        var path = ObjectPath(bucketName, key);
        using var file = File.Create(path);
        content.CopyTo(file);
    }

    public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
    {
        var uploadId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(UploadPath(request.BucketName, uploadId));
        return new InitiateMultipartUploadResult { UploadId = uploadId };
    }

    public UploadPartResult UploadPart(UploadPartRequest request)
    {
        var folder = ExistingUpload(request.BucketName, request.UploadId);
        var data = new byte[request.PartSize];
        request.InputStream.ReadExactly(data);
        File.WriteAllBytes(Path.Combine(folder, request.PartNumber.ToString()), data);
        return new UploadPartResult { PartETag = new PartETag(request.PartNumber, ETag(data)) };
    }

    /// <summary>
    /// Returns nothing here, whereas the SDK returns a CompleteMultipartUploadResult.
    /// </summary>
    public void CompleteMultipartUpload(CompleteMultipartUploadRequest request)
    {
        var folder = ExistingUpload(request.BucketName, request.UploadId);
        var parts = new List<byte[]>();
        foreach (var part in request.PartETags.OrderBy(x => x.PartNumber))
        {
            var partPath = Path.Combine(folder, part.PartNumber.ToString());
            var data = File.Exists(partPath) ? File.ReadAllBytes(partPath) : null;
            if (data == null || ETag(data) != part.ETag)
                throw new OssException("InvalidPart", "Part " + part.PartNumber + " was not uploaded or its ETag does not match.");
            parts.Add(data);
        }

        File.WriteAllBytes(ObjectPath(request.BucketName, request.Key), parts.SelectMany(x => x).ToArray());
        Directory.Delete(folder, true);
    }

    public void AbortMultipartUpload(AbortMultipartUploadRequest request)
    {
        Directory.Delete(ExistingUpload(request.BucketName, request.UploadId), true);
    }

    public bool DoesObjectExist(string bucketName, string key)
    {
        return File.Exists(ObjectPath(bucketName, key));
    }

    /// <summary>
    /// Only ContentLength is filled in this stub; the SDK's metadata also carries ContentType,
    /// ETag, LastModified and more from the response headers.
    /// </summary>
    public ObjectMetadata GetObjectMetadata(string bucketName, string key)
    {
        return new ObjectMetadata { ContentLength = new FileInfo(ExistingObject(bucketName, key)).Length };
    }

    public void DeleteObject(string bucketName, string key)
    {
        File.Delete(ObjectPath(bucketName, key));
    }

    /// <summary>
    /// Quiet is ignored and nothing is returned here; the SDK returns a DeleteObjectsResult.
    /// </summary>
    public void DeleteObjects(DeleteObjectsRequest request)
    {
        if (request.Keys.Count > 1000)
            throw new OssException("MalformedXML", "At most 1000 keys can be deleted in one request.");
        foreach (var key in request.Keys)
            DeleteObject(request.BucketName, key);
    }

    public ObjectListing ListObjects(ListObjectsRequest request)
    {
        if (request.MaxKeys > 1000)
            throw new OssException("InvalidArgument", "MaxKeys must not exceed 1000.");
        var listing = new ObjectListing();
        var folder = ObjectPath(request.BucketName, "");
        var keys = Directory.GetFiles(folder).Select(x => Uri.UnescapeDataString(Path.GetFileName(x)))
            .Where(x => x.StartsWith(request.Prefix, StringComparison.Ordinal)
                        && string.CompareOrdinal(x, request.Marker) > 0)
            .OrderBy(x => x, StringComparer.Ordinal);
        var count = 0;
        string last = null;
        foreach (var key in keys)
        {
            // Keys under one common prefix are contiguous and together count as one entry.
            var prefix = CommonPrefix(key, request.Prefix, request.Delimiter);
            if (prefix == null || prefix != listing.CommonPrefixes.LastOrDefault())
            {
                if (count == request.MaxKeys)
                {
                    listing.IsTruncated = true;
                    listing.NextMarker = last;
                    break;
                }

                count++;
                if (prefix != null)
                    listing.CommonPrefixes.Add(prefix);
                else
                    listing.ObjectSummaries.Add(Summary(folder, key));
            }

            last = key;
        }

        return listing;
    }

    public OssObject GetObject(string bucketName, string key)
    {
        return new OssObject { Content = new MemoryStream(File.ReadAllBytes(ExistingObject(bucketName, key))) };
    }

    public void CopyObject(CopyObjectRequest request)
    {
        File.Copy(ExistingObject(request.SourceBucketName, request.SourceKey),
            ObjectPath(request.DestinationBucketName, request.DestinationKey), true);
    }

    public AppendObjectResult AppendObject(AppendObjectRequest request)
    {
        var path = ObjectPath(request.BucketName, request.Key);
        var length = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (request.Position != length)
            throw new OssException("PositionNotEqualToLength", "Position is not equal to file length.");
        using var file = new FileStream(path, FileMode.Append);
        request.Content.CopyTo(file);
        return new AppendObjectResult { NextAppendPosition = file.Length };
    }

    //==============store========================

    private static string CommonPrefix(string key, string prefix, string delimiter)
    {
        var n = delimiter == "" ? -1 : key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
        return n < 0 ? null : key.Substring(0, n + delimiter.Length);
    }

    private static OssObjectSummary Summary(string folder, string key)
    {
        var path = Path.Combine(folder, Uri.EscapeDataString(key));
        var data = File.ReadAllBytes(path);
        return new OssObjectSummary
        {
            Key = key, ETag = ETag(data), Size = data.Length, LastModified = File.GetLastWriteTimeUtc(path)
        };
    }

    private static string ETag(byte[] data)
    {
        return "\"" + Convert.ToHexString(MD5.HashData(data)) + "\"";
    }

    /// <summary>Checks the key pair, as the service does for every call, and makes the bucket's folder.</summary>
    private string ObjectPath(string bucketName, string key)
    {
        var pair = (Environment.GetEnvironmentVariable("OSS_STUB_ACCESS_KEY") ?? "").Split(':', 2);
        if (pair[0] != accessKeyId)
            throw new OssException("InvalidAccessKeyId", "The OSS Access Key Id you provided does not exist.");
        if (pair.Length < 2 || pair[1] != accessKeySecret)
            throw new OssException("SignatureDoesNotMatch", "The request signature does not match.");
        var folder = Path.Combine(Environment.GetEnvironmentVariable("OSS_STUB_ROOT"), bucketName);
        Directory.CreateDirectory(folder);
        return key == "" ? folder : Path.Combine(folder, Uri.EscapeDataString(key));
    }

    private string ExistingObject(string bucketName, string key)
    {
        var path = ObjectPath(bucketName, key);
        return File.Exists(path) ? path : throw new OssException("NoSuchKey", "The specified key does not exist.");
    }

    private string UploadPath(string bucketName, string uploadId)
    {
        return Path.Combine(ObjectPath(bucketName, ""), ".uploads", uploadId);
    }

    private string ExistingUpload(string bucketName, string uploadId)
    {
        var folder = UploadPath(bucketName, uploadId);
        return Directory.Exists(folder) ? folder : throw new OssException("NoSuchUpload", "The specified upload does not exist.");
    }
}
