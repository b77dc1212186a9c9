using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace TelbeTra.Tests
{
    /// <summary>
    /// The plain start: the exe alone, with no stand-in feeding the monitors.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void ServesUntilSigintAndLeavesMissingMonitorsNotFound()
        {
            using (var service = new Service("TelbeTra.exe", new Dictionary<string, string>()))
            {
                Assert.Equal(HttpStatusCode.NotFound, service.Status("/api/sensors/data/HWiNFO"));
                Assert.Equal(HttpStatusCode.NotFound, service.Status("/api/sensors/data/Aida64"));
                // Without WMI there is no memory module, and the specs still answer.
                Assert.Equal(0, (int) service.Json("/api/hardware/data")["memory"]["totalcapacity"]);
                // Bound to localhost alone, so another address of this machine is refused.
                using (var other = new HttpClient())
                {
                    Assert.Throws<AggregateException>(() => other.GetAsync("http://127.0.0.2:42001/").Result);
                }

                var output = service.Stop("INT");
                Assert.Contains("WeldeNex Monitoring Service service is now running", output);
                Assert.EndsWith("Stopped. Good bye!", output.Trim());
            }
        }

        [Fact]
        public void StopsOnSigtermAndAnswersFailuresWithTheirDetails()
        {
            var wmi = Path.GetTempFileName();
            File.WriteAllText(wmi, "{\"Win32_Processor\": [{\"NumberOfCores\": {\"uint16\": 8}}]}");
            using (var service = new Service("TelbeTra.exe", new Dictionary<string, string>
            {
                {"WMI_DATA", wmi},
                {"OPENHARDWAREMONITOR_SENSORS", wmi + ".missing"}
            }))
            {
                // CustomBootstrapper turns the error traces on.
                var response = service.Send(HttpMethod.Get, "/api/hardware/data");
                Assert.Equal(HttpStatusCode.InternalServerError, response.Item1);
                Assert.Contains("InvalidCastException", response.Item2);
                Assert.Contains("HardwareSpecsMonitor", response.Item2);

                // A sensor file that can't be read leaves the monitor unavailable.
                Assert.Equal(HttpStatusCode.NotFound, service.Status("/api/sensors/data/OpenHardwareMonitor"));
                Assert.False((bool) service.Json("/api/sensors/meta")["monitors"]["openhardwaremonitor"]["available"]);

                Assert.EndsWith("Stopped. Good bye!", service.Stop("TERM").Trim());
            }
            File.Delete(wmi);
        }
    }
}
