/*
 * The operand classes that ConvertValue picks by type, the 64-bit LongValue they share their
 * base with, the TaggedValue that the LongValue operations return and the ValueAccumulator that
 * forms their 128-bit products. Every operand holds its value: GetValue gives it back, SetValue
 * converts a new one to the held type, Clone copies it, and the numeric reads give it as
 * their type, narrowing the way LongValue does.
 */
using System;
using System.Reflection;

public partial class CodeEmitter
{
    private abstract partial class Operand
    {
        public abstract object GetValue();

        public abstract void SetValue(object value);

        public abstract Operand Clone();

        /// <summary>
        /// Convert.ToInt64 of the held value; the integer reads below narrow this.
        /// </summary>
        public virtual long AsInt64() => Convert.ToInt64(this.GetValue());

        public virtual ulong AsUInt64() => (ulong)this.AsInt64();

        public virtual int AsInt32() => (int)this.AsInt64();

        public virtual uint AsUInt32() => (uint)this.AsInt64();

        public virtual ushort AsUInt16() => (ushort)this.AsInt64();

        public virtual double AsDouble() => this.AsInt64();

        public virtual float AsSingle() => (float)this.AsDouble();

        public static readonly MethodInfo ConvertMethod;

        public static readonly int PointerSize;
    }

    /// <summary>
    /// Holds the value of an operand with the type it is kept as. SetValue takes another Operand
    /// through its GetValue and converts through ConvertValue, so a null gives that type's zero.
    /// </summary>
    private abstract class ValueBase : Operand
    {
        protected ValueBase()
        {
        }

        protected ValueBase(object value, Type type)
        {
            this.value = value;
            this.type = type;
        }

        public override object GetValue()
        {
            return this.value;
        }

        public override void SetValue(object value) => this.value = ConvertValue(value is Operand operand ? operand.GetValue() : value, this.type).GetValue();

        public override Operand Clone()
        {
            return (Operand)this.MemberwiseClone();
        }

        private object value;

        private readonly Type type;
    }

    private sealed class EnumValue : ValueBase
    {
        public EnumValue(object value) : base(value, value.GetType())
        {
        }
    }

    private sealed class BoolValue : ValueBase
    {
        public BoolValue(bool value) : base(value, typeof(bool))
        {
        }
    }

    private sealed class CharValue : ValueBase
    {
        public CharValue(char value) : base(value, typeof(char))
        {
        }
    }

    private sealed class SByteValue : ValueBase
    {
        public SByteValue(sbyte value) : base(value, typeof(sbyte))
        {
        }
    }

    private sealed class ByteValue : ValueBase
    {
        public ByteValue(byte value) : base(value, typeof(byte))
        {
        }
    }

    private sealed class ShortValue : ValueBase
    {
        public ShortValue(short value) : base(value, typeof(short))
        {
        }
    }

    private sealed class UInt16Value : ValueBase
    {
        public UInt16Value(ushort value) : base(value, typeof(ushort))
        {
        }
    }

    private sealed class IntValue : ValueBase
    {
        public IntValue(int value) : base(value, typeof(int))
        {
        }
    }

    private sealed class UInt32Value : ValueBase
    {
        public UInt32Value(uint value) : base(value, typeof(uint))
        {
        }
    }

    private sealed class UInt64Value : ValueBase
    {
        public UInt64Value(ulong value) : base(value, typeof(ulong))
        {
        }

        public override ulong AsUInt64() => (ulong)this.GetValue();

        public override long AsInt64() => (long)this.AsUInt64();

        public override double AsDouble() => this.AsUInt64();
    }

    private sealed class FloatValue : ValueBase
    {
        public FloatValue(float value) : base(value, typeof(float))
        {
        }

        public override double AsDouble() => (float)this.GetValue();

        public override long AsInt64() => (long)this.AsDouble();
    }

    private sealed class DoubleValue : ValueBase
    {
        public DoubleValue(double value) : base(value, typeof(double))
        {
        }

