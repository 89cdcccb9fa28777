using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvivo.Headless;

/// <summary>Prompt returned structured for prompt-caching. Text is one string for the direct API paths; Build is the build marker naming it (sent as `build`).</summary>
public sealed class PromptAssembly { public string Text; public List<string> Parts; public string Build; }

/// <summary>The signed-in player's AI-quota standing (relayed from the last Worker response).</summary>
public sealed class AiQuotaStatus
{
    public long Used;
    public long Limit;       // 0 = unlimited
    public bool Paying;
    public DateTime ResetAtUtc;
    /// <summary>
    /// A limit of 0 is never exhausted. With Used 50 and Limit 50, it is exhausted.
    /// </summary>
    public bool Exhausted => Limit > 0 && Used >= Limit;
}

/// <summary>Builds an ILlmClient for one provider and API key. A small, typed HTTP client per
/// provider — no agent framework, so the free-tier constraints (request budgets, determinism)
/// stay fully under the system's control. Plus a proxy client: the whole route through the
/// Garvivo cloud Worker (/ai/complete), and the Google direct client with model fallback.</summary>
public static class LlmClientFactory
{
    /// <summary>
    /// All clients share this one HttpClient. A request past 45 seconds surfaces as
    /// TaskCanceledException, which the fallback client treats as transient.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    public static ILlmClient Create(string provider, string apiKey, string? model = null, string? baseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(provider)) throw new ArgumentException("provider required");
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("apiKey required");
        // The provider name is trimmed and lower-cased, so " Claude " selects the Anthropic
        // client.
        return provider.Trim().ToLowerInvariant() switch
        {
            "anthropic" or "claude" => new AnthropicLlmClient(Http, apiKey, model ?? "claude-sonnet-4-6"),
            "openai" or "gpt" => new OpenAiCompatibleLlmClient(Http, apiKey, model ?? "gpt-4o", "https://api.openai.com/v1", "openai"),
            "xai" or "grok" => new OpenAiCompatibleLlmClient(Http, apiKey, model ?? "grok-2-latest", "https://api.x.ai/v1", "xai"),
            "google" or "gemini" => new GoogleLlmClient(Http, apiKey, model ?? "gemini-flash-latest"),
            "openai-compatible" => string.IsNullOrWhiteSpace(baseUrl) ? throw new ArgumentException("baseUrl required for openai-compatible")
                : new OpenAiCompatibleLlmClient(Http, apiKey, model ?? "default", baseUrl!.TrimEnd('/'), "openai-compatible"),
            _ => throw new ArgumentException("unknown provider: " + provider),
        };
    }

    /// <summary>A Google client that falls back across models when one is overloaded (503) or
    /// renamed (404) — so the service degrades to a cheaper model and recovers instead of
    /// going dark on a single capacity spike.</summary>
    public static ILlmClient CreateGoogleWithFallback(string apiKey, string? preferredModel = null, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("apiKey required");
        var order = new List<string>();
        // This drops blank names and duplicates, keeping first-seen order. A preferred model that
        // is also in the built-in list stays first and is not tried twice.
        void add(string? m) { if (!string.IsNullOrWhiteSpace(m) && !order.Contains(m!)) order.Add(m!); }
        add(preferredModel);
        add("gemini-2.5-flash"); add("gemini-2.0-flash"); add("gemini-flash-latest"); add("gemini-2.5-pro");
        var clients = new List<ILlmClient>();
        foreach (var m in order) clients.Add(new GoogleLlmClient(Http, apiKey, m));
        return new FallbackLlmClient(clients, log);
    }

    /// <summary>A client that routes completions through the Garvivo cloud proxy:
    /// POST {endpoint} with {system,user,model} → the Worker holds the keys, picks the
    /// provider, and enforces the free-tier limits. Auth is core session tokens via
    /// <paramref name="authHeaderProvider"/>, if given.</summary>
    public static ILlmClient CreateProxy(
        string endpointUrl, Func<string?>? authHeaderProvider,
        string? model = null, Action<string>? log = null, Action<AiQuotaStatus>? onQuota = null,
        string? clientVersion = null, string? clientPlatform = null)
    {
        if (string.IsNullOrWhiteSpace(endpointUrl)) throw new ArgumentException("endpointUrl required");
        // No keys here — the Worker holds them. The session auth (if any) travels through the provider, never stored here.
        return new ProxyLlmClient(Http, endpointUrl, authHeaderProvider, model, log, onQuota, clientVersion, clientPlatform);
    }
}

