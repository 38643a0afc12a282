/*
 * Defines the value holders kept on the stack machine's stack and the conversions between them.
 * Each holder reports a CLR type and type code, boxes its content with ToObject, overwrites it
 * with SetValue and copies itself with Clone. The holders for short, ushort, bool, char, byte,
 * sbyte, uint and ulong answer only the conversions they define. Every other conversion goes to
 * the int or long holder returned by AsUndefined. Holders derived from ConverterBase are already
 * at working width, so any conversion they leave out throws InvalidOperationException. Holders
 * under ConverterBase2 report IsReference as true and read and write through a wrapped operand, a
 * pair of operands or a reflected field, holding no value of their own.
 */
using System;
using System.Reflection;

public partial class StackMachine
{
	/// <summary>
	/// The base of every holder. A conversion that a holder does not override comes from its
	/// widened holder, AsUndefined().
	/// </summary>
	private abstract class Operand
	{
		/// <summary>
		/// The CLR type of the held value, or for a reference holder the type of what it reaches;
		/// the default GetTypeCode is derived from it.
		/// </summary>
		public abstract Type GetClrType();

		/// <summary>
		/// StringConstant, ExceptionValue and PointerValue override this default and report a code
		/// other than the one derived from GetClrType.
		/// </summary>
		public virtual TypeCode GetTypeCode()
		{
			return Type.GetTypeCode(this.GetClrType());
		}

		/// <summary>
		/// Value holders copy their value into a new holder, but reference holders copy only their
		/// links, so a clone still reads and writes the same target as the original.
		/// </summary>
		public abstract Operand Clone();

		public abstract object ToObject();

		/// <summary>
		/// Value holders convert the argument to their own type, mostly through System.Convert, so
		/// an argument that cannot be converted or is out of range throws from there;
		/// ExceptionValue and the reference holders pass it on or store it as is.
		/// </summary>
		public abstract void SetValue(object value);

		/// <summary>
		/// Narrow holders return a new IntValue or Int64Value carrying their value, while holders
		/// already at working width return themselves.
		/// </summary>
		public abstract ConverterBase AsUndefined();

		/// <summary>
		/// Answers true only for ConverterBase2 and its subclasses.
		/// </summary>
		public virtual bool IsReference()
		{
			return false;
		}

		/// <summary>
		/// Every To* method below follows this route; for example ByteValue does not override
		/// ToInt642, so ByteValue(200).ToInt642() builds IntValue(200) and returns 200L.
		/// </summary>
		public virtual bool ToBoolean()
		{
			return this.AsUndefined().ToBoolean();
		}

		public virtual sbyte ToSByte()
		{
			return this.AsUndefined().ToSByte();
		}

		public virtual byte ToByte()
		{
			return this.AsUndefined().ToByte();
		}

		public virtual short ToInt16()
		{
			return this.AsUndefined().ToInt16();
		}

		public virtual ushort ToUInt16()
		{
			return this.AsUndefined().ToUInt16();
		}

		public virtual int ToInt322()
		{
			return this.AsUndefined().ToInt322();
		}

		public virtual uint ToUInt32()
		{
			return this.AsUndefined().ToUInt32();
		}

		public virtual long ToInt642()
		{
			return this.AsUndefined().ToInt642();
		}

		public virtual ulong ToUInt64()
		{
			return this.AsUndefined().ToUInt64();
		}

		public virtual float ToSingle()
		{
			return this.AsUndefined().ToSingle();
		}

		public virtual double ToDouble()
		{
			return this.AsUndefined().ToDouble();
		}

		public virtual IntPtr ToIntPtr()
		{
			return this.AsUndefined().ToIntPtr();
		}

		public virtual UIntPtr ToUIntPtr()
		{
			return this.AsUndefined().ToUIntPtr();
		}

		/// <summary>
		/// isUnsigned is handed unchanged to the widened holder, whose ConvertTo picks the checked
		/// cast.
		/// </summary>
		public virtual object ConvertTo(Type targetType, bool isUnsigned)
		{
			return this.AsUndefined().ConvertTo(targetType, isUnsigned);
		}
	}

