/*
 * Sets up the game server: the per-match and per-player state it keeps, and the startup sequence.
 * Start runs the steps in a fixed order: load the prefab string pool, start plugins, load or
 * rewrite the loot tables, then load stats, bans, game mode and map. Only after that does it open
 * the LiteNetLib socket with this object as the event listener, enter the lobby and mark the
 * server running. Most fields are reused collections, so their contents change in place rather
 * than being reallocated each tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Animals;
using DorviTec.Building;
using DorviTec.Server.Plugins;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    private readonly List<SimBot> _bots = new();
    /// <summary>
    /// A concurrent queue can be enqueued from one thread and drained from another without extra
    /// locking.
    /// </summary>
    private readonly ConcurrentQueue<int> _botAdds = new();
    private MatchInfo _botMatch = new();
    private readonly Dictionary<int, List<ServerPlayer>> _botTeams = new();
    private readonly NetDataWriter _espW = new();
    private readonly List<SAnimal> _animals = new();
    private readonly Dictionary<ushort, SAnimal> _animalById = new();
    private ushort _nextAnimalId = 1;
    private readonly List<(string, int)> _gathered = new();
    private readonly List<AnimalSnap> _animalSnaps = new();
    private readonly HashSet<ushort> _animalSentTo = new();   // animal ids sent to the current recipient (reused per peer)
    private bool _animalSolidsOn = true;
    private readonly List<uint> _turrets = new();
    private readonly Dictionary<uint, (ushort, double)> _turretSaw = new();
    private readonly Dictionary<string, string> _banNotes = new();
    private readonly Dictionary<string, string[]> _hwByToken = new();
    private HashSet<string> _sharedBans = new();
    private readonly Dictionary<uint, double> _crateBurns = new();
    private readonly List<Box> _bradScratch = new();
    private readonly Dictionary<ushort, double> _nextBuild = new(); // per builder: when their next block placement is allowed
    private readonly Dictionary<ushort, double> _nextRotate = new();
    private readonly List<CargoState> _cargos = new();
    private readonly Dictionary<ushort, double> _cargoHintAt = new();
    private readonly Dictionary<long, List<Vector3>> _harborDocks = new();
    private readonly Dictionary<uint, float[]> _carrierYaw = new();
    private readonly List<uint> _carrierGone = new();
    private double _ch47RouteNext = -1;
    private readonly List<DropCrate> _dropCrates = new();
    private readonly List<CrateEv> _crateEvents = new();

    private readonly NetDataWriter _w = new();   // reused for packing & relays (sends are fire-and-forget, so reuse is safe)

    // ---------------- world ----------------
    public BuildingSet Buildings = new();
    private string _mapName = "", _mapHash = "", _mapPath = "";   // the resolved map (name, hash, file path)
    private byte[] _colBytes = Array.Empty<byte>(); private string _colHash = "";
    private byte[] _popBytes = Array.Empty<byte>(); private string _popHash = "";
    public readonly Dictionary<ushort, ServerPlayer> Players = new();
    private readonly Dictionary<NetPeer, ServerPlayer> _byPeer = new();
    private readonly ConcurrentQueue<(string Cmd, Action<string> Reply)> _commands = new();     // admin console commands (console thread → logic thread)
    private readonly HashSet<string> _bans = new();
    /// <summary>
    /// Seeded from the current UTC tick count, so every run draws a different sequence, unlike the
    /// mission generator below, which starts from the fixed seed 1.
    /// </summary>
    private readonly Rng _rng = new((ulong)DateTime.UtcNow.Ticks);
    /// <summary>
    /// Starts at double.MaxValue so the first measured gap is always smaller and replaces it, which
    /// makes this a running minimum.
    /// </summary>
    private double _tickGapMin = double.MaxValue;
    public readonly ManualResetEventSlim ShutDown = new(false);

    private readonly HashSet<SEntity> _demoDirty = new();
    private readonly List<DemoKill> _demoKills = new();
    private readonly Dictionary<ushort, int> _demoHeadshots = new();
    private readonly List<PlayerSnap> _demoPlayers = new();
    private readonly List<ObjSnap> _demoObjects = new();
    private byte[] _demoRoster = Array.Empty<byte>();
    private byte[] _demoZone = Array.Empty<byte>();
    private byte[] _demoLooks = Array.Empty<byte>();
    public string LastDemoName = "";

    private readonly Dictionary<long, (int hits, double at)> _digHits = new();
    private readonly Dictionary<ushort, double> _digDenied = new();
    private readonly Dictionary<uint, double> _doorUsed = new();
    private readonly List<Box> _dropProbe = new();
    private readonly HashSet<ushort> _edgeRadLogged = new();
    private readonly Dictionary<uint, SEntity> _entities = new();
    private readonly Dictionary<long, HashSet<uint>> _cells = new();
    /// <summary>
    /// Starting value for the entity id counter.
    /// </summary>
    private uint _nextId = 1000;
    private readonly List<SEntity> _aoiNew = new();
    private readonly HashSet<uint> _aoiSeen = new();
    private readonly Dictionary<ushort, ushort[]> _deathWear = new();
    private readonly List<(Vector3 Point, Vector3 Dir, float Force)> _felledPop = new();
    private readonly Dictionary<ushort, double> _barricadeNext = new();
    private readonly List<CarRun> _cars = new();
    private readonly HashSet<uint> _elevatorDoors = new();
    private readonly Dictionary<uint, double> _gadgetUsed = new();

    /// <summary>
    /// A ConditionalWeakTable does not keep its key alive, so a guard is dropped along with its
    /// ServerPlayer once that player is garbage collected, with no explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<ServerPlayer, PlayerGuard> _guards = new();
    private readonly RateBucket _connectThrottle = new(0.5, 8.0);   // anti-flood on the register path
    private readonly FailBackoff _joinFails = new(5, 300.0, 3600.0);        // five bad join keys and an address waits
    private readonly FailBackoff _adminFails = new(5, 300.0, 3600.0);       // five bad passwords and an address waits
    private readonly RateBucket _queryLimit = new(10.0, 20.0);  // connectionless queries across all addresses (reflected-flood shield)
    /// <summary>
    /// Started when the server object is built, giving a monotonic time base that wall-clock
    /// changes cannot move.
    /// </summary>
    private readonly Stopwatch _queryClock = Stopwatch.StartNew();
    private readonly List<ServerPlayer> _mapPumping = new();        // peers mid map delivery

    private readonly Dictionary<ushort, (double ScreenAt, bool Submerged)> _hazState = new();
    private int _forestDensity = 100;
    private readonly HashSet<uint> _houseDoors = new();
    private readonly ConditionalWeakTable<ServerPlayer, MoveGuard> _moveGuards = new();

    private readonly List<Net.PlayerSnap> _replayScratch = new();
    private readonly Dictionary<string, int> _loadFailed = new();

    private readonly Dictionary<ushort, int> _lateZone = new();
    /// <summary>
    /// One shared client for all outgoing HTTP; any request that runs past 8 seconds is cancelled
    /// and throws.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly object _statusLock = new();                          // guards _statusCache
    /// <summary>
    /// Holds an empty JSON object until the first status is cached, so readers never see null.
    /// </summary>
    private string _statusCache = "{}";
    private readonly Dictionary<uint, DoorLock> _locks = new();
    private int _nextKeyNumber = 1;
    private readonly List<ProfileBox> _profileBoxes = new();
    private readonly List<MapNpc> _mapNpcs = new();
    private readonly Dictionary<uint, MapLock> _mapLocks = new();
    /// <summary>
    /// Set far in the past so the first time comparison treats the event as long overdue; the other
    /// negative time fields below follow the same pattern.
    /// </summary>
    private double _mapWaitToldAt = -100;

    private readonly List<ServerPlayer> _markerDirty = new();

    private int _lastZonePhase = -1;
    private int _winnerTeam = -1;
    private readonly List<(int Team, double Time)> _teamEliminations = new();

    private readonly List<SVehicle> _mVehicles = new();
    private readonly Dictionary<ushort, Chaser> _mChasers = new();
    private readonly HashSet<ushort> _mFriendly = new();
    private readonly List<ExcavatorSite> _excavators = new();

    private readonly List<(string Id, uint NetId, string Marker)> _mScatter = new();
    private readonly Dictionary<ExcavatorSite, List<Vector3>> _excGuardSpots = new();
    private readonly Dictionary<SVehicle, CraneState> _cranes = new();
    private readonly Dictionary<SVehicle, WreckState> _wrecks = new();
    private readonly Dictionary<string, WreckGroup> _wreckGroups = new();
    private readonly Dictionary<uint, (Vector3 Pos, float Yaw)> _wreckBoxAt = new();
    private readonly Dictionary<string, MTrain> _mTrains = new();
    private readonly Dictionary<ushort, MTrain> _mTrainCrew = new();
    private readonly List<(int Door, Vector3 Point, double Time)> _mSwipes = new();
    private readonly Dictionary<string, MSat> _mSats = new();
    private readonly Dictionary<string, List<SEntity>> _mUplinks = new();
    private readonly List<(string Mark, List<ServerPlayer> Crew)> _uCrewMarks = new();
    private readonly Dictionary<string, MissionSubs> _mSubs = new();
    private readonly Dictionary<string, List<Vector3>> _labFloors = new();
    private readonly Dictionary<ushort, double> _poolJumpSince = new();
    private string _missionId = "";
    /// <summary>
    /// -1 means no mission stage is active yet.
    /// </summary>
    private int _mStage = -1;
    private string _mEndText = "";
    private readonly Dictionary<string, object> _mVars = new();
    private readonly Dictionary<string, MissionThing> _mThings = new();
    private readonly List<MissionMarker> _mMarkers = new();
    /// <summary>
    /// Not readonly and seeded with 1, so it is deterministic until something replaces it.
    /// </summary>
    private Rng _mRng = new(1);
    private readonly HashSet<uint> _blockerIds = new();
    private readonly Dictionary<string, List<Vector3>> _mDecks = new();
    private readonly Dictionary<ushort, Vector3> _mBoardedFrom = new();
    private readonly List<(ushort Id, Vector3 Pos, double Time)> _mThrown = new();
    private readonly HashSet<string> _mBought = new();
    private string _mObjectiveSent = "";
    private int _mGoto = -1;
    /// <summary>
    /// NaN means no yaw has been chosen; NaN is unequal to every value, itself included, so a check
    /// must use float.IsNaN rather than ==.
    /// </summary>
    private float _mPlaceYaw = float.NaN;
    private string _mWhyNot = "";
    private double _mWarnedAt = -1000;
    private double _mLobbyAt = -100;
    private double _mRefusedAt = -100;
    private string _mBossSent = "";
    private readonly Dictionary<ushort, int> _mvSending = new();
    private readonly Dictionary<string, (long Length, DateTime Modified, string Hash)> _mvHashes = new();
    private readonly HashSet<string> _mvConverting = new();
    private readonly HashSet<string> _mvWarned = new();
    private readonly HashSet<string> _mvFailed = new();
    private readonly HashSet<MapMonument> _rustLootMonuments = new();
    private readonly HashSet<MapPrefab> _rustLootRigs = new();
    private readonly List<Trade> _trades = new();
    private readonly Dictionary<ushort, SEntity> _botBoxes = new();
    private readonly List<Box> _heliScratch = new();
    /// <summary>
    /// One slot per entry of StageNames, so these two arrays and that name list share the same
    /// indexing.
    /// </summary>
    private readonly double[] _stageSum = new double[StageNames.Length];
    private readonly double[] _stageMax = new double[StageNames.Length];
    private int _inPlaneSent = -1;
    private readonly Dictionary<int, int> _popTreeWood = new();
    private readonly List<Projectile> _projectiles = new();
    private readonly List<SObject> _objects = new();
    private readonly Snapshot _snap = new();
    private readonly List<PlayerSnap> _snapPlayers = new();
    private readonly List<ObjSnap> _snapObjects = new();

    /// <summary>
    /// Case-insensitive keys: "Kick" and "kick" are the same command, and registering both collides
    /// on one key.
    /// </summary>
    private readonly Dictionary<string, (RoyalePlugin Owner, Action<IPlayer, string[]> Action)> _chatCmds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (RoyalePlugin Owner, Func<string[], string> Func)> _consoleCmds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(RoyalePlugin Owner, double Due, double Every, Action Action)> _timers = new();
    private readonly Dictionary<ServerPlayer, PlayerHandle> _handles = new();      // plugins' Player refs, one per peer
    private readonly ConditionalWeakTable<ServerPlayer, PlayerProfile> _profiles = new();
    private readonly Dictionary<string, MatchLine> _matchLines = new();
    private readonly ConcurrentQueue<List<(string Peer, long Seq)>> _statsAcks = new();
    /// <summary>
    /// A fixed 243-byte buffer allocated once and reused instead of creating a new array per voice
    /// message.
    /// </summary>
    private readonly byte[] _voicePayload = new byte[243];
    private readonly Dictionary<uint, DorviTec.Items.PumpJack.State> _pumps = new();
    private readonly Dictionary<ushort, float> _radLogged = new();
    private readonly Dictionary<uint, double> _recycleDue = new();
    private readonly List<uint> _recycleDueNow = new();              // scratch
    private readonly Dictionary<uint, DorviTec.Items.Refining.State> _refining = new();
    private readonly RateBucket _rejoinThrottle = new(1.0, 6.0);
    private readonly Dictionary<ushort, float> _rockStuck = new();
    private readonly Dictionary<ushort, Vector3> _airOpen = new();
    private readonly List<Scientist> _scientists = new();
    private readonly Dictionary<string, WalkReach> _reach = new();
    private readonly List<Ch47Flight> _ch47s = new();
    private readonly Dictionary<uint, byte[]> _skinPacks = new();
    private readonly List<uint> _skinPackOrder = new();
    private readonly Dictionary<uint, SkinUpload> _skinUploads = new();
    private readonly Dictionary<uint, HashSet<ushort>> _skinWaiting = new();
    private readonly Dictionary<uint, double> _skinAsked = new();
    private readonly Dictionary<ushort, (double At, int Mult)> _skinWants = new();
    /// <summary>
    /// -1 marks the sky start as not yet set.
    /// </summary>
    private float _skyStart = -1f;
    /// <summary>
    /// Empty until sized; indexing it before then throws.
    /// </summary>
    private byte[] _safeState = Array.Empty<byte>();
    private double[] _safeSince = Array.Empty<double>();
    private readonly Dictionary<int, List<Vector3>> _safeBenches = new();
    private readonly List<Vector3> _monWorkbenches = new();

    private readonly List<(ushort Owner, uint Body, Vector3 Pos)> _bodies = new();
    private readonly Dictionary<ushort, double> _targetNote = new();
    private readonly Dictionary<ushort, double> _trainDied = new();
    private readonly List<TrainDummy> _dummies = new();

    private readonly List<SVehicle> _vehicles = new();
    private readonly List<(Vector2 C, float MaxR)> _houseSpots = new();
    private readonly List<Box> _probe = new();

    /// <summary>
    /// Only stores the config and base directory; no files are read until Start.
    /// </summary>
    public GameServer(ServerConfig cfg, string baseDir)
    {
        Cfg = cfg;
        BaseDir = baseDir;
    }

    /// <summary>A path resolved against the server's base directory (rooted and empty paths pass through unchanged).</summary>
    public string PathIn(string p)
    {
        // Null and "" come back exactly as given (null stays null), so callers can pass unset
        // config paths straight through.
        if (string.IsNullOrEmpty(p)) return p;
        // For example, "data/loot.json" with a base directory of "/srv/game" becomes
        // "/srv/game/data/loot.json", while an already rooted path is returned unchanged.
        return Path.IsPathRooted(p) ? p : Path.Combine(BaseDir, p);
    }

    /// <summary>
    /// LoadMap must run before the socket opens, because the listening log line reads _mapName and
    /// Map.Size. A failed bind throws before Running is set.
    /// </summary>
    public void Start()
    {
        // A loose pool file next to the server takes precedence over the copy embedded in the
        // assembly.
        string poolPath = PathIn("data/stringpool.txt");
        if (File.Exists(poolPath))
        {
            Pool = StringPool.Load(poolPath);
        }
        else
        {
            using Stream? stream = typeof(GameServer).Assembly.GetManifestResourceStream("RoyaleServer.stringpool.txt");
            // If the embedded resource is also absent, the server runs with an empty pool instead
            // of failing; the using declaration disposes the stream when Start returns.
            Pool = stream == null ? new StringPool() : StringPool.FromLines(ReadLines(new StreamReader(stream)));
        }
        // The suffix marks that the pool did not come from the data file.
        Log.Info($"string pool: {Pool.Count} prefab names{(File.Exists(poolPath) ? "" : " (built in)")}");
        StartPlugins();

        Loot = LootTables.LoadOrDefault(PathIn(Cfg.LootFile));
        // Writes the file when it is missing, so a first run leaves an editable default on disk,
        // and also when the loaded tables were upgraded from an older format.
        if (!File.Exists(PathIn(Cfg.LootFile)) || Loot.Upgraded)
        {
            try
            {
                // On upgrade the old file is copied to ".old" first, overwriting any earlier
                // backup, so the user's version survives the rewrite.
                if (Loot.Upgraded) File.Copy(PathIn(Cfg.LootFile), PathIn(Cfg.LootFile) + ".old", true);
                File.WriteAllText(PathIn(Cfg.LootFile), Loot.ToJson());
            }
            catch { }
            if (Loot.Upgraded)
                Log.Warn(Cfg.LootFile + " was from an older version: replaced with the new defaults (components, crafting materials); the old file is " + Cfg.LootFile + ".old");
        }

        Stats = DorviTec.Server.Stats.Load(PathIn(Cfg.StatsFile));
        LoadBans();
        // An unrecognised mode string leaves _mode at its existing value.
        if (Modes.TryParse(Cfg.Mode, out var cfgMode)) _mode = cfgMode;
        LoadMap(Cfg.Map);

        // LiteNetLib settings: UpdateTime polls every 5 ms, and DisconnectTimeout drops a silent
        // peer after 20000 ms (20 s). AutoRecycle returns each packet reader once its handler
        // returns, so handlers must not hold on to a reader. Unconnected messages are enabled so
        // connectionless packets reach the listener.
        _net = new NetManager(this)
        {
            AutoRecycle = true,
            UpdateTime = 5,
            DisconnectTimeout = 20000,
            UnconnectedMessagesEnabled = true,
            BroadcastReceiveEnabled = Cfg.LanDiscovery,
            IPv6Enabled = false,
            ChannelsCount = 13,
            EnableStatistics = true,
        };
        // IPAddress.Parse throws on a malformed bind address. The IPv6 argument is passed, but
        // with IPv6Enabled false only the IPv4 socket is used. A false return from Start, such as
        // a port already in use, becomes an exception.
        if (!_net.Start(IPAddress.Parse(Cfg.BindAddress), IPAddress.IPv6Any, Cfg.Port))
            throw new Exception($"could not bind UDP port {Cfg.Port}");
        Log.Info($"listening on {Cfg.BindAddress}:{Cfg.Port} (UDP) | mode {Modes.Name(_mode)} | max {Cfg.MaxPlayers} players | map {_mapName} ({Map.Size} m)");

        // The lobby is entered before Running is set, so lobby state exists before anything that
        // checks Running treats the server as live.
        EnterLobby();
        Running = true;
        StartListing();
    }
}
