/*
 * Base for concrete sensors: it holds the shared reading properties and leaves the kind and unit
 * to subclasses. Equality and hashing both use the same eight properties, so sensors that compare
 * equal also hash alike.
 */
using System.Collections.Generic;

namespace TelbeTra.Entity.Sensors {
	public abstract class AbstractSensor : ISensor {
		public abstract SensorType SensorType { get; }
		public string Id { get; set; }
		public string Label { get; set; }
		public float? Value { get; set; }
		public float? Min { get; set; }
		public float? Max { get; set; }
		public float? Avg { get; set; }
		public abstract string Unit { get; set; }

		/// <summary>
		/// Lifted == on float? treats two nulls as equal and null against a number as unequal.
		/// String == is ordinal, so labels that differ only in case are different. Two different
		/// subclasses can still be equal only if their SensorType matches.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj is AbstractSensor s
			    && SensorType == s.SensorType
			    && Unit == s.Unit
			    && Id == s.Id
			    && Label == s.Label
			    && Value == s.Value
			    && Min == s.Min
			    && Max == s.Max
			    && Avg == s.Avg) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// unchecked lets the multiply-add wrap on overflow instead of throwing; null strings and
		/// empty nullables each contribute 0.
		/// </summary>
		public override int GetHashCode() {
			unchecked {
				var hashCode = -1671667700;
				hashCode = hashCode * -1521134295 + SensorType.GetHashCode();
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Unit);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Id);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Label);
				hashCode = hashCode * -1521134295 + Value.GetHashCode();
				hashCode = hashCode * -1521134295 + Min.GetHashCode();
				hashCode = hashCode * -1521134295 + Max.GetHashCode();
				hashCode = hashCode * -1521134295 + Avg.GetHashCode();
				return hashCode;
			}
		}
	}
}
