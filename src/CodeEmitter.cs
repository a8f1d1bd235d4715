/*
 * Reads a 64-bit operand and pushes it as a double constant.
 */
using System;

public partial class CodeEmitter
{
    private void EmitDoubleConstant()
    {
        long bits = reader.ReadInt64();
        // The bits are reinterpreted unchanged, not converted numerically.
        stack.Push(new CodeEmitter.DoubleValue(BitConverter.Int64BitsToDouble(bits)));
    }
}
