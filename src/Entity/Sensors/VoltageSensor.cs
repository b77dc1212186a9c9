/*
 * Voltage sensor whose unit defaults to "V" and can be changed.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class VoltageSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Voltage;

		public override string Unit { get; set; } = "V";
	}
}
