/*
 * Field attributes that carry layout metadata: a string length-prefix size, an array's
 * length-prefix size or fixed size, a variant tag marker, and a tag-to-type mapping for variant
 * records.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	[System.AttributeUsage(System.AttributeTargets.Field)]
	public class StringRepAttribute : System.Attribute
	{
		public StringRepAttribute() : base()
		{
			LengthSize = 4;
		}

		public int LengthSize { get; set; }
	}

	[System.AttributeUsage(System.AttributeTargets.Field)]
	public class ArrayRepAttribute : System.Attribute
	{
		private int _lengthSize;
		private int _fixedSize;

		public ArrayRepAttribute() : base()
		{
			_lengthSize = 4;
			_fixedSize = 0;
		}

		/// <summary>
		/// Setting LengthSize clears FixedSize and vice versa, so only the last one set is nonzero;
		/// the defaults are LengthSize 4 and FixedSize 0.
		/// </summary>
		public int LengthSize
		{
			set 
			{
				_fixedSize = 0;
				_lengthSize = value;
			}

			get
			{
				return _lengthSize;
			}

		}

		public int FixedSize
		{
			set
			{
				_lengthSize = 0;
				_fixedSize = value;
			}

			get
			{
				return _fixedSize;
			}
		}

	}

	[System.AttributeUsage(System.AttributeTargets.Field)]
	public class VariantTag : System.Attribute
	{
		public VariantTag() : base()
		{
		}
	}

	[System.AttributeUsage(System.AttributeTargets.Field)]
	public class VariantRecord : System.Attribute
	{
		/// <summary>
		/// Reads the first public field of the given type as a static value and casts it to the
		/// tag-to-type dictionary; a type with no public fields, an instance field or a value of
		/// another type throws.
		/// </summary>
		public VariantRecord(System.Type type) : base()
		{
			object vm = type.GetFields()[0].GetValue(null);
			VariantMapping = (System.Collections.Generic.Dictionary<int, System.Type>) vm;
		}
		public System.Collections.Generic.Dictionary<int, System.Type> VariantMapping { get; set; }
	}
}
