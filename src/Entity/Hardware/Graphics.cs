/*
 * Graphics sensor group, adding nothing but a fixed Graphics HardwareType.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Graphics: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Graphics;
	}
}
