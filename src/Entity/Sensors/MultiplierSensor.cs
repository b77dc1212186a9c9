/*
 * Multiplier sensor whose unit defaults to "x" and can be changed.
 */
namespace TelbeTra.Entity.Sensors {
	public sealed class MultiplierSensor : AbstractSensor {
		public override SensorType SensorType => SensorType.Multiplier;

		public override string Unit { get; set; } = "x";
	}
}
