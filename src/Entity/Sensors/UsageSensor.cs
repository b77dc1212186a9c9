/*
 * Usage sensor with "%" as its default unit, which can still be set.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class UsageSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Usage;

		public override string Unit { get; set; } = "%";
	}
}
