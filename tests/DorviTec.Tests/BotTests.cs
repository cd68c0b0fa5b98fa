using System.Numerics;
using System.Text.RegularExpressions;
using DorviTec.Bots;
using DorviTec.Net;
using DorviTec.Physics;
using Xunit;

namespace DorviTec.Tests;

/// <summary>Bots through the server's console, and a BotBrain playing over a real ClientSession.</summary>
// BotBrain's totals are process-wide: classes whose bots move them don't run side by side.
[Collection("bots")]
public class BotTests
{
    /// <summary>A total from 'bots status', e.g. Total(s, "opened").</summary>
    static long Total(string status, string name) => long.Parse(Regex.Match(status, $@"\b{name} (\d+)").Groups[1].Value);

    [Fact]
    public void Bots_ready_jump_walk_to_loot_and_open_it()
    {
        using var h = new ServerHarness(setup: c => { c.LobbyCountdown = 1; c.PlaneSpeed = 150; c.PlaneAltitude = 0; });
        h.Command("bots 2");
        Assert.Contains("in the lobby 2", h.Command("bots status"));
        // Ready bots start the lobby countdown on their own; the match then puts them in the plane,
        // and they jump.
        Assert.True(ServerHarness.Wait(() => h.Command("status").Contains("phase Plane"), 15000));
        Assert.True(ServerHarness.Wait(() => h.Command("bots status").Contains("falling to the landing spot"), 20000));
        long opened = Total(h.Command("bots status"), "opened");
        // Down at once, far apart. A crate in front of bot #1, then the bot 10 m away: it walks
        // back to it and opens it.
        h.Command("tp 2 22 -101");
        h.Command("tp 1 150 -130");
        Assert.Equal("crate placed", h.Command("crate 1"));
        h.Command("tp 1 160 -130");
        Assert.True(ServerHarness.Wait(() => Total(h.Command("bots status"), "opened") > opened, 20000));
    }

    /// <summary>What a client bot sent, where it stood and where the other player was, tick by tick.</summary>
    sealed record Sent(InputCmd Cmd, Vector3 Me, Vector3? Other);

    /// <summary>A client session whose input a BotBrain makes, as a client bot plays; its commands are kept.</summary>
    static ClientSession ClientBot(ServerHarness h, List<Sent> sent)
    {
        var c = h.Connect("ClientBot", s => s.State == SessionState.InGame, setup: s =>
        {
            var brain = new BotBrain(new ClientBotBody(s), 7);
            s.InputProvider = () =>
            {
                var cmd = brain.Next();
                Vector3? other = null;
                foreach (var id in s.Roster.Keys)
                    if (id != s.MyId && s.TryGetRemote(id, out var snap, s.RenderTickF)) other = snap.Pos;
                lock (sent) sent.Add(new Sent(cmd, s.Predicted.Pos, other));
                return cmd;
            };
        });
        // What the game's client says once it shows the world.
        c.LobbyOp(LobbyOp.WorldLoaded);
        return c;
    }

    /// <summary>Degrees between where the command looks (flat) and the other player.</summary>
    static float Off(Sent s)
    {
        var look = new Vector3(-MathF.Sin(s.Cmd.Yaw), 0, -MathF.Cos(s.Cmd.Yaw));
        var to = s.Other!.Value - s.Me; to.Y = 0;
        return MathF.Acos(Math.Clamp(Vector3.Dot(look, Vector3.Normalize(to)), -1f, 1f)) * 180 / MathF.PI;
    }

    [Fact]
    public void A_brain_over_a_client_session_readies_and_moves()
    {
        using var h = new ServerHarness(setup: c => { c.LobbyCountdown = 1; c.PlaneSpeed = 150; });
        var sent = new List<Sent>();
        var c = ClientBot(h, sent);
        h.Command("bots 1");
        // The brain readies the client, so the match starts with it on board, and it comes down.
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase >= MatchPhase.Plane && s.Predicted.Mode == MoveMode.InPlane, 15000));
        Assert.True(ServerHarness.Pump(c, s => s.Predicted.Mode == MoveMode.Freefall, 15000));
        h.Command($"tp {c.MyId} 150 -130");
        var from = new Vector3(150, 0, -130);
        Assert.True(ServerHarness.Pump(c, s => s.Predicted.Mode == MoveMode.Walk && MathX.Dist2D(s.Predicted.Pos, from) > 3, 15000));
        lock (sent) Assert.Contains(sent, x => x.Cmd.MoveZ != 0);
    }

    [Fact]
    public void A_bot_turns_to_an_enemy_in_view_and_fires_only_once_aimed()
    {
        using var h = new ServerHarness(setup: c => { c.LobbyCountdown = 1; });
        var sent = new List<Sent>();
        var c = ClientBot(h, sent);
        h.Command("bots 1");
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase >= MatchPhase.Plane && s.Predicted.Mode == MoveMode.InPlane, 15000));
        var bot = c.Roster.Keys.First(id => id != c.MyId);
        h.Command($"tp {bot} 22 -101");
        h.Command($"tp {c.MyId} 150 -130");
        h.Command($"give {c.MyId} rifle.ak");
        h.Command($"give {c.MyId} ammo.rifle 120");
        Assert.True(ServerHarness.Pump(c, s => s.Predicted.Mode == MoveMode.Walk, 5000));
        // The enemy goes 15 m behind the client bot.
        float yaw;
        lock (sent) yaw = sent[^1].Cmd.Yaw;
        var enemy = c.Predicted.Pos + new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw)) * 15;
        h.Command(FormattableString.Invariant($"tp {bot} {enemy.X} {enemy.Z}"));
        int start;
        lock (sent) start = sent.Count;
        ServerHarness.Pump(c, s => { lock (sent) return sent.Skip(start).Count(x => (x.Cmd.Buttons & Buttons.Fire) != 0) >= 5; }, 15000);
        lock (sent)
        {
            var seen = sent.Skip(start).Where(x => x.Other != null).ToList();
            var shots = seen.Where(x => (x.Cmd.Buttons & Buttons.Fire) != 0).ToList();
            // It faced away once the enemy showed up there, turned, and every shot left with the
            // view on the enemy: within the aim window, the enemy's steps since the bot looked, and
            // the deliberate opening miss (metres, so wider in degrees once the shot enemy comes closer).
            Assert.True(Off(seen.First(x => MathX.Dist2D(x.Other!.Value, enemy) < 3)) > 90);
            Assert.NotEmpty(shots);
            float Allowed(Sent x) => MathF.Atan2(BotDifficultyRules.OpeningMissFull(BotTier.Easy, 0), MathX.Dist2D(x.Me, x.Other!.Value)) * 180 / MathF.PI + BotAimRules.ShotOnAim + 6;
            Assert.All(shots, x => Assert.True(Off(x) < Allowed(x), $"fired {Off(x):F0} degrees off, {Allowed(x):F0} allowed"));
        }
    }
}
