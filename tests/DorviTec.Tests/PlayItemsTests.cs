using System.Globalization;
using System.Numerics;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using Xunit;

namespace DorviTec.Tests;

/// <summary>One server with one player landed in a running match, shared by the play tests.</summary>
public class PlayFixture : IDisposable
{
    internal readonly ServerHarness H;
    public readonly ClientSession C;
    public readonly List<string> Notices = new();
    public Vector3 Spot;
    public InputCmd Aim;

    /// <summary>Other players' sessions, polled along with ours.</summary>
    public readonly List<ClientSession> Others = new();

    public PlayFixture() : this(new ServerHarness(), null) { }

    private protected PlayFixture(ServerHarness h, StringPool? pool, Action<PlayFixture>? beforeStart = null)
    {
        H = h;
        C = H.Connect("Ann", s => s.State == SessionState.InGame, setup: s =>
        {
            s.Pool = pool;
            s.MapCacheDir = Directory.CreateDirectory(Path.Combine(h.Dir, "client")).FullName;
        });
        C.Notice += n => { lock (Notices) Notices.Add(n); };
        C.InputProvider = () => Aim;
        // The world is built (as the example client says): otherwise for 90 s the server's rules for
        // players still loading parachute us back into a safe zone.
        C.LobbyOp(LobbyOp.WorldLoaded);
        beforeStart?.Invoke(this);
        ServerHarness.Pump(C, _ => false, 500, Others.ToArray());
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
    public bool Pump(Func<ClientSession, bool> done, int ms = 5000) => ServerHarness.Pump(C, done, ms, Others.ToArray());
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

    /// <summary>Sends the action each second until done holds: in the server's first 15 s every piece
    /// still counts as recently damaged, and the hammer is refused.</summary>
    public void Retry(Action act, Func<ClientSession, bool> done)
    {
        for (int i = 0; i < 30; i++) { act(); if (Pump(done, 1000)) return; }
        Expect(done, 0);
    }

    /// <summary>Turns the view (the input's yaw and pitch) onto a point.</summary>
    public void AimAt(Vector3 at)
    {
        var d = Vector3.Normalize(at - C.EyePos);
        Aim.Yaw = MathF.Atan2(-d.X, -d.Z);
        Aim.Pitch = MathF.Asin(d.Y);
    }

    /// <summary>Holds the belt slot (the input's slot) until the server has it.</summary>
    public void Hold(int slot)
    {
        Aim.Slot = (byte)slot;
        Pump(_ => false, 300);
        Applied();
    }

    /// <summary>Back on the spot with empty hands, no loot open and no notices.</summary>
    public void Fresh()
    {
        if (C.LootEntity != 0) C.CloseLoot();
        Aim = default;
        Tp(Spot);
        // The server has our new (default) view before anything is dropped in front of us.
        Pump(_ => false, 200);
        Applied();
        for (int i = 0; i < C.Main.Length; i++) if (C.Main[i] != null) C.Drop(ContainerId.Main, i, 0);
        for (int i = 0; i < C.Belt.Length; i++) if (C.Belt[i] != null) C.Drop(ContainerId.Belt, i, 0);
        Assert.True(Pump(s => s.Main.All(i => i == null) && s.Belt.All(i => i == null)));
        lock (Notices) Notices.Clear();
    }

    public bool Saw(string text) { lock (Notices) return Notices.Contains(text); }

    /// <summary>Pumps until the server has applied every input sent so far: it runs queued inputs after
    /// the messages of its tick, so an older input would otherwise land after a message sent next.</summary>
    public void Applied()
    {
        uint seq = C.LastInput.Seq;
        Expect(s => s.Last != null && s.Last.LastSeq >= seq);
    }

    /// <summary>Pumps until done holds; fails with the notices seen so far.</summary>
    public void Expect(Func<ClientSession, bool> done, int ms = 5000)
    {
        if (!Pump(done, ms)) lock (Notices) Assert.Fail("notices: " + string.Join(" | ", Notices) + "; near: "
            + string.Join(", ", C.Entities.Values.Where(e => Vector3.Distance(e.Pos, C.Predicted.Pos) < 8).Select(e => $"{e.Kind}{e.Def} {e.Pos}")));
    }

    NetEntity? _foundation, _door, _lockedDoor;
    public int HouseWood;
    public readonly List<string> LockNotices = new();

    /// <summary>A foundation behind the spot with a doorway on its near edge and a wooden door in it, built once.</summary>
    public (NetEntity Foundation, NetEntity Door) House()
    {
        if (_door != null) return (_foundation!, _door);
        Give("building.planner", 1);
        Give("wood", 200);
        Hold(Find(7).Item2);
        var made = new List<NetEntity>();
        Action<NetEntity> seen = e => made.Add(e);
        C.EntitySpawned += seen;
        Aim.Yaw = MathF.PI; Aim.Pitch = -0.5f;
        Pump(_ => false, 600);
        Applied();
        C.Build(BlockType.Foundation, 0);
        Expect(_ => (_foundation = made.FirstOrDefault(e => e.Type == BlockType.Foundation)) != null);
        Aim.Pitch = -0.3f;
        Pump(_ => false, 300);
        Applied();
        C.Build(BlockType.Doorway, 0);
        NetEntity? doorway = null;
        Expect(_ => (doorway = made.FirstOrDefault(e => e.Type == BlockType.Doorway)) != null);
        HouseWood = 200 - Count(400);
        Give("door.hinged.wood", 1);
        Hold(Find(520).Item2);
        var blk = C.Buildings.Blocks[doorway!.Id];
        AimAt(C.Buildings.Buildings[blk.Building].ToWorld(BuildGeo.EdgeLocal(blk)) + new Vector3(0, 2.6f, 0));
        Pump(_ => false, 300);
        Applied();
        C.Deploy(Find(520).Item2, 0);
        Expect(_ => (_door = made.FirstOrDefault(e => e.Def == 520)) != null);
        C.EntitySpawned -= seen;
        Fresh();
        return (_foundation!, _door!);
    }

    /// <summary>The house door with a code lock set to 1234, placed once.</summary>
    public NetEntity LockedDoor()
    {
        if (_lockedDoor != null) return _lockedDoor;
        var (_, door) = House();
        Give("lock.code", 1);
        var (_, slot) = Find(551);
        (uint Door, bool Set)? prompt = null;
        C.LockPrompt += (d, set) => prompt = (d, set);
        C.LockPlace(door.Id, slot);
        Expect(_ => prompt == (door.Id, true) && Count(551) == 0);
        C.LockCode(door.Id, "1234", true);
        Expect(_ => { lock (Notices) return Notices.Any(n => n.StartsWith("Code set: 1234.")); });
        lock (Notices) LockNotices.AddRange(Notices);
        return _lockedDoor = door;
    }

    public void Dispose() => H.Dispose();
}

public class PlayItemsTests : IClassFixture<PlayFixture>
{
    readonly PlayFixture F;
    readonly ClientSession C;
    public PlayItemsTests(PlayFixture f) { F = f; C = f.C; F.Fresh(); }

