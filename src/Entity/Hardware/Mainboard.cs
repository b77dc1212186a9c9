/*
 * Mainboard sensor group; its only own member pins HardwareType to Mainboard.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Mainboard: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Mainboard;
	}
}
