/*
 * Sensor categories in their own enum, separate from SensorType; SensorTypeNone is value 0 and
 * therefore the default.
 */
using TelbeTra.Entity;

namespace TelbeTra.Monitor.Hwinfo {
	public enum HwinfoSensorType {
		SensorTypeNone,
		SensorTypeTemp,
		SensorTypeVolt,
		SensorTypeFan,
		SensorTypeCurrent,
		SensorTypePower,
		SensorTypeClock,
		SensorTypeUsage,
		SensorTypeOther,
	}
}