    /// <summary>The newest entity of this kind within 6 m, seen by the client.</summary>
    NetEntity? Near(EntKind k, Func<NetEntity, bool>? also = null)
        => C.Entities.Values.Where(e => e.Kind == k && Vector3.Distance(e.Pos, C.Predicted.Pos) < 6 && (also?.Invoke(e) ?? true))
            .OrderByDescending(e => e.Id).FirstOrDefault();

    NetEntity OpenCrate()
    {
        F.Cmd("crate $me");
        NetEntity? crate = null;
        F.Expect(_ => (crate = Near(EntKind.Container, e => e.Sub == (byte)LootKind.Airdrop)) != null);
        C.Use(crate!.Id);
        F.Expect(s => s.LootEntity == crate.Id && s.Loot.Any(i => i != null));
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
        F.Expect(_ => closed);
        C.Use(crate.Id);
        F.Expect(s => s.LootEntity == crate.Id);
    }

    [Fact]
    public void UseFromAfarIsRefused()
    {
        F.Cmd("crate $me");
        NetEntity? crate = null;
        F.Expect(_ => (crate = Near(EntKind.Container, e => e.Sub == (byte)LootKind.Airdrop)) != null);
        F.Tp(F.Spot + new Vector3(20, 0, 0));
        F.Expect(s => Vector3.Distance(s.Predicted.Pos, F.Spot) > 15);
        C.Use(crate!.Id);
        F.Expect(_ => F.Saw("Too far away."));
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
        F.Expect(s => s.Loot[slot] == null && F.Count(it.DefId) == had + it.Amount);
    }

    [Fact]
    public void InvMoveBetweenMainAndBelt()
    {
        F.Give("wood", 50);
        int from = Array.FindIndex(C.Main, i => i?.DefId == 400);
        int to = Array.FindIndex(C.Belt, i => i == null);
        C.MoveItem(ContainerId.Main, from, ContainerId.Belt, to, 20);
        F.Expect(s => s.Belt[to]?.DefId == 400 && s.Belt[to]!.Amount == 20 && s.Main[from]!.Amount == 30);
    }

    [Fact]
    public void DropThenUsePicksItBackUp()
    {
        F.Give("stones", 30);
        int slot = Array.FindIndex(C.Main, i => i?.DefId == 401);
        NetEntity? dropped = null;
        C.EntitySpawned += e => { if (e.Kind == EntKind.WorldItem && e.Def == 401) dropped = e; };
        C.Drop(ContainerId.Main, slot, 10);
        F.Expect(s => dropped != null && F.Count(401) == 20);
        bool gone = false;
        C.EntityDestroyed += e => gone |= e.Id == dropped!.Id;
        C.Use(dropped!.Id);
        F.Expect(s => gone && F.Count(401) == 30);
    }

    [Fact]
    public void ItemActionEatsOneMedicalOrFood()
    {
        F.Give("bandage", 3);
        var (c, slot) = F.Find(300);
        C.ItemAction(c, slot, 1);
        F.Expect(s => F.Count(300) == 2);
        F.Cmd("fix food $me 100 100");
        F.Expect(s => s.Calories < 101);
        F.Give("apple", 3);
        (c, slot) = F.Find(310);
        // Retried past the cooldown that the bandage started.
        F.Retry(() => C.ItemAction(c, slot, 1), s => F.Count(310) == 2 && s.Calories > 120);
    }

