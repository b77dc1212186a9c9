using System;
using System.Collections.Generic;
using System.Linq;
using OpenHardwareMonitor.Hardware;
using TelbeTra.Entity.Sensors;
using ISensorGroup = TelbeTra.Entity.ISensorGroup;
using MonitorType = TelbeTra.Entity.MonitorType;
using EntitySensor = TelbeTra.Entity.ISensor;
using Mainboard = TelbeTra.Entity.Hardware.Mainboard;
using Processor = TelbeTra.Entity.Hardware.Processor;
using Storage = TelbeTra.Entity.Hardware.Storage;
using Graphics = TelbeTra.Entity.Hardware.Graphics;
using Memory = TelbeTra.Entity.Hardware.Memory;
using Misc = TelbeTra.Entity.Hardware.Misc;

namespace TelbeTra.Monitor.Open
{
    /// <summary>
    /// Monitor using gathering data from OpenHardwareMonitor
    /// </summary>
    public class OpenMonitor : CachingHwMonitor
    {
        /// <summary>The hardware grouped by its type</summary>
        private Dictionary<HardwareType, List<IHardware>> _hardware;
        /// <summary>Is the OpenMonitor broken</summary>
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
            // Any exception from enabling or opening the hardware is swallowed; the monitor then
            // reports itself unavailable.
            try
            {
                // No network flag is set here, and ReadData has no Network case, so this monitor
                // never produces Network groups.
                Computer.CPUEnabled = true;
                Computer.GPUEnabled = true;
                Computer.RAMEnabled = true;
                Computer.MainboardEnabled = true;
                Computer.HDDEnabled = true;
                Computer.FanControllerEnabled = true;

                Computer.Open();
                // Grouping by type lets ReadData choose the entity group class once per hardware
                // type.
                _hardware = Computer.Hardware.GroupBy(h => h.HardwareType).ToDictionary(h => h.Key, h => h.ToList());

                _failed = false;
            }
            catch (Exception)
            {
                // _hardware stays unset after a failure, so ReadData relies on the _failed check
                // before using it.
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
            // The grouping is rebuilt from the current Computer.Hardware so later reads follow the
            // devices present now.
            _hardware = Computer.Hardware.GroupBy(h => h.HardwareType).ToDictionary(h => h.Key, h => h.ToList());

            // Loop through all hardware and reset min and max values
            foreach (var hardware in Computer.Hardware)
            {
                // Sub-hardware sensors are included so their min and max are cleared with the
                // parent's.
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
            return MonitorType.OpenHardwareMonitor;
        }

        protected override List<ISensorGroup> ReadData()
        {
            // Without this guard ReadData would enumerate a null _hardware after a failed Init; an
            // empty list is returned instead.
            if (_failed)
            {
                return new List<ISensorGroup>();
            }
            
            var list = new List<ISensorGroup>();
            foreach (var hwPair in _hardware)
            {
                foreach (var hw in hwPair.Value)
                {
                    // Update refreshes the values read below; skipping it would return the figures
                    // from the previous poll.
                    UpdateHardware(hw);
                    ISensorGroup sg;
                    switch (hwPair.Key)
                    {
                        case HardwareType.CPU:
                            sg = new Processor();
                            break;
                        // Both vendor GPU types share the Graphics group; unlisted types, fan
                        // controllers among them, become Misc.
                        case HardwareType.GpuNvidia:
                        case HardwareType.GpuAti:
                            sg = new Graphics();
                            break;
                        case HardwareType.RAM:
                            sg = new Memory();
                            break;
                        case HardwareType.HDD:
                            sg = new Storage();
                            break;
                        case HardwareType.Mainboard:
                            sg = new Mainboard();
                            break;
                        default:
                            sg = new Misc();
                            break;
                    }

                    // Sensors of nested sub-hardware are flattened into the parent's group.
                    foreach (var sensor in GetAllSensors(hw))
                    {
                        sg.Sensors.Add(ParseSensor<EntitySensor>(sensor));
                    }
                    
                    // The hardware identifier string serves as the group id, kept stable between
                    // polls while the library keeps it.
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
            // Own sensors go first, then each sub-hardware depth first, all into the one shared
            // list.
            sensors.AddRange(hardware.Sensors);

            foreach (var sub in hardware.SubHardware)
            {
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
                // Only Clock is mapped here, with unit MHz; this library's sensor types have no
                // Frequency case.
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
                
                // SmallData is labelled MB and Data GB; the values are passed through unchanged.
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
            // Null readings become 0, so a zero may stand for no data rather than a measured zero.
            s.Value = sensor.Value ?? 0f;
            s.Max = sensor.Max ?? 0f;
            s.Min = sensor.Min ?? 0f;
            // No average comes from the library, so Avg is always null here.
            s.Avg = null;

            // This cast only holds when T is the base EntitySensor or the exact class built above,
            // as ReadData uses it.
            return (T) s;
        }
    }
}
