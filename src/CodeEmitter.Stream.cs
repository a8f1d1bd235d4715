/*
 * Creates a CodeEmitter over a code stream: the reader that the handlers take operands from and
 * the evaluation stack they push onto. Also holds the base of ExecutionScope.
 */
using System.Collections.Generic;
using System.IO;

public partial class CodeEmitter
{
    public CodeEmitter(Stream code)
    {
        this.reader = new BinaryReader(code);
    }

    private readonly BinaryReader reader;

    private readonly Stack<Operand> stack = new Stack<Operand>();

    private abstract class BufferStoreBase
    {
        public abstract void Bind(object size);

        public abstract object GetTarget();
    }
}
