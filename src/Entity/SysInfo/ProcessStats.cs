/*
 * Snapshot of process totals and per-process details; unlike HardwareSpecs, Timestamp is not set
 * automatically.
 */
using System;

namespace TelbeTra.Entity.SysInfo {
	public sealed class ProcessStats {
		public DateTime Timestamp { get; set; }
		public long Processes { get; set; }
		public long Threads { get; set; }
		public long Handles { get; set; }
		public Process[] Details { get; set; }
	}
}
