/*
 * Fan sensor whose unit defaults to "RPM" and can be changed.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class FanSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Fan;

		public override string Unit { get; set; } = "RPM";
	}
}
