/*
 * Plain data carrier describing one job file: its name, timestamps, size, attribute bits, display
 * name and driver name. It has no logic.
 */
namespace QUANELIX.SharedRes.Models
{
    using System;

    public class JobInfo
    {
            public string FileName { get; set; }

            public DateTime CreationTime { get; set; }

            public DateTime LastWriteTime { get; set; }

            public long FileSize { get; set; }

            public int FileAttributes { get; set; }

            public string DisplayName { get; set; }

            public string DriverName { get; set; }
    }
}
