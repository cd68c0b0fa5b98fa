/*
 * Drives the server's console through the harness and checks the text of its replies: status,
 * players and bots before and after a start, and that started bots change position. The Bots
 * helper reads positions from repeated "bots find" replies.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;

namespace DorviTec.Tests;

/// <summary>The console commands an admin types on the server's standard input.</summary>
[Collection("bots")]
public class ServerConsoleTests
{
    [Fact]
    public void Status_players_bots_start_and_an_unknown_command_answer()
    {
        using var h = new ServerHarness();
        // The map given to the harness as procedural:1000:1 shows here as procedural_1000_1.
        Assert.Matches(@"port \d+ \| Solo \| map procedural_1000_1 \(1000 m\) \| phase Lobby \| players 0 \(0 bots\)", h.Command("status"));
        Assert.Equal("unknown command 'frobnicate' (help)", h.Command("frobnicate"));
        Assert.Equal("adding 2 bots", h.Command("bots 2"));
        // Multiline lets ^ and $ match each listed player's line; both bots' lines end in " bot".
        Assert.Equal(2, Regex.Matches(h.Command("players"), @"^#\d+ .* bot$", RegexOptions.Multiline).Count);
        Assert.StartsWith("2 bots: in the lobby 2 | totals: opened", h.Command("bots status"));
        Assert.Equal("starting", h.Command("start now"));
        Assert.Contains("phase Plane | players 2 (2 bots), alive 2", h.Command("status"));
        // A second start is refused while the first match runs.
        Assert.Equal("a match is running", h.Command("start"));
    }

    /// <summary>Each bot's position, by id, from 'bots find' (which steps through the matches).</summary>
    static Dictionary<int, Vector3> Bots(ServerHarness h, int count)
    {
        var at = new Dictionary<int, Vector3>();
        // Each reply names one bot, so this asks up to three times per bot, 6 calls for 2, and
        // stops as soon as all are seen.
        for (int i = 0; i < count * 3 && at.Count < count; i++)
        {
            var m = Regex.Match(h.Command("bots find a"), @"bot #(\d+) at (\S+) (\S+) (\S+) ");
            if (m.Success) at[int.Parse(m.Groups[1].Value)] = new Vector3(F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value));
        }
        return at;
        // Invariant culture, so the machine's locale does not change how the coordinates are read.
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void A_started_match_with_bots_reaches_the_playing_phase_and_moves_them()
    {
        using var h = new ServerHarness(setup: c => c.PlaneSpeed = 150);
        h.Command("bots 2");
        h.Command("start now");
        // Playing once nobody is left in the plane.
        Assert.True(ServerHarness.Wait(() => h.Command("status").Contains("phase Playing"), 15000));
        var before = Bots(h, 2);
        Thread.Sleep(1000);
        var after = Bots(h, 2);
        Assert.Equal(2, before.Count);
        // A bot missing from the second reading makes after[kv.Key] throw, which fails the test.
        Assert.All(before, kv => Assert.True(Vector3.Distance(kv.Value, after[kv.Key]) > 1));
    }
}
