/*
 * Downloads URL content as text or bytes. Every instance builds its own HttpClient over one static
 * SocketsHttpHandler. Passing false for disposeHandler lets the shared handler and its connection
 * pool outlive any client, while each instance keeps its own timeout.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarsaNex.Util;

/// <summary>
///     共用连接池的 HttpClient；timeoutSeconds 为 0 时保留默认超时。非成功状态码抛出异常
/// </summary>
public class HttpClientProvider
{
    private static readonly HttpMessageHandler Handler = new SocketsHttpHandler();

    private readonly HttpClient client = new(Handler, false);

    public HttpClientProvider(int timeoutSeconds)
    {
        // A negative value also leaves HttpClient's default timeout in place.
        if (timeoutSeconds > 0)
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
    }

    public async Task<string> GetAsync(string url)
    {
        using var response = await GetSuccessAsync(url);
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<byte[]> GetBufferAsync(string url)
    {
        using var response = await GetSuccessAsync(url);
        return await response.Content.ReadAsByteArrayAsync();
    }

    private async Task<HttpResponseMessage> GetSuccessAsync(string url)
    {
        return (await client.GetAsync(url)).EnsureSuccessStatusCode();
    }
}
