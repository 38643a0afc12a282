/*
 * Interprets a subset of CIL instructions over an evaluation stack of typed Operand holders and a
 * fixed array of locals. Callers push CLR values, call Execute once per instruction, follow a
 * branch when it returns true, and read results with Pop. CreateOperand picks the holder for each
 * value's type. Two-operand instructions pop the right operand first, then the left.
 * CommonTypeCode and Compare choose the width at which two holders combine. The stack and the
 * locals are the only state, and all instructions share them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

public partial class StackMachine
{
	/// <summary>
	/// Holds Operand holders rather than raw values, so each entry keeps its own type code for the
	/// arithmetic and comparison helpers; Pop here throws InvalidOperationException when it is
	/// empty.
	/// </summary>
	private Stack<Operand> stack = new Stack<Operand>();
	/// <summary>
	/// Sized once by the constructor, one slot per local type and indexed by the operand of ldloc,
	/// stloc and ldloca; stloc of an address replaces a slot's holder.
	/// </summary>
	private Operand[] locals;

	/// <summary>
	/// One local of each given type, held in the holder for that type with the type's default
	/// value.
	/// </summary>
	public StackMachine(params Type[] localTypes)
	{
		this.locals = new Operand[localTypes.Length];
		for (int i = 0; i < localTypes.Length; i++)
		{
			object value = null;
			// Activator.CreateInstance gives the zeroed value of a value type; reference types
			// start as null, and an empty type list leaves no locals.
			if (localTypes[i].IsValueType)
			{
				value = Activator.CreateInstance(localTypes[i]);
			}
			this.locals[i] = StackMachine.CreateOperand(localTypes[i], value);
		}
	}

	/// <summary>
	/// Pushes the value in the holder for its type, widened to the stack's working width: a short
	/// comes on as an int32, as in CIL.
	/// </summary>
	public void Push(object value)
	{
		// A null value has no type, so CreateOperand is given null and wraps it in an
		// ExceptionValue.
		Type type = null;
		if (value != null)
		{
			type = value.GetType();
		}
		this.stack.Push(StackMachine.CreateOperand(type, value).AsUndefined());
	}

	/// <summary>
	/// Unwraps the top holder into a plain CLR object; it throws InvalidOperationException on an
	/// empty stack.
	/// </summary>
	public object Pop()
	{
		return this.stack.Pop().ToObject();
	}

	/// <summary>
	/// The operand is null here, and Convert.ToInt32 turns null into 0, so ldloc, stloc or ldloca
	/// through this overload use local 0.
	/// </summary>
	public bool Execute(OpCode opCode)
	{
		return this.Execute(opCode, null);
	}

	/// <summary>
	/// Runs one instruction on the stack. The operand is a local's index for ldloc, stloc and
	/// ldloca, and a FieldInfo for ldflda and ldsflda. Returns true only for a branch whose
	/// condition holds; an opcode that the stack does not run throws InvalidOperationException.
	/// </summary>
	public bool Execute(OpCode opCode, object operand)
	{
		// The right operand is on top, so it is popped first; swapping the two pops would reverse
		// shl, shr and the comparisons.
		Operand right;
		switch (opCode.Name)
		{
			case "and":
				right = this.stack.Pop();
				this.stack.Push(this.And(this.stack.Pop(), right));
				return false;
			case "or":
				right = this.stack.Pop();
				this.stack.Push(this.Or(this.stack.Pop(), right));
				return false;
			case "xor":
				right = this.stack.Pop();
				this.stack.Push(this.Xor(this.stack.Pop(), right));
				return false;
			case "not":
				this.stack.Push(this.Not(this.stack.Pop()));
				return false;
			case "neg":
				this.stack.Push(this.Negate(this.stack.Pop()));
				return false;
			case "shl":
				right = this.stack.Pop();
				this.stack.Push(this.ShiftLeft(this.stack.Pop(), right));
				return false;
			case "shr":
			case "shr.un":
				right = this.stack.Pop();
				// One helper serves both shifts; only the name decides whether the shift is
				// logical or arithmetic.
				this.stack.Push(this.ShiftRight(this.stack.Pop(), right, opCode.Name == "shr.un"));
				return false;
			// The unordered value makes the .un forms true and the others false, as CIL has it for
			// unordered operands.
			case "ceq":
				// Compare's result starts as the unordered value and is kept only when two
				// distinct non-null objects meet, or when neither type code is in its chain. For
				// two distinct non-null objects, ceq passes 0 against expected 0, which is
				// unequal, so it pushes 0; cgt.un passes 1 against expected 1 and pushes 1.
				return this.PushComparison(0, false, 1);
			case "cgt":
				return this.PushComparison(1, false, 0);
			case "cgt.un":
				return this.PushComparison(1, true, 1);
			case "clt":
				return this.PushComparison(-1, false, 0);
			case "clt.un":
				return this.PushComparison(-1, true, -1);
			case "conv.i1":
				// Each conversion goes back through Push, so the CLR result is rewrapped by
				// CreateOperand; conv.i2 yields a short, which lands in an Int16Value.
				this.Push(this.stack.Pop().ToSByte());
				return false;
			case "conv.i2":
				this.Push(this.stack.Pop().ToInt16());
				return false;
			case "conv.i4":
				this.Push(this.stack.Pop().ToInt322());
				return false;
			case "conv.i8":
				this.Push(this.stack.Pop().ToInt642());
				return false;
			case "conv.u1":
				this.Push(this.stack.Pop().ToByte());
				return false;
			case "conv.u2":
				this.Push(this.stack.Pop().ToUInt16());
				return false;
			case "conv.u4":
				this.Push(this.stack.Pop().ToUInt32());
				return false;
			case "conv.u8":
				this.Push(this.stack.Pop().ToUInt64());
				return false;
			case "conv.r4":
				this.Push(this.stack.Pop().ToSingle());
				return false;
			case "conv.r8":
				this.Push(this.stack.Pop().ToDouble());
				return false;
			case "conv.i":
				this.Push(this.stack.Pop().ToIntPtr());
				return false;
			case "conv.u":
				this.Push(this.stack.Pop().ToUIntPtr());
				return false;
			case "conv.ovf.i1":
			case "conv.ovf.i1.un":
				// Each signed or unsigned pair shares one target type; PushConverted reads the .un
				// suffix from the opcode name.
				return this.PushConverted(typeof(sbyte), opCode);
			case "conv.ovf.i2":
			case "conv.ovf.i2.un":
				return this.PushConverted(typeof(short), opCode);
			case "conv.ovf.i4":
			case "conv.ovf.i4.un":
				return this.PushConverted(typeof(int), opCode);
			case "conv.ovf.i8":
			case "conv.ovf.i8.un":
				return this.PushConverted(typeof(long), opCode);
			case "conv.ovf.u1":
			case "conv.ovf.u1.un":
				return this.PushConverted(typeof(byte), opCode);
			case "conv.ovf.u2":
			case "conv.ovf.u2.un":
				return this.PushConverted(typeof(ushort), opCode);
			case "conv.ovf.u4":
			case "conv.ovf.u4.un":
				return this.PushConverted(typeof(uint), opCode);
			case "conv.ovf.u8":
			case "conv.ovf.u8.un":
				return this.PushConverted(typeof(ulong), opCode);
			case "conv.ovf.i":
			case "conv.ovf.i.un":
				return this.PushConverted(typeof(IntPtr), opCode);
			case "conv.ovf.u":
			case "conv.ovf.u.un":
				return this.PushConverted(typeof(UIntPtr), opCode);
			case "dup":
				// Peek leaves the original in place, and a clone goes on top, so two entries end
				// up on the stack.
				this.stack.Push(this.stack.Peek().Clone());
				return false;
			case "brtrue":
				// Branches pop their condition and return it; every non-branch instruction returns
				// false, so the caller moves on to the next instruction.
				return this.stack.Pop().ToBoolean();
			case "brfalse":
				return !this.stack.Pop().ToBoolean();
			case "ldloc":
				// Only these exact names match; short forms such as ldloc.s carry other names and
				// reach the throw at the end. An index outside the locals array throws
				// IndexOutOfRangeException.
				this.stack.Push(this.locals[Convert.ToInt32(operand)].Clone().AsUndefined());
				return false;
			case "stloc":
			{
				Operand value = this.stack.Pop();
				// An address becomes the local itself; a value is written with the local's own
				// conversion rules.
				if (value.IsReference())
				{
					this.locals[Convert.ToInt32(operand)] = value;
				}
				else
				{
					this.locals[Convert.ToInt32(operand)].SetValue(value.ToObject());
				}
				return false;
			}
			case "ldloca":
				// The local's own holder is wrapped rather than cloned, so the pushed address
				// refers to that slot.
				this.stack.Push(new ConverterWrapper(this.locals[Convert.ToInt32(operand)]));
				return false;
			case "ldflda":
				// Pops the instance whose field is addressed; the static form uses a null instance
				// and pops nothing.
				this.stack.Push(new FieldConverter((FieldInfo)operand, this.stack.Pop().ToObject()));
				return false;
			case "ldsflda":
				this.stack.Push(new FieldConverter((FieldInfo)operand, null));
				return false;
		}
		// Every ldind form is handled alike: the suffix is not read, and the loaded holder's type
		// comes from the address's CLR type.
		if (opCode.Name.StartsWith("ldind."))
		{
			Operand address = this.stack.Pop();
			this.stack.Push(StackMachine.CreateOperand(address.GetClrType(), address.ToObject()).AsUndefined());
			return false;
		}
		if (opCode.Name.StartsWith("stind."))
		{
			// The value is on top and the address under it, so the value is popped first; the
			// address operand's SetValue does the store.
			Operand value = this.stack.Pop();
			this.stack.Pop().SetValue(value.ToObject());
			return false;
		}
		// Reached by any name not matched above, whether the stack has the operands or not.
		throw new InvalidOperationException();
	}

	/// <summary>
	/// Pops two operands and pushes int32 1 when Compare gives the expected result, else 0.
	/// </summary>
	private bool PushComparison(int expected, bool isUnsigned, int unordered)
	{
		// Pops in the same order as Execute's binary cases, so left is the deeper entry.
		Operand right = this.stack.Pop();
		Operand left = this.stack.Pop();
		int result = 0;
		if (this.Compare(left, right, isUnsigned, unordered) == expected)
		{
			result = 1;
		}
		this.stack.Push(new IntValue(result));
		return false;
	}

	/// <summary>
	/// The checked conversion of conv.ovf; its .un forms read the value as unsigned.
	/// </summary>
	private bool PushConverted(Type targetType, OpCode opCode)
	{
		// For example, conv.ovf.u1.un ends with .un and passes true, while conv.ovf.u1 passes
		// false.
		this.Push(this.stack.Pop().ConvertTo(targetType, opCode.Name.EndsWith(".un")));
		return false;
	}

	/// <summary>
	/// The holder for a type, with the value set by the holder's own SetValue. A null type, that
	/// of a null value, and any reference type without a holder of its own give an ExceptionValue,
	/// the holder of a plain object reference.
	/// </summary>
	private static Operand CreateOperand(Type type, object value)
	{
		Operand operand;
		// The type of a null value, passed by Push.
		if (type == null)
		{
			operand = new ExceptionValue(null);
		}
		else if (type.IsPointer)
		{
			// Returns before the shared SetValue at the end; the value goes to the constructor
			// instead.
			return new PointerValue(value, type);
		}
		else if (type.IsArray)
		{
			operand = new ArrayValue(null);
		}
		else
		{
			// Type.GetTypeCode reports an enum by its underlying type, so an enum over int gets an
			// IntValue.
			switch (Type.GetTypeCode(type))
			{
				case System.TypeCode.Boolean:
					operand = new BoolValue(false);
					break;
				case System.TypeCode.Char:
					operand = new CharValue('\0');
					break;
				case System.TypeCode.SByte:
					operand = new SByteValue(0);
					break;
				case System.TypeCode.Byte:
					operand = new ByteValue(0);
					break;
				case System.TypeCode.Int16:
					operand = new Int16Value(0);
					break;
				case System.TypeCode.UInt16:
					operand = new UInt16Value(0);
					break;
				case System.TypeCode.Int32:
					operand = new IntValue(0);
					break;
				case System.TypeCode.UInt32:
					operand = new UInt32Value(0);
					break;
				case System.TypeCode.Int64:
					operand = new Int64Value(0);
					break;
				case System.TypeCode.UInt64:
					operand = new UInt64Value(0);
					break;
				case System.TypeCode.Single:
					operand = new FloatValue(0f);
					break;
				case System.TypeCode.Double:
					operand = new DoubleValue(0.0);
					break;
				case System.TypeCode.String:
					operand = new StringConstant(null);
					break;
				// Decimal, DateTime, Nullable and other structs fall here as value types and get a
				// HandleValue; DBNull and other classes get an ExceptionValue.
				default:
					if (type.IsValueType)
					{
						operand = new HandleValue(null);
					}
					else
					{
						operand = new ExceptionValue(null);
					}
					break;
			}
		}
		// Each holder starts at zero or null, and SetValue then applies the holder's own
		// conversion of the given value.
		operand.SetValue(value);
		return operand;
	}

	private Operand Xor(Operand left, Operand right)
	{
		// The wider side decides: an Int32 with an Int64 selects Int64, and both are read with
		// ToInt642. Object or Empty matches no case and throws.
		switch (CommonTypeCode(left, right))
		{
			case System.TypeCode.Int32:
			{
				int leftValue = left.ToInt322();
				int rightValue = right.ToInt322();
				return new IntValue(leftValue ^ rightValue);
			}
			case System.TypeCode.Int64:
			{
				long leftValue = left.ToInt642();
				long rightValue = right.ToInt642();
				return new Int64Value(leftValue ^ rightValue);
			}
			case System.TypeCode.Single:
				if (System.IntPtr.Size == 4)
				{
					return new FloatValue(float.NaN);
				}
				return new FloatValue(0f);
			case System.TypeCode.Double:
				if (System.IntPtr.Size == 4)
				{
					return new DoubleValue(double.NaN);
				}
				return new DoubleValue(0.0);
		}
		throw new System.InvalidOperationException();
	}

	private Operand Or(Operand left, Operand right)
	{
		// Same dispatch as Xor: the chosen TypeCode sets the width, and Object or Empty throws.
		switch (CommonTypeCode(left, right))
		{
			case System.TypeCode.Int32:
			{
				int leftValue = left.ToInt322();
				int rightValue = right.ToInt322();
				return new IntValue(leftValue | rightValue);
			}
			case System.TypeCode.Int64:
			{
				long leftValue = left.ToInt642();
				long rightValue = right.ToInt642();
				return new Int64Value(leftValue | rightValue);
			}
			case System.TypeCode.Single:
				if (System.IntPtr.Size == 4)
				{
					return new FloatValue(float.NaN);
				}
				return new FloatValue(0f);
			case System.TypeCode.Double:
				if (System.IntPtr.Size == 4)
				{
					return new DoubleValue(double.NaN);
				}
				return new DoubleValue(0.0);
		}
		throw new System.InvalidOperationException();
	}

	private Operand And(Operand left, Operand right)
	{
		// Same dispatch as Xor and Or, with the bits combined by AND.
		switch (CommonTypeCode(left, right))
		{
			case System.TypeCode.Int32:
			{
				int leftValue = left.ToInt322();
				int rightValue = right.ToInt322();
				return new IntValue(leftValue & rightValue);
			}
			case System.TypeCode.Int64:
			{
				long leftValue = left.ToInt642();
				long rightValue = right.ToInt642();
				return new Int64Value(leftValue & rightValue);
			}
			case System.TypeCode.Single:
				if (System.IntPtr.Size == 4)
				{
					return new FloatValue(float.NaN);
				}
				return new FloatValue(0f);
			case System.TypeCode.Double:
				if (System.IntPtr.Size == 4)
				{
					return new DoubleValue(double.NaN);
				}
				return new DoubleValue(0.0);
		}
		throw new System.InvalidOperationException();
	}

	/// <summary>
	/// The TypeCode in which the two operands combine, in the order of Compare's chain: Object, then
	/// Double, Single, Int64 and Int32. Empty when neither operand has one of these.
	/// </summary>
	private System.TypeCode CommonTypeCode(Operand left, Operand right)
	{
		System.TypeCode leftType = left.GetTypeCode();
		System.TypeCode rightType = right.GetTypeCode();
		// The first code either side has wins; Single with Int32 gives Single, and Object wins
		// over everything.
		System.TypeCode[] order =
		{
			System.TypeCode.Object, System.TypeCode.Double, System.TypeCode.Single, System.TypeCode.Int64,
			System.TypeCode.Int32
		};
		foreach (System.TypeCode typeCode in order)
		{
			if (leftType == typeCode || rightType == typeCode)
			{
				return typeCode;
			}
		}
		// Returned for pairs such as Boolean with Char; the bitwise helpers then throw.
		return System.TypeCode.Empty;
	}

	private int Compare(Operand left, Operand right, bool isUnsigned, int unordered)
	{
		// The unordered value survives only if no branch below assigns result.
		int result = unordered;
		System.TypeCode leftType = left.GetTypeCode();
		System.TypeCode rightType = right.GetTypeCode();
		if (leftType == System.TypeCode.Object || rightType == System.TypeCode.Object)
		{
			object leftObject = left.ToObject();
			object rightObject = right.ToObject();
			// Object equality here is by reference, so two equal but distinct boxes do not return
			// 0.
			if (leftObject == rightObject)
			{
				return 0;
			}
			if (rightObject == null)
			{
				return 1;
			}
			if (leftObject == null)
			{
				return -1;
			}
		}
		else if (leftType == System.TypeCode.Double || rightType == System.TypeCode.Double)
		{
			double leftValue = left.ToDouble();
			double rightValue = right.ToDouble();
			// CompareTo may return any signed number; the sign is folded into -1, 0 or 1 at the
			// end.
			result = leftValue.CompareTo(rightValue);
		}
		else if (leftType == System.TypeCode.Single || rightType == System.TypeCode.Single)
		{
			float leftValue = left.ToSingle();
			float rightValue = right.ToSingle();
			result = leftValue.CompareTo(rightValue);
		}
		else if (leftType == System.TypeCode.Int64 || rightType == System.TypeCode.Int64)
		{
			// The .un comparisons reinterpret the bits: -1 read as ulong is its maximum value, so
			// clt.un of -1 against 1 is false while clt is true.
			if (!isUnsigned)
			{
				long leftValue = left.ToInt642();
				long rightValue = right.ToInt642();
				result = leftValue.CompareTo(rightValue);
			}
			else
			{
				ulong leftValue = left.ToUInt64();
				ulong rightValue = right.ToUInt64();
				result = leftValue.CompareTo(rightValue);
			}
		}
		else if (leftType == System.TypeCode.Int32 || rightType == System.TypeCode.Int32)
		{
			if (!isUnsigned)
			{
				int leftValue = left.ToInt322();
				int rightValue = right.ToInt322();
				result = leftValue.CompareTo(rightValue);
			}
			else
			{
				uint leftValue = left.ToUInt32();
				uint rightValue = right.ToUInt32();
				result = leftValue.CompareTo(rightValue);
			}
		}
		// Folds any magnitude into -1, 0 or 1, so PushComparison can test it with equality.
		if (result < 0)
		{
			return -1;
		}
		if (result > 0)
		{
			return 1;
		}
		return result;
	}

	private Operand Not(Operand value)
	{
		// Only integer widths have a bitwise complement here; any other type code throws.
		switch (value.GetTypeCode())
		{
			case System.TypeCode.Int32:
			{
				int intValue = value.ToInt322();
				return new IntValue(~intValue);
			}
			case System.TypeCode.Int64:
			{
				long longValue = value.ToInt642();
				return new Int64Value(~longValue);
			}
		}
		throw new System.InvalidOperationException();
	}

	private Operand Negate(Operand value)
	{
		// Negation keeps the operand's width, so a Single stays a FloatValue.
		switch (value.GetTypeCode())
		{
			case System.TypeCode.Int32:
			{
				int intValue = value.ToInt322();
				return new IntValue(-intValue);
			}
			case System.TypeCode.Int64:
			{
				long longValue = value.ToInt642();
				return new Int64Value(-longValue);
			}
			case System.TypeCode.Single:
			{
				float floatValue = value.ToSingle();
				return new FloatValue(-floatValue);
			}
			case System.TypeCode.Double:
			{
				double doubleValue = value.ToDouble();
				return new DoubleValue(-doubleValue);
			}
		}
		throw new System.InvalidOperationException();
	}

	private Operand ShiftRight(Operand value, Operand shift, bool isUnsigned)
	{
		// The value's type code alone picks the width; the shift count is read as Int32 whatever
		// its holder. For example, -8 shr 1 gives -4, while shr.un shifts 0xFFFFFFF8 to
		// 0x7FFFFFFC, which is 2147483644.
		switch (value.GetTypeCode())
		{
			case System.TypeCode.Int32:
				if (isUnsigned)
				{
					uint unsignedValue = value.ToUInt32();
					int count = shift.ToInt322();
					// C# masks the count to its low five bits for 32-bit values and to its low six
					// for 64-bit ones, so a count of 33 on an int shifts by 1.
					uint shifted = unsignedValue >> count;
					return new IntValue((int)shifted);
				}
				else
				{
					int signedValue = value.ToInt322();
					int count = shift.ToInt322();
					int shifted = signedValue >> count;
					return new IntValue(shifted);
				}
			case System.TypeCode.Int64:
				if (isUnsigned)
				{
					ulong unsignedValue = value.ToUInt64();
					int count = shift.ToInt322();
					ulong shifted = unsignedValue >> count;
					return new Int64Value((long)shifted);
				}
				else
				{
					long signedValue = value.ToInt642();
					int count = shift.ToInt322();
					long shifted = signedValue >> count;
					return new Int64Value(shifted);
				}
		}
		throw new System.InvalidOperationException();
	}

	private Operand ShiftLeft(Operand value, Operand shift)
	{
		// Widths as in ShiftRight, with the same masking of the count: 1 shl 33 on an Int32 gives
		// 2.
		switch (value.GetTypeCode())
		{
			case System.TypeCode.Int32:
			{
				int intValue = value.ToInt322();
				int count = shift.ToInt322();
				int shifted = intValue << count;
				return new IntValue(shifted);
			}
			case System.TypeCode.Int64:
			{
				long longValue = value.ToInt642();
				int count = shift.ToInt322();
				long shifted = longValue << count;
				return new Int64Value(shifted);
			}
		}
		throw new System.InvalidOperationException();
	}
}
