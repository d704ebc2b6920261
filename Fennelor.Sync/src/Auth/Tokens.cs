/*
 * The session a sign-in gives: an access token, the refresh token that renews it, and when the
 * access token runs out; where it is kept between runs; and the exception for a session that has
 * ended.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fennelor.Sync.Auth;

public sealed record TokenSet(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

/// <summary>Keeps the session between runs; Save(null) forgets it.</summary>
public interface ITokenStore
{
    TokenSet? Load();
    void Save(TokenSet? tokens);
}

/// <summary>The session in a file that only this Windows user can read (DPAPI).</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore(string path) : ITokenStore
{
    public TokenSet? Load()
    {
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TokenSet>(plain);
        }
        catch (Exception e) when (e is IOException or CryptographicException or JsonException) { return null; }
    }

    public void Save(TokenSet? tokens)
    {
        if (tokens is null) { File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), null, DataProtectionScope.CurrentUser));
    }
}

/// <summary>The session has ended (signed out, or the server refused to renew it).</summary>
public sealed class SignedOutException(string message = "You're signed out.") : Exception(message);
