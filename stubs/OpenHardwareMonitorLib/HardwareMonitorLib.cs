// Stand-in for OpenHardwareMonitorLib and, compiled with LIBRE defined, LibreHardwareMonitorLib:
// no registry here serves them, and this machine exposes no sensor chips. Only the members that
// OpenMonitor and LibreMonitor call. The device is a JSON file, named by
// OPENHARDWAREMONITOR_SENSORS or LIBREHARDWAREMONITOR_SENSORS: a list of hardware, each with its
// type, name, sensors (type, name and an optional value) and subHardware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

#if LIBRE
namespace LibreHardwareMonitor.Hardware
#else
namespace OpenHardwareMonitor.Hardware
#endif
{
    public enum HardwareType
    {
#if LIBRE
        Cpu,
        GpuNvidia,
        GpuAmd,
        Memory,
        Motherboard,
        Network,
        Storage,
        Controller
#else
        CPU,
        GpuNvidia,
        GpuAti,
        RAM,
        Mainboard,
        HDD,
        FanController
#endif
    }

    public enum SensorType
    {
        Voltage,
#if LIBRE
        Frequency,
#endif
        Clock,
        Temperature,
        Load,
        Control,
        Level,
        Power,
        SmallData,
        Data,
        Throughput,
        Fan,
        Flow,
        Factor,
        Noise
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Identifier { get; }
        string Name { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        void ResetMin();
        void ResetMax();
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Identifier { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public class Computer
    {
#if LIBRE
        private const string SensorsVariable = "LIBREHARDWAREMONITOR_SENSORS";

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
#else
        private const string SensorsVariable = "OPENHARDWAREMONITOR_SENSORS";

        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool MainboardEnabled { get; set; }
        public bool HDDEnabled { get; set; }
        public bool FanControllerEnabled { get; set; }
#endif

        public IHardware[] Hardware { get; private set; } = new IHardware[0];

        /// <summary>
        /// Reads the hardware of the enabled kinds from the sensor file; without one there is none.
        /// </summary>
        public void Open()
        {
            var file = Environment.GetEnvironmentVariable(SensorsVariable);
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            Hardware = SensorFile.Build(file, SensorFile.Read(file), "").Where(h => IsEnabled(h.HardwareType)).ToArray();
        }

        private bool IsEnabled(HardwareType type)
        {
            switch (type)
            {
#if LIBRE
                case HardwareType.Cpu:
                    return IsCpuEnabled;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                    return IsGpuEnabled;
                case HardwareType.Memory:
                    return IsMemoryEnabled;
                case HardwareType.Motherboard:
                    return IsMotherboardEnabled;
                case HardwareType.Network:
                    return IsNetworkEnabled;
                case HardwareType.Storage:
                    return IsStorageEnabled;
                default:
                    return IsControllerEnabled;
#else
                case HardwareType.CPU:
                    return CPUEnabled;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAti:
                    return GPUEnabled;
                case HardwareType.RAM:
                    return RAMEnabled;
                case HardwareType.Mainboard:
                    return MainboardEnabled;
                case HardwareType.HDD:
                    return HDDEnabled;
                default:
                    return FanControllerEnabled;
#endif
            }
        }
    }

    /// <summary>
    /// Builds hardware from the file's nodes. Identifiers are paths of kind and index among the
    /// siblings of that kind, such as /cpu/0 and /cpu/0/temperature/0, so they stay the same
    /// each time the file is read.
    /// </summary>
    internal static class SensorFile
    {
        internal static JArray Read(string file)
        {
            return JArray.Parse(File.ReadAllText(file));
        }

        internal static Hardware[] Build(string file, JToken nodes, string parentId)
        {
            var counts = new Dictionary<string, int>();
            return (nodes ?? new JArray()).Select(node =>
            {
                var type = node["type"].ToObject<HardwareType>();
                var id = NextId(counts, parentId, type.ToString());
                var sensorCounts = new Dictionary<string, int>();
                var sensors = (node["sensors"] ?? new JArray()).Select(s =>
                {
                    var sensorType = s["type"].ToObject<SensorType>();
                    return new Sensor(sensorType, NextId(sensorCounts, id, sensorType.ToString()), (string) s["name"], (float?) s["value"]);
                }).ToArray();
                return new Hardware(file, type, id, (string) node["name"], sensors, Build(file, node["subHardware"], id));
            }).ToArray();
        }

        internal static IEnumerable<Sensor> AllSensors(IEnumerable<Hardware> hardware)
        {
            return hardware.SelectMany(h => h.Sensors.Cast<Sensor>().Concat(AllSensors(h.SubHardware.Cast<Hardware>())));
        }

        private static string NextId(Dictionary<string, int> counts, string parentId, string kind)
        {
            kind = kind.ToLower();
            int index;
            counts.TryGetValue(kind, out index);
            counts[kind] = index + 1;
            return parentId + "/" + kind + "/" + index;
        }
    }

    internal class Hardware : IHardware
    {
        private readonly string _file;

        internal Hardware(string file, HardwareType type, string identifier, string name, ISensor[] sensors, IHardware[] subHardware)
        {
            _file = file;
            HardwareType = type;
            Identifier = identifier;
            Name = name;
            Sensors = sensors;
            SubHardware = subHardware;
        }

        public HardwareType HardwareType { get; }
        public string Identifier { get; }
        public string Name { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; }

        /// <summary>
        /// Reads the file again and takes the new values of this hardware's own sensors; as in the
        /// libraries, each sub-hardware is refreshed by its own Update. A sensor the file no longer
        /// holds has no value.
        /// </summary>
        public void Update()
        {
            var values = SensorFile.AllSensors(SensorFile.Build(_file, SensorFile.Read(_file), ""))
                .ToDictionary(s => s.Identifier, s => s.Value);
            foreach (Sensor sensor in Sensors)
            {
                float? value;
                values.TryGetValue(sensor.Identifier, out value);
                sensor.Update(value);
            }
        }
    }

    internal class Sensor : ISensor
    {
        internal Sensor(SensorType type, string identifier, string name, float? value)
        {
            SensorType = type;
            Identifier = identifier;
            Name = name;
            Update(value);
        }

        public SensorType SensorType { get; }
        public string Identifier { get; }
        public string Name { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        /// <summary>
        /// Takes a new reading; Min and Max keep the extremes since the last reset.
        /// </summary>
        internal void Update(float? value)
        {
            Value = value;
            if (!value.HasValue)
            {
                return;
            }
            Min = Min.HasValue ? Math.Min(Min.Value, value.Value) : value;
            Max = Max.HasValue ? Math.Max(Max.Value, value.Value) : value;
        }

        public void ResetMin()
        {
            Min = null;
        }

        public void ResetMax()
        {
            Max = null;
        }
    }
}
