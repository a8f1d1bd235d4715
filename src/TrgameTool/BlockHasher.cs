/*
 * Computes a SHA-1 digest incrementally. Initialize loads the starting state, and the Update
 * overloads copy input into a 64-byte buffer, calling ProcessBlock each time it fills. Final pads
 * the data, appends the message length, compresses the last block or two and writes out the five
 * state words. Because buffer, bufferPosition, byteCount and state are shared, calls must run
 * Initialize, then any Updates, then Final.
 */
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;

namespace TrgameTool
{
    /// <summary>
    /// 基于RFC 3174的SHA1完整托管实现
    /// </summary>
    public class BlockHasher
    {
        byte[] buffer = new byte[64];
        /// <summary>
        /// Message schedule for ProcessBlock, which fills entries 0 to 79.
        /// </summary>
        uint[] words = new uint[80];
        /// <summary>
        /// Total bytes fed so far; Final multiplies it by 8 to get the bit length.
        /// </summary>
        long byteCount;
        /// <summary>
        /// Five 32-bit chaining words that each block adds into.
        /// </summary>
        uint[] state = new uint[5];
        int bufferPosition;

        public void Update(byte[] data)
        {
            Update(data, 0, data.Length);
        }
        private void ProcessBlock()
        {
            uint a, b, c, d, e, temp;
            int i;
            for (i = 0; i < 16; i++)
            {
                // Reads each four-byte group big-endian, so bytes 01 02 03 04 become 0x01020304.
                words[i] = (uint)(buffer[i * 4] << 24 | buffer[i * 4 + 1] << 16 | buffer[i * 4 + 2] << 8 | buffer[i * 4 + 3]);
            }
            for (i = 16; i < 80; i++)
            {
                temp = words[i - 3] ^ words[i - 8] ^ words[i - 14] ^ words[i - 16];
                // Rotates the XOR left by one bit.
                words[i] = (temp << 1) | (temp >> 31);
            }

            a = state[0];
            b = state[1];
            c = state[2];
            d = state[3];
            e = state[4];
            for (i = 0; i < 80; i++)
            {
                // Each round rotates the first word left by five and adds the fifth word and the
                // schedule entry; the 20-round band picks the mixing function and constant.
                temp = (a << 5 | a >> 27) + e + words[i];
                if (i < 20)
                    temp += ((b & c) | (~b & d)) + 0x5a827999;
                else if (i < 40)
                    temp += (b ^ c ^ d) + 0x6ed9eba1;
                else if (i < 60)
                    temp += ((b & c) | (b & d) | (c & d)) + 0x8f1bbcdc;
                else
                    temp += (b ^ c ^ d) + 0xca62c1d6;
                e = d;
                d = c;
                // Rotates left by 30 while shifting the working words along.
                c = b << 30 | b >> 2;
                b = a;
                a = temp;
            }

            // Wrapping uint addition folds the block into the state; resetting bufferPosition lets
            // Update refill from slot zero.
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
            state[4] += e;
            bufferPosition = 0;
        }
        public void Update(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[bufferPosition++] = data[offset + i];
                byteCount++;
                if (bufferPosition == 64)
                    ProcessBlock();
            }
        }

        public byte[] Final()
        {
            int i;
            buffer[bufferPosition++] = 0x80;
            // If the 0x80 marker leaves under 8 bytes for the length (60 bytes buffered gives
            // position 61), this block is zero-filled and compressed, and the length goes into a
            // fresh block.
            if (bufferPosition > 56)
            {
                for (i = bufferPosition; i < 64; i++)
                    buffer[i] = 0;
                ProcessBlock();
            }
            for (i = bufferPosition; i < 56; i++)
                buffer[i] = 0;

            // Stored big-endian in bytes 56 to 63.
            ulong bitCount = (ulong)byteCount * 8;
            for (i = 0; i < 8; i++)
                buffer[56 + i] = (byte)(bitCount >> (56 - i * 8));
            ProcessBlock();

            byte[] result = new byte[20];
            // Each state word is written big-endian, giving 20 bytes.
            for (i = 0; i < 5; i++)
            {
                uint value = state[i];
                result[i * 4] = (byte)(value >> 24);
                result[i * 4 + 1] = (byte)(value >> 16);
                result[i * 4 + 2] = (byte)(value >> 8);
                result[i * 4 + 3] = (byte)value;
            }
            return result;
        }

        public void Update(uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                // This feeds the word least significant byte first, so 0x11223344 enters as 44 33
                // 22 11.
                buffer[bufferPosition++] = (byte)value;
                byteCount++;
                if (bufferPosition == 64)
                    ProcessBlock();
                value >>= 8;
            }
        }
        /// <summary>
        /// 重置哈希状态,每次计算前调用.
        /// </summary>
        public void Initialize()
        {
            bufferPosition = 0;
            byteCount = 0L;
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
            state[4] = 0xc3d2e1f0;
        }

        /// <summary>
        /// Each word goes through the single-word overload, so it is also fed little-endian.
        /// </summary>
        public void Update(uint[] values, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Update(values[offset + i]);
            }
        }
    }
}
