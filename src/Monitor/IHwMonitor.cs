/*
 * Contract for a monitor backend: availability and status checks, Init and Reset, and data fetched
 * either per hardware type or all together as one MonitoringData.
 */
using System.Collections.Generic;
using TelbeTra.Entity;
using TelbeTra.Entity.Hardware;

namespace TelbeTra.Monitor {
	public interface IHwMonitor {
		bool IsAvailable();
		bool HasData(HardwareType type);
		List<ISensorGroup> GetData(HardwareType type);
		MonitoringData GetData();
		MonitorStatus GetStatus();
		MonitorType GetMonitorType();
		void Init();
		void Reset();
	}
}
