using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using App.Strings;

namespace AlraDex.ModelExport.Services
{
    // State of the scheduled run and of the process that owns it.
    public class ScheduleState
    {
        /// <summary>
        /// When false, OwnedByMe and OwnerAlive both return false, whatever the owner fields hold.
        /// </summary>
        public bool Armed { get; set; }

        // When the next run is due. Local time.
        public DateTime NextRun { get; set; }

        // Process that owns the schedule.
        public int OwnerPid { get; set; }

        // Start time of the owning process, in ticks.
        public long OwnerStarted { get; set; }

        // Machine that owns the schedule: pid + start alone do not identify a process across machines.
        public string OwnerHost { get; set; } = string.Empty;

        // Revit version label of the owner, shown by Describe.
        public string OwnerRevit { get; set; } = string.Empty;

        // Heartbeat from the owner. Distinguishes "owns the schedule" from "owns the schedule AND is running".
        public DateTime Heartbeat { get; set; }

        public bool Running { get; set; }
    }

    public static partial class ScheduleStore
    {
        // An owner that has gone this long with no heartbeat is no longer considered alive, so a PID that
        // Windows has since handed to another process cannot hold the schedule forever.
        private static readonly TimeSpan Stale = TimeSpan.FromMinutes(10);

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ScheduleState));

        public static ScheduleState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new ScheduleState();
                }

                using (FileStream fileStream = App.FileIO.OpenReadShared(FilePath))
                {
                    // A zero-length file reads as a fresh, unarmed state rather than as a parse
                    // error.
                    return fileStream.Length == 0 ? new ScheduleState() : (Serializer.Deserialize(fileStream) as ScheduleState);
                }
            }
            catch (FileNotFoundException)
            {
                return new ScheduleState();
            }
            catch (DirectoryNotFoundException)
            {
                return new ScheduleState();
            }
            catch
            {
                // Any other failure, a malformed file included, returns null, unlike the fresh
                // state returned when the file is missing. Callers must handle null.
                return null;
            }
        }

        public static bool Save(ScheduleState state)
        {
            return App.FileIO.TryWriteFileAtomic(FilePath, delegate (Stream stream)
            {
                // Null saves the default unarmed state, which is also what Clear writes.
                Serializer.Serialize(stream, state ?? new ScheduleState());
            });
        }

        public static bool Clear()
        {
            return Save(new ScheduleState());
        }

        public static ScheduleState Mine(DateTime nextRun, string revitYear, bool running = false)
        {
            Process current = Process.GetCurrentProcess();
            // Stamps pid, start ticks and host together so OwnedByMe can match all three later.
            // The heartbeat starts at now.
            return new ScheduleState
            {
                Armed = true,
                NextRun = nextRun,
                OwnerPid = current.Id,
                OwnerStarted = StartedTicks(current),
                OwnerHost = SafeHost(),
                OwnerRevit = revitYear ?? string.Empty,
                Heartbeat = DateTime.Now,
                Running = running
            };
        }

        // Is this process the one that armed the schedule?
        public static bool OwnedByMe(ScheduleState s)
        {
            if (s == null || !s.Armed)
            {
                return false;
            }

            Process current = Process.GetCurrentProcess();
            // All three must match, so a recycled pid on the same machine fails on its start time
            // unless either start time was unreadable.
            return s.OwnerPid == current.Id && SameStart(s.OwnerStarted, StartedTicks(current)) && string.Equals(s.OwnerHost, SafeHost(), StringComparison.OrdinalIgnoreCase);
        }

        // Is the process that armed this still alive to act on it?
        public static bool OwnerAlive(ScheduleState s)
        {
            if (s == null || !s.Armed || s.OwnerPid <= 0)
            {
                return false;
            }

            // An empty host skips this check, so a state written without a host is judged by pid
            // and start time alone.
            if (!string.IsNullOrEmpty(s.OwnerHost) && !string.Equals(s.OwnerHost, SafeHost(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The current process is the owner.
            if (OwnedByMe(s))
            {
                return true;
            }

            try
            {
                // GetProcessById throws when no process has that pid, and the catch turns that
                // into "not alive".
                Process process = Process.GetProcessById(s.OwnerPid);
                if (process == null || process.HasExited || !SameStart(s.OwnerStarted, StartedTicks(process)))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // A run in progress is always the owner's, whatever its heartbeat says.
            if (s.Running)
            {
                return true;
            }

            // A heartbeat that was never set means not alive. Otherwise it must be younger than
            // Stale: 9 minutes old passes, 10 does not.
            return s.Heartbeat != default(DateTime) && DateTime.Now - s.Heartbeat < Stale;
        }

        public static bool SameStart(long recorded, long actual)
        {
            // Zero means the start time could not be read (StartedTicks returns 0 on failure), and
            // then only the pid is compared.
            return recorded == 0 || actual == 0 || recorded == actual;
        }

        public static string Describe(ScheduleState s)
        {
            if (s == null)
            {
                return string.Empty;
            }

            return (string.IsNullOrWhiteSpace(s.OwnerRevit) ? StringTable.LoadString768() : StringTable.LoadString767() + s.OwnerRevit) + StringTable.LoadString769() + s.OwnerPid + StringTable.LoadString411();
        }

        private static long StartedTicks(Process p)
        {
            try
            {
                // Reading StartTime can throw, for example when access is denied or the process
                // has exited. 0 stands for unknown.
                return p.StartTime.Ticks;
            }
            catch
            {
                return 0L;
            }
        }

        private static string SafeHost()
        {
            try
            {
                return Environment.MachineName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
