using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// Every service answers on the same port, so one runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeTra.Tests
{
    /// <summary>
    /// The service in a process of its own, started with mono as its users start it, and called
    /// over HTTP on localhost:42001.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        private static readonly HttpClient Client = new HttpClient {BaseAddress = new Uri("http://localhost:42001")};
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public Service(string exe, IDictionary<string, string> environment)
        {
            var start = new ProcessStartInfo("mono", exe)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => Append(e.Data);
            _process.ErrorDataReceived += (s, e) => Append(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            for (var tries = 0; !Answers(); tries++)
            {
                Assert.True(tries < 100 && !_process.HasExited, Output);
                Thread.Sleep(300);
            }
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public Tuple<HttpStatusCode, string> Send(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, path);
            if (method == HttpMethod.Put)
            {
                request.Content = new StringContent("");
            }
            using (var response = Client.SendAsync(request).Result)
            {
                return Tuple.Create(response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        public HttpStatusCode Status(string path)
        {
            return Send(HttpMethod.Get, path).Item1;
        }

        public JToken Json(string path)
        {
            var response = Send(HttpMethod.Get, path);
            Assert.True(response.Item1 == HttpStatusCode.OK, path + ": " + response.Item1 + " " + response.Item2);
            return JToken.Parse(response.Item2);
        }

        /// <summary>
        /// A sensor group in one line: its kind, title and each sensor's type, label, value and
        /// unit.
        /// </summary>
        public static string Describe(JToken group)
        {
            return group["hardwaretype"] + " " + group["title"] + ": " + string.Join(", ",
                group["sensors"].Select(s => s["sensortype"] + " " + s["label"] + " " + s["value"] + s["unit"]));
        }

        /// <summary>
        /// Sends the signal, as kill does, and gives what the service printed until it exited.
        /// </summary>
        public string Stop(string signal)
        {
            Process.Start("kill", "-" + signal + " " + _process.Id).WaitForExit();
            Assert.True(_process.WaitForExit(30000), Output);
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Stop("TERM");
            }
        }

        private bool Answers()
        {
            try
            {
                return Status("/") == HttpStatusCode.OK;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private void Append(string line)
        {
            lock (_output)
            {
                _output.AppendLine(line);
            }
        }
    }

    /// <summary>
    /// The service started with the stand-ins from stubs/ feeding every monitor, each from a copy of
    /// its sample that a test may change.
    /// </summary>
    public sealed class SampleService : IDisposable
    {
        public readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        public readonly Service Service;

        public SampleService()
        {
            Service = new Service("SensorPublisher.exe", new Dictionary<string, string>
            {
                {"OPENHARDWAREMONITOR_SENSORS", Copy("OpenHardwareMonitorLib/sensors.json")},
                {"LIBREHARDWAREMONITOR_SENSORS", Copy("LibreHardwareMonitorLib/sensors.json")},
                {"HWINFO_SENSORS", Copy("SensorPublisher/hwinfo.json")},
                {"AIDA64_SENSORS", Copy("SensorPublisher/aida64.xml")},
                {"WMI_DATA", Copy("System.Management/wmi.json")},
                {"MONO_REGISTRY_PATH", Path.Combine(Service.Stubs, "registry")}
            });
        }

        /// <summary>
        /// The copy of a sample, given by its path under stubs/.
        /// </summary>
        public string File(string sample)
        {
            return Path.Combine(Data, sample.Replace('/', '_'));
        }

        public void Dispose()
        {
            Service.Dispose();
            Directory.Delete(Data, true);
        }

        private string Copy(string sample)
        {
            System.IO.File.Copy(Path.Combine(Service.Stubs, sample), File(sample));
            return File(sample);
        }
    }
}
