/*
 * Checks a bearer token by sending a GET to the configured verify URL and maps the reply to one of
 * three verdicts. Definite answers are cached for 60 seconds under a lock, while other failures
 * return Unreachable and are never cached.
 */
namespace IxraTec;

public enum TokenVerdict { Valid, Invalid, Unreachable }

/// <summary>
/// Appelle en GET l'URL de vérification du jeton configurée. Un cache de 60 s évite
/// de solliciter le serveur à chaque requête locale. L'injoignabilité n'est pas une
/// invalidité.
/// </summary>
public sealed class TokenValidator
{
    private readonly AgentConfig _cfg;
    /// <summary>
    /// A request that runs past 5 seconds throws, and the catch below turns that into Unreachable.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly object _gate = new();
    private readonly Dictionary<string, (bool Valid, DateTime Expires)> _cache = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    public TokenValidator(AgentConfig config) => _cfg = config;

    public async Task<TokenVerdict> ValidateAsync(string token)
    {
        // In this mode any non-blank token is accepted without contacting the server.
        if (_cfg.DevAcceptAnyToken) return string.IsNullOrWhiteSpace(token) ? TokenVerdict.Invalid : TokenVerdict.Valid;
        if (string.IsNullOrWhiteSpace(token)) return TokenVerdict.Invalid;

        // An expired entry is skipped here but stays in the dictionary until the next clear.
        lock (_gate)
            if (_cache.TryGetValue(token, out var hit) && hit.Expires > DateTime.UtcNow)
                return hit.Valid ? TokenVerdict.Valid : TokenVerdict.Invalid;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _cfg.TokenVerifyUrl);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
            using var resp = await _http.SendAsync(req);

            if (resp.IsSuccessStatusCode) { Remember(token, true); return TokenVerdict.Valid; }
            // Only 2xx, 401 and 403 are cached. A 500, for example, gives Unreachable, so the next
            // call asks the server again.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            { Remember(token, false); return TokenVerdict.Invalid; }

            Log.Warn($"verify-token : réponse inattendue {(int)resp.StatusCode}.");
            return TokenVerdict.Unreachable;
        }
        catch (Exception ex)
        {
            Log.Warn($"verify-token injoignable : {ex.Message}");
            return TokenVerdict.Unreachable;
        }
    }

    private void Remember(string t, bool v)
    {
        // Once there are more than 16 entries, the whole cache is emptied before the new one is
        // added, so it never holds more than 17.
        lock (_gate) { if (_cache.Count > 16) _cache.Clear(); _cache[t] = (v, DateTime.UtcNow + CacheTtl); }
    }
}
