/*
 * Wraps raw values in typed Operand objects chosen by their runtime Type, keeps a stack of
 * unmanaged HGlobal blocks that are freed together, and does 64-bit integer arithmetic on
 * LongValue operands. ConvertValue checks enums first, then primitive type codes, then a fixed
 * list of special operand types, then other value types and pointers, and finally any other
 * object. ExecutionScope pushes blocks through Bind or AddHandle, exposes the newest through
 * GetTarget, and releases them all in FreeAll. The multiplying LongValue operations keep the low
 * 64 bits of the product and wrap them in a TaggedValue whose tag is zero unless ProductHigh shows
 * that the full product did not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class CodeEmitter
{
    private abstract partial class Operand
    {
        /// <summary>
        /// Runs once before Operand is first used. ConvertMethod becomes the first public Operand
        /// method that IsPointerMethod accepts, or null if there is none. PointerSize is 4 in a
        /// 32-bit process and 8 in a 64-bit one.
        /// </summary>
        static Operand()
        {
            ConvertMethod = typeof(Operand).GetMethods().Where(IsPointerMethod).FirstOrDefault();
            PointerSize = IntPtr.Size;
        }

        /// <summary>
        /// A Convert.ToXxx call throws if the value cannot be converted or is out of range, e.g.
        /// Convert.ToByte(300). A null value gives that type's zero or false.
        /// </summary>
        public static unsafe Operand ConvertValue(object value, Type type)
        {
            // Enums must be handled before the switch, because Type.GetTypeCode returns the
            // underlying integer code for an enum, which would send it to an integer case.
            if (type.IsEnum)
            {
                if (!(value is Enum))
                {
                    // Turns a raw integral value into a boxed enum of the requested type, so
                    // EnumValue always receives an Enum.
                    value = Enum.ToObject(type, value);
                }
                return new EnumValue(value);
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new BoolValue(Convert.ToBoolean(value));

                case TypeCode.Char:
                    return new CharValue(Convert.ToChar(value));

                case TypeCode.SByte:
                    return new SByteValue(Convert.ToSByte(value));

                case TypeCode.Byte:
                    return new ByteValue(Convert.ToByte(value));

                case TypeCode.Int16:
                    return new ShortValue(Convert.ToInt16(value));

                case TypeCode.UInt16:
                    return new UInt16Value(Convert.ToUInt16(value));

                case TypeCode.Int32:
                    return new IntValue(Convert.ToInt32(value));

                case TypeCode.UInt32:
                    return new UInt32Value(Convert.ToUInt32(value));

                case TypeCode.Int64:
                    return new LongValue(Convert.ToInt64(value));

                case TypeCode.UInt64:
                    return new UInt64Value(Convert.ToUInt64(value));

                case TypeCode.Single:
                    return new FloatValue(Convert.ToSingle(value));

                case TypeCode.Double:
                    return new DoubleValue(Convert.ToDouble(value));
            }
            // These casts unbox, so the value must already be a boxed IntPtr or UIntPtr of exactly
            // that type, or an InvalidCastException is thrown. The nint and nuint checks have to
            // stay above the IsValueType test, which would also match them.
            if (type == typeof(nint))
            {
                return new IntPtrValue((nint)value);
            }
            if (type == typeof(nuint))
            {
                return new UIntPtrValue((nuint)value);
            }
            if (type == typeof(FieldNode))
            {
                return new FieldNode((nint)value);
            }
            if (type == typeof(NativeHandleValue))
            {
                return new NativeHandleValue((nint)value);
            }
            if (type == typeof(ObjectValue2))
            {
                return new ObjectValue2(value);
            }
            if (type == typeof(ReferenceValue))
            {
                return new ReferenceValue(value);
            }
            if (type.IsValueType)
            {
                return new BoxedValue(type, value);
            }
            // Pointer types are not value types. Their boxed form is a System.Reflection.Pointer,
            // which Pointer.Unbox turns back into a raw address.
            if (type.IsPointer)
            {
                return new IntPtrValue(new IntPtr(Pointer.Unbox(value)));
            }
            // Every remaining reference type, including a null value, is wrapped as a plain
            // object.
            return new ObjectValue(value);
        }

        /// <summary>
        /// Accepts only methods with exactly two parameters whose first parameter is void*.
        /// </summary>
        private static unsafe bool IsPointerMethod(MethodInfo method)
        {
            if (method.GetParameters().Length != 2)
            {
                return false;
            }
            return method.GetParameters()[0].ParameterType == typeof(void*);
        }
    }

    /// <summary>
    /// Owns the blocks it stacks. Every handle it holds is released with FreeHGlobal, so AddHandle
    /// must only receive memory from AllocHGlobal.
    /// </summary>
    private sealed class ExecutionScope : BufferStoreBase
    {
        /// <summary>
        /// Pops and frees until the stack is empty, newest block first, so no block is freed twice.
        /// </summary>
        public void FreeAll()
        {
            while (this.handles.Count != 0)
            {
                Marshal.FreeHGlobal(this.handles.Pop());
            }
        }

        public void AddHandle(nint handle)
        {
            this.handles.Push(handle);
        }

        /// <summary>
        /// The size must be a boxed nint. The new block becomes the top that GetTarget returns.
        /// </summary>
        public override void Bind(object size)
        {
            this.handles.Push(Marshal.AllocHGlobal((nint)size));
        }

        /// <summary>
        /// Returns the newest block without removing it, so it stays owned and is still freed by
        /// FreeAll.
        /// </summary>
        public override object GetTarget()
        {
            return this.handles.Peek();
        }

        private Stack<nint> handles = new Stack<nint>();
    }

    private sealed partial class LongValue : ValueBase
    {
        /// <summary>
        /// Multiplies the operands as unsigned 64-bit values. The value is ProductLow, and the tag
        /// is nonzero exactly when ProductHigh is nonzero. For example, 2^32 times 2^32 has a low
        /// half of 0 and a high half of 1, so the result is tagged.
        /// </summary>
        public static Operand MultiplyUnsigned(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplyUnsigned(left.AsUInt64(), right.AsUInt64());
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), (accumulator.ProductHigh != 0UL) ? -1525883513 : 0);
        }

        /// <summary>
        /// Truncating signed division. A zero divisor throws DivideByZeroException.
        /// </summary>
        public static Operand Divide(Operand left, Operand right)
        {
            return new LongValue(left.AsInt64() / right.AsInt64());
        }

        public static Operand MultiplyUnsigned2(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplyUnsigned(left.AsUInt64(), right.AsUInt64());
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), (accumulator.ProductHigh != 0UL) ? -217501653 : 0);
        }

        /// <summary>
        /// Signed multiplication. The result fits only when the high half is just the sign
        /// extension of the low half.
        /// </summary>
        public static Operand Multiply(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplySigned(left.AsInt64(), right.AsInt64());
            // For -1 times 1 the low half is all ones and negative, and the high half is -1,
            // matching signExtension, so no tag is set. Comparing the high half with 0 would flag
            // it wrongly.
            long signExtension = ((long)accumulator.ProductLow < 0L) ? -1L : 0L;
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), ((long)accumulator.ProductHigh != signExtension) ? -2052283082 : 0);
        }

        public static Operand Multiply2(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplySigned(left.AsInt64(), right.AsInt64());
            long signExtension = ((long)accumulator.ProductLow < 0L) ? -1L : 0L;
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), ((long)accumulator.ProductHigh != signExtension) ? 1049064928 : 0);
        }

        public static Operand MultiplyUnsigned3(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplyUnsigned(left.AsUInt64(), right.AsUInt64());
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), (accumulator.ProductHigh != 0UL) ? -2103721580 : 0);
        }

        /// <summary>
        /// Keeps only the low 32 bits, e.g. 0x1_0000_0001 becomes 1. The other narrowing accessors
        /// below work the same way.
        /// </summary>
        public override int AsInt32()
        {
            return (int)this.longValue;
        }

        public override object GetValue()
        {
            return this.longValue;
        }

        public override uint AsUInt32()
        {
            return (uint)this.longValue;
        }

        public override double AsDouble()
        {
            return this.longValue;
        }

        /// <summary>
        /// Reinterprets the bits, so -1 becomes 18446744073709551615.
        /// </summary>
        public override ulong AsUInt64()
        {
            return (ulong)this.longValue;
        }

        public override float AsSingle()
        {
            return this.longValue;
        }

        public override Operand Clone()
        {
            return new LongValue(this.longValue);
        }

        /// <summary>
        /// Another Operand is read through its AsInt64. Any other value goes through
        /// Convert.ToInt64, where null gives 0 and an out-of-range value throws.
        /// </summary>
        public override void SetValue(object value) => this.longValue = value is Operand operand ? operand.AsInt64() : Convert.ToInt64(value);

        public override ushort AsUInt16()
        {
            return (ushort)this.longValue;
        }

        public static Operand MultiplyUnsigned4(Operand left, Operand right)
        {
            ValueAccumulator accumulator = new ValueAccumulator();
            accumulator.MultiplyUnsigned(left.AsUInt64(), right.AsUInt64());
            return new TaggedValue(new LongValue((long)accumulator.ProductLow), (accumulator.ProductHigh != 0UL) ? -401082846 : 0);
        }

        private long longValue;
    }
}