    [Fact]
    public void ItemActionSplitsAStack()
    {
        F.Give("wood", 40);
        C.ItemAction(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == 400), 3);
        F.Expect(s => s.Main.Count(i => i?.DefId == 400 && i.Amount == 20) == 2);
    }

    [Fact]
    public void ItemActionUnloadsAGun()
    {
        F.Give("pistol.revolver", 1);
        int slot = Array.FindIndex(C.Belt, i => i?.DefId == 30);
        Assert.Equal(8, C.Belt[slot]!.Ammo);
        C.ItemAction(ContainerId.Belt, slot, 2);
        F.Expect(s => s.Belt[slot]?.Ammo == 0 && F.Count(101) == 8);
    }

    [Fact]
    public void ModAttachRefusesWhatIsNoAttachment()
    {
        F.Give("pistol.revolver", 1);
        F.Give("wood", 5);
        C.ModAttach(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == 400), ContainerId.Belt, Array.FindIndex(C.Belt, i => i?.DefId == 30));
        F.Expect(_ => F.Saw("That isn't a weapon attachment."));
        Assert.Equal(5, F.Count(400));
    }

    [Fact]
    public void ModAttachFitsASightAndModDetachTakesItOff()
    {
        F.Give("pistol.revolver", 1);
        F.Give("weapon.mod.simplesight", 2);
        ushort sight = ItemDefs.Get("weapon.mod.simplesight")!.Id;
        int gun = Array.FindIndex(C.Belt, i => i?.DefId == 30);
        C.ModAttach(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == sight), ContainerId.Belt, gun);
        F.Expect(s => s.Belt[gun]?.Mods is [var m] && m == sight && F.Count(sight) == 1);
        // The sight slot is taken: the second sight stays in the pocket.
        C.ModAttach(ContainerId.Main, Array.FindIndex(C.Main, i => i?.DefId == sight), ContainerId.Belt, gun);
        F.Expect(_ => F.Saw("The Revolver already has Simple Handmade Sight there."));
        C.ModDetach(ContainerId.Belt, gun, 0);
        F.Expect(s => s.Belt[gun]?.DefId == 30 && s.Belt[gun]!.Mods == null && F.Count(sight) == 2);
    }

    [Fact]
    public void AmmoPickSwitchesTheLoadedRound()
    {
        F.Give("pistol.revolver", 1);
        int slot = Array.FindIndex(C.Belt, i => i?.DefId == 30);
        F.Hold(slot);
        C.AmmoPick(108);
        F.Expect(_ => F.Saw("You have no HV Pistol Ammo."));
        F.Give("ammo.pistol.hv", 20);
        C.AmmoPick(108);
        // The plain rounds come out into the pocket and the gun now takes HV rounds.
        F.Expect(s => s.Belt[slot]?.AmmoDef == 108 && F.Count(101) == 8);
    }

    [Fact]
    public void CraftMakesTheItemFromItsIngredients()
    {
        C.Craft(543, 1);
        F.Expect(_ => F.Saw("Camp Fire: missing 100 Wood."));
        F.Give("wood", 100);
        C.Craft(543, 1);
        F.Expect(_ => F.Count(400) == 0);
        F.Expect(_ => F.Saw("Crafted Camp Fire") && F.Count(543) == 1);
    }

    [Fact]
    public void CraftRefusesWhatHasNoRecipe()
    {
        C.Craft(400, 1);
        F.Expect(_ => F.Saw("That can't be crafted."));
    }
}

public class PlayBuildTests : IClassFixture<PlayFixture>
{
    readonly PlayFixture F;
    readonly ClientSession C;
    public PlayBuildTests(PlayFixture f) { F = f; C = f.C; F.Fresh(); }

    /// <summary>Builds a piece on the house foundation's edge nearest this offset from its centre and returns it.</summary>
    NetEntity BuildOnEdge(BlockType t, Vector3 offset)
    {
        var (found, _) = F.House();
        F.Give("building.planner", 1);
        F.Give("wood", 100);
        F.Hold(F.Find(7).Item2);
        F.AimAt(found.Pos + offset + new Vector3(0, 0.1f, 0));
        NetEntity? made = null;
        C.EntitySpawned += e => { if (e.Kind == EntKind.Block && e.Type == t) made = e; };
        F.Pump(_ => false, 300);
        F.Applied();
        C.Build(t, 0);
        F.Expect(_ => made != null);
        return made!;
    }

    [Fact]
    public void BuildPlacesAFoundationAndADoorway()
    {
        var (found, door) = F.House();
        Assert.Equal(BlockType.Foundation, found.Type);
        Assert.Contains(C.Entities.Values, e => e.Type == BlockType.Doorway && e.Ref == found.Ref);
        Assert.Equal(85, F.HouseWood);      // 50 for the foundation, 35 for the doorway
    }

    [Fact]
    public void DeployHangsADoorThatUseOpens()
    {
        var (_, door) = F.House();
        Assert.Equal(520, door.Def);
        byte was = C.Entities[door.Id].State;
        C.Use(door.Id);
        F.Expect(s => s.Entities[door.Id].State != was);
    }

