/*
 * Flow sensor with the default unit "l/h", which can still be set.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class FlowSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Flow;

		public override string Unit { get; set; } = "l/h";
	}
}
