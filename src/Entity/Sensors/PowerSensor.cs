/*
 * Power sensor with the default unit "W", which can be changed.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class PowerSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Power;

		public override string Unit { get; set; } = "W";
	}
}
