/*
 * Reads a 64-bit operand and pushes it as a double constant.
 */
using System;

public partial class CodeEmitter
{
    private void EmitDoubleConstant()
    {
        // The bits are reinterpreted unchanged, not converted numerically.
        stack.Push(new DoubleValue(BitConverter.Int64BitsToDouble(reader.ReadInt64())));
    }
}
