/*
 * Checks how the third and fourth monitors' readings become sensor groups, comparing each group
 * flattened by Service.Describe and probing the hardwaretype filter. The tests only read from the
 * shared SampleService fixture and never change its samples.
 */
using System.Linq;
using Xunit;

namespace TelbeTra.Tests
{
    public class SharedMemoryTests : IClassFixture<SampleService>
    {
        private readonly Service _service;

        public SharedMemoryTests(SampleService sample)
        {
            _service = sample.Service;
        }

        [Fact]
        public void HwinfoGroupsReadingsByTheirSensorsNames()
        {
            var data = _service.Json("/api/sensors/data/HWiNFO")["data"];

            // Both sensors of CPU [#0] are merged into one group, their readings numbered anew.
            Assert.Equal(new[]
            {
                "Processor CPU [#0]: Intel Core i7-9700K: Clock Core #0 Clock 4600MHz, Usage Total CPU Usage 12.5%, Temperature CPU Package 45°C",
                "Graphics GPU [#0]: NVIDIA GeForce RTX 2070: Temperature GPU Temperature 52°C, Data GPU Memory Allocated 1250MB",
                "Mainboard ASUS PRIME Z390-A (Nuvoton NCT6798D): Fan CPU 1150RPM, Voltage Vcore 1.25V",
                "Storage S.M.A.R.T.: Samsung SSD 970 EVO: Temperature Drive Temperature 38°C"
            }, data.Select(Service.Describe));
            // The group id joins the hardware type and the title with '/', lowercased and with
            // spaces removed.
            Assert.Equal("processor/cpu[#0]:intelcorei7-9700k", (string) data[0]["id"]);
            var package = data[0]["sensors"][2];
            // The package temperature is the group's third reading, so its renumbered id is "2";
            // min, max and avg come from the sample, and all four values are compared as strings.
            Assert.Equal(new[] {"2", "31", "78", "42.5"}, new[] {package["id"], package["min"], package["max"], package["avg"]}.Select(v => (string) v));

            // The storage filter keeps just the one storage group, whose title includes the sensor
            // name before the colon.
            Assert.Equal(new[] {"S.M.A.R.T.: Samsung SSD 970 EVO"},
                _service.Json("/api/sensors/data/hwinfo?hardwaretype=storage").Select(g => (string) g["title"]));
        }

        [Fact]
        public void Aida64GroupsValuesByTheirIdsAndLabels()
        {
            var data = _service.Json("/api/sensors/data/Aida64")["data"];

            // The date has no numeric value, so it is left out.
            Assert.Equal(new[]
            {
                "Processor Processor: Usage CPU Utilization 14%, Clock CPU Clock 4600MHz, Temperature CPU 47°C, Fan CPU 1180RPM, Voltage CPU Core 1.248V, Power CPU Package 65.3W",
                "Memory Memory: Usage Memory Utilization 38%",
                "Graphics Graphics: Temperature GPU 53°C",
                "Mainboard Mainboard: Voltage Motherboard +12 V 12.096V",
                "Storage Storage: Temperature Samsung SSD 970 EVO 39°C"
            }, data.Select(Service.Describe));

            // The filter matches "Memory" and returns a single group whose id is the lowercased
            // hardware type.
            Assert.Equal(new[] {"memory"}, _service.Json("/api/sensors/data/aida64?hardwaretype=Memory").Select(g => (string) g["id"]));
        }
    }
}
