/*
 * Temperature sensor whose unit starts as "°C" and can be reassigned.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class TemperatureSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Temperature;

		public override string Unit { get; set; } = "°C";
	}
}