    [Fact]
    public void DeployPlacesABoxThatOpensAndTheHammerTakesBackEmpty()
    {
        F.Give("box.wooden", 1);
        F.Hold(F.Find(510).Item2);
        F.AimAt(F.Spot + new Vector3(2, 0, 0));
        NetEntity? box = null;
        C.EntitySpawned += e => { if (e.Kind == EntKind.Deployable && e.Def == 510) box = e; };
        F.Pump(_ => false, 300);
        F.Applied();
        C.Deploy(F.Find(510).Item2, 0);
        F.Expect(_ => box != null && F.Count(510) == 0);
        C.Use(box!.Id);
        F.Expect(s => s.LootEntity == box.Id && s.Loot.Length > 0);
        // A box with something in it stays; emptied, the hammer picks it back up.
        F.Give("wood", 10);
        var (c, slot) = F.Find(400);
        C.MoveItem(c, slot, ContainerId.Loot, 0, 0);
        F.Expect(s => s.Loot[0]?.DefId == 400);
        F.Give("hammer", 1);
        F.Hold(F.Find(6).Item2);
        C.Demolish(box.Id);
        F.Expect(_ => F.Saw("Empty it first."));
        C.MoveItem(ContainerId.Loot, 0, ContainerId.Main, 255, 0);
        F.Expect(s => s.Loot[0] == null);
        C.Demolish(box.Id);
        F.Expect(s => !s.Entities.ContainsKey(box.Id) && F.Count(510) == 1);
    }

    [Fact]
    public void RecyclerToggleLightsAnOpenRefinery()
    {
        // The loot panel's switch runs whatever machine is open; Rust's recyclers stand only in monuments.
        F.Give("small.oil.refinery", 1);
        F.Hold(F.Find(542).Item2);
        F.AimAt(F.Spot + new Vector3(-2.2f, 0, 0));
        NetEntity? refinery = null;
        C.EntitySpawned += e => { if (e.Def == 542) refinery = e; };
        F.Pump(_ => false, 300);
        F.Applied();
        C.Deploy(F.Find(542).Item2, 0);
        F.Expect(_ => refinery != null);
        C.Use(refinery!.Id);
        F.Expect(s => s.LootEntity == refinery.Id);
        C.RecyclerToggle();
        F.Expect(_ => F.Saw("The refinery needs wood to burn."));
        F.Give("wood", 50);
        var (c, slot) = F.Find(400);
        C.MoveItem(c, slot, ContainerId.Loot, 0, 0);
        F.Expect(s => s.Loot[0]?.DefId == 400);
        C.RecyclerToggle();
        F.Expect(s => s.Entities[refinery.Id].State == 3);
    }

    [Fact]
    public void UpgradeRaisesTheGradeAndWantsItsCost()
    {
        var (found, _) = F.House();
        F.Give("hammer", 1);
        F.Give("wood", 300);
        F.Hold(F.Find(6).Item2);
        F.AimAt(found.Pos);
        F.Retry(() => C.Upgrade(found.Id, Grade.Stone), _ => F.Saw("Need 300 Stones."));
        C.Upgrade(found.Id, Grade.Wood);
        F.Expect(s => s.Entities[found.Id].Grade == Grade.Wood && F.Count(400) == 100);
    }

    [Fact]
    public void RotateTurnsAWall()
    {
        var wall = BuildOnEdge(BlockType.Wall, new Vector3(1.2f, 0, 0));
        F.Give("hammer", 1);
        F.Hold(F.Find(6).Item2);
        byte rot = wall.Rot;
        F.Retry(() => C.Rotate(wall.Id), s => s.Entities[wall.Id].Rot == (rot ^ 2));
    }

    [Fact]
    public void DemolishTakesAPieceDownWithARefund()
    {
        var low = BuildOnEdge(BlockType.LowWall, new Vector3(-1.2f, 0, 0));
        F.Give("hammer", 1);
        F.Hold(F.Find(6).Item2);
        int wood = F.Count(400);
        bool gone = false;
        C.EntityDestroyed += e => gone |= e.Id == low.Id;
        C.Demolish(low.Id);
        F.Expect(_ => gone && F.Count(400) > wood);
    }

    [Fact]
    public void LockPlaceAsksForTheCodeAndLockCodeSetsIt()
    {
        var door = F.LockedDoor();
        Assert.Contains("Code set: 1234. Anyone else must enter it to open this door.", F.LockNotices);
        // The code's setter still opens it.
        byte was = C.Entities[door.Id].State;
        C.Use(door.Id);
        F.Expect(s => s.Entities[door.Id].State != was);
    }

    [Fact]
    public void WrongOrMalformedLockCodeIsAnswered()
    {
        var door = F.LockedDoor();
        C.LockCode(door.Id, "12", false);
        F.Expect(_ => F.Saw("The code is four digits."));
        float hp = C.Health;
        C.LockCode(door.Id, "9999", false);
        F.Expect(_ => F.Saw("Wrong code."));
        F.Expect(s => s.Health < hp);
        F.Cmd("heal $me");
    }
}


