/*
 * Sequence number for OTA messages: a wrapping uint plus a flag telling whether it was ever set.
 * Ordering uses serial-number arithmetic, so a is greater than b when a - b, wrapped to 32 bits,
 * lies strictly between 0 and UInt32.MaxValue / 2; this keeps order across the wrap from
 * UInt32.MaxValue to 0, e.g. Sn(1) > Sn(UInt32.MaxValue). Equality needs both sides initiated, so
 * default(Sn) equals nothing, not even itself.
 */
using System;


namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	public struct Sn 
	{
		uint _value;
		bool _initated;

		public Sn(uint value)
		{
			this._value = value;
			this._initated = true;
		}

		public Sn(Sn value)
		{
			this._value = value.Value;
			this._initated = true;
		}

		public bool Initated => _initated;

		public uint Value
		{
			set
			{
				this._initated = true;
				this._value = value;
			}
			get
			{
				return this._value;
			}
		}

		public static Sn MaxValue
		{
			get
			{
				return new Sn(UInt32.MaxValue) { _value = UInt32.MaxValue};
			}
		}

		public static Sn operator +(Sn val1, Sn val2)
		{
			return new Sn(val1.Value + val2.Value);
		}

		/// <summary>
		/// Convert.ToUInt32 throws OverflowException for a negative int, so subtract with the minus
		/// operators instead.
		/// </summary>
		public static Sn operator +(Sn val1, int val2)
		{
			return new Sn(val1.Value + Convert.ToUInt32(val2));
		}

		/// <summary>
		/// Changes only the copy's value; the initiated flag stays as it was, so incrementing
		/// default(Sn) gives a value that still compares unequal.
		/// </summary>
		public static Sn operator ++(Sn val)
		{
			val._value++;

			return val;
		}	

		public static Sn operator -(Sn val1, Sn val2)
		{
			return new Sn(val1.Value - val2.Value);
		}

		public static Sn operator -(uint val1, Sn val2)
		{
			return new Sn(val1 - val2.Value);
		}

		public static Sn operator -(Sn val1, uint val2)
		{
			return new Sn(val1.Value - val2);
		}

		public static Sn operator --(Sn val)
		{
			val._value--;

			return val;
		}

		/// <summary>
		/// Absolute distance in wraparound order: Diff(Sn(1), Sn(UInt32.MaxValue)) is 2, because 1
		/// is greater and 1 - 4294967295 wraps to 2.
		/// </summary>
		public static uint Diff(Sn val1, Sn val2)
		{
			uint result;

			if (val1 > val2)
			{
				result = val1._value - val2._value;
			}
			else
			{
				result = val2._value - val1._value;
			}
			return result;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is Sn snValue)
			{
				return snValue == this;
			}
			else if (obj is uint val2Local)
			{
				return val2Local == this;
			}
			return base.Equals(obj);
		}

		public override string ToString()
		{
			return this._value.ToString();
		}

		public static bool operator ==(Sn val1, Sn val2)
		{
			return val1.Initated && val2.Initated && (val1._value == val2._value);
		}

		public static bool operator !=(Sn val1, Sn val2)
		{
			return !(val1 == val2);
		}

		public static bool operator ==(Sn val1, uint val2)
		{
			return val1.Initated && (val1._value == val2);
		}

		public static bool operator !=(Sn val1, uint val2)
		{
			return !(val1 == val2);
		}

		public static bool operator ==(uint val1, Sn val2)
		{
			return val2.Initated && (val1 == val2._value);
		}

		public static bool operator !=(uint val1, Sn val2)
		{
			return !(val1 == val2);
		}

		/// <summary>
		/// Numbers about 2^31 apart are neither less nor greater: with a - b equal to 2147483647,
		/// both this diff and the one in operator &gt; fall outside the open range.
		/// </summary>
		public static bool operator <(Sn val1, Sn val2)
		{
			uint diff = val2._value - val1._value;
			return (diff > 0) && (diff < UInt32.MaxValue / 2);
		}

		public static bool operator >(Sn val1, Sn val2)
		{
			uint diff = val1._value - val2._value;
			return (diff > 0) && (diff < (UInt32.MaxValue / 2));
		}

		public static bool operator >(Sn val1, uint val2)
		{
			uint diff = val1.Value - val2;
			return (diff > 0) && (diff < (UInt32.MaxValue / 2));
		}

		public static bool operator <(Sn val1, uint val2)
		{
			uint diff = val2 - val1.Value;
			return (diff > 0) && (diff < (UInt32.MaxValue / 2));
		}

		public static bool operator <(uint val1, Sn val2)
		{
			uint diff = val2._value - val1;
			return (diff > 0) && (diff < (UInt32.MaxValue / 2));
		}

		public static bool operator >(uint val1, Sn val2)
		{
			uint diff = val1 - val2._value;
			return (diff > 0) && (diff < (UInt32.MaxValue / 2));
		}

		/// <summary>
		/// The &lt;= and &gt;= forms skip the zero check, so equal values pass, and they ignore the
		/// initiated flag.
		/// </summary>
		public static bool operator <=(uint val1, Sn val2)
		{
			return (val2._value - val1) < (UInt32.MaxValue / 2);
		}

		public static bool operator <=(Sn val1, Sn val2)
		{
			return (val2._value - val1.Value) < (UInt32.MaxValue / 2);
		}

		public static bool operator >=(uint val1, Sn val2)
		{
			return (val1 - val2._value) < (UInt32.MaxValue / 2);
		}

		public static bool operator >=(Sn val1, uint val2)
		{
			return (val1.Value - val2) < (UInt32.MaxValue / 2);
		}

		public static bool operator <=(Sn val1, uint val2)
		{
			return (val2 - val1.Value) < (UInt32.MaxValue / 2);
		}

		public static bool operator >=(Sn val1, Sn val2)
		{
			return (val1.Value - val2._value) < (UInt32.MaxValue / 2);
		}
	}
}
