/*
 * Stand-in for the Fennelor Core service, for running and testing the desktop program on one machine:
 * it listens on loopback and keeps everything in memory (accounts from seed.json or --seed FILE).
 * Sign-in approves the seeded user at once; tokens are HMAC-signed, --token-lifetime SECONDS (3600).
 * Start it with: dotnet run --project stubs/CoreServer -- --urls http://127.0.0.1:5080
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fennelor.Sync.Api;

// Builds and runs a web app over one in-memory Core object. The authorize endpoint hands out a
// one-use code for the seeded user. The token endpoint trades that code, once the PKCE S256
// verifier checks out, or a one-use refresh token, for a new refresh token and a signed access
// token. Middleware on /api answers 401 to a token not for the seeded user, and 403 to a sent
// device id that is revoked or unregistered. Organisation routes run under a lock on Core. Every
// item change takes the organisation's next stamp, which the changes route serves as its cursor,
// deleted items included.
var app = CoreServerApp.Build(args);
app.Run();

public static class CoreServerApp
{
    public static WebApplication Build(string[] args) => Build(args, null);

    /// <summary>With the accounts and items of an earlier instance, for a restart within one process.</summary>
    internal static WebApplication Build(string[] args, Core? earlier)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var core = earlier ?? new Core(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!,
            int.Parse(builder.Configuration["token-lifetime"] ?? "3600"));
        builder.Services.AddSingleton(core);
        var app = builder.Build();

        app.MapGet("/oauth/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["client_id"])
                || string.IsNullOrEmpty(q["code_challenge"]) || !Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect)
                || redirect.Scheme != "http" || redirect.Host != "127.0.0.1")
                return Fail(400, "Bad authorization request.");
            var code = Secret();
            core.Codes[code] = new(core.User.Id, q["client_id"]!, q["code_challenge"]!, q["redirect_uri"]!);
            var state = Uri.EscapeDataString(q["state"].ToString());
            return Results.Redirect($"{redirect.AbsoluteUri}{(redirect.Query.Length > 0 ? '&' : '?')}code={code}&state={state}");
        });

        app.MapPost("/oauth/token", async (HttpRequest r) =>
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
            string F(string key) => form[key].ToString();
            string? user = null;
            if (F("grant_type") == "authorization_code" && core.Codes.TryRemove(F("code"), out var c)
                && c.RedirectUri == F("redirect_uri") && c.ClientId == F("client_id")
                && c.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier")))))
                user = c.User;
            else if (F("grant_type") == "refresh_token" && core.Refresh.TryRemove(F("refresh_token"), out var u))
                user = u;
            if (user is null) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var refresh = Secret();
            core.Refresh[refresh] = user;
            return Results.Json(new
            {
                access_token = core.Issue(user), token_type = "Bearer", refresh_token = refresh, expires_in = core.Lifetime,
            });
        });

        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.Path.StartsWithSegments("/api")) { await next(); return; }
            var why = core.UserOf(ctx.Request.Headers.Authorization.ToString()) != core.User.Id ? "A valid access token is needed." : null;
            var code = why is null ? 403 : 401;
            if (why is null && ctx.Request.Headers["X-Device-Id"].ToString() is { Length: > 0 } d)
                lock (core)
                    why = core.Revoked.Contains(d) ? "This device was signed out of the account."
                        : core.Devices.ContainsKey(d) ? null : "This device is not registered.";
            if (why is null) await next();
            else await Fail(code, why).ExecuteAsync(ctx);
        });

        var api = app.MapGroup("/api");
        api.MapPost("/devices", (Device d) =>
        {
            if (string.IsNullOrWhiteSpace(d.Name)) return Fail(400, "A device needs a name.");
            var n = d with { Id = Secret()[..12] };
            lock (core) core.Devices[n.Id] = n;
            return Results.Ok(n);
        });
        api.MapDelete("/devices/{id}", (string id) =>
        {
            lock (core) return core.Devices.Remove(id) && core.Revoked.Add(id) ? Results.NoContent() : Fail(404, "No such device.");
        });
        api.MapGet("/me", () => core.User);
        api.MapGet("/organizations", () => core.Orgs.Values.Where(core.Mine).Select(o => new Organization(o.Info.Id, o.Info.Name, o.Info.Kind)));

        var orgApi = api.MapGroup("/organizations/{org}");
        orgApi.MapGet("/usage", (string org) => core.With(org, o => Results.Ok(new StorageUsage(o.Used, o.Info.QuotaBytes))));
        orgApi.MapGet("/changes", (string org, string? cursor) => core.With(org, o =>
        {
            long c = 0;
            if (!string.IsNullOrEmpty(cursor) && !long.TryParse(cursor, out c)) return Fail(400, "Bad cursor.");
            var changed = o.Items.Values.Where(n => n.Stamp > c).OrderBy(n => n.Stamp).ToList();
            return Results.Ok(new ChangeSet(changed.ConvertAll(n => n.View), (changed.Count > 0 ? changed[^1].Stamp : c).ToString()));
        }));
        orgApi.MapGet("/items/{id}/content", (string org, string id) => core.With(org, o =>
            o.Find(id) is not { IsFolder: false } n ? Fail(404, "No such file.")
            : Results.Bytes(n.Content, "application/octet-stream", enableRangeProcessing: true)));
        orgApi.MapPost("/folders", (string org, Place p) => core.With(org, o =>
            o.Check(p.ParentId, p.Name, null) ?? Results.Ok(o.Add(new Node { ParentId = p.ParentId, Name = p.Name, IsFolder = true }))));
        orgApi.MapPost("/files", async (string org, string? parentId, string name, HttpRequest r) =>
        {
            var bytes = await Body(r);
            var parent = string.IsNullOrEmpty(parentId) ? null : parentId;
            return core.With(org, o => o.Check(parent, name, null)
                ?? (o.Used + bytes.Length > o.Info.QuotaBytes ? Fail(507, "Over the organisation's quota.")
                    : Results.Ok(o.Add(new Node { ParentId = parent, Name = name, Content = bytes }))));
        });
        orgApi.MapPut("/items/{id}/content", async (string org, string id, long baseVersion, HttpRequest r) =>
        {
            var bytes = await Body(r);
            return core.With(org, o =>
            {
                if (o.Find(id) is not { IsFolder: false } n) return Fail(404, "No such file.");
                if (n.Version != baseVersion) return Fail(409, $"The server has version {n.Version}, not {baseVersion}.");
                if (o.Used - n.Content.Length + bytes.Length > o.Info.QuotaBytes) return Fail(507, "Over the organisation's quota.");
                n.Content = bytes;
                n.Version++;
                return Results.Ok(o.Touch(n, true));
            });
        });
        orgApi.MapPatch("/items/{id}", (string org, string id, Place p) => core.With(org, o =>
        {
            if (o.Find(id) is not { } n) return Fail(404, "No such item.");
            if (o.Check(p.ParentId, p.Name, id) is { } bad) return bad;
            (n.ParentId, n.Name) = (p.ParentId, p.Name);
            return Results.Ok(o.Touch(n, false));
        }));
        orgApi.MapDelete("/items/{id}", (string org, string id) => core.With(org, o =>
        {
            if (o.Find(id) is not { } n) return Fail(404, "No such item.");
            n.Deleted = true;
            o.Touch(n, false);
            return Results.NoContent();
        }));
        return app;
    }

    internal static IResult Fail(int code, string why) => Results.Text(why, "text/plain", Encoding.UTF8, code);

    private static string Secret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static async Task<byte[]> Body(HttpRequest r)
    {
        using var m = new MemoryStream();
        await r.Body.CopyToAsync(m);
        return m.ToArray();
    }
}

record Seed(UserProfile User, List<OrgSeed> Organizations);
record OrgSeed(string Id, string Name, string Kind, long QuotaBytes, List<string> Members);
record Place(string? ParentId, string Name);
record Grant(string User, string ClientId, string Challenge, string RedirectUri);

class Core(Seed seed, int lifetime)
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    public UserProfile User => seed.User;
    public int Lifetime => lifetime;
    public ConcurrentDictionary<string, Grant> Codes = new();
    public ConcurrentDictionary<string, string> Refresh = new();
    public Dictionary<string, Device> Devices = [];
    public HashSet<string> Revoked = [];
    public Dictionary<string, Org> Orgs = seed.Organizations.ToDictionary(o => o.Id, o => new Org(o));

    public bool Mine(Org o) => o.Info.Members.Contains(User.Id);

    public IResult With(string org, Func<Org, IResult> act)
    {
        lock (this) return Orgs.TryGetValue(org, out var o) && Mine(o) ? act(o) : CoreServerApp.Fail(404, "No such organisation.");
    }

    public string Issue(string user)
    {
        var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var exp = DateTimeOffset.UtcNow.AddSeconds(lifetime).ToUnixTimeSeconds();
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = user, exp, jti = Guid.NewGuid().ToString("N") }));
        return $"{head}.{body}.{B64(Sign(head + "." + body))}";
    }

    /// <summary>The user a well-signed, unexpired Bearer token stands for, else null.</summary>
    public string? UserOf(string header)
    {
        var p = header.StartsWith("Bearer ") ? header[7..].Split('.') : [];
        try
        {
            if (p.Length != 3 || !CryptographicOperations.FixedTimeEquals(Sign(p[0] + "." + p[1]), Base64Url.DecodeFromChars(p[2])))
                return null;
            var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(p[1])).RootElement;
            var live = claims.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return live ? claims.GetProperty("sub").GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    private byte[] Sign(string text) => HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(text));
    private static string B64(byte[] b) => Base64Url.EncodeToString(b);
}

class Org(OrgSeed info)
{
    public OrgSeed Info => info;
    public Dictionary<string, Node> Items = [];
    private long _seq;

    public long Used => Items.Values.Sum(n => (long)n.Content.Length);

    public Node? Find(string? id) => id is not null && Items.TryGetValue(id, out var n) && !n.Deleted ? n : null;

    /// <summary>Why an item named so cannot go under this parent (item moving, if any), or null.</summary>
    public IResult? Check(string? parentId, string? name, string? moving)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0) return CoreServerApp.Fail(400, "Bad name.");
        if (parentId is null) return null;
        if (Find(parentId) is not { } p) return CoreServerApp.Fail(404, "No such parent folder.");
        if (!p.IsFolder) return CoreServerApp.Fail(400, "The parent is not a folder.");
        for (var up = p; up is not null; up = Find(up.ParentId))
            if (up.Id == moving) return CoreServerApp.Fail(400, "A folder cannot go into itself.");
        return null;
    }

    public RemoteItem Add(Node n)
    {
        n.Id = Guid.NewGuid().ToString("N")[..16];
        Items[n.Id] = n;
        return Touch(n, true);
    }

    public RemoteItem Touch(Node n, bool contentChanged)
    {
        n.Stamp = ++_seq;
        if (contentChanged) n.ModifiedAt = DateTimeOffset.UtcNow;
        return n.View;
    }
}

class Node
{
    public string Id = "", Name = "";
    public string? ParentId;
    public bool IsFolder, Deleted;
    public long Version = 1, Stamp;
    public DateTimeOffset ModifiedAt;
    public byte[] Content = [];
    public RemoteItem View => new(Id, ParentId, Name, IsFolder, Content.Length, Version, ModifiedAt, Deleted);
}
