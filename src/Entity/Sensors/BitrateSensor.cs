/*
 * Bitrate sensor with "B/s" as its default unit; the one-argument constructor replaces that
 * default.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class BitrateSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Bitrate;

		public override string Unit { get; set; } = "B/s";

		public BitrateSensor() { }

		public BitrateSensor(string unit) {
			Unit = unit;
		}
	}
}
