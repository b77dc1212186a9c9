using System;
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;
using TelbeTra.Entity.Sensors;
using ISensorGroup = TelbeTra.Entity.ISensorGroup;
using MonitorType = TelbeTra.Entity.MonitorType;
using EntitySensor = TelbeTra.Entity.ISensor;
using Mainboard = TelbeTra.Entity.Hardware.Mainboard;
using Network = TelbeTra.Entity.Hardware.Network;
using Storage = TelbeTra.Entity.Hardware.Storage;
using Processor = TelbeTra.Entity.Hardware.Processor;
using Graphics = TelbeTra.Entity.Hardware.Graphics;
using Memory = TelbeTra.Entity.Hardware.Memory;
using Misc = TelbeTra.Entity.Hardware.Misc;

namespace TelbeTra.Monitor.Libre
{
    /// <summary>
    /// Monitor using gathering data from LibreHardwareMonitor
    /// </summary>
    public class LibreMonitor : CachingHwMonitor
    {
        /// <summary>The hardware grouped by its type</summary>
        private Dictionary<HardwareType, List<IHardware>> _hardware;
        /// <summary>Is the LibreMonitor broken</summary>
        private bool _failed;

        /// <summary>
        /// Computer holding the monitoring target
        /// </summary>
        private Computer Computer { get; } = new Computer();
        
        /// <summary>
        /// Init the data to be ready to read data
        /// </summary>
        public override void Init()
        {
            // Any exception from enabling or opening the hardware is swallowed here; the monitor
            // then reports itself unavailable instead of failing the whole service.
            try
            {
                Computer.IsCpuEnabled = true;
                Computer.IsGpuEnabled = true;
                Computer.IsMemoryEnabled = true;
                Computer.IsMotherboardEnabled = true;
                Computer.IsNetworkEnabled = true;
                Computer.IsStorageEnabled = true;
                Computer.IsControllerEnabled = true;

                Computer.Open();
                // Grouping by hardware type lets ReadData pick the entity group class once per
                // type; each list keeps the order in which Computer.Hardware returned the devices.
                _hardware = Computer.Hardware.GroupBy(h => h.HardwareType).ToDictionary(h => h.Key, h => h.ToList());
                _failed = false;
            }
            catch (Exception)
            {
                // A failed Init leaves _hardware unset, so ReadData must check _failed before
                // touching it.
                _failed = true;
            }
        }
        
        /// <inheritdoc/>
        public override bool IsAvailable()
        {
            return !_failed;
        }
        
        /// <summary>
        /// Resets the data and the min and max values
        /// </summary>
        public override void Reset()
        {
            // The grouping is rebuilt from Computer.Hardware so that devices present now are read,
            // not those found at Init.
            _hardware = Computer.Hardware.GroupBy(h => h.HardwareType).ToDictionary(h => h.Key, h => h.ToList());

            // Loop through all hardware and reset min and max values
            foreach (var hardware in Computer.Hardware)
            {
                // Sub-hardware sensors are collected too, so their min and max are cleared along
                // with the parent's.
                var sensors = GetAllSensors(hardware);
                foreach (var sensor in sensors)
                {
                    sensor.ResetMax();
                    sensor.ResetMin();
                }
            }
        }

        public override MonitorType GetMonitorType()
        {
            return MonitorType.LibreHardwareMonitor;
        }

        protected override List<ISensorGroup> ReadData()
        {
            // This guard keeps ReadData from enumerating a null _hardware after a failed Init;
            // callers get an empty list, not an exception.
            if (_failed)
            {
                return new List<ISensorGroup>();
            }
            
            var list = new List<ISensorGroup>();
            foreach (var hwPair in _hardware)
            {
                foreach (var hw in hwPair.Value)
                {
                    // Update must run before the sensors are read, otherwise Value, Min and Max
                    // hold the figures from the previous poll.
                    UpdateHardware(hw);
                    ISensorGroup sg;
                    switch (hwPair.Key)
                    {
                        case HardwareType.Cpu:
                            sg = new Processor();
                            break;
                        // Both vendor GPU types map to one Graphics group; any type not listed,
                        // such as a controller, falls to Misc.
                        case HardwareType.GpuNvidia:
                        case HardwareType.GpuAmd:
                            sg = new Graphics();
                            break;
                        case HardwareType.Memory:
                            sg = new Memory();
                            break;
                        case HardwareType.Network:
                            sg = new Network();
                            break;
                        case HardwareType.Storage:
                            sg = new Storage();
                            break;
                        case HardwareType.Motherboard:
                            sg = new Mainboard();
                            break;
                        default:
                            sg = new Misc();
                            break;
                    }

                    // Sensors of all sub-hardware are flattened into the parent's group, so one
                    // group may hold readings from several nested devices.
                    foreach (var sensor in GetAllSensors(hw))
                    {
                        sg.Sensors.Add(ParseSensor<EntitySensor>(sensor));
                    }
                    
                    // The identifier string is used as the group id, so a group keeps the same id
                    // across polls as long as the library keeps the identifier.
                    sg.Id = hw.Identifier.ToString();
                    sg.Title = hw.Name;
                    list.Add(sg);
                }
            }
            return list;
        }

