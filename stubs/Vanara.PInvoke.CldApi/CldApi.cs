/*
 * Source stand-in for the NuGet package Vanara.PInvoke.CldApi, which no registry here serves.
 * It holds only the members Fennelor's CloudFilesTree calls, declared against cldapi.dll from
 * Microsoft's Cloud Files API documentation (cfapi.h). Structures follow the C layouts; where C
 * has a union after a leading ULONG, the union starts at offset 8 because its parts hold 8-byte
 * members. Callback structures are blittable so the platform's memory is read in place.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using static Vanara.PInvoke.Kernel32;

[assembly: DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

namespace Vanara.PInvoke;

public static partial class CldApi
{
    private const string Lib = "cldapi.dll";

    private static string Str(nint p) => Marshal.PtrToStringUni(p) ?? string.Empty;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void CF_CALLBACK(in CF_CALLBACK_INFO CallbackInfo, in CF_CALLBACK_PARAMETERS CallbackParameters);

    /// <summary>
    /// Vanara's enum names every callback type of cfapi.h, but this one names only four of them
    /// plus NONE. Other types, such as validate-data, fetch-placeholders, the open and close
    /// completions and the dehydrate notifications, have no name here and show only as plain
    /// numbers.
    /// </summary>
    public enum CF_CALLBACK_TYPE : uint
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
        CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
        CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
        CF_CALLBACK_TYPE_NONE = 0xffffffff,
    }

    [Flags]
    public enum CF_CONNECT_FLAGS : uint
    {
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4,
    }

    [Flags]
    public enum CF_CALLBACK_RENAME_FLAGS : uint
    {
        CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE = 0x4,
    }

    /// <summary>
    /// cfapi.h and Vanara also define the retrieve-data, ack-data, restart-hydration,
    /// transfer-placeholders and ack-dehydrate operations. This stub has neither their names nor
    /// their parts in CF_OPERATION_PARAMETERS, so only data transfers and delete or rename
    /// acknowledgements can be built with it.
    /// </summary>
    public enum CF_OPERATION_TYPE
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
        CF_OPERATION_TYPE_ACK_DELETE = 6,
        CF_OPERATION_TYPE_ACK_RENAME = 7,
    }

    [Flags]
    public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
    {
        CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1,
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
        CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE = 0x4,
    }

    [Flags]
    public enum CF_CREATE_FLAGS : uint { CF_CREATE_FLAG_NONE = 0 }

    [Flags]
    public enum CF_OPEN_FILE_FLAGS : uint
    {
        CF_OPEN_FILE_FLAG_NONE = 0,
        CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x2,
    }

    [Flags]
    public enum CF_UPDATE_FLAGS : uint
    {
        CF_UPDATE_FLAG_NONE = 0,
        CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2,
        CF_UPDATE_FLAG_DEHYDRATE = 0x4,
    }

    [Flags]
    public enum CF_CONVERT_FLAGS : uint { CF_CONVERT_FLAG_MARK_IN_SYNC = 0x1 }

    [Flags]
    public enum CF_DEHYDRATE_FLAGS : uint { CF_DEHYDRATE_FLAG_NONE = 0 }

    [Flags]
    public enum CF_HYDRATE_FLAGS : uint { CF_HYDRATE_FLAG_NONE = 0 }

    /// <summary>
    /// Vanara also names the sync-root, essential-property-present and partially-on-disk bits and
    /// the invalid value of all ones. Here, when CfGetPlaceholderStateFromAttributeTag returns
    /// those, they come back only as unnamed bits, so tests for them need raw numbers.
    /// </summary>
    [Flags]
    public enum CF_PLACEHOLDER_STATE : uint
    {
        CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x1,
        CF_PLACEHOLDER_STATE_IN_SYNC = 0x8,
        CF_PLACEHOLDER_STATE_PARTIAL = 0x10,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CONNECTION_KEY { public long Internal; }

    // CF_TRANSFER_KEY and CF_REQUEST_KEY are LARGE_INTEGERs.
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_TRANSFER_KEY { public long QuadPart; }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_REQUEST_KEY { public long QuadPart; }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_REGISTRATION
    {
        public CF_CALLBACK_TYPE Type;
        public CF_CALLBACK? Callback; // marshaled as a function pointer

        public static CF_CALLBACK_REGISTRATION CF_CALLBACK_REGISTRATION_END =>
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE };
    }

#pragma warning disable CS0649 // filled in by the platform
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_INFO
    {
        public uint StructSize;
        public CF_CONNECTION_KEY ConnectionKey;
        public nint CallbackContext;
        private nint volumeGuidName;
        private nint volumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public nint FileIdentity;
        public uint FileIdentityLength;
        private nint normalizedPath;
        public CF_TRANSFER_KEY TransferKey;
        public byte PriorityHint;
        public nint CorrelationVector;
        public nint ProcessInfo; // CF_PROCESS_INFO*
        public CF_REQUEST_KEY RequestKey;

        public readonly string VolumeGuidName => Str(volumeGuidName);
        public readonly string VolumeDosName => Str(volumeDosName);
        public readonly string NormalizedPath => Str(normalizedPath);
    }

    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct CF_CALLBACK_PARAMETERS
    {
        [FieldOffset(0)] public uint ParamSize;

        /// <summary>Reads the union part (FETCHDATA, RENAME...) that this callback type carries.</summary>
        public readonly T GetParam<T>() where T : unmanaged =>
            Unsafe.ReadUnaligned<T>(ref Unsafe.Add(ref Unsafe.As<CF_CALLBACK_PARAMETERS, byte>(ref Unsafe.AsRef(in this)), 8));

        [StructLayout(LayoutKind.Sequential)]
        public struct FETCHDATA
        {
            public uint Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
            public long OptionalFileOffset;
            public long OptionalLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RENAME
        {
            public CF_CALLBACK_RENAME_FLAGS Flags;
            private nint targetPath;

            public readonly string TargetPath => Str(targetPath);
        }
    }
#pragma warning restore CS0649

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public CF_OPERATION_TYPE Type;
        public CF_CONNECTION_KEY ConnectionKey;
        public CF_TRANSFER_KEY TransferKey;
        public nint CorrelationVector;
        public nint SyncStatus;
        public CF_REQUEST_KEY RequestKey;
    }

    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct CF_OPERATION_PARAMETERS
    {
        [FieldOffset(0)] public uint ParamSize;
        [FieldOffset(8)] public TRANSFERDATA TransferData;
        [FieldOffset(8)] public ACKDELETE AckDelete;
        [FieldOffset(8)] public ACKRENAME AckRename;

        public static CF_OPERATION_PARAMETERS Create(TRANSFERDATA p) => new() { ParamSize = Size<TRANSFERDATA>(), TransferData = p };
        public static CF_OPERATION_PARAMETERS Create(ACKDELETE p) => new() { ParamSize = Size<ACKDELETE>(), AckDelete = p };
        public static CF_OPERATION_PARAMETERS Create(ACKRENAME p) => new() { ParamSize = Size<ACKRENAME>(), AckRename = p };

        // CF_SIZE_OF_OP_PARAM: the union's offset plus the size of the part in use.
        private static uint Size<T>() where T : unmanaged => 8 + (uint)Unsafe.SizeOf<T>();

        [StructLayout(LayoutKind.Sequential)]
        public struct TRANSFERDATA
        {
            public uint Flags;
            public NTStatus CompletionStatus;
            public nint Buffer;
            public long Offset;
            public long Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACKDELETE
        {
            public uint Flags;
            public NTStatus CompletionStatus;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACKRENAME
        {
            public uint Flags;
            public NTStatus CompletionStatus;
        }
    }

    // FILE_BASIC_INFO is 40 bytes in C (LARGE_INTEGER times); FileSize follows at 40.
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct CF_FS_METADATA
    {
        [FieldOffset(0)] public FILE_BASIC_INFO BasicInfo;
        [FieldOffset(40)] public long FileSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;
        public HRESULT Result;
        public long CreateUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FILE_RANGE
    {
        public long StartingOffset;
        public long Length;
    }

    /// <summary>A protected handle from CfOpenFileWithOplock, closed with CfCloseHandle.</summary>
    public sealed class SafeHCFFILE : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeHCFFILE() : base(true) { }

        protected override bool ReleaseHandle()
        {
            CfCloseHandle(handle);
            return true;
        }
    }

    [DllImport(Lib, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern HRESULT CfConnectSyncRoot(string SyncRootPath, [In] CF_CALLBACK_REGISTRATION[] CallbackTable,
        nint CallbackContext, CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfExecute(ref CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams);

    [DllImport(Lib, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern HRESULT CfCreatePlaceholders(string BaseDirectoryPath, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray,
        uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, out uint EntriesProcessed);

    [DllImport(Lib, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern HRESULT CfOpenFileWithOplock(string FilePath, CF_OPEN_FILE_FLAGS Flags, out SafeHCFFILE ProtectedHandle);

    [DllImport(Lib, ExactSpelling = true)]
    private static extern void CfCloseHandle(nint FileHandle);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint CfGetWin32HandleFromProtectedHandle(SafeHCFFILE ProtectedHandle);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfUpdatePlaceholder(nint FileHandle, ref CF_FS_METADATA FsMetadata, nint FileIdentity,
        uint FileIdentityLength, [In] CF_FILE_RANGE[]? DehydrateRangeArray, uint DehydrateRangeCount,
        CF_UPDATE_FLAGS UpdateFlags, ref long UpdateUsn, nint Overlapped);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfConvertToPlaceholder(nint FileHandle, nint FileIdentity, uint FileIdentityLength,
        CF_CONVERT_FLAGS ConvertFlags, out long ConvertUsn, nint Overlapped);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfDehydratePlaceholder(nint FileHandle, long StartingOffset, long Length,
        CF_DEHYDRATE_FLAGS DehydrateFlags, nint Overlapped);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfHydratePlaceholder(nint FileHandle, long StartingOffset, long Length,
        CF_HYDRATE_FLAGS HydrateFlags, nint Overlapped);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern CF_PLACEHOLDER_STATE CfGetPlaceholderStateFromAttributeTag(FileFlagsAndAttributes FileAttributes, uint ReparseTag);
}
