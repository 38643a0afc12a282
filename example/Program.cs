using System;
using System.Reflection.Emit;

// A machine with one short local: 12 xor 10, stored in the local and loaded back.
StackMachine machine = new StackMachine(typeof(short));
machine.Push(12);
machine.Push(10);
machine.Execute(OpCodes.Xor);
machine.Execute(OpCodes.Stloc, 0);
machine.Execute(OpCodes.Ldloc, 0);
Console.WriteLine(machine.Pop());
