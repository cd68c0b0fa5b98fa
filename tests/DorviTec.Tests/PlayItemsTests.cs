using System.Globalization;
using System.Numerics;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using Xunit;
using Xunit.Abstractions;

namespace DorviTec.Tests;

/// <summary>One server with one player landed in a running match, shared by the play tests.</summary>
public sealed class PlayFixture : IDisposable
{
    internal readonly ServerHarness H;
    public readonly ClientSession C;
    public readonly List<string> Notices = new();
    public Vector3 Spot;
    public InputCmd Aim;

    public PlayFixture()
    {
        H = new ServerHarness();
        C = H.Connect("Ann", s => s.State == SessionState.InGame);
        C.Notice += n => { lock (Notices) Notices.Add(n); };
        C.InputProvider = () => Aim;
        ServerHarness.Pump(C, _ => false, 500);
        H.Command("start now");
        Assert.True(ServerHarness.Pump(C, s => s.Match.Phase is MatchPhase.Plane or MatchPhase.Playing, 10000));
        // A dry, flat spot near the middle of the island.
        var map = C.Map!;
        for (float r = 0; r < 400 && Spot == default; r += 10)
            for (float a = 0; a < MathF.Tau && Spot == default; a += 0.5f)
            {
                float x = r * MathF.Cos(a), z = r * MathF.Sin(a), y = map.Height(x, z);
                if (y > map.WaterLevel(x, z) + 2 && MathF.Abs(map.Height(x + 4, z) - y) < 0.3f && MathF.Abs(map.Height(x, z + 4) - y) < 0.3f)
                    Spot = new Vector3(x, y, z);
            }
        Tp(Spot);
    }

    public void Tp(Vector3 at) => H.Command(string.Format(CultureInfo.InvariantCulture, "tp {0} {1} {2}", C.MyId, at.X, at.Z));
    public string Cmd(string line) => H.Command(line.Replace("$me", C.MyId.ToString()));
    public bool Pump(Func<ClientSession, bool> done, int ms = 5000) => ServerHarness.Pump(C, done, ms);
    public int Count(ushort def) => C.Main.Concat(C.Belt).Concat(C.Pack).Where(i => i?.DefId == def).Sum(i => i!.Amount);

    /// <summary>Gives an item by its short name and waits until the client's inventory shows it.</summary>
    public void Give(string item, int n)
    {
        var d = ItemDefs.Get(item)!;
        int had = Count(d.Id);
        Cmd($"give $me {item} {n}");
        Assert.True(Pump(_ => Count(d.Id) >= had + n));
    }

    /// <summary>Where the client sees the first stack of this item.</summary>
    public (ContainerId, int) Find(ushort def)
    {
        int i = Array.FindIndex(C.Belt, x => x?.DefId == def);
        return i >= 0 ? (ContainerId.Belt, i) : (ContainerId.Main, Array.FindIndex(C.Main, x => x?.DefId == def));
    }

    /// <summary>Holds the belt slot (the input's slot) until the server has it.</summary>
    public void Hold(int slot)
    {
        Aim.Slot = (byte)slot;
        Pump(_ => false, 300);
    }

    /// <summary>Back on the spot with empty hands, no loot open and no notices.</summary>
    public void Fresh()
    {
        if (C.LootEntity != 0) C.CloseLoot();
        Aim = default;
        Tp(Spot);
        for (int i = 0; i < C.Main.Length; i++) if (C.Main[i] != null) C.Drop(ContainerId.Main, i, 0);
        for (int i = 0; i < C.Belt.Length; i++) if (C.Belt[i] != null) C.Drop(ContainerId.Belt, i, 0);
        Assert.True(Pump(s => s.Main.All(i => i == null) && s.Belt.All(i => i == null)));
        lock (Notices) Notices.Clear();
    }

    public bool WaitNotice(string text) => Pump(_ => { lock (Notices) return Notices.Contains(text); });

    public void Dispose() => H.Dispose();
}

public class PlayItemsTests : IClassFixture<PlayFixture>
{
    readonly ITestOutputHelper _out;
    readonly PlayFixture F;
    readonly ClientSession C;
    public PlayItemsTests(PlayFixture f, ITestOutputHelper o) { F = f; C = f.C; _out = o; F.Fresh(); }

    /// <summary>The newest entity of this kind within 6 m, seen by the client.</summary>
    NetEntity? Near(EntKind k, Func<NetEntity, bool>? also = null)
        => C.Entities.Values.Where(e => e.Kind == k && Vector3.Distance(e.Pos, C.Predicted.Pos) < 6 && (also?.Invoke(e) ?? true))
            .OrderByDescending(e => e.Id).FirstOrDefault();

    NetEntity OpenCrate()
    {
        F.Cmd("crate $me");
        NetEntity? crate = null;
        Assert.True(F.Pump(_ => (crate = Near(EntKind.Container, e => e.Sub == (byte)LootKind.Airdrop)) != null));
        C.Use(crate!.Id);
        Assert.True(F.Pump(s => s.LootEntity == crate.Id && s.Loot.Any(i => i != null)));
        return crate;
    }

