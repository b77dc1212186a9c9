/*
 * Defines the sensor kinds, serialised to JSON as names, and the sensor contract. A sensor has a
 * read-only kind, plus a settable id, label and unit, and nullable current, minimum, maximum and
 * average readings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelbeTra.Entity {

	[JsonConverter(typeof(StringEnumConverter))]
	public enum SensorType {
		Usage,
		Temperature,
		Voltage,
		Power,
		Current,
		Capacity,
		Clock,
		Data,
		Bitrate,
		Fan,
		Flow,
		Multiplier,
		Duration,
		Misc
	}

	public interface ISensor {
		SensorType SensorType { get; }
		string Id { get; set; }
		string Label { get; set; }
		float? Value { get; set; }
		float? Min { get; set; }
		float? Max { get; set; }
		float? Avg { get; set; }
		string Unit { get; set; }
	}
}
