using DorviTec;
using Xunit;

namespace DorviTec.Tests;

public class RngTests
{
    [Fact]
    public void SameSeedDrawsTheSameSequence()
    {
        var a = new Rng(12345);
        var b = new Rng(12345);
        for (int i = 0; i < 50; i++)
        {
            Assert.Equal(a.NextU64(), b.NextU64());
            Assert.Equal(a.Next(), b.Next());
            Assert.Equal(a.Range(-7, 9), b.Range(-7, 9));
        }
        Assert.NotEqual(new Rng(1).NextU64(), new Rng(2).NextU64());
    }

    [Fact]
    public void SequenceIsSplitMix64OnEveryMachine()
    {
        // Published SplitMix64 output for seed 0: client and server rebuild spreads from it.
        Assert.Equal(0xE220A8397B1DCDAFUL, new Rng(0).NextU64());
    }

    [Fact]
    public void HashIsStableFnv1a()
    {
        // FNV-1a 64-bit reference values: the same text hashes the same in every process.
        Assert.Equal(14695981039346656037UL, Rng.Hash(""));
        Assert.Equal(0xAF63DC4C8601EC8CUL, Rng.Hash("a"));
        Assert.Equal(Rng.Hash("shop:12:34"), Rng.Hash("shop:12:" + 34));
    }

    [Fact]
    public void RangesStayInBounds()
    {
        var r = new Rng(99);
        bool low = false, high = false;
        for (int i = 0; i < 2000; i++)
        {
            int n = r.Range(3, 7);
            Assert.InRange(n, 3, 6);
            low |= n == 3; high |= n == 6;
            float f = r.Range(-2f, 5f);
            Assert.True(f >= -2f && f < 5f);
            float u = r.Next();
            Assert.True(u >= 0f && u < 1f);
        }
        Assert.True(low && high);
        Assert.Equal(4, r.Range(4, 4));   // an empty range gives its minimum
    }
}
