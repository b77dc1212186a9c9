/*
 * Memory modules with a settable Count and a TotalCapacity in bytes; neither value is computed
 * from Modules here.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.SysInfo {
	public sealed class MemorySpecsGroup {
		public int Count { get; set; }
		public ulong? TotalCapacity { get; set; }
		public string CapacityUnit { get; } = "B";
		public List<MemorySpecs> Modules { get; set; }
	}
}
