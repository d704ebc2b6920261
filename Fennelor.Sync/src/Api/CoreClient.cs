/*
 * The Fennelor Core service's HTTP API as the desktop program uses it: the account, its
 * organisations and their storage, this device's registration, and the items of an organisation
 * (change feed, ranged download, upload, folders, move and rename, delete to trash). Every call
 * carries the access token and, once registered, the device id. A 401 renews the token once and
 * tries again; a second one means the session has ended (SignedOutException). Any other refusal is
 * a CoreApiException with the status code: 409 on a new version means the server's copy moved on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fennelor.Sync.Auth;

namespace Fennelor.Sync.Api;

public sealed record Device(string Id, string Name, string Platform, string Version);

public sealed record UserProfile(string Id, string Name, string Email);

/// <summary>Kind is "personal" for the account's own organisation.</summary>
public sealed record Organization(string Id, string Name, string Kind);

public sealed record StorageUsage(long PermanentBytes, long PermanentQuotaBytes);

/// <summary>An item as the server has it; ParentId is null at the organisation's top.</summary>
public sealed record RemoteItem(
    string Id, string? ParentId, string Name, bool IsFolder, long Size, long Version,
    DateTimeOffset ModifiedAt, bool Deleted = false);

/// <summary>The items changed since a cursor, in the order they changed, and the cursor to ask from next.</summary>
public sealed record ChangeSet(List<RemoteItem> Items, string Cursor);

public sealed class CoreApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class CoreClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Uri _core;
    private readonly TokenManager _tokens;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public CoreClient(Uri core, TokenManager tokens)
    {
        _core = core;
        _tokens = tokens;
    }

    /// <summary>Sent with every call once the device is registered.</summary>
    public string? DeviceId { get; set; }

    public Task<Device> RegisterDeviceAsync(string name, string platform, string version) =>
        SendAsync<Device>(HttpMethod.Post, "api/devices", JsonContent.Create(new { name, platform, version }, options: Json));

    public Task RevokeDeviceAsync(string id) => SendAsync<object>(HttpMethod.Delete, $"api/devices/{E(id)}");

    public Task<UserProfile> MeAsync() => SendAsync<UserProfile>(HttpMethod.Get, "api/me");

    public Task<List<Organization>> ListOrganizationsAsync() => SendAsync<List<Organization>>(HttpMethod.Get, "api/organizations");

    public Task<StorageUsage> StorageUsageAsync(string orgId) =>
        SendAsync<StorageUsage>(HttpMethod.Get, $"api/organizations/{E(orgId)}/usage");

    public Task<ChangeSet> ChangesAsync(string org, string? cursor, CancellationToken ct = default) =>
        SendAsync<ChangeSet>(HttpMethod.Get, $"api/organizations/{E(org)}/changes?cursor={E(cursor ?? "")}", ct: ct);

    /// <summary>The bytes from offset on, length of them; dispose the stream when done.</summary>
    public async Task<Stream> DownloadAsync(string org, string id, long offset, long length, CancellationToken ct = default)
    {
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Url($"api/organizations/{E(org)}/items/{E(id)}/content"))
        {
            Headers = { Range = new RangeHeaderValue(offset, offset + length - 1) },
        }, ct, HttpCompletionOption.ResponseHeadersRead);
        return await response.Content.ReadAsStreamAsync(ct);
    }

    public Task<RemoteItem> UploadAsync(string org, string? parentId, string name, Stream content,
        Action<double>? progress = null, CancellationToken ct = default) =>
        SendAsync<RemoteItem>(HttpMethod.Post, $"api/organizations/{E(org)}/files?parentId={E(parentId ?? "")}&name={E(name)}",
            new ProgressContent(content, progress), ct);

    /// <summary>A new version of a file; a CoreApiException with 409 when the server has a newer one than baseVersion.</summary>
    public Task<RemoteItem> UploadVersionAsync(string org, string id, long baseVersion, Stream content,
        Action<double>? progress = null, CancellationToken ct = default) =>
        SendAsync<RemoteItem>(HttpMethod.Put, $"api/organizations/{E(org)}/items/{E(id)}/content?baseVersion={baseVersion}",
            new ProgressContent(content, progress), ct);

    public Task<RemoteItem> CreateFolderAsync(string org, string? parentId, string name) =>
        SendAsync<RemoteItem>(HttpMethod.Post, $"api/organizations/{E(org)}/folders", JsonContent.Create(new { parentId, name }, options: Json));

    public Task<RemoteItem> MoveAsync(string org, string id, string? parentId, string name) =>
        SendAsync<RemoteItem>(HttpMethod.Patch, $"api/organizations/{E(org)}/items/{E(id)}", JsonContent.Create(new { parentId, name }, options: Json));

    /// <summary>Moves the item to the organisation's trash.</summary>
    public Task DeleteAsync(string org, string id) => SendAsync<object>(HttpMethod.Delete, $"api/organizations/{E(org)}/items/{E(id)}");

    private static string E(string value) => Uri.EscapeDataString(value);

    private Uri Url(string path) => new(_core, path);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content = null, CancellationToken ct = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(method, Url(path)) { Content = content }, ct);
        if (response.StatusCode == HttpStatusCode.NoContent) return default!;
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
            ?? throw new CoreApiException((int)response.StatusCode, "The server gave an empty answer.");
    }

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        for (var attempt = 0; ; attempt++)
        {
            var token = await _tokens.GetAccessTokenAsync(ct);
            var request = build();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (DeviceId is { } device) request.Headers.Add("X-Device-Id", device);
            var response = await _http.SendAsync(request, completion, ct);
            if (response.IsSuccessStatusCode) return response;
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (attempt > 0) throw new SignedOutException("The server turned this session down. Sign in again.");
                    _tokens.Expire(token);
                    continue;
                }
                var message = await response.Content.ReadAsStringAsync(ct);
                throw new CoreApiException((int)response.StatusCode,
                    string.IsNullOrWhiteSpace(message) ? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}." : message);
            }
        }
    }

    /// <summary>A stream sent from its start on every try, reporting how much of it has gone.</summary>
    private sealed class ProgressContent(Stream source, Action<double>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context, CancellationToken ct)
        {
            source.Position = 0;
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress?.Invoke((double)done / source.Length);
            }
        }

        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) =>
            SerializeToStreamAsync(target, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }
}
