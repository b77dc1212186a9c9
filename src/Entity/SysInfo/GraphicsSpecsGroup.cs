/*
 * Pairs a list of graphics specs with a Count that is set separately from it.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.SysInfo {
	public sealed class GraphicsSpecsGroup {
		public int Count { get; set; }
		public List<GraphicsSpecs> Gpus { get; set; }
	}
}