        public override double AsDouble() => (double)this.GetValue();

        public override long AsInt64() => (long)this.AsDouble();
    }

    /// <summary>
    /// A native-sized signed value; FieldNode and NativeHandleValue hold one too.
    /// </summary>
    private class IntPtrValue : ValueBase
    {
        public IntPtrValue(nint value) : base(value, typeof(nint))
        {
        }

        public override long AsInt64() => (nint)this.GetValue();
    }

    private sealed class FieldNode : IntPtrValue
    {
        public FieldNode(nint value) : base(value)
        {
        }
    }

    private sealed class NativeHandleValue : IntPtrValue
    {
        public NativeHandleValue(nint value) : base(value)
        {
        }
    }

    private sealed class UIntPtrValue : ValueBase
    {
        public UIntPtrValue(nuint value) : base(value, typeof(nuint))
        {
        }

        public override ulong AsUInt64() => (nuint)this.GetValue();

        public override long AsInt64() => (long)this.AsUInt64();

        public override double AsDouble() => this.AsUInt64();
    }

    private sealed class BoxedValue : ValueBase
    {
        public BoxedValue(Type type, object value) : base(value, type)
        {
        }
    }

    private sealed class ObjectValue : ValueBase
    {
        public ObjectValue(object value) : base(value, typeof(object))
        {
        }
    }

    private sealed class ObjectValue2 : ValueBase
    {
        public ObjectValue2(object value) : base(value, typeof(object))
        {
        }
    }

    private sealed class ReferenceValue : ValueBase
    {
        public ReferenceValue(object value) : base(value, typeof(object))
        {
        }
    }

    private sealed partial class LongValue
    {
        public LongValue(long value)
        {
            this.longValue = value;
        }

        public override long AsInt64()
        {
            return this.longValue;
        }
    }

    /// <summary>
    /// The result of a LongValue operation with its tag, which is zero when the product fit.
    /// </summary>
    private sealed class TaggedValue : Operand
    {
        public TaggedValue(Operand operand, int tag)
        {
            this.operand = operand;
            this.tag = tag;
        }

        public override object GetValue()
        {
            return this.operand.GetValue();
        }

        public override void SetValue(object value) => this.operand.SetValue(value);

        public override Operand Clone()
        {
            return new TaggedValue(this.operand.Clone(), this.tag);
        }

        private readonly Operand operand;

        private readonly int tag;
    }

    /// <summary>
    /// Forms the full 128-bit product of two 64-bit values from their 32-bit halves.
    /// </summary>
    private sealed class ValueAccumulator
    {
        public void MultiplyUnsigned(ulong left, ulong right)
        {
            ulong leftLow = (uint)left, leftHigh = left >> 32;
            ulong rightLow = (uint)right, rightHigh = right >> 32;
            ulong lowLow = leftLow * rightLow;
            ulong highLow = leftHigh * rightLow;
            ulong lowHigh = leftLow * rightHigh;
            // Sums the three terms that land in bits 32 to 63; the part above bit 63 carries.
            ulong middle = (lowLow >> 32) + (uint)highLow + (uint)lowHigh;
            this.ProductLow = (middle << 32) | (uint)lowLow;
            this.ProductHigh = (leftHigh * rightHigh) + (highLow >> 32) + (lowHigh >> 32) + (middle >> 32);
        }

        /// <summary>
        /// The unsigned product, with the high half corrected to two's complement: a negative
        /// factor read as unsigned adds 2^64 times the other factor.
        /// </summary>
        public void MultiplySigned(long left, long right)
        {
            this.MultiplyUnsigned((ulong)left, (ulong)right);
            if (left < 0L)
            {
                this.ProductHigh -= (ulong)right;
            }
            if (right < 0L)
            {
                this.ProductHigh -= (ulong)left;
            }
        }

        public ulong ProductLow;

        public ulong ProductHigh;
    }
}
