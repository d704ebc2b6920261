/*
 * The sync library's jobs against the Core stand-in, called as the desktop program calls them:
 * sign-in, token renewal and sign-out, device registration and revocation, organisations and their
 * usage, and the state file; then the refusals those rest on.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Fennelor.Sync.Api;
using Fennelor.Sync.Auth;
using Fennelor.Sync.State;
using Fennelor.Sync.WindowsHost;
using Microsoft.Data.Sqlite;

namespace Fennelor.Sync.Tests;

/// <summary>
/// Tests share the single server from the core collection fixture, so each signs in afresh and
/// keeps its own tokens. Uploads and devices from one test stay on the server for the others, which
/// is why the usage test uploads under a new random name and compares before with after.
/// </summary>
[Collection("core")]
public sealed class SyncLibraryTests(CoreFixture core)
{
    /// <summary>
    /// Set once, an hour before the type loads, so any token given it counts as expired.
    /// </summary>
    private static readonly DateTimeOffset Past = DateTimeOffset.UtcNow.AddHours(-1);

    [Fact]
    public async Task SignIn_GivesTheSeededUser()
    {
        // The user entry in seed.json, read with web naming, is the profile the server must
        // return.
        var seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        var (_, api) = await core.SignInAsync();
        Assert.Equal(seed.RootElement.GetProperty("user").Deserialize<UserProfile>(JsonSerializerOptions.Web), await api.MeAsync());
    }

    [Fact]
    public async Task ExpiredToken_IsRenewed_AndARefusedRenewalSignsOut()
    {
        var store = new MemoryTokenStore();
        using var tokens = new TokenManager(core.Core, store);
        var api = new CoreClient(core.Core, tokens);
        var first = await core.SignInTokensAsync();
        // The same tokens with a past expiry, so the next call renews first.
        tokens.Accept(first with { ExpiresAt = Past });
        await api.MeAsync();
        // A renewal writes the new tokens to the store.
        var renewed = store.Load()!;
        Assert.NotEqual(first.AccessToken, renewed.AccessToken);
        Assert.NotEqual(first.RefreshToken, renewed.RefreshToken);
        Assert.True(renewed.ExpiresAt > DateTimeOffset.UtcNow);

        var signedOut = 0;
        tokens.SignedOut += (_, _) => signedOut++;
        tokens.Accept(first with { ExpiresAt = Past }); // its refresh token was used up by the renewal
        // The refused renewal ends the call with SignedOutException and raises SignedOut exactly
        // once, and the stored tokens are removed.
        await Assert.ThrowsAsync<SignedOutException>(api.MeAsync);
        Assert.Equal(1, signedOut);
        Assert.False(tokens.IsSignedIn);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task Device_WorksUntilRevoked()
    {
        var (_, api) = await core.SignInAsync();
        var device = await api.RegisterDeviceAsync("Test PC", "linux", "1.0");
        api.DeviceId = device.Id;
        Assert.NotEmpty(await api.ListOrganizationsAsync());
        await api.RevokeDeviceAsync(device.Id);
        // Once the device is revoked, the same session is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<CoreApiException>(api.MeAsync)).StatusCode);
    }

    [Fact]
    public async Task Organizations_HaveUsage_ThatGrowsWithAnUpload()
    {
        var (_, api) = await core.SignInAsync();
        var orgs = await api.ListOrganizationsAsync();
        // The seeded account has two organisations, exactly one of them personal.
        Assert.Equal(2, orgs.Count);
        Assert.Single(orgs, o => o.Kind == "personal");
        foreach (var o in orgs) Assert.True((await api.StorageUsageAsync(o.Id)).PermanentQuotaBytes > 0);

        var org = orgs.First(o => o.Kind != "personal").Id;
        var before = await api.StorageUsageAsync(org);
        // A random name, since the shared server keeps files from the other tests.
        var file = await api.UploadAsync(org, null, $"{Guid.NewGuid():N}.bin", new MemoryStream(new byte[1234]));
        Assert.Equal(1234, file.Size);
        // Usage grows by exactly the uploaded size.
        Assert.Equal(before.PermanentBytes + 1234, (await api.StorageUsageAsync(org)).PermanentBytes);
    }

    [Fact]
    public void SyncState_KeepsSettingsAndOrgsAcrossReopening()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        try
        {
            var path = Path.Combine(dir.FullName, "state.db");
            using (var state = new SyncState(path))
            {
                state.Set("root", "/old");
                // The second Set overwrites the first, and SaveOrg with the same id replaces the
                // record, so one organisation with "7" remains.
                state.Set("root", "/home/ada/Fennelor");
                state.SaveOrg(new OrgRoot("o1", "Ada", null));
                state.SaveOrg(new OrgRoot("o1", "Ada", "7"));
            }
            using (var state = new SyncState(path))
            {
                Assert.Equal("/home/ada/Fennelor", state.Get("root"));
                Assert.Null(state.Get("missing"));
                Assert.Equal([new OrgRoot("o1", "Ada", "7")], state.Orgs());
            }
        }
        finally
        {
            // Releases pooled connections that could hold state.db open, which would make the
            // delete fail.
            SqliteConnection.ClearAllPools();
            dir.Delete(true);
        }
    }

    [Theory]
    [InlineData("state")]          // the loopback answer does not carry the state sent
    [InlineData("code_challenge")] // the verifier does not match the challenge the server got
    public async Task SignIn_IsRefused_WhenTheAnswerDoesNotMatch(string parameter)
    {
        // Replaces the value of the named parameter in the authorize address with "tampered"; the
        // browser then visits the altered address.
        Uri Tamper(Uri uri) => new(Regex.Replace(uri.AbsoluteUri, $"(?<=[?&]{parameter}=)[^&]*", "tampered"));
        using var browser = new HttpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Kept so the page the browser got can be read after RunAsync throws.
        Task<string>? page = null;
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LoopbackSignIn.RunAsync(core.Core, uri => page = browser.GetStringAsync(Tamper(uri)), null, cts.Token));
        // The browser is not told it went well when the server then refuses the code.
        Assert.Contains("could not sign you in", await page!);
    }

    [Fact]
    public async Task Call_WithAForgedToken_AndARefusedRenewal_SignsOut()
    {
        using var tokens = new TokenManager(core.Core, new MemoryTokenStore());
        // The server never issued these tokens and will not renew with "bogus", so the call ends
        // in SignedOutException.
        tokens.Accept(new TokenSet("e30.e30.forged", "bogus", DateTimeOffset.UtcNow.AddHours(1)));
        await Assert.ThrowsAsync<SignedOutException>(new CoreClient(core.Core, tokens).MeAsync);
        Assert.False(tokens.IsSignedIn);
    }
}