	/// <summary>
	/// The base of the holders that already have the stack's working width: AsUndefined returns
	/// the holder itself, and a conversion that the holder does not offer throws.
	/// </summary>
	private abstract class ConverterBase : Operand
	{
		/// <summary>
		/// Because AsUndefined returns the holder itself, ConverterBase must override every
		/// conversion below; left to Operand's defaults, each call would ask the same object again
		/// and recurse until the call stack overflowed.
		/// </summary>
		public override ConverterBase AsUndefined()
		{
			return this;
		}

		/// <summary>
		/// Only a subclass that overrides a conversion can answer it; StringConstant, for example,
		/// does not override ToInt322, so asking it for an int ends here.
		/// </summary>
		public override bool ToBoolean()
		{
			throw new InvalidOperationException();
		}

		public override sbyte ToSByte()
		{
			throw new InvalidOperationException();
		}

		public override byte ToByte()
		{
			throw new InvalidOperationException();
		}

		public override short ToInt16()
		{
			throw new InvalidOperationException();
		}

		public override ushort ToUInt16()
		{
			throw new InvalidOperationException();
		}

		public override int ToInt322()
		{
			throw new InvalidOperationException();
		}

		public override uint ToUInt32()
		{
			throw new InvalidOperationException();
		}

		public override long ToInt642()
		{
			throw new InvalidOperationException();
		}

		public override ulong ToUInt64()
		{
			throw new InvalidOperationException();
		}

		public override float ToSingle()
		{
			throw new InvalidOperationException();
		}

		public override double ToDouble()
		{
			throw new InvalidOperationException();
		}

		public override IntPtr ToIntPtr()
		{
			throw new InvalidOperationException();
		}

		public override UIntPtr ToUIntPtr()
		{
			throw new InvalidOperationException();
		}

		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// Holds an int32, the working width that bool, char, byte, sbyte, short, ushort and uint all
	/// widen into.
	/// </summary>
	private sealed class IntValue : ConverterBase
	{
		private int intValue;
		public IntValue(int value)
		{
			this.intValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(int);
		}

		public override Operand Clone()
		{
			return new IntValue(this.intValue);
		}

		public override object ToObject()
		{
			return this.intValue;
		}

		public override void SetValue(object value)
		{
			this.intValue = Convert.ToInt32(value);
		}

		public override bool ToBoolean()
		{
			return this.intValue != 0;
		}

		/// <summary>
		/// These narrowing casts run unchecked and keep the low bits: 200 gives -56 as an sbyte,
		/// and 300 gives 44 as a byte.
		/// </summary>
		public override sbyte ToSByte()
		{
			return (sbyte)this.intValue;
		}

		public override byte ToByte()
		{
			return (byte)this.intValue;
		}

		public override short ToInt16()
		{
			return (short)this.intValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.intValue;
		}

		public override int ToInt322()
		{
			return this.intValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.intValue;
		}

		public override long ToInt642()
		{
			return this.intValue;
		}

		/// <summary>
		/// A negative value is sign-extended first, so -1 gives 18446744073709551615.
		/// </summary>
		public override ulong ToUInt64()
		{
			return (ulong)this.intValue;
		}

		public override float ToSingle()
		{
			return this.intValue;
		}

		public override double ToDouble()
		{
			return this.intValue;
		}

		public override IntPtr ToIntPtr()
		{
			return this.intValue;
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)this.intValue;
		}

