/*
 * Current sensor with "A" as its default unit, which can still be set.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class CurrentSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Current;

		public override string Unit { get; set; } = "A";
	}
}
