/*
 * Checks that lists and entries report the same values as DriveInfo.GetDrives, and that disposing
 * a list sets NativeModule.g_DriveInfo back to null. Entry reads also run alongside finalizers of
 * lists that were never disposed.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// Every test touches the one shared helper, so they stay in one class, which xunit never runs in
// parallel, and each disposes the lists it makes.
public unsafe class CacheEntryListTests {
    [Fact]
    public void LoadEntriesAddsOneEntryPerDriveAndCountsEarlierLoads() {
        DriveInfo[] drives = DriveInfo.GetDrives();
        using (CacheEntryList list = new CacheEntryList()) {
            Assert.Equal(drives.Length, list.LoadEntries());
            // A second load appends rather than replaces: with 3 drives the count goes 3 then 6,
            // and entries 3 to 5 map back to drives 0 to 2 through i % 3.
            Assert.Equal(2 * drives.Length, list.LoadEntries());
            for (int i = 0; i < list.Count; i++) {
                DriveInfo drive = drives[i % drives.Length];
                Assert.Equal(drive.VolumeLabel, list[i].VolumeName);
                Assert.Equal(drive.Name, list[i].Name);
                Assert.Equal(drive.DriveType.ToString(), list[i].DriveType);
                Assert.Equal(drive.DriveFormat, list[i].FileSystem);
            }
        }
    }

    [Fact]
    public void CacheEntryReadsOneDrive() {
        DriveInfo[] drives = DriveInfo.GetDrives();
        int id = Array.FindIndex(drives, drive => drive.Name == "/");
        using (CacheEntryList list = new CacheEntryList()) {
            CacheEntry entry = new CacheEntry((uint)id);
            list.Add(entry);
            Assert.Equal(drives[id].VolumeLabel, entry.VolumeName);
            Assert.Equal("/", entry.Name);
            Assert.Equal(drives[id].DriveType.ToString(), entry.DriveType);
            Assert.Equal(drives[id].DriveFormat, entry.FileSystem);
            Assert.Equal((ulong)drives[id].TotalSize, entry.VolumeTotal);
            // Free space can change between reads, so it is checked as a range up to the volume
            // total, not as an exact value.
            Assert.InRange(entry.AvailableFreeSpace, 1UL, entry.VolumeTotal);
        }
    }

    [Fact]
    public void DisposeReleasesTheSharedHelperAndMayBeRepeated() {
        CacheEntryList list = new CacheEntryList();
        list.LoadEntries();
        Assert.True(NativeModule.g_DriveInfo != null);
        list.Dispose();
        Assert.True(NativeModule.g_DriveInfo == null);
        // A second Dispose on the same list must not throw and leaves the pointer null.
        list.Dispose();
        Assert.True(NativeModule.g_DriveInfo == null);

        // Lists left undisposed release the helper from the finalizer thread while entries are built.
        string name = DriveInfo.GetDrives()[0].Name;
        Thread finalizing = new Thread(() => {
            for (int i = 0; i < 100; i++) {
                new CacheEntryList();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        });
        finalizing.Start();
        while (finalizing.IsAlive) {
            // Each new CacheEntry(0) reads drive 0 while finalizers release the helper, so a read
            // must keep returning the same name until the finalizing thread ends.
            Assert.Equal(name, new CacheEntry(0).Name);
        }
    }
}