/// <summary>A flat file map with an Outpost (a safe zone with its workbench, repair bench and shop);
/// the plane is over at once, so the match is playing.</summary>
public sealed class OutpostFixture : PlayFixture
{
    const string Prefab = "assets/bundled/prefabs/autospawn/monument/medium/compound.prefab";
    // A gas station out of the safe zone, with the recycler and the computer station the shipped monument table gives it.
    const string Station = "assets/bundled/prefabs/autospawn/monument/small/gas_station_1.prefab";
    public static readonly Vector3 StationAt = new(-150, 10, 0);

    public ClientSession Bob => Others[0];
    public ClientSession Cy => Others[1];

    // Bob and Cy play in Ann's team, so the match goes on while one of them is down or dead.
    public OutpostFixture() : base(new ServerHarness("outpost.map", cfg => { cfg.PlaneSpeed = 100000; cfg.Mode = "quad"; cfg.SafeZoneRearm = 0; }, Write),
        StringPool.FromLines(new[] { "1 - " + Prefab, "2 - " + Station }), f =>
        {
            f.Others.Add(f.H.Connect("Bob", s => s.State == SessionState.InGame));
            f.Others.Add(f.H.Connect("Cy", s => s.State == SessionState.InGame));
            f.C.LobbyOp(LobbyOp.JoinTeam, 0);
            foreach (var o in f.Others) { o.LobbyOp(LobbyOp.WorldLoaded); o.LobbyOp(LobbyOp.JoinTeam, 0); }
        })
    {
        // Outside the safe zone, where building is allowed.
        Spot = new Vector3(0, 10, -150);
        Tp(Spot);
    }

    internal static void Write(string dir)
    {
        const int res = 129;
        // 10 m above the sea everywhere.
        short[] heights = Enumerable.Repeat((short)16711, res * res).ToArray();
        var w = new RalleRex.MapIO.WorldData { size = 512 };
        w.maps.Add(new RalleRex.MapIO.MapData { name = "terrain", data = System.Runtime.InteropServices.MemoryMarshal.AsBytes(heights.AsSpan()).ToArray() });
        w.prefabs.Add(new RalleRex.MapIO.PrefabData
        {
            category = "Monument", id = 1,
            position = new RalleRex.MapIO.VectorData { y = 10f },
            rotation = new RalleRex.MapIO.VectorData(), scale = new RalleRex.MapIO.VectorData { x = 1f, y = 1f, z = 1f },
        });
        w.prefabs.Add(new RalleRex.MapIO.PrefabData
        {
            category = "Monument", id = 2,
            position = new RalleRex.MapIO.VectorData { x = StationAt.X, y = StationAt.Y, z = StationAt.Z },
            rotation = new RalleRex.MapIO.VectorData(), scale = new RalleRex.MapIO.VectorData { x = 1f, y = 1f, z = 1f },
        });
        MapFileWriter.Write(Path.Combine(dir, "outpost.map"), w);
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "stringpool.txt"), "1 - " + Prefab + "\n2 - " + Station + "\n");
    }

    /// <summary>Goes to the outpost and returns the nearest entity that matches.</summary>
    public NetEntity At(Func<NetEntity, bool> which, Vector3? near = null)
    {
        Tp(near ?? new Vector3(0, 0, 8));
        NetEntity? e = null;
        Expect(s => (e = s.Entities.Values.Where(which).OrderBy(x => Vector3.Distance(x.Pos, s.Predicted.Pos)).FirstOrDefault()) != null);
        Tp(e!.Pos + new Vector3(0, 0, -1.5f));
        Expect(s => Vector3.Distance(s.Predicted.Pos, e.Pos) < 2.5f);
        return e;
    }
}

public class PlayOutpostTests : IClassFixture<OutpostFixture>
{
    readonly OutpostFixture F;
    readonly ClientSession C;
    public PlayOutpostTests(OutpostFixture f)
    {
        F = f; C = f.C; F.Fresh();
        // Cy stands again if an earlier test left them downed (vanishing gets a downed player up).
        if (F.Cy.Predicted.Mode == MoveMode.Downed) { F.Cmd($"vanish {F.Cy.MyId} on"); F.Cmd($"vanish {F.Cy.MyId} off"); }
    }

    /// <summary>Teleports Cy and waits until Cy's own client stands there.</summary>
    void CyTo(Vector3 at)
    {
        F.Cmd(string.Format(CultureInfo.InvariantCulture, "tp {0} {1} {2}", F.Cy.MyId, at.X, at.Z));
        F.Expect(_ => Near(F.Cy.Predicted.Pos, at) && F.Cy.Predicted.Mode == MoveMode.Walk);
    }

    static bool Near(Vector3 a, Vector3 b) => Vector2.Distance(new(a.X, a.Z), new(b.X, b.Z)) < 0.6f;

    [Fact]
    public void CallBackHandsASkullToTheShop()
    {
        var shop = F.At(e => e.Kind == EntKind.Shop);
        ushort bob = F.Bob.MyId;
        C.CallBack(shop.Id, bob);
        F.Expect(_ => F.Saw("Bob is still alive."));
        F.Cmd($"kill {bob}");
        C.CallBack(shop.Id, bob);
        F.Expect(_ => F.Saw("You need Bob's skull."));
        F.Cmd($"skull $me {bob}");
        F.Expect(_ => F.Count(700) == 1);
        string? said = null;
        C.GameEventReceived += e => { if (e.Kind == EvKind.Announcement) said = e.Text; };
        C.CallBack(shop.Id, bob);
        // The skull is spent and Bob rides a Chinook back in.
        F.Expect(_ => said == "Ann called Bob back: a Chinook is bringing them to the Outpost" && F.Count(700) == 0);
        Assert.Contains("Bob", F.Cmd("players").Split('\n').Single(l => l.Contains("Bob")));
        Assert.Contains("InPlane", F.Cmd("players").Split('\n').Single(l => l.Contains("Bob")));
    }

