/*
 * Creates a CodeEmitter over a code stream: the reader that the handlers take operands from and
 * the writer, the evaluation stack they push onto. Also holds that stack class and the base of
 * ExecutionScope.
 */
using System.Collections.Generic;
using System.IO;

public partial class CodeEmitter
{
    public CodeEmitter(Stream code)
    {
        this.reader = new CodeReader(code);
    }

    private readonly CodeReader reader;

    private readonly EvalStack<Operand> writer = new EvalStack<Operand>();

    /// <summary>
    /// Reads operands of the code stream little-endian.
    /// </summary>
    private sealed class CodeReader : BinaryReader
    {
        public CodeReader(Stream input) : base(input)
        {
        }

        /// <summary>
        /// The next eight bytes as a long; a stream that ends first throws EndOfStreamException.
        /// </summary>
        public long ReadInt644()
        {
            return this.ReadInt64();
        }
    }

    private sealed class EvalStack<T> : Stack<T>
    {
        public void Add(T item)
        {
            this.Push(item);
        }

        public int GetCount()
        {
            return this.Count;
        }
    }

    private abstract class BufferStoreBase
    {
        public abstract void Bind(object size);

        public abstract object GetTarget();
    }
}
