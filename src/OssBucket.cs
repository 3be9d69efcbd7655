/*
 * Wraps one Aliyun OSS bucket. The constructor decrypts the access secret and builds a shared
 * OssClient, and each upload, read, list, copy, delete and append method calls a client with the
 * configured bucket name. Upload methods first pass the stream through Rewind, then pick a client
 * through GetClient, which reuses the shared one only for the default timeout and retry pair. List
 * methods page through ListObjects, feeding each reply's NextMarker into the next request until
 * IsTruncated is false. Failures are mostly rethrown as BusinessException carrying the bucket name
 * and path, while GetObjectStream returns null for a missing key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using GarsaNex.Util.Aliyun.Oss.Models;

namespace GarsaNex.Util.Aliyun.Oss;

public class OssBucket
{
    /// <summary>
    /// Holds the secret after decryption. NewOssClient reads it, so it must be set before any
    /// client is built.
    /// </summary>
    private string KeySecret;

    /// <summary>
    /// Built once with the default timeout and retry. The read, list, delete, copy and append
    /// methods use it directly, and uploads reach it only through GetClient.
    /// </summary>
    private OssClient ossClient;

    public OssBucket(OssBucketConfig bucketInfo, string encrypt)
    {
        BucketInfo = bucketInfo;
        // The config holds the secret encrypted, and it is decrypted here with an AesHelper made
        // from the encrypt argument. This must run before NewOssClient, which reads both
        // BucketInfo and KeySecret.
        KeySecret = new AesHelper(encrypt).Decrypt(bucketInfo.KeySecret);
        ossClient = NewOssClient();
    }

    internal OssBucketConfig BucketInfo { get; set; }

    public OssBucketConfig GetBucketInfo()
    {
        return BucketInfo;
    }

    /// <summary>
    /// With the default arguments this returns the shared client. Any other pair yields a new
    /// client on each call.
    /// </summary>
    public OssClient GetOssClient(int timeoutSeconds = DEFAULT_TIMEOUT_SECONDS, int maxErrorRetry = DEFAULT_MAX_ERROR_RETRY) => GetClient(timeoutSeconds, maxErrorRetry);

    public string GetPathUrl(string path)
    {
        // Plain concatenation with no escaping or slash trimming, so a path starting with "/"
        // gives a double slash.
        return BucketInfo.BucketUrl + "/" + path;
    }

    /// <summary>
    ///     保存stream到OSS存储
    /// </summary>
    /// <param name="path"></param>
    /// <param name="stream"></param>
    /// <returns></returns>
    public string PutObject(string path, Stream stream, int timeoutSeconds = DEFAULT_TIMEOUT_SECONDS, int maxErrorRetry = DEFAULT_MAX_ERROR_RETRY, string contentType = "")
    {
        // A non-seekable stream is copied to memory here, so the SDK always reads from position 0.
        stream = Rewind(stream);
        // This local shadows the field and is a fresh client whenever the caller passes a
        // non-default timeout or retry.
        var ossClient = GetClient(timeoutSeconds, maxErrorRetry);
        // An empty content type uses the overload without metadata, leaving the content type to
        // the SDK or service.
        if (contentType == "")
            ossClient.PutObject(BucketInfo.BucketName, path, stream);
        else
            ossClient.PutObject(BucketInfo.BucketName, path, stream, new ObjectMetadata { ContentType = contentType });
        // The URL is built from BucketUrl, not from anything in the SDK response.
        return BucketInfo.BucketUrl + "/" + path;
    }

    /// <summary>
    ///     保存超大文件，支持最大50TB
    /// </summary>
    /// <param name="path"></param>
    /// <param name="stream"></param>
    /// <returns></returns>
    public string PutBigObject(string path, Stream stream, int timeoutSeconds = DEFAULT_TIMEOUT_SECONDS, int maxErrorRetry = DEFAULT_MAX_ERROR_RETRY, string contentType = "")
    {
        // The part loop seeks to each part start and reads stream.Length, so the stream must be
        // seekable after Rewind.
        stream = Rewind(stream);
        var ossClient = GetClient(timeoutSeconds, maxErrorRetry);
        string uploadId;
        // The two branches differ only in the metadata given to InitiateMultipartUpload. The
        // returned UploadId ties every later part, complete and abort call to this upload.
        try
        {
            if (contentType == "")
            {
                var initiateUploadRequest = new InitiateMultipartUploadRequest(BucketInfo.BucketName, path);
                var initiateUploadResult = ossClient.InitiateMultipartUpload(initiateUploadRequest);
                uploadId = initiateUploadResult.UploadId;
            }
            else
            {
                var initiateUploadRequest = new InitiateMultipartUploadRequest(BucketInfo.BucketName, path, new ObjectMetadata { ContentType = contentType });
                var initiateUploadResult = ossClient.InitiateMultipartUpload(initiateUploadRequest);
                uploadId = initiateUploadResult.UploadId;
            }
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "初始化分片上传失败", new { BucketInfo.BucketName, path }, "PutBigObject");
        }

        // Part size in bytes. For example, a 5,000,000-byte stream gives 5,000,000 / 2,048,000 = 2
        // with remainder 904,000, so partCount becomes 3 and the last part starts at 4,096,000
        // with 904,000 bytes.
        var partsize = 2048000;
        // For an empty stream partCount is 0, so no part is uploaded before the complete call.
        var fileSize = stream.Length;
        // 计算分几片
        var partCount = fileSize / partsize;
        if (fileSize % partsize != 0) partCount = partCount + 1;
        // 保存上传的分片ETag
        var partETags = new List<PartETag>();
        try
        {
            for (var i = 0; i < partCount; i++)
            {
                // The long cast keeps the offset from overflowing int, which would otherwise
                // happen from part index 1,049 on.
                var partStart = (long)partsize * i;
                // Every part reads from the same stream object, so the position must be set before
                // each UploadPart. PartSize then limits how much the SDK reads from there.
                stream.Seek(partStart, SeekOrigin.Begin);
                // Every part except the last gets the full partsize, and the last gets the bytes
                // that remain.
                var pSize = partsize < fileSize - partStart ? partsize : fileSize - partStart;
                // Part numbers start at 1, so loop index i is sent as i + 1.
                var uploadPartRequest = new UploadPartRequest(BucketInfo.BucketName, path, uploadId)
                {
                    InputStream = stream,
                    PartSize = pSize,
                    PartNumber = i + 1
                };

                // Each result's PartETag is collected in order, because CompleteMultipartUpload
                // needs all of them.
                var uploadPartResult = ossClient.UploadPart(uploadPartRequest);
                // 将返回的PartETag保存到列表中。
                partETags.Add(uploadPartResult.PartETag);
            }
        }
        catch (Exception ex)
        {
            // Aborting releases the parts already stored under uploadId. AbortMultipartUpload
            // swallows its own errors, so this failure is the one rethrown.
            AbortMultipartUpload(ossClient, path, uploadId);
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "上传分片失败", new { BucketInfo.BucketName, path }, "PutBigObject");
        }

        try
        {
            var completeMultipartUploadRequest =
                new CompleteMultipartUploadRequest(BucketInfo.BucketName, path, uploadId);
            // Parts are listed in upload order, which matches ascending part numbers.
            foreach (var partEtag in partETags)
                completeMultipartUploadRequest.PartETags.Add(partEtag);
            ossClient.CompleteMultipartUpload(completeMultipartUploadRequest);
        }
        catch (Exception ex)
        {
            // Same cleanup as for a failed part, so a failed merge does not leave stored parts
            // behind.
            AbortMultipartUpload(ossClient, path, uploadId);
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "合并分片失败", new { BucketInfo.BucketName, path }, "PutBigObject");
        }

        return BucketInfo.BucketUrl + "/" + path;
    }

    /// <summary>
    ///     检查文件是否存在
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public bool FileExist(string path)
    {
        try
        {
            // Uses the shared client with the default timeout and retry.
            return ossClient.DoesObjectExist(BucketInfo.BucketName, path);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "验证文件是否存在失败", new { BucketInfo.BucketName, path }, "FileExist");
        }
    }

    /// <summary>
    ///     获取文件的大小
    /// </summary>
    /// <param name="path"></param>
    /// <returns>字节大小</returns>
    public long GetFileSize(string path)
    {
        try
        {
            // Reads ContentLength from a metadata request, so no object body is downloaded.
            return ossClient.GetObjectMetadata(BucketInfo.BucketName, path).ContentLength;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "获取文件大小失败", new { BucketInfo.BucketName, path }, "GetFileSize");
        }
    }

    /// <summary>
    ///     删除文件
    /// </summary>
    /// <param name="path"></param>
    public void DeleteObject(string path)
    {
        try
        {
            ossClient.DeleteObject(BucketInfo.BucketName, path);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "删除文件失败", new { BucketInfo.BucketName, path }, "DeleteObject");
        }
    }

    /// <summary>
    ///     按照前缀列出文件列表
    /// </summary>
    /// <param name="prefix"></param>
    /// <returns></returns>
    public List<string> GetFilePathList(string prefix, int maxCount)
    {
        var pathList = new List<string>();
        try
        {
            var marker = "";
            // Each request asks only for what is still missing, capped at 1000 per page. For
            // example, maxCount 2500 asks for 1000, 1000 and then 500 keys, and a maxCount of 0 or
            // less skips the loop and returns an empty list.
            while (pathList.Count < maxCount)
            {
                var listObjectsRequest = new ListObjectsRequest(BucketInfo.BucketName) { MaxKeys = Math.Min(1000, maxCount - pathList.Count) };
                // An empty prefix lists the whole bucket, and an empty marker starts from the
                // first key.
                if (prefix != "")
                    listObjectsRequest.Prefix = prefix;
                if (marker != "")
                    listObjectsRequest.Marker = marker;
                var objectListing = ossClient.ListObjects(listObjectsRequest);
                pathList.AddRange(objectListing.ObjectSummaries.Select(x => x.Key));
                // The marker from this page makes the next request resume after the last key
                // returned.
                marker = objectListing.NextMarker;
                // Stops as soon as the bucket has no more keys, even if fewer than maxCount were
                // found.
                if (!objectListing.IsTruncated)
                    break;
            }

            return pathList;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "按前缀列举文件路径失败", new { BucketInfo.BucketName, prefix, maxCount }, "GetFilePathList");
        }
    }

    /// <summary>
    ///     根据（目录）前缀获取OSS文件列表
    /// </summary>
    /// <param name="prefix"></param>
    /// <returns></returns>
    public List<OssFileItem> GetFileListByPrefix(string prefix = "")
    {
        var items = new List<OssFileItem>();
        try
        {
            var marker = "";
            while (true)
            {
                // Reads every page with no upper bound, so the whole matching listing is held in
                // memory.
                var listObjectsRequest = new ListObjectsRequest(BucketInfo.BucketName) { MaxKeys = 1000 };
                if (prefix != "")
                    listObjectsRequest.Prefix = prefix;
                if (marker != "")
                    listObjectsRequest.Marker = marker;
                var objectListing = ossClient.ListObjects(listObjectsRequest);
                // Timestamp is LastModified converted to the server's local time before
                // formatting.
                items.AddRange(objectListing.ObjectSummaries.Select(file => new OssFileItem
                {
                    ETag = file.ETag,
                    Name = FileHelper.GetFileName(file.Key),
                    Path = file.Key,
                    Url = BucketInfo.BucketUrl + "/" + file.Key,
                    Size = file.Size,
                    Timestamp = DateHelper.GetDateString(file.LastModified.ToLocalTime())
                }).Where(x => x.Name != "").ToList()); //过滤掉目录：阿里云OSS目录上传时是`空文件`
                marker = objectListing.NextMarker;
                if (!objectListing.IsTruncated)
                    break;
            }

            return items;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "根据路径前缀分页查询文件列表失败", new { BucketInfo.BucketName, prefix }, "GetFileListByPrefix");
        }
    }

    /// <summary>
    ///     列出所有以prefix开头的key
    ///     内部实现默认迭代器，按批次自动读取
    /// </summary>
    /// <param name="prefix"></param>
    /// <returns></returns>
    public List<string> GetKeyListByPrefix(string prefix = "")
    {
        var keyList = new List<string>();
        try
        {
            var marker = "";
            while (true)
            {
                // Same paging as GetFileListByPrefix, but it keeps raw keys, including those
                // GetFileListByPrefix drops for an empty file name.
                var listObjectsRequest = new ListObjectsRequest(BucketInfo.BucketName) { MaxKeys = 1000 };
                if (prefix != "")
                    listObjectsRequest.Prefix = prefix;
                if (marker != "")
                    listObjectsRequest.Marker = marker;
                var objectListing = ossClient.ListObjects(listObjectsRequest);
                keyList.AddRange(objectListing.ObjectSummaries.Select(x => x.Key));
                marker = objectListing.NextMarker;
                if (!objectListing.IsTruncated)
                    break;
            }

            return keyList;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "按前缀列举对象失败", new { BucketInfo.BucketName, prefix }, "GetKeyListByPrefix");
        }
    }

    /// <summary>
    ///     根据指定路径（path）获取MemoryStream
    /// </summary>
    /// <param name="path"></param>
    public MemoryStream GetObjectStream(string path)
    {
        try
        {
            // The response is disposed when the method exits, which is why the content is copied
            // to memory first.
            using var data = ossClient.GetObject(BucketInfo.BucketName, path);
            var memoryStream = new MemoryStream();
            data.Content.CopyTo(memoryStream);
            // Rewound so the caller reads from the start.
            memoryStream.Position = 0;
            return memoryStream;
        }
        catch (OssException ex) when (ex.ErrorCode == "NoSuchKey")
        {
            // A missing key returns null instead of throwing, while any other OSS error is wrapped
            // below.
            return null;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "读取文件失败", new { BucketInfo.BucketName, path }, "GetObjectStream");
        }
    }

    /// <summary>
    ///     读取OSS上的json/txt等utf-8文本：按 path 取对象，避免
    ///     BucketUrl 带协议与 OSS 默认域名不一致时误拼 URL。
    /// </summary>
    public string GetTextObject(string path)
    {
        // A missing object reads as an empty string, the same as an empty object.
        using var mem = GetObjectStream(path);
        if (mem == null) return "";
        using var sr = new StreamReader(mem, System.Text.Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>
    ///     写入UTF-8文本对象（默认 text/plain），供 JSON 等走统一 OSS 客户端。
    /// </summary>
    public string PutTextObject(string path, string content, string contentType = "text/plain; charset=utf-8")
    {
        // Passing the default timeout and retry makes PutObject use the shared client. The
        // MemoryStream is seekable, so Rewind only resets its position.
        using var mem = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        return PutObject(path, mem, DEFAULT_TIMEOUT_SECONDS, DEFAULT_MAX_ERROR_RETRY, contentType);
    }

    /// <summary>
    ///     服务端复制对象（同 Bucket），无需把文件流拉回应用服务器。
    ///     返回目标对象的完整 URL。
    /// </summary>
    public string CopyObject(string sourcePath, string targetPath)
    {
        try
        {
            // Source and target are both in this bucket, and the copy happens on the OSS side.
            var req = new CopyObjectRequest(BucketInfo.BucketName, sourcePath, BucketInfo.BucketName, targetPath);
            ossClient.CopyObject(req);
            return BucketInfo.BucketUrl + "/" + targetPath;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "复制文件失败", new { BucketInfo.BucketName, sourcePath, targetPath }, "CopyObject");
        }
    }

    /// <summary>
    ///     批量删除对象（单批最多 1000 个 key）
    /// </summary>
    public void DeleteObjects(List<string> pathList)
    {
        // An empty list makes no request.
        if (pathList.Count == 0) return;
        try
        {
            // Chunk splits the keys into batches of at most 1000, one request each, so 2500 keys
            // give 1000, 1000 and 500. If a later batch fails, earlier batches are already deleted
            // and the error reports only the total count.
            foreach (var batch in pathList.Chunk(1000))
            {
                ossClient.DeleteObjects(new DeleteObjectsRequest(
                    BucketInfo.BucketName,
                    batch.ToList(),
                    true));
            }
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "批量删除文件失败", new { BucketInfo.BucketName, pathCount = pathList.Count }, "DeleteObjects");
        }
    }

    /// <summary>
    ///     列出子目录与文件
    /// </summary>
    public OssChildList GetChildListByPrefix(string prefix = "")
    {
        var result = new OssChildList();
        try
        {
            var marker = "";
            while (true)
            {
                // Delimiter "/" makes OSS fold keys below the next slash after the prefix into
                // CommonPrefixes. For example, prefix "a/" with keys "a/x.txt" and "a/b/y.txt"
                // gives folder "a/b/" and file "a/x.txt".
                var listObjectsRequest = new ListObjectsRequest(BucketInfo.BucketName) { Delimiter = "/", MaxKeys = 1000 };
                if (prefix != "")
                    listObjectsRequest.Prefix = prefix;
                if (marker != "")
                    listObjectsRequest.Marker = marker;
                var objectListing = ossClient.ListObjects(listObjectsRequest);
                // Both lists grow page by page across markers.
                result.FolderList.AddRange(objectListing.CommonPrefixes);
                result.FileList.AddRange(objectListing.ObjectSummaries.Select(file => new OssFileItem
                {
                    ETag = file.ETag,
                    Name = FileHelper.GetFileName(file.Key),
                    Path = file.Key,
                    Url = BucketInfo.BucketUrl + "/" + file.Key,
                    Size = file.Size,
                    Timestamp = DateHelper.GetDateString(file.LastModified.ToLocalTime())
                }).Where(x => x.Name != "").ToList());
                marker = objectListing.NextMarker;
                if (!objectListing.IsTruncated)
                    break;
            }

            return result;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "列举目录内容失败", new { BucketInfo.BucketName, prefix }, "GetChildListByPrefix");
        }
    }

    /// <summary>
    ///     向对象末尾追加内容（若不存在则创建）。用于调试一类追加日志；对同一 key 的并发追加不要期待原子顺序一致。
    /// </summary>
    /// <returns>本次写入后的 NextAppendPosition（字节）</returns>
    public long AppendObject(string path, string content, string contentType = "text/plain; charset=utf-8")
    {
        try
        {
            // The append position must equal the object's current length, which is the existing
            // length or 0 for a new object. The existence check, metadata read and append are
            // three separate requests.
            var position = ossClient.DoesObjectExist(BucketInfo.BucketName, path)
                ? ossClient.GetObjectMetadata(BucketInfo.BucketName, path).ContentLength
                : 0L;
            using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
            var req = new AppendObjectRequest(BucketInfo.BucketName, path)
            {
                ObjectMetadata = new ObjectMetadata { ContentType = contentType },
                Content = ms,
                Position = position
            };
            // NextAppendPosition is the length after this write and the position the next append
            // must use.
            var res = ossClient.AppendObject(req);
            return res.NextAppendPosition;
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "追加写入文件失败", new { BucketInfo.BucketName, path }, "AppendObject");
        }
    }

    //==============以下为内部调用方法========================

    // 非可 Seek 的流（如 ASP.NET Core multipart 上传时的非 seek 流）无法直接定位。
    // 用内存副本承接即可。
    private static Stream Rewind(Stream stream)
    {
        // A seekable stream is reused as is, moved back to 0 so bytes the caller already read are
        // still uploaded.
        if (stream.CanSeek)
        {
            stream.Position = 0;
            return stream;
        }

        // The whole content is buffered in memory, which for PutBigObject means the entire file.
        var copy = new MemoryStream();
        stream.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    /// <summary>
    /// Best effort only: any error is swallowed so the caller's original exception survives.
    /// </summary>
    private void AbortMultipartUpload(OssClient client, string path, string uploadId)
    {
        try
        {
            client.AbortMultipartUpload(new AbortMultipartUploadRequest(BucketInfo.BucketName, path, uploadId));
        }
        catch
        {
        }
    }

    private OssClient GetClient(int timeoutSeconds, int maxErrorRetry)
    {
        // Only the exact default pair gets the shared client. Any other values build a new client,
        // with its own configuration, on every call.
        if (timeoutSeconds == DEFAULT_TIMEOUT_SECONDS && maxErrorRetry == DEFAULT_MAX_ERROR_RETRY)
            return ossClient;
        return NewOssClient(timeoutSeconds, maxErrorRetry);
    }

    private OssClient NewOssClient(int timeoutSeconds = DEFAULT_TIMEOUT_SECONDS, int maxErrorRetry = DEFAULT_MAX_ERROR_RETRY)
    {
        // ConnectionTimeout is in milliseconds, hence the factor of 1000, so 10 seconds becomes
        // 10000.
        var conf = new ClientConfiguration
        {
            ConnectionTimeout = timeoutSeconds * 1000,
            MaxErrorRetry = maxErrorRetry,
            SignatureVersion = SignatureVersion.V4
        };
        // 访问端点按 Bucket 所在 Region 拼接外网域名，并传入 Region 以保证与 SDK 解析一致。
        var ossClient = new OssClient(new Uri("https://oss-" + BucketInfo.Region + ".aliyuncs.com"),
            BucketInfo.KeyID, KeySecret, conf);
        // V4 signing includes the region, so the region set here comes from the same
        // BucketInfo.Region used to build the endpoint.
        ossClient.SetRegion(BucketInfo.Region);
        return ossClient;
    }

    /// <summary>
    /// Used as default argument values, and GetClient compares against them to decide whether to
    /// return the shared client.
    /// </summary>
    private const int DEFAULT_TIMEOUT_SECONDS = 10; // 默认10秒
    private const int DEFAULT_MAX_ERROR_RETRY = 3; // 默认重试3次
}