    [Fact]
    public void UseOpensCrateAndCloseLootClosesIt()
    {
        var crate = OpenCrate();
        Assert.Equal("Supply Drop", C.LootName);
        bool closed = false;
        C.LootChanged += () => closed |= C.LootEntity == 0;
        C.CloseLoot();
        // The server's ContainerClosed reaches the client, and a second Use opens it again.
        Assert.True(F.Pump(_ => closed));
        C.Use(crate.Id);
        Assert.True(F.Pump(s => s.LootEntity == crate.Id));
    }

    [Fact]
    public void UseFromAfarIsRefused()
    {
        F.Cmd("crate $me");
        NetEntity? crate = null;
        Assert.True(F.Pump(_ => (crate = Near(EntKind.Container, e => e.Sub == (byte)LootKind.Airdrop)) != null));
        F.Tp(F.Spot + new Vector3(20, 0, 0));
        Assert.True(F.Pump(s => Vector3.Distance(s.Predicted.Pos, F.Spot) > 15));
        C.Use(crate!.Id);
        Assert.True(F.WaitNotice("Too far away."));
        Assert.Equal(0u, C.LootEntity);
    }

    [Fact]
    public void InvMoveTakesFromLootIntoTheInventory()
    {
        OpenCrate();
        int slot = Array.FindIndex(C.Loot, i => i != null);
        var it = C.Loot[slot]!;
        int had = F.Count(it.DefId);
        C.MoveItem(ContainerId.Loot, slot, ContainerId.Main, 255, 0);
        Assert.True(F.Pump(s => s.Loot[slot] == null && F.Count(it.DefId) == had + it.Amount));
    }

    [Fact]
    public void InvMoveBetweenMainAndBelt()
    {
        F.Give("wood", 50);
        int from = Array.FindIndex(C.Main, i => i?.DefId == 400);
        int to = Array.FindIndex(C.Belt, i => i == null);
        C.MoveItem(ContainerId.Main, from, ContainerId.Belt, to, 20);
        Assert.True(F.Pump(s => s.Belt[to]?.DefId == 400 && s.Belt[to]!.Amount == 20 && s.Main[from]!.Amount == 30));
    }

    [Fact]
    public void DropThenUsePicksItBackUp()
    {
        F.Give("stones", 30);
        int slot = Array.FindIndex(C.Main, i => i?.DefId == 401);
        NetEntity? dropped = null;
        C.EntitySpawned += e => { if (e.Kind == EntKind.WorldItem && e.Def == 401) dropped = e; };
        C.Drop(ContainerId.Main, slot, 10);
        Assert.True(F.Pump(s => dropped != null && F.Count(401) == 20));
        bool gone = false;
        C.EntityDestroyed += e => gone |= e.Id == dropped!.Id;
        C.Use(dropped!.Id);
        Assert.True(F.Pump(s => gone && F.Count(401) == 30));
    }

    [Fact]
    public void ItemActionEatsOneMedical()
    {
        F.Give("bandage", 3);
        var (c, slot) = F.Find(300);
        C.ItemAction(c, slot, 1);
        Assert.True(F.Pump(s => F.Count(300) == 2));
    }

    [Fact]
    public void ItemActionSplitsAStack()
    {
        F.Give("wood", 40);
        C.ItemAction(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == 400), 3);
        Assert.True(F.Pump(s => s.Main.Count(i => i?.DefId == 400 && i.Amount == 20) == 2));
    }

    [Fact]
    public void ItemActionUnloadsAGun()
    {
        F.Give("pistol.revolver", 1);
        int slot = Array.FindIndex(C.Belt, i => i?.DefId == 30);
        Assert.Equal(8, C.Belt[slot]!.Ammo);
        C.ItemAction(ContainerId.Belt, slot, 2);
        Assert.True(F.Pump(s => s.Belt[slot]?.Ammo == 0 && F.Count(101) == 8));
    }

    [Fact]
    public void ModAttachRefusesWhatIsNoAttachment()
    {
        F.Give("pistol.revolver", 1);
        F.Give("wood", 5);
        C.ModAttach(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == 400), ContainerId.Belt, Array.FindIndex(C.Belt, i => i?.DefId == 30));
        Assert.True(F.WaitNotice("That isn't a weapon attachment."));
        Assert.Equal(5, F.Count(400));
    }

    [Fact]
    public void AmmoPickSwitchesTheLoadedRound()
    {
        F.Give("pistol.revolver", 1);
        int slot = Array.FindIndex(C.Belt, i => i?.DefId == 30);
        F.Hold(slot);
        C.AmmoPick(108);
        Assert.True(F.WaitNotice("You have no HV Pistol Ammo."));
        F.Give("ammo.pistol.hv", 20);
        C.AmmoPick(108);
        // The plain rounds come out into the pocket and the gun now takes HV rounds.
        Assert.True(F.Pump(s => s.Belt[slot]?.AmmoDef == 108 && F.Count(101) == 8));
    }

    [Fact]
    public void CraftRefusesWhatHasNoRecipe()
    {
        C.Craft(400, 1);
        Assert.True(F.WaitNotice("That can't be crafted."));
    }
}
