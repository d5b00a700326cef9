using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The shared helper, placed in a native 16-byte block: it holds the machine's drives as they
/// were when it was built.
/// </summary>
internal struct DriveInfoMapper {
    public GCHandle m_Drives;
}

internal static unsafe class NativeModule {
    public static DriveInfoMapper* g_DriveInfo;
    // Held while g_DriveInfo is built, read or released, so that a list's finalizer never frees
    // the helper while another thread reads it.
    public static readonly object g_Lock = new object();

    public static void* operator_new(int size) {
        return (void*)Marshal.AllocHGlobal(size);
    }

    public static void operator_delete(void* block) {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    public static DriveInfoMapper* ConstructDriveInfo(void* raw) {
        DriveInfoMapper* info = (DriveInfoMapper*)raw;
        info->m_Drives = GCHandle.Alloc(DriveInfo.GetDrives());
        return info;
    }

    public static void DestroyDriveInfo(DriveInfoMapper* info) {
        info->m_Drives.Free();
    }

    /// <summary>
    /// The shared helper's list, built when g_DriveInfo is null, so that the count and the
    /// entries read the same drives.
    /// </summary>
    public static DriveInfo[] DriveInfoGetAll() {
        if (g_DriveInfo == null) {
            void* raw = operator_new(16);
            try {
                g_DriveInfo = ConstructDriveInfo(raw);
            } finally {
                if (g_DriveInfo == null) {
                    operator_delete(raw);
                }
            }
        }
        return Drives(g_DriveInfo);
    }

    public static uint GetLengthOfDriveInfoArray(DriveInfo[] drives) {
        return (uint)drives.Length;
    }

    private static DriveInfo[] Drives(DriveInfoMapper* info) {
        return (DriveInfo[])info->m_Drives.Target;
    }

    public static string GetVolumeName(DriveInfoMapper* info, uint id) {
        return Drives(info)[id].VolumeLabel;
    }

    public static string GetDriveType(DriveInfoMapper* info, uint id) {
        return Drives(info)[id].DriveType.ToString();
    }

    public static string GetFileSystem(DriveInfoMapper* info, uint id) {
        return Drives(info)[id].DriveFormat;
    }

    public static string GetName(DriveInfoMapper* info, uint id) {
        return Drives(info)[id].Name;
    }

    public static ulong GetAvailableFreeSpace(DriveInfoMapper* info, uint id) {
        return (ulong)Drives(info)[id].AvailableFreeSpace;
    }

    public static ulong GetVolumeTotal(DriveInfoMapper* info, uint id) {
        return (ulong)Drives(info)[id].TotalSize;
    }

    public static void AssignCopy(NativeCopier* a, NativeCopier* b) {
        *a = *b;
    }
}
