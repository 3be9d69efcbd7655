/*
 * Adds naming and content-type rules on top of an OssBucket. String, JSON, file and image saves
 * pick a key, either a generated random path or one ending in the given file name, pass it to the
 * bucket's PutObject or PutBigObject, and return the bucket URL. Read helpers forward to the
 * bucket or build URLs from BucketUrl, and GetPath turns such a URL back into a key. URL-based
 * saves download through HttpClientProvider and return "" on any failure, and the image methods
 * add an OSS style query through OssProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarsaNex.Util.Aliyun.Oss.Models;

namespace GarsaNex.Util.Aliyun.Oss;

public class OssDataBucket
{
    /// <summary>
    /// Settable, so calls made after a swap go to the new bucket.
    /// </summary>
    public OssBucket Bucket { get; set; }

    public OssDataBucket(OssBucket bucket)
    {
        Bucket = bucket;
    }

    /// <summary>
    ///     保存指定字符串到OSS存储
    /// </summary>
    /// <param name="content">字符串内容</param>
    /// <param name="ext">扩展名</param>
    /// <param name="path">保存路径，如果路径为空将生成随机路径</param>
    /// <returns>返回文件路径</returns>
    public string SaveString(string content, string ext = "", string path = "")
    {
        // An empty path gets a generated key with ext appended. A given path is used as is,
        // without adding ext.
        if (path == "")
            path = GetNewFilePath(ext);

        try
        {
            // Matching is exact and case-sensitive against the lowercase constants. "TXT" or "xml"
            // falls to the default arm with an empty content type, which makes PutObject omit
            // metadata.
            return ext switch
            {
                TXT => Bucket.PutObject(path, GetStream.FromString(content), contentType: "text/plain; charset=utf-8"),
                HTML => Bucket.PutObject(path, GetStream.FromString(content), contentType: "text/html; charset=utf-8"),
                JSON => Bucket.PutObject(path, GetStream.FromString(content), contentType: "application/json; charset=utf-8"),
                _ => Bucket.PutObject(path, GetStream.FromString(content), contentType: "")
            };
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "保存String到OSS失败", new { Bucket.BucketInfo.BucketName, path, contentLength = content.Length }, "SaveString");
        }
    }

    /// <summary>
    ///     保存文本字符串
    /// </summary>
    /// <param name="textString"></param>
    /// <param name="path">保存路径，如果路径为空将生成随机路径</param>
    /// <returns></returns>
    public string SaveTextString(string textString, string path = "")
    {
        return SaveString(textString, TXT, path);
    }

    /// <summary>
    ///     保存htmlstring
    /// </summary>
    /// <param name="htmlString"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public string SaveHtmlString(string htmlString, string path = "")
    {
        return SaveString(htmlString, HTML, path);
    }

    /// <summary>
    ///     保存jsonstring
    /// </summary>
    /// <param name="jsonString"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public string SaveJsonString(string jsonString, string path = "")
    {
        return SaveString(jsonString, JSON, path);
    }

    /// <summary>
    ///     保存对象为jsonstring
    /// </summary>
    /// <param name="data"></param>
    /// <param name="formatting"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public string SaveJson(object data, bool formatting = false, string path = "")
    {
        // When formatting is true JsonHelper.DocumentOptions is passed, and otherwise null goes to
        // the serializer.
        return SaveString(JsonHelper.Serialize(data, formatting ? JsonHelper.DocumentOptions : null), JSON, path);
    }

    /// <summary>
    ///     保存指定文件流到OSS存储
    ///     路径参照 GetNewPathByFileName
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="name"></param>
    /// <returns>返回文件路径</returns>
    public string SaveFile(Stream stream, string name)
    {
        // Runs outside the try, so an empty name throws its own BusinessException without the
        // save-failure wrapping.
        var path = GetNewPathByFileName(name);
        try
        {
            // No timeout or retry is passed, so PutObject goes through the shared client with no
            // content type.
            return Bucket.PutObject(path, stream);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "保存文件到OSS失败", new { Bucket.BucketInfo.BucketName, path }, "SaveFile");
        }
    }

    /// <summary>
    ///     保存超大文件，支持最大50TB
    ///     路径参照 GetNewPathByFileName
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public string SaveBigFile(Stream stream, string name)
    {
        var path = GetNewPathByFileName(name);
        try
        {
            // PutBigObject copies a non-seekable stream fully into memory before sending the
            // parts.
            return Bucket.PutBigObject(path, stream);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "保存超大文件到OSS失败", new { Bucket.BucketInfo.BucketName, path }, "SaveBigFile");
        }
    }


    /// <summary>
    ///     保存匿名文件流到OSS存储
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="ext">扩展名（非必须）</param>
    /// <returns>返回文件路径</returns>
    public string SaveAnonymousFile(Stream stream, string ext = "")
    {
        var path = GetNewFilePath(ext);
        try
        {
            // The key carries no extension when ext is empty, and no content type is sent.
            return Bucket.PutObject(path, stream);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "保存匿名文件到OSS失败", new { Bucket.BucketInfo.BucketName, path }, "SaveAnonymousFile");
        }
    }

    /// <summary>
    ///     保存超大匿名文件流到OSS存储
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="ext">扩展名（非必须）</param>
    /// <returns>返回文件路径</returns>
    public string SaveBigAnonymousFile(Stream stream, string ext = "")
    {
        var path = GetNewFilePath(ext);
        try
        {
            return Bucket.PutBigObject(path, stream);
        }
        catch (Exception ex)
        {
            throw BusinessException.Get(ex).Add(ExceptionInfoType.System, "保存超大的匿名文件到OSS失败", new { Bucket.BucketInfo.BucketName, path }, "SaveBigAnonymousFile");
        }
    }

    /// <summary>
    ///     根据Url保存为匿名文件
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public async Task<string> SaveAnonymousFileUrlAsync(string url)
    {
        // An empty url, an empty download and any exception from the download or the save all end
        // in "".
        if (url != "")
            //下载文件
            try
            {
                // Buffers the entire download in memory, then saves it with no extension.
                var buffer = await new HttpClientProvider(0).GetBufferAsync(url);
                if (buffer.Length != 0)
                    return SaveAnonymousFile(new MemoryStream(buffer));
            }
            catch
            {
            }

        return "";
    }

    /// <summary>
    ///     根据随机numstring生成新的文件保存路径
    /// </summary>
    /// <param name="ext">扩展名（非必须）</param>
    /// <returns></returns>
    protected virtual string GetNewFilePath(string ext = "")
    {
        // Builds three slash-separated segments from NewCode.GetLower(4), NewCode.CurrentTime and
        // NewCode.GetString with 12 and the given flags. It is virtual, so a subclass changes the
        // layout for every save that needs a generated path.
        var path = $"{NewCode.GetLower(4)}/{NewCode.CurrentTime}/{NewCode.GetString(12, true, false, true)}";
        if (ext != "")
            path = path + "." + ext;
        return path;
    }

    /// <summary>
    ///     使用文件原名作为文件名（最后一节部分）
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    protected virtual string GetNewPathByFileName(string fileName)
    {
        // Rejects only the empty string. The last segment is the name after
        // FileHelper.TrimFileName, so the stored key keeps the original file name.
        if (fileName == "")
            throw BusinessException.Get("文件名不能为空", null, "GetNewPathByFileName");
        return $"{NewCode.GetLower(4)}/{NewCode.CurrentTime}/{FileHelper.TrimFileName(fileName)}";
    }


    /// <summary>
    ///     校验文件是否存在
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public bool FileExist(string path)
    {
        return Bucket.FileExist(path);
    }

    /// <summary>
    ///     获取文件大小
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public long GetFileSize(string path)
    {
        return Bucket.GetFileSize(path);
    }

    /// <summary>
    ///     通过JsonPath获取Json字符串
    /// </summary>
    /// <param name="jsonPath"></param>
    /// <returns></returns>
    public async Task<string> GetJsonStringAsync(string jsonPath)
    {
        // Fetches over HTTP from the bucket URL rather than through the OssClient, so the object
        // must be readable at that URL. A "ts" query parameter taken from NewCode.Key is appended
        // on each call.
        return await new HttpClientProvider(0).GetAsync(GetUrl(jsonPath) + "?ts=" + NewCode.Key);
    }

    /// <summary>
    ///     通过path获取对象的访问url
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public string GetUrl(string path)
    {
        // Same concatenation as OssBucket.GetPathUrl.
        return Bucket.BucketInfo.BucketUrl + "/" + path;
    }

    public string GetPath(string url)
    {
        // Drops any query string first, such as an image style added by GetPictureVisitUrl.
        var n = url.IndexOf('?');
        url = n < 0
            ? url
            : url.Substring(0, n);

        // Removes BucketUrl plus "/" wherever it occurs. For example, BucketUrl +
        // "/a/b.jpg?x-oss-process=style/jpg" becomes "a/b.jpg", while a URL under another host
        // comes back unchanged apart from the dropped query.
        return url.Replace(Bucket.BucketInfo.BucketUrl + "/", "");
    }


    /// <summary>
    ///     根据prefix目录获取文件列表
    /// </summary>
    /// <returns></returns>
    public List<OssFileItem> GetFileListByPrefix(string prefix = "")
    {
        return Bucket.GetFileListByPrefix(prefix);
    }

    /// <summary>
    ///     根据prefix目录获取path列表
    /// </summary>
    /// <returns></returns>
    public List<string> GetFilePathListByPrefix(string prefix = "")
    {
        // Built from the filtered file list, so keys with an empty file name are absent here.
        return GetFileListByPrefix(prefix).Select(x => x.Path).ToList();
    }

    /// <summary>
    ///     根据prefix目录获取url列表
    /// </summary>
    /// <returns></returns>
    public List<string> GetFileUrlListByPrefix(string prefix = "")
    {
        return GetFileListByPrefix(prefix).Select(x => x.Url).ToList();
    }

    /// <summary>
    ///     保存图像请使用以下重载
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public string SaveImageStream(Stream stream, string ossStyle)
    {
        // The key comes from SaveAnonymousFile, so it has no extension and no content type. The
        // style name is appended as an x-oss-process query to the returned URL.
        return OssProvider.GetPictureVisitUrl(SaveAnonymousFile(stream), ossStyle);
    }

    public string SaveImageStream(Stream stream)
    {
        // The enum overloads pass the lowercased enum name as the style.
        return OssProvider.GetPictureVisitUrl(SaveAnonymousFile(stream), OssPictureStyle.JPG);
    }

    public string SaveAvatarStream(Stream stream)
    {
        return OssProvider.GetPictureVisitUrl(SaveAnonymousFile(stream), OssPictureStyle.AVATAR);
    }

    public string SaveThumbStream(Stream stream)
    {
        return OssProvider.GetPictureVisitUrl(SaveAnonymousFile(stream), OssPictureStyle.THUMB);
    }

    public string SaveBannerStream(Stream stream)
    {
        return OssProvider.GetPictureVisitUrl(SaveAnonymousFile(stream), OssPictureStyle.BANNER);
    }


    public async Task<string> SaveImageFromUrlAsync(string url, string ossStyle)
    {
        // A failed download gives "" here rather than an exception.
        return OssProvider.GetPictureVisitUrl(await SaveAnonymousFileUrlAsync(url), ossStyle);
    }

    public async Task<string> SaveImageFromUrlAsync(string url)
    {
        return OssProvider.GetPictureVisitUrl(await SaveAnonymousFileUrlAsync(url), OssPictureStyle.JPG);
    }

    public async Task<string> SaveAvatarFromUrlAsync(string url)
    {
        return OssProvider.GetPictureVisitUrl(await SaveAnonymousFileUrlAsync(url), OssPictureStyle.AVATAR);
    }

    public async Task<string> SaveThumbFromUrlAsync(string url)
    {
        return OssProvider.GetPictureVisitUrl(await SaveAnonymousFileUrlAsync(url), OssPictureStyle.THUMB);
    }

    public async Task<string> SaveBannerFromUrlAsync(string url)
    {
        return OssProvider.GetPictureVisitUrl(await SaveAnonymousFileUrlAsync(url), OssPictureStyle.BANNER);
    }

    /// <summary>
    /// Used both as the extension in generated paths and as the values that select a content type
    /// in SaveString.
    /// </summary>
    private const string TXT = "txt";
    private const string HTML = "html";
    private const string JSON = "json";
}
