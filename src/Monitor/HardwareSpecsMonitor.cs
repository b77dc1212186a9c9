/*
 * Collects a hardware inventory (processors, video controllers and memory modules) by querying WMI
 * classes and turning each returned object into a specs entity. GetHardwareSpecs is the only
 * public entry point: it serves a cached HardwareSpecs and rebuilds it through ReadData once the
 * cached Timestamp is 60 seconds old or nothing is cached yet. Each Read method runs one WMI
 * query, maps every ManagementObject through the Get helpers, normalises some fields with the
 * Parse methods, and wraps the list in a group with its count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using TelbeTra.Entity.SysInfo;

namespace TelbeTra.Monitor {
    public class HardwareSpecsMonitor {

        private const int CacheSec = 60;
        /// <summary>
        /// Volatile so a snapshot replaced by one thread is seen by others; concurrent callers may
        /// each rebuild it, and the last write wins.
        /// </summary>
        private volatile HardwareSpecs _data;

        public HardwareSpecs GetHardwareSpecs() {
            return GetDataCached();
        }

        private HardwareSpecs GetDataCached() {
            // The cache is stale when Timestamp plus 60 seconds is at or before the current UTC
            // time, so an entry exactly 60 seconds old is rebuilt.
            if (_data == null || _data.Timestamp.AddSeconds(CacheSec) <= DateTime.UtcNow) {
                _data = ReadData();
            }
            return _data;
        }

        private HardwareSpecs ReadData() {
            return new HardwareSpecs {
                Processor = ReadProcessorSpecs(),
                Graphics = ReadGraphicsSpecs(),
                Memory = ReadMemorySpecs()
            };
        }

        private ProcessorSpecsGroup ReadProcessorSpecs() {
            var items = new ManagementObjectSearcher("select * from Win32_Processor")
                .Get()
                .OfType<ManagementObject>()
                .Select(mo => {
                    return new ProcessorSpecs {
                        Name = GetString(mo, "Name"),
                        Caption = GetString(mo, "Caption"),
                        Description = GetString(mo, "Description"),
                        Manufacturer = ParseCPUManufacturer(GetString(mo, "Manufacturer")),
                        ProcessorId = GetString(mo, "ProcessorId"),
                        Socket = GetString(mo, "SocketDesignation"),
                        Cores = GetInt(mo, "NumberOfCores"),
                        LogicalProcessors = GetInt(mo, "NumberOfLogicalProcessors"),
                        L2CacheSize = GetInt(mo, "L2CacheSize"),
                        L3CacheSize = GetInt(mo, "L3CacheSize"),
                        VirtualizationEnabled = GetBool(mo, "VirtualizationFirmwareEnabled"),
                        MaxClockSpeed = GetInt(mo, "MaxClockSpeed")
                    };
                }).ToList();
            return new ProcessorSpecsGroup {
                Count = items.Count(),
                Cpus = items
            };
        }

        private GraphicsSpecsGroup ReadGraphicsSpecs() {
            var items = new ManagementObjectSearcher("select * from Win32_VideoController")
                .Get()
                .OfType<ManagementObject>()
                .Select(mo => {
                    return new GraphicsSpecs {
                        Name = GetString(mo, "Name"),
                        Caption = GetString(mo, "Caption"),
                        Description = GetString(mo, "Description"),
                        Manufacturer = ParseGPUManufacturer(GetString(mo, "Name")),
                        Driver = GetString(mo, "DriverVersion"),
                        VideoProcessor = GetString(mo, "VideoProcessor"),
                        VideoModeDescription = GetString(mo, "VideoModeDescription"),
                        BitsPerPixel = GetInt(mo, "CurrentBitsPerPixel"),
                        HorizontalResolution = GetInt(mo, "CurrentHorizontalResolution"),
                        VerticalResolution = GetInt(mo, "CurrentVerticalResolution"),
                        RefreshRate = GetInt(mo, "CurrentRefreshRate"),
                    };
                }).ToList();
            // Orders GPUs by vendor rank: for an INTEL adapter listed before an NVIDIA one the
            // comparer gives 2 - 0 = 2, so NVIDIA moves first. The ranks only span 0 to 3, so the
            // subtraction cannot overflow. List.Sort is not stable, so adapters of equal rank may
            // swap places.
            items.Sort((gs1, gs2) => getGpuSort(gs1.Manufacturer) - getGpuSort(gs2.Manufacturer));
            return new GraphicsSpecsGroup {
                Count = items.Count(),
                Gpus = items
            };
        }

        private MemorySpecsGroup ReadMemorySpecs() {
            var items = new ManagementObjectSearcher("select * from Win32_PhysicalMemory")
                .Get()
                .OfType<ManagementObject>()
                .Select(mo => {
                    return new MemorySpecs {
                        Name = GetString(mo, "Name"),
                        BankLabel = GetString(mo, "BankLabel"),
                        Caption = GetString(mo, "Caption"),
                        Description = GetString(mo, "Description"),
                        Manufacturer = GetString(mo, "Manufacturer"),
                        Model = GetString(mo, "Model"),
                        PartNumber = GetString(mo, "PartNumber"),
                        SerialNumber = GetString(mo, "SerialNumber"),
                        Type = ParseMemoryType(GetUInt16(mo, "MemoryType")),
                        FormFactor = ParseMemoryFormFactor(GetUInt16(mo, "FormFactor")),
                        Speed = GetInt(mo, "Speed"),
                        Capacity = GetUInt64(mo, "Capacity")
                    };
                }).ToList();
            return new MemorySpecsGroup {
                Count = items.Count(),
                TotalCapacity = items.Select(m => m.Capacity).Aggregate((ulong?) 0, (a, b) => {
                    if (a.HasValue && b.HasValue) return a.GetValueOrDefault() + b.GetValueOrDefault();
                    return null;
                }),
                Modules = items
            };
        }

        /// <summary>
        /// Tests a trimmed, lower-cased copy but returns a fixed tag only for recognised vendors.
        /// Any other non-null input is returned unchanged, with its original case. Null input gives
        /// null.
        /// </summary>
        private string ParseCPUManufacturer(string str) {
            if (str == null) return null;
            var line = str.ToLower().Trim();
            if (line.Contains("intel")) return "INTEL";
            if (line.Contains("amd")) return "AMD";
            return str;
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a name containing both "amd" and "ati"
        /// yields AMD. "ati" is a plain substring test, so any name containing those three letters
        /// and none of the earlier keywords counts as ATI. Unlike the CPU parser, an unmatched
        /// non-null name becomes "OTHER".
        /// </summary>
        private string ParseGPUManufacturer(string str) {
            if (str == null) return null;
            var line = str.ToLower().Trim();
            if (line.Contains("nvidia") || line.Contains("geforce")) return "NVIDIA";
            if (line.Contains("amd")) return "AMD";
            if (line.Contains("intel")) return "INTEL";
            if (line.Contains("ati")) return "ATI";
            return "OTHER";
        }

        /// <summary>
        /// Returns null for a missing value and otherwise unboxes the value as a string and trims
        /// it. A value of any other type makes the cast throw InvalidCastException.
        /// </summary>
        private static string GetString(ManagementBaseObject managementObject, string key) {
            var str = managementObject[key];
            return str == null ? null : ((string)str).Trim();
        }

        /// <summary>
        /// The unboxing cast requires the WMI value to be a boxed uint or null. Any other boxed
        /// numeric type throws. The helpers below follow the same rule for ushort, ulong and bool.
        /// </summary>
        private static uint? GetInt(ManagementBaseObject managementObject, string key) {
            return (uint?)managementObject[key];
        }

        private static ushort? GetUInt16(ManagementBaseObject managementObject, string key) {
            return (ushort?)managementObject[key];
        }

        private static ulong? GetUInt64(ManagementBaseObject managementObject, string key) {
            return (ulong?)managementObject[key];
        }

        private static bool? GetBool(ManagementBaseObject managementObject, string key) {
            return (bool?)managementObject[key];
        }

        /// <summary>
        /// Maps the numeric memory type code to a label. Null and every code not listed here give
        /// "Unknown".
        /// </summary>
        private static string ParseMemoryType(ushort? type) {
            switch (type) {
                case 1: return "Other";
                case 2: return "DRAM";
                case 3: return "Synchronous DRAM";
                case 4: return "Cache RAM";
                case 5: return "EDO";
                case 6: return "EDRAM";
                case 7: return "VRAM";
                case 8: return "SRAM";
                case 9: return "RAM";
                case 10: return "ROM";
                case 11: return "FLASH";
                case 12: return "EEPROM";
                case 13: return "FEPROM";
                case 14: return "EPROM";
                case 15: return "CDRAM";
                case 16: return "3DRAM";
                case 17: return "SDRAM";
                case 18: return "SGRAM";
                case 19: return "RDRAM";
                case 20: return "DDR";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Maps the numeric form-factor code the same way. Null and every unlisted code give
        /// "Unknown".
        /// </summary>
        private string ParseMemoryFormFactor(ushort? type) {
            switch (type) {
                case 1: return "Other";
                case 2: return "SiP";
                case 3: return "DIP";
                case 4: return "ZIP";
                case 5: return "SOJ";
                case 6: return "Proprietary";
                case 7: return "SIMM";
                case 8: return "DIMM";
                case 9: return "TSOPO";
                case 10: return "PGA";
                case 11: return "RIM";
                case 12: return "SODIMM";
                case 13: return "SRIMM";
                case 14: return "SMD";
                case 15: return "SSMP";
                case 16: return "QFP";
                case 17: return "TQFP";
                case 18: return "SOIC";
                case 19: return "LCC";
                case 20: return "PLCC";
                case 21: return "FPGA";
                case 22: return "LGA";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Returns the rank used by the GPU sort. Null, "OTHER" and any other tag fall to the
        /// default rank of 3, so those adapters go last.
        /// </summary>
        private int getGpuSort(string manufacturer) {
            switch (manufacturer) {
                case "NVIDIA": return 0;
                case "AMD": 
                case "ATI": return 1;
                case "INTEL": return 2;
                default: return 3;
            }
        }
    }
}
