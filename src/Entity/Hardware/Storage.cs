/*
 * Storage sensor group, identical to its base except for HardwareType Storage.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Storage: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Storage;
	}
}
