/*
 * Memory sensor group whose HardwareType always reports Memory.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Memory: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Memory;
	}
}
