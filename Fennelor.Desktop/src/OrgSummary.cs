using Fennelor.Sync.Api;

namespace Fennelor.Desktop;

/// <summary>Thin UI wrapper around one organization plus its storage usage.</summary>
public sealed record OrgSummary(
    string Id,
    string Name,
    string LocalName,
    string Kind,
    StorageUsage? Usage);
