namespace TelbeTra.Monitor.Hwinfo
{
    /// <summary>
    /// A reading from HwInfo
    /// </summary>
    public class HwinfoSensorReading
    {
        /// <summary>
        /// The group that this reading belongs to
        /// </summary>
        public string SensorGroup { get; set; }
        
        /// <summary>
        /// The group id that this reading belongs to
        /// </summary>
        public int SensorGroupId { get; set; }
        
        /// <summary>
        /// The type of sensor that this reading is
        /// </summary>
        public HwinfoSensorType Type { get; set; }

        /// <summary>
        /// The human readable label of the reading
        /// </summary>
        public string Label { get; set; }
        
        /// <summary>
        /// The unit of the reading
        /// </summary>
        public string Unit { get; set; }
        
        /// <summary>
        /// The reading value
        /// </summary>
        public double Value { get; set; }
        
        /// <summary>
        /// The lowest value of the reading
        /// </summary>
        public double Min { get; set; }
        
        /// <summary>
        /// The highest value of the reading
        /// </summary>
        public double Max { get; set; }
        
        /// <summary>
        /// The average value of the reading
        /// </summary>
        public double Avg { get; set; }
    }
}
