/*
 * Exercises the sensor endpoints of a service running in its own process, which SampleService
 * starts once and shares among all tests of this class. Tests fetch JSON through Service.Json,
 * which fails the test unless the status is OK, and flatten each group into one line with
 * Service.Describe for comparison. Several tests rewrite the fixture's copy of a monitor's sample
 * file, sleep so the service's polling picks up the change, assert, then write the original back
 * and sleep again so later tests in the class see the unchanged sample.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelbeTra.Tests
{
    public class SensorTests : IClassFixture<SampleService>
    {
        private readonly SampleService _sample;
        private readonly Service _service;

        public SensorTests(SampleService sample)
        {
            _sample = sample;
            _service = sample.Service;
        }

        /// <summary>
        /// Each row pairs a monitor with the id prefix of its sub-hardware and the text only that
        /// monitor adds: a graphics clock reading and a whole Network group, both empty for the
        /// first row.
        /// </summary>
        [Theory]
        [InlineData("OpenHardwareMonitor", "/mainboard/0/fancontroller/0", "", "")]
        [InlineData("LibreHardwareMonitor", "/motherboard/0/controller/0", ", Clock GPU Memory Frequency 7000Hz", "Network Ethernet: Bitrate Download Speed 125000B/s|")]
        public void MonitorMapsHardwareAndSensorsOfItsLibrary(string monitor, string subHardware, string frequency, string network)
        {
            var data = _service.Json("/api/sensors/data/" + monitor);

            Assert.Equal(monitor, (string) data["source"]);
            // The expected text is split on '|' into one line per group; the network text carries
            // its own trailing '|', so it inserts a whole group between Storage and Misc, giving
            // seven groups for the first row and eight for the second.
            Assert.Equal(("Processor Intel Core i7-9700K: Clock CPU Core #1 4600MHz, Temperature CPU Package 45°C, Usage CPU Total 12.5%, Power CPU Package 65.3W|" +
                          "Memory Generic Memory: Data Used Memory 6.1GB|" +
                          "Graphics NVIDIA GeForce RTX 2070: Temperature GPU Core 52°C, Data GPU Memory Used 1250MB" + frequency + "|" +
                          "Graphics AMD Radeon RX 580: Temperature GPU Core 61°C|" +
                          "Mainboard ASUS PRIME Z390-A: Fan Fan #1 1150RPM, Voltage CPU VCore 1.25V, Usage Fan Control #1 0%, Misc Fan Noise 32|" +
                          "Storage Samsung SSD 970 EVO: Temperature Temperature 38°C|" + network +
                          "Misc T-Balancer bigNG: Flow Flowmeter 95l/h, Multiplier Ratio 2x").Split('|'),
                data["data"].Select(Service.Describe));
            // Sub-hardware sensors join their parent's group, under the library's identifiers.
            Assert.Equal(new[] {subHardware + "/fan/0", subHardware + "/voltage/0"}, data["data"][4]["sensors"].Take(2).Select(s => (string) s["id"]));

            // The sub-hardware is polled as well, so its readings follow the device.
            var file = _sample.File(monitor + "Lib/sensors.json");
            // Raising the fan reading from 1150 to 1400 in the sample copy shows whether the
            // sub-hardware is read again on each poll.
            var sample = File.ReadAllText(file);
            File.WriteAllText(file, sample.Replace("\"value\": 1150", "\"value\": 1400"));
            Thread.Sleep(300);
            // Group 4 is the mainboard and its first sensor is the sub-hardware fan, so the new
            // 1400 must show there.
            Assert.Equal(1400f, (float) _service.Json("/api/sensors/data/" + monitor)["data"][4]["sensors"][0]["value"]);
            // The shared fixture outlives this test, so the original sample is written back and
            // given time to be polled before the next test runs.
            File.WriteAllText(file, sample);
            Thread.Sleep(300);
        }

        [Fact]
        public void HardwareTypeQueryFiltersAndUnknownNamesAreBadRequests()
        {
            // With a hardwaretype query the reply is a bare array of groups rather than an object
            // with source and data, and the lowercase monitor and type names still match.
            Assert.Equal(new[] {"NVIDIA GeForce RTX 2070", "AMD Radeon RX 580"},
                _service.Json("/api/sensors/data/librehardwaremonitor?hardwaretype=graphics").Select(g => (string) g["title"]));
            // A known type with no groups gives an empty array, not an error.
            Assert.Empty(_service.Json("/api/sensors/data/OpenHardwareMonitor?hardwaretype=Battery"));

            // A type name outside the known list and an unknown monitor both give 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Status("/api/sensors/data/OpenHardwareMonitor?hardwaretype=gpu"));
            Assert.Equal(HttpStatusCode.BadRequest, _service.Status("/api/sensors/data/SpeedFan"));
        }

        [Theory]
        [InlineData("OpenHardwareMonitorLib", "OpenHardwareMonitor")]
        [InlineData("LibreHardwareMonitorLib", "LibreHardwareMonitor")]
        public void ResetClearsMinAndMax(string stub, string monitor)
        {
            var file = _sample.File(stub + "/sensors.json");
            var sample = File.ReadAllText(file);
            // Writing 45, 60, then 50 as the processor temperature, and checking each reading
            // before the next, leaves the service with min 45, max 60 and a current value of 50.
            foreach (var value in new[] {"45", "60", "50"})
            {
                File.WriteAllText(file, sample.Replace("\"value\": 45", "\"value\": " + value));
                Thread.Sleep(300);
                Assert.Equal(float.Parse(value), (float) CpuTemperature(monitor)["value"]);
            }
            var before = CpuTemperature(monitor);
            Assert.Equal(new[] {45f, 60f}, new[] {(float) before["min"], (float) before["max"]});

            // Reset is a PUT; Service.Send supplies the empty body it needs.
            Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Put, "/api/sensors/reset").Item1);
            Thread.Sleep(300);
            var after = CpuTemperature(monitor);
            // After the reset both limits start again from the current reading, so min and max are
            // each 50.
            Assert.Equal(new[] {50f, 50f}, new[] {(float) after["min"], (float) after["max"]});

            // Restores the sample so the shared fixture's later tests see the original readings.
            File.WriteAllText(file, sample);
            Thread.Sleep(300);
        }

        [Fact]
        public void SensorFileThatFailsToReadGivesNoDataUntilItReadsAgain()
        {
            var file = _sample.File("OpenHardwareMonitorLib/sensors.json");
            var sample = File.ReadAllText(file);
            // A lone '[' cannot be parsed as JSON, yet the monitor still answers OK, only with an
            // empty data list.
            File.WriteAllText(file, "[");
            Thread.Sleep(300);
            Assert.Empty(_service.Json("/api/sensors/data/OpenHardwareMonitor")["data"]);

            File.WriteAllText(file, sample);
            // With the sample back, all seven groups of the first monitor return.
            Assert.Equal(7, _service.Json("/api/sensors/data/OpenHardwareMonitor")["data"].Count());
        }

        [Fact]
        public void MetaGivesTheTypesAndEachMonitorsStatus()
        {
            var meta = _service.Json("/api/sensors/meta");

            // All eight hardware types are listed in a fixed order, whether or not any monitor has
            // them.
            Assert.Equal(new[] {"Processor", "Memory", "Graphics", "Mainboard", "Storage", "Network", "Battery", "Misc"}, meta["hardwaretypes"].Values<string>());
            Assert.Equal(14, meta["sensortypes"].Count());
            Assert.Equal(new[] {"openhardwaremonitor", "librehardwaremonitor", "hwinfo", "aida64"}, ((JObject) meta["monitors"]).Properties().Select(p => p.Name));
            var libre = meta["monitors"]["librehardwaremonitor"];
            Assert.True((bool) libre["available"]);
            // A monitor's availabledata lists only the types it has, here every type but Battery.
            Assert.Equal(new[] {"Processor", "Memory", "Graphics", "Mainboard", "Storage", "Network", "Misc"}, libre["availabledata"].Values<string>());
            // Graphics sensor types follow their first appearance in the data: Temperature and
            // Data from the first graphics group, then Clock.
            Assert.Equal(new[] {"Temperature", "Data", "Clock"}, libre["availablesensors"]["graphics"].Values<string>());
            Assert.True((bool) meta["monitors"]["openhardwaremonitor"]["available"]);
        }

        [Fact]
        public void AllDataMergesEveryMonitor()
        {
            var all = _service.Json("/api/sensors/data");

            // Every monitor's data is included, in a fixed order.
            Assert.Equal(new[] {"OpenHardwareMonitor", "LibreHardwareMonitor", "HWiNFO", "Aida64"}, all["monitordata"].Values().Select(m => (string) m["source"]));
            // Included types follow first appearance across the monitors: the first monitor yields
            // Processor through Storage and Misc, and Network first appears with the second, so it
            // comes last.
            Assert.Equal(new[] {"Processor", "Memory", "Graphics", "Mainboard", "Storage", "Misc", "Network"}, all["includedhardwaretypes"].Values<string>());
            // Fan and Voltage come from AIDA64 alone.
            Assert.Equal(new[] {"Clock", "Temperature", "Usage", "Power", "Fan", "Voltage"}, all["includedsensortypes"]["processor"].Values<string>());
        }

        /// <summary>
        /// In both samples the processor group's second sensor is the package temperature, whose
        /// sample value is 45.
        /// </summary>
        private JToken CpuTemperature(string monitor)
        {
            return _service.Json("/api/sensors/data/" + monitor + "?hardwaretype=processor")[0]["sensors"][1];
        }
    }
}
