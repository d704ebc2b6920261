/*
 * Browser sign-in by the OAuth code flow with PKCE: a one-shot listener on 127.0.0.1 takes the
 * browser's redirect, the state it carries must match the one sent, and the code is exchanged
 * together with the verifier whose hash went out as the challenge.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Fennelor.Sync.Auth;

public static class LoopbackSignIn
{
    /// <param name="openBrowser">Shows the Core service's sign-in page at this address.</param>
    /// <param name="http">Used for the code exchange; null uses a client of its own.</param>
    public static async Task<TokenSet> RunAsync(Uri core, Action<Uri> openBrowser, HttpClient? http, CancellationToken ct)
    {
        var redirect = $"http://127.0.0.1:{FreePort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        openBrowser(new Uri(core, "oauth/authorize"
            + $"?response_type=code&client_id={TokenManager.ClientId}&redirect_uri={Uri.EscapeDataString(redirect)}"
            + $"&code_challenge={challenge}&code_challenge_method=S256&state={state}"));

        HttpListenerContext context;
        using (ct.Register(listener.Stop))
        {
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
        var query = context.Request.QueryString;
        var ok = query["state"] == state && query["code"] is not null;
        // The browser hears how it went once the code is exchanged, not before.
        TokenSet? tokens = null;
        var client = http ?? new HttpClient();
        try
        {
            if (ok)
                tokens = await TokenManager.ExchangeAsync(client, core,
                    [new("grant_type", "authorization_code"), new("code", query["code"]!), new("redirect_uri", redirect),
                     new("code_verifier", verifier), new("client_id", TokenManager.ClientId)], ct);
        }
        finally
        {
            if (http is null) client.Dispose();
            var page = Encoding.UTF8.GetBytes(tokens is not null
                ? "<p>You're signed in to Fennelor. You can close this window.</p>"
                : "<p>Fennelor could not sign you in. Close this window and try again.</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, ct);
            context.Response.Close();
        }
        if (!ok) throw new InvalidOperationException("The sign-in answer did not match this request" + (query["error"] is { } e ? $" ({e})." : "."));
        return tokens ?? throw new InvalidOperationException("Fennelor refused the sign-in. Try again.");
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
