/*
 * Capacity sensor whose unit starts as "Wh" but can be reassigned.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class CapacitySensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Capacity;

		public override string Unit { get; set; } = "Wh";
	}
}
