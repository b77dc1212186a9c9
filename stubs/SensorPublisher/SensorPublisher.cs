// Stand-in for HWiNFO and AIDA64, which do not run here: it publishes their shared memory
// sections from files, re-read every second, then runs the service's own entry point in this
// same process, since Mono keeps a named memory section inside the process that made it.
// HWINFO_SENSORS names a JSON list of sensors, each with its name and readings (type, label, unit,
// value, min, max, avg); AIDA64_SENSORS names a file of AIDA64's XML fragments.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TelbeTra.Monitor.Hwinfo;

namespace SensorPublisher
{
    public class SharedMemoryPublisher
    {
        private const string HwinfoSection = "Global\\HWiNFO_SENS_SM2";
        private const string Aida64Section = "Global\\AIDA64_SensorValues";
        private const int Capacity = 1 << 20;

        // Sizes of the header and of one element, in the packed layout that SharedMemoryReader reads.
        private const int HeaderSize = 44;
        private const int SensorSize = 264;
        private const int ReadingSize = 316;

        private MemoryMappedFile _hwinfo;
        private MemoryMappedFile _aida64;

        public static void Main()
        {
            var publisher = new SharedMemoryPublisher();
            publisher.Publish();
            using (new Timer(_ => publisher.Republish(), null, 1000, 1000))
            {
                typeof(HwinfoMonitor).Assembly.EntryPoint.Invoke(null, null);
            }
        }

        /// <summary>
        /// Writes each section whose file is named; a section is made the first time.
        /// </summary>
        public void Publish()
        {
            var hwinfo = Environment.GetEnvironmentVariable("HWINFO_SENSORS");
            if (!string.IsNullOrEmpty(hwinfo))
            {
                Write(ref _hwinfo, HwinfoSection, HwinfoLayout(JArray.Parse(File.ReadAllText(hwinfo))));
            }
            var aida64 = Environment.GetEnvironmentVariable("AIDA64_SENSORS");
            if (!string.IsNullOrEmpty(aida64))
            {
                Write(ref _aida64, Aida64Section, Encoding.ASCII.GetBytes(File.ReadAllText(aida64) + "\0"));
            }
        }

        private void Republish()
        {
            try
            {
                Publish();
            }
            catch (Exception e)
            {
                // A file caught while it is being written is read again on the next tick.
                Console.Error.WriteLine(e.Message);
            }
        }

        private static void Write(ref MemoryMappedFile section, string name, byte[] bytes)
        {
            if (section == null)
            {
                section = MemoryMappedFile.CreateNew(name, Capacity);
            }
            using (var view = section.CreateViewAccessor())
            {
                view.WriteArray(0, bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The header, then the sensor elements, then the reading elements, each reading naming
        /// its sensor by index.
        /// </summary>
        private static byte[] HwinfoLayout(JArray sensors)
        {
            var readings = sensors.SelectMany((sensor, index) => sensor["readings"].Select(reading => new {index, reading})).ToList();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("HWiS"));
                writer.Write(2u);
                writer.Write(0u);
                writer.Write(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                writer.Write((uint) HeaderSize);
                writer.Write((uint) SensorSize);
                writer.Write((uint) sensors.Count);
                writer.Write((uint) (HeaderSize + SensorSize * sensors.Count));
                writer.Write((uint) ReadingSize);
                writer.Write((uint) readings.Count);
                for (var i = 0; i < sensors.Count; i++)
                {
                    writer.Write((uint) i);
                    writer.Write(0u);
                    WriteString(writer, (string) sensors[i]["sensor"], 128);
                    WriteString(writer, (string) sensors[i]["sensor"], 128);
                }
                for (var i = 0; i < readings.Count; i++)
                {
                    var reading = readings[i].reading;
                    writer.Write((uint) reading["type"].ToObject<HwinfoSensorType>());
                    writer.Write((uint) readings[i].index);
                    writer.Write((uint) i);
                    WriteString(writer, (string) reading["label"], 128);
                    WriteString(writer, (string) reading["label"], 128);
                    WriteString(writer, (string) reading["unit"], 16);
                    writer.Write((double) reading["value"]);
                    writer.Write((double) reading["min"]);
                    writer.Write((double) reading["max"]);
                    writer.Write((double) reading["avg"]);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A zero-terminated string in a field of the given size, in the platform's ANSI encoding,
        /// which is what the reader's marshalling decodes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string text, int size)
        {
            var field = new byte[size];
            var bytes = Encoding.Default.GetBytes(text);
            Array.Copy(bytes, field, Math.Min(bytes.Length, size - 1));
            writer.Write(field);
        }
    }
}
