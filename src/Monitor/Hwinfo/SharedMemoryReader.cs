using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace TelbeTra.Monitor.Hwinfo
{
    /// <summary>
    /// Reads the sensor table that HWiNFO publishes in the named shared memory section, copying
    /// each element into a managed struct before use.
    /// </summary>
    public class SharedMemoryReader
    {
        #region sensors

        // Sensor related definitions

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HWiNfoSensorsReadingElement
        {
            // reading type
            public HwinfoSensorType tReading;

            // sensor index to which this reading belongs
            public uint dwSensorIndex;

            // reading ID
            public uint dwReadingID;

            // original label
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = HWiNfoSensorsStringLen2)]
            public string szLabelOrig;

            // user-defined alternative label
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = HWiNfoSensorsStringLen2)]
            public string szLabelUser;

            // unit of measurement, such as "RPM", "C" (Celsius)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = HWiNfoUnitStringLen)]
            public string szUnit;

            // current value
            public double Value;

            // minimum value
            public double ValueMin;

            // maximum value
            public double ValueMax;

            // average value
            public double ValueAvg;
        }


        /// <summary>
        /// Layout must match the shared memory element byte for byte; Pack = 1 stops padding, and
        /// the string sizes follow HWiNfoSensorsStringLen2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HWiNfoSensorsSensorElement
        {
            // sensor ID (e.g. a combination of PCI Bus/Slot and other characteristics)
            public uint dwSensorID;

            // sensor instance ID
            public uint dwSensorInst;

            // original sensor name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = HWiNfoSensorsStringLen2)]
            public string szSensorNameOrig;

            // user-defined alternative sensor name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = HWiNfoSensorsStringLen2)]
            public string szSensorNameUser;
        }

        #endregion

        #region root

        /// <summary>
        /// Header at offset 0 of the section; the offsets and element sizes it holds drive all
        /// later reads, so field order here must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HWiNfoSensorsSharedMem2
        {
            // "HWiNFOSM" for non-DMI sensors, and "HWiNFOsm" for DMI sensors, otherwise "HWiNFOSS" if the shared memory is no longer updated
            public uint dwSignature;

            // Version number of the shared data - starting at '1'
            public uint dwVersion;

            // Revision number of the shared data - starting at '0'
            public uint dwRevision;

            // The poll time of the last data update as a result of HWiNFO polling the hardware sensors
            public long poll_time;

            // Offset of the sensor elements section.
            public uint dwOffsetOfSensorSection;

            // Size of one sensor element - actual element is either equal or larger (if future versions of HWiNFO extend this structure)
            public uint dwSizeOfSensorElement;

            // Number of sensors (not elements)
            public uint dwNumSensorElements;

            // Offset of the reading elements section
            public uint dwOffsetOfReadingSection;

            // Size of one reading element
            public uint dwSizeOfReadingElement;

            // Number of reading elements in the reading section. Each sensor may have 0 or more readings, depending on the sensor type.
            public uint dwNumReadingElements;
        }

        #endregion

        /// <summary>
        /// Retries opening the section on every call until it exists, so HWiNFO may start after
        /// this service.
        /// </summary>
        public bool Available()
        {
            if (_mmf != null) return true;

            _mmf = GetMemoryMappedFile();
            return _mmf != null;
        }

        public List<HwinfoSensorReading> Read()
        {
            if (_mmf == null)
            {
                _mmf = GetMemoryMappedFile();

                // No section yet means an empty list, never null, so callers can iterate without
                // checks.
                if (_mmf == null) return new List<HwinfoSensorReading>(0);
            }

            try
            {
                // The view covers only the header; sensor and reading elements are read through
                // separate views at the offsets the header gives.
                using (var accessor =
                    _mmf.CreateViewAccessor(0, Marshal.SizeOf(typeof(HWiNfoSensorsSharedMem2)),
                        MemoryMappedFileAccess.Read))
                {
                    var sensors = new List<string>();

                    var sharedMemInfo = new HWiNfoSensorsSharedMem2();
                    accessor.Read(0, out sharedMemInfo);

                    // how many sensors?
                    var numSensorChannels = sharedMemInfo.dwNumSensorElements;

                    // how many readings in total?
                    var numReadingChannels = sharedMemInfo.dwNumReadingElements;

                    // position of our first sensor element in the array
                    var sensorChannelOffsetRun = sharedMemInfo.dwOffsetOfSensorSection;

                    // how big is each sensor element?
                    var sensorChannelSize = sharedMemInfo.dwSizeOfSensorElement;

                    // position of our first reading element in the array (these are values of a sensor)
                    var readingChannelOffsetRun = sharedMemInfo.dwOffsetOfReadingSection;

                    // how big is each reading element?
                    var readingChannelSize = sharedMemInfo.dwSizeOfReadingElement;

                    #region get sensor names

                    // get all the sensor names so we can group them later
                    for (uint i = 0; i < numSensorChannels; i++)
                    {
                        // marshal the sensor element from memory to our own pre-defined structure (struct HWiNfoSensorsSensorElement)
                        using (
                            var sensorView = _mmf.CreateViewStream(sensorChannelOffsetRun + i * sensorChannelSize,
                                sensorChannelSize, MemoryMappedFileAccess.Read))
                        {
                            // The buffer uses the element size from the header, not the struct
                            // size, so larger elements from newer writers still parse; only the
                            // leading fields are marshalled.
                            var sensorBuffer = new byte[sensorChannelSize];
                            sensorView.Read(sensorBuffer, 0, (int) sensorChannelSize);
                            // Pinning gives PtrToStructure a fixed address; the handle is freed
                            // right after the copy, so the struct must not point into the buffer.
                            var handle = GCHandle.Alloc(sensorBuffer, GCHandleType.Pinned);
                            var sensor =
                                (HWiNfoSensorsSensorElement) Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
                                    typeof(HWiNfoSensorsSensorElement));
                            handle.Free();
                            sensors.Add(sensor.szSensorNameUser);
                        }
                    }

                    #endregion

                    var result = new List<HwinfoSensorReading>();

                    #region get readings

                    for (uint i = 0; i < numReadingChannels; i++)
                    {
                        // marshal the reading element from memory to our own pre-defined structure (struct HWiNfoSensorsReadingElement)
                        using (
                            var readingView = _mmf.CreateViewStream(readingChannelOffsetRun + i * readingChannelSize,
                                readingChannelSize, MemoryMappedFileAccess.Read))
                        {
                            // Reading elements follow the same rule: stride is
                            // dwSizeOfReadingElement, e.g. reading 3 starts at offset + 3 * size.
                            var readingBuffer = new byte[readingChannelSize];
                            readingView.Read(readingBuffer, 0, (int) readingChannelSize);
                            var handle = GCHandle.Alloc(readingBuffer, GCHandleType.Pinned);
                            var reading =
                                (HWiNfoSensorsReadingElement) Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
                                    typeof(HWiNfoSensorsReadingElement));
                            handle.Free();

                            // The group name is looked up by dwSensorIndex in the list built
                            // above, so an index at or past the sensor count throws and lands in
                            // the catch.
                            var hwinfoSensor = new HwinfoSensorReading
                            {
                                Label = reading.szLabelUser,
                                Value = reading.Value, // current value
                                Min = reading.ValueMin,
                                Max = reading.ValueMax,
                                Avg = reading.ValueAvg,
                                Unit = reading.szUnit,
                                Type = reading.tReading,
                                SensorGroup = sensors[(int) reading.dwSensorIndex],
                                SensorGroupId = Convert.ToInt32(reading.dwSensorIndex)
                            };

                            result.Add(hwinfoSensor);
                        }
                    }

                    #endregion

                    return result;
                }
            }
            catch (Exception)
            {
                // Any failure drops the mapping so the next call reopens it, which covers the
                // writer closing and recreating the section.
                if (_mmf != null)
                {
                    _mmf.Dispose();
                    _mmf = null;
                }

                return new List<HwinfoSensorReading>(0);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the section is missing or cannot be opened for
        /// reading.
        /// </summary>
        private MemoryMappedFile GetMemoryMappedFile()
        {
            try
            {
                return MemoryMappedFile.OpenExisting(HWiNfoSensorsMapFileName, MemoryMappedFileRights.Read);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region Fields

        // Name of the HWiNFO Sensors Shared memory file.
        private const string HWiNfoSensorsMapFileName = "Global\\HWiNFO_SENS_SM2";

        // Constants used to define the size of the string buffers in the sensors and combined reading element structs
        private const int HWiNfoSensorsStringLen2 = 128;
        private const int HWiNfoUnitStringLen = 16;

        /// <summary>
        /// Volatile because Available and Read may run on different threads and both replace the
        /// reference.
        /// </summary>
        private volatile MemoryMappedFile _mmf;

        #endregion
    }
}
