/*
 * List of processor specs with a Count that is set independently of Cpus.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.SysInfo {
	public sealed class ProcessorSpecsGroup {
		public int Count { get; set; }
		public List<ProcessorSpecs> Cpus { get; set; }
	}
}
