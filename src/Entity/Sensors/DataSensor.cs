/*
 * Data sensor with "MB" as its default unit; passing a unit to the constructor overrides it.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class DataSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Data;

		public override string Unit { get; set; } = "MB";

		public DataSensor() { }

		public DataSensor(string unit) {
			Unit = unit;
		}
	}
}