/// <summary>LLM backend through the Garvivo cloud Worker (/ai/complete): no keys here — the
/// Worker holds them, picks the provider, and enforces the free-tier limits. The client only routes.</summary>
internal sealed class ProxyLlmClient : IPromptPartsLlmClient
{
    readonly HttpClient _http;
    readonly string _endpoint;       // .../ai/complete — text-form fallback
    readonly string? _partsEndpoint; // .../ai/turn — named parts (needs client-version)
    readonly string? _clientVersion; readonly string? _clientPlatform;
    /// <summary>
    /// Once set, this flag is never cleared for the life of this client. Every later call skips the
    /// parts endpoint. It is volatile because concurrent calls may read and set it.
    /// </summary>
    volatile bool _partsRefused;     // this session's Worker refused part-form → send text from now on
    readonly Func<string?>? _authHeaderProvider;
    readonly Action<string> _log;
    readonly Action<AiQuotaStatus>? _onQuota;

    public string Provider => "garvivo-proxy";
    public string Model { get; }

    public ProxyLlmClient(HttpClient http, string endpoint, Func<string?>? authHeaderProvider,
        string? model, Action<string>? log = null, Action<AiQuotaStatus>? onQuota = null,
        string? clientVersion = null, string? clientPlatform = null)
    {
        _http = http; _endpoint = endpoint; _authHeaderProvider = authHeaderProvider;
        // With no model given, "proxy" is sent, and the Worker chooses the actual model.
        Model = model ?? "proxy"; _log = log ?? (_ => { }); _onQuota = onQuota;
        _clientVersion = clientVersion; _clientPlatform = clientPlatform;
        // The text endpoint URL gives the parts endpoint by swapping its first "/ai/complete" for
        // "/ai/turn" and keeping any prefix and suffix, so ".../v1/ai/complete?x=1" becomes
        // ".../v1/ai/turn?x=1". With no client version, or a URL without that segment, there is no
        // parts endpoint and every call uses the text form.
        var i = endpoint.IndexOf("/ai/complete", StringComparison.Ordinal);
        if (i >= 0 && !string.IsNullOrEmpty(clientVersion))
            _partsEndpoint = endpoint.Substring(0, i) + "/ai/turn" + endpoint.Substring(i + "/ai/complete".Length);
    }

    public Task<string> CompleteAsync(string systemPrompt, string userMessage) =>
        SendAsync(_endpoint, new { system = systemPrompt, user = userMessage, model = Model });

