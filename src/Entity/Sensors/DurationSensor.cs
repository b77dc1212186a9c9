/*
 * Duration sensor whose unit defaults to "min" and can be changed.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class DurationSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Duration;

		public override string Unit { get; set; } = "min";
	}
}
