/*
 * Wraps HTTP calls to a JSON service whose replies are an envelope with code, msg or message, and
 * data fields. Every public verb method forwards to SendAsync. SendAsync builds the request with
 * fixed headers and headers from the providers, serializes any body, and then either throws
 * ApiException or returns only the envelope's data. The key and language providers are called on
 * every request, so changes to what they return apply without rebuilding the client. SetBaseUrl
 * swaps the HttpClient, so only requests sent after it go to the new address.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZalraDex.Services.Api;

public sealed class ApiResponse<T>
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public JsonElement Code { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("msg")]
    public string? Msg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public T? Data { get; set; }

    /// <summary>
    /// A code of 200 as a number or "200" as a string counts as success. A missing or null code
    /// also counts, so an envelope with only data passes. Any other code, such as 0 or "500",
    /// fails.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSuccess => Code.ValueKind switch
    {
        JsonValueKind.Number => Code.GetInt32() == 200,
        JsonValueKind.String => Code.GetString() == "200",
        JsonValueKind.Undefined or JsonValueKind.Null => true,
        _ => false,
    };

    /// <summary>
    /// Prefers msg over message. TryReadServerMessage checks them in the opposite order.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ErrorMessage => Msg ?? Message;
}

/// <summary>
/// For envelope failures the status code is the 2xx HTTP status, so it alone cannot tell an
/// envelope failure from success.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, int? statusCode = null) : base(message)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}

public sealed class ApiClient
{
    /// <summary>
    /// Null-valued properties of anonymous request bodies are left out of the JSON, so an optional
    /// field can be passed as null to omit it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private HttpClient _http;
    private readonly Func<string?> _apiKeyProvider;
    private readonly Func<string> _acceptLanguageProvider;

    /// <summary>
    /// The language provider defaults to a constant "zh-CN". The key provider may return null or
    /// empty to send no key.
    /// </summary>
    public ApiClient(string baseUrl, Func<string?> apiKeyProvider, Func<string>? acceptLanguageProvider = null)
    {
        _apiKeyProvider = apiKeyProvider;
        _acceptLanguageProvider = acceptLanguageProvider ?? (() => "zh-CN");
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        SetBaseUrl(baseUrl);
    }

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is appended, so relative paths such as
    /// "api/brivivio/login" are added after the last segment. A base ending in ".../v1" without the
    /// slash would have "v1" replaced during URI resolution.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60), BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
    }

    public Task<T?> PostAsync<T>(string path, object body, IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Post, path, body, headers, null, ct);

    public Task<T?> PutAsync<T>(string path, object body, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Put, path, body, null, null, ct);

    public Task<T?> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, null, headers, null, ct);

    /// <summary>
    /// A literal null second argument binds to the headers overload, because IReadOnlyDictionary is
    /// more specific than IEnumerable.
    /// </summary>
    public Task<T?> GetAsync<T>(string path, IEnumerable<KeyValuePair<string, string>>? query, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, null, null, query, ct);

    public Task<T?> DeleteAsync<T>(string path, IEnumerable<KeyValuePair<string, string>>? query = null, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Delete, path, null, null, query, ct);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, IReadOnlyDictionary<string, string>? headers, IEnumerable<KeyValuePair<string, string>>? query, CancellationToken ct)
    {
        // An empty but non-null query still appends a bare "?", giving "path?".
        var uri = query == null ? path : BuildUri(path, query);
        using var request = new HttpRequestMessage(method, uri);
        // TryAddWithoutValidation appends values. A caller header with the same name as a fixed
        // one is added next to it rather than replacing it.
        request.Headers.TryAddWithoutValidation("appid", "10000");
        request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
        // The provider is asked again on each request. A null or empty key leaves the api_key
        // header out.
        var savedKey = _apiKeyProvider();
        if (!string.IsNullOrEmpty(savedKey))
            request.Headers.TryAddWithoutValidation("api_key", savedKey);

        if (headers != null)
            foreach (var (key, value) in headers) request.Headers.TryAddWithoutValidation(key, value);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so that an error reply's own message can be
        // used.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = TryReadServerMessage(text);
            // Falls back to the bare status, e.g. "HTTP 404", when the body holds no usable
            // message.
            throw new ApiException(string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : message, (int)response.StatusCode);
        }

        // A body of JSON null deserializes to null and lands here. An empty or non-JSON body
        // throws JsonException from the deserializer instead.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<T>>(text, JsonOptions)
            ?? throw new ApiException("响应解析失败", (int)response.StatusCode);
        if (!parsed.IsSuccess)
            throw new ApiException(parsed.ErrorMessage ?? "未知错误", (int)response.StatusCode);

        // Data can be absent even on success. For a JsonElement T this gives a default element
        // whose ValueKind is Undefined.
        return parsed.Data;
    }

    private static string BuildUri(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Keys and values are percent-escaped, so ("a b", "1") becomes "a%20b=1".
        var qs = string.Join("&", query.Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value)));
        // A path that already has a query keeps it. "x?y=1" becomes "x?y=1&a%20b=1".
        return path.Contains('?') ? path + "&" + qs : path + "?" + qs;
    }

    /// <summary>
    /// Parse errors are swallowed so the caller falls back to the HTTP status text. A non-object
    /// root or a non-string field also yields null.
    /// </summary>
    private static string? TryReadServerMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in new[] { "message", "msg", "error" })
                if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            return null;
        }
        catch
        {
            return null;
        }
    }
}
