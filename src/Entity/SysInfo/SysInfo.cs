/*
 * System summary record: OS name and version, uptime as a TimeSpan, user, host and culture.
 * Timestamp has no default, so it stays DateTime.MinValue until it is set.
 */
using System;
using System.Globalization;

namespace TelbeTra.Entity.SysInfo {
	public class SysInfo {
		public DateTime Timestamp { get; set; }
		public string OS { get; set; }
		public string OSVersion { get; set; }
		public TimeSpan Uptime { get; set; }
		public string UserName { get; set; }
		public CultureInfo Locale { get; set; }
		public string HostName { get; set; }
	}
}
