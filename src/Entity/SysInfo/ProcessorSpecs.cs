/*
 * Describes one processor; every numeric field is nullable, so unknown values stay null. The L2
 * and L3 cache sizes are counted in the read-only unit "KB", so a value of 8192 means 8192 KB.
 */
namespace TelbeTra.Entity.SysInfo {
	public sealed class ProcessorSpecs {
		public string Name { get; set; }
		public string Caption { get; set; }
		public string Description { get; set; }
		public string Manufacturer { get; set; }
		public string ProcessorId { get; set; }
		public string Socket { get; set; }
		public string CacheSizeUnit { get; } = "KB";
		public uint? Cores { get; set; }
		public uint? LogicalProcessors { get; set; }
		public uint? L2CacheSize { get; set; }
		public uint? L3CacheSize { get; set; }
		public bool? VirtualizationEnabled { get; set; }
		public uint? MaxClockSpeed { get; set; }
	}
}
