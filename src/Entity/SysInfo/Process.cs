/*
 * One process entry: id, name, title, memory as a float, and thread and handle counts.
 */
namespace TelbeTra.Entity.SysInfo {
	public sealed class Process {
		public int Id { get; set; }
		public string Name { get; set; }
		public string Title { get; set; }
		public float Memory { get; set; }
		public long Threads { get; set; }
		public long Handles { get; set; }
	}
}
