/*
 * Calls the sync server's remote procedures for a desktop counter: registering a device to get a
 * pairing code, pushing a day's count delta, and probing whether a device secret is paired. Every
 * public call goes through RpcAsync, which posts JSON on one shared HttpClient. An unreachable
 * server becomes HttpRequestException, and a rejection or bad reply becomes ApiException, so
 * callers can tell being offline from being refused.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BarakatCounter;

public sealed record Registration(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("device_secret")] string DeviceSecret,
    [property: JsonPropertyName("pair_code")] string PairCode,
    [property: JsonPropertyName("pair_expires")] DateTimeOffset PairExpires);

public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

public sealed class SupabaseApi
{
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("BARAKAT_SYNC_URL") ?? "https://sync-backend.example";
    const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    const string Target = "tasbih";

    /// <summary>
    /// One client serves the whole process, so CreateClient sets the key headers and the 30 second
    /// timeout only once.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Add("apikey", AnonKey);
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + AnonKey);
        return http;
    }

    public async Task<Registration> RegisterAsync(string label, CancellationToken ct = default)
    {
        // The procedure replies with an array of rows. A null or empty array throws instead of
        // returning a null Registration.
        var rows = await RpcAsync<List<Registration>>("register_desktop_device",
            new { p_label = label, p_platform = "windows" }, ct);
        if (rows is null || rows.Count == 0)
            throw new ApiException("The server did not return a pairing code. Try again.");
        return rows[0];
    }

    /// <summary>
    /// Only the date part is sent, as yyyy-MM-dd. IsPairedAsync and the heartbeat send a delta of
    /// zero to probe the secret.
    /// </summary>
    public Task PushAsync(string secret, DateTime day, int delta, CancellationToken ct = default)
        => RpcAsync<object?>("push_desktop_count", new
        {
            p_secret = secret,
            p_day = day.ToString("yyyy-MM-dd"),
            p_target = Target,
            p_delta = delta,
        }, ct);

    /// <summary>
    /// Only an error whose message mentions not paired gives false; an unreachable server or any
    /// other rejection still throws.
    /// </summary>
    public async Task<bool> IsPairedAsync(string secret, CancellationToken ct = default)
    {
        try
        {
            await PushAsync(secret, DateTime.Today, 0, ct);
            return true;
        }
        catch (ApiException ex) when (ex.Message.Contains("not paired", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
    }

    static async Task<T?> RpcAsync<T>(string fn, object body, CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            res = await Http.PostAsJsonAsync(BaseUrl + "/rest/v1/rpc/" + fn, body, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A timeout shows up as TaskCanceledException while the caller's token is not
            // cancelled, so it counts as unreachable. A cancellation the caller asked for passes
            // through unchanged.
            throw new HttpRequestException("Could not reach the server: " + ex.Message, ex);
        }

        var raw = await res.Content.ReadAsStringAsync(ct);
        // A failed status uses the server's message field if there is one, else the code, e.g.
        // Server returned 500.
        if (!res.IsSuccessStatusCode)
            throw new ApiException(ExtractMessage(raw) ?? $"Server returned {(int)res.StatusCode}.");

        // Asking for object means no payload is wanted, and an empty body has nothing to parse, so
        // both give default.
        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(raw))
            return default;
        try { return JsonSerializer.Deserialize<T>(raw); }
        catch (JsonException ex) { throw new ApiException("Unexpected reply from the server: " + ex.Message); }
    }

    /// <summary>
    /// Gives null when the body is not JSON, is not an object, or has no string message, because
    /// the catch swallows every such failure.
    /// </summary>
    static string? ExtractMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m))
                return m.GetString();
        }
        catch { }
        return null;
    }
}
