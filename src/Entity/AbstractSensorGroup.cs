/*
 * Base class for sensor groups that gives them value equality. Two groups are equal when their
 * hardware type, title, id and ordered sensor list all match. The hash is built from the same
 * fields, so equal groups hash alike.
 */
using System.Collections.Generic;
using System.Linq;
using TelbeTra.Entity.Comparer;

namespace TelbeTra.Entity
{
    public abstract class AbstractSensorGroup : ISensorGroup
    {
        /// <summary>
        /// Starts as an empty list, so a new group can take sensors without setup.
        /// </summary>
        public List<ISensor> Sensors { get; set; } = new List<ISensor>();
        public abstract Hardware.HardwareType HardwareType { get; }

        public string Title { get; set; }
        public string Id { get; set; }

        public override bool Equals(object obj)
        {
            var group = obj as AbstractSensorGroup;
            // A null argument, or one that is not an AbstractSensorGroup, fails the 'as' cast and
            // gives false. Sensors must match pairwise, in the same order and count.
            return group != null && HardwareType == group.HardwareType &&
                   Title == group.Title && Id == group.Id && Sensors.SequenceEqual(
                       group.Sensors,
                       new SensorEqualityComparer());
        }

        public override int GetHashCode()
        {
            // Folds each field into the running value with a fixed seed and multiplier. Overflow
            // wraps under default unchecked arithmetic, and a null Title or Id hashes to 0.
            var hashCode = -265897254;
            hashCode = hashCode * -1521134295 + HardwareType.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Title);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Id);
            // Hashes the sensors in order, as Equals compares them, so equal groups hash alike.
            foreach (var sensor in Sensors)
            {
                hashCode = hashCode * -1521134295 + sensor.GetHashCode();
            }
            return hashCode;
        }
    }
}
