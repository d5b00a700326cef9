/*
 * Wraps a native drive-information block that is shared process-wide through
 * NativeModule.g_DriveInfo and guarded by NativeModule.g_Lock. CacheEntryList.LoadEntries asks the
 * native side for the number of drives and builds one CacheEntry per index. Each CacheEntry copies
 * six values for its index out of the shared block when it is constructed. The block is created
 * lazily by whichever code first finds it null. Disposing CacheEntryList destroys and frees the
 * block, so entries built afterwards cause a new block to be created.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Holds a snapshot of one drive's values taken at construction; later changes on the native side
/// are not reflected here.
/// </summary>
public unsafe class CacheEntry : IDisposable {
    private ulong m_AvailableFreeSpace;
    private ulong m_VolumeTotal;
    private string m_VolumeName;
    private string m_DriveType;
    private string m_FileSystem;
    private string m_Name;

    public CacheEntry(uint id) {
        // Creation and all six reads share one lock, so another thread cannot free or replace the
        // block between them.
        lock (NativeModule.g_Lock) {
            if (NativeModule.g_DriveInfo == null) {
                void* raw = NativeModule.operator_new(16);
                // success stays false only if ConstructDriveInfo throws; the finally block then
                // returns the 16 raw bytes before the exception propagates.
                bool success = false;
                DriveInfoMapper* info;
                try {
                    if (raw != null) {
                        info = NativeModule.ConstructDriveInfo(raw);
                    } else {
                        // A null allocation leaves g_DriveInfo null, so the getters below receive
                        // a null mapper.
                        info = null;
                    }
                    success = true;
                } finally {
                    if (!success) {
                        NativeModule.operator_delete(raw);
                    }
                }
                NativeModule.g_DriveInfo = info;
            }
            DriveInfoMapper* mapper = NativeModule.g_DriveInfo;
            m_VolumeName = NativeModule.GetVolumeName(mapper, id);
            m_DriveType = NativeModule.GetDriveType(mapper, id);
            m_FileSystem = NativeModule.GetFileSystem(mapper, id);
            m_Name = NativeModule.GetName(mapper, id);
            m_AvailableFreeSpace = NativeModule.GetAvailableFreeSpace(mapper, id);
            m_VolumeTotal = NativeModule.GetVolumeTotal(mapper, id);
        }
    }

    ~CacheEntry() {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing) {
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public string VolumeName {
        get { return m_VolumeName; }
        set { m_VolumeName = value; }
    }
    
    public ulong AvailableFreeSpace {
        get { return m_AvailableFreeSpace; }
    }

    public ulong VolumeTotal {
        get { return m_VolumeTotal; }
    }

    public string DriveType {
        get { return m_DriveType; }
    }

    public string FileSystem {
        get { return m_FileSystem; }
    }

    public string Name {
        get { return m_Name; }
    }
}

public class CacheEntryList : List<CacheEntry>, IDisposable {
    /// <summary>
    /// Appends one entry per native index and returns the total Count, which includes any entries
    /// already in the list. For example, a length of 3 on an empty list adds indices 0, 1 and 2 and
    /// returns 3, while a second call returns 6.
    /// </summary>
    public int LoadEntries() {
        lock (NativeModule.g_Lock) {
            uint index;
            uint length = NativeModule.GetLengthOfDriveInfoArray(NativeModule.DriveInfoGetAll());

            index = 0;
            // A length of zero adds nothing, and the method returns the existing Count.
            if (0 < length) {
                do {
                    Add(new CacheEntry(index));
                    index++;
                } while (index < length);
            }
            return Count;
        }
    }

    /// <summary>
    /// Disposes every non-null entry first and only then releases the shared native block.
    /// </summary>
    private void ReleaseAll() {
        using (List<CacheEntry>.Enumerator enumerator = GetEnumerator()) {
            if (enumerator.MoveNext()) {
                do {
                    IDisposable entry = enumerator.Current;
                    if (entry != null) {
                        entry.Dispose();
                    }
                } while (enumerator.MoveNext());
            }
        }
        ReleaseDriveInfoBlock();
    }

    /// <summary>
    /// If no block exists, this constructs one first, then destroys and frees whatever block is
    /// present. Unless construction throws, it ends with g_DriveInfo null.
    /// </summary>
    private unsafe void ReleaseDriveInfoBlock() {
        lock (NativeModule.g_Lock) {
            DriveInfoMapper* info;
            if (NativeModule.g_DriveInfo == null) {
                void* raw = NativeModule.operator_new(16);
                bool success = false;
                try {
                    if (raw != null) {
                        info = NativeModule.ConstructDriveInfo(raw);
                        success = true;
                    } else {
                        info = null;
                        success = true;
                    }
                } finally {
                    if (!success) {
                        NativeModule.operator_delete(raw);
                    }
                }
                NativeModule.g_DriveInfo = info;
                if (info == null) return;
            }
            if (NativeModule.g_DriveInfo != null) {
                NativeModule.DestroyDriveInfo(NativeModule.g_DriveInfo);
                NativeModule.operator_delete(NativeModule.g_DriveInfo);
            }
            NativeModule.g_DriveInfo = null;
        }
    }

    ~CacheEntryList() {
        Dispose(false);
    }

    /// <summary>
    /// The finalizer path leaves the entries alone, since they may already have been finalized, and
    /// only frees the native block.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            ReleaseAll();
        } else {
            ReleaseDriveInfoBlock();
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal struct NativeCopier {
    /// <summary>
    /// Passes both pointers unchanged to NativeModule.AssignCopy.
    /// </summary>
    public static unsafe void Assign(NativeCopier* a, NativeCopier* b) {
        NativeModule.AssignCopy(a, b);
    }
}

internal struct NativeAssigner {
    public static unsafe void Assign(NativeAssigner* a, NativeAssigner* b) {
    }
}
