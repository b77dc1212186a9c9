/*
 * Containers for one round of monitor output. MonitoringData holds one source's sensor groups,
 * along with the hardware and sensor types they include. MonitoringDataAll gathers several of
 * these, keyed by monitor type. Both set Timestamp to the current UTC time when constructed and
 * start every collection empty rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelbeTra.Entity
{
    public class MonitoringDataAll
    {
        public DateTime Timestamp { get; set; }

        public List<Hardware.HardwareType> IncludedHardwareTypes { get; set; }
        public Dictionary<Hardware.HardwareType, List<SensorType>> IncludedSensorTypes { get; set; }

        public Dictionary<MonitorType, MonitoringData> MonitorData { get; set; }

        public MonitoringDataAll()
        {
            Timestamp = DateTime.UtcNow;

            IncludedHardwareTypes = new List<Hardware.HardwareType>();
            IncludedSensorTypes = new Dictionary<Hardware.HardwareType, List<SensorType>>();

            MonitorData = new Dictionary<MonitorType, MonitoringData>();
        }
    }

    public class MonitoringData
    {
        public DateTime Timestamp { get; set; }
        public MonitorType Source { get; set; }

        public List<Hardware.HardwareType> IncludedHardwareTypes { get; set; }
        public Dictionary<Hardware.HardwareType, List<SensorType>> IncludedSensorTypes { get; set; }

        /// <summary>
        /// Serialized by Newtonsoft.Json under the name "data" instead of the property name.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public List<ISensorGroup> SensorData { get; set; }

        public MonitoringData(MonitorType monitor)
        {
            Timestamp = DateTime.UtcNow;
            Source = monitor;
            IncludedHardwareTypes = new List<Hardware.HardwareType>();
            IncludedSensorTypes = new Dictionary<Hardware.HardwareType, List<SensorType>>();
            SensorData = new List<ISensorGroup>();
        }
    }
}
