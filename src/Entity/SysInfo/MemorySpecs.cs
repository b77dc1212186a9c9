/*
 * Describes one memory module with descriptive strings and a nullable speed and capacity. Their
 * units are fixed, read-only strings: "MHz" for Speed and "B" for Capacity, so a 16 GiB module has
 * a Capacity of 17179869184.
 */
namespace TelbeTra.Entity.SysInfo {
	public sealed class MemorySpecs {
		public string Name { get; set; }
		public string BankLabel { get; set; }
		public string Caption { get; set; }
		public string Description { get; set; }
		public string Manufacturer { get; set; }
		public string Model { get; set; }
		public string PartNumber { get; set; }
		public string SerialNumber { get; set; }
		public string Type { get; set; }
		public string FormFactor { get; set; }
		public uint? Speed { get; set; }
		public string SpeedUnit { get; } = "MHz";
		public ulong? Capacity { get; set; }
		public string CapacityUnit { get; } = "B";
	}
}
