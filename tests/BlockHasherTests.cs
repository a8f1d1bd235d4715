/*
 * Checks BlockHasher against known SHA-1 digests. Each test goes through Digest, which calls
 * Initialize, then the caller's Update calls, then Final, and gives the result as lowercase hex.
 * The cases cover a one-block message, padding that spills into a second block, word input and
 * reuse of one hasher.
 */
using System;
using System.Text;
using TrgameTool;
using Xunit;

public class BlockHasherTests
{
    private static string Digest(Action<BlockHasher> feed, BlockHasher hasher = null)
    {
        hasher = hasher ?? new BlockHasher();
        // Initialize also runs on a hasher passed in, which the reuse test relies on.
        hasher.Initialize();
        feed(hasher);
        return BitConverter.ToString(hasher.Final()).Replace("-", "").ToLowerInvariant();
    }

    [Theory]
    [InlineData("abc", "a9993e364706816aba3e25717850c26c9cd0d89d")]
    // 56 bytes leave no room for the length after the 0x80 marker, so padding takes a second block.
    [InlineData("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq", "84983e441c3bd26ebaae4aa1f95129e5e54670f1")]
    public void DigestIsSha1(string message, string expected)
    {
        Assert.Equal(expected, Digest(hasher => hasher.Update(Encoding.ASCII.GetBytes(message))));
    }

    [Fact]
    public void WordsAreFedLeastSignificantByteFirst()
    {
        // Fed low byte first, the word 0x64636261 at index 1 gives the bytes 61 62 63 64. The
        // offset skips the zero word.
        Assert.Equal("81fe8bfe87576c3ecb22426f8e57847382917acf", Digest(hasher => hasher.Update(new uint[] { 0, 0x64636261 }, 1, 1)));
    }

    [Fact]
    public void InitializeStartsANewDigest()
    {
        var hasher = new BlockHasher();
        var first = Digest(h => h.Update(Encoding.ASCII.GetBytes("xabcx"), 1, 3), hasher);
        Assert.Equal(first, Digest(h => h.Update(Encoding.ASCII.GetBytes("abc")), hasher));
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", first);
    }
}
