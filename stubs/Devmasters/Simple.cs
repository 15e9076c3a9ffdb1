/*
 * Stand-in for the Devmasters.Net.HttpClient package: the GET and POST that Client calls, made
 * with System.Net.Http and read from JSON with System.Text.Json.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Devmasters.Net.HttpClient;

public static class Simple
{
    public static Task<T> GetAsync<T>(string url, TimeSpan timeout)
        => sendAsync<T>(new HttpRequestMessage(HttpMethod.Get, url), timeout);

    public static Task<T> PostAsync<T>(string url, HttpContent content, TimeSpan timeout)
        => sendAsync<T>(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, timeout);

    /// <summary>
    /// A reply whose status is not a success throws HttpRequestException carrying that status.
    /// </summary>
    static async Task<T> sendAsync<T>(HttpRequestMessage request, TimeSpan timeout)
    {
        using var client = new System.Net.Http.HttpClient() { Timeout = timeout };
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }
}
