/*
 * xUnit tests that drive a StackMachine through Push, Execute and Pop and check the values left on
 * its stack. Most go through Run, which pushes its arguments in order so the last one ends on top,
 * executes one opcode and pops one result. Tests of locals, branches and addresses build their own
 * machine, passing local types to the constructor, and check state across a sequence of calls. The
 * expectations cover widening of small integers to int, wrapping and checked conversions, signed
 * versus unsigned comparison, and which inputs must throw.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class StackMachineTests
{
	/// <summary>
	/// Gives the address tests an instance field and a static field to write through; the static
	/// field keeps its value after the test ends.
	/// </summary>
	private class Holder
	{
		public int Field = 0;
		public static string StaticField = null;
	}

	/// <summary>
	/// Pushes the values on a new machine, runs the instruction and pops the result.
	/// </summary>
	private static object Run(OpCode opCode, params object[] values)
	{
		// A new machine with no locals, so each call starts from an empty stack.
		StackMachine machine = new StackMachine();
		foreach (object value in values)
		{
			machine.Push(value);
		}
		machine.Execute(opCode);
		return machine.Pop();
	}

	[Fact]
	public void AndOrXorCombineInt32AndInt64()
	{
		Assert.Equal(8, Run(OpCodes.And, 12, 10));
		Assert.Equal(8L, Run(OpCodes.And, 12L, 10L));
		Assert.Equal(14, Run(OpCodes.Or, 12, 10));
		Assert.Equal(14L, Run(OpCodes.Or, 12L, 10L));
		// A short and a byte are expected to combine into an int: 12 xor 10 is binary 1100 ^ 1010
		// = 0110, which is 6.
		Assert.Equal(6, Run(OpCodes.Xor, (short)12, (byte)10));
		Assert.Equal(6L, Run(OpCodes.Xor, 12L, 10L));
	}

	[Fact]
	public void NotComplementsAndNegNegates()
	{
		// Complement gives -(x + 1), so ~5 is -6.
		Assert.Equal(-6, Run(OpCodes.Not, 5));
		Assert.Equal(-6L, Run(OpCodes.Not, 5L));
		Assert.Equal(-5, Run(OpCodes.Neg, 5));
		Assert.Equal(-5L, Run(OpCodes.Neg, 5L));
		Assert.Equal(-1.5f, Run(OpCodes.Neg, 1.5f));
		Assert.Equal(-2.5, Run(OpCodes.Neg, 2.5));
	}

	[Fact]
	public void ShiftsKeepOrFillTheSignBit()
	{
		Assert.Equal(int.MinValue, Run(OpCodes.Shl, 1, 31));
		Assert.Equal(1L << 40, Run(OpCodes.Shl, 1L, 40));
		// The arithmetic shift copies the sign bit: 0x80000000 >> 4 gives 0xF8000000, while Shr_Un
		// fills with zeros and gives 0x08000000.
		Assert.Equal(unchecked((int)0xF8000000), Run(OpCodes.Shr, int.MinValue, 4));
		Assert.Equal(0x08000000, Run(OpCodes.Shr_Un, int.MinValue, 4));
		Assert.Equal(-1L, Run(OpCodes.Shr, -1L, 60));
		// Read as unsigned, -1L is 64 one-bits, and shifting them right by 60 leaves 4 one-bits,
		// which is 15.
		Assert.Equal(15L, Run(OpCodes.Shr_Un, -1L, 60));
	}

	[Fact]
	public void ComparisonsPushOneWhenTheyHold()
	{
		object reference = new object();
		Assert.Equal(1, Run(OpCodes.Ceq, 3, 3));
		Assert.Equal(0, Run(OpCodes.Cgt, -1, 1));
		// As an unsigned value, -1 is 0xFFFFFFFF, so it is greater than 1, while the signed Cgt
		// says it is not.
		Assert.Equal(1, Run(OpCodes.Cgt_Un, -1, 1));
		Assert.Equal(1, Run(OpCodes.Clt, -1L, 1L));
		Assert.Equal(0, Run(OpCodes.Clt_Un, -1L, 1L));
		Assert.Equal(1, Run(OpCodes.Clt, 1.5f, 2.5));
		Assert.Equal(1, Run(OpCodes.Ceq, reference, reference));
	}

	[Fact]
	public void UncheckedConversionsWrap()
	{
		// 300 is 0x12C, and keeping the low byte 0x2C gives 44; 40000 - 65536 = -25536 on the next
		// line.
		Assert.Equal(44, Run(OpCodes.Conv_I1, 300));
		Assert.Equal(-25536, Run(OpCodes.Conv_I2, 40000));
		Assert.Equal(3, Run(OpCodes.Conv_I4, 3.9));
		Assert.Equal(-1L, Run(OpCodes.Conv_I8, -1));
		Assert.Equal(200, Run(OpCodes.Conv_U1, 200));
		Assert.Equal(40000, Run(OpCodes.Conv_U2, 40000));
		// The result is expected as a boxed int, so all 32 set bits read back as -1.
		Assert.Equal(-1, Run(OpCodes.Conv_U4, -1L));
		Assert.Equal(5L, Run(OpCodes.Conv_U8, 5));
		Assert.Equal(3f, Run(OpCodes.Conv_R4, 3));
		Assert.Equal(3.0, Run(OpCodes.Conv_R8, 3L));
		Assert.Equal((IntPtr)7, Run(OpCodes.Conv_I, 7));
		Assert.Equal((UIntPtr)7, Run(OpCodes.Conv_U, 7L));
	}

	[Fact]
	public void CheckedConversionsThrowOutOfRange()
	{
		Assert.Equal(3, Run(OpCodes.Conv_Ovf_I1, 3.9));
		Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I1, 300.0));
		Assert.Equal(-1, Run(OpCodes.Conv_Ovf_I2, -1.0));
		// The _Un forms treat a negative source as a huge unsigned value, so -1 overflows even a
		// 16-bit target.
		Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I2_Un, -1.0));
		Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I2_Un, -1));
		Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_U4, -1));
		Assert.Equal(5L, Run(OpCodes.Conv_Ovf_U8_Un, 5));
		Assert.Equal(long.MaxValue, Run(OpCodes.Conv_Ovf_I8, long.MaxValue));
		Assert.Equal((IntPtr)5, Run(OpCodes.Conv_Ovf_I, 5.5f));
	}

	[Fact]
	public void LocalsConvertOnStoreAndWidenOnLoad()
	{
		// The short local rounds 2.6 to 3 when it is stored, and Ldloc gives it back as an int.
		StackMachine machine = new StackMachine(typeof(short));
		machine.Push(2.6);
		machine.Execute(OpCodes.Stloc, 0);
		machine.Execute(OpCodes.Ldloc, 0);
		machine.Execute(OpCodes.Dup);
		Assert.Equal(3, machine.Pop());
		Assert.Equal(3, machine.Pop());
	}

	[Fact]
	public void BranchesFollowTheTruthOfTheTop()
	{
		StackMachine machine = new StackMachine();
		machine.Push(2);
		// Execute returns whether the branch is taken; 0 and 0.0 both count as false.
		Assert.True(machine.Execute(OpCodes.Brtrue));
		machine.Push(0);
		Assert.False(machine.Execute(OpCodes.Brtrue));
		machine.Push(0.0);
		Assert.True(machine.Execute(OpCodes.Brfalse));
	}

	[Fact]
	public void AddressesWriteThroughToLocalsAndFields()
	{
		StackMachine machine = new StackMachine(typeof(int), typeof(int));
		// The address of local 0 is kept in local 1, and Stind_I4 then takes the address first and
		// the value on top.
		machine.Execute(OpCodes.Ldloca, 0);
		machine.Execute(OpCodes.Stloc, 1);
		machine.Execute(OpCodes.Ldloc, 1);
		machine.Push(9);
		machine.Execute(OpCodes.Stind_I4);
		machine.Execute(OpCodes.Ldloc, 0);
		Assert.Equal(9, machine.Pop());

		Holder holder = new Holder();
		FieldInfo field = typeof(Holder).GetField("Field");
		machine.Push(holder);
		machine.Execute(OpCodes.Ldflda, field);
		machine.Push(4);
		machine.Execute(OpCodes.Stind_I4);
		Assert.Equal(4, holder.Field);
		machine.Push(holder);
		machine.Execute(OpCodes.Ldflda, field);
		machine.Execute(OpCodes.Ldind_I4);
		Assert.Equal(4, machine.Pop());

		machine.Execute(OpCodes.Ldsflda, typeof(Holder).GetField("StaticField"));
		machine.Push("set");
		machine.Execute(OpCodes.Stind_Ref);
		Assert.Equal("set", Holder.StaticField);
	}

	[Fact]
	public void BitwiseOperandsCombineInTheWidestKind()
	{
		// The result type follows the wider operand, while the expected value depends on
		// IntPtr.Size.
		object zero = IntPtr.Size == 4 ? double.NaN : 0.0;
		Assert.Equal(zero, Run(OpCodes.And, 1, 2.0));
		Assert.Equal(IntPtr.Size == 4 ? float.NaN : 0f, Run(OpCodes.Or, 1.5f, 3));
		Assert.Equal(1L, Run(OpCodes.Xor, 1, 0L));
	}

	[Fact]
	public void OperationsWithoutACaseThrow()
	{
		Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Xor, "text", 1));
		Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Not, 1.5f));
		// Add has no case, so the test expects an InvalidOperationException rather than a sum.
		Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Add, 1, 2));
	}

	[Fact]
	public void ReferencesCompareByIdentityWithNullBelow()
	{
		object reference = new object();
		Assert.Equal(1, Run(OpCodes.Cgt, reference, null));
		Assert.Equal(1, Run(OpCodes.Clt, null, reference));
		Assert.Equal(0, Run(OpCodes.Ceq, reference, new object()));
		// Two distinct objects are expected to differ under Cgt_Un but not under signed Cgt.
		Assert.Equal(1, Run(OpCodes.Cgt_Un, reference, new object()));
		Assert.Equal(0, Run(OpCodes.Cgt, reference, new object()));
	}

	[Fact]
	public void StringsAreTrueWhenPresent()
	{
		StackMachine machine = new StackMachine();
		// Any non-null string counts as true, even an empty one.
		machine.Push("");
		Assert.True(machine.Execute(OpCodes.Brtrue));
		machine.Push(null);
		Assert.True(machine.Execute(OpCodes.Brfalse));
	}

	[Fact]
	public void LocalsRefuseValuesOfAnotherKind()
	{
		DateTime date = new DateTime(2026, 12, 13);
		StackMachine machine = new StackMachine(typeof(DateTime), typeof(int[]));
		machine.Push(date);
		machine.Execute(OpCodes.Stloc, 0);
		machine.Push("text");
		// The failed store is expected to leave the earlier value in local 0, which Ldloc then
		// returns.
		Assert.Throws<ArgumentException>(() => machine.Execute(OpCodes.Stloc, 0));
		machine.Execute(OpCodes.Ldloc, 0);
		Assert.Equal(date, machine.Pop());
		machine.Push(5);
		Assert.Throws<InvalidCastException>(() => machine.Execute(OpCodes.Stloc, 1));
	}

	[Fact]
	public unsafe void PointerLocalsGiveTheirAddress()
	{
		StackMachine machine = new StackMachine(typeof(int*));
		// Pointer.Box wraps the raw address, and Conv_U8 is expected to give that address back as
		// a long.
		machine.Push(Pointer.Box((void*)1234, typeof(int*)));
		machine.Execute(OpCodes.Stloc, 0);
		machine.Execute(OpCodes.Ldloc, 0);
		machine.Execute(OpCodes.Conv_U8);
		Assert.Equal(1234L, machine.Pop());
	}
}