    [Fact]
    public void UseOnADownedTeammateRevivesThem()
    {
        ushort cy = F.Cy.MyId;
        F.Tp(new Vector3(0, 0, -20));
        CyTo(new Vector3(1, 0, -20));
        Assert.Contains("Downed", F.Cmd($"down {cy}"));
        F.Expect(_ => F.Cy.Predicted.Mode == MoveMode.Downed);
        // Use aimed at a player (the player flag on the id), then Use held for six seconds (180 inputs);
        // an input from before Use was held would cancel the revive, so the server has them all first.
        F.Aim.Buttons = Buttons.Use;
        F.Applied();
        uint from = C.LastInput.Seq;
        C.Use(0x80000000u | cy);
        // Bounded by the inputs the server applied, not by wall time: a busy server ticks slower.
        F.Pump(s => F.Cy.Predicted.Mode == MoveMode.Walk || s.Last!.LastSeq > from + 300, 20000);
        F.Aim.Buttons = 0;
        Assert.Equal(MoveMode.Walk, F.Cy.Predicted.Mode);
    }

    [Fact]
    public void TradeMovesOffersAndTheSwitchAcceptsIt()
    {
        // Asked from both sides, a trade box opens for both; the loot panel's switch accepts.
        var cy = F.Cy;
        F.Tp(new Vector3(0, 0, -30));
        CyTo(new Vector3(1, 0, -30));
        F.Give("wood", 20);
        F.Expect(s => Near(s.Predicted.Pos, new Vector3(0, 0, -30)));
        C.Order(BotOrderKind.Trade, C.Predicted.Pos, cy.MyId);
        F.Expect(_ => F.Saw("Asked Cy to trade."));
        cy.Order(BotOrderKind.Trade, cy.Predicted.Pos, C.MyId);
        F.Expect(s => s.LootEntity != 0 && cy.LootEntity == s.LootEntity && s.LootName.StartsWith("Trade"));
        var (c, slot) = F.Find(400);
        C.MoveItem(c, slot, ContainerId.Loot, 255, 0);
        F.Expect(s => s.Loot[0]?.DefId == 400 && cy.Loot[0]?.DefId == 400);
        var cyNotices = new List<string>();
        cy.Notice += cyNotices.Add;
        cy.MoveItem(ContainerId.Loot, 0, ContainerId.Main, 255, 0);
        F.Expect(_ => cyNotices.Contains("That is the other player's offer: it is yours once you have both accepted."));
        C.RecyclerToggle();
        F.Expect(s => s.LootName.Contains("(ACCEPTED)"));
        cy.RecyclerToggle();
        F.Expect(s => F.Saw("Trade done.") && s.LootEntity == 0 && cy.Main.Concat(cy.Belt).Any(i => i?.DefId == 400 && i.Amount == 20));
    }

    [Fact]
    public void ATeammateEntersTheCodeOnceToOpen()
    {
        var door = F.LockedDoor();
        var cy = F.Cy;
        // Ann steps back so the two are not pushed apart from one point.
        F.Tp(F.Spot + new Vector3(0, 0, -3));
        CyTo(F.Spot);
        (uint Door, bool Set)? prompt = null;
        cy.LockPrompt += (d, set) => prompt = (d, set);
        byte was = C.Entities[door.Id].State;
        cy.Use(door.Id);
        F.Expect(_ => prompt == (door.Id, false));
        cy.LockCode(door.Id, "1234", false);
        F.Expect(s => s.Entities[door.Id].State != was);
    }

    [Fact]
    public void ShopBuyFromAfarIsRefused()
    {
        var shop = F.At(e => e.Kind == EntKind.Shop);
        F.Tp(shop.Pos + new Vector3(0, 0, -12));
        F.Expect(s => Vector3.Distance(s.Predicted.Pos, shop.Pos) > 10);
        C.ShopBuy(shop.Id, 0);
        F.Expect(_ => F.Saw("Too far from the shop."));
    }

    [Fact]
    public void OneFirePressShootsOnceAndAKickPressKicks()
    {
        F.Give("pistol.revolver", 1);
        var (_, slot) = F.Find(30);
        F.Hold(slot);
        F.Pump(_ => false, 1000);
        F.Aim.Buttons = Buttons.Fire;
        F.Applied();
        F.Aim.Buttons = 0;
        F.Expect(s => s.Belt[slot]?.Ammo == 7);
        F.Pump(_ => false, 1000);
        Assert.Equal(7, C.Belt[slot]!.Ammo);
        // A kick is heard by a player nearby, and leaves the gun loaded.
        var seen = new List<GameEvent>();
        var bob = F.Bob;
        bob.GameEventReceived += e => { if (e.Kind == EvKind.Attack && e.A == C.MyId) seen.Add(e); };
        F.Cmd(string.Format(CultureInfo.InvariantCulture, "tp {0} {1} {2}", bob.MyId, F.Spot.X + 3, F.Spot.Z));
        F.Aim.Buttons = Buttons.Kick;
        F.Expect(_ => seen.Any(e => e.Def == 19));
        F.Aim.Buttons = 0;
        Assert.Equal(7, C.Belt[slot]!.Ammo);
    }

