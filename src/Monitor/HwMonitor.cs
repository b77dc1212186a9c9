/*
 * Provides live sensor and system data behind short time-based caches. CachingHwMonitor is the
 * shared base for the sensor back ends: subclasses supply ReadData, and the base caches the result
 * for 250 ms, sorts the groups and derives the lists of included hardware and sensor types.
 * ProcessesMonitor and SystemMonitor follow the same check-then-rebuild pattern over a volatile
 * snapshot, with 2 s and 5 s lifetimes. HwMonitorProvider holds one instance of each helper
 * monitor. It creates sensor monitors lazily, one per MonitorType, under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TelbeTra.Entity;
using TelbeTra.Entity.Hardware;
using TelbeTra.Entity.SysInfo;
using TelbeTra.Monitor.Aida64;
using TelbeTra.Monitor.Hwinfo;
using TelbeTra.Monitor.Libre;
using TelbeTra.Monitor.Open;

namespace TelbeTra.Monitor {

    /// <summary>
    /// Describes a monitor's availability and the hardware and sensor types it reported, as
    /// returned by CachingHwMonitor.GetStatus.
    /// </summary>
    public class MonitorStatus {
        public DateTime Timestamp { get; set; }
        public bool Available { get; set; }
        public List<HardwareType> AvailableData { get; set; }
        public Dictionary<HardwareType, List<SensorType>> AvailableSensors { get; set; }
    }

    /// <summary>
    /// Template base for sensor back ends. Subclasses implement Init, Reset, IsAvailable,
    /// GetMonitorType and ReadData, and every public read goes through GetDataCached.
    /// </summary>
    public abstract class CachingHwMonitor : IHwMonitor {

        private const int CacheDataMillis = 250;
        private volatile MonitoringData _data;

        public abstract void Init();
        public abstract void Reset();
        public abstract bool IsAvailable();
        public abstract MonitorType GetMonitorType();
        protected abstract List<ISensorGroup> ReadData();

        public List<ISensorGroup> GetData(HardwareType type) {
            return GetDataCached().SensorData.Where(sd => sd.HardwareType.Equals(type)).ToList();
        }

        public MonitoringData GetData() {
            return GetDataCached();
        }

        /// <summary>
        /// Timestamp is the time of this call, not the time the data was read. AvailableData is
        /// emptied when the monitor is unavailable, but AvailableSensors is still built from
        /// whatever data GetDataCached returned.
        /// </summary>
        public MonitorStatus GetStatus() {
            var available = IsAvailable();
            var data = GetDataCached();
            return new MonitorStatus {
                Timestamp = DateTime.UtcNow,
                Available = available,
                AvailableData = available ? data.SensorData.Select(s => s.HardwareType).Distinct().ToList() : new List<HardwareType>(0),
                AvailableSensors = data.SensorData.GroupBy(sd => sd.HardwareType).ToDictionary(
                    sd => sd.Key, sd => sd.SelectMany(ss => ss.Sensors.Select(s => s.SensorType)).Distinct().ToList())
            };
        }

        public bool HasData(HardwareType type) {
            return GetData(type).Any();
        }

        private MonitoringData GetDataCached() {
            if (_data != null) {
                // The cache holds when Timestamp plus 250 ms is at or after now, so reads within
                // that window reuse the same snapshot.
                if (_data.Timestamp.AddMilliseconds(CacheDataMillis) >= DateTime.UtcNow) {
                    return _data;
                }
            }
            List<ISensorGroup> sensorData;
            try {
                sensorData = ReadData();
            } catch (Exception) {
                // A failed read returns an empty MonitoringData and leaves the cache untouched, so
                // the next call tries ReadData again.
                return new MonitoringData(GetMonitorType());
            }
            // sort
            sensorData.Sort((g1, g2) => {
                // Graphics groups are ordered among themselves by vendor rank from their Title.
                // Every other pair is ordered by the HardwareType enum value.
                if (g1.HardwareType == HardwareType.Graphics && g2.HardwareType == HardwareType.Graphics) {
                    return getGpuSort(g1.Title) - getGpuSort(g2.Title);
                }
                return g1.HardwareType.CompareTo(g2.HardwareType);
            });
            _data = new MonitoringData(GetMonitorType()) {
                SensorData = sensorData,
                IncludedHardwareTypes = sensorData.Select(s => s.HardwareType).Distinct().ToList(),
                IncludedSensorTypes = sensorData.GroupBy(sd => sd.HardwareType).ToDictionary(
                    sd => sd.Key, sd => sd.SelectMany(ss => ss.Sensors.Select(s => s.SensorType)).Distinct().ToList())
            };
            return _data;
        }

        /// <summary>
        /// Ranks a title by keyword: "NVIDIA GeForce ..." gives 0, "AMD Radeon ..." gives 1 and any
        /// other title gives 2. The sort subtracts two ranks between 0 and 2, so the result stays
        /// small.
        /// </summary>
        private int getGpuSort(string title) {
            var t = title.ToLower();
            if (t.Contains("nvidia") || t.Contains("geforce")) return 0;
            if (t.Contains("amd") || t.Contains("radeon")) return 1;
            return 2;
        }
    }

    public class ProcessesMonitor {

        private const int CacheMillis = 2000;
        private volatile ProcessStats _data;

        public ProcessStats GetProcessStats() {
            return GetDataCached();
        }

        private ProcessStats GetDataCached() {
            // Rebuilt when the snapshot is at least 2000 ms old, measured from the Timestamp set
            // in ReadProcessStats.
            if (_data == null || _data.Timestamp.AddMilliseconds(CacheMillis) <= DateTime.UtcNow) {
                _data = ReadProcessStats();
            }
            return _data;
        }

        private ProcessStats ReadProcessStats() {
            var processes = System.Diagnostics.Process.GetProcesses();
            var numberOfProcesses = (long) processes.Length;
            long numberOfThreads = 0;
            long numberOfHandles = 0;
            var details = new List<Entity.SysInfo.Process>();
            foreach (var process in processes) {
                numberOfThreads += process.Threads.Count;
                numberOfHandles += process.HandleCount;
                details.Add(new Entity.SysInfo.Process {
                    Id = process.Id,
                    Name = process.ProcessName,
                    Title = process.MainWindowTitle,
                    Memory = process.PeakWorkingSet64 / (1024 * 1024),
                    Threads = process.Threads.Count,
                    Handles = process.HandleCount
                });
            }
            // The totals are sums of Threads.Count and HandleCount over every process returned by
            // GetProcesses.
            return new ProcessStats {
                Timestamp = DateTime.UtcNow,
                Processes = numberOfProcesses,
                Threads = numberOfThreads,
                Handles = numberOfHandles,
                Details = details.ToArray()
            };
        }
    }

    public class SystemMonitor {

        private const int CacheMillis = 5000;
        private volatile SysInfo _data;

        public SysInfo GetSysInfo() {
            return GetDataCached();
        }

        private SysInfo GetDataCached() {
            if (_data == null || _data.Timestamp.AddMilliseconds(CacheMillis) <= DateTime.UtcNow) {
                _data = ReadData();
            }
            return _data;
        }

        private SysInfo ReadData() {
            return new SysInfo {
                Timestamp = DateTime.UtcNow,
                OS = GetOS(),
                OSVersion = GetOSVersion(),
                HostName = GetHostName(),
                Locale = GetLocale(),
                Uptime = GetUpTime(),
                UserName = GetUserName()
            };
        }

        private string GetOS() {
            // Reads the product name from the registry. The third argument is the value used when
            // that value name is absent.
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ProductName", "").ToString();
        }

        private string GetOSVersion() {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ReleaseId", "").ToString();
        }

        private string GetHostName() {
            return System.Environment.MachineName;
        }

        private string GetUserName() {
            return System.Environment.UserName;
        }

        private System.Globalization.CultureInfo GetLocale() {
            return System.Globalization.CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// GetTickCount64 returns milliseconds since system start as a 64-bit count, which becomes
        /// the uptime TimeSpan.
        /// </summary>
        private TimeSpan GetUpTime() {
            return TimeSpan.FromMilliseconds(GetTickCount64());
        }
        
        [System.Runtime.InteropServices.DllImport("kernel32")]
        extern static UInt64 GetTickCount64();
    }
    
    public static class HwMonitorProvider {

        /// <summary>
        /// A plain Dictionary: it is written inside the synchronized GetOrCreateMonitor and read
        /// inside the synchronized Reset, so both hold the same lock.
        /// </summary>
        private static readonly Dictionary<MonitorType, IHwMonitor> Monitors = new Dictionary<MonitorType, IHwMonitor>();
        private static readonly SystemMonitor SystemMonitor = new SystemMonitor();
        private static readonly ProcessesMonitor ProcessesMonitor = new ProcessesMonitor();
        private static readonly HardwareSpecsMonitor HardwareSpecsMonitor = new HardwareSpecsMonitor();
    
        public static HardwareSpecsMonitor GetHardwareSpecsMonitor() {
            return HardwareSpecsMonitor;
        }

        public static SystemMonitor GetSystemMonitor() {
            return SystemMonitor;
        }
    
        public static ProcessesMonitor GetProcessMonitor() {
            return ProcessesMonitor;
        }

        /// <summary>
        /// Requests every MonitorType value, so each calls GetOrCreateMonitor and every back end is
        /// created and initialised on first use.
        /// </summary>
        public static List<IHwMonitor> GetAllMonitors() {
            var types = Enum.GetValues(typeof(MonitorType));
            var monitors = new List<IHwMonitor>(types.Length);
            foreach (var type in types) {
                monitors.Add(GetOrCreateMonitor((MonitorType)type));
            }
            return monitors;
        }

        public static IHwMonitor GetMonitor(MonitorType type) {
            return GetOrCreateMonitor(type);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset() {
            foreach (var monitor in Monitors.Values) {
                monitor.Reset();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static IHwMonitor GetOrCreateMonitor(MonitorType type) {
            IHwMonitor monitor;
            if (Monitors.TryGetValue(type, out monitor)) {
                return monitor;
            }
            switch (type) {
                case MonitorType.Aida64:
                    monitor = new Aida64Monitor();
                    break;
                case MonitorType.HWiNFO:
                    monitor = new HwinfoMonitor();
                    break;
                case MonitorType.LibreHardwareMonitor:
                    monitor = new LibreMonitor();
                    break;
                case MonitorType.OpenHardwareMonitor:
                // Any MonitorType without its own case gets an OpenMonitor, stored under that
                // type's own key as a separate instance.
                default:
                    monitor = new OpenMonitor();
                    break;
            }
            // Init runs before the monitor is stored. If Init throws, nothing is added, and the
            // next request builds a fresh instance.
            monitor.Init();
            Monitors.Add(type, monitor);
            return monitor;
        }
    }
}
