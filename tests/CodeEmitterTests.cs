/*
 * Tests CodeEmitter's private operand classes, ExecutionScope and a handler through reflection.
 * Nested, Create, Call and Field find nested types, build them through non-public constructors,
 * invoke methods and read fields. Call unwraps TargetInvocationException so Assert.Throws sees the
 * real exception. The tests trace conversion, narrowing reads, tagged 128-bit products, division,
 * reading doubles from the code stream and freeing unmanaged blocks.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// CodeEmitter's classes and handlers are private, so these tests reach them by reflection.
/// </summary>
public class CodeEmitterTests
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    private enum Color { Red, Green }

    private struct Point { public int X; }

    private static Type Nested(string name) => typeof(CodeEmitter).GetNestedType(name, BindingFlags.NonPublic);

    private static object Create(string name, params object[] args) => Activator.CreateInstance(Nested(name), All, null, args, null);

    /// <summary>
    /// Calls a static method when target is a Type, else an instance method, and rethrows what it threw.
    /// </summary>
    private static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        try
        {
            return type.GetMethod(name, All).Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the inner exception with its original stack so Assert.Throws matches its
            // type. The throw below exists only because the compiler needs this path to end in a
            // return or throw.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    private static object Field(object target, string name) => target.GetType().GetField(name, All).GetValue(target);

    private static object Convert(object value, Type type) => Call(Nested("Operand"), "ConvertValue", value, type);

    private static object Long(long value) => Create("LongValue", value);

    [Fact]
    public void ConvertValuePicksTheOperandForTheType()
    {
        var point = new Point { X = 3 };
        // The integer 1 for Color goes through Enum.ToObject and comes back as Color.Green. A null
        // string becomes an ObjectValue that holds null.
        var cases = new[]
        {
            (Convert(7, typeof(int)), "IntValue", (object)7),
            (Convert(1, typeof(Color)), "EnumValue", Color.Green),
            (Convert(point, typeof(Point)), "BoxedValue", point),
            (Convert(null, typeof(string)), "ObjectValue", null),
            (Convert(new IntPtr(5), typeof(IntPtr)), "IntPtrValue", new IntPtr(5)),
        };
        foreach (var (operand, name, value) in cases)
        {
            Assert.Equal(name, operand.GetType().Name);
            Assert.Equal(value, Call(operand, "GetValue"));
        }
        Assert.Throws<OverflowException>(() => Convert(300, typeof(byte)));
    }

    [Fact]
    public void OperandsReadNarrowAndReplaceTheirValue()
    {
        // ulong.MaxValue read as long is -1, 2.9 truncates to 2, and 0x1_0000_0001 keeps only its
        // low 32 bits, which give 1.
        Assert.Equal(-1L, Call(Convert(ulong.MaxValue, typeof(ulong)), "AsInt64"));
        Assert.Equal(2L, Call(Convert(2.9, typeof(double)), "AsInt64"));
        Assert.Equal(1, Call(Long(0x1_0000_0001), "AsInt32"));

        var target = Long(1);
        Call(target, "SetValue", Convert(2.9, typeof(double)));
        Assert.Equal(2L, Call(target, "GetValue"));

        var original = Convert(4, typeof(int));
        var copy = Call(original, "Clone");
        // The cast passes one null argument, not a null params array. Convert.ToInt32(null) gives
        // 0, and the original keeps 4 because Clone made a separate copy.
        Call(copy, "SetValue", (object)null);
        Assert.Equal(0, Call(copy, "GetValue"));
        Assert.Equal(4, Call(original, "GetValue"));
    }

    /// <summary>
    /// long.MaxValue times 2 leaves a low half of -2 and a high half of 0, which is not the sign
    /// extension -1, so it is tagged. long.MinValue times -1 leaves a low half of long.MinValue and
    /// a high half of 0, so it is tagged too.
    /// </summary>
    [Theory]
    [InlineData("MultiplyUnsigned", 1L << 32, 1L << 32, 0L, -1525883513)]
    [InlineData("Multiply", -1L, 1L, -1L, 0)]
    [InlineData("Multiply", long.MaxValue, 2L, -2L, -2052283082)]
    [InlineData("Multiply2", long.MinValue, -1L, long.MinValue, 1049064928)]
    [InlineData("MultiplyUnsigned3", -1L, -1L, 1L, -2103721580)]
    public void ProductsKeepTheLowHalfAndTagAnOverflow(string operation, long left, long right, long low, int tag)
    {
        var result = Call(Nested("LongValue"), operation, Long(left), Long(right));
        Assert.Equal(low, Call(result, "AsInt64"));
        Assert.Equal(tag, Field(result, "tag"));
    }

    [Fact]
    public void AccumulatorFormsTheFull128BitProduct()
    {
        var accumulator = Create("ValueAccumulator");
        Call(accumulator, "MultiplyUnsigned", ulong.MaxValue, ulong.MaxValue);
        Assert.Equal(1UL, Field(accumulator, "ProductLow"));
        Assert.Equal(ulong.MaxValue - 1, Field(accumulator, "ProductHigh"));
        // The reused accumulator is overwritten. For -3 times -5 the unsigned high half is 2^64-8,
        // and subtracting the factors read as unsigned, 2^64-5 and 2^64-3, brings it to 0.
        Call(accumulator, "MultiplySigned", -3L, -5L);
        Assert.Equal(15UL, Field(accumulator, "ProductLow"));
        Assert.Equal(0UL, Field(accumulator, "ProductHigh"));
    }

    [Fact]
    public void DivideTruncatesAndRefusesZero()
    {
        // -7 / 2 truncates toward zero to -3.
        Assert.Equal(-3L, Call(Call(Nested("LongValue"), "Divide", Long(-7), Long(2)), "AsInt64"));
        Assert.Throws<DivideByZeroException>(() => Call(Nested("LongValue"), "Divide", Long(1), Long(0)));
    }

    [Fact]
    public void EmitDoubleConstantPushesTheBitsOfTheNextOperand()
    {
        var code = new MemoryStream();
        code.Write(BitConverter.GetBytes(1.5), 0, 8);
        code.Write(BitConverter.GetBytes(-0.0), 0, 8);
        // Rewinds the stream so the emitter reads the doubles from the start.
        code.Position = 0;
        var emitter = new CodeEmitter(code);
        var stack = Field(emitter, "stack");

        Call(emitter, "EmitDoubleConstant");
        Assert.Equal(1.5, Call(Call(stack, "Peek"), "GetValue"));
        Call(emitter, "EmitDoubleConstant");
        var top = Call(stack, "Peek");
        Assert.Equal("DoubleValue", top.GetType().Name);
        // Assert.Equal treats -0.0 as equal to 0.0, so the test compares bits. The only set bit of
        // -0.0 is the sign, which is long.MinValue.
        Assert.Equal(long.MinValue, BitConverter.DoubleToInt64Bits((double)Call(top, "GetValue")));
        // A four-byte stream holds less than one double, and the test expects
        // EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => Call(new CodeEmitter(new MemoryStream(new byte[4])), "EmitDoubleConstant"));
    }

    [Fact]
    public void ExecutionScopeFreesEveryBlockOnce()
    {
        var scope = Create("ExecutionScope");
        var handles = Field(scope, "handles");
        Call(scope, "Bind", new IntPtr(16));
        // FreeAll releases each handle with FreeHGlobal, so the added block must come from
        // AllocHGlobal.
        var added = Marshal.AllocHGlobal(8);
        Call(scope, "AddHandle", added);
        Assert.Equal(added, Call(scope, "GetTarget"));
        Assert.Equal(2, ((ICollection)handles).Count);

        Call(scope, "FreeAll");
        Assert.Empty((ICollection)handles);
        // A second FreeAll finds the stack empty and frees nothing.
        Call(scope, "FreeAll");
        Assert.Empty((ICollection)handles);
    }
}
