/*
 * Battery sensor group; it only fixes HardwareType to Battery.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Battery : AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Battery;
	}
}
