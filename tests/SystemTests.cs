/*
 * Checks the service's greeting, version text, system info, process list and hardware specs. Where
 * it can, each test compares against the machine running the tests (its host and user name, the
 * uptime in /proc/uptime and this test process's id) rather than fixed values. The hardware test
 * first adds video adapters to the fixture's copy of the management data, so that the order of the
 * returned adapters reveals the service's sorting.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelbeTra.Tests
{
    public class SystemTests : IClassFixture<SampleService>
    {
        private readonly SampleService _sample;
        private readonly Service _service;

        public SystemTests(SampleService sample)
        {
            _sample = sample;
            _service = sample.Service;
        }

        [Fact]
        public void RootGreets()
        {
            Assert.Equal("Hello from the WeldeNex Monitoring Service!", _service.Send(HttpMethod.Get, "/").Item2);
        }

        [Fact]
        public void VersionIsTheFileVersionLessItsLastPart()
        {
            // The version is expected as three dot-separated parts.
            Assert.Equal("1.0.0", _service.Send(HttpMethod.Get, "/version").Item2);
        }

        [Fact]
        public void SysInfoReadsRegistryHostUserAndUptime()
        {
            var info = _service.Json("/api/sysinfo/data");

            Assert.Equal("Windows 10 Pro", (string) info["os"]);
            Assert.Equal("2004", (string) info["osversion"]);
            Assert.Equal(Environment.MachineName, (string) info["hostname"]);
            Assert.Equal(Environment.UserName, (string) info["username"]);
            // The first field of /proc/uptime is seconds since boot; it is parsed with the
            // invariant culture so its '.' is read as the decimal point.
            var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            // The service reads its uptime slightly earlier, so its value may fall up to 5 seconds
            // below this reading or 1 second above it.
            Assert.InRange(TimeSpan.Parse((string) info["uptime"]).TotalSeconds, uptime - 5, uptime + 1);
        }

        [Fact]
        public void ProcessesListsThisMachinesProcessesAndTheirTotals()
        {
            var stats = _service.Json("/api/processes/data");
            var details = stats["details"].ToList();

            // The test process itself runs on this machine, so it must be among the listed
            // processes.
            Assert.Contains(details, p => (int) p["id"] == Process.GetCurrentProcess().Id);
            // The totals must agree with the details: processes equals the number of entries and
            // threads equals their summed thread counts.
            Assert.Equal(details.Count, (long) stats["processes"]);
            Assert.Equal(details.Sum(p => (long) p["threads"]), (long) stats["threads"]);
        }

        [Fact]
        public void HardwareSpecsComeFromWmi()
        {
            // More adapters, so that every rank of the graphics order shows, each out of its place.
            var file = _sample.File("System.Management/wmi.json");
            var wmi = JObject.Parse(File.ReadAllText(file));
            // Inserting each name at index 0 in turn leaves the three adapters in reverse order at
            // the front of the list.
            foreach (var name in new[] {"AMD Radeon RX 580", "Microsoft Basic Display Adapter", "ATI Radeon HD 5450"})
            {
                ((JArray) wmi["Win32_VideoController"]).Insert(0, new JObject {["Name"] = name});
            }
            // Nothing is slept here, so the data is expected to be read when the request arrives.
            File.WriteAllText(file, wmi.ToString());

            var specs = _service.Json("/api/hardware/data");

            Assert.Equal(2, (int) specs["processor"]["count"]);
            Assert.Equal(new[] {"CPU1", "CPU2"}, specs["processor"]["cpus"].Select(c => (string) c["socket"]));
            Assert.Equal("INTEL", (string) specs["processor"]["cpus"][0]["manufacturer"]);
            Assert.Equal(10, (int) specs["processor"]["cpus"][0]["cores"]);
            Assert.True((bool) specs["processor"]["cpus"][0]["virtualizationenabled"]);

            var makers = specs["graphics"]["gpus"].Select(g => (string) g["manufacturer"]).ToList();
            // Five adapters in all means the sample holds two beside the three added.
            Assert.Equal(5, (int) specs["graphics"]["count"]);
            // Although the added adapters come first in the data, the one expected first in the
            // reply is not among them, so the reply is ordered by maker.
            Assert.Equal("NVIDIA", makers[0]);
            // The second and third places are checked without regard to their order, so these two
            // makers share a rank.
            Assert.Equal(new[] {"AMD", "ATI"}, makers.Skip(1).Take(2).OrderBy(m => m));
            Assert.Equal(new[] {"INTEL", "OTHER"}, makers.Skip(3));

            Assert.Equal(2, (int) specs["memory"]["count"]);
            // Two modules totalling 34359738368 bytes, which is 32 × 2^30, are expected.
            Assert.Equal(34359738368UL, (ulong) specs["memory"]["totalcapacity"]);
            // Type, form factor and speed of the first module all come back as text.
            Assert.Equal(new[] {"Unknown", "DIMM", "2666"}, new[] {"type", "formfactor", "speed"}.Select(k => (string) specs["memory"]["modules"][0][k]));
        }
    }
}
