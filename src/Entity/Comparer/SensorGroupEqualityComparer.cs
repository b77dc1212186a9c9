/*
 * Comparer that defers group equality and hashing to each group's own Equals and GetHashCode, as
 * HwinfoMonitor uses when comparing snapshots.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.Comparer
{
    public class SensorGroupEqualityComparer : IEqualityComparer<ISensorGroup>
    {
        public bool Equals(ISensorGroup x, ISensorGroup y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(ISensorGroup obj)
        {
            return obj.GetHashCode();
        }
    }
}
