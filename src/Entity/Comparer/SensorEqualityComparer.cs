/*
 * Comparer that defers sensor equality and hashing to each sensor's own Equals and GetHashCode.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.Comparer
{
    public class SensorEqualityComparer : IEqualityComparer<ISensor>
    {
        public bool Equals(ISensor x, ISensor y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(ISensor obj)
        {
            return obj.GetHashCode();
        }
    }
}