        /// <summary>
        /// Update <paramref name="hardware"/> and all its <see cref="IHardware.SubHardware"/>, since
        /// <see cref="IHardware.Update"/> refreshes only the sensors of the hardware it is called on
        /// </summary>
        /// <param name="hardware">The <see cref="IHardware"/> to update</param>
        private void UpdateHardware(IHardware hardware)
        {
            hardware.Update();

            foreach (var sub in hardware.SubHardware)
            {
                UpdateHardware(sub);
            }
        }

        /// <summary>
        /// Get all sensors from <paramref name="hardware"/>, including all from <see cref="IHardware.SubHardware"/>
        /// </summary>
        /// <param name="hardware">The <see cref="IHardware"/>to scan</param>
        /// <returns>List of all <see cref="ISensor"/>, including all from <see cref="IHardware.SubHardware"/></returns>
        private List<ISensor> GetAllSensors(IHardware hardware)
        {
            var sensors = new List<ISensor>();
            AddSensors(hardware, ref sensors);
            return sensors;
        }
        
        /// <summary>
        /// Add all sensors from <paramref name="hardware"/>, including all from <see cref="IHardware.SubHardware"/>
        /// Recursive call that adds all <see cref="IHardware.Sensors"/> from the given <see cref="IHardware"/>, plus 
        /// all <see cref="IHardware.SubHardware"/> and their <see cref="IHardware.Sensors"/> to <paramref name="sensors"/>
        /// </summary>
        /// <param name="hardware">The <see cref="IHardware"/> to add sensors from</param>
        /// <param name="sensors">The <see cref="List{ISensor}"/> that the sensors should be added to</param>
        private void AddSensors(IHardware hardware, ref List<ISensor> sensors)
        {
            // Own sensors are added before those of sub-hardware, so a parent's readings always
            // come first in the flattened list.
            sensors.AddRange(hardware.Sensors);

            foreach (var sub in hardware.SubHardware)
            {
                // The same list is passed down at every level, so all levels add to one list
                // rather than building and merging new ones.
                AddSensors(sub, ref sensors);
            }
        }

        /// <summary>
        /// Parse <paramref name="sensor"/> as a <typeparamref name="T"/> 
        /// </summary>
        /// <param name="sensor">The <see cref="ISensor"/> to parse as a <typeparamref name="T"/></param>
        /// <typeparam name="T">The type of <see cref="EntitySensor"/> to parse as</typeparam>
        /// <returns><paramref name="sensor"/> parsed as a <typeparamref name="T"/></returns>
        private T ParseSensor<T>(ISensor sensor) where T : EntitySensor
        {
            EntitySensor s;
            switch (sensor.SensorType)
            {
                case SensorType.Voltage:
                    s = new VoltageSensor();
                    break;
                // Frequency is reported in Hz and Clock in MHz, so both map to ClockSensor but
                // with different unit strings.
                case SensorType.Frequency:
                    s = new ClockSensor("Hz");
                    break;
                case SensorType.Clock:
                    s = new ClockSensor("MHz");
                    break;
                    
                case SensorType.Temperature:
                    s = new TemperatureSensor();
                    break;
                
                // Load, Control and Level all become UsageSensor.
                case SensorType.Load:
                case SensorType.Control:
                case SensorType.Level:
                    s = new UsageSensor();
                    break;
                
                case SensorType.Power:
                    s = new PowerSensor();
                    break;
                
                // SmallData is labelled MB and Data GB; only the unit string differs, the value is
                // passed through as the library gives it.
                case SensorType.SmallData:
                    s = new DataSensor("MB");
                    break;
                case SensorType.Data:
                    s = new DataSensor("GB");
                    break;
                
                case SensorType.Throughput:
                    s = new BitrateSensor("B/s");
                    break;
                
                case SensorType.Fan:
                    s = new FanSensor();
                    break;
                    
                case SensorType.Flow:
                    s = new FlowSensor();
                    break;
                    
                case SensorType.Factor:
                    s = new MultiplierSensor();
                    break;
                default:
                    s = new MiscSensor();
                    break;
            }
            

            s.Id = sensor.Identifier.ToString();
            s.Label = sensor.Name;
            // A sensor without a reading yet has null Value, Min or Max; these become 0, so a zero
            // can mean either a real zero or no data.
            s.Value = sensor.Value ?? 0f;
            s.Max = sensor.Max ?? 0f;
            s.Min = sensor.Min ?? 0f;
            // The library supplies no average, so Avg is always null for this monitor.
            s.Avg = null;

            // The cast fails at run time if T is a narrower type than the class picked by the
            // switch; ReadData only asks for the base EntitySensor.
            return (T) s;
        }
    }
}
