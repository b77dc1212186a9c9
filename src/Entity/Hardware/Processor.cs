/*
 * Processor sensor group whose only override returns Processor.
 */
namespace TelbeTra.Entity.Hardware {
	public sealed class Processor: AbstractSensorGroup {
		public override HardwareType HardwareType => HardwareType.Processor;
	}
}
