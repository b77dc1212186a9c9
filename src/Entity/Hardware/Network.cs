/*
 * Network sensor group; HardwareType is fixed to Network.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Network: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Network;
	}
}