    public async Task<string> CompleteAsync(PromptAssembly prompt, string userMessage)
    {
        if (_partsEndpoint == null || _partsRefused || prompt.Parts == null)
            return await CompleteAsync(prompt.Text, userMessage).ConfigureAwait(false);
        // Only 409, 400, 404 and 405 from the parts endpoint switch to the text form. Other
        // refusals (such as 401 or 429), network errors and timeouts propagate to the caller.
        try
        {
            return await SendAsync(_partsEndpoint, new
            {
                user = userMessage, model = Model, parts = prompt.Parts, build = prompt.Build ?? "",
                clientVersion = _clientVersion, client = _clientPlatform ?? "",
            }).ConfigureAwait(false);
        }
        catch (ProxyRefusedException pf) when (pf.Status == 409 || pf.Status == 400 || pf.Status == 404 || pf.Status == 405)
        {
            // Worker cannot take the part form → text form from now on.
            _partsRefused = true; _log($"llm: the cloud cannot build the prompt from part names ({pf.Status}); sending the text this run - {Trunc(pf.Body, 160)}");
            return await CompleteAsync(prompt.Text, userMessage).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Trunc caps text at n characters plus an ellipsis. A 200-character body logs as its first 160
    /// characters followed by "…".
    /// </summary>
    static string Trunc(string? s, int n) => s == null ? "" : (s.Length > n ? s[..n] + "…" : s);

    async Task<string> SendAsync(string url, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The provider is invoked on every request, so a refreshed session token is picked up. A
        // null or empty value sends no Authorization header. TryAddWithoutValidation passes the
        // value through without header-format checks.
        if (_authHeaderProvider?.Invoke() is { } auth && !string.IsNullOrEmpty(auth))
            req.Headers.TryAddWithoutValidation("Authorization", auth);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Quota is read before the status check, so a refused response that carries a quota object
        // still reaches the callback.
        ReportQuota(raw);
        if (!resp.IsSuccessStatusCode) throw new ProxyRefusedException((int)resp.StatusCode, raw);
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        // "provider" + "prompt": which brain answered, per turn — the prompt source rides along.
        var src = root.TryGetProperty("provider", out var pv) ? (pv.GetString() ?? "proxy") : "proxy";
        var mdl = root.TryGetProperty("model", out var mv) ? (mv.GetString() ?? "?") : "?";
        var route = root.TryGetProperty("prompt", out var prA) ? ", prompt from " + prA.GetString() : "";
        _log($"llm: served by {src}/{mdl} (via proxy{route})");
        // A success response without "text" yields an empty string rather than an error.
        return root.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "";
    }

    /// <summary>Surfaces the quota the Worker relays on each response (apiResponse.quota).</summary>
    void ReportQuota(string? responseBody)
    {
        if (_onQuota == null || string.IsNullOrEmpty(responseBody)) return;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            // A response with no quota object, or a non-object quota, leaves the last reported
            // status untouched.
            if (!doc.RootElement.TryGetProperty("quota", out var q) || q.ValueKind != JsonValueKind.Object) return;
            var status = new AiQuotaStatus
            {
                Used = q.TryGetProperty("used", out var u) ? u.GetInt64() : 0,
                Limit = q.TryGetProperty("limit", out var l) ? l.GetInt64() : 0,
                Paying = q.TryGetProperty("paying", out var p) && p.GetBoolean(),
                ResetAtUtc = q.TryGetProperty("resetAtUtcMillis", out var r)
                    ? DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64()).UtcDateTime
                    : DateTime.UtcNow.Date.AddDays(1),
            };
            _log($"llm: quota {status.Used}/{(status.Limit > 0 ? status.Limit.ToString() : "unlimited")}" +
                 (status.Paying ? " (paying)" : " (free)"));
            // Exceptions thrown by the callback are swallowed by the catch below, just like parse
            // errors.
            _onQuota(status);
        }
        catch { /* quota reporting is best-effort */ }
    }

    /// <summary>The cloud refused the request (HTTP ≥ 400). Status rides along so the assembled-form catch can fall back specifically on "you sent what I wasn't built for" (409/400/404/405).</summary>
    private sealed class ProxyRefusedException : Exception
    {
        public readonly int Status;
        public readonly string Body;
        public ProxyRefusedException(int status, string body) : base($"proxy {status}: {body}") { Status = status; Body = body; }
    }
}

/// <summary>Tries completions across a list of ILlmClients in order, falling back to the
/// next when one errors (overloaded 503, ghost model 404, transient timeout).</summary>
internal sealed class FallbackLlmClient : ILlmClient
{
    private readonly List<ILlmClient> _clients;
    private readonly Action<string> _log;
    public FallbackLlmClient(List<ILlmClient> clients, Action<string>? log = null) { _clients = clients; _log = log ?? (_ => { }); }

    /// <summary>
    /// This reports the first client even when a later one answered. The per-call log line names
    /// the client that actually served the request.
    /// </summary>
    public string Provider => _clients.Count > 0 ? _clients[0].Provider : "fallback";
    public string Model => _clients.Count > 0 ? _clients[0].Model : "";

