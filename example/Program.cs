using System;

// Lists this machine's drives, one line each, then releases the shared helper.
using (CacheEntryList list = new CacheEntryList()) {
    int count = list.LoadEntries();
    for (int i = 0; i < count; i++) {
        CacheEntry entry = list[i];
        Console.WriteLine($"{i + 1}/{count} {entry.Name} ({entry.VolumeName}, {entry.DriveType}, {entry.FileSystem}): {entry.AvailableFreeSpace} of {entry.VolumeTotal} bytes free");
    }
}
