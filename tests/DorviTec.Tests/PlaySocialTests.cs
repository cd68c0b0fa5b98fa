using System.Numerics;
using DorviTec.Bots;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Server;
using DorviTec.Vehicles;
using Xunit;

namespace DorviTec.Tests;

/// <summary>Vehicles, orders, trades, markers, chat, voice, skins, tattoos, spectate and admin, end to end on loopback.</summary>
public class PlaySocialTests
{
    // In game and known to the server as loaded: the roster comes once the server took our MapLoaded.
    static bool InGame(ClientSession s) => s.State == SessionState.InGame && s.Roster.ContainsKey(s.MyId);

    /// <summary>Notices a client gets, in order.</summary>
    static List<string> Notices(ClientSession c) { var l = new List<string>(); c.Notice += l.Add; return l; }

    /// <summary>Starts the match and puts every client on its feet near the middle of the map, 2 m apart.</summary>
    static void StartOnFoot(ServerHarness h, params ClientSession[] cs)
    {
        Assert.Equal("starting", h.Command("start now"));
        for (int i = 0; i < cs.Length; i++) Assert.Equal("teleported", h.Command($"tp {cs[i].MyId} {2 * i} 0"));
        Assert.True(ServerHarness.Pump(cs[0], _ => cs.All(c => c.Last?.Self.Mode == MoveMode.Walk), 10000, cs[1..]));
    }

    /// <summary>Waits until the server's clock has gone on by n ticks (30 a second).</summary>
    static void PassTicks(ClientSession c, uint n, params ClientSession[] others)
    {
        uint from = c.Last!.Tick;
        Assert.True(ServerHarness.Pump(c, s => s.Last!.Tick >= from + n, 5000, others));
    }

    /// <summary>Holds a button (or a stick) for a while or until done holds, then lets go.</summary>
    static bool Hold(ClientSession c, InputCmd cmd, int ms, Func<ClientSession, bool>? done = null)
    {
        c.InputProvider = () => cmd;
        bool ok = ServerHarness.Pump(c, done ?? (_ => false), ms);
        c.InputProvider = null;
        ServerHarness.Pump(c, _ => false, 300);
        return ok;
    }

