using System.Text;
using DorviTec.Bench;
using Xunit;

namespace DorviTec.Tests;

public class BenchTests
{
    static readonly byte[] Key = Encoding.UTF8.GetBytes("bench-test-key");

    static BenchReport Report()
    {
        var r = new BenchReport { Build = BenchScore.BuildId, MapHash = "abc", PathSum = "p", Nonce = BenchSign.NewNonce(), Player = "Tester", Gpu = "GPU", Preset = "High" };
        BenchScore.Fill(r, BenchFrames.Synthetic(60, 16.7, 4), new List<BenchStop>());
        return r;
    }

    [Fact]
    public void VerifyAcceptsSignedReportOnly()
    {
        var r = Report();
        BenchSign.Sign(r, Key);
        Assert.True(BenchSign.Verify(r, Key));
        Assert.False(BenchSign.Verify(r, Encoding.UTF8.GetBytes("other-key")));
        r.Score++;
        Assert.False(BenchSign.Verify(r, Key));
        r.Score--;
        r.RenderDriver = "vulkan";   // a v2 field is signed too
        Assert.False(BenchSign.Verify(r, Key));
    }

    [Fact]
    public void FillScoresSyntheticRun()
    {
        var f = BenchFrames.Synthetic(60, 16.7, 4);
        var r = Report();
        Assert.Equal(f.Count, r.Frames);
        Assert.InRange(r.AvgUs, 15000, 19000);
        Assert.True(r.Low1Us > r.AvgUs && r.WorstUs >= r.Low01Us && r.Low01Us >= r.Low1Us);
        Assert.Equal(BenchScore.Of(r.AvgUs, r.Low1Us), r.Score);
        Assert.Equal(8, r.CheckpointsUs.Length);
        Assert.Equal(r.Frames, r.Histogram.Sum(b => b.Frames));
        Assert.StartsWith("rrbench1/p1/", BenchScore.BuildId);
    }
}
