/*
 * Hardware categories for sensor groups, written to JSON by member name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelbeTra.Entity.Hardware {
	
	[JsonConverter(typeof(StringEnumConverter))]
	public enum HardwareType {
		Processor,
		Memory,
		Graphics,
		Mainboard,
		Storage,
		Network,
		Battery,
		Misc
	}
}
