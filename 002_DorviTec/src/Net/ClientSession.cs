/*
 * Runs the client end of a LiteNetLib match. Connect sends a handshake, Handle decodes each server
 * message into public fields and events, and Poll drives a fixed 30 Hz input loop. That loop
 * predicts our own movement locally and sends the newest inputs unreliably. Each fresh snapshot
 * feeds Reconcile, which replays unacknowledged inputs on top of the server's state, and it feeds
 * per-player histories that TryGetRemote interpolates at a delayed render tick. After the welcome,
 * BeginMap takes the map from a preloaded copy, procedural generation, the cache, a web download
 * or chunks from the server; it loads the map on a worker task, and Update installs the result on
 * the calling thread and switches to InGame. Demo playback pushes recorded messages and built
 * snapshots through the same Handle and OnSnapshot paths.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Animals;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Net;

/// <summary>
/// The client's view of a match: connection, the server's simulation copy in miniature,
/// prediction and reconciliation of our own character, smoothing of everyone else, the acting
/// client for things without a prediction (vehicles, pickups), the map download and load.
/// </summary>
public sealed class ClientSession : INetEventListener, IDemoSink
{
    /// <summary>
    /// Created in the constructor with this session as listener. LiteNetLib delivers its callbacks
    /// during PollEvents, so they run inside Poll or Disconnect on the caller's thread.
    /// </summary>
    public readonly NetManager Net;
    /// <summary>
    /// Null until Connect. Send and StepInput check that it is Connected before writing, so
    /// anything sent before the link is up is silently dropped.
    /// </summary>
    private NetPeer? _server;
    public SessionState State { get; private set; } = SessionState.Disconnected;
    public string Status = "";
    public string DisconnectReason = "";
    public string? MapCacheDir;
    /// <summary>
    /// Set by Fatal so that the later disconnect callback keeps this reason instead of the
    /// transport's. Cleared on each Connect.
    /// </summary>
    private string? _fatal;
    /// <summary>
    /// One writer is shared by Connect, Send and StepInput, and each resets it first. A message
    /// body must therefore never start another send while it is being written.
    /// </summary>
    private readonly NetDataWriter _w = new();

    // Where things stand: who we are and what the world is.
    public string PlayerName = "Survivor";
    /// <summary>
    /// Token and Password go into the handshake as written; null values are sent as "".
    /// </summary>
    public string Token = "";
    public string Password = "";
    /// <summary>
    /// Filled by the welcome or by a demo header. WelcomeProblem checks the hashes and sizes before
    /// any map work starts.
    /// </summary>
    public string ServerName = "", MapName = "", MapHash = "", ColHash = "", PopHash = "";
    /// <summary>The server's forest slider for this match (ForestLayout) —
    /// applied when the world is loaded; 100 until the welcome says otherwise.</summary>
    public int ForestDensity = 100;
    /// <summary>
    /// Our player id from the welcome. During demo playback it is DemoViewerId.
    /// </summary>
    public ushort MyId;
    /// <summary>Cache files kept under another path than the default, by requested name.</summary>
    public Dictionary<string, string>? CacheAlias;
    public GameMode Mode;
    /// <summary>
    /// Map, collision and population sizes form one address space for chunked downloads, in that
    /// order. For example, map 1000, col 200 and pop 50 put the col bytes at offsets 1000..1199 and
    /// the pop bytes at 1200..1249.
    /// </summary>
    public long MapBytes;
    public long ColBytes;
    public long PopBytes;
    /// <summary>
    /// Also the first value ServerTickEst takes.
    /// </summary>
    public uint ServerTickAtWelcome;
    public string? MapPath;
    public string? PopPath;

    // Traffic (for the server performance page).
    public long BytesIn => Net.Statistics.BytesReceived;
    public long BytesOut => Net.Statistics.BytesSent;
    /// <summary>
    /// 0 while there is no server peer.
    /// </summary>
    public int Ping => _server?.Ping ?? 0;

    // The world.
    public GameMap? Map;
    /// <summary>
    /// Null until Update installs a loaded map. Entities that arrive earlier wait in _queued, and
    /// prediction does not run.
    /// </summary>
    public ColliderWorld? World;
    public TraversalSet? Traversal;
    public StringPool? Pool;
    /// <summary>
    /// Used by BeginMap when its hash matches the announced one, or, for procedural maps, when its
    /// name matches.
    /// </summary>
    public GameMap? PreloadedMap;
    public PrefabColliders? PreloadedCol;
    /// <summary>
    /// Prefab colliders of the installed map, taken from the load result in Update.
    /// </summary>
    public PrefabColliders? PrefabCol;
    /// <summary>
    /// Set only when the load read a population file.
    /// </summary>
    public ForestLayout? Forest;
    /// <summary>
    /// Keyed by entity id. Each insert or replace is paired with EntityColliders.Register, and each
    /// removal with Unregister, so World's colliders follow this dictionary.
    /// </summary>
    public readonly Dictionary<uint, NetEntity> Entities = new();
    public readonly BuildingSet Buildings = new();
    /// <summary>
    /// Entities received before World exists. Updates replace the queued copy, destroys remove it,
    /// and Update spawns the rest in arrival order.
    /// </summary>
    private readonly List<NetEntity> _queued = new();

    // Self data.
    public Item?[] Main = new Item?[24], Belt = new Item?[6], Wear = new Item?[9], Pack = Array.Empty<Item?>(), Loot = Array.Empty<Item?>();
    /// <summary>
    /// Name of the open container; LootEntity is 0 while none is open.
    /// </summary>
    public string LootName = "";
    public uint LootEntity;
    public MatchInfo Match = new();
    /// <summary>
    /// Clock when the last match info arrived. PlaneClock adds the Clock time elapsed since then.
    /// </summary>
    public double MatchRecvTime;
    public ZoneState Zone;
    public bool HasZone;
    /// <summary>
    /// Clock when the last zone arrived, so a reader can count time since then.
    /// </summary>
    public double ZoneRecvTime;
    public List<ResultEntry>? Results;
    public ushort ResultsWinnerTeam;
    /// <summary>
    /// Newest snapshot accepted. Poll uses its tick as a floor for ServerTickEst.
    /// </summary>
    public Snapshot? Last;
    /// <summary>
    /// Clock of the latest snapshot received in game, including stale ones.
    /// </summary>
    public double LastSnapTime;
    public readonly Dictionary<ushort, RosterEntry> Roster = new();
    /// <summary>
    /// Overwritten from each accepted snapshot.
    /// </summary>
    public float Calories = 100, Hydration = 100, Oxygen = 1, Health = 100;
    public ushort CraftDef;
    public float CraftLeft;
    public float CraftTotal;
    public int CraftQueued;
    /// <summary>
    /// Clock when the craft fields were last set, so CraftLeft can be counted down between
    /// snapshots.
    /// </summary>
    public double CraftRecvTime;
    public float HealPending;
    public PFlags SelfFlags;
    public float ReviveProgress;
    public float ReloadLeft;
    public float UseLeft;
    public byte ServerSlot;
    public ushort Spectating;
    /// <summary>
    /// Number of times the replayed server state and our prediction disagreed by more than 1 cm
    /// while both were in the same predicted mode.
    /// </summary>
    public int Corrections;
    /// <summary>
    /// Size in metres of the most recent such disagreement.
    /// </summary>
    public float LastCorrection;
    /// <summary>
    /// Kill replay offered with the results, or null. While Playing is non-null, TryGetRemote reads
    /// remote players from it at PlayTick instead of History.
    /// </summary>
    public KillReplay? Replay;
    public bool ReplayAnswered;
    public KillReplay? Playing;
    public float PlayTick;
    public MissionState? Mission;
    /// <summary>
    /// Each input step uses up one tick and marks that command Kicking.
    /// </summary>
    public int KickTicks;
    public bool ForceFirstPerson;
    /// <summary>
    /// Flags like this one and those below come from the PlayerRules bit field in Handle.
    /// </summary>
    public bool SelfVanished;
    public bool SelfInfiniteStamina;
    public bool MonumentRadiation;
    public bool ManualStart;
    public bool Minimap = true;
    /// <summary>
    /// Seconds left holstered, unpacked from the snapshot; infinity holds until a later snapshot
    /// says otherwise. HolsterRecv is the Clock at receipt.
    /// </summary>
    public float HolsterLeft;
    public double HolsterRecv;

    // Admin overview (players and buildings), as last sent by the server.
    public List<EspPlayer> EspPlayers = new();
    /// <summary>
    /// Replaced only as a whole, once a full admin overview has been read.
    /// </summary>
    public List<EspBuilding> EspBuildings = new();
    /// <summary>
    /// Clock when the last admin overview arrived; -10 before any has arrived.
    /// </summary>
    public double EspAt = -10;

    /// <summary>Character look: what we draw as ourselves; everyone else's is in Looks.</summary>
    public CharacterLook Look = CharacterLook.None;
    /// <summary>
    /// Player id to look. Msg.Looks adds or removes entries and bumps LooksVersion.
    /// </summary>
    public readonly Dictionary<ushort, CharacterLook> Looks = new();
    /// <summary>Bumped whenever Looks changes.</summary>
    public int LooksVersion;
    /// <summary>Clothing graffiti: our own two per-part tattoos here, and every other
    /// player's in TattoosOf.</summary>
    public byte[]?[] MyTattoos = new byte[2][];
    /// <summary>
    /// Each value is a two-slot array indexed by part 0 or 1; a slot is null when that part is
    /// cleared.
    /// </summary>
    public readonly Dictionary<ushort, byte[]?[]> TattoosOf = new();
    /// <summary>Bumped whenever TattoosOf changes shape — humanoids must be rebuilt.</summary>
    public int TattoosVersion;
    /// <summary>
    /// Tattoo transfers still in progress, keyed by (player, part). Got is the offset the next
    /// chunk must start at.
    /// </summary>
    private readonly Dictionary<(ushort, byte), (byte[] Buf, int Got)> _tattooIn = new();

    /// <summary>
    /// Returns null for a part outside 0..1 or for a player without tattoos.
    /// </summary>
    public byte[]? TattooOf(ushort player, byte part) => part < 2 && TattoosOf.TryGetValue(player, out var t) ? t[part] : null;
    /// <summary>
    /// Uploads both of our tattoo parts in chunks of 16384 bytes. Each chunk carries the part, the
    /// total length and its offset, so the receiver can check that chunks arrive in order. Update
    /// calls it after the map is in; calling it again resends everything.
    /// </summary>
    public void SendTattoos()
    {
        for (byte part = 0; part < 2; part++)
        {
            var data = MyTattoos[part];
            // A part longer than TattooWire.Max for its index is skipped entirely, not cut short.
            if (data is null || data.Length == 0 || data.Length > TattooWire.Max(part)) continue;   // 0 bytes never goes on the wire
            for (int at = 0; at < data.Length; at += 16384)
            {
                // n is 16384 except on the last chunk. For example, 40000 bytes go out as 16384 at
                // 0, 16384 at 16384 and 7232 at 32768; the ushort cast always fits.
                int c = at, n = Math.Min(16384, data.Length - at);
                Send(Msg.TattooUp, w => { w.Put(part); w.Put(data.Length); w.Put(c); w.PutBytesWithLength(data, c, (ushort)n); });
            }
        }
    }
    /// <summary>Cosmetic skins: the skin id we wear per item definition. Absent def = the default (0).</summary>
    public Dictionary<ushort, uint> MySkins = new();
    /// <summary>Everyone else's skins: player id → (item def → skin id).</summary>
    public readonly Dictionary<ushort, Dictionary<ushort, uint>> SkinsOf = new();
    /// <summary>Bumped whenever SkinsOf changes shape.</summary>
    public int SkinsVersion;
    /// <summary>The skin the player wears on THIS item DEFINITION, default 0.</summary>
    public uint SkinOf(ushort player, ushort def) => SkinsOf.TryGetValue(player, out var m) && m.TryGetValue(def, out uint id) ? id : 0u;
    /// <summary>
    /// Writes the whole MySkins map. Update calls it once the map is loaded, outside demos.
    /// </summary>
    public void SendSkins() => Send(Msg.Skins, w => PlayerSkins.Write(w, MySkins));

    /// <summary>Supplies the bytes of a skin pack the server asks us for.</summary>
    public Func<uint, byte[]?>? SkinPackProvider;
    /// <summary>A downloaded skin pack (id → bytes).</summary>
    public event Action<uint, byte[]>? SkinPackReceived;
    /// <summary>
    /// The reply comes back as Msg.SkinPack chunks, which Handle reassembles and passes to
    /// SkinPackReceived.
    /// </summary>
    public void WantSkinPack(uint id) => Send(Msg.SkinPackWant, w => w.Put(id));
    /// <summary>
    /// Answers the server's SkinPackNeed with our local bytes for the id. Null, empty or
    /// over-716800-byte data sends nothing; the receive side enforces the same cap.
    /// </summary>
    private void SendSkinPack(uint id)
    {
        var data = SkinPackProvider?.Invoke(id);
        if (data is null || data.Length == 0 || data.Length > 716800) return;
        // Same chunk layout as SendTattoos: id, total, offset, then at most 16384 bytes.
        for (int at = 0; at < data.Length; at += 16384)
        {
            int c = at, n = Math.Min(16384, data.Length - at);
            Send(Msg.SkinPack, w => { w.Put(id); w.Put(data.Length); w.Put(c); w.PutBytesWithLength(data, c, (ushort)n); });
        }
    }
    /// <summary>
    /// Skin packs still arriving, keyed by pack id. Got is the offset the next chunk must start at.
    /// </summary>
    private readonly Dictionary<uint, (byte[] Buf, int Got)> _skinPackIn = new();

    /// <summary>One push-to-talk packet arrived: sender id, sequence, payload.</summary>
    public event Action<ushort, ushort, byte[]>? VoiceReceived;
    /// <summary>
    /// Raised with the decoded leaderboard after RequestLeaderboard.
    /// </summary>
    public event Action<Leaderboard>? LeaderboardReceived;
    /// <summary>
    /// Sent unreliable, so packets may be lost or arrive out of order. The sequence number travels
    /// with each packet.
    /// </summary>
    public void SendVoice(ushort seq, byte[] payload) => Send(Msg.Voice, w => { w.Put(seq); w.Put(payload); }, DeliveryMethod.Unreliable);
    /// <summary>
    /// The sort order is sent as one byte; the reply fires LeaderboardReceived.
    /// </summary>
    public void RequestLeaderboard(StatsBook.Sort sort) => Send(Msg.LeaderboardGet, w => w.Put((byte)sort));

    // Our own movement, predicted locally.
    public MoveState Predicted;
    /// <summary>
    /// Visual-only offset added to SmoothPos. Reconcile shifts it to hide small corrections, and
    /// Poll decays it by exp(-12·dt); after 0.1 s about 30% is left (exp(-1.2) ≈ 0.30).
    /// </summary>
    public Vector3 RenderOffset;
    /// <summary>
    /// Called once per input step. When null, a blank command keeping the last yaw and pitch is
    /// used.
    /// </summary>
    public Func<InputCmd>? InputProvider;
    public InputCmd LastInput;
    /// <summary>
    /// Increasing input number; a snapshot's LastSeq acknowledges every input up to it.
    /// </summary>
    private uint _seq;
    /// <summary>
    /// Capped at 120 entries (4 s at 30 Hz) by dropping the oldest.
    /// </summary>
    private readonly List<InputCmd> _pending = new();   // unacknowledged inputs, oldest first
    /// <summary>
    /// Predicted position before the latest step, the start point of SmoothPos.
    /// </summary>
    private Vector3 _prevPredPos;
    /// <summary>
    /// The same in carrier-local space, or null when not on a carrier.
    /// </summary>
    private Vector3? _prevPredLocal;

    // Remote players and their snapshot history.
    public float InterpTicks = 3.5f;                    // ~116 ms — two snapshots plus jitter room
    /// <summary>
    /// Per remote player, ascending ticks, at most 40 entries. A player's history is removed when
    /// they leave the roster or go 90 ticks without an entry.
    /// </summary>
    public readonly Dictionary<ushort, List<(uint Tick, PlayerSnap Snap)>> History = new();
    /// <summary>
    /// Latest snapshot object per id with the Clock it was seen. The 30-tick sweep removes entries
    /// unseen for over a second.
    /// </summary>
    public readonly Dictionary<uint, (ObjSnap Snap, double Seen)> Objects = new();
    /// <summary>
    /// Pose history of objects of kinds 3 to 5, sampled at the render tick for carriers and for
    /// drawing.
    /// </summary>
    public readonly VehicleTracks Tracks = new();
    public readonly AnimalStream Animals = new();
    /// <summary>
    /// Player id to marker position, replaced as a whole by Msg.Markers.
    /// </summary>
    public readonly Dictionary<ushort, Vector3> Markers = new();
    /// <summary>
    /// Player id to (body entity, position), replaced as a whole by Msg.TeamBodies.
    /// </summary>
    public readonly Dictionary<ushort, (uint Body, Vector3 Pos)> TeamBodies = new();
    /// <summary>
    /// Highest snapshot tick accepted. Older snapshots do not touch self state, and History ignores
    /// ticks that are not newer.
    /// </summary>
    private uint _lastSnapTick;
    /// <summary>
    /// Time not yet spent on input steps, kept below 1/30 s by Poll. SmoothPos uses it as the
    /// fraction between the last two predicted positions.
    /// </summary>
    private double _accum;
    /// <summary>
    /// Local seconds summed from Poll's dt. Every receive timestamp in this class uses this clock.
    /// </summary>
    public double Clock;

    // Server time estimate (for hit checks and reload timing).
    public float ServerTickEst;

    /// <summary>
    /// Raised from SpawnEntity after the entity is stored and its colliders are registered.
    /// </summary>
    public event Action<NetEntity>? EntitySpawned;
    public event Action<NetEntity>? EntityUpdated;
    public event Action<NetEntity>? EntityDestroyed;
    public event Action<GameEvent>? GameEventReceived;
    public event Action? InventoryChanged;
    public event Action? LootChanged;
    public event Action? RosterChanged;
    public event Action? MatchChanged;
    public event Action? ResultsReceived;
    public event Action? Welcomed;
    public event Action? MapReady;
    public event Action<string>? Notice;
    public event Action<uint, bool>? LockPrompt;
    public event Action<ushort>? MarkerPlaced;
    public event Action<List<int>>? DigChanged;

    /// <summary>
    /// Only configures the manager; Connect starts it. UpdateTime is 10 ms and a peer times out
    /// after 15 s of silence.
    /// </summary>
    public ClientSession()
    {
        // With AutoRecycle on, each reader goes back to LiteNetLib's pool after the receive
        // callback. Handle therefore copies anything it keeps, such as GetBytesWithLength arrays.
        Net = new NetManager(this)
        {
            AutoRecycle = true,
            UpdateTime = 10,
            ChannelsCount = 13,
            DisconnectTimeout = 15000,
            UnconnectedMessagesEnabled = true,
            IPv6Enabled = false,
            EnableStatistics = true
        };
    }

    // ---------------------------------------------------------- carriers (vehicles we stand on)
    private void CarriersFrom(Snapshot s)
    {
        // Registers or moves a carrier in World for each snapshot object of kind 4 whose Def, read
        // as a VehicleType, has a CarrierDef. Prediction can then stand on it. Objects without a
        // def are skipped.
        if (World is null) return;
        foreach (var o in s.Objects)
        {
            if (o.Kind != 4) continue;
            var def = CarrierDef.For((VehicleType)(byte)o.Def);
            if (def != null) World.SetCarrier(o.Id, def, o.Pos, o.Yaw, o.Pitch, o.Roll);
        }
    }
    /// <summary>
    /// Removes carriers whose ids have dropped out of Objects. The ids are copied to a list first
    /// because RemoveCarrier changes the dictionary being scanned.
    /// </summary>
    private void CarriersForget()
    {
        if (World is null || World.Carriers.Count == 0) return;
        foreach (uint id in World.Carriers.Keys.Where(id => !Objects.ContainsKey(id)).ToList())
            World.RemoveCarrier(id);
    }
    /// <summary>
    /// Stamps the command with the carrier's yaw as sampled at the render tick. When Tracks has no
    /// pose, CarrierYawSet stays false.
    /// </summary>
    private void CarrierInput(ref InputCmd cmd)
    {
        if (Predicted.Carrier == 0) return;
        if (Tracks.Sample(Predicted.Carrier, (float)RenderTick, out var pose))
        {
            cmd.CarrierYaw = pose.Yaw;
            cmd.CarrierYawSet = true;
        }
    }
    /// <summary>
    /// While walking or downed on a carrier, interpolates in carrier-local space and transforms by
    /// the carrier's render-tick pose, so the body moves with the vehicle. Returns false otherwise,
    /// and SmoothPos then uses world positions.
    /// </summary>
    private bool CarriedSmooth(float t, out Vector3 pos)
    {
        pos = default;
        if (Predicted.Carrier == 0 || Predicted.Mode is not (MoveMode.Walk or MoveMode.Downed)
            || !Tracks.Sample(Predicted.Carrier, RenderTickF, out var pose)) return false;
        // The previous local position is used only within 2 m (squared 4); a larger jump, such as
        // boarding, starts from the current position instead of sweeping across.
        var from = _prevPredLocal is { } prev && Vector3.DistanceSquared(prev, Predicted.Local) < 4f ? prev : Predicted.Local;
        pos = Vector3.Transform(Vector3.Lerp(from, Predicted.Local, t), CarrierPose.Matrix(pose.Pos, pose.Yaw, pose.Pitch, pose.Roll));
        return true;
    }
    /// <summary>
    /// World matrix of a tracked object at the render tick; false when Tracks has no sample for it.
    /// </summary>
    public bool CarrierDrawn(uint id, out Matrix4x4 m)
    {
        m = default;
        if (!Tracks.Sample(id, RenderTickF, out var pose)) return false;
        m = CarrierPose.Matrix(pose.Pos, pose.Yaw, pose.Pitch, pose.Roll);
        return true;
    }

    // ---------------------------------------------------------- actions
    public void ShopBuy(uint shop, int offer) => Send(Msg.ShopBuy, w => { w.Put(shop); w.Put((byte)offer); });
    /// <summary>
    /// The action senders below each write a message id and their arguments through Send, so they
    /// do nothing while disconnected. Slots and container ids are narrowed to a byte.
    /// </summary>
    public void CallBack(uint shop, ushort owner) => Send(Msg.CallBack, w => { w.Put(shop); w.Put(owner); });
    public void ModAttach(ContainerId modC, int modSlot, ContainerId gunC, int gunSlot)
        => Send(Msg.ModAttach, w => { w.Put((byte)modC); w.Put((byte)modSlot); w.Put((byte)gunC); w.Put((byte)gunSlot); });
    public void ModDetach(ContainerId gunC, int gunSlot, int index)
        => Send(Msg.ModDetach, w => { w.Put((byte)gunC); w.Put((byte)gunSlot); w.Put((byte)index); });
    public void ModMove(ContainerId gunC, int gunSlot, int index, ContainerId toC, int toSlot)
        => Send(Msg.ModMove, w => { w.Put((byte)gunC); w.Put((byte)gunSlot); w.Put((byte)index); w.Put((byte)toC); w.Put((byte)toSlot); });
    public void ItemAction(ContainerId c, int slot, byte action) => Send(Msg.ItemAction, w => { w.Put((byte)c); w.Put((byte)slot); w.Put(action); });
    public void RecyclerToggle() => Send(Msg.RecyclerToggle, _ => { });
    /// <summary>
    /// The position uses NetEntity.PutV, the same encoding GetV reads for markers and team bodies.
    /// </summary>
    public void Order(BotOrderKind kind, Vector3 at, ushort target) => Send(Msg.Order, w => { w.Put((byte)kind); NetEntity.PutV(w, at); w.Put(target); });
    public void Repair() => Send(Msg.Repair, _ => { });
    /// <summary>
    /// The count is clamped to 1..50 before the byte cast; 80 sends 50 and 0 sends 1.
    /// </summary>
    public void Craft(ushort def, int count) => Send(Msg.Craft, w => { w.Put(def); w.Put((byte)Math.Clamp(count, 1, 50)); });
    public void Use(uint entity) => Send(Msg.Use, w => w.Put(entity));
    public void MoveItem(ContainerId sc, int ss, ContainerId dc, int ds, int amount)
        => Send(Msg.InvMove, w => { w.Put((byte)sc); w.Put((byte)ss); w.Put((byte)dc); w.Put((byte)ds); w.Put((ushort)Math.Clamp(amount, 0, 65535)); });
    public void Drop(ContainerId c, int slot, int amount)
        => Send(Msg.InvDrop, w => { w.Put((byte)c); w.Put((byte)slot); w.Put((ushort)Math.Clamp(amount, 0, 65535)); });
    /// <summary>
    /// Clears local loot state at once rather than waiting for ContainerClosed. LootChanged fires
    /// either way.
    /// </summary>
    public void CloseLoot()
    {
        Send(Msg.CloseLoot, _ => { });
        LootEntity = 0;
        Loot = Array.Empty<Item?>();
        LootChanged?.Invoke();
    }
    /// <summary>
    /// Sends the last input's view angles, so the placement follows where we aimed on the latest
    /// step.
    /// </summary>
    public void Build(BlockType t, byte rot) => Send(Msg.Build, w => { w.Put((byte)t); w.Put(rot); w.Put(LastInput.Yaw); w.Put(LastInput.Pitch); });
    public void Upgrade(uint block, Grade g) => Send(Msg.Upgrade, w => { w.Put(block); w.Put((byte)g); });
    public void Demolish(uint e) => Send(Msg.Demolish, w => w.Put(e));
    public void Rotate(uint e) => Send(Msg.Rotate, w => w.Put(e));
    public void Station(byte op) => Send(Msg.Station, w => w.Put(op));
    /// <summary>
    /// Like Build, carries the slot, rotation and the last input's view angles.
    /// </summary>
    public void Deploy(int slot, byte rot) => Send(Msg.Deploy, w => { w.Put((byte)slot); w.Put(rot); w.Put(LastInput.Yaw); w.Put(LastInput.Pitch); });
    public void LobbyOp(LobbyOp op, int arg = 0) => Send(Msg.Lobby, w => { w.Put((byte)op); w.Put(arg); });
    /// <summary>
    /// Text longer than 200 characters is cut to its first 200.
    /// </summary>
    public void Chat(string text, bool team) => Send(Msg.Chat, w => { w.Put(team); w.Put(text.Length > 200 ? text.Substring(0, 200) : text); });
    public void Spectate(int dir)
    {
        // During a demo, cycles the demo camera target locally instead of sending anything.
        if (IsDemo) { DemoWatch(dir); return; }
        Send(Msg.Spectate, w => w.Put((sbyte)dir));
    }
    public void LockPlace(uint door, int slot) => Send(Msg.LockPlace, w => { w.Put(door); w.Put((byte)slot); });
    /// <summary>
    /// A null code goes out as "".
    /// </summary>
    public void LockCode(uint door, string code, bool set) => Send(Msg.LockCode, w => { w.Put(door); w.Put(code ?? ""); w.Put(set); });
    public void TrainPick(ushort def) => Send(Msg.TrainPick, w => w.Put(def));
    public void AmmoPick(ushort def) => Send(Msg.AmmoPick, w => w.Put(def));

    /// <summary>
    /// Null until a roster lists our id.
    /// </summary>
    public RosterEntry? Me => Roster.GetValueOrDefault(MyId);

    /// <summary>
    /// While Result is 0, extrapolates from the received clock; for example, Clock 12.0 with RecvAt
    /// 10.5 gives Mission.Clock + 1.5. Once there is a result, the received value is frozen.
    /// </summary>
    public float MissionClock => Mission is null ? 0f : Mission.Result == 0 ? Mission.Clock + (float)(Clock - Mission.RecvAt) : Mission.Clock;

    /// <summary>Where I put down my marker, or null.</summary>
    public Vector3? MyMarker => Markers.TryGetValue(MyId, out var m) ? m : null;
    /// <summary>Drop my marker where I aim, or clear it (null).</summary>
    public void SetMarker(Vector3? at)
    {
        // Updates Markers first so our marker shows at once; the server's next Markers list then
        // replaces the whole dictionary.
        if (at is { } p) Markers[MyId] = p; else Markers.Remove(MyId);
        // On the wire: a presence bool, followed by the position only when present.
        Send(Msg.Marker, w => { w.Put(at.HasValue); if (at is { } q) NetEntity.PutV(w, q); });
    }
    /// <summary>We are watching (spectating) rather than playing.</summary>
    public bool Watching => (SelfFlags & PFlags.Watching) != 0;
    /// <summary>Weapons are safe-holstered for now (counted down from the last snapshot).</summary>
    public bool Holstered => HolsterLeft > 0 && (float.IsInfinity(HolsterLeft) || Clock - HolsterRecv < HolsterLeft + 0.25);
    /// <summary>Seconds left holstered; 0 once unholstered.</summary>
    public float HolsterSeconds => Holstered ? (float.IsInfinity(HolsterLeft) ? HolsterLeft : MathF.Max(0f, HolsterLeft - (float)(Clock - HolsterRecv))) : 0f;
    /// <summary>The held item that will actually be used: null while it is safe-holstered or broken.</summary>
    public Item? HeldAt(int slot)
    {
        // An out-of-range slot gives null. The item is returned unless it is broken, or we are
        // holstered and SafeHolster applies to its def.
        var i = slot >= 0 && slot < Belt.Length ? Belt[slot] : null;
        return (i is null || ((!Holstered || !SafeHolster.Applies(i.Def)) && !Durability.Broken(i))) ? i : null;
    }
    /// <summary>An admin password + command; the reply lands in Notice.</summary>
    public void Admin(string password, string command) => Send(Msg.Admin, w => { w.Put(password); w.Put(command); });

    /// <summary>
    /// Uses the predicted position, not SmoothPos, plus eye height for the current move state and a
    /// lean offset from the last input's yaw.
    /// </summary>
    public Vector3 EyePos => Predicted.Pos + new Vector3(0f, MoveParams.EyeOf(in Predicted), 0f) + MoveParams.LeanOffset(in Predicted, LastInput.Yaw);

    /// <summary>
    /// False for ourselves, for ids missing from the roster, when we are not in it, and when our
    /// team is negative.
    /// </summary>
    public bool IsTeammate(ushort id)
        => id != MyId && Roster.TryGetValue(id, out var e) && Me != null && e.Team == Me.Team && Me.Team >= 0;

    // ---------------------------------------------------------- timing
    public Vector3 SmoothPos
    {
        // t = _accum × 30, clamped to 0..1; _accum 0.02 s gives t 0.6. A jump over 10 m (squared
        // 100) skips the blend. RenderOffset is added last so corrections stay smooth.
        get
        {
            float t = (float)Math.Clamp(_accum / (1f / 30f), 0d, 1d);
            if (CarriedSmooth(t, out var carried)) return carried + RenderOffset;
            var from = Vector3.DistanceSquared(_prevPredPos, Predicted.Pos) > 100f ? Predicted.Pos : _prevPredPos;
            return Vector3.Lerp(from, Predicted.Pos, t) + RenderOffset;
        }
    }
    /// <summary>
    /// ServerTickEst minus InterpTicks, floored at 0. An estimate of 1000.2 gives 996.7, which
    /// becomes 996 here; RenderTickF keeps the fraction.
    /// </summary>
    public uint RenderTick => (uint)Math.Max(0f, ServerTickEst - InterpTicks);
    public float RenderTickF => Math.Max(0f, ServerTickEst - InterpTicks);
    /// <summary>
    /// Clock at the start of the current partial step.
    /// </summary>
    public double TickClock => Clock - _accum;

    // ---------------------------------------------------------- connection
    public bool Connect(string host, int port)
    {
        // Handshake payload, in order: game name, 42 (the same number StartDemo requires of a
        // demo's protocol), player name, token, password, look, hardware id. Null strings are
        // replaced by defaults. Returns false when LiteNetLib returns no peer.
        _fatal = null;
        // Starting only when stopped lets the same manager connect again after Disconnect stopped
        // it.
        if (!Net.IsRunning) Net.Start();
        _w.Reset();
        _w.Put("DorviTec");
        _w.Put(42);
        _w.Put(PlayerName ?? "Survivor");
        _w.Put(Token ?? "");
        _w.Put(Password ?? "");
        Look.Write(_w);
        _w.Put(HardwareId.Value);
        State = SessionState.Connecting;
        Status = $"Connecting to {host}:{port}...";
        _server = Net.Connect(host, port, _w);
        return _server != null;
    }

    /// <summary>
    /// Queues Leave and polls once while still connected, then disconnects, stops the manager and
    /// closes any half-written map download.
    /// </summary>
    public void Disconnect(string why = "left")
    {
        if (_server != null && _server.ConnectionState == ConnectionState.Connected)
        {
            Send(Msg.Leave, _ => { });
            Net.PollEvents();
        }
        Net.DisconnectAll();
        Net.Stop();
        DropMapDownload();
        State = SessionState.Disconnected;
        DisconnectReason = why;
    }

    /// <summary>
    /// Silently drops the message when not connected. The first byte is the message id, and the
    /// default channel is reliable ordered.
    /// </summary>
    public void Send(Msg m, Action<NetDataWriter> body, DeliveryMethod d = DeliveryMethod.ReliableOrdered)
    {
        if (_server is null || _server.ConnectionState != ConnectionState.Connected) return;
        _w.Reset();
        _w.Put((byte)m);
        body(_w);
        _server.Send(_w, d);
    }

    /// <summary>
    /// Call once per frame with elapsed seconds. Network events run first, so this frame's messages
    /// apply before stepping. During a demo, DemoPoll replaces all of it.
    /// </summary>
    public void Poll(double dt)
    {
        if (Demo != null) { DemoPoll(dt); return; }
        Net.PollEvents();
        Clock += dt;
        if (State != SessionState.InGame) return;
        // The estimate runs at 30 ticks per second. If it falls more than 6 ticks behind the last
        // snapshot, it is snapped up to that tick.
        ServerTickEst += (float)(dt * 30);
        if (Last != null && ServerTickEst < Last.Tick - 6u) ServerTickEst = Last.Tick;
        RenderOffset *= MathF.Exp(-(float)dt * 12f);
        _accum += dt;
        // At most 5 steps per frame. After a 0.5 s hitch (15 steps owed), 5 run and the remaining
        // ~0.33 s is discarded instead of caught up.
        int steps = 0;
        while (_accum >= 1f / 30f && steps < 5)
        {
            _accum -= 1f / 30f;
            steps++;
            StepInput();
        }
        if (_accum > 5f / 30f) _accum = 0;
    }

    /// <summary>
    /// One 30 Hz tick: build the command, record it, predict locally, then send up to 4 newest
    /// pending commands unreliably, newest first. A lost packet's commands go out again in the
    /// following three.
    /// </summary>
    private void StepInput()
    {
        // Tested before the decrement, so KickTicks 3 marks exactly three steps.
        bool kick = KickTicks > 0;
        if (kick) KickTicks--;
        var cmd = InputProvider is { } input ? input() : new InputCmd { Yaw = LastInput.Yaw, Pitch = LastInput.Pitch };
        cmd.Kicking = kick;
        cmd.Seq = ++_seq;
        // The render tick we were looking at when this command was made.
        cmd.ViewTick = RenderTick;
        // Scales spin from the held weapon and buttons, and is reduced while reloading or using.
        cmd.SpinScale = AimConeState.SpinMoveScale(HeldAt(cmd.Slot)?.Weapon, cmd.Buttons, ReloadLeft > 0f || UseLeft > 0f);
        cmd.SwimScale = Diving.SwimScale(Wear);
        cmd.LandScale = Diving.LandScale(Wear);
        CarrierInput(ref cmd);
        LastInput = cmd;
        _pending.Add(cmd);
        if (_pending.Count > 120) _pending.RemoveAt(0);
        // Saved before Simulate, so SmoothPos interpolates from the pre-step position to the new
        // one.
        _prevPredPos = Predicted.Pos;
        _prevPredLocal = Predicted.Carrier == 0 ? null : Predicted.Local;
        // Prediction waits for World; inputs are still recorded and sent before it exists.
        if (World != null) PlayerMovement.Simulate(ref Predicted, in cmd, 1f / 30f, World);
        if (_server != null && _server.ConnectionState == ConnectionState.Connected)
        {
            _w.Reset();
            _w.Put((byte)Msg.Input);
            int n = Math.Min(4, _pending.Count);
            _w.Put((byte)n);
            // Walks from the newest pending command back n entries.
            for (int i = _pending.Count - 1; i >= _pending.Count - n; i--)
            {
                var c = _pending[i];
                Wire.PutInput(_w, in c);
            }
            _server.Send(_w, DeliveryMethod.Unreliable);
        }
    }

    /// <summary>
    /// Finds the newest history entry at or before renderTick and blends toward the next one. Ticks
    /// 100 and 102 with renderTick 101.5 give t 0.75. Before the oldest entry the oldest is
    /// returned; past the newest, the newest is returned without extrapolation.
    /// </summary>
    public bool TryGetRemote(ushort id, out PlayerSnap s, float renderTick)
    {
        s = default;
        // During kill-replay playback, remote players come from the replay instead.
        if (Playing != null) return Playing.TryGet(id, PlayTick, out s);
        if (!History.TryGetValue(id, out var h) || h.Count == 0) return false;
        if (renderTick <= h[0].Tick) { s = h[0].Snap; return true; }
        for (int i = h.Count - 1; i >= 0; i--)
        {
            if (h[i].Tick > renderTick) continue;
            if (i == h.Count - 1) { s = h[i].Snap; return true; }
            var (t0, a) = h[i];
            var (t1, b) = h[i + 1];
            // The tick gap is floored at 1 so equal ticks cannot divide by zero.
            float t = (renderTick - t0) / Math.Max(1f, t1 - t0);
            // A mode change or a jump over 20 m (squared 400) snaps to the nearer end instead of
            // blending.
            if (b.Mode != a.Mode || Vector3.DistanceSquared(a.Pos, b.Pos) > 400f)
            {
                s = t < 0.5f ? a : b;
                return true;
            }
            // Every other field comes from the newer entry; only position, yaw and pitch are
            // blended, with yaw going the short way round.
            s = b;
            s.Pos = Vector3.Lerp(a.Pos, b.Pos, t);
            s.Yaw = a.Yaw + MathX.WrapAngle(b.Yaw - a.Yaw) * t;
            s.Pitch = MathX.Lerp(a.Pitch, b.Pitch, t);
            return true;
        }
        s = h[0].Snap;
        return true;
    }

    /// <summary>
    /// Only changes Status. BeginMap moves the state on once the welcome arrives.
    /// </summary>
    public void OnPeerConnected(NetPeer peer) => Status = "Connected, waiting for the server...";

    /// <summary>
    /// The reason is the server's extra string if it sent one, else LiteNetLib's reason. A drop
    /// while connecting is Failed, otherwise Disconnected, and a reason recorded by Fatal overrides
    /// both.
    /// </summary>
    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        string why = info.Reason.ToString();
        if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
        {
            // An unreadable extra string leaves the enum reason in place.
            try { why = info.AdditionalData.GetString(); } catch { }
        }
        DisconnectReason = why;
        Status = "Disconnected: " + why;
        DropMapDownload();
        State = State == SessionState.Connecting ? SessionState.Failed : SessionState.Disconnected;
        if (_fatal != null)
        {
            DisconnectReason = _fatal;
            Status = _fatal;
            State = SessionState.Failed;
        }
    }

    /// <summary>
    /// Marks the session Failed and starts the disconnect. The later OnPeerDisconnected finds
    /// _fatal and keeps this text.
    /// </summary>
    private void Fatal(string why)
    {
        _fatal = why;
        Status = why;
        DisconnectReason = why;
        State = SessionState.Failed;
        DropMapDownload();
        _server?.Disconnect();
    }

    /// <summary>
    /// Returns the first problem found, or null. Only procedural maps may announce a map size of 0.
    /// </summary>
    private string? WelcomeProblem()
    {
        if (!MapAnnounce.ValidMapHash(MapHash)) return "The server sent an invalid map hash";
        if (!MapAnnounce.ValidMapBytes(MapBytes) || (MapHash != "procedural" && MapBytes == 0)) return "The server announced an impossible map size";
        if (!MapAnnounce.ValidSidecar(ColHash, ColBytes)) return "The server sent an invalid collision file description";
        if (!MapAnnounce.ValidSidecar(PopHash, PopBytes)) return "The server sent an invalid population file description";
        return null;
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) => Status = $"Network error {socketError}";
    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
    /// <summary>
    /// The client never accepts incoming connections.
    /// </summary>
    public void OnConnectionRequest(ConnectionRequest request) => request.Reject();

    /// <summary>
    /// An exception from a malformed message only becomes a Status line; the connection stays up
    /// and the next message is handled normally.
    /// </summary>
    public void OnNetworkReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
    {
        try { Handle(r); }
        catch (Exception e) { Status = "protocol error: " + e.Message; }
    }

    /// <summary>
    /// Reads the message id byte, then that message's fields in wire order; unknown ids are
    /// ignored. DemoRaw also feeds recorded messages through here.
    /// </summary>
    private void Handle(NetDataReader r)
    {
        var msg = (Msg)r.GetByte();
        switch (msg)
        {
            case Msg.Welcome:
            {
                // The field order must match the server's welcome writer exactly.
                MyId = r.GetUShort();
                ServerName = r.GetString();
                Mode = (GameMode)r.GetByte();
                MapName = r.GetString();
                MapHash = r.GetString();
                MapBytes = r.GetLong();
                ColHash = r.GetString();
                ColBytes = r.GetLong();
                PopHash = r.GetString();
                PopBytes = r.GetLong();
                ServerTickAtWelcome = r.GetUInt();
                // The estimate starts at the server's welcome tick, and snapshots refine it.
                ServerTickEst = ServerTickAtWelcome;
                ForestDensity = ForestLayout.Clamp(r.GetUShort());
                // An invalid description fails the session before Welcomed fires or any map work
                // starts.
                if (WelcomeProblem() is { } problem) { Fatal(problem); return; }
                Welcomed?.Invoke();
                BeginMap();
                return;
            }
            case Msg.MapUrls:
                ReadMapUrls(r);
                return;
            case Msg.MapWait:
            {
                string text = r.GetString();
                // Wait text is ignored unless a map download is running, and when longer than 300
                // characters.
                if (State != SessionState.DownloadingMap || text.Length > 300) return;
                Status = text;
                return;
            }
            case Msg.MapChunk:
            {
                // OnChunk reads the len data bytes itself, from r, after checking them.
                long off = r.GetLong();
                int len = r.GetInt();
                OnChunk(off, r, len);
                return;
            }
            case Msg.Snapshot:
                OnSnapshot(Snapshot.Read(r));
                return;
            case Msg.EntSpawn:
            {
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    var e = NetEntity.Read(r);
                    // Without a world the entity waits in _queued, because registering colliders
                    // needs World.
                    if (World is null) _queued.Add(e); else SpawnEntity(e);
                }
                return;
            }
            case Msg.EntUpdate:
            {
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    var e = NetEntity.Read(r);
                    if (World is null)
                    {
                        // Only the latest copy of a queued entity is kept.
                        _queued.RemoveAll(q => q.Id == e.Id);
                        _queued.Add(e);
                    }
                    else
                    {
                        // The old colliders are removed before the new ones are added, so a moved
                        // or changed entity leaves nothing behind.
                        if (Entities.TryGetValue(e.Id, out var old)) EntityColliders.Unregister(old, World, Buildings);
                        Entities[e.Id] = e;
                        EntityColliders.Register(e, World, Buildings);
                        EntityUpdated?.Invoke(e);
                    }
                }
                return;
            }
            case Msg.EntDestroy:
            {
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    uint id = r.GetUInt();
                    byte fx = r.GetByte();
                    // A destroy also cancels a queued spawn. For a known entity, the effect byte
                    // goes into State before EntityDestroyed, so listeners can read it.
                    _queued.RemoveAll(q => q.Id == id);
                    if (Entities.Remove(id, out var gone))
                    {
                        if (World != null) EntityColliders.Unregister(gone, World, Buildings);
                        gone.State = fx;
                        EntityDestroyed?.Invoke(gone);
                    }
                }
                return;
            }
            case Msg.Inventory:
                // All four containers are replaced, in the order main, belt, wear, pack, with the
                // lengths the server sent.
                Main = Wire.GetContainer(r);
                Belt = Wire.GetContainer(r);
                Wear = Wire.GetContainer(r);
                Pack = Wire.GetContainer(r);
                InventoryChanged?.Invoke();
                return;
            case Msg.Container:
                LootEntity = r.GetUInt();
                LootName = r.GetString();
                Loot = Wire.GetContainer(r);
                LootChanged?.Invoke();
                return;
            case Msg.ContainerClosed:
                LootEntity = 0;
                Loot = Array.Empty<Item?>();
                LootChanged?.Invoke();
                return;
            case Msg.Event:
                GameEventReceived?.Invoke(GameEvent.Read(r));
                return;
            case Msg.Zone:
                Zone = Wire.GetZone(r);
                HasZone = true;
                ZoneRecvTime = Clock;
                return;
            case Msg.Match:
                Match = MatchInfo.Read(r);
                MatchRecvTime = Clock;
                // A new lobby or countdown clears the previous round's zone and results.
                if (Match.Phase is MatchPhase.Lobby or MatchPhase.Countdown)
                {
                    HasZone = false;
                    Results = null;
                }
                MatchChanged?.Invoke();
                return;
            case Msg.Roster:
            {
                // Full replacement each time. Flag bits: 1 ready, 2 bot, 4 alive, 8 connected.
                // Afterwards, the history of anyone no longer listed is removed.
                Roster.Clear();
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    var e = new RosterEntry { Id = r.GetUShort(), Name = r.GetString(), Team = r.GetShort() };
                    byte flags = r.GetByte();
                    e.Ready = (flags & 1) != 0;
                    e.Bot = (flags & 2) != 0;
                    e.Alive = (flags & 4) != 0;
                    e.Connected = (flags & 8) != 0;
                    e.Kills = r.GetShort();
                    int wear = r.GetByte();
                    e.Wear = new ushort[wear];
                    for (int j = 0; j < wear; j++) e.Wear[j] = r.GetUShort();
                    Roster[e.Id] = e;
                }
                foreach (ushort gone in History.Keys.Where(k => !Roster.ContainsKey(k)).ToList()) History.Remove(gone);
                RosterChanged?.Invoke();
                return;
            }
            case Msg.Results:
            {
                ResultsWinnerTeam = r.GetUShort();
                // New results clear any earlier kill-replay offer and its answer.
                Replay = null;
                ReplayAnswered = false;
                int n = r.GetUShort();
                var list = new List<ResultEntry>();
                for (int i = 0; i < n; i++)
                    list.Add(new ResultEntry
                    {
                        Id = r.GetUShort(), Name = r.GetString(), Team = r.GetShort(), Placement = r.GetShort(),
                        Kills = r.GetShort(), Assists = r.GetShort(), Damage = r.GetFloat(), Survived = r.GetFloat(), Bot = r.GetBool()
                    });
                Results = list;
                ResultsReceived?.Invoke();
                return;
            }
            case Msg.Notice:
                Notice?.Invoke(r.GetString());
                return;
            case Msg.SkinPackNeed:
                // The server wants our copy of this pack.
                SendSkinPack(r.GetUInt());
                return;
            case Msg.SkinPack:
            {
                uint id = r.GetUInt();
                int total = r.GetInt();
                int at = r.GetInt();
                byte[] data = r.GetBytesWithLength();
                // A total outside 1..716800 is ignored without touching partial state.
                if (total <= 0 || total > 716800) return;
                // A chunk at offset 0 always starts a fresh buffer, dropping any earlier partial
                // transfer of the id.
                if (at == 0) _skinPackIn[id] = (new byte[total], 0);
                // Later chunks must have the same total, start exactly where the last one ended
                // and fit; otherwise the partial pack is discarded. For 40000 bytes, the chunks at
                // 0, 16384 and 32768 complete it.
                if (!_skinPackIn.TryGetValue(id, out var pack) || pack.Buf.Length != total || pack.Got != at || at + data.Length > total)
                {
                    _skinPackIn.Remove(id);
                    return;
                }
                Buffer.BlockCopy(data, 0, pack.Buf, at, data.Length);
                pack.Got += data.Length;
                _skinPackIn[id] = pack;
                if (pack.Got < total) return;
                _skinPackIn.Remove(id);
                SkinPackReceived?.Invoke(id, pack.Buf);
                return;
            }
            case Msg.Tattoo:
            {
                ushort player = r.GetUShort();
                byte part = r.GetByte();
                int total = r.GetInt();
                int at = r.GetInt();
                byte[] data = r.GetBytesWithLength();
                // Parts above 1 are ignored. A total of 0 clears that part for a player we already
                // hold tattoos for.
                if (part > 1) return;
                if (total == 0)
                {
                    if (!TattoosOf.TryGetValue(player, out var cleared)) return;
                    cleared[part] = null;
                    TattoosVersion++;
                    return;
                }
                // Also ignores totals above the part's TattooWire.Max.
                if (total <= 0 || total > TattooWire.Max(part)) return;
                var key = (player, part);
                if (at == 0) _tattooIn[key] = (new byte[total], 0);
                // Same ordering rule as skin packs: same total, contiguous offset, inside bounds,
                // or the partial tattoo is dropped.
                if (!_tattooIn.TryGetValue(key, out var tattoo) || tattoo.Buf.Length != total || tattoo.Got != at || at + data.Length > total)
                {
                    _tattooIn.Remove(key);
                    return;
                }
                Buffer.BlockCopy(data, 0, tattoo.Buf, at, data.Length);
                tattoo.Got += data.Length;
                _tattooIn[key] = tattoo;
                if (tattoo.Got < total) return;
                _tattooIn.Remove(key);
                // The two-slot array is created on a player's first completed part.
                if (!TattoosOf.TryGetValue(player, out var parts)) TattoosOf[player] = parts = new byte[2][];
                parts[part] = tattoo.Buf;
                // Bumped so humanoids wearing this tattoo are rebuilt.
                TattoosVersion++;
                return;
            }
            case Msg.SkinsOf:
            {
                // A null read stops processing the rest of the list. An empty map removes the
                // player's entry. SkinsVersion is bumped even when nothing changed.
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    ushort player = r.GetUShort();
                    var skins = PlayerSkins.Read(r);
                    if (skins is null) break;
                    if (skins.Count == 0) SkinsOf.Remove(player); else SkinsOf[player] = skins;
                }
                SkinsVersion++;
                return;
            }
            case Msg.Looks:
            {
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    ushort player = r.GetUShort();
                    // A leading bool says whether a look follows; false removes the player's look.
                    if (r.GetBool()) Looks[player] = CharacterLook.Read(r); else Looks.Remove(player);
                }
                LooksVersion++;
                return;
            }
            case Msg.VoiceData:
            {
                ushort from = r.GetUShort();
                ushort seq = r.GetUShort();
                // Packets whose remaining payload is not exactly 243 bytes are dropped.
                if (r.AvailableBytes != 243) return;
                var payload = new byte[243];
                r.GetBytes(payload, payload.Length);
                VoiceReceived?.Invoke(from, seq, payload);
                return;
            }
            case Msg.Leaderboard:
                LeaderboardReceived?.Invoke(Leaderboard.Read(r));
                return;
            case Msg.PlayerRules:
            {
                // Bits 1 to 16 set the flags below. Bit 32 is inverted: when set, the minimap is
                // off.
                byte rules = r.GetByte();
                ForceFirstPerson = (rules & 1) != 0;
                SelfVanished = (rules & 2) != 0;
                SelfInfiniteStamina = (rules & 4) != 0;
                ManualStart = (rules & 8) != 0;
                MonumentRadiation = (rules & 16) != 0;
                Minimap = (rules & 32) == 0;
                return;
            }
            case Msg.Traversal:
                // Stored even without a world; Update applies it when the world is installed.
                Traversal = TraversalSet.Read(r);
                if (World != null) World.Traversal = Traversal;
                return;
            case Msg.DemoInfo:
                OnDemoInfo(r);
                return;
            case Msg.DemoChunk:
                OnDemoChunk(r);
                return;
            case Msg.MissionVideo:
                OnMissionVideo(r);
                return;
            case Msg.MissionVideoChunk:
                OnMissionVideoChunk(r);
                return;
            case Msg.KillReplay:
                // A bool says whether a replay follows. ReplayAnswered is set either way, so a
                // false answer records that there is no replay.
                Replay = r.GetBool() ? KillReplay.Read(r) : null;
                ReplayAnswered = true;
                return;
            case Msg.Mission:
            {
                var mission = MissionState.Read(r);
                // The receive time lets MissionClock extrapolate. An inactive mission clears
                // Mission.
                mission.RecvAt = Clock;
                Mission = mission.Active ? mission : null;
                return;
            }
            case Msg.Dig:
            {
                // A reset message adds depth and level count before the cell list. Without terrain
                // heights, the message is dropped before its cells are read.
                bool reset = r.GetBool();
                float depth = reset ? r.GetFloat() : 0f;
                int levels = reset ? r.GetByte() : 0;
                int n = r.GetUShort();
                if (Map?.Heights is null) return;
                var changed = new List<int>();
                // A reset reports every previously dug cell as changed, then clears and
                // reconfigures.
                if (reset)
                {
                    foreach (var (cell, _) in Map.Dig.All) changed.Add(cell);
                    Map.Dig.Clear();
                    Map.Dig.Configure(depth, levels);
                }
                for (int i = 0; i < n; i++)
                {
                    int cell = r.GetInt();
                    byte level = r.GetByte();
                    // After a reset, a listed cell is also reported when Set sees no change but
                    // its level already matches.
                    if (Map.Dig.Set(cell, level)) changed.Add(cell);
                    else if (reset && Map.Dig.LevelAt(cell) == level) changed.Add(cell);
                }
                // The trailing prefab distance is read only on a reset, and only when at least 4
                // bytes remain.
                if (reset && r.AvailableBytes >= 4) Map.Dig.PrefabDistance = r.GetFloat();
                if (changed.Count > 0) DigChanged?.Invoke(changed);
                return;
            }
            case Msg.Markers:
            {
                // Full replacement. MarkerPlaced fires for other players' markers that are new or
                // moved more than 0.5 m (squared 0.25), never for our own.
                var before = new Dictionary<ushort, Vector3>(Markers);
                Markers.Clear();
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    ushort id = r.GetUShort();
                    Markers[id] = NetEntity.GetV(r);
                }
                foreach (var (id, at) in Markers)
                {
                    if (id == MyId) continue;
                    if (!before.TryGetValue(id, out var was) || Vector3.DistanceSquared(was, at) > 0.25f) MarkerPlaced?.Invoke(id);
                }
                return;
            }
            case Msg.TeamBodies:
            {
                // Replaced as a whole with player id to (body entity, position).
                TeamBodies.Clear();
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                {
                    ushort player = r.GetUShort();
                    uint body = r.GetUInt();
                    TeamBodies[player] = (body, NetEntity.GetV(r));
                }
                return;
            }
            case Msg.LockPrompt:
            {
                uint door = r.GetUInt();
                bool set = r.GetBool();
                LockPrompt?.Invoke(door, set);
                return;
            }
            case Msg.Animals:
                // Stamped with Clock so animal positions can be placed in time.
                Animals.Read(r, Clock);
                return;
            case Msg.AdminEsp:
            {
                // Both lists are built fully before the fields are replaced, so a read that throws
                // part way keeps the previous overview.
                var players = new List<EspPlayer>();
                int n = r.GetUShort();
                for (int i = 0; i < n; i++)
                    players.Add(new EspPlayer
                    {
                        Id = r.GetUShort(), Pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()), Team = r.GetShort(),
                        Hp = r.GetByte(), Mode = (MoveMode)r.GetByte(), Kind = r.GetByte(), Held = r.GetUShort()
                    });
                var buildings = new List<EspBuilding>();
                n = r.GetUShort();
                for (int i = 0; i < n; i++)
                    buildings.Add(new EspBuilding { Pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()), Team = r.GetShort(), Blocks = r.GetUShort() });
                EspPlayers = players;
                EspBuildings = buildings;
                EspAt = Clock;
                return;
            }
        }
    }

    /// <summary>
    /// Needs World to be non-null; callers spawn only after Update or after checking it. An
    /// existing id's old colliders are unregistered first.
    /// </summary>
    private void SpawnEntity(NetEntity e)
    {
        if (Entities.TryGetValue(e.Id, out var old)) EntityColliders.Unregister(old, World!, Buildings);
        Entities[e.Id] = e;
        EntityColliders.Register(e, World!, Buildings);
        EntitySpawned?.Invoke(e);
    }

    /// <summary>
    /// Ignored unless in game. A snapshot at or above the last accepted tick updates self state.
    /// Only a strictly newer one moves carriers and runs Reconcile, so a repeated tick is not
    /// replayed twice. Every 30th tick also runs the cleanup sweep.
    /// </summary>
    private void OnSnapshot(Snapshot s)
    {
        if (State != SessionState.InGame) return;
        LastSnapTime = Clock;
        if (s.Tick >= _lastSnapTick)
        {
            bool fresh = s.Tick > _lastSnapTick;
            _lastSnapTick = s.Tick;
            Health = s.Health;
            HealPending = s.HealPending;
            Calories = s.Calories;
            Hydration = s.Hydration;
            Oxygen = s.Oxygen;
            CraftDef = s.CraftDef;
            CraftLeft = s.CraftLeft;
            CraftTotal = s.CraftTotal;
            CraftQueued = s.CraftQueued;
            CraftRecvTime = Clock;
            SelfFlags = s.SelfFlags;
            ReviveProgress = s.ReviveProgress;
            ReloadLeft = s.ReloadLeft;
            UseLeft = s.UseLeft;
            ServerSlot = s.ActiveSlot;
            Spectating = s.Spectating;
            HolsterLeft = SafeHolster.Unpack(s.Holster);
            HolsterRecv = Clock;
            if (fresh)
            {
                CarriersFrom(s);
                Reconcile(s);
            }
            Last = s;
            if (!IsDemo)
            {
                // The estimate snaps to the snapshot tick when it lags by more than 2 ×
                // InterpTicks (7 by default) or leads by over 8. Otherwise it moves 5% toward it:
                // estimate 1000 with tick 1004 becomes 1000.2. Demos skip this because DemoPoll
                // drives the estimate.
                if (ServerTickEst < s.Tick - InterpTicks * 2f || ServerTickEst > s.Tick + 8u) ServerTickEst = s.Tick;
                else ServerTickEst = MathX.Lerp(ServerTickEst, s.Tick, 0.05f);
            }
            foreach (var o in s.Objects)
            {
                // Every object is re-stamped with the current Clock. Kinds 3 to 5 also get a pose
                // recorded in Tracks at the snapshot tick.
                Objects[o.Id] = (o, Clock);
                if (o.Kind is >= 3 and <= 5) Tracks.Record(s.Tick, o.Id, new VehicleTracks.Pose(o.Pos, o.Yaw, o.Pitch, o.Roll));
            }
        }
        foreach (var p in s.Players)
        {
            // Entries are appended only when newer than the player's newest entry; past 40, the
            // oldest is dropped.
            if (!History.TryGetValue(p.Id, out var h)) History[p.Id] = h = new List<(uint Tick, PlayerSnap Snap)>(40);
            if (h.Count > 0 && h[^1].Tick >= s.Tick) continue;
            h.Add((s.Tick, p));
            if (h.Count > 40) h.RemoveAt(0);
        }
        // Every 30th tick: drop histories whose newest entry is over 90 ticks older than this
        // snapshot and objects unseen for over a second, trim Tracks, and forget carriers whose
        // objects are gone.
        if (s.Tick % 30 == 0)
        {
            foreach (ushort id in History.Where(kv => kv.Value.Count > 0 && s.Tick - kv.Value[^1].Tick > 90).Select(kv => kv.Key).ToList())
                History.Remove(id);
            foreach (uint id in Objects.Where(kv => Clock - kv.Value.Seen > 1).Select(kv => kv.Key).ToList())
                Objects.Remove(id);
            Tracks.Forget(s.Tick);
            CarriersForget();
        }
    }

    /// <summary>
    /// Drops acknowledged inputs, replays the rest on the server's state, refreshes carrier
    /// positions for both states, then adopts the result. Under 3 m the drawn position does not
    /// jump: predicted x 10 and replayed x 10.5 add -0.5 to RenderOffset, which then decays.
    /// </summary>
    private void Reconcile(Snapshot s)
    {
        _pending.RemoveAll(c => c.Seq <= s.LastSeq);
        var server = s.Self;
        if (server.Mode is MoveMode.Walk or MoveMode.Swim
                or MoveMode.Freefall or MoveMode.Parachute or MoveMode.Zipline or MoveMode.Vault
            && World != null)
        {
            // Only these modes replay pending inputs; in any other mode the server's state is
            // taken as it is.
            foreach (var c in _pending) PlayerMovement.Simulate(ref server, in c, 1f / 30f, World);
        }
        if (World != null)
        {
            PlayerMovement.CarrierRefresh(ref server, World);
            PlayerMovement.CarrierRefresh(ref Predicted, World);
        }
        // A non-finite replay result falls back to the raw server state. A non-finite error
        // becomes 999, which forces the hard reset below.
        if (!float.IsFinite(server.Pos.X + server.Pos.Y + server.Pos.Z)) server = s.Self;
        float err = Vector3.Distance(server.Pos, Predicted.Pos);
        if (!float.IsFinite(err)) err = 999f;
        // Counted only when both states share a predicted mode and differ by more than 1 cm.
        if (Predicted.Mode is MoveMode.Walk or MoveMode.Swim
                or MoveMode.Freefall or MoveMode.Parachute or MoveMode.Zipline or MoveMode.Vault
            && Predicted.Mode == server.Mode && err > 0.01f)
        {
            Corrections++;
            LastCorrection = err;
        }
        var delta = server.Pos - Predicted.Pos;
        Predicted = server;
        if (err < 3f)
        {
            // Shifting the previous position by the same delta keeps SmoothPos's blend unchanged
            // while the offset cancels the jump.
            RenderOffset -= delta;
            _prevPredPos += delta;
            return;
        }
        // At 3 m or more the position is snapped: the offset is cleared and interpolation restarts
        // at the server position.
        RenderOffset = Vector3.Zero;
        _prevPredPos = server.Pos;
    }

    // ---------------------------------------------------------- map download and load
    public const int ChunkSize = 32768;
    /// <summary>
    /// Open writer for the .map file during a server download. DropMapDownload or FinishDownload
    /// disposes it.
    /// </summary>
    private MapFileWriter? _mapFile;
    /// <summary>
    /// Scratch buffer reused for every map chunk.
    /// </summary>
    private byte[]? _chunkBuf;
    /// <summary>
    /// Bytes received in this download, counted toward _dlEnd - _dlStart.
    /// </summary>
    private long _mapGot;
    /// <summary>
    /// Chunk requests not yet answered; RequestChunks keeps at most 64.
    /// </summary>
    private int _chunksInFlight;
    private byte[]? _colBuf;
    private byte[]? _popBuf;
    /// <summary>
    /// _dlStart and _dlEnd bound the download range in the combined map, col, pop address space;
    /// _nextChunk is the next offset to request.
    /// </summary>
    private long _dlStart;
    private long _dlEnd;
    private long _nextChunk;
    /// <summary>
    /// Written by worker tasks and read by Update. TakeLoaded sets _loaded last and Update reads it
    /// first, so the col and world fields are already in place when _loaded is seen.
    /// </summary>
    private volatile GameMap? _loaded;
    private volatile PrefabColliders? _loadedCol;
    private volatile ColliderWorld? _loadedWorld;
    /// <summary>
    /// A load started before connecting. LoadMapFile takes it only if its map, col and pop hashes
    /// and forest density all match; the Preload fields describe what it loads.
    /// </summary>
    public Task<MapPreload>? PreloadTask;
    public string PreloadMapHash = "";
    public string PreloadColHash = "";
    public string PreloadPopHash = "";
    public int PreloadForestDensity = 100;
    /// <summary>
    /// True once LoadMapFile took PreloadTask instead of starting its own load.
    /// </summary>
    public bool UsedPreload { get; private set; }

    /// <summary>
    /// An alias wins. Otherwise the file goes in MapCacheDir, or in the temp directory with a
    /// "royale_" prefix.
    /// </summary>
    private string CachePath(string file)
    {
        if (CacheAlias != null && CacheAlias.TryGetValue(file, out var alias)) return alias;
        return MapCacheDir == null ? Path.Combine(Path.GetTempPath(), "royale_" + file) : Path.Combine(MapCacheDir, file);
    }

    /// <summary>
    /// Null when the welcome announced no population file.
    /// </summary>
    private string? PopCachePath => PopBytes <= 0 ? null : CachePath(PopHash + ".pop");

    /// <summary>
    /// Tries in order: a preloaded map object, procedural generation, all files cached at the exact
    /// announced sizes, a one-time web download, then chunks from the server. The cache check
    /// compares sizes only; hashes are checked when a download finishes.
    /// </summary>
    private void BeginMap()
    {
        string mapPath = CachePath(MapHash + ".map");
        string? colPath = ColBytes > 0 ? CachePath(ColHash + ".col") : null;
        // A match sets _loaded directly, so the next Update installs it and builds World there.
        if (PreloadedMap != null && (PreloadedMap.Hash == MapHash || (MapHash == "procedural" && PreloadedMap.Name == MapName)))
        {
            State = SessionState.LoadingMap;
            _loadedCol = PreloadedCol;
            _loaded = PreloadedMap;
            return;
        }
        if (MapHash == "procedural")
        {
            State = SessionState.LoadingMap;
            Status = "Generating map...";
            // The name is split on '_': the second part is the size (default 2000), the third is
            // the seed (default 1). A name such as "x_3000_42" gives 3000 m with seed 42.
            string[] parts = MapName.Split('_');
            int size = parts.Length > 1 && int.TryParse(parts[1], out int sz) ? sz : 2000;
            ulong seed = parts.Length > 2 && ulong.TryParse(parts[2], out ulong sd) ? sd : 1UL;
            if (!MapAnnounce.ValidProceduralSize(size))
            {
                Fatal($"The server asked for an impossible map size ({size} m)");
                return;
            }
            bool training = GameMap.IsTrainingName(MapName);
            // Generation runs on a worker; its continuation stores the map in _loaded for Update.
            Task.Run(() => training ? GameMap.CreateTraining(size) : GameMap.CreateProcedural(size, seed, false))
                .ContinueWith(t => _loaded = t.Result);
            return;
        }
        // Each piece counts as present only at its exact announced size; a piece announced at 0
        // bytes is always present.
        bool haveMap = File.Exists(mapPath) && new FileInfo(mapPath).Length == MapBytes;
        bool haveCol = ColBytes == 0 || (File.Exists(colPath) && new FileInfo(colPath!).Length == ColBytes);
        bool havePop = PopBytes == 0 || (File.Exists(PopCachePath) && new FileInfo(PopCachePath!).Length == PopBytes);
        if (haveMap && haveCol && havePop)
        {
            LoadMapFile(mapPath, colPath);
            return;
        }
        // When the web path starts, it reruns BeginMap through HttpMapPoll once it finishes.
        if (TryHttpMap(haveMap, haveCol, havePop)) return;
        State = SessionState.DownloadingMap;
        // The range runs from the first missing piece to the last. With map 1000, col 200 and pop
        // 50, only col missing gives 1000..1200, and only map missing gives 0..1000. A cached
        // piece inside the range is fetched again but not stored.
        _dlStart = !haveMap ? 0 : !haveCol ? MapBytes : MapBytes + ColBytes;
        _dlEnd = !havePop ? MapBytes + ColBytes + PopBytes : !haveCol ? MapBytes + ColBytes : MapBytes;
        // Any earlier partial download is closed before a new one opens.
        DropMapDownload();
        if (!haveMap)
        {
            // Requires free space for the map plus 64 MB.
            long free = MapFileWriter.FreeSpace(mapPath);
            if (free < MapBytes + 64L * 1024 * 1024)
            {
                Fatal($"Not enough disk space for the map {MapName}: {MapBytes / 1048576.0:F0} MB needed, {free / 1048576.0:F0} MB free");
                return;
            }
            try { _mapFile = new MapFileWriter(mapPath, MapBytes); }
            catch (Exception e)
            {
                Fatal("The map cache can't be written: " + e.Message);
                return;
            }
        }
        // The sidecars are buffered in memory. A cached sidecar has no buffer, and OnChunk
        // discards bytes aimed at it.
        _colBuf = haveCol ? null : new byte[ColBytes];
        _popBuf = havePop ? null : new byte[PopBytes];
        _mapGot = 0;
        _chunksInFlight = 0;
        _nextChunk = _dlStart;
        RequestChunks();
    }

    /// <summary>
    /// Disposes the map writer and drops both sidecar buffers; chunks still arriving are then not
    /// stored.
    /// </summary>
    private void DropMapDownload()
    {
        _mapFile?.Dispose();
        _mapFile = null;
        _colBuf = _popBuf = null;
    }

    /// <summary>
    /// MB for totals under 10 GiB, otherwise GB with two decimals; (524288000, 1073741824) gives
    /// "500 / 1024 MB".
    /// </summary>
    public static string SizeText(long got, long total)
    {
        if (total < 10L * 1024 * 1024 * 1024) return $"{got / 1048576.0:F0} / {total / 1048576.0:F0} MB";
        return $"{got / 1073741824.0:F2} / {total / 1073741824.0:F2} GB";
    }

    /// <summary>
    /// Keeps up to 64 offset requests in flight. A chunk's end is clamped at the map/col and
    /// col/pop boundaries, so no chunk straddles two files. With MapBytes 40000, the requests are
    /// 0, then 32768 ending at 40000, and the next one starts at col's first byte.
    /// </summary>
    private void RequestChunks()
    {
        while (_chunksInFlight < 64 && _nextChunk < _dlEnd)
        {
            long off = _nextChunk;
            _nextChunk += ChunkSize;
            if (off < MapBytes && _nextChunk > MapBytes) _nextChunk = MapBytes;
            else if (off < MapBytes + ColBytes && _nextChunk > MapBytes + ColBytes) _nextChunk = MapBytes + ColBytes;
            _chunksInFlight++;
            Send(Msg.MapRequest, w => w.Put(off));
        }
    }

    /// <summary>
    /// A malformed header fails the session even outside a download; well-formed chunks outside
    /// DownloadingMap are ignored. Each chunk goes to the map file, col buffer or pop buffer by
    /// offset. Every valid chunk counts toward progress and frees a request slot, even when its
    /// bytes are not stored.
    /// </summary>
    private void OnChunk(long off, NetDataReader r, int len)
    {
        if (off < 0 || len <= 0 || len > ChunkSize)
        {
            Fatal("The server sent an invalid map chunk");
            return;
        }
        if (State != SessionState.DownloadingMap) return;
        if (off < MapBytes)
        {
            if (_mapFile != null && off + len <= MapBytes)
            {
                // Map bytes go through one reused scratch buffer because the writer takes a span.
                _chunkBuf ??= new byte[ChunkSize];
                r.GetBytes(_chunkBuf, 0, len);
                try { _mapFile.Write(off, _chunkBuf.AsSpan(0, len)); }
                catch (Exception e)
                {
                    Fatal("The map download can't be written: " + e.Message);
                    return;
                }
            }
        }
        else if (off < MapBytes + ColBytes)
        {
            if (_colBuf != null && off - MapBytes + len <= _colBuf.Length) r.GetBytes(_colBuf, (int)(off - MapBytes), len);
        }
        else if (_popBuf != null && off - MapBytes - ColBytes + len <= _popBuf.Length)
        {
            r.GetBytes(_popBuf, (int)(off - MapBytes - ColBytes), len);
        }
        _mapGot += len;
        _chunksInFlight--;
        // Floored at 1 for the percent division: 600 of 1200 bytes shows 50%.
        long total = Math.Max(1L, _dlEnd - _dlStart);
        Status = $"Downloading map {MapName}: {_mapGot * 100 / total}% ({SizeText(_mapGot, total)})";
        // When the whole range is counted, the download is verified and loaded; otherwise more
        // chunks are requested.
        if (_mapGot >= total)
        {
            FinishDownload();
            return;
        }
        RequestChunks();
    }

    /// <summary>
    /// Checks sidecar SHA-1s against the announced hashes, then has the map writer finish and
    /// verify against MapHash, writes the sidecars into the cache and starts loading. A failed
    /// sidecar write only sets Status, and loading still goes ahead.
    /// </summary>
    private void FinishDownload()
    {
        string mapPath = CachePath(MapHash + ".map");
        string? colPath = ColBytes > 0 ? CachePath(ColHash + ".col") : null;
        if ((_colBuf != null && !MapAnnounce.MatchesSha1(_colBuf, ColHash)) || (_popBuf != null && !MapAnnounce.MatchesSha1(_popBuf, PopHash)))
        {
            Fatal("The map download doesn't match what the server announced");
            return;
        }
        if (_mapFile != null)
        {
            // The field is cleared first, so the DropMapDownload inside Fatal cannot touch this
            // writer; the finally block disposes it once.
            var file = _mapFile;
            _mapFile = null;
            bool ok;
            try
            {
                Status = "Checking map " + MapName + "...";
                ok = file.Finish(MapHash);
            }
            catch (Exception e)
            {
                Fatal("The map download can't be saved: " + e.Message);
                return;
            }
            finally
            {
                file.Dispose();
            }
            if (!ok)
            {
                Fatal("The map download doesn't match what the server announced");
                return;
            }
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mapPath)!);
            if (_colBuf != null) File.WriteAllBytes(colPath!, _colBuf);
            if (_popBuf != null) File.WriteAllBytes(PopCachePath!, _popBuf);
        }
        catch (Exception e) { Status = "map cache write failed: " + e.Message; }
        _colBuf = null;
        _popBuf = null;
        LoadMapFile(mapPath, colPath);
    }

    /// <summary>
    /// Runs as a task continuation, off the calling thread. A fault or null result marks the
    /// session Failed with the inner exception's message. _loaded is assigned last so Update sees a
    /// complete set.
    /// </summary>
    private void TakeLoaded(Task<MapPreload> t)
    {
        if (t.IsFaulted || t.Result == null)
        {
            Status = "Map load failed: " + t.Exception?.InnerException?.Message;
            State = SessionState.Failed;
            return;
        }
        var p = t.Result;
        Forest = p.Forest;
        _loadedCol = p.Col;
        _loadedWorld = p.World;
        _loaded = p.Map;
    }

    /// <summary>
    /// Reuses PreloadTask only when its map, col and pop hashes and forest density match; "" stands
    /// for an absent col or pop file. Otherwise starts MapPreload.Load on a worker.
    /// </summary>
    private void LoadMapFile(string path, string? colPath)
    {
        State = SessionState.LoadingMap;
        Status = "Loading map " + MapName + "...";
        MapPath = path;
        PopPath = PopCachePath != null && File.Exists(PopCachePath) ? PopCachePath : null;
        if (PreloadTask != null && PreloadMapHash == MapHash
            && PreloadColHash == (ColBytes > 0 ? ColHash : "")
            && PreloadPopHash == (PopBytes > 0 && PopPath != null ? PopHash : "")
            && PreloadForestDensity == ForestDensity)
        {
            var preload = PreloadTask;
            PreloadTask = null;
            UsedPreload = true;
            // The reused preload may still be running; the continuation waits for it.
            if (!preload.IsCompleted) Status = "Loading map " + MapName + " (started when the game did)...";
            preload.ContinueWith(TakeLoaded);
            return;
        }
        // The pool, pop path and density are copied into locals, so later field changes cannot
        // reach the worker.
        var pool = Pool;
        string? popPath = PopPath;
        int forest = ForestDensity;
        Task.Run(() => MapPreload.Load(path, colPath, popPath, pool, forest)).ContinueWith(TakeLoaded);
    }

    private GadgetSet Map2Gadgets() => GadgetSet.Build(Map!);

    /// <summary>
    /// Call each frame from the same thread as Poll. It polls the web download, and when a load
    /// result is waiting it installs it once. When the result carries no world, one is built here.
    /// Then traversal and queued entities are applied, the state becomes InGame, and MapLoaded is
    /// sent; skins and tattoos are sent too unless a demo is playing.
    /// </summary>
    public void Update()
    {
        HttpMapPoll();
        if (_loaded is null) return;
        Map = _loaded;
        _loaded = null;
        PrefabCol = _loadedCol;
        _loadedCol = null;
        if (_loadedWorld != null)
        {
            World = _loadedWorld;
            _loadedWorld = null;
        }
        else
        {
            // Preloaded and procedural maps arrive without a world, so colliders and gadgets are
            // built here on this thread.
            World = new ColliderWorld(Map);
            PrefabCol?.Register(World);
            Map.Objects?.RegisterCollision(World, PrefabCol);
            World.Gadgets = Map2Gadgets();
        }
        if (Traversal != null) World.Traversal = Traversal;
        // Entities parked before World existed are spawned now that colliders can be registered.
        foreach (var e in _queued) SpawnEntity(e);
        _queued.Clear();
        State = SessionState.InGame;
        Status = "In game";
        // During a demo there is no connected peer, so Send drops this.
        Send(Msg.MapLoaded, _ => { });
        if (!IsDemo)
        {
            SendSkins();
            SendTattoos();
        }
        MapReady?.Invoke();
    }

    // ---------------------------------------------------------- demos
    public int DemoBytes;
    /// <summary>
    /// Length and name from the server's demo offer (DemoInfo).
    /// </summary>
    public float DemoSeconds;
    public string DemoName = "";
    public byte[]? DemoFileBytes;
    /// <summary>
    /// Buffer of a download in progress; _demoGot is the offset the next chunk must start at.
    /// </summary>
    private byte[]? _demoBuf;
    private int _demoGot;
    /// <summary>
    /// Offers above this size are ignored.
    /// </summary>
    public const int MaxDemoBytes = 96 * 1024 * 1024;
    public DemoPlayback? Demo;
    public bool DemoPaused;
    public float DemoSpeed = 1f;
    public Vector3 DemoView;
    /// <summary>The player the demo camera follows; 0 = free camera.</summary>
    public ushort DemoTarget;
    /// <summary>
    /// Our id during playback. DemoRaw gives it a roster entry after each recorded roster.
    /// </summary>
    public const ushort DemoViewerId = 65535;
    /// <summary>
    /// Entities within 340 m of DemoView are streamed in and dropped beyond 380 m. Players and
    /// objects within 900 m go into built snapshots.
    /// </summary>
    public const float DemoStreamRadius = 340f;
    public const float DemoPlayerRadius = 900f;
    /// <summary>
    /// Next Clock time at which DemoStream runs, every half second.
    /// </summary>
    private double _demoAoiAt;
    /// <summary>
    /// Demo tick at which the plane clock reads zero; NaN until a recorded Match message has been
    /// replayed.
    /// </summary>
    private float _demoPlane0 = float.NaN;
    /// <summary>
    /// The followed player's held item in slot 0, rebuilt only when it changes.
    /// </summary>
    private readonly Item?[] _demoBelt = new Item?[6];

    public bool DemoDownloading => _demoBuf != null;
    /// <summary>
    /// Fraction of the download received, 1 once the file is held, 0 when nothing has been offered
    /// or fetched.
    /// </summary>
    public float DemoProgress => _demoBuf is { } b ? _demoGot / (float)Math.Max(1, b.Length) : (DemoFileBytes is null ? 0f : 1f);
    public event Action? DemoOffered;
    public event Action? DemoDownloaded;

    /// <summary>
    /// Only with an offer and no download or file already present. It asks for offset 0, and each
    /// chunk reply asks for the next offset.
    /// </summary>
    public void RequestDemo()
    {
        if (DemoBytes <= 0 || _demoBuf != null || DemoFileBytes != null) return;
        _demoBuf = new byte[DemoBytes];
        _demoGot = 0;
        Send(Msg.DemoGet, w => w.Put(0));
    }

    /// <summary>
    /// A valid offer replaces any earlier download or file. A size of 0 or over MaxDemoBytes is
    /// ignored.
    /// </summary>
    private void OnDemoInfo(NetDataReader r)
    {
        string name = r.GetString();
        int bytes = r.GetInt();
        float seconds = r.GetFloat();
        if (bytes <= 0 || bytes > MaxDemoBytes) return;
        DemoName = name;
        DemoBytes = bytes;
        DemoSeconds = seconds;
        _demoBuf = null;
        DemoFileBytes = null;
        DemoOffered?.Invoke();
    }

    /// <summary>
    /// Chunks must match the total and start exactly at _demoGot; anything else is dropped with no
    /// new request, which ends the transfer. The rest of the message is the data.
    /// </summary>
    private void OnDemoChunk(NetDataReader r)
    {
        int at = r.GetInt(), total = r.GetInt(); int n = r.AvailableBytes;
        if (_demoBuf is null || total != _demoBuf.Length || at != _demoGot || n <= 0 || at + n > total) return;
        r.GetBytes(_demoBuf, at, n);
        _demoGot += n;
        if (_demoGot >= total)
        {
            DemoFileBytes = _demoBuf;
            _demoBuf = null;
            DemoDownloaded?.Invoke();
            return;
        }
        // Copied so the lambda sends this value.
        int next = _demoGot;
        Send(Msg.DemoGet, w => w.Put(next));
    }

    public bool IsDemo => Demo != null;
    public uint DemoFirstTick => Demo?.File.Header.FirstTick ?? 0u;
    public uint DemoLastTick => Demo?.File.Header.LastTick ?? 0u;
    /// <summary>
    /// Ticks run at 30 per second: first tick 3000 with the estimate at 3900 gives 30 s.
    /// </summary>
    public float DemoTime => IsDemo ? (ServerTickEst - DemoFirstTick) / 30f : 0f;
    public float DemoLength => IsDemo ? (DemoLastTick - DemoFirstTick) / 30f : 0f;
    /// <summary>
    /// The end counts as reached within half a tick of the last one.
    /// </summary>
    public bool DemoAtEnd => IsDemo && ServerTickEst >= DemoLastTick - 0.5f;

    /// <summary>
    /// Returns an error text or null. It copies the header into the welcome fields, validates them
    /// like a welcome and requires a non-procedural map to be preloaded or cached at its exact
    /// size. Then it follows the normal BeginMap path. An unknown mode falls back to Solo.
    /// </summary>
    public string? StartDemo(DemoFile f)
    {
        var h = f.Header;
        if (h.Protocol != 42) return $"This demo was recorded by another version of the game (protocol {h.Protocol}, this is 42).";
        MyId = DemoViewerId;
        ServerName = h.Server;
        MapName = h.Map;
        MapHash = h.MapHash;
        MapBytes = h.MapBytes;
        ColHash = h.ColHash;
        ColBytes = h.ColBytes;
        PopHash = h.PopHash;
        PopBytes = h.PopBytes;
        ForestDensity = ForestLayout.Clamp(h.ForestDensity);
        Mode = Modes.TryParse(h.Mode, out var mode) ? mode : GameMode.Solo;
        if (WelcomeProblem() is { } problem) return "This demo names a map this game can't use: " + problem;
        if (MapHash != "procedural" && (PreloadedMap == null || PreloadedMap.Hash != MapHash))
        {
            string map = CachePath(MapHash + ".map");
            bool haveMap = File.Exists(map) && new FileInfo(map).Length == MapBytes;
            bool haveCol = ColBytes == 0 || File.Exists(CachePath(ColHash + ".col"));
            if (!haveMap || !haveCol)
                return "The map of this demo (" + MapName + ") is not on this PC yet. Join the server it was played on once (the map is kept after that), then play the demo again.";
        }
        Demo = new DemoPlayback(f);
        DemoPaused = false;
        DemoSpeed = 1f;
        DemoTarget = 0;
        ServerTickAtWelcome = h.FirstTick;
        ServerTickEst = h.FirstTick;
        Welcomed?.Invoke();
        BeginMap();
        return null;
    }

    /// <summary>
    /// Replaces Poll during playback: there is no network or input stepping. The estimate advances
    /// at DemoSpeed unless paused, capped at the last tick. Recorded data up to it goes to this
    /// session as sink, and entities are re-streamed every 0.5 s.
    /// </summary>
    private void DemoPoll(double dt)
    {
        Clock += dt;
        if (State != SessionState.InGame) return;
        if (!DemoPaused) ServerTickEst = MathF.Min(ServerTickEst + (float)(dt * 30 * DemoSpeed), DemoLastTick);
        Demo!.AdvanceTo((uint)ServerTickEst, this);
        if (Clock >= _demoAoiAt)
        {
            _demoAoiAt = Clock + 0.5;
            DemoStream();
        }
    }

    /// <summary>
    /// A backward seek resets playback to the start. AdvanceTo with a null sink then runs to the
    /// tick without emitting anything. All derived state is cleared, and the raw messages kept in
    /// LastRaw are re-applied in order of their fourth element. Then entities are re-streamed and
    /// one frame is built.
    /// </summary>
    public void DemoSeek(uint tick)
    {
        if (!IsDemo || State != SessionState.InGame) return;
        tick = Math.Clamp(tick, DemoFirstTick, DemoLastTick);
        if (tick < Demo!.Tick) Demo.Reset();
        Demo.AdvanceTo(tick, null);
        foreach (var e in Entities.Values.ToList()) DemoForget(e.Id, 0);
        History.Clear();
        Objects.Clear();
        _lastSnapTick = 0;
        Last = null;
        Results = null;
        Replay = null;
        ReplayAnswered = false;
        Playing = null;
        HasZone = false;
        _demoPlane0 = float.NaN;
        foreach (var kv in Demo.LastRaw.OrderBy(kv => kv.Value.Item4))
            DemoRaw(kv.Value.Item1, kv.Value.Item2, kv.Value.Item3);
        ServerTickEst = tick;
        DemoStream();
        DemoFrame(tick);
    }

    /// <summary>
    /// Candidates are recorded players who are not dead, spectating or in the plane and whose
    /// roster team is not -2, sorted by id. dir 0 or no candidate selects the free camera. With ids
    /// [3, 7, 9], target 9 and dir +1, the next is 3; an unlisted target jumps to the first or
    /// last.
    /// </summary>
    public void DemoWatch(int dir)
    {
        if (!IsDemo) return;
        var ids = Demo!.Players.Values
            .Where(p => p.Mode is not (MoveMode.Dead or MoveMode.Spectate or MoveMode.InPlane) && Roster.TryGetValue(p.Id, out var e) && e.Team != -2)
            .Select(p => p.Id)
            .OrderBy(x => x)
            .ToList();
        if (dir == 0 || ids.Count == 0)
        {
            DemoTarget = 0;
            return;
        }
        int i = ids.IndexOf(DemoTarget);
        DemoTarget = i < 0 ? (dir > 0 ? ids[0] : ids[^1]) : ids[((i + dir) % ids.Count + ids.Count) % ids.Count];
    }

    /// <summary>
    /// Live: the match's plane time plus Clock elapsed since receipt. In a demo, once _demoPlane0
    /// is known: ticks since it divided by 30.
    /// </summary>
    public float PlaneClock => !IsDemo || float.IsNaN(_demoPlane0)
        ? Match.PlaneTime + (float)(Clock - MatchRecvTime)
        : (ServerTickEst - _demoPlane0) / 30f;

    /// <summary>
    /// Drops entities missing from the recording and non-buildings farther than 380 m from
    /// DemoView. Spawns missing recorded entities that are buildings or within 340 m. The 40 m gap
    /// stops entities at the edge from flipping every pass. Spawn order is buildings, then blocks,
    /// then the rest, each by id.
    /// </summary>
    private void DemoStream()
    {
        float keep = DemoStreamRadius * DemoStreamRadius;
        float drop = (DemoStreamRadius + 40f) * (DemoStreamRadius + 40f);
        List<uint>? gone = null;
        foreach (var e in Entities.Values)
        {
            if (!Demo!.Entities.ContainsKey(e.Id) || (e.Kind != EntKind.Building && Vector3.DistanceSquared(e.Pos, DemoView) > drop))
                (gone ??= new List<uint>()).Add(e.Id);
        }
        if (gone != null)
            foreach (uint id in gone) DemoForget(id, 0);
        foreach (var e in Demo!.Entities.Values
                     .Where(e => !Entities.ContainsKey(e.Id) && (e.Kind == EntKind.Building || Vector3.DistanceSquared(e.Pos, DemoView) <= keep))
                     .OrderBy(e => e.Kind == EntKind.Building ? 0 : e.Kind == EntKind.Block ? 1 : 2)
                     .ThenBy(e => e.Id)
                     .ToList())
            SpawnEntity(e);
    }

    /// <summary>
    /// Same steps as EntDestroy: unregister colliders, store the effect byte, raise
    /// EntityDestroyed.
    /// </summary>
    private void DemoForget(uint id, byte fx)
    {
        if (!Entities.Remove(id, out var e)) return;
        if (World != null) EntityColliders.Unregister(e, World, Buildings);
        e.State = fx;
        EntityDestroyed?.Invoke(e);
    }

    private bool DemoNear(Vector3 p) => Vector3.DistanceSquared(p, DemoView) <= DemoStreamRadius * DemoStreamRadius;

    /// <summary>
    /// Runs one recorded message through Handle; an exception becomes a demo Status line.
    /// </summary>
    public void DemoRaw(byte[] buf, int off, int len)
    {
        if (len <= 0) return;
        var msg = (Msg)buf[off];
        try { Handle(new NetDataReader(buf, off, off + len)); }
        catch (Exception e) { Status = "demo: " + e.Message; }
        if (msg == Msg.Roster)
        {
            // A recorded roster never lists the viewer, so one is added to keep Me non-null.
            Roster[MyId] = new RosterEntry { Id = MyId, Name = "Demo", Team = -3, Alive = false, Connected = true, Wear = Array.Empty<ushort>() };
            RosterChanged?.Invoke();
            return;
        }
        // Works back to the tick where the plane clock was zero: tick 9000 with PlaneTime 10 gives
        // 8700.
        if (msg == Msg.Match) _demoPlane0 = Demo!.Tick - Match.PlaneTime * 30f;
    }

    /// <summary>
    /// Buildings always spawn; other entities only near the view, and far ones arrive later through
    /// DemoStream.
    /// </summary>
    public void DemoSpawn(NetEntity e)
    {
        if (e.Kind == EntKind.Building || DemoNear(e.Pos)) SpawnEntity(e);
    }

    /// <summary>
    /// An unknown id is spawned only if near. A known one is replaced, with its colliders
    /// re-registered.
    /// </summary>
    public void DemoUpdate(NetEntity e)
    {
        if (!Entities.TryGetValue(e.Id, out var old))
        {
            if (DemoNear(e.Pos)) SpawnEntity(e);
            return;
        }
        if (World != null) EntityColliders.Unregister(old, World, Buildings);
        Entities[e.Id] = e;
        if (World != null) EntityColliders.Register(e, World, Buildings);
        EntityUpdated?.Invoke(e);
    }

    public void DemoDestroy(uint id, byte fx) => DemoForget(id, fx);

    /// <summary>
    /// An event with a positive range is dropped when farther than max(range, 250) m from the view;
    /// range 100 gives a 250 m cutoff. Hit and Hurt events are never forwarded.
    /// </summary>
    public void DemoEvent(GameEvent e, float range)
    {
        if (range > 0f && Vector3.DistanceSquared(e.Pos, DemoView) > MathF.Max(range, 250f) * MathF.Max(range, 250f)) return;
        if (e.Kind is EvKind.Hit or EvKind.Hurt) return;
        GameEventReceived?.Invoke(e);
    }

    /// <summary>
    /// Builds the snapshot a spectator at DemoView would get: players within 900 m plus the target,
    /// and objects within 900 m. LastSeq is _seq, so Reconcile drops every pending input. Health
    /// comes from the target, then the snapshot goes through OnSnapshot.
    /// </summary>
    public void DemoFrame(uint tick)
    {
        // Equal counts, and equal elements when both lists exist; null and empty count as the
        // same.
        static bool SameMods(List<ushort>? m, IReadOnlyList<ushort>? n)
            => (m?.Count ?? 0) == (n?.Count ?? 0) && (m is null || m.SequenceEqual(n!));

        var s = new Snapshot { Tick = tick, LastSeq = _seq, Spectating = DemoTarget, Health = 100f, Calories = 250f, Hydration = 250f, Oxygen = 1f };
        s.Self = new MoveState { Mode = MoveMode.Spectate, Pos = DemoView };
        float near = DemoPlayerRadius * DemoPlayerRadius;
        foreach (var p in Demo!.Players.Values)
            if (p.Id == DemoTarget || Vector3.DistanceSquared(p.Pos, DemoView) <= near) s.Players.Add(p);
        foreach (var o in Demo.Objects.Values)
            if (Vector3.DistanceSquared(o.Pos, DemoView) <= near) s.Objects.Add(o);
        ushort held = 0;
        IReadOnlyList<ushort>? mods = null;
        if (DemoTarget != 0 && Demo.Players.TryGetValue(DemoTarget, out var target))
        {
            s.Health = target.Hp;
            held = target.Held;
            mods = target.Mods;
            // A reloading target shows as a fixed 0.5 s of ReloadLeft.
            if ((target.Flags & PFlags.Reloading) != 0) s.ReloadLeft = 0.5f;
        }
        // The belt is rebuilt only when the held def or mods change, so InventoryChanged does not
        // fire every frame. Belt gets a clone of _demoBelt, and Main and Wear are emptied.
        if ((_demoBelt[0]?.DefId ?? 0) != held || !SameMods(_demoBelt[0]?.Mods, mods))
        {
            _demoBelt[0] = held == 0 ? null : new Item(held, 1, ItemDefs.Get(held)?.Weapon?.MagSize ?? 0) { Mods = mods?.ToList() };
            Belt = (Item?[])_demoBelt.Clone();
            Main = new Item?[24];
            Wear = new Item?[9];
            InventoryChanged?.Invoke();
        }
        s.ActiveSlot = 0;
        OnSnapshot(s);
    }

    // ---------------------------------------------------------- map download over the web
    public static TimeSpan HttpMapTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Each URL is filtered by SafeUrl; "" means none.
    /// </summary>
    public string MapUrl = "";
    public string ColUrl = "";
    public string PopUrl = "";
    /// <summary>
    /// One note per web job, joined with "; ".
    /// </summary>
    public string HttpMapResult = "";
    /// <summary>
    /// Set by the worker when all jobs end and consumed by HttpMapPoll.
    /// </summary>
    private volatile bool _httpDone;
    /// <summary>
    /// The web path runs at most once per session; BeginMap's rerun afterwards falls through to the
    /// cache check or server chunks.
    /// </summary>
    private bool _httpTried;

    /// <summary>
    /// The URLs only matter if they arrive before the Welcome that calls BeginMap.
    /// </summary>
    private void ReadMapUrls(NetDataReader r)
    {
        MapUrl = SafeUrl(r.GetString());
        ColUrl = SafeUrl(r.GetString());
        PopUrl = SafeUrl(r.GetString());
    }

    /// <summary>An absolute http(s) URL of sane length, or "".</summary>
    public static string SafeUrl(string s)
    {
        // Blank or over-2048-character input gives "".
        if (string.IsNullOrWhiteSpace(s) || s.Length > 2048) return "";
        // The input is trimmed first. Relative URLs and schemes other than http or https give "",
        // and a valid one is returned in its normalised AbsoluteUri form.
        if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return "";
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Adds a job for each missing piece that has a URL and a nonzero size; with none, it returns
    /// false and BeginMap uses server chunks. The jobs run one after another on a worker, and one
    /// failure does not stop the rest. When they end, HttpMapPoll reruns BeginMap, which checks the
    /// cache again.
    /// </summary>
    private bool TryHttpMap(bool haveMap, bool haveCol, bool havePop)
    {
        if (_httpTried) return false;
        var jobs = new List<(string Url, string Target, string Hash, long Bytes)>();
        if (!haveMap && MapUrl != "") jobs.Add((MapUrl, CachePath(MapHash + ".map"), MapHash, MapBytes));
        if (!haveCol && ColUrl != "" && ColBytes > 0) jobs.Add((ColUrl, CachePath(ColHash + ".col"), ColHash, ColBytes));
        if (!havePop && PopUrl != "" && PopBytes > 0) jobs.Add((PopUrl, PopCachePath!, PopHash, PopBytes));
        if (jobs.Count == 0) return false;
        _httpTried = true;
        _httpDone = false;
        State = SessionState.DownloadingMap;
        Status = "Downloading map " + MapName + " (web)...";
        string name = MapName;
        Task.Run(async () =>
        {
            var notes = new List<string>();
            // Follows at most 3 redirects; the timeout covers each request.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 }) { Timeout = HttpMapTimeout };
            foreach (var job in jobs)
            {
                try
                {
                    await Fetch(http, job.Url, job.Target, job.Hash, job.Bytes, name);
                    notes.Add($"ok {Path.GetFileName(job.Target)} {job.Bytes} bytes from {job.Url}");
                }
                catch (Exception e) { notes.Add("failed " + job.Url + ": " + e.Message); }
            }
            HttpMapResult = string.Join("; ", notes);
            Console.WriteLine("[mapurl] " + HttpMapResult);
            _httpDone = true;
        });
        return true;
    }

    /// <summary>
    /// Streams one file into a MapFileWriter. It rejects: redirects to another scheme, a failed
    /// status, a Content-Length different from the announced size, announced sizes over 16 GiB for
    /// .map or 512 MiB otherwise, too little disk, more or fewer bytes than announced, and a hash
    /// mismatch at Finish.
    /// </summary>
    private async Task Fetch(HttpClient http, string url, string path, string hash, long bytes, string name)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        var final = resp.RequestMessage?.RequestUri;
        if (final != null && final.Scheme != Uri.UriSchemeHttp && final.Scheme != Uri.UriSchemeHttps)
            throw new IOException("redirected off http(s)");
        resp.EnsureSuccessStatusCode();
        if (resp.Content.Headers.ContentLength is { } length && length != bytes)
            throw new IOException($"size {length}, the server announced {bytes}");
        bool isMap = path.EndsWith(".map", StringComparison.OrdinalIgnoreCase);
        if (bytes <= 0 || bytes > (isMap ? 16L * 1024 * 1024 * 1024 : 512L * 1024 * 1024))
            throw new IOException("bad announced size");
        if (MapFileWriter.FreeSpace(path) < bytes + 64L * 1024 * 1024)
            throw new IOException($"not enough disk space for {bytes / 1048576.0:F0} MB");
        using var file = new MapFileWriter(path, bytes);
        long got = 0;
        await using (var s = await resp.Content.ReadAsStreamAsync())
        {
            var tmp = new byte[262144];
            using var stall = new CancellationTokenSource();
            while (true)
            {
                // Re-armed before each read, so the timeout limits each stall rather than the
                // whole download.
                stall.CancelAfter(HttpMapTimeout);
                int n = await s.ReadAsync(tmp, stall.Token);
                if (n <= 0) break;
                if (got + n > bytes) throw new IOException($"more than the announced {bytes} bytes");
                file.Write(got, tmp.AsSpan(0, n));
                got += n;
                // Status is written from the worker thread as bytes arrive.
                Status = $"Downloading map {name} (web): {got * 100 / bytes}% ({SizeText(got, bytes)})";
            }
        }
        if (got != bytes) throw new IOException($"got {got} of {bytes} bytes");
        if (!file.Finish(hash)) throw new IOException("SHA1 doesn't match what the server announced");
    }

    /// <summary>
    /// Reruns BeginMap only if still downloading; if the session has moved on, the finished result
    /// is left unused.
    /// </summary>
    private void HttpMapPoll()
    {
        if (!_httpDone) return;
        _httpDone = false;
        if (State == SessionState.DownloadingMap) BeginMap();
    }

    // ---------------------------------------------------------- mission video
    /// <summary>Upper bound on how long one mission video may be; 64 MB keeps a hostile or
    /// broken server's announced size from filling a player's disk.</summary>
    public const int MaxMissionVideoBytes = 64 * 1024 * 1024;

    /// <summary>The announced video's size — 0 = none announced.</summary>
    public int MissionVideoBytes;
    /// <summary>The mission the server announced a video for.</summary>
    public string MissionVideoMission = "";
    /// <summary>The announced file's name (no path part).</summary>
    public string MissionVideoName = "";
    /// <summary>The announced file's hash, lower-case hex.</summary>
    public string MissionVideoHash = "";
    /// <summary>Our own copy, hash-verified, or null until it is downloaded or acquired.</summary>
    public string? MissionVideoPath;
    /// <summary>"" / "cache" / "own" / "downloaded" / "failed: ..." — how the copy was obtained.</summary>
    public string MissionVideoStatus = "";
    /// <summary>Download the announced video as soon as it is announced.</summary>
    public bool MissionVideoAuto;
    /// <summary>Where downloaded videos are kept; null = a "videos" folder in the map cache.</summary>
    public string? VideoCacheDir;
    /// <summary>
    /// Buffer of a video download in progress; _mvGot is the offset the next chunk must start at.
    /// </summary>
    private byte[]? _mvBuf;
    private int _mvGot;
    /// <summary>Fires once a verified local copy exists.</summary>
    public event Action? MissionVideoReady;
    /// <summary>Other directories to look in before downloading.</summary>
    public readonly List<string> OwnVideoDirs = new();
    /// <summary>True while the server's file is still arriving.</summary>
    public bool MissionVideoDownloading => _mvBuf is not null;
    /// <summary>Download progress 0..1 (1 once finished or acquired from our own copy).</summary>
    public float MissionVideoProgress => _mvBuf is { } b ? _mvGot / (float)Math.Max(1, b.Length) : (MissionVideoPath is { } ? 1f : 0f);
    /// <summary>
    /// VideoCacheDir, else a "videos" folder under the map cache, else under the temp directory.
    /// </summary>
    private string VideoDir => VideoCacheDir ?? Path.Combine(MapCacheDir ?? Path.GetTempPath(), "videos");
    /// <summary>The verified copy for one mission, or null when there is none.</summary>
    public string? MissionVideoFile(string missionId)
        => MissionVideoPath is { } p && string.Equals(missionId ?? "", MissionVideoMission, StringComparison.OrdinalIgnoreCase) && File.Exists(p) ? p : null;
    /// <summary>
    /// Lower-case hex SHA-1 of the file, the same form as the announced hash.
    /// </summary>
    private static string Sha1Of(string file)
    {
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(SHA1.HashData(fs)).ToLowerInvariant();
    }
    /// <summary>The server's one-file announcement. The same announcement arriving twice is a
    /// no-op while the file is being acquired or already there; a new one replaces the old.</summary>
    private void OnMissionVideo(NetDataReader r)
    {
        // Strings are read with length caps. The mission and the name are always updated, and
        // GetFileName strips any directory from the name.
        string mission = r.GetString(64);
        string name = r.GetString(128);
        int bytes = r.GetInt();
        string hash = r.GetString(64).ToLowerInvariant();
        // Counts as the same file only with a nonempty hash.
        bool sameFile = hash == MissionVideoHash && bytes == MissionVideoBytes && hash.Length > 0;
        MissionVideoMission = mission; MissionVideoName = Path.GetFileName(name ?? "");
        if (sameFile && (MissionVideoPath is not null || _mvBuf is not null)) return;           // acquiring, or done — keep it
        MissionVideoHash = hash; MissionVideoBytes = bytes; MissionVideoPath = null; _mvBuf = null; _mvGot = 0;
        // Requires 1..64 MB and a 40-character hex hash. A size of 0 clears the status with no
        // error; other bad values record a failure.
        if (bytes <= 0 || bytes > MaxMissionVideoBytes || hash.Length != 40 || !hash.All(Uri.IsHexDigit)) { MissionVideoStatus = bytes == 0 ? "" : "failed: a bad announcement"; return; }
        try
        {
            string want = Path.Combine(VideoDir, hash + ".ogv");
            // A cached copy is named by its hash and accepted only with the right size and SHA-1;
            // own directories are then searched by the announced name under the same checks.
            if (File.Exists(want) && new FileInfo(want).Length == bytes && Sha1Of(want) == hash) { Have(want, "cache"); return; }
            foreach (var dir in OwnVideoDirs)
            {
                string p = Path.Combine(dir ?? "", MissionVideoName);
                if (MissionVideoName.Length > 0 && File.Exists(p) && new FileInfo(p).Length == bytes && Sha1Of(p) == hash) { Have(p, "own"); return; }
            }
        }
        catch (Exception e) { MissionVideoStatus = "failed: " + e.Message; }
        // With auto on, a download starts when no local copy was found.
        if (MissionVideoAuto) RequestMissionVideo();
    }
    /// <summary>
    /// Records the copy, logs how it was obtained and raises MissionVideoReady.
    /// </summary>
    private void Have(string path, string how)
    {
        MissionVideoPath = path; MissionVideoStatus = how + " " + path;
        Console.WriteLine("[video] mission " + MissionVideoMission + ": " + MissionVideoStatus);
        MissionVideoReady?.Invoke();
    }
    /// <summary>Ask the server for its copy — answered in chunks by MissionVideoChunk.</summary>
    public void RequestMissionVideo()
    {
        // Does nothing when nothing is announced, a copy is held or a download is running. The
        // request carries the hash and offset 0.
        if (MissionVideoBytes <= 0 || MissionVideoPath is not null || _mvBuf is not null) return;
        _mvBuf = new byte[MissionVideoBytes]; _mvGot = 0; MissionVideoStatus = "downloading";
        string hash = MissionVideoHash; Send(Msg.MissionVideoGet, w => { w.Put(hash); w.Put(0); });
    }
    /// <summary>One Msg = one chunk; the whole file is held in one buffer until it is written out.
    /// A wrong-hash download is discarded, so a failed transfer never becomes the cache.</summary>
    private void OnMissionVideoChunk(NetDataReader r)
    {
        // Chunks must match the total and start at _mvGot. The whole file is hashed before
        // anything is written, and a mismatch is discarded.
        int at = r.GetInt(), total = r.GetInt(); int n = r.AvailableBytes;
        if (_mvBuf is null || total != _mvBuf.Length || at != _mvGot || n <= 0 || at + n > total) return;
        r.GetBytes(_mvBuf, at, n); _mvGot += n;
        if (_mvGot < total) return;
        byte[] buf = _mvBuf; _mvBuf = null;
        string got = Convert.ToHexString(SHA1.HashData(buf)).ToLowerInvariant();
        if (got != MissionVideoHash) { MissionVideoStatus = "failed: the video's hash does not match"; Console.WriteLine("[video] " + MissionVideoStatus); return; }
        try
        {
            Directory.CreateDirectory(VideoDir);
            string p = Path.Combine(VideoDir, got + ".ogv"), tmp = p + ".part";
            // Writing to .part and then moving means the hash-named file only ever appears
            // complete.
            File.WriteAllBytes(tmp, buf);
            File.Move(tmp, p, overwrite: true);
            // Keeps the 16 newest .ogv files and deletes the rest, ignoring delete errors.
            foreach (var old in new DirectoryInfo(VideoDir).GetFiles("*.ogv").OrderByDescending(f => f.LastWriteTimeUtc).Skip(16))
                try { old.Delete(); } catch { }
            Have(p, "downloaded");
        }
        catch (Exception e) { MissionVideoStatus = "failed: " + e.Message; Console.WriteLine("[video] " + MissionVideoStatus); }
    }

    /// <summary>A map, its collision file and its population loaded off the main thread.</summary>
    public sealed class MapPreload
    {
        /// <summary>
        /// The hash fields record what was actually loaded, read from the loaded objects.
        /// </summary>
        public GameMap Map = null!;
        public PrefabColliders? Col;
        public ColliderWorld World = null!;
        public string? PopPath;
        public double Seconds;
        public ForestLayout? Forest;
        public string MapPath = "";
        public string MapHash = "";
        public string ColHash = "";
        public string PopHash = "";
        public int ForestDensity = 100;

        /// <summary>
        /// Loads the map, then the col file if it exists, then the pop file, read and hashed. Any
        /// pop failure just means no spawns and no forest. It then builds the world with prefab and
        /// object colliders, builds and applies the forest from the spawns, adds gadgets and
        /// records the elapsed seconds.
        /// </summary>
        public static MapPreload Load(string mapPath, string? colPath, string? popPath, StringPool? pool, int forestDensity)
        {
            var sw = Stopwatch.StartNew();
            var p = new MapPreload
            {
                MapPath = mapPath,
                PopPath = popPath != null && File.Exists(popPath) ? popPath : null,
                ForestDensity = ForestLayout.Clamp(forestDensity)
            };
            p.Map = GameMap.Load(mapPath, pool);
            p.MapHash = p.Map.Hash;
            if (colPath != null && File.Exists(colPath))
            {
                p.Col = PrefabColliders.Load(colPath);
                p.ColHash = p.Col.Hash;
            }
            List<PopulationFile.Spawn>? spawns = null;
            try
            {
                if (p.PopPath != null)
                {
                    byte[] data = File.ReadAllBytes(p.PopPath);
                    p.PopHash = Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
                    spawns = PopulationFile.Read(data);
                }
            }
            catch { spawns = null; }
            p.World = new ColliderWorld(p.Map);
            p.Col?.Register(p.World);
            p.Map.Objects?.RegisterCollision(p.World, p.Col);
            if (spawns != null)
            {
                p.Forest = ForestLayout.Build(spawns, p.ForestDensity, p.Map, p.World);
                // The forest is told whether prefab colliders exist.
                p.Forest.ApplyTo(p.World, p.Col != null);
            }
            p.World.Gadgets = GadgetSet.Build(p.Map);
            p.Seconds = sw.Elapsed.TotalSeconds;
            return p;
        }
    }
}