    [Fact]
    public void RecyclerTurnsACampFireBackIntoWood()
    {
        var recycler = F.At(e => e.Kind == EntKind.Container && e.Sub == (byte)LootKind.Recycler, OutpostFixture.StationAt);
        C.Use(recycler.Id);
        F.Expect(s => s.LootEntity == recycler.Id && s.Loot.Length == 12);
        // Wood is not recycled: alone it does not start the recycler, and it stays in its slot.
        F.Give("wood", 3);
        C.MoveItem(F.Find(400).Item1, F.Find(400).Item2, ContainerId.Loot, 1, 0);
        F.Expect(s => s.Loot[1]?.Amount == 3);
        C.RecyclerToggle();
        F.Pump(_ => false, 500);
        Assert.NotEqual(3, C.Entities[recycler.Id].State);
        F.Give("campfire", 1);
        var (c, slot) = F.Find(543);
        C.MoveItem(c, slot, ContainerId.Loot, 0, 0);
        F.Expect(s => s.Loot[0]?.DefId == 543);
        C.RecyclerToggle();
        // Half the 100 wood of its recipe comes out, and the recycler stops once its input is empty.
        F.Expect(s => s.Loot[0] == null && s.Loot.Skip(6).Sum(i => i?.DefId == 400 ? i.Amount : 0) == 50 && s.Entities[recycler.Id].State == 1, 8000);
        Assert.Equal(3, C.Loot[1]?.Amount);
        C.MoveItem(ContainerId.Loot, Array.FindIndex(C.Loot, 6, i => i?.DefId == 400), ContainerId.Main, 255, 0);
        F.Expect(_ => F.Count(400) == 50);
        // Gears yield scrap and metal fragments, two stacks: with one output slot free the gear stays.
        for (int i = 6; i < 11; i++) C.MoveItem(F.Find(400).Item1, F.Find(400).Item2, ContainerId.Loot, i, 1);
        F.Expect(s => s.Loot.Skip(6).Count(i => i?.DefId == 400) == 5);
        F.Give("gears", 1);
        ushort gears = ItemDefs.Get("gears")!.Id;
        C.MoveItem(F.Find(gears).Item1, F.Find(gears).Item2, ContainerId.Loot, 0, 0);
        F.Expect(s => s.Loot[0]?.DefId == gears);
        C.RecyclerToggle();
        F.Expect(s => s.Entities[recycler.Id].State == 3);
        F.Expect(s => s.Entities[recycler.Id].State == 1, 8000);
        Assert.Equal(gears, C.Loot[0]?.DefId);
    }

    [Fact]
    public void ShopBuyIsPaidInScrap()
    {
        var shop = F.At(e => e.Kind == EntKind.Shop);
        var offer = Shops.OffersOf(C.Map!, (ShopKind)shop.Sub, shop.Pos)[0];
        var item = ItemDefs.Get(offer.Item)!;
        ushort scrap = ItemDefs.Get("scrap")!.Id;
        C.ShopBuy(shop.Id, 0);
        F.Expect(_ => F.Saw($"You need {offer.Price} Scrap for {offer.Amount} {item.Name} (you have 0)."));
        F.Give("scrap", offer.Price + 3);
        C.ShopBuy(shop.Id, 0);
        F.Expect(_ => F.Count(item.Id) == offer.Amount && F.Count(scrap) == 3);
    }

    [Fact]
    public void RepairMendsTheItemOnTheBench()
    {
        F.Give("rock", 1);
        var (_, slot) = F.Find(1);
        F.Hold(slot);
        // A few swings outside the safe zone (where it stays holstered) wear the rock.
        F.Tp(new Vector3(0, 0, 150));
        F.Expect(s => s.Predicted.Pos.Z > 140);
        F.Aim.Buttons = Buttons.Fire;
        F.Expect(s => s.Belt[slot]!.Condition < 1f);
        F.Aim.Buttons = 0;
        var bench = F.At(e => e.Def == 541);
        C.Use(bench.Id);
        F.Expect(s => s.LootEntity == bench.Id);
        C.Repair();
        F.Expect(_ => F.Saw("Put a worn weapon or tool on the bench."));
        C.MoveItem(ContainerId.Belt, slot, ContainerId.Loot, 0, 1);
        F.Expect(s => s.Loot[0]?.DefId == 1);
        // The rock's recipe is 10 stones; a lightly worn rock costs one of them back.
        C.Repair();
        F.Expect(_ => F.Saw("Not enough materials: you need 1 Stones more."));
        F.Give("stones", 5);
        C.Repair();
        F.Expect(s => s.Loot[0]?.Condition == 1f && F.Count(401) == 4 && F.Saw("Repaired Rock (1 Stones)."));
        C.MoveItem(ContainerId.Loot, 0, ContainerId.Belt, slot, 1);
        F.Expect(s => s.Belt[slot]?.DefId == 1);
    }
}

