/*
 * Catch-all sensor whose unit starts with no text and can be set.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class MiscSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Misc;

		public override string Unit { get; set; } = "";
	}
}
