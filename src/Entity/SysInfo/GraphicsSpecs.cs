/*
 * Plain data record for one graphics adapter: descriptive strings plus nullable numeric display
 * settings, which stay null until assigned. RefreshRate is paired with the fixed, read-only unit
 * "Hz".
 */
namespace TelbeTra.Entity.SysInfo {
	public sealed class GraphicsSpecs {
		public string Name { get; set; }
		public string Caption { get; set; }
		public string Description { get; set; }
		public string Manufacturer { get; set; }
		public string RefreshRateUnit { get; } = "Hz";
		public string Driver { get; set; }
		public string VideoProcessor { get; set; }
		public string VideoModeDescription { get; set; }
		public uint? BitsPerPixel { get; set; }
		public uint? HorizontalResolution { get; set; }
		public uint? VerticalResolution { get; set; }
		public uint? RefreshRate { get; set; }
	}
}
