/*
 * Contract for a titled, identified group of sensors whose hardware category is read-only and
 * whose sensor list can be replaced.
 */
using System.Collections.Generic;
using TelbeTra.Entity.Hardware;

namespace TelbeTra.Entity {

	public interface ISensorGroup {
		HardwareType HardwareType { get; }
		string Title { get; set; }
		string Id { get; set; }
		List<ISensor> Sensors { get; set; }
	}
}
