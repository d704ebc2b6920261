/*
 * What the sync remembers between runs, in one SQLite file (state.db): plain settings, one row per
 * organisation (its folder name and change cursor) and one row per item the server and this PC
 * share. One connection is shared, so every call takes a lock; every value goes in as a parameter.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fennelor.Sync.State;

/// <summary>An organisation's top folder under the sync root, and where its change feed was last read.</summary>
public sealed record OrgRoot(string Id, string LocalName, string? Cursor);

/// <summary>
/// A synced file or folder: its server identity and version, where it lies under the sync root,
/// and when it was last opened on this PC.
/// </summary>
public sealed record Item(
    string Org,
    string Id,
    string? ParentId,
    string Name,
    bool IsFolder,
    long Size,
    long Version,
    DateTimeOffset? ModifiedAt,
    string RelativePath,
    DateTimeOffset? OpenedAt = null);

public sealed class SyncState : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly Lock _lock = new();

    public SyncState(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        Execute("""
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS orgs (id TEXT PRIMARY KEY, local_name TEXT NOT NULL, cursor TEXT);
            CREATE TABLE IF NOT EXISTS items (
                org TEXT NOT NULL, id TEXT NOT NULL, parent_id TEXT, name TEXT NOT NULL,
                is_folder INTEGER NOT NULL, size INTEGER NOT NULL, version INTEGER NOT NULL,
                modified_at TEXT, path TEXT NOT NULL, opened_at TEXT,
                PRIMARY KEY (org, id));
            CREATE INDEX IF NOT EXISTS items_path ON items (path);
            """);
    }

    public string? Get(string key) =>
        Query("SELECT value FROM settings WHERE key = $key", r => r.GetString(0), ("$key", key)).FirstOrDefault();

    public void Set(string key, string value) =>
        Execute("INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = $value",
            ("$key", key), ("$value", value));

    public List<OrgRoot> Orgs() =>
        Query("SELECT id, local_name, cursor FROM orgs", r => new OrgRoot(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)));

    public void SaveOrg(OrgRoot org) =>
        Execute("INSERT OR REPLACE INTO orgs (id, local_name, cursor) VALUES ($id, $name, $cursor)",
            ("$id", org.Id), ("$name", org.LocalName), ("$cursor", org.Cursor));

    private const string SelectItems = "SELECT org, id, parent_id, name, is_folder, size, version, modified_at, path, opened_at FROM items";

    public Item? GetItem(string org, string id) =>
        Query(SelectItems + " WHERE org = $org AND id = $id", ReadItem, ("$org", org), ("$id", id)).FirstOrDefault();

    public Item? ItemAt(string relativePath) =>
        Query(SelectItems + " WHERE path = $path", ReadItem, ("$path", relativePath)).FirstOrDefault();

    public List<Item> Items() => Query(SelectItems, ReadItem);

    public void Put(Item item) =>
        Execute("""
            INSERT OR REPLACE INTO items (org, id, parent_id, name, is_folder, size, version, modified_at, path, opened_at)
            VALUES ($org, $id, $parent, $name, $folder, $size, $version, $modified, $path, $opened)
            """,
            ("$org", item.Org), ("$id", item.Id), ("$parent", item.ParentId), ("$name", item.Name),
            ("$folder", item.IsFolder), ("$size", item.Size), ("$version", item.Version),
            ("$modified", item.ModifiedAt?.ToString("O")), ("$path", item.RelativePath), ("$opened", item.OpenedAt?.ToString("O")));

    public void Opened(string org, string id, DateTimeOffset at) =>
        Execute("UPDATE items SET opened_at = $at WHERE org = $org AND id = $id", ("$org", org), ("$id", id), ("$at", at.ToString("O")));

    /// <summary>Moves the rows under a folder along with it.</summary>
    public void MoveChildren(string org, string fromPath, string toPath) =>
        Execute("""
            UPDATE items SET path = $to || substr(path, length($from) + 1)
            WHERE org = $org AND substr(path, 1, length($from) + 1) = $from || $sep
            """,
            ("$org", org), ("$from", fromPath), ("$to", toPath), ("$sep", Path.DirectorySeparatorChar.ToString()));

    /// <summary>Forgets an item and, for a folder, everything under it.</summary>
    public void Remove(Item item) =>
        Execute("""
            DELETE FROM items WHERE org = $org
            AND (id = $id OR substr(path, 1, length($path) + 1) = $path || $sep)
            """,
            ("$org", item.Org), ("$id", item.Id), ("$path", item.RelativePath), ("$sep", Path.DirectorySeparatorChar.ToString()));

    private static Item ReadItem(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3),
        r.GetBoolean(4), r.GetInt64(5), r.GetInt64(6),
        r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7), CultureInfo.InvariantCulture), r.GetString(8),
        r.IsDBNull(9) ? null : DateTimeOffset.Parse(r.GetString(9), CultureInfo.InvariantCulture));

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Execute(string sql, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    public void Dispose() => _db.Dispose();
}
