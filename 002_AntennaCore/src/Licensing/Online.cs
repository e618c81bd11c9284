using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>
/// The maker's web services: the licence server, the update check and the report services.
/// </summary>
public static class Online
{
    /// <summary>The running version, before any '+' suffix.</summary>
    public static readonly string Version = Remote.RemoteGpuAgent.Version;

    /// <summary>
    /// Base address of the services. A non-empty SELROREN_SERVICES replaces it (README: the local
    /// stand-in); empty or unset uses the maker's.
    /// </summary>
    public static string Server => (Environment.GetEnvironmentVariable("SELROREN_SERVICES") is { Length: > 0 } url
        ? url : "https://midarex.org").TrimEnd('/');

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A network fault or a server that answers nothing usable: the service counts as unreachable.</summary>
    internal static bool Unreachable(Exception e) =>
        e is HttpRequestException or OperationCanceledException or IOException or JsonException;

    /// <summary>Posts the text to a route; a failed status throws HttpRequestException.</summary>
    internal static void Send(string route, string text, string type = "text/plain") =>
        Post(route, new StringContent(text, Encoding.UTF8, type)).Dispose();

    /// <summary>Posts the value as JSON and reads the JSON answer.</summary>
    internal static T? Ask<T>(string route, object value)
    {
        using var answer = Post(route, new StringContent(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json"));
        return JsonSerializer.Deserialize<T>(answer.Content.ReadAsStream(), Json);
    }

    internal static T? Get<T>(string route)
    {
        using var answer = Call(new HttpRequestMessage(HttpMethod.Get, Server + route));
        return JsonSerializer.Deserialize<T>(answer.Content.ReadAsStream(), Json);
    }

    private static HttpResponseMessage Post(string route, HttpContent content) =>
        Call(new HttpRequestMessage(HttpMethod.Post, Server + route) { Content = content });

    private static HttpResponseMessage Call(HttpRequestMessage request)
    {
        using (request)
        {
            var answer = Http.Send(request);
            return answer.EnsureSuccessStatusCode();
        }
    }
}
