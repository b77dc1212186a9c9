/*
 * Serves monitoring data as JSON under the api route prefix. Each handler asks the static monitor
 * provider for one monitor or for all of them, turns the result into JSON through the shared
 * serializer, and writes it as a UTF-8 body. Enum values in the path or query that do not parse
 * give 400, and a monitor that is not available gives 404. The meta route lists all hardware and
 * sensor type names plus each monitor's status, the data routes return readings, and a PUT resets
 * the provider. The module keeps no state of its own.
 */
using TelbeTra.Entity;
using TelbeTra.Entity.SysInfo;
using TelbeTra.Monitor;
using Nancy;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelbeTra.Modules
{
    public class ApiModule : NancyModule
    {
        /// <summary>
        /// The "api" base path puts every route below under /api, e.g. GET /api/sensors/meta; the
        /// first string in each indexer is the route's name.
        /// </summary>
        public ApiModule() : base("api")
        {
            Get["GetAllMonitors", "/sensors/meta"] = _ =>
            {
                Dictionary<MonitorType, MonitorStatus> monitors = new Dictionary<MonitorType, MonitorStatus>();

                List<string> hardwareTypes = new List<string>(Enum.GetNames(typeof(Entity.Hardware.HardwareType)));
                List<string> sensorTypes = new List<string>(Enum.GetNames(typeof(SensorType)));
                
                // The loop walks the enum rather than the provider's monitor list, so every
                // MonitorType value gets an entry; enum values are distinct, so Add never meets a
                // duplicate key.
                foreach (MonitorType t in Enum.GetValues(typeof(MonitorType)))
                {
                    monitors.Add(t, HwMonitorProvider.GetMonitor(t).GetStatus());
                }
                // The three parts are serialized separately and joined by hand into one object
                // with keys hardwaretypes, sensortypes and monitors; passing a string picks the
                // JsonResponse(String) overload, so the joined text is sent as is and not
                // serialized a second time.
                string result = "{\"hardwaretypes\":" + ToJson(hardwareTypes) + ",\"sensortypes\":" + ToJson(sensorTypes) + ",\"monitors\":" + ToJson(monitors) + "}";
                return JsonResponse(result);
            };

            Get["GetSensorData", "/sensors/data"] = _ =>
                {
                    MonitoringDataAll totalDataAll = new MonitoringDataAll();
                    Dictionary<MonitorType, MonitoringData> monitorData = new Dictionary<MonitorType, MonitoringData>();

                    // Add throws if two monitors report the same MonitorType, so the provider's
                    // monitors must have distinct types.
                    foreach (IHwMonitor monitor in HwMonitorProvider.GetAllMonitors())
                    {
                        monitorData.Add(monitor.GetMonitorType(), monitor.GetData());
                    }

                    totalDataAll.MonitorData = monitorData;
                    // Hardware types from all monitors are flattened and deduplicated in
                    // first-seen order. The sensor map below groups every monitor's
                    // hardware-to-sensor-list pairs by hardware type and merges each group's lists
                    // without duplicates: if one monitor gives H → [s1, s2] and another gives H →
                    // [s2, s3], the result is H → [s1, s2, s3].
                    totalDataAll.IncludedHardwareTypes = monitorData.Values.SelectMany(v => v.IncludedHardwareTypes).Distinct().ToList();

                    // Convert Dictionary<MonitorType, MonitoringData> -> Dictionary<HardwareType, List<SensorType>>
                    totalDataAll.IncludedSensorTypes = monitorData.Values.SelectMany(v => v.IncludedSensorTypes)          /* Step 1: get IEnumerable of <HardwareType, List<SensorType>> pairs from all monitors */
                                                        .ToLookup(st => st.Key, st => st.Value)
                                                        .Select(st => new
                                                        {
                                                            Key = st.Key,
                                                            Value = st.SelectMany(list => list).Distinct().ToList()
                                                        })
                                                        .ToDictionary(st => st.Key, st => st.Value);

                    return JsonResponse(totalDataAll);
                };

            Get["GetSensorDataFromMonitor", "/sensors/data/{monitor}"] = parameters =>
                {
                    MonitorType mon;
                    // Parsing ignores case, so any casing of a MonitorType name is accepted;
                    // anything else ends in 400 before the provider is asked for a monitor.
                    if (!Enum.TryParse((string)parameters.monitor, true, out mon))
                    {
                        return BadRequest();
                    }

                    IHwMonitor monitor = HwMonitorProvider.GetMonitor(mon);
                    // A known type whose monitor is not available gives 404, unlike an unknown
                    // type, which gives 400.
                    if (!monitor.IsAvailable())
                    {
                        return NotFound();
                    }

                    // hardwaretype is an optional query parameter; when it is absent the cast
                    // yields null and the parameterless GetData result is returned.
                    string typeStr = Request.Query["hardwaretype"];
                    if (typeStr == null)
                    {
                        return JsonResponse(monitor.GetData());              
                    }

                    Entity.Hardware.HardwareType type;
                    // A hardwaretype that is present but does not parse gives 400 rather than
                    // falling back to all data; parsing again ignores case.
                    if (!Enum.TryParse(typeStr, true, out type))
                    {
                        return BadRequest();
                    }

                    return JsonResponse(monitor.GetData(type));
                };

            Put["ResetSensors", "/sensors/reset"] = _ =>
                {
                    HwMonitorProvider.Reset();
                    // The response is a bare 200 sent once the provider's Reset has returned.
                    return Ok();
                };

            Get["GetSysInfo", "/sysinfo/data"] = _ =>
                {
                    SysInfo info = HwMonitorProvider.GetSystemMonitor().GetSysInfo();
                    return JsonResponse(info);
                };

            Get["GetProcessInfo", "/processes/data"] = _ =>
                {
                    ProcessStats info = HwMonitorProvider.GetProcessMonitor().GetProcessStats();
                    return JsonResponse(info);
                };

            Get["GetHardwareSpecs", "/hardware/data"] = _ =>
                {
                    HardwareSpecs info = HwMonitorProvider.GetHardwareSpecsMonitor().GetHardwareSpecs();
                    return JsonResponse(info);
                };
        }

        /// <summary>
        /// Serializes with the shared settings and passes the text to the string overload; a value
        /// statically typed as string binds to that overload directly instead.
        /// </summary>
        private Response JsonResponse(object obj)
        {
            return JsonResponse(ToJson(obj));
        }

        private Response JsonResponse(String json)
        {
            // The text is encoded once up front; the Contents delegate only copies these bytes to
            // the response stream when Nancy writes the body.
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            return new Response
            {
                ContentType = "application/json; charset=utf-8", // we shouldn't go any lower for encoding, UTF8 is compatible for ASCII
                Contents = s => s.Write(jsonBytes, 0, jsonBytes.Length)
            };
        }

        /// <summary>
        /// These helpers return negotiated responses that carry only a status code, with no model
        /// attached.
        /// </summary>
        private Negotiator Ok()
        {
            return Negotiate.WithStatusCode(HttpStatusCode.OK);
        }

        private Negotiator BadRequest()
        {
            return Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
        }

        private Negotiator NotFound()
        {
            return Negotiate.WithStatusCode(HttpStatusCode.NotFound);
        }

        private String ToJson(object obj)
        {
            return JsonSerializer.SerializeObject(obj);
        }
    }
}
