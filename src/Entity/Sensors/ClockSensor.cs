/*
 * Clock sensor with unit "MHz", unless the constructor or a later set supplies another.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class ClockSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Clock;

		public override string Unit { get; set; } = "MHz";

		public ClockSensor() { }

		public ClockSensor(string unit) {
			Unit = unit;
		}
	}
}