		/// <summary>
		/// An int32 converts exactly to an int64, so Int64Value's checked casts give the same
		/// results.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			// For example, IntValue(-1).ConvertTo(typeof(uint), false) becomes Int64Value(-1),
			// whose checked uint cast throws OverflowException.
			return new Int64Value(this.intValue).ConvertTo(targetType, isUnsigned);
		}
	}

	/// <summary>
	/// Holds an int64, the working width for 64-bit integers; UInt64Value widens into it, and so do
	/// pointer values in a 64-bit process.
	/// </summary>
	private sealed class Int64Value : ConverterBase
	{
		private long int64Value;
		public Int64Value(long value)
		{
			this.int64Value = value;
		}

		public override Type GetClrType()
		{
			return typeof(long);
		}

		public override Operand Clone()
		{
			return new Int64Value(this.int64Value);
		}

		public override object ToObject()
		{
			return this.int64Value;
		}

		public override void SetValue(object value)
		{
			this.int64Value = Convert.ToInt64(value);
		}

		public override bool ToBoolean()
		{
			return this.int64Value != 0;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.int64Value;
		}

		public override byte ToByte()
		{
			return (byte)this.int64Value;
		}

		public override short ToInt16()
		{
			return (short)this.int64Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.int64Value;
		}

		/// <summary>
		/// The cast runs unchecked and keeps the low 32 bits, so 4294967297 gives 1.
		/// </summary>
		public override int ToInt322()
		{
			return (int)this.int64Value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.int64Value;
		}

		public override long ToInt642()
		{
			return this.int64Value;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.int64Value;
		}

		public override float ToSingle()
		{
			return this.int64Value;
		}

		public override double ToDouble()
		{
			return this.int64Value;
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr)this.int64Value;
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)this.int64Value;
		}

		/// <summary>
		/// The checked casts throw OverflowException when the value is outside the target range,
		/// as in DoubleValue.ConvertTo; with isUnsigned set, a negative value throws on its way to
		/// sbyte or short.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			// IntPtr and UIntPtr have TypeCode.Object, so they must be tested before the switch or
			// they would fall to the default branch; on a 32-bit process the IntPtr constructor
			// throws OverflowException for a value that does not fit.
			if (targetType == typeof(IntPtr))
			{
				return new IntPtr(this.int64Value);
			}
			if (targetType == typeof(UIntPtr))
			{
				// A negative value throws here, so -1 never turns into UIntPtr.MaxValue.
				ulong value = checked((ulong)this.int64Value);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
				case TypeCode.SByte:
					if (!isUnsigned)
					{
						return checked((sbyte)this.int64Value);
					}
					// For example, 200 with isUnsigned set passes the ulong cast, then exceeds
					// sbyte's range and throws on the checked sbyte cast.
					return checked((sbyte)(ulong)this.int64Value);
				case TypeCode.Byte:
					return checked((byte)this.int64Value);
				case TypeCode.Int16:
					if (!isUnsigned)
					{
						return checked((short)this.int64Value);
					}
					return checked((short)(ulong)this.int64Value);
				case TypeCode.UInt16:
					return checked((ushort)this.int64Value);
				case TypeCode.Int32:
					return checked((int)this.int64Value);
				case TypeCode.UInt32:
					return checked((uint)this.int64Value);
				case TypeCode.Int64:
					return this.int64Value;
				case TypeCode.UInt64:
					return checked((ulong)this.int64Value);
				// Single, Boolean, Char, Decimal and the other type codes reach the default branch
				// and throw ArgumentException.
				case TypeCode.Double:
					return (double)this.int64Value;
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed class FloatValue : ConverterBase
	{
		private float floatValue;
		public FloatValue(float value)
		{
			this.floatValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(float);
		}

		public override Operand Clone()
		{
			return new FloatValue(this.floatValue);
		}

		public override object ToObject()
		{
			return this.floatValue;
		}

		public override void SetValue(object value)
		{
			this.floatValue = Convert.ToSingle(value);
		}

		public override bool ToBoolean()
		{
			return this.floatValue != 0f;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.floatValue;
		}

		public override byte ToByte()
		{
			return (byte)this.floatValue;
		}

		public override short ToInt16()
		{
			return (short)this.floatValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.floatValue;
		}

		public override int ToInt322()
		{
			return (int)this.floatValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.floatValue;
		}

		public override long ToInt642()
		{
			return (long)this.floatValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.floatValue;
		}

		public override float ToSingle()
		{
			return this.floatValue;
		}

		/// <summary>
		/// The widening is exact but carries the float's binary rounding, so 0.1f reads back as
		/// about 0.10000000149.
		/// </summary>
		public override double ToDouble()
		{
			return this.floatValue;
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr)this.floatValue;
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)this.floatValue;
		}

		/// <summary>
		/// A float converts exactly to a double, so DoubleValue's checked casts give the same
		/// results.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			return new DoubleValue(this.floatValue).ConvertTo(targetType, isUnsigned);
		}
	}

	private sealed partial class DoubleValue : ConverterBase
	{
		/// <summary>
		/// Holds a double; FloatValue.ConvertTo also ends up in this holder's ConvertTo.
		/// </summary>
		private double doubleValue;
		public DoubleValue(double value)
		{
			this.doubleValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(double);
		}

		public override Operand Clone()
		{
			return new DoubleValue(this.doubleValue);
		}

		public override object ToObject()
		{
			return this.doubleValue;
		}

		public override void SetValue(object value)
		{
			this.doubleValue = Convert.ToDouble(value);
		}

		public override bool ToBoolean()
		{
			return this.doubleValue != 0.0;
		}

		/// <summary>
		/// These casts run unchecked, as on the other holders.
		/// </summary>
		public override sbyte ToSByte()
		{
			return (sbyte)this.doubleValue;
		}

		public override byte ToByte()
		{
			return (byte)this.doubleValue;
		}

		public override short ToInt16()
		{
			return (short)this.doubleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.doubleValue;
		}

		public override int ToInt322()
		{
			return (int)this.doubleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.doubleValue;
		}

		public override long ToInt642()
		{
			return (long)this.doubleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.doubleValue;
		}

		/// <summary>
		/// Rounds to the nearest float, and a magnitude beyond float's range becomes infinity.
		/// </summary>
		public override float ToSingle()
		{
			return (float)this.doubleValue;
		}

		public override double ToDouble()
		{
			return this.doubleValue;
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr)this.doubleValue;
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)this.doubleValue;
		}

		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			// Both pointer-sized targets go through a checked 64-bit cast first, so a fraction is
			// truncated and a value out of range, NaN or infinity throws OverflowException.
			if (targetType == typeof(IntPtr))
			{
				long value = checked((long)this.doubleValue);
				return new IntPtr(value);
			}
			if (targetType == typeof(UIntPtr))
			{
				ulong value = checked((ulong)this.doubleValue);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
				case TypeCode.SByte:
					if (!isUnsigned)
					{
						return checked((sbyte)this.doubleValue);
					}
					// With isUnsigned set, the value first goes through a checked uint cast, where
					// -1.0 throws; 200.0 passes that step and then throws on the sbyte cast.
					return checked((sbyte)(uint)this.doubleValue);
				case TypeCode.Byte:
					// Checked double-to-integer casts truncate toward zero and throw when the
					// truncated result is outside the target range: 3.9 gives 3, while 300.0
					// throws for byte.
					return checked((byte)this.doubleValue);
				case TypeCode.Int16:
					if (!isUnsigned)
					{
						return checked((short)this.doubleValue);
					}
					return checked((short)(uint)this.doubleValue);
				case TypeCode.UInt16:
					return checked((ushort)this.doubleValue);
				case TypeCode.Int32:
					return checked((int)this.doubleValue);
				case TypeCode.UInt32:
					return checked((uint)this.doubleValue);
				case TypeCode.Int64:
					return checked((long)this.doubleValue);
				case TypeCode.UInt64:
					return checked((ulong)this.doubleValue);
				case TypeCode.Double:
					return this.doubleValue;
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed partial class StringConstant : ConverterBase
	{
		/// <summary>
		/// Holds a string that may be null; the numeric conversions and ConvertTo are not
		/// overridden, so they throw InvalidOperationException.
		/// </summary>
		private string text;
		public StringConstant(string value)
		{
			this.text = value;
		}

		public override Type GetClrType()
		{
			return typeof(string);
		}

		/// <summary>
		/// Reports Object instead of the String code that the default would derive from
		/// typeof(string).
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override Operand Clone()
		{
			return new StringConstant(this.text);
		}

		public override object ToObject()
		{
			return this.text;
		}

		/// <summary>
		/// A null argument stays null, and any other value becomes the text Convert.ToString gives
		/// for it.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value == null)
			{
				this.text = null;
			}
			else
			{
				this.text = Convert.ToString(value);
			}
		}

		public override bool ToBoolean()
		{
			// Tests only for null, so any non-null string counts as true whatever its content.
			return this.text != null;
		}

		/// <summary>
		/// Returns the held text itself, which is null after SetValue(null).
		/// </summary>
		public override string ToString()
		{
			return this.text;
		}
	}

	private sealed partial class Int16Value : Operand
	{
		private short int16Value;
		public Int16Value(short value)
		{
			this.int16Value = value;
		}

		public override Type GetClrType()
		{
			return typeof(short);
		}

		public override Operand Clone()
		{
			return new Int16Value(this.int16Value);
		}

		public override object ToObject()
		{
			return this.int16Value;
		}

		public override void SetValue(object value)
		{
			this.int16Value = Convert.ToInt16(value);
		}

		/// <summary>
		/// Every widened call builds a new IntValue holding the sign-extended value, so -2 stays
		/// -2.
		/// </summary>
		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.int16Value;
		}

		public override byte ToByte()
		{
			return (byte)this.int16Value;
		}

		public override short ToInt16()
		{
			return this.int16Value;
		}

		/// <summary>
		/// The cast is unchecked, so -1 gives 65535.
		/// </summary>
		public override ushort ToUInt16()
		{
			return (ushort)this.int16Value;
		}

		public override int ToInt322()
		{
			return this.int16Value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.int16Value;
		}
	}

	private sealed partial class UInt16Value : Operand
	{
		/// <summary>
		/// Holds a ushort and, like Int16Value, overrides only the conversions up to 32 bits.
		/// </summary>
		private ushort uint16Value;
		public UInt16Value(ushort value)
		{
			this.uint16Value = value;
		}

		public override Type GetClrType()
		{
			return typeof(ushort);
		}

		public override Operand Clone()
		{
			return new UInt16Value(this.uint16Value);
		}

		public override object ToObject()
		{
			return this.uint16Value;
		}

		public override void SetValue(object value)
		{
			this.uint16Value = Convert.ToUInt16(value);
		}

		public override ConverterBase AsUndefined()
		{
			// The value is zero-extended, so 65535 becomes IntValue(65535) and widening never
			// yields a negative number.
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.uint16Value;
		}

		public override byte ToByte()
		{
			return (byte)this.uint16Value;
		}

		public override short ToInt16()
		{
			return (short)this.uint16Value;
		}

		public override ushort ToUInt16()
		{
			return this.uint16Value;
		}

		public override int ToInt322()
		{
			return this.uint16Value;
		}

		public override uint ToUInt32()
		{
			return this.uint16Value;
		}
	}

	private sealed partial class BoolValue : Operand
	{
		private bool boolValue;
		public BoolValue(bool value)
		{
			this.boolValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(bool);
		}

		public override Operand Clone()
		{
			return new BoolValue(this.boolValue);
		}

		public override object ToObject()
		{
			return this.boolValue;
		}

		public override void SetValue(object value)
		{
			this.boolValue = Convert.ToBoolean(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override int ToInt322()
		{
			if (!this.boolValue)
			{
				return 0;
			}
			return 1;
		}
	}

	private sealed partial class CharValue : Operand
	{
		/// <summary>
		/// Holds a char and converts it by its UTF-16 code unit.
		/// </summary>
		private char charValue;
		public CharValue(char value)
		{
			this.charValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(char);
		}

		public override Operand Clone()
		{
			return new CharValue(this.charValue);
		}

		public override object ToObject()
		{
			return this.charValue;
		}

		public override void SetValue(object value)
		{
			this.charValue = Convert.ToChar(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.charValue;
		}

		public override byte ToByte()
		{
			return (byte)this.charValue;
		}

		public override short ToInt16()
		{
			return (short)this.charValue;
		}

		public override ushort ToUInt16()
		{
			return this.charValue;
		}

		public override int ToInt322()
		{
			return this.charValue;
		}

		public override uint ToUInt32()
		{
			return this.charValue;
		}
	}

	private sealed partial class ByteValue : Operand
	{
		/// <summary>
		/// Holds a byte and zero-extends it: 200 stays 200 as an int, but ToSByte reinterprets it
		/// as -56.
		/// </summary>
		private byte byteValue;
		public ByteValue(byte value)
		{
			this.byteValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(byte);
		}

		public override Operand Clone()
		{
			return new ByteValue(this.byteValue);
		}

		public override object ToObject()
		{
			return this.byteValue;
		}

		public override void SetValue(object value)
		{
			this.byteValue = Convert.ToByte(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.byteValue;
		}

		public override byte ToByte()
		{
			return this.byteValue;
		}

		public override short ToInt16()
		{
			return this.byteValue;
		}

		public override ushort ToUInt16()
		{
			return this.byteValue;
		}

		public override int ToInt322()
		{
			return this.byteValue;
		}

		public override uint ToUInt32()
		{
			return this.byteValue;
		}
	}

	private sealed partial class SByteValue : Operand
	{
		/// <summary>
		/// Holds an sbyte and sign-extends it: -1 stays -1 as an int but gives 255 as a byte, 65535
		/// as a ushort and 4294967295 as a uint.
		/// </summary>
		private sbyte sbyteValue;
		public SByteValue(sbyte value)
		{
			this.sbyteValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(sbyte);
		}

		public override Operand Clone()
		{
			return new SByteValue(this.sbyteValue);
		}

		public override object ToObject()
		{
			return this.sbyteValue;
		}

		public override void SetValue(object value)
		{
			this.sbyteValue = Convert.ToSByte(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return this.sbyteValue;
		}

		public override byte ToByte()
		{
			return (byte)this.sbyteValue;
		}

		public override short ToInt16()
		{
			return this.sbyteValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.sbyteValue;
		}

		public override int ToInt322()
		{
			return this.sbyteValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.sbyteValue;
		}
	}

	private sealed partial class UInt32Value : Operand
	{
		/// <summary>
		/// Holds a uint; beyond its own overrides it widens into IntValue, not Int64Value.
		/// </summary>
		private uint uint32Value;
		public UInt32Value(uint value)
		{
			this.uint32Value = value;
		}

		public override Type GetClrType()
		{
			return typeof(uint);
		}

		public override Operand Clone()
		{
			return new UInt32Value(this.uint32Value);
		}

		public override object ToObject()
		{
			return this.uint32Value;
		}

		public override void SetValue(object value)
		{
			this.uint32Value = Convert.ToUInt32(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new IntValue(this.ToInt322());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.uint32Value;
		}

		public override byte ToByte()
		{
			return (byte)this.uint32Value;
		}

		public override short ToInt16()
		{
			return (short)this.uint32Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.uint32Value;
		}

		public override int ToInt322()
		{
			return (int)this.uint32Value;
		}

		public override uint ToUInt32()
		{
			return this.uint32Value;
		}
	}

	private sealed class UInt64Value : Operand
	{
		private ulong uint64Value;
		public UInt64Value(ulong value)
		{
			this.uint64Value = value;
		}

		public override Type GetClrType()
		{
			return typeof(ulong);
		}

		public override Operand Clone()
		{
			return new UInt64Value(this.uint64Value);
		}

		public override object ToObject()
		{
			return this.uint64Value;
		}

		public override void SetValue(object value)
		{
			this.uint64Value = Convert.ToUInt64(value);
		}

		public override ConverterBase AsUndefined()
		{
			return new Int64Value(this.ToInt642());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.uint64Value;
		}

		public override byte ToByte()
		{
			return (byte)this.uint64Value;
		}

		public override short ToInt16()
		{
			return (short)this.uint64Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.uint64Value;
		}

		public override int ToInt322()
		{
			return (int)this.uint64Value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.uint64Value;
		}

		public override long ToInt642()
		{
			return (long)this.uint64Value;
		}

		public override ulong ToUInt64()
		{
			return this.uint64Value;
		}
	}

	/// <summary>
	/// Holds any object reference as an opaque value; among the conversions it offers only
	/// ToBoolean, which tests for null.
	/// </summary>
	private sealed class ExceptionValue : ConverterBase
	{
		private object objectValue;
		public ExceptionValue(object value)
		{
			this.objectValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(object);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override Operand Clone()
		{
			return new ExceptionValue(this.objectValue);
		}

		public override object ToObject()
		{
			return this.objectValue;
		}

		public override void SetValue(object value)
		{
			this.objectValue = value;
		}

		public override bool ToBoolean()
		{
			return this.objectValue != null;
		}
	}

	private sealed partial class PointerValue : ConverterBase
	{
		/// <summary>
		/// The boxed pointer exactly as given, which ToObject returns and Clone passes on.
		/// </summary>
		private object wrappedValue;
		private Type targetType;
		/// <summary>
		/// An IntValue or Int64Value holding the address, rebuilt by each SetValue; all numeric
		/// conversions and ConvertTo delegate to it.
		/// </summary>
		private Operand innerConverter;
		public PointerValue(object value, Type targetType)
		{
			this.targetType = targetType;
			this.SetValue(value);
		}

		/// <summary>
		/// Reads the address out of the box with Pointer.Unbox, treating null as address zero, and
		/// stores it in the holder that matches the process's pointer size.
		/// </summary>
		private static unsafe Operand WrapPointer(object value)
		{
			IntPtr pointer;
			if (value != null)
			{
				// Pointer.Unbox expects a System.Reflection.Pointer box and throws for any other
				// object type.
				pointer = new IntPtr(Pointer.Unbox(value));
			}
			else
			{
				pointer = IntPtr.Zero;
			}
			if (IntPtr.Size == 4)
			{
				return new IntValue(pointer.ToInt32());
			}
			return new Int64Value(pointer.ToInt64());
		}

		public override Type GetClrType()
		{
			return typeof(object);
		}

		/// <summary>
		/// The pointed-to type given at construction; none of the conversions here reads it.
		/// </summary>
		public Type GetTargetType()
		{
			return this.targetType;
		}

		/// <summary>
		/// Reports an unsigned code of pointer size, while the inner holder stores the address as a
		/// signed number.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			if (IntPtr.Size != 4)
			{
				return TypeCode.UInt64;
			}
			return TypeCode.UInt32;
		}

		public override Operand Clone()
		{
			return new PointerValue(this.wrappedValue, this.targetType);
		}

		public override object ToObject()
		{
			return this.wrappedValue;
		}

		public override void SetValue(object value)
		{
			this.wrappedValue = value;
			this.innerConverter = PointerValue.WrapPointer(value);
		}

		/// <summary>
		/// Tests the box for null, not the address inside it.
		/// </summary>
		public override bool ToBoolean()
		{
			return this.wrappedValue != null;
		}

		public override sbyte ToSByte()
		{
			return this.innerConverter.ToSByte();
		}

		public override short ToInt16()
		{
			return this.innerConverter.ToInt16();
		}

		public override int ToInt322()
		{
			return this.innerConverter.ToInt322();
		}

		public override long ToInt642()
		{
			return this.innerConverter.ToInt642();
		}

		public override byte ToByte()
		{
			return this.innerConverter.ToByte();
		}

		public override ushort ToUInt16()
		{
			return this.innerConverter.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return this.innerConverter.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return this.innerConverter.ToUInt64();
		}

		public override float ToSingle()
		{
			return this.innerConverter.ToSingle();
		}

		public override double ToDouble()
		{
			return this.innerConverter.ToDouble();
		}

		public override IntPtr ToIntPtr()
		{
			return this.innerConverter.ToIntPtr();
		}

		public override UIntPtr ToUIntPtr()
		{
			return this.innerConverter.ToUIntPtr();
		}

		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			return this.innerConverter.ConvertTo(targetType, isUnsigned);
		}
	}

	private sealed partial class HandleValue : ConverterBase
	{
		/// <summary>
		/// Holds a boxed value type or null; it offers no conversions and keeps its type as
		/// ValueType.
		/// </summary>
		private object valueTypeValue;
		public HandleValue(object value)
		{
			this.valueTypeValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(ValueType);
		}

		public override Operand Clone()
		{
			return new HandleValue(this.valueTypeValue);
		}

		public override object ToObject()
		{
			return this.valueTypeValue;
		}

		/// <summary>
		/// Accepts null or any boxed value type and throws ArgumentException for anything else; the
		/// constructor stores its argument without this check.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value != null && !(value is ValueType))
			{
				throw new ArgumentException();
			}
			this.valueTypeValue = value;
		}
	}

	private sealed class ArrayValue : ConverterBase
	{
		private Array arrayValue;
		public ArrayValue(Array value)
		{
			this.arrayValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(Array);
		}

		public override Operand Clone()
		{
			return new ArrayValue(this.arrayValue);
		}

		public override object ToObject()
		{
			return this.arrayValue;
		}

		/// <summary>
		/// A non-array throws InvalidCastException from the cast, while null is accepted.
		/// </summary>
		public override void SetValue(object value)
		{
			this.arrayValue = (Array)value;
		}

		public override bool ToBoolean()
		{
			return this.arrayValue != null;
		}
	}

	/// <summary>
	/// The base of the holders that stand for a location and not a value; as with every
	/// ConverterBase, the conversions they do not override throw.
	/// </summary>
	private abstract class ConverterBase2 : ConverterBase
	{
		public override bool IsReference()
		{
			return true;
		}
	}

	private sealed class ConverterWrapper : ConverterBase2
	{
		/// <summary>
		/// The wrapped operand is shared, not copied, so SetValue writes into it and anyone else
		/// holding it sees the change.
		/// </summary>
		private Operand converter;
		public ConverterWrapper(Operand value)
		{
			this.converter = value;
		}

		public override Type GetClrType()
		{
			return this.converter.GetClrType();
		}

		public override Operand Clone()
		{
			return new ConverterWrapper(this.converter);
		}

		public override object ToObject()
		{
			return this.converter.ToObject();
		}

		public override void SetValue(object value)
		{
			this.converter.SetValue(value);
		}

		public override bool ToBoolean()
		{
			// True whenever an operand is wrapped, whatever value that operand holds.
			return this.converter != null;
		}
	}

	private sealed partial class OperandPair : ConverterBase2
	{
		private Operand first;
		private Operand second;
		public OperandPair(Operand first, Operand second)
		{
			this.first = first;
			this.second = second;
		}

		/// <summary>
		/// The type and the value come from the first operand alone.
		/// </summary>
		public override Type GetClrType()
		{
			return this.first.GetClrType();
		}

		public override Operand Clone()
		{
			return new OperandPair(this.first, this.second);
		}

		public override object ToObject()
		{
			return this.first.ToObject();
		}

		/// <summary>
		/// The second operand receives what the first one stored after its own conversion, so the
		/// two stay equal in the first one's type; with an Int16Value first, SetValue(5.7) stores 6
		/// through Convert.ToInt16 and then hands the boxed short 6 to the second.
		/// </summary>
		public override void SetValue(object value)
		{
			this.first.SetValue(value);
			this.second.SetValue(this.first.ToObject());
		}

		public override bool ToBoolean()
		{
			// True whenever a first operand is set, whatever it holds.
			return this.first != null;
		}
	}

	private sealed partial class FieldConverter : ConverterBase2
	{
		private FieldInfo field;
		private object fieldTarget;
		/// <summary>
		/// The target is the object that holds the field, or null for a static field.
		/// </summary>
		public FieldConverter(FieldInfo field, object target)
		{
			this.field = field;
			this.fieldTarget = target;
		}

		public override Type GetClrType()
		{
			return this.field.FieldType;
		}

		public override Operand Clone()
		{
			return new FieldConverter(this.field, this.fieldTarget);
		}

		/// <summary>
		/// Reads the field through reflection on each call, so the result follows writes made
		/// elsewhere after this holder was built.
		/// </summary>
		public override object ToObject()
		{
			return this.field.GetValue(this.fieldTarget);
		}

		public override void SetValue(object value)
		{
			// Writes straight into the field through reflection; unlike the value holders, this
			// holder does no conversion of its own.
			this.field.SetValue(this.fieldTarget, value);
		}
	}
}
