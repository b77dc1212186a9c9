/*
 * Bundles processor, graphics and memory spec groups with a timestamp that the constructor sets to
 * the current UTC time; the three groups start as null.
 */
using System;

namespace TelbeTra.Entity.SysInfo {
	public sealed class HardwareSpecs {

		public DateTime Timestamp { get; set; }
		public ProcessorSpecsGroup Processor { get; set; }
		public GraphicsSpecsGroup Graphics { get; set; }
		public MemorySpecsGroup Memory { get; set; }

		public HardwareSpecs() {
			Timestamp = DateTime.UtcNow;
		}
	}
}
