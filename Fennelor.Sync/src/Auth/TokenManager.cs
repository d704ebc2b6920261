/*
 * Holds the session and hands out a valid access token, renewing it through the Core service's
 * token endpoint shortly before it runs out. A renewal the server refuses ends the session: the
 * tokens are forgotten, SignedOut is raised and the caller gets SignedOutException. A renewal that
 * cannot reach the server throws HttpRequestException and keeps the session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Fennelor.Sync.Auth;

public sealed class TokenManager : IDisposable
{
    internal const string ClientId = "fennelor-desktop";

    private readonly Uri _core;
    private readonly ITokenStore _store;
    private readonly HttpClient _http = new();
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private TokenSet? _tokens;

    public TokenManager(Uri core, ITokenStore store)
    {
        _core = core;
        _store = store;
        _tokens = store.Load();
    }

    public event EventHandler? SignedOut;

    public bool IsSignedIn => _tokens is not null;

    public void Accept(TokenSet tokens)
    {
        _tokens = tokens;
        _store.Save(tokens);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var tokens = _tokens ?? throw new SignedOutException();
        if (tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return tokens.AccessToken;
        await _refresh.WaitAsync(ct);
        try
        {
            // Another caller may have renewed it while this one waited.
            if (_tokens is null) throw new SignedOutException();
            if (!ReferenceEquals(_tokens, tokens)) return _tokens.AccessToken;
            // Not cancelled once sent: the server uses the refresh token up, and only its answer holds the next one.
            var renewed = await ExchangeAsync(_http, _core,
                [new("grant_type", "refresh_token"), new("refresh_token", tokens.RefreshToken), new("client_id", ClientId)], CancellationToken.None);
            if (renewed is null)
            {
                SignOut();
                SignedOut?.Invoke(this, EventArgs.Empty);
                throw new SignedOutException("Your session has ended. Sign in again.");
            }
            Accept(renewed);
            return renewed.AccessToken;
        }
        finally { _refresh.Release(); }
    }

    /// <summary>Makes the next GetAccessTokenAsync renew the token, after the server turned this one down.</summary>
    internal void Expire(string accessToken)
    {
        if (_tokens is { } t && t.AccessToken == accessToken) _tokens = t with { ExpiresAt = DateTimeOffset.MinValue };
    }

    public void SignOut()
    {
        _tokens = null;
        _store.Save(null);
    }

    /// <summary>Posts a grant to the token endpoint; null when the server refuses it.</summary>
    internal static async Task<TokenSet?> ExchangeAsync(HttpClient http, Uri core,
        IEnumerable<KeyValuePair<string, string>> form, CancellationToken ct)
    {
        using var response = await http.PostAsync(new Uri(core, "oauth/token"), new FormUrlEncodedContent(form), ct);
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized) return null;
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<TokenAnswer>(ct)
            ?? throw new HttpRequestException("The token endpoint gave an empty answer.");
        return new TokenSet(answer.AccessToken, answer.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(answer.ExpiresIn));
    }

    private sealed record TokenAnswer(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    public void Dispose()
    {
        _http.Dispose();
        _refresh.Dispose();
    }
}
