/*
 * Reads sensor values published as text in a named shared-memory block and turns them into sensor
 * groups. ReadData copies the text up to its first zero byte, wraps it in a root element and
 * parses each child's id, label and value. The first letter of the id, or label keywords for
 * system entries, picks the sensor class. Keyword search over the id and label picks one group per
 * hardware type. The mapping opens lazily from Init, IsAvailable or ReadData, and a failed read
 * disposes it so the next call reopens it.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Xml;
using TelbeTra.Entity;
using TelbeTra.Entity.Hardware;
using TelbeTra.Entity.Sensors;

namespace TelbeTra.Monitor.Aida64
{
    public class Aida64Monitor : CachingHwMonitor
    {
        /// <summary>
        /// Opened read-only by name; the Global\ prefix puts the object in the global kernel
        /// namespace, visible across sessions.
        /// </summary>
        private const string SharedMemoryFileName = "Global\\AIDA64_SensorValues";

        /// <summary>
        /// Lowercase keywords matched as substrings by ContainsAny. Priority comes from the order
        /// the methods test the lists, not from the order they are declared here.
        /// </summary>
        private static readonly string[] _processorLabels = {"cpu", "processor"};
        private static readonly string[] _graphicsLables = {"gpu", "video"};
        private static readonly string[] _memoryLables = {"memory", "dimm", "ram"};
        private static readonly string[] _storageLables = {"drive", "disk", "hdd", "ssd"};
        private static readonly string[] _batteryLables = {"battery"};
        private static readonly string[] _networkLables = {"nic"};
        private static readonly string[] _usageLables = {"utilization"};
        private static readonly string[] _clockLables = {"clock"};
        private static readonly string[] _multiplierLables = {"multiplier"};
        /// <summary>
        /// "memory" also appears in _memoryLables, but that list picks a hardware group while this
        /// one picks a sensor class for system entries.
        /// </summary>
        private static readonly string[] _dataLables = {"memory", "space"};
        private static readonly string[] _bitrateLables = {"upload", "download"};

        /// <summary>
        /// Includes board-maker names, so entries labelled by maker land in Mainboard. These
        /// keywords are tested only after the processor, graphics, storage, battery and network
        /// lists.
        /// </summary>
        private static readonly string[] _motherboardLables =
        {
            "motherboard",
            "mainboard",
            "chipset",
            "vrm",
            "soc",
            "asus",
            "msi",
            "gigabyte",
            "asrock",
            "evga",
            "acer"
        };

        /// <summary>
        /// Set to null after any read failure so later calls reopen it; volatile, so a write made
        /// on one thread is seen by reads on others.
        /// </summary>
        private volatile MemoryMappedFile _mmf;

        /// <summary>
        /// Opens eagerly. A null result here is allowed, because IsAvailable and ReadData retry the
        /// open.
        /// </summary>
        public override void Init()
        {
            _mmf = GetMemoryMappedFile();
        }

        /// <summary>
        /// Retries the open on each call until the mapping exists; once it is open, returns true
        /// without checking its contents.
        /// </summary>
        public override bool IsAvailable()
        {
            if (_mmf != null) return true;

            _mmf = GetMemoryMappedFile();
            return _mmf != null;
        }

        /// <summary>
        /// Leaves the mapping open; this class keeps no other per-read state.
        /// </summary>
        public override void Reset()
        {
        }

        public override MonitorType GetMonitorType()
        {
            return MonitorType.Aida64;
        }

        /// <summary>
        /// Returns an empty list when the mapping can't be opened or when any read or parse step
        /// throws. In the second case the mapping is also released.
        /// </summary>
        protected override List<ISensorGroup> ReadData()
        {
            if (_mmf == null)
            {
                _mmf = GetMemoryMappedFile();
                if (_mmf == null) return new List<ISensorGroup>(0);
            }

            try
            {
                // Offset 0 with size 0 maps a view from the start to the end of the block.
                using (var accessor =
                    _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    // Copies bytes until the first zero byte, which ends the text; offset starts
                    // at 1 because byte 0 is read first. A zero at byte 0 gives an empty root and
                    // no sensors.
                    var offset = 1;
                    var c = accessor.ReadByte(0);
                    var bytes = new List<byte>();

                    while (c != 0)
                    {
                        bytes.Add(c);
                        c = accessor.ReadByte(offset++);
                    }

                    // make xml valid
                    var xmlString = "<root>" + Encoding.ASCII.GetString(bytes.ToArray()).Trim() + "</root>";

                    // The text is a run of sibling elements, so wrapping it in <root> gives
                    // LoadXml the single root element XML requires. ASCII decoding turns bytes
                    // above 127 into '?'.
                    var doc = new XmlDocument();
                    doc.LoadXml(xmlString);

                    // load all sensors
                    var result = new Dictionary<HardwareType, ISensorGroup>();

                    // FirstChild is the added root, so this walks the entries in document order.
                    // An entry lacking id, label or value makes SelectSingleNode return null, and
                    // the resulting throw ends the whole read.
                    foreach (XmlNode node in doc.FirstChild.ChildNodes)
                    {
                        var sensor = ParseSensor<ISensor>(node);

                        // id, label, value
                        if (!sensor.Value.HasValue) continue;

                        // Only entries whose value parsed as a number reach this point.
                        var type = ParseHardwareType(node);
                        // The first entry of a hardware type creates that type's group, and later
                        // entries append to it.
                        if (!result.ContainsKey(type))
                        {
                            result[type] = GetSensorGroup(type);
                        }

                        result[type].Sensors.Add(sensor);
                    }

                    return result.Values.ToList();
                }
            }
            catch (Exception)
            {
                if (_mmf != null)
                {
                    _mmf.Dispose();
                    _mmf = null;
                }

                return new List<ISensorGroup>(0);
            }
        }

        private HardwareType ParseHardwareType(XmlNode node)
        {
            // Drops the id's first character, the kind letter ParseSensor reads, so only the rest
            // is searched; for example, id "Tgpu1" becomes "gpu1" and matches Graphics. An empty
            // id throws here.
            var idL = node.SelectSingleNode("id").InnerText.ToLower().Substring(1).Trim();
            var labelL = node.SelectSingleNode("label").InnerText.ToLower().Trim();

            // Tests run in this order and the first hit wins. For example, label "cpu memory"
            // becomes Processor because processor keywords come before memory ones. Anything
            // unmatched is Misc.
            if (ContainsAny(_processorLabels, idL, labelL))
                return HardwareType.Processor;

            if (ContainsAny(_graphicsLables, idL, labelL))
                return HardwareType.Graphics;

            if (ContainsAny(_storageLables, idL, labelL))
                return HardwareType.Storage;

            if (ContainsAny(_batteryLables, idL, labelL))
                return HardwareType.Battery;

            if (ContainsAny(_networkLables, idL, labelL))
                return HardwareType.Network;

            if (ContainsAny(_motherboardLables, idL, labelL))
                return HardwareType.Mainboard;

            if (ContainsAny(_memoryLables, idL, labelL))
                return HardwareType.Memory;

            return HardwareType.Misc;
        }

        /// <summary>
        /// Creates an empty group whose Id is the lowercase type name and whose Title is the plain
        /// name; for example, Storage gives Id "storage" and Title "Storage".
        /// </summary>
        private ISensorGroup GetSensorGroup(HardwareType type)
        {
            ISensorGroup result;

            switch (type)
            {
                case HardwareType.Processor:
                    result = new Processor();
                    break;
                case HardwareType.Memory:
                    result = new Memory();
                    break;
                case HardwareType.Graphics:
                    result = new Graphics();
                    break;
                case HardwareType.Mainboard:
                    result = new Mainboard();
                    break;
                case HardwareType.Storage:
                    result = new Storage();
                    break;
                case HardwareType.Network:
                    result = new Network();
                    break;
                case HardwareType.Battery:
                    result = new Battery();
                    break;
                default:
                    result = new Misc();
                    break;
            }

            result.Id = type.ToString().ToLower();
            result.Title = type.ToString();
            result.Sensors = new List<ISensor>();
            return result;
        }

        /// <summary>
        /// The kind comes from the id's first letter, upper-cased, so "t" and "T" both give a
        /// temperature sensor. Max, Min and Avg are set to null because an entry carries only a
        /// current value.
        /// </summary>
        private T ParseSensor<T>(XmlNode node) where T : ISensor
        {
            var id = node.SelectSingleNode("id").InnerText;
            var label = node.SelectSingleNode("label").InnerText;
            var strVal = node.SelectSingleNode("value").InnerText;
            float? val = null;
            try
            {
                // Invariant culture makes "45.5" parse the same under any system locale. Any parse
                // failure leaves val null, and ReadData then drops the entry.
                val = float.Parse(strVal, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            }
            catch (Exception)
            {
                // no value to parse
            }

            // Substring(0, 1) throws on an empty id, which ends the whole read through ReadData's
            // catch.
            var type = id.Substring(0, 1).ToUpper();
            ISensor result;
            switch (type)
            {
                case "S": // = system
                    result = GetSensorFromLabel(label);
                    break;
                case "T": // = temperature
                    result = new TemperatureSensor();
                    break;
                case "D": // = duty cycle
                case "F": // = fan or flow
                    result = new FanSensor();
                    break;
                case "V": // = voltage
                    result = new VoltageSensor();
                    break;
                case "C": // = current
                    result = new CurrentSensor();
                    break;
                case "P": // = power
                    result = new PowerSensor();
                    break;
                case "W": // = water flow
                    result = new FlowSensor();
                    break;
                default: // = something else
                    result = new MiscSensor();
                    break;
            }

            result.Id = id;
            result.Label = label;
            result.Value = val;
            result.Max = null;
            result.Min = null;
            result.Avg = null;
            // The cast succeeds only when the chosen class is assignable to T; ReadData passes
            // ISensor.
            return (T) result;
        }

        /// <summary>
        /// Picks a class for system entries by label keywords, tested as usage, clock, multiplier,
        /// data, then bitrate. For example, "Memory Clock" becomes a ClockSensor because clock is
        /// tested before the "memory" data keyword.
        /// </summary>
        private ISensor GetSensorFromLabel(string label)
        {
            var lbl = label.ToLower().Trim();
            if (ContainsAny(_usageLables, lbl))
            {
                return new UsageSensor();
            }

            if (ContainsAny(_clockLables, lbl))
            {
                return new ClockSensor();
            }

            if (ContainsAny(_multiplierLables, lbl))
            {
                return new MultiplierSensor();
            }

            if (ContainsAny(_dataLables, lbl))
            {
                return new DataSensor("");
            }

            if (ContainsAny(_bitrateLables, lbl))
            {
                return new BitrateSensor("");
            }

            return new MiscSensor();
        }

        /// <summary>
        /// True when any keyword is a substring of any given string. String.Contains is ordinal and
        /// case-sensitive, so callers lowercase first.
        /// </summary>
        private bool ContainsAny(string[] labels, params string[] strs)
        {
            return labels.Any(l => strs.Any(s => s.Contains(l)));
        }

        /// <summary>
        /// Returns null instead of throwing when the mapping is absent or can't be opened, and
        /// callers treat null as unavailable.
        /// </summary>
        private MemoryMappedFile GetMemoryMappedFile()
        {
            try
            {
                // Open the MemoryMappedFile - if it does not exist an exception will be thrown
                return MemoryMappedFile.OpenExisting(SharedMemoryFileName, MemoryMappedFileRights.Read);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
