using System;

public partial class StackMachine
{
	private Operand Xor(Operand left, Operand right)
	{
		System.TypeCode typeCode = CommonTypeCode(left, right);
		switch (typeCode)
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
				// Floating-point bitwise ops do not combine the operands: a 4-byte pointer size
				// yields NaN, otherwise zero, whatever the inputs.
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
		// Reached for any common type other than Int32, Int64, Single or Double, including object
		// references.
		throw new System.InvalidOperationException();
	}

	private Operand Or(Operand left, Operand right)
	{
		System.TypeCode typeCode = CommonTypeCode(left, right);
		switch (typeCode)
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
		System.TypeCode typeCode = CommonTypeCode(left, right);
		switch (typeCode)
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
		return System.TypeCode.Empty;
	}

	/// <summary>
	/// Returns -1, 0 or 1. The unordered value is returned unchanged when no branch matches, for
	/// example a Boolean or other type with no numeric or object case.
	/// </summary>
	private int Compare(Operand left, Operand right, bool isUnsigned, int unordered)
	{
		int result = unordered;
		System.TypeCode leftType = left.GetTypeCode();
		System.TypeCode rightType = right.GetTypeCode();
		// Object operands are compared only by reference and null; two distinct non-null
		// references fall through and return the unordered value.
		if (leftType == System.TypeCode.Object || rightType == System.TypeCode.Object)
		{
			object leftObject = left.ToObject();
			object rightObject = right.ToObject();
			if (leftObject == rightObject)
			{
				return 0;
			}
			// Null sorts below any non-null reference, so a non-null left against a null right
			// gives 1.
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
			// Double.CompareTo orders NaN below every number and equal to NaN, so NaN operands
			// never yield the unordered value here.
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
		// CompareTo may return any sign-bearing magnitude; clamping keeps results in the -1..1
		// range.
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

	/// <summary>
	/// Bitwise complement is defined only for Int32 and Int64; floating-point operands throw.
	/// </summary>
	private Operand Not(Operand value)
	{
		System.TypeCode typeCode = value.GetTypeCode();
		switch (typeCode)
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
		System.TypeCode typeCode = value.GetTypeCode();
		switch (typeCode)
		{
			case System.TypeCode.Int32:
			{
				int intValue = value.ToInt322();
				// Integer negation wraps in unchecked context: negating int.MinValue returns
				// int.MinValue.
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
		System.TypeCode typeCode = value.GetTypeCode();
		switch (typeCode)
		{
			case System.TypeCode.Int32:
				// Unsigned shift fills with zeros: 0x80000000 >> 4 gives 0x08000000, whereas the
				// signed path gives 0xF8000000.
				if (isUnsigned)
				{
					uint unsignedValue = value.ToUInt32();
					// C# masks the count to its low five bits for 32-bit values, so a count of 33
					// shifts by 1.
					int count = shift.ToInt322();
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
					// For 64-bit values only the low six bits of the count are used, so 65 shifts
					// by 1.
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
		System.TypeCode typeCode = value.GetTypeCode();
		switch (typeCode)
		{
			case System.TypeCode.Int32:
			{
				int intValue = value.ToInt322();
				int count = shift.ToInt322();
				// Bits shifted past the top are discarded without overflow checks; 1 << 31 yields
				// int.MinValue.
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
