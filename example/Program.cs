/*
 * Saves a text string and an indented JSON object to the configured "demo" bucket, prints their
 * URLs and the bucket's file listing, then reads the JSON back through the path its URL maps to.
 */
using System;
using GarsaNex.Util.Aliyun.Oss;

var data = new OssDataBucket(OssProvider.GetBucket("demo"));

var textUrl = data.SaveTextString("Hello, OSS!");
Console.WriteLine("Saved text: " + textUrl);

var jsonUrl = data.SaveJson(new { Name = "demo", Items = new[] { 1, 2, 3 } }, true);
Console.WriteLine("Saved JSON: " + jsonUrl);

Console.WriteLine("Bucket contents:");
foreach (var item in data.GetFileListByPrefix())
    Console.WriteLine($"  {item.Path}  {item.Size} bytes  {item.Timestamp}");

Console.WriteLine("JSON read back over its URL:");
Console.WriteLine(await data.GetJsonStringAsync(data.GetPath(jsonUrl)));
