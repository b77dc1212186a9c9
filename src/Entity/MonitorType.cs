/*
 * Kinds of monitor, written to JSON by member name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelbeTra.Entity {
	
	[JsonConverter(typeof(StringEnumConverter))]
	public enum MonitorType {
		OpenHardwareMonitor,
		LibreHardwareMonitor,
		HWiNFO,
		Aida64
	}
}