    public async Task<string> CompleteAsync(string systemPrompt, string userMessage)
    {
        Exception? last = null;
        for (var i = 0; i < _clients.Count; i++)
        {
            try
            {
                var r = await _clients[i].CompleteAsync(systemPrompt, userMessage).ConfigureAwait(false);
                _log("llm: served by " + _clients[i].Provider + "/" + _clients[i].Model);   // accounting: which tier actually answered
                return r;
            }
            catch (Exception ex)
            {
                last = ex;
                var m = ex.Message ?? "";
                // Transience is guessed from substrings of the message. The direct clients put the
                // HTTP status and the raw response body in the message, so a code or phrase
                // anywhere in that body also counts.
                var transient = ex is TaskCanceledException || ex is OperationCanceledException
                    || m.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.Contains("404") || m.Contains("503") || m.Contains("429")
                    || m.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("overload", StringComparison.OrdinalIgnoreCase) >= 0;
                // A non-transient error, or any error from the last client, is rethrown as is. The
                // caller then sees the original exception rather than a wrapper.
                if (!transient || i == _clients.Count - 1) throw;
                _log($"llm: model '{_clients[i].Model}' unavailable; falling back to '{_clients[i + 1].Model}'");
            }
        }
        // This line is reached only with an empty list. With at least one client, the loop always
        // returns or throws.
        throw last ?? new Exception("no llm clients configured");
    }
}

internal sealed class AnthropicLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _key;
    public string Provider => "anthropic";
    public string Model { get; }
    public AnthropicLlmClient(HttpClient http, string key, string model) { _http = http; _key = key; Model = model; }

    public async Task<string> CompleteAsync(string systemPrompt, string userMessage)
    {
        var body = new
        {
            model = Model,
            max_tokens = 2048,
            system = systemPrompt,
            messages = new[] { new { role = "user", content = userMessage } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Headers.Add("x-api-key", _key);
        // The Messages API requires this version header on every request.
        req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new Exception($"anthropic {(int)resp.StatusCode}: {json}");
        using var doc = JsonDocument.Parse(json);
        var sb = new StringBuilder();
        // Only blocks of type "text" are joined; other block types in the content array are
        // skipped.
        foreach (var block in doc.RootElement.GetProperty("content").EnumerateArray())
        {
            if (block.TryGetProperty("type", out var t) && t.GetString() == "text")
                sb.Append(block.GetProperty("text").GetString());
        }
        return sb.ToString();
    }
}

internal sealed class OpenAiCompatibleLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _key;
    private readonly string _baseUrl;
    public string Provider { get; }
    public string Model { get; }
    public OpenAiCompatibleLlmClient(HttpClient http, string key, string model, string baseUrl, string provider)
    { _http = http; _key = key; Model = model; _baseUrl = baseUrl; Provider = provider; }

    public async Task<string> CompleteAsync(string systemPrompt, string userMessage)
    {
        var body = new
        {
            model = Model,
            messages = new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userMessage },
            },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/chat/completions");
        req.Headers.Add("Authorization", "Bearer " + _key);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new Exception($"{Provider} {(int)resp.StatusCode}: {json}");
        using var doc = JsonDocument.Parse(json);
        // Only the first choice's message content is returned.
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()!;
    }
}

internal sealed class GoogleLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _key;
    public string Provider => "google";
    public string Model { get; }
    public GoogleLlmClient(HttpClient http, string key, string model) { _http = http; _key = key; Model = model; }

    public async Task<string> CompleteAsync(string systemPrompt, string userMessage)
    {
        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = systemPrompt } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = userMessage } } } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://generativelanguage.googleapis.com/v1beta/models/" + Model + ":generateContent?key=" + _key);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new Exception($"google {(int)resp.StatusCode}: {json}");
        using var doc = JsonDocument.Parse(json);
        var sb = new StringBuilder();
        // Only the first candidate is read, and parts without a "text" property are skipped.
        var parts = doc.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts");
        foreach (var p in parts.EnumerateArray())
            if (p.TryGetProperty("text", out var tx)) sb.Append(tx.GetString());
        return sb.ToString();
    }
}