    [Fact]
    public void VehicleMountDriveSwapSeatDismount()
    {
        // The plane is gone at once, so the match is on and a rider may fire.
        using var h = new ServerHarness(setup: c => c.PlaneSpeed = 100000);
        var a = h.Connect("Anna", InGame);
        var notes = Notices(a);
        StartOnFoot(h, a);
        Assert.Equal("Motorbike with Sidecar placed", h.Command($"vehicle {a.MyId} Sidecar"));
        Assert.True(ServerHarness.Pump(a, s => s.Objects.Values.Any(o => o.Snap.Kind == 4 && o.Snap.Def == (ushort)VehicleType.Sidecar), 5000));
        uint id = a.Objects.Values.First(o => o.Snap.Kind == 4 && o.Snap.Def == (ushort)VehicleType.Sidecar).Snap.Id;
        h.Command($"fuel {id} 10");
        var start = a.Objects[id].Snap.Pos;
        var far = a.Objects.Values.First(o => o.Snap.Kind == 4 && Vector3.Distance(o.Snap.Pos, start) > 50).Snap.Id;
        a.Use(GameServer.VehicleRef | far);     // one of the map's own vehicles, far off
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 0, 5000));
        Assert.Equal("Too far away.", notes.Last());

        a.Use(GameServer.VehicleRef | id);     // mount: the driver's seat
        Assert.True(ServerHarness.Pump(a, s => s.Last?.Self.Mode == MoveMode.Driving && s.Objects[id].Snap.Driver == s.MyId, 5000));
        Assert.StartsWith("Motorbike with Sidecar: W / S throttle", notes.Last());
        Assert.False(ClientInputRules.AttackAllowed(a));    // the driver steers and does not fire

        // drive: the bike goes off under the throttle (the time allows for a busy machine)
        Assert.True(Hold(a, new InputCmd { MoveZ = 127 }, 10000, s => Vector3.Distance(start, s.Objects[id].Snap.Pos) > 5), $"the bike stayed at {a.Objects[id].Snap.Pos}");

        // to the sidecar
        Assert.True(Hold(a, new InputCmd { Buttons = Buttons.SwapSeat }, 5000, s => s.Objects[id].Snap.Driver == 0 && s.Objects[id].Snap.IsPassenger(s.MyId)));
        Assert.StartsWith("Motorbike with Sidecar: passenger seat", notes.Last());
        Assert.True(ClientInputRules.AttackAllowed(a));

        // get off
        Assert.True(Hold(a, new InputCmd { Buttons = Buttons.Use }, 5000, s => s.Last?.Self.Mode == MoveMode.Walk && !s.Objects[id].Snap.IsPassenger(s.MyId)));
    }

    [Fact]
    public void TeamOrderAndTradeReachTheTeamBot()
    {
        using var h = new ServerHarness(setup: c => c.Mode = "duo");
        var a = h.Connect("Anna", InGame);
        var notes = Notices(a);
        Assert.Equal("adding 1 bots", h.Command("bots 1"));
        Assert.True(ServerHarness.Pump(a, s => s.Roster.Values.Any(e => e.Bot), 5000));
        StartOnFoot(h, a);
        Assert.True(ServerHarness.Pump(a, s => s.Roster.Values.Any(e => e.Bot && e.Alive), 5000));
        var bot = a.Roster.Values.Single(e => e.Bot);
        Assert.Equal(a.Me!.Team, bot.Team);
        a.Order(BotOrderKind.Move, new Vector3(20, 0, 20), 0);
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 0, 5000));
        Assert.Equal($"{bot.Name}: moving to the spot.", notes[0]);

        // A trade with a bot of one's own side opens its inventory.
        Assert.Equal("teleported", h.Command($"tp {bot.Id} 1 0"));
        PassTicks(a, 12);   // orders come at most every 0.3 s
        a.Order(BotOrderKind.Trade, a.Predicted.Pos, bot.Id);
        Assert.True(ServerHarness.Pump(a, s => s.LootEntity != 0, 5000));
        Assert.Equal($"{bot.Name}'s inventory", a.LootName);
    }

    [Fact]
    public void TradeAskedAndAcceptedOpensOneBoxForBoth_SoloOrdersAreRefused()
    {
        using var h = new ServerHarness();
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        var na = Notices(a); var nb = Notices(b);
        StartOnFoot(h, a, b);
        a.Order(BotOrderKind.Move, new Vector3(20, 0, 20), 0);
        Assert.True(ServerHarness.Pump(a, _ => na.Count > 0, 5000, b));
        Assert.Equal("Solo: there are no bots on your side to tell.", na[0]);

        PassTicks(a, 12, b);   // orders come at most every 0.3 s
        a.Order(BotOrderKind.Trade, a.Predicted.Pos, b.MyId);
        Assert.True(ServerHarness.Pump(a, _ => na.Count > 1 && nb.Count > 0, 5000, b));
        Assert.Equal("Asked Bert to trade.", na[1]);
        Assert.StartsWith("Anna wants to trade.", nb[0]);
        b.Order(BotOrderKind.Trade, b.Predicted.Pos, a.MyId);   // asking back accepts
        Assert.True(ServerHarness.Pump(a, _ => a.LootEntity != 0 && a.LootEntity == b.LootEntity, 5000, b));
        Assert.StartsWith("Trade  |  top row: Anna", a.LootName);
        Assert.Equal(12, b.Loot.Length);
    }

    [Fact]
    public void MarkerReachesTheTeamOnly()
    {
        using var h = new ServerHarness(setup: c => c.Mode = "duo");
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        var c = h.Connect("Cleo", InGame);
        a.LobbyOp(LobbyOp.JoinTeam, 0); b.LobbyOp(LobbyOp.JoinTeam, 0); c.LobbyOp(LobbyOp.JoinTeam, 1);
        Assert.True(ServerHarness.Pump(a, _ => new[] { a, b, c }.All(x => x.Roster.Values.Count(e => e.Team >= 0) == 3), 5000, b, c));
        var placed = new List<ushort>();
        b.MarkerPlaced += placed.Add;
        c.MarkerPlaced += placed.Add;
        a.SetMarker(new Vector3(100, 5, -50));
        Assert.True(ServerHarness.Pump(a, _ => b.Markers.ContainsKey(a.MyId), 5000, b, c));
        Assert.Equal(new Vector3(100, 5, -50), b.Markers[a.MyId]);
        Assert.Equal([a.MyId], placed);
        Assert.Empty(c.Markers);
        a.SetMarker(null);   // cleared for the teammate too
        Assert.True(ServerHarness.Pump(a, _ => !b.Markers.ContainsKey(a.MyId), 5000, b, c));
    }

    [Fact]
    public void ChatReachesEveryoneAndTeamChatOnlyTheTeam()
    {
        using var h = new ServerHarness(setup: c => c.Mode = "duo");
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        a.LobbyOp(LobbyOp.JoinTeam, 0); b.LobbyOp(LobbyOp.JoinTeam, 1);
        Assert.True(ServerHarness.Pump(a, s => s.Roster.Values.Count(e => e.Team >= 0) == 2 && s.Last?.Tick > 60, 5000, b));
        var heardA = new List<(ushort, string, bool)>();
        var heardB = new List<(ushort, string, bool)>();
        a.GameEventReceived += e => { if (e.Kind == EvKind.Chat) heardA.Add((e.A, e.Text, e.Flags == 1)); };
        b.GameEventReceived += e => { if (e.Kind == EvKind.Chat) heardB.Add((e.A, e.Text, e.Flags == 1)); };
        a.Chat("team only", team: true);
        a.Chat("hello all", team: false);
        Assert.True(ServerHarness.Pump(b, _ => heardB.Count > 0 && heardA.Count > 1, 5000, a));
        Assert.Equal([(a.MyId, "team only", true), (a.MyId, "hello all", false)], heardA);
        Assert.Equal([(a.MyId, "hello all", false)], heardB);
        var notes = Notices(a);
        for (int i = 0; i < 6; i++) a.Chat("spam " + i, team: false);   // more than the five at once
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 0, 5000, b));
        Assert.Equal("You are sending messages too fast.", notes[0]);
    }

    [Fact]
    public void VoiceReachesAPlayerInRangeAndABadPacketNobody()
    {
        using var h = new ServerHarness();
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        var c = h.Connect("Cleo", InGame);
        StartOnFoot(h, a, b, c);   // in the lobby a player is kept on the lobby spot
        Assert.Equal("teleported", h.Command($"tp {c.MyId} 300 300"));   // far beyond the 60 m
        Assert.True(ServerHarness.Pump(c, s => s.Last?.Self.Pos.X > 250, 5000, a, b));
        var heard = new List<(ushort From, ushort Seq, byte[] Data)>();
        b.VoiceReceived += (f, q, d) => heard.Add((f, q, d));
        c.VoiceReceived += (f, q, d) => heard.Add((0, q, d));
        a.SendVoice(7, new byte[10]);   // not one codec block: dropped
        var block = Enumerable.Range(0, 243).Select(i => (byte)i).ToArray();
        a.SendVoice(8, block);
        Assert.True(ServerHarness.Pump(b, _ => heard.Count > 0, 5000, a, c));
        ServerHarness.Pump(b, _ => false, 300, a, c);
        Assert.Single(heard);
        Assert.Equal(a.MyId, heard[0].From);
        Assert.Equal(8, heard[0].Seq);
        Assert.Equal(block, heard[0].Data);
    }

    [Fact]
    public void SkinsTattoosAndSkinPacksReachTheOthers()
    {
        using var h = new ServerHarness();
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        Assert.True(ServerHarness.Pump(a, s => s.Last?.Tick > 60, 5000, b));   // past the 1.5 s between skin changes
        ushort rock = ItemDefs.Get("rock")!.Id;
        var pack = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
        a.MySkins[rock] = 4242;
        a.SkinPackProvider = id => id == 4242 ? pack : null;
        a.SendSkins();
        Assert.True(ServerHarness.Pump(b, s => s.SkinOf(a.MyId, rock) == 4242, 5000, a));

        var tattoo = Enumerable.Range(0, 30000).Select(i => (byte)(i * 3)).ToArray();
        a.MyTattoos[1] = tattoo;
        a.SendTattoos();
        Assert.True(ServerHarness.Pump(b, s => s.TattooOf(a.MyId, 1) != null, 5000, a));
        Assert.Equal(tattoo, b.TattooOf(a.MyId, 1));

        // Someone who comes in afterwards gets what is worn.
        var c = h.Connect("Cleo", s => InGame(s) && s.TattooOf(a.MyId, 1) != null, 10000);
        Assert.Equal(4242u, c.SkinOf(a.MyId, rock));
        Assert.Equal(tattoo, c.TattooOf(a.MyId, 1));

        // Bert has no pack for the skin: the server asks Anna for it and hands it on.
        byte[]? got = null;
        b.SkinPackReceived += (id, data) => { if (id == 4242) got = data; };
        b.WantSkinPack(4242);
        Assert.True(ServerHarness.Pump(b, _ => got != null, 5000, a));
        Assert.Equal(pack, got);
    }

    [Fact]
    public void TheDeadSpectateTheLiving()
    {
        using var h = new ServerHarness();
        var a = h.Connect("Anna", InGame);
        var b = h.Connect("Bert", InGame);
        var c = h.Connect("Cleo", InGame);
        StartOnFoot(h, a, b, c);
        a.Spectate(1);   // alive: nothing to watch
        ServerHarness.Pump(a, _ => false, 300, b, c);
        Assert.Equal(0, a.Spectating);
        Assert.Equal("killed", h.Command($"kill {a.MyId}"));
        // The dead start out watching the first one alive.
        Assert.True(ServerHarness.Pump(a, s => s.Me?.Alive == false && s.Spectating == b.MyId, 5000, b, c));
        a.Spectate(1);
        Assert.True(ServerHarness.Pump(a, s => s.Spectating == c.MyId, 5000, b, c));
        a.Spectate(1);   // round again
        Assert.True(ServerHarness.Pump(a, s => s.Spectating == b.MyId, 5000, b, c));
        a.Spectate(-1);
        Assert.True(ServerHarness.Pump(a, s => s.Spectating == c.MyId, 5000, b, c));
    }

    [Fact]
    public void ComputerStationShowsItsCamerasInTurn()
    {
        // The gas station on this map has a computer station and two CCTV cameras from the shipped monument table.
        using var h = new ServerHarness("outpost.map", cfg => cfg.PlaneSpeed = 100000, OutpostFixture.Write);
        var a = h.Connect("Anna", InGame, setup: s => s.Pool = StringPool.FromLines(File.ReadLines(Path.Combine(h.Dir, "data", "stringpool.txt"))));
        var b = h.Connect("Ben", InGame);
        var seen = new List<GameEvent>();
        a.GameEventReceived += e => { if (e.Kind == EvKind.Station) seen.Add(e); };
        var bens = Notices(b);
        Assert.Equal("starting", h.Command("start now"));
        Assert.Equal("teleported", h.Command($"tp {a.MyId} -154 3"));
        Assert.Equal("teleported", h.Command($"tp {b.MyId} -154 4"));
        NetEntity? station = null;
        Assert.True(ServerHarness.Pump(a, s => s.Last?.Self.Mode == MoveMode.Walk && b.Last?.Self.Mode == MoveMode.Walk
            && (station = s.Entities.Values.FirstOrDefault(e => e.Kind == EntKind.Gadget && e.Sub == (byte)GadgetKind.ComputerStation)) != null, 10000, b));
        a.Use(station!.Id);
        Assert.True(ServerHarness.Pump(a, _ => seen.Count == 1, 5000, b));
        Assert.Equal(1, seen[0].Flags);   // entered, on the first camera
        // the only station on the map takes one user
        b.Use(station.Id);
        Assert.True(ServerHarness.Pump(b, _ => bens.Contains("Someone is using this station."), 5000, a));
        a.Station(1);
        Assert.True(ServerHarness.Pump(a, _ => seen.Count == 2, 5000));
        Assert.Equal(2, seen[1].Flags);   // the second camera
        a.Station(1);
        Assert.True(ServerHarness.Pump(a, _ => seen.Count == 3, 5000));
        Assert.Equal(1, seen[2].Flags);   // round to the first again
        a.Station(3);
        Assert.True(ServerHarness.Pump(a, _ => seen.Count == 4, 5000));
        Assert.Equal(0, seen[3].Flags);   // left
    }

    [Fact]
    public void AdminCommandsNeedThePasswordAndWrongOnesLockOut()
    {
        using var h = new ServerHarness(setup: c => c.AdminPassword = "s3cret");
        var a = h.Connect("Anna", InGame);
        var notes = Notices(a);
        a.Admin("s3cret", "give Anna rock 3");
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 0, 5000));
        Assert.Equal("gave 3 Rock to Anna", notes[0]);
        a.Admin("s3cret", "map ../../elsewhere.map");   // over the network only bare map names
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 1, 5000));
        Assert.StartsWith("over the network: a map's file name only", notes[1]);
        for (int i = 0; i < 6; i++) a.Admin("guess", "status");
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 7, 5000));
        Assert.All(notes.Skip(2), n => Assert.Equal("Admin: wrong password.", n));
        a.Admin("s3cret", "status");   // the sixth wrong one locked the address for 2 s
        Assert.True(ServerHarness.Pump(a, _ => notes.Count > 8, 5000));
        Assert.StartsWith("Admin: too many wrong passwords - try again in", notes[8]);
    }
}
