/*
 * Turns readings from SharedMemoryReader into hardware sensor groups and holds them back once they
 * stop changing. ReadData collects readings by sensor index into groups typed from the group
 * title. It picks a sensor class from the reading's type, or else from its unit, then merges
 * processor and graphics groups that share a "[#n]" tag. UpdateDataChangedStatus compares the
 * result with the last changed snapshot and sets _dataChanged, which gates both ReadData's output
 * and IsAvailable. Init must run first, because ReadData uses the reader it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelbeTra.Entity;
using TelbeTra.Entity.Comparer;
using TelbeTra.Entity.Hardware;
using TelbeTra.Entity.Sensors;

namespace TelbeTra.Monitor.Hwinfo
{
    public class HwinfoMonitor : CachingHwMonitor
    {
        #region Fields

        /// <summary>
        /// Title prefixes, compared after lowercasing; ParseGroup tests the lists in its own fixed
        /// order.
        /// </summary>
        private readonly List<string> _mainboardKeys = new List<string>
        {
            "asus",
            "msi",
            "gigabyte",
            "asrock",
            "evga",
            "acer"
        };

        /// <summary>
        /// Because "system" is here, titles that start with it go to Memory.
        /// </summary>
        private readonly List<string> _memoryKeys = new List<string>
        {
            "system",
            "memory",
            "dimm"
        };

        private readonly List<string> _storageKeys = new List<string> {"drive", "s.m.a.r.t"};
        /// <summary>
        /// Removes all whitespace when group ids are built.
        /// </summary>
        private readonly Regex _whiteSpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Matches a tag such as "[#0]". Only one digit matches, so "[#12]" has no match and gets
        /// the empty key in MergeGroup.
        /// </summary>
        private readonly Regex _groupRegex = new Regex(@"\[#\d\]", RegexOptions.Compiled);

        private SharedMemoryReader _reader;

        /// <summary>
        /// The last snapshot judged changed, timed by _dataTs. _dataTs starts at DateTime.MinValue,
        /// so the first read is always compared.
        /// </summary>
        private List<ISensorGroup> _pastData;

        private DateTime _dataTs;

        /// <summary>
        /// Set true by Init so the first read is returned; after that, only UpdateDataChangedStatus
        /// changes it.
        /// </summary>
        private bool _dataChanged;

        #endregion

        public override void Init()
        {
            _reader = new SharedMemoryReader();
            _dataChanged = true;
        }

        /// <summary>
        /// False while the last check found unchanged data, before Init, or when the reader can't
        /// open the shared memory.
        /// </summary>
        public override bool IsAvailable()
        {
            return _dataChanged && _reader != null && _reader.Available();
        }

        public override void Reset()
        {
        }

        public override MonitorType GetMonitorType()
        {
            return MonitorType.HWiNFO;
        }

        /// <summary>
        /// Keyed by sensor index, so each source sensor yields one group before any merging.
        /// </summary>
        protected override List<ISensorGroup> ReadData()
        {
            var result = new Dictionary<int, ISensorGroup>();

            // load all sensors
            foreach (var reading in _reader.Read())
            {
                // get or create sensor group
                if (!result.TryGetValue(reading.SensorGroupId, out var group))
                {
                    group = ParseGroup(reading);
                    // For example, a Processor group titled "CPU [#0]: Main" gives "Processor/CPU
                    // [#0]: Main" and then "processor/cpu[#0]:main".
                    var idEnding = group.HardwareType + "/" + reading.SensorGroup;
                    group.Id = _whiteSpaceRegex.Replace(idEnding, "").ToLower();
                    group.Title = reading.SensorGroup;
                    result.Add(reading.SensorGroupId, group);
                }

                // parse reading to sensor
                var sensor = ParseSensor(reading);
                // A provisional id: the reading's position in its group (0, 1, 2, …). MergeGroup
                // renumbers processor and graphics groups.
                sensor.Id = group.Sensors.Count.ToString();
                sensor.Label = reading.Label;
                sensor.Unit = reading.Unit;
                // Values arrive as double and are narrowed to float.
                sensor.Value = (float) reading.Value;
                sensor.Max = (float) reading.Max;
                sensor.Min = (float) reading.Min;
                sensor.Avg = (float) reading.Avg;

                group.Sensors.Add(sensor);
            }

            // merge multi core sensor groups
            var groups = result.Values.ToList();
            // Merging runs before the change check, so snapshots are compared in merged form with
            // renumbered ids.
            MergeGroup(groups, HardwareType.Processor);
            MergeGroup(groups, HardwareType.Graphics);
            UpdateDataChangedStatus(groups);

            // Returns an empty list instead of stale groups once the data is judged unchanged.
            return _dataChanged ? groups : new List<ISensorGroup>();
        }

        /// <summary>
        /// Since some sensors are never updated for Hwinfo we have to check it if the values have changed
        /// Otherwise the diagram will just continue the graph until the sensor updates
        /// Flat line for example for GPU memory usage
        /// </summary>
        /// <param name="sensors"></param>
        private void UpdateDataChangedStatus(List<ISensorGroup> sensors)
        {
            // unchanged values for a longer time
            if (_dataTs.AddSeconds(15) > DateTime.UtcNow)
                return;

            // check if values have changed
            _dataChanged = _pastData == null
                           || !_pastData.SequenceEqual(sensors, new SensorGroupEqualityComparer());

            // Within 15 s of the last recorded change, the early return skips the check and
            // _dataChanged keeps its value. When nothing changed, _pastData and _dataTs stay as
            // they were, so every later read compares again. For example, after a change at t=0,
            // reads before t=15 go unchecked, and an identical read at t=16 sets _dataChanged
            // false.
            if (!_dataChanged)
                return;

            // Saves the new snapshot and restarts the 15-second window.
            _pastData = sensors;
            _dataTs = DateTime.UtcNow;
        }

        /// <summary>
        /// Titles are lowercased and trimmed, and the first prefix match wins. For example,
        /// "System: Memory" hits Memory through "system", and "Drive: …" becomes Storage before any
        /// memory key is tried.
        /// </summary>
        private ISensorGroup ParseGroup(HwinfoSensorReading reading)
        {
            // parse known sensor groups
            var title = reading.SensorGroup.ToLower().Trim();
            if (title.StartsWith("cpu")) return new Processor();
            if (title.StartsWith("gpu")) return new Graphics();
            if (StartsWithAny(title, _storageKeys)) return new Storage();
            if (title.StartsWith("network")) return new Network();
            if (StartsWithAny(title, _memoryKeys)) return new Memory();
            if (StartsWithAny(title, _mainboardKeys)) return new Mainboard();
            if (title.StartsWith("battery")) return new Battery();

            // fallback
            return new Misc();
        }

        /// <summary>
        /// Prefix test with culture-sensitive StartsWith; keys are lowercase, like the title.
        /// </summary>
        private bool StartsWithAny(string title, List<string> keys)
        {
            return keys.Any(t => title.StartsWith(t));
        }

        /// <summary>
        /// Maps the declared reading type directly; None, Other and unlisted types fall back to the
        /// unit.
        /// </summary>
        private ISensor ParseSensor(HwinfoSensorReading reading)
        {
            switch (reading.Type)
            {
                case HwinfoSensorType.SensorTypeTemp:
                    return new TemperatureSensor();
                case HwinfoSensorType.SensorTypeVolt:
                    return new VoltageSensor();
                case HwinfoSensorType.SensorTypeFan:
                    return new FanSensor();
                case HwinfoSensorType.SensorTypeCurrent:
                    return new CurrentSensor();
                case HwinfoSensorType.SensorTypePower:
                    return new PowerSensor();
                case HwinfoSensorType.SensorTypeClock:
                    return new ClockSensor();
                case HwinfoSensorType.SensorTypeUsage:
                    return new UsageSensor();
                case HwinfoSensorType.SensorTypeNone:
                case HwinfoSensorType.SensorTypeOther:
                default:
                    return ParseSensorFromUnit(reading.Unit);
            }
        }

        /// <summary>
        /// The unit is lowercased and trimmed first, so "MHz" gives ClockSensor and both "MB/s" and
        /// "Mbps" give BitrateSensor. Unlisted units give MiscSensor.
        /// </summary>
        private ISensor ParseSensorFromUnit(string unit)
        {
            switch (unit.ToLower().Trim())
            {
                case "v":
                    return new VoltageSensor();
                case "%":
                    return new UsageSensor();
                case "x":
                    return new MultiplierSensor();
                case "hz":
                case "khz":
                case "mhz":
                case "ghz":
                    return new ClockSensor();
                case "a":
                    return new CurrentSensor();
                case "w":
                    return new PowerSensor();
                case "°c":
                case "°f":
                case "c":
                case "f":
                    return new TemperatureSensor();
                // Data units
                case "b":
                // Lowercasing merges byte and bit forms, so "Mb" and "MB" both count as data.
                case "kb":
                case "mb":
                case "gb":
                case "tb":
                    return new DataSensor();
                // Speed units
                case "b/s":
                case "bit/s":
                case "bps":
                case "kb/s":
                case "kbit/s":
                case "kbps":
                case "mb/s":
                case "mbit/s":
                case "mbps":
                case "gb/s":
                case "gbit/s":
                case "gbps":
                    return new BitrateSensor();
                // Fan speed units
                case "rpm":
                    return new FanSensor();
                // Flow
                case "l/h":
                    return new FlowSensor();
                // Capacity
                case "wh":
                    return new CapacitySensor();
                // duration
                case "d":
                // A bare "m" is treated as a duration.
                case "h":
                case "m":
                case "min":
                case "mins":
                case "s":
                case "sec":
                case "secs":
                case "ms":
                    return new DurationSensor();
                default:
                    return new MiscSensor();
            }
        }

        /// <summary>
        /// Buckets groups of one hardware type by their "[#n]" tag and folds each bucket into its
        /// first group, appending later groups' sensors and removing those groups from the list.
        /// Untagged groups of the type share the empty key and merge together. Ids run from 0
        /// across all buckets; for example, two "[#0]" groups with 3 and 2 sensors get ids 0–4, and
        /// a "[#1]" group then starts at 5.
        /// </summary>
        private void MergeGroup(List<ISensorGroup> groups, HardwareType type)
        {
            var merge = groups
                .Where(g => g.HardwareType == type)
                .GroupBy(p => _groupRegex.Match(p.Title).Value);

            var sensorId = 0;
            foreach (var entry in merge)
            {
                var first = entry.First();
                foreach (var sensor in first.Sensors)
                {
                    sensor.Id = sensorId.ToString();
                    sensorId++;
                }

                // Starts at 1 because the first group is the merge target. Remove changes only the
                // groups list, not the bucket being walked.
                for (var i = 1; i < entry.Count(); i++)
                {
                    foreach (var sensor in entry.ElementAt(i).Sensors)
                    {
                        sensor.Id = sensorId.ToString();
                        sensorId++;
                    }

                    first.Sensors.AddRange(entry.ElementAt(i).Sensors);
                    groups.Remove(entry.ElementAt(i));
                }
            }
        }
    }
}
