/*
 * Registers a per-account sync root with the shell's storage provider manager, then checks or
 * removes it through the registry keys the shell keeps under SyncRootManager. Every method builds
 * the same id from the provider name, the current user's SID and the account id, so registration,
 * lookup and removal all use one key name. RegisterAsync creates the folder, resolves it and then
 * tells the shell that associations changed. Both unregister paths ignore the element-not-found
 * error, so removing an absent root returns quietly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Provider;
using Windows.Security.Cryptography;

namespace Fennelor.Sync.Windows;

/// <summary>
/// Registers / unregisters the Cloud-Filter sync root with the Shell
/// (rooted under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\
/// SyncRootManager).
/// </summary>
public static class SyncRootRegistrar
{
    /// <summary>
    /// First segment of every sync-root id and of the prefix UnregisterAll matches on.
    /// </summary>
    private const string Provider = "Fennelor";

    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    /// <summary>Stable sync-root id for an account on this machine.</summary>
    public static string SyncRootId(string accountId) =>
        $"{Provider}!{WindowsIdentity.GetCurrent().User}!{accountId}";

    public static bool IsRegistered(string accountId)
    {
        // Only the subkey's existence is tested, not its values; account a1 looks up
        // Fennelor!<user SID>!a1.
        using var key = Registry.LocalMachine.OpenSubKey(
            KeyPath + "\\" + SyncRootId(accountId));
        return key != null;
    }

    /// <param name="version">The sync-root registration version.</param>
    public static async Task RegisterAsync(
        string rootPath, string accountId, string displayName,
        string iconPath, string version)
    {
        // GetFolderFromPathAsync needs an existing folder; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(rootPath);
        var info = new StorageProviderSyncRootInfo
        {
            Id = SyncRootId(accountId),
            Path = await StorageFolder.GetFolderFromPathAsync(rootPath),
            DisplayNameResource = displayName,
            IconResource = iconPath,
            Version = version,
            HydrationPolicy = StorageProviderHydrationPolicy.Progressive,
            HydrationPolicyModifier =
                StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed,
            PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
            InSyncPolicy = StorageProviderInSyncPolicy.FileCreationTime
                | StorageProviderInSyncPolicy.DirectoryCreationTime
                | StorageProviderInSyncPolicy.FileLastWriteTime
                | StorageProviderInSyncPolicy.DirectoryLastWriteTime,
            HardlinkPolicy = StorageProviderHardlinkPolicy.None,
            // Offers "Always keep on this device" and "Free up space", which the sync follows.
            AllowPinning = true,
            ShowSiblingsAsGroup = false,
            RecycleBinUri = new Uri("https://cloud.example/studio/trash"),
            Context = CryptographicBuffer.ConvertStringToBinary(
                accountId, BinaryStringEncoding.Utf8),
        };
        // Registration creates the key that IsRegistered and IsCurrent later read.
        StorageProviderSyncRootManager.Register(info);

        // Sends an association-change event with no item, so the shell re-reads its registrations.
        SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    private const int ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x0;

    /// <summary>True if the sync root exists in the shell with the expected
    /// display name and icon.</summary>
    public static bool IsCurrent(string accountId, string displayName, string iconPath)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            KeyPath + "\\" + SyncRootId(accountId));
        // A missing key or a non-string value reads as null, so the result is false for any
        // non-null displayName.
        return key?.GetValue("DisplayNameResource") as string == displayName
            && key.GetValue("IconResource") as string == iconPath;
    }

    /// <summary>Unregister every Fennelor sync root of the current user on this machine (when uninstalling).</summary>
    public static void UnregisterAll()
    {
        // The trailing separator keeps roots of other user SIDs from matching.
        var prefix = $"{Provider}!{WindowsIdentity.GetCurrent().User}!";
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        // Ordinal matching; a missing SyncRootManager key gives an empty list.
        var ids = key?.GetSubKeyNames().Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
                  ?? Array.Empty<string>();
        foreach (var id in ids)
        {
            // Only element-not-found is swallowed; any other error propagates and stops the loop.
            try { StorageProviderSyncRootManager.Unregister(id); }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070490)) { }
        }
    }

    public static void Unregister(string accountId)
    {
        try
        {
            StorageProviderSyncRootManager.Unregister(SyncRootId(accountId));
        }
        catch (Exception ex) when (ex.HResult == unchecked((int)0x80070490))
        {
            // Element not found: already unregistered.
        }
    }
}
