/*
 * Misc sensor group, fixing HardwareType to Misc and adding nothing else.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Misc: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Misc;
	}
}
