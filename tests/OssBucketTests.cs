/*
 * Exercises OssBucket and OssDataBucket end to end against the local file store behind the stub
 * OssClient, using the "test" bucket. Bucket and Data are static, so every test shares one
 * OssBucket. Tests that write keys put them under Prefix(), which is their own method name plus
 * "/", so listings see only that test's objects. Saves through OssDataBucket without a path get
 * generated keys outside any prefix, and the tests find those objects again by mapping the
 * returned URL back to its key.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GarsaNex.Util.Aliyun.Oss.Tests;

/// <summary>
///     Runs against the OSS stand-ins (stubs/with-oss.sh); each test writes under its own name as prefix.
/// </summary>
public class OssBucketTests
{
    /// <summary>
    /// Expected start of every public URL the bucket returns; each URL check is this value plus "/"
    /// plus the key.
    /// </summary>
    private const string BucketUrl = "http://127.0.0.1:8765/test-bucket";
    /// <summary>
    /// Static, so the configuration is loaded and the bucket is built once, when the class is first
    /// used.
    /// </summary>
    private static readonly OssBucket Bucket = OssProvider.GetBucket("test");
    private static readonly OssDataBucket Data = new(Bucket);

    [Fact]
    public void GetBucket_GivesTheConfiguredBucketOnce()
    {
        // Repeat lookups by the same name must return one shared instance.
        var bucket = OssProvider.GetBucket("test");
        Assert.Same(bucket, OssProvider.GetBucket("test"));
        Assert.Equal("test-bucket", bucket.GetBucketInfo().BucketName);
        // The service accepts the decrypted secret.
        Assert.False(bucket.FileExist(Prefix() + "none"));
    }

    [Fact]
    public void GetBucket_RefusesUnknownNameAndWrongEncrypt()
    {
        Assert.Throws<BusinessException>(() => OssProvider.GetBucket("none"));
        // Assert.Throws wants this exact type, so a bucket whose secret fails to decrypt must
        // surface CryptographicException, not a BusinessException wrapper.
        Assert.Throws<CryptographicException>(() => OssProvider.GetBucket("wrong-encrypt"));
    }

    [Fact]
    public void PutObject_StoresTheStreamFromItsStart()
    {
        var p = Prefix();
        var stream = Bytes("hello");
        // Reading one byte moves Position to 1, yet the stored object is still "hello", so
        // PutObject must rewind seekable streams before uploading.
        stream.ReadByte();
        Assert.Equal(BucketUrl + "/" + p + "a.txt", Bucket.PutObject(p + "a.txt", stream));
        Bucket.PutObject(p + "b.bin", Bytes("bin"), contentType: "application/octet-stream");
        Bucket.PutTextObject(p + "c.txt", "你好");
        Assert.Equal("hello", Bucket.GetTextObject(p + "a.txt"));
        Assert.Equal("bin", Bucket.GetTextObject(p + "b.bin"));
        Assert.Equal("你好", Bucket.GetTextObject(p + "c.txt"));
    }

    [Fact]
    public void PutBigObject_JoinsPartsAndRemainder()
    {
        var p = Prefix();
        // Random bytes, so a misordered or dropped part would change the content compared on the
        // next line.
        var data = RandomNumberGenerator.GetBytes(5_000_000);
        Assert.Equal(BucketUrl + "/" + p + "big", Bucket.PutBigObject(p + "big", new MemoryStream(data)));
        Assert.Equal(data, Bucket.GetObjectStream(p + "big").ToArray());
        // An empty stream still produces an object, with size 0.
        Bucket.PutBigObject(p + "empty", new MemoryStream(), contentType: "text/plain");
        Assert.Equal(0, Bucket.GetFileSize(p + "empty"));
    }

    [Fact]
    public void NonSeekableStreams_AreStoredWhole()
    {
        var p = Prefix();
        // Length and Position throw on these streams, so both upload paths must read them to the
        // end without asking for their size.
        Bucket.PutObject(p + "a", new OneWayStream("one way"));
        Bucket.PutBigObject(p + "b", new OneWayStream("big way"));
        Assert.Equal("one way", Bucket.GetTextObject(p + "a"));
        Assert.Equal("big way", Bucket.GetTextObject(p + "b"));
    }

    [Fact]
    public void GetObject_GivesContentOrNothingForMissingKey()
    {
        var p = Prefix();
        Bucket.PutTextObject(p + "a.txt", "abc");
        Assert.Equal("abc"u8.ToArray(), Bucket.GetObjectStream(p + "a.txt").ToArray());
        // A missing key gives null from GetObjectStream and "" from GetTextObject, not an
        // exception.
        Assert.Null(Bucket.GetObjectStream(p + "none"));
        Assert.Equal("", Bucket.GetTextObject(p + "none"));
    }

    [Fact]
    public void FileExistAndSize_ThrowForMissingSize()
    {
        var p = Prefix();
        Bucket.PutTextObject(p + "a.txt", "abcd");
        Assert.True(Bucket.FileExist(p + "a.txt"));
        Assert.False(Bucket.FileExist(p + "none"));
        Assert.Equal(4, Bucket.GetFileSize(p + "a.txt"));
        // Unlike FileExist, a size lookup for a missing key fails: the client's NoSuchKey arrives
        // as a BusinessException.
        Assert.Throws<BusinessException>(() => Bucket.GetFileSize(p + "none"));
    }

    [Fact]
    public void Delete_RemovesObjects()
    {
        var p = Prefix();
        foreach (var key in new[] { "a", "b", "c" })
            Bucket.PutTextObject(p + key, key);
        Bucket.DeleteObject(p + "a");
        Bucket.DeleteObjects([p + "b"]);
        // An empty key list must not fail.
        Bucket.DeleteObjects([]);
        // Only c remains: DeleteObject removed a and DeleteObjects removed b.
        Assert.Equal([p + "c"], Bucket.GetKeyListByPrefix(p));
    }

    [Fact]
    public void ListingAndDeleting_GoPastOneThousandKeys()
    {
        var p = Prefix();
        // There are 1001 keys, zero-padded to four digits so that ordinal order matches numeric
        // order. That is one more than the 1000 the store allows per list page (MaxKeys) and per
        // delete request, so every method must page or batch.
        var keys = Enumerable.Range(0, 1001).Select(i => p + i.ToString("D4")).ToList();
        keys.ForEach(key => Bucket.PutTextObject(key, "x"));
        // A limit of 2000 exceeds the store's cap of 1000 per request, so all 1001 keys only come
        // back if the listing follows NextMarker onto a second page.
        Assert.Equal(keys, Bucket.GetFilePathList(p, 2000));
        Assert.Equal(keys, Bucket.GetKeyListByPrefix(p));
        Assert.Equal(keys, Bucket.GetFileListByPrefix(p).Select(x => x.Path));
        Assert.Equal(keys, Bucket.GetChildListByPrefix(p).FileList.Select(x => x.Path));
        // 1001 keys exceed the 1000-key delete cap, so DeleteObjects has to split them.
        Bucket.DeleteObjects(keys);
        Assert.Empty(Bucket.GetKeyListByPrefix(p));
    }

    [Fact]
    public void Listings_ByPrefix()
    {
        var p = Prefix();
        foreach (var key in new[] { "a.txt", "d/", "d/b.txt", "d/e/c.txt" })
            Bucket.PutTextObject(p + key, "xy");
        // These are the first two keys in ordinal order, and a limit of 0 gives none.
        Assert.Equal([p + "a.txt", p + "d/"], Bucket.GetFilePathList(p, 2));
        Assert.Empty(Bucket.GetFilePathList(p, 0));
        // This listing counts the d/ placeholder, giving 4.
        Assert.Equal(4, Bucket.GetKeyListByPrefix(p).Count);
        // The folder placeholder "d/" is no file.
        var files = Bucket.GetFileListByPrefix(p);
        Assert.Equal([p + "a.txt", p + "d/b.txt", p + "d/e/c.txt"], files.Select(x => x.Path));
        // Name drops the prefix, Url is BucketUrl plus "/" plus the key, and Size is the 2 bytes
        // of "xy".
        Assert.Equal(("a.txt", BucketUrl + "/" + p + "a.txt", 2L), (files[0].Name, files[0].Url, files[0].Size));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", files[0].Timestamp);
        Assert.NotEmpty(files[0].ETag);
        var children = Bucket.GetChildListByPrefix(p);
        Assert.Equal([p + "d/"], children.FolderList);
        Assert.Equal([p + "a.txt"], children.FileList.Select(x => x.Path));
    }

    [Fact]
    public void CopyObject_CopiesOnTheServer()
    {
        var p = Prefix();
        Bucket.PutTextObject(p + "a", "copy me");
        // CopyObject returns the URL of the destination key.
        Assert.Equal(BucketUrl + "/" + p + "b", Bucket.CopyObject(p + "a", p + "b"));
        Assert.Equal("copy me", Bucket.GetTextObject(p + "b"));
    }

    [Fact]
    public void AppendObject_CreatesThenAppends()
    {
        var p = Prefix();
        // Each append returns the next position: 3 after "abc", then 3 + 2 = 5 after "de". The
        // second call must therefore send position 3, or the store rejects it with
        // PositionNotEqualToLength.
        Assert.Equal(3, Bucket.AppendObject(p + "log.txt", "abc"));
        Assert.Equal(5, Bucket.AppendObject(p + "log.txt", "de"));
        Assert.Equal("abcde", Bucket.GetTextObject(p + "log.txt"));
    }

    [Fact]
    public void Urls_MapToAndFromPaths()
    {
        Assert.Equal(BucketUrl + "/a/b.png", Bucket.GetPathUrl("a/b.png"));
        Assert.Equal(BucketUrl + "/a/b.png", Data.GetUrl("a/b.png"));
        // GetPath strips BucketUrl plus "/" and any ?x-oss-process query, and a URL on another
        // host comes back unchanged.
        Assert.Equal("a/b.png", Data.GetPath(BucketUrl + "/a/b.png?x-oss-process=style/jpg"));
        Assert.Equal("http://other/a/b.png", Data.GetPath("http://other/a/b.png"));
        // The enum name is lowercased into the style suffix, so THUMB gives style/thumb.
        Assert.Equal("u?x-oss-process=style/thumb", OssProvider.GetPictureVisitUrl("u", OssPictureStyle.THUMB));
        // An empty URL stays empty rather than getting a style appended.
        Assert.Equal("", OssProvider.GetPictureVisitUrl("", "jpg"));
    }

    [Fact]
    public void GetOssClient_SharesTheDefaultClientOnly()
    {
        // Calls without an argument share one client, while a call with an argument gets a
        // different instance.
        Assert.Same(Bucket.GetOssClient(), Bucket.GetOssClient());
        Assert.NotSame(Bucket.GetOssClient(), Bucket.GetOssClient(20));
    }

    [Fact]
    public void SaveStrings_UseTheExtensionOrTheGivenPath()
    {
        var p = Prefix();
        // The generated key is four lowercase letters, a 14-digit segment, then twelve lowercase
        // letters or digits, followed by the extension.
        var url = Data.SaveTextString("text");
        Assert.Matches(@"/[a-z]{4}/\d{14}/[a-z0-9]{12}\.txt$", url);
        Assert.Equal("text", Saved(url));
        Assert.EndsWith(".html", Data.SaveHtmlString("<p/>"));
        Assert.EndsWith(".json", Data.SaveJsonString("{}"));
        // A given path becomes the key as it stands, so the URL is BucketUrl plus that path.
        Assert.Equal(BucketUrl + "/" + p + "s", Data.SaveString("s", "", p + "s"));
        // true stores the indented form and false the compact one, as the two reads below show.
        Data.SaveJson(new { A = 1 }, true, p + "d.json");
        Data.SaveJson(new { A = 1 }, false, p + "e.json");
        Assert.Equal("{\n  \"A\": 1\n}", Bucket.GetTextObject(p + "d.json"));
        Assert.Equal("{\"A\":1}", Bucket.GetTextObject(p + "e.json"));
    }

    [Fact]
    public void SaveFiles_KeepTheOriginalNameOrExtension()
    {
        // The directory part with its backslashes and the surrounding spaces are trimmed, so the
        // URL ends in /report.pdf.
        AssertSaved("a", "/report.pdf", Data.SaveFile(Bytes("a"), @"C:\docs\ report.pdf "));
        AssertSaved("b", "/big.bin", Data.SaveBigFile(Bytes("b"), "big.bin"));
        // Anonymous saves keep only the extension: a generated name plus .png.
        AssertSaved("c", ".png", Data.SaveAnonymousFile(Bytes("c"), "png"));
        AssertSaved("d", ".zip", Data.SaveBigAnonymousFile(Bytes("d"), "zip"));
        // An empty file name throws BusinessException.
        Assert.Throws<BusinessException>(() => Data.SaveFile(Bytes("e"), ""));
    }

    [Fact]
    public async Task SaveFromUrl_DownloadsAndStyles()
    {
        // The source is saved first so that the download URL points at an existing object.
        var source = Data.SaveAnonymousFile(Bytes("img"), "png");
        Assert.Equal("img", Saved(await Data.SaveAnonymousFileUrlAsync(source)));
        // With no style the image style is jpg, seen as ?x-oss-process=style/jpg on the returned
        // URL; a given style such as wide is used as it stands.
        AssertStyled("img", "jpg", await Data.SaveImageFromUrlAsync(source));
        AssertStyled("img", "wide", await Data.SaveImageFromUrlAsync(source, "wide"));
        AssertStyled("img", "avatar", await Data.SaveAvatarFromUrlAsync(source));
        AssertStyled("img", "thumb", await Data.SaveThumbFromUrlAsync(source));
        AssertStyled("img", "banner", await Data.SaveBannerFromUrlAsync(source));
    }

    [Fact]
    public async Task SaveFromUrl_GivesEmptyForEmptyOrFailingUrl()
    {
        // An empty URL and the URL of a missing object both give "" rather than an exception.
        Assert.Equal("", await Data.SaveAnonymousFileUrlAsync(""));
        Assert.Equal("", await Data.SaveImageFromUrlAsync(Data.GetUrl(Prefix() + "none.png")));
    }

    [Fact]
    public void SaveImageStreams_AreStyled()
    {
        // Same default style and suffix rules as the URL variants, applied to streams.
        AssertStyled("a", "jpg", Data.SaveImageStream(Bytes("a")));
        AssertStyled("b", "wide", Data.SaveImageStream(Bytes("b"), "wide"));
        AssertStyled("c", "avatar", Data.SaveAvatarStream(Bytes("c")));
        AssertStyled("d", "thumb", Data.SaveThumbStream(Bytes("d")));
        AssertStyled("e", "banner", Data.SaveBannerStream(Bytes("e")));
    }

    [Fact]
    public async Task GetJsonStringAsync_ReadsTheSavedJsonOverItsUrl()
    {
        // SaveJson writes compact JSON by default, and it is read back through the path of the
        // returned URL.
        var url = Data.SaveJson(new { A = 1 });
        Assert.Equal("{\"A\":1}", await Data.GetJsonStringAsync(Data.GetPath(url)));
    }

    [Fact]
    public void DataBucket_ListsAndChecksFiles()
    {
        var p = Prefix();
        // A key ending in "/" is a folder placeholder; the data-bucket listings skip it, so only
        // a.txt appears.
        Bucket.PutTextObject(p + "d/", "");
        Bucket.PutTextObject(p + "a.txt", "abc");
        Assert.Equal("a.txt", Assert.Single(Data.GetFileListByPrefix(p)).Name);
        Assert.Equal([p + "a.txt"], Data.GetFilePathListByPrefix(p));
        Assert.Equal([BucketUrl + "/" + p + "a.txt"], Data.GetFileUrlListByPrefix(p));
        Assert.True(Data.FileExist(p + "a.txt"));
        Assert.Equal(3, Data.GetFileSize(p + "a.txt"));
    }

    /// <summary>
    /// CallerMemberName fills in the calling test's name, e.g. "Delete_RemovesObjects/", giving
    /// each test its own key space.
    /// </summary>
    private static string Prefix([CallerMemberName] string name = "") => name + "/";

    private static MemoryStream Bytes(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Maps a returned URL back to its key, dropping any style query, and reads the stored text.
    /// </summary>
    private static string Saved(string url) => Bucket.GetTextObject(Data.GetPath(url));

    private static void AssertSaved(string content, string urlEnd, string url)
    {
        Assert.EndsWith(urlEnd, url);
        Assert.Equal(content, Saved(url));
    }

    /// <summary>
    /// Styled URLs end in the style query, yet Saved still finds the object because GetPath drops
    /// that query.
    /// </summary>
    private static void AssertStyled(string content, string style, string url) =>
        AssertSaved(content, "?x-oss-process=style/" + style, url);

    /// <summary>A stream that can only be read forward, like an upload's request body.</summary>
    private class OneWayStream(string text) : MemoryStream(Encoding.UTF8.GetBytes(text))
    {
        /// <summary>
        /// Length, the Position setter and Seek all throw, so any code that measures or rewinds the
        /// stream fails; only CanSeek tells callers to avoid them.
        /// </summary>
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => base.Position; set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    }
}