public class PlayTrainingTests
{
    [Fact]
    public void TrainPickHandsOutALoadedGun()
    {
        using var h = new ServerHarness("training:400", cfg => cfg.Mode = "training");
        var c = h.Connect("Ann", s => s.State == SessionState.InGame);
        var notices = new List<string>();
        c.Notice += notices.Add;
        ServerHarness.Pump(c, _ => false, 500);
        h.Command("start now");
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase is MatchPhase.Plane or MatchPhase.Playing, 10000));
        h.Command($"tp {c.MyId} 0 0");
        c.TrainPick(30);
        Assert.True(ServerHarness.Pump(c, s => s.Belt.Any(i => i?.DefId == 30 && i.Ammo == 8) && s.Main.Concat(s.Belt).Any(i => i?.DefId == 101), 5000),
            h.Command("players") + h.Command("status") + string.Join("|", notices) + string.Join(",", c.Main.Concat(c.Belt).Where(i => i != null).Select(i => i!.DefId)));
        Assert.Contains(notices, n => n.StartsWith("Revolver: in slot ") && n.EndsWith(", loaded. Reloading is free here."));
    }
}

public class PlayMapExtrasTests
{
    [Fact]
    public void MapExtrasRollTheCrateGiveTheKitAndStockTheVendingMachine()
    {
        string[] pool = { "1 - assets/bundled/prefabs/radtown/crate_basic.prefab", "2 - assets/prefabs/deployable/vendingmachine/npcvendingmachines/npcvendingmachine_food.prefab" };
        using var h = new ServerHarness("extras.map", cfg => cfg.PlaneSpeed = 100000, dir =>
        {
            var w = new RalleRex.MapIO.WorldData { size = 512 };
            // 10 m above the sea everywhere.
            w.maps.Add(new RalleRex.MapIO.MapData { name = "terrain", data = System.Runtime.InteropServices.MemoryMarshal.AsBytes(Enumerable.Repeat((short)16711, 129 * 129).ToArray().AsSpan()).ToArray() });
            GameMapTests.AddExtras(w);
            // The crate's category names the loot profile, the vending machine's its vending profile.
            foreach (var (id, cat, x) in new[] { (1u, "Decor:crates", 20f), (2u, "Decor:shop", -20f) })
                w.prefabs.Add(new RalleRex.MapIO.PrefabData
                {
                    category = cat, id = id, position = new RalleRex.MapIO.VectorData { x = x, y = 10f },
                    rotation = new RalleRex.MapIO.VectorData(), scale = new RalleRex.MapIO.VectorData { x = 1f, y = 1f, z = 1f },
                });
            MapFileWriter.Write(Path.Combine(dir, "extras.map"), w);
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllLines(Path.Combine(dir, "data", "stringpool.txt"), pool);
        });
        Assert.True(ServerHarness.Wait(() => DorviTec.Server.Log.Recent.Any(l => l.Contains("map extras: 1 loot containers on a profile")
            && l.EndsWith("1 loot profiles | 1 vending profiles | 1 APC paths | a loadout")), 5000));
        var c = h.Connect("Ann", s => s.State == SessionState.InGame, setup: s => s.Pool = StringPool.FromLines(pool));
        c.LobbyOp(LobbyOp.WorldLoaded);
        ServerHarness.Pump(c, _ => false, 500);
        h.Command("start now");
        // The kit: worn, in the belt and in the pockets.
        Assert.True(ServerHarness.Pump(c, s => s.Wear.Any(i => i?.DefId == 210) && s.Belt.Any(i => i?.DefId == 2) && s.Main.Concat(s.Belt).Any(i => i?.DefId == 312 && i.Amount == 3), 10000));
        NetEntity Near(EntKind kind, float x)
        {
            Assert.Equal("teleported", h.Command($"tp {c.MyId} {x} -1.5"));
            NetEntity? e = null;
            Assert.True(ServerHarness.Pump(c, s => s.Predicted.Pos.Z < -1 && (e = s.Entities.Values.FirstOrDefault(n => n.Kind == kind && MathF.Abs(n.Pos.X - x) < 0.5f && MathF.Abs(n.Pos.Z) < 0.5f)) != null, 10000));
            return e!;
        }
        // The crate rolled from its profile.
        var crate = Near(EntKind.Container, 20);
        c.Use(crate.Id);
        Assert.True(ServerHarness.Pump(c, s => s.LootEntity == crate.Id && s.Loot.Any(i => i?.DefId == 311 && i.Amount == 2), 5000));
        c.CloseLoot();
        // The vending machine sells its profile's apples for wood.
        var shop = Near(EntKind.Shop, -20);
        h.Command($"give {c.MyId} wood 5");
        Assert.True(ServerHarness.Pump(c, s => s.Main.Concat(s.Belt).Any(i => i?.DefId == 400), 5000));
        c.ShopBuy(shop.Id, 0);
        Assert.True(ServerHarness.Pump(c, s => s.Main.Concat(s.Belt).Sum(i => i?.DefId == 310 ? i.Amount : 0) == 2 && !s.Main.Concat(s.Belt).Any(i => i?.DefId == 400), 5000));
    }
}
