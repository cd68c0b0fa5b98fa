using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Numerics;
using LiteNetLib;
using DorviTec.Bots;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Server;

// Bots are in-process: each one has a PLAYER - the exact object a client has - so
// joining, teams, pickup, armour, kills, respawn, clans and the scoreboard are the
// same code as for a human. What they don't have is a socket: their input is what
// their brain decided this tick, not packets from a connection.
public sealed partial class GameServer : INetEventListener
{
    volatile bool _botsClear;
    // Bots think on several cores. Shard i is thought about by shard thread i,
    // released together with the others and joined on a CountdownEvent before
    // Apply - the only place a bot changes the world.
    sealed class BotShard { public System.Threading.Thread T = null!; public List<SimBot> Bots = new(); public readonly SemaphoreSlim Go = new(0, 1); public int Surfaced; }
    BotShard[] _shards = Array.Empty<BotShard>();
    CountdownEvent _shardsDone = null!;
    volatile bool _shardsRun;
    int _botCounter;

    // Timings of the bot Think phase: its own line ("bots:") rather than extending
    // the server's tick-timing line, and the per-tick maximum so overruns show.
    double _botThinkMs, _botThinkMax, _botApplyMs;
    int _botTicks, _botsArmedNext, _botFindNext;

    public const string HelpText =
        "commands:\n" +
        "  status                      server, match and performance summary\n" +
        "  players                     list players (id, name, team, state, ping)\n" +
        "  kick <id|name> [reason]     disconnect a player\n" +
        "  ban <id|name>               ban a player's identity (data/bans.txt)\n" +
        "  say <text>                  announce to everyone\n" +
        "  start                       start the match now (skips the countdown)\n" +
        "                              with manual_start: starts the countdown; 'start now' skips it, 'start cancel' stops it\n" +
        "  manualstart [on|off]        matches start only when an admin says so (config: manual_start)\n" +
        "  end                         end the running match\n" +
        "  mode <solo|duo|quad|team>   change the game mode (lobby only; also for the next match)\n" +
        "  map <file.map|procedural:size:seed>  load another map (lobby only, clients reconnect)\n" +
        "  bots <n>                    add n bot players (in-process, same rules as players; up to 999)\n" +
        "  bots off                    remove all bots\n" +
        "  bots status                 what the bots are doing, their totals and think time\n" +
        "  bots find <doing>           a bot doing that now (cover, healing ...): its id, for watch\n" +
        "  zone                        show the zone schedule state\n" +
        "  zone skip <seconds>         advance the zone clock (testing)\n" +
        "  give <id> <item> [amount]   give an item (short name, see 'items')\n" +
        "  items                       list item short names\n" +
        "  forest                      the forest density (forest_density, read when the map loads) and what it did\n" +
        "  animal <type> [id] [dist]   an animal in front of a player (boar, wolf, bear, polarbear, stag, chicken); 'animal list' counts them\n" +
        "  oil <id> barrel|refinery|list   test: an oil barrel / a placed Small Oil Refinery in front of a player; list the refineries\n" +
        "  heal <id> / kill <id>       testing helpers\n" +
        "  god <id> [on|off]           no damage, no hunger or thirst (toggles without on/off)\n" +
        "  time [hour|default]         the time of day, 0-24 or 14:30 (default: the game's usual daylight); alone: show it\n" +
        "  weather [name]              auto, clear, overcast, fog, rain or storm; alone: show it\n" +
        "  daylength [minutes]         minutes a whole day takes (0: the clock stands)\n" +
        "  esp <id> [on|off]           admin ESP for that admin: every player and building, drawn in the game\n" +
        "  watch <id> <target|off>     see through another player's eyes (their camera, aim and surroundings)\n" +
        "  noclip <id> [on|off]        fly through everything (WASD, Space up, Ctrl down, Shift fast)\n" +
        "  vanish <id> [on|off]        an admin invisible to every player and bot (no collision, no damage; they can only watch)\n" +
        "  stamina <id> [on|off]       an admin's stamina never runs out\n" +
        "  tp <id> <x> <z> [y]         teleport a player on foot (testing; y: onto a floor at that height)\n" +
        "  perf                        tick timing and bandwidth\n" +
        "  save                        write stats now\n" +
        "  plugins [reload [name]|load <file>|unload <name>]   server mods (plugins folder)\n" +
        "  quit                        stop the server";
    int _animalTarget;
    double _nextAnimalRespawn;
    const int MaxAnimals = 160;
    const float AnimalWake = 320f;
    const float CorpseSeconds = 300f;
    string _animalKiller;
    const float AnimalSolidReach = 6f;
    const ColLayer AnimalSolidLayers = (ColLayer)46;
    long _animalCost;
    long _animalCostTicks;
    double _sharedBansNext;
    SBradley _bradley;
    GameMap _bradleyOkFor;
    bool _bradleyOk;
    string _bradleyWhy;
    public const double RotateWindow = 600d;
    const double RotateCooldown = 0.25;
    const int CarrierYawTicks = 64;
    RouteFlight _ch47Route;
    double _crateEvTick;
    public readonly ServerConfig Cfg;
    public readonly string BaseDir;
    NetManager _net;
    public GameMap Map;
    public ColliderWorld World;
    MapFileReader _mapFile;
    long _mapLen;
    byte[] _chunkBuf;
    PrefabColliders _prefabCol;
    public StringPool Pool;
    public LootTables Loot;
    public uint Tick;
    public double Time;
    public volatile bool Running;
    public Stats Stats;
    double _tickMsSum;
    double _tickMsMax;
    int _tickCount;
    public double LastTickMs;
    public double AvgTickMs;
    public double MaxTickMs;
    long _lastTickStart;
    double _tickGapMax;
    DemoWriter _demo;
    MatchPhase _demoPhase;
    uint _demoMatchTick;
    double _demoStarted;
    DateTime _demoStartedAt;
    const long DemoMaxRawBytes = 419430400L;
    public byte[] LastDemo;
    public float LastDemoSeconds;
    const double DigForget = 45d;
    const double MapDoorCooldown = 0.5;
    const float DropCatchAbove = 0.25f;
    const float AoiCell = 64f;
    public const double DeadShowSeconds = 3d;
    public const float BarricadeDamage = 5f;
    public const float BarricadeBleed = 3f;
    public const float BarricadeReflect = 5f;
    GadgetSet _gadgets;
    GameMap _gadgetMap;
    const double DoorCloseTime = 1.2;
    const float StationRange = 3.2f;
    const int MaxMapQueue = 128;
    const int MapAbuseLimit = 8;
    const int MaxMapPacketsQueued = 192;
    const double ChatPerSecond = 2d;
    const double ChatBurst = 5d;
    const float InfoDist = 300f;
    const float CullMinDist = 100f;
    const PFlags VisualFlags = (PFlags)38987;
    const double CullGrace = 1d;
    const double CullRecentShot = 5d;
    const float CornerOffset = 2f;
    const int CullEveryTicks = 6;
    const double CullBudgetMs = 4d;
    long _cullSpent;
    double _cullMs;
    double _cullMsMax;
    long _cullPairs;
    long _cullOverBudget;
    const float HazardCell = 16f;
    Dictionary<(int, int), List<Hazards.Vol>> _hazGrid;
    ForestLayout _forest;
    bool _forestLogged;
    const float UseRange = 3.2f;
    public const uint PlayerRef = 2147483648u;
    const double EatCooldown = 0.75;
    const float WheelReach = 3.2f;
    const float LoadProtectSeconds = 90f;
    const int LoadPlayInputs = 45;
    int _loadRound;
    double _nextLateCheck;
    System.Net.Sockets.UdpClient _query;
    double _nextHeartbeat;
    const float LockFxRange = 30f;
    double _profileTick;
    double _mapNpcTick;
    double _mapBudget;
    int _mapTurn;
    bool _markersLive;
    GameMode _mode;
    MatchPhase _phase;
    float _countdown;
    double _phaseStart;
    ZoneController _zone;
    bool _lastZoneShrinking;
    Vector3 _planeStart;
    Vector3 _planeEnd;
    double _planeStartTime;
    float _planeLen;
    double _matchStart;
    int _startingPlayers;
    int _startingTeams;
    int _matchIndex;
    bool _rosterDirty;
    double _rosterSentAt;
    int _loading;
    double _loadWaitStart;
    Vector3 _lobbySpot;
    bool _lobbySpotSet;
    const float LobbyRadius = 140f;
    bool _demoStartDue;
    public const double KickCooldown = 1d;
    public const byte ThrownMeleeKind = 6;
    const int MissionGuardsDefault = 3;
    const float SatelliteSpeed = 55f;
    const float SatelliteFall = 9f;
    public const string UplinkName = "Satellite uplink";
    const int UplinkReachCap = 8000;
    const float UplinkClear = 1f;
    List<UStation> _uStations;
    GameMap _uStationsFor;
    List<UnderwaterLab.MoonPool> _labPools;
    string _labPoolsMap;
    const double PoolLiftAfter = 0.6;
    System.Text.Json.Nodes.JsonObject _mission;
    double _mStageAt;
    double _mStart;
    double _mSentAt;
    double _mCheckAt;
    byte _mResult;
    float _mEndClock;
    bool _mDirty;
    bool _inExplosion;
    int _mJumps;
    bool _mInThen;
    const float HeavySciHealth = 150f;
    GameMap _mLobbyFor;
    string _mLobbyProblem;
    public const int MaxMissionVideoBytes = 67108864;
    MissionVideoFile _mv;
    string _mNextId;
    bool _mPicked;
    bool _mNoneWarned;
    volatile bool _mvConverted;
    System.Text.Json.Nodes.JsonObject _mvMissionJson;
    const int RigCrates = 16;
    const float RigReach = 42f;
    const float RigMinAboveSea = 4f;
    const float RigMaxAboveSea = 80f;
    public const int TradeRow = 6;
    const float TradeReach = 4.5f;
    const float OrderInterval = 0.3f;
    double _nextOrderCheck;
    SPatrolHeli _heli;
    int _stageTicks;
    long _stageT;
    long _stageSince;
    long _stageBytes0;
    long _stagePackets0;
    double _inPlaneSentAt;
    public const float SwingStrike = 0.2f;
    Dictionary<(int, int), List<int>> _popTreeGrid;
    List<(Vector3 Pos, float Scale)> _popTrees;
    Plugins.PluginManager _plugins;
    double _nextPluginTick;
    bool _statsReportDue;
    double _nextStatsReport;
    bool _statsReporting;
    const int DieselPerPumpJack = 3;
    const float DieselRing = 11f;
    double _nextPump;
    RadiationZones.Field _radField;
    GameMap _radMap;
    public const int RecyclerInputs = 6;
    public const float RecycleSeconds = 2f;
    const float OilBarrelShare = 0.25f;
    double _nextRefine;
    const float RockGrace = 1f;
    const float RockDps = 10f;
    const float RockDownedDps = 30f;
    const int RockCheckTicks = 3;
    const float SciHealth = 60f;
    const float SciSight = 45f;
    const float SciAggroRange = 80f;
    const float SciReaction = 0.9f;
    GameMap _reachMap;
    const float Ch47Speed = 45f;
    public const int SkinPackMax = 716800;
    public const int SkinPackPiece = 16384;
    public const int SkinPacksKept = 250;
    bool _skyInit;
    float _skyDayLength;
    Weather _skyWeather;
    double _skySetAt;
    List<Vector3> _snowAnchors;
    bool _startNow;
    bool _adminStart;
    const int MaxCraftQueue = 8;
    const float SafeWarnSeconds = 30f;
    const float TurretDamage = 9f;
    const float TurretRange = 70f;
    List<PopulationFile.Spawn> _collectSpawns;
    double _bodiesAt;
    Vector3 _rangeAt;
    float _rangeYaw;
    bool _rangeSet;
    const float DummyRespawn = 6f;
    const float TrainingFuel = 255f;
    const int TrainingVehiclesEach = 3;
    const float TrackPerTrain = 900f;
    const float TrainSpacing = 80f;
    TraversalSet _trav;
    GameMap _travMap;
    public const uint VehicleRef = 1073741824u;
    public const float SafeZoneBuildMargin = 12f;
    const float MonumentKeepOut = 0.9f;
    const float DoorStepMax = 1.3f;
    int _housesSteep;
    int _housesSealed;
    public const float ZoneHoldSeconds = 300f;

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    static extern uint timeEndPeriod(uint ms);

    // Average think time of the current timing window.
    double BotThinkWindowMs => _botTicks != 0 ? _botThinkMs / _botTicks : 0d;

    // Called from the console or plugin thread while the tick runs on another:
    // enqueue only, never touch _bots or Players directly. TickBots() drains
    // _botAdds at the top of the tick.
    public void AddBots(int n) { if (n > 0) _botAdds.Enqueue(Math.Min(n, 999)); }
    // The configured tier; a name that isn't one falls back to Hard.
    DorviTec.Bots.BotDifficulty Difficulty =>
        DorviTec.Bots.BotDifficultyRules.TryParse(Cfg.BotDifficulty, out var d) ? d
        : DorviTec.Bots.BotDifficulty.Hard;

    // One tier for every bot, those already in and those still to join. An
    // unknown name returns the usage line.
    string SetBotDifficulty(string name)
    {
        // Nothing changes when the name is not a tier.
        if (!DorviTec.Bots.BotDifficultyRules.TryParse(name, out var d))
            return $"bots difficulty {string.Join("|", DorviTec.Bots.BotDifficultyRules.Names)} " +
                   $"(now {Cfg.BotDifficulty})";
        // The name is stored from Names by the tier's index, so the config holds that spelling,
        // not what was typed.
        Cfg.BotDifficulty = DorviTec.Bots.BotDifficultyRules.Names[(int)d];
        // The tier counts are rebuilt from scratch.
        Array.Clear(DorviTec.Bots.BotBrain.TierBots);
        foreach (var sb in _bots)
        {
            sb.Brain.SetDifficulty(d);
            sb.P.BotTier = (sbyte)sb.Brain.Tier;
            Interlocked.Increment(ref DorviTec.Bots.BotBrain.TierBots[(int)sb.Brain.Tier]);
        }
        return "bot difficulty " + Cfg.BotDifficulty + ": " + string.Join(", "
            , _bots.GroupBy(b => b.Brain.Tier).Select(g =>
                $"{g.Count()} {DorviTec.Bots.BotDifficultyRules.Name(g.Key)}"));
    }
    // Flagged for the tick thread like AddBots; cleared at once when the server
    // isn't running.
    public void StopBots() { _botsClear = true; if (!Running) ClearBots(); }

    int BotCount => _bots.Count;

    // Called once per server tick, like clients.
    void TickBots()
    {
        // Clear runs before the queued adds, so "bots off" followed by "bots 5" within one tick
        // leaves 5 new bots.
        if (_botsClear) { _botsClear = false; ClearBots(); }
        while (_botAdds.TryDequeue(out var n)) SpawnBots(n);
        // In the lobby, every 90 ticks, top the room up to Cfg.FillBotsTo while
        // real players are connected: only connected humans count against the
        // target, and the bots already present are subtracted.
        if (Cfg.FillBotsTo > 0 && _phase == MatchPhase.Lobby && Tick % 90 == 0)
        {
            int online = Players.Values.Count(p => !p.Bot && p.Connected);
            int bots = Players.Values.Count(p => p.Bot && !p.Npc);
            // Example: FillBotsTo 40, 3 people online and 30 bots gives wanted 37, so 7 bots join.
            // NPCs count neither as people nor as bots.
            int wanted = Math.Max(0, Math.Min(999, Cfg.FillBotsTo) - online);
            // With nobody connected nothing is added, and this code never removes bots when people
            // join.
            if (online > 0 && bots < wanted) SpawnBots(wanted - bots);
        }
        if (_bots.Count == 0) return;
        // Built once per tick before any Think, so every shard reads the same match snapshot.
        _botMatch = BuildMatchInfo();
        // Refreshed before Think for the same reason: the team lists must not change while shards
        // read them.
        RefreshBotTeams();
        long t0 = Stopwatch.GetTimestamp();
        // With no shard threads, or fewer than 16 bots, every bot thinks here on the tick thread
        // and the shards stay parked on Go.
        if (_shards.Length == 0 || _bots.Count < 16)
        {
            foreach (var sb in _bots) Think(sb);
        }
        else
        {
            // All threads think, one waits: the main thread joins on the event
            // rather than busy-waiting.
            _shardsDone.Reset(_shards.Length);
            // Go has a maximum count of one, so exactly one Release per shard per tick; a second
            // Release before the shard has taken the first would throw SemaphoreFullException.
            foreach (var s in _shards) s.Go.Release();
            // Returns only when every shard has signalled once. ShardLoop signals in a finally, so
            // a throwing bot cannot leave this Wait hanging.
            _shardsDone.Wait();
        }
        double thinkMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        long ta = Stopwatch.GetTimestamp();
        // Back on this thread, in bot order: these are the only mutations of the
        // world that come out of the bots, so the match stays exactly as a
        // single-threaded run would leave it.
        foreach (var sb in _bots) Apply(sb);
        _botApplyMs += Stopwatch.GetElapsedTime(ta).TotalMilliseconds;
        _botThinkMs += thinkMs;
        _botThinkMax = Math.Max(_botThinkMax, thinkMs);
        _botTicks++;
        LogBotsArmed();
        // Every 900 ticks the window is logged and all four sums restart.
        if (_botTicks >= 900)
        {
            Log.Info($"bots: {_bots.Count} on {(_shards.Length == 0 ? 1 : _shards.Length)} threads, think avg {_botThinkMs / _botTicks:F2} ms max {_botThinkMax:F2} ms, " +
                $"apply avg {_botApplyMs / _botTicks:F2} ms per tick, {DorviTec.Bots.BotTiming.Report()}{(DorviTec.Bots.BotNav.Floors ? "" : " [floors off]")}, {DorviTec.Bots.BotNav.WorkReport()} | {BotReport()}");
            _botThinkMs = 0; _botThinkMax = 0; _botApplyMs = 0; _botTicks = 0;
        }
    }

    // At each of BotsArmedAt's seconds after the plane started, logs how the living
    // bots are armed: a gun with ammunition in the hand, on the belt or in the bag,
    // a bow, a gun without ammunition, or nothing.
    void LogBotsArmed()
    {
        var ph = _phase;
        if (ph != MatchPhase.Playing && ph != MatchPhase.Plane) { _botsArmedNext = 0; return; }
        // At most one entry of BotsArmedAt per tick, timed from the plane start. The index goes
        // back to 0 outside PlaneFlight and InProgress, so the next match logs again.
        if (_botsArmedNext >= BotsArmedAt.Length || Time - _planeStartTime < BotsArmedAt[_botsArmedNext]) return;
        int sec = BotsArmedAt[_botsArmedNext++];
        int alive = 0, grounded = 0;
        int inHand = 0, onBelt = 0, inBag = 0, bowOnly = 0, gunNoAmmo = 0, unarmed = 0;
        foreach (var sb in _bots)
        {
            var p = sb.P;
            // Bots already removed from Players, out of the match or dead are not counted.
            if (!Players.ContainsKey(p.Id) || !p.InMatch || !p.Alive) continue;
            alive++;
            if (p.Move.Mode is not (MoveMode.Freefall or MoveMode.Parachute or MoveMode.InPlane)) grounded++;
            bool Ammo(Item x) => x.Def?.Cat == ItemCat.Ammo && x.Amount > 0;
            bool Bow(Item x) => x.Weapon is { Kind: DorviTec.Items.WeaponKind.Bow };
            // The first matching branch wins, so each living bot falls into exactly one group and
            // the groups add up to alive.
            if (Ammo(p.Inv.Belt[p.ActiveSlot])) inHand++;
            else if (p.Inv.Belt.Items.Any(Ammo)) onBelt++;
            else if (p.Inv.AllItems().Any(Ammo)) inBag++;
            else if (p.Inv.AllItems().Any(Bow)) bowOnly++;
            else if (p.Inv.AllItems().Any(x => x.Weapon is { Kind: DorviTec.Items.WeaponKind.Gun })) gunNoAmmo++;
            else unarmed++;
        }
        int armed = inHand + onBelt + inBag;
        // Math.Max(1, alive) keeps the share at 0% when no bot is alive.
        Log.Info($"bots armed t={sec}s: {alive} alive ({grounded} landed), gun with ammo {armed} = {100.0 * armed / Math.Max(1, alive):F0}% of the living ({inHand} in hand, {onBelt} on the belt, {inBag} in the bag), bow {bowOnly}, gun without ammo {gunNoAmmo}, unarmed or melee {unarmed}, tick avg {AvgTickMs:F2} ms");
    }

    // The players in the match by team, for the bots' team play. Rebuilt every
    // tick into lists kept across ticks.
    void RefreshBotTeams()
    {
        foreach (var l in _botTeams.Values) l.Clear();
        // Outside the match, and in solo, there are no teams.
        if (_mode == GameMode.Solo || _phase is not (MatchPhase.Playing or MatchPhase.Plane)) return;
        foreach (var p in Players.Values)
        {
            // NPCs and players without a team (negative Team) are never listed.
            if (!p.InMatch || p.Npc || p.Team < 0) continue;
            if (!_botTeams.TryGetValue(p.Team, out var l)) _botTeams[p.Team] = l = new();
            l.Add(p);
        }
    }

    void Think(SimBot sb)
    {
        // Cleared first, so a bot that has left Players, or whose Next throws on a shard, has no
        // command for Apply.
        sb.HasCmd = false;
        if (!Players.ContainsKey(sb.P.Id)) return;
        InputCmd c = sb.Brain.Next();
        // Numbered the way a client's commands are.
        c.Seq = ++sb.Seq;
        c.ViewTick = Tick;
        sb.Cmd = c;
        sb.HasCmd = true;
    }

    // The world side of a bot: input, one at a time through the same path as a
    // person's, then any requests queued while thinking.
    void Apply(SimBot sb)
    {
        var sp = sb.P;
        if (sb.HasCmd)
        {
            var c = sb.Cmd;
            // The same checks the packet path applies to a client's input.
            if (float.IsFinite(c.Yaw) && float.IsFinite(c.Pitch) && c.Seq > sp.LastSeq)
            {
                // 1.55 rad is just under a quarter turn (about 1.571), so the view never reaches
                // straight up or down.
                c.Pitch = MathX.Clamp(c.Pitch, -1.55f, 1.55f);
                c.Yaw = MathX.WrapAngle(c.Yaw);
                if (c.Slot > 5) c.Slot = 0;
                // Past 30 queued inputs, the new command is dropped rather than queued.
                if (sp.Inputs.Count < 30) sp.Inputs.Enqueue(c);
            }
            sb.HasCmd = false;
        }
        // Actions are rate-limited exactly like packets: a bot must not look more
        // capable than a connected player because it skipped the meter.
        foreach (var act in sb.Requests)
        {
            // Once the meter refuses, the remaining requests are not kept for the next tick: the
            // Clear below drops them.
            if (!RateOk(sp)) break;
            // A failing request is logged and the rest still run.
            try { act(); } catch (Exception ex) { Log.Warn($"bot {sp.Name}: {ex.Message}"); }
        }
        sb.Requests.Clear();
    }

    // A random character look. Cosmetic only: it never touches a bot's kit.
    static CharacterLook RandomLook(Rng rng)
    {
        const byte NoPart = 255;
        bool f = rng.Chance(0.45f);
        byte hair = (byte)rng.Range(0, f ? 13 : 13);          // both genders share the list
        // About 12% of bots get no beard. Glasses are never given when f is true.
        byte beard = rng.Chance(0.12f) ? NoPart : (byte)rng.Range(0, f ? 7 : 4);
        byte glasses = f || rng.Chance(0.45f) ? NoPart : (byte)rng.Range(0, 3);
        byte hat = rng.Chance(0.25f) ? NoPart : (byte)rng.Range(0, 5);
        // If CharacterLook.Ok rejects the combination, the bot gets CharacterLook.None.
        return CharacterLook.Ok(f, hair, beard, glasses, hat)
            ? new CharacterLook(f, hair, beard, glasses, hat) : CharacterLook.None;
    }

    // A made-up gamer name that isn't taken; after 60 tries, "Survivor" and a number.
    static string BotGamerName(System.Func<string, bool> taken)
    {
        var r = Random.Shared;
        string Pick(string[] a) => a[r.Next(a.Length)];
        string Cap(string s) => char.ToUpperInvariant(s[0]) + s[1..];
        // One name in four gets the digit swaps; only lowercase a and i are swapped, o and e in
        // both cases.
        string Leet(string s) => r.Next(4) != 0 ? s :
            s.Replace('o', '0').Replace('O', '0').Replace('e', '3').Replace('E', '3').Replace('a', '4').Replace('i', '1');
        string Num() => r.Next(6) switch
        {
            0 => (1985 + r.Next(26)).ToString(),
            1 => r.Next(10, 100).ToString(),
            2 => new[] { "69", "420", "1337", "007", "666", "99", "13", "88", "21", "360" }[r.Next(10)],
            3 => r.Next(100, 1000).ToString(),
            _ => "",
        };
        for (int attempt = 0; attempt < 60; attempt++)
        {
            string body = r.Next(10) switch
            {
                0 or 1 or 2 => Pick(NameAdjectives) + Pick(NameNouns),
                3 => Pick(NameAdjectives) + "_" + Pick(NameNouns),
                4 => Pick(NameNouns) + Pick(NameNouns),
                5 => Pick(NameSolo) + (r.Next(2) == 0 ? "_" : "") + Pick(NameNouns).ToLowerInvariant(),
                6 => Cap(Pick(NameSolo)) + Pick(NameNouns),
                7 => "The" + Pick(NameAdjectives) + Pick(NameNouns),
                8 => Pick(NameSolo),
                _ => Pick(NameNouns) + "Of" + Pick(NameNouns),
            };
            body = Leet(body);
            string num = Num();
            // A short name gets a number behind it.
            if (body.Length <= 6 && num.Length == 0) num = r.Next(10, 1000).ToString();
            string name = r.Next(12) switch
            {
                0 => "xX_" + body + "_Xx",
                1 => Pick(NameTags) + " " + body + num,
                2 => Pick(NameTags) + "_" + body,
                3 => (body + num).ToLowerInvariant(),
                4 => (body + num).ToUpperInvariant(),
                5 => body + "_" + (num.Length > 0 ? num : r.Next(1, 100).ToString()),
                _ => body + num,
            };
            // A name outside 3 to 20 characters is drawn again and is not shortened.
            if (name.Length < 3 || name.Length > 20) continue;
            if (taken(name)) continue;
            return name;
        }
        // This name is not checked against taken.
        return "Survivor" + System.Random.Shared.Next(1000, 10000);
    }

    void SpawnBots(int n)
    {
        int humans = Players.Values.Count(p => !p.Npc);
        // Bots and people (NPCs excluded) together stay at 999 at most; the request is cut down to
        // what fits.
        n = Math.Min(n, 999 - humans);
        if (n <= 0) { Log.Warn($"no room for more bots ({humans} players, the limit is {999})"); return; }
        // Raise max_players so the bots fit, with a seat to spare.
        if (humans + n + 1 > Cfg.MaxPlayers)
        {
            int raised = Math.Min(999, humans + n + 1);
            Log.Info($"max_players raised from {Cfg.MaxPlayers} to {raised} for the bots");
            Cfg.MaxPlayers = raised;
        }
        EnsureShards();
        for (int i = 0; i < n; i++)
        {
            int s = _botCounter++;
            // The lowest free id from 1 upward; 0 is never handed out.
            ushort id = 1; while (Players.ContainsKey(id)) id++;
            // A name no player has yet.
            string name = BotGamerName(t => Players.Values.Any(p => p.Name == t));
            // A unique fake token, so plugins that key state by token work the
            // same way.
            string token = "bot:" + Guid.NewGuid().ToString("N");
            var p = new ServerPlayer { Id = id, Name = SanitizeName(name), Token = token,
                TokenHash = HashToken(token), Address = "in-process", Bot = true };
            // Observing until the phase check below puts it in the lobby or the plane.
            p.Move.Mode = MoveMode.Spectate;
            Players[id] = p;
            var look = RandomLook(_rng);
            Profile(p).Look = look;
            BroadcastLook(p);
            HookConnected(p);
            // In the lobby a bot waits unready; into a match already running it
            // joins at the plane.
            if (_phase is MatchPhase.Lobby or MatchPhase.Countdown) p.Ready = false;
            else p.Move.Mode = MoveMode.InPlane;
            var sb = new SimBot { P = p };
            sb.Body = new ServerBotBody(this, sb);
            // Seeded from the bot's running number.
            sb.Brain = new BotBrain(sb.Body, (ulong)(s * 7919 + 1));
            // A new bot takes the current tier and is counted in it.
            sb.Brain.SetDifficulty(Difficulty);
            p.BotTier = (sbyte)sb.Brain.Tier;
            Interlocked.Increment(ref DorviTec.Bots.BotBrain.TierBots[(int)sb.Brain.Tier]);
            // The new bot thinks on the least loaded shard.
            if (_shards.Length > 0)
            {
                // Score is 16 per bot plus Surfaced. For example 3 bots with Surfaced 10 scores 58
                // and wins over 4 bots with Surfaced 0, which scores 64; ties go to the lowest
                // index.
                var s2 = _shards.OrderBy(t => t.Bots.Count * 16 + t.Surfaced).First();
                sb.Shard = Array.IndexOf(_shards, s2);
                s2.Bots.Add(sb);
            }
            _bots.Add(sb);
        }
        RosterDirty();
        Log.Info($"{n} bots joined - {_bots.Count} bots, {Players.Count} players");
    }

    // The bot threads, started once. Two cores are left for the rest of the
    // server; with only one thread to spare the bots think on the tick thread.
    void EnsureShards()
    {
        // Started once; later calls keep the existing threads.
        if (_shards.Length > 0) return;
        // Processor count minus two, held within 1 to 8. For example 4 cores give 2 shards, 3
        // cores give 1, and 16 cores give 8.
        int n = System.Math.Clamp(Environment.ProcessorCount - 2, 1, 8);
        // A single shard is not started: the bots then think on the tick thread.
        if (n <= 1) return;
        _shards = new BotShard[n];
        _shardsDone = new CountdownEvent(n); _shardsRun = true;
        for (int i = 0; i < n; i++)
        {
            var s = _shards[i] = new BotShard();
            // Each thread captures its own loop-local s. Background threads do not keep the
            // process alive.
            s.T = new System.Threading.Thread(() => ShardLoop(s)) { IsBackground = true, Name = $"bots-{i}" };
            s.T.Start();
        }
    }

    void ShardLoop(BotShard s)
    {
        while (_shardsRun)
        {
            s.Go.Wait();
            // Checked again after waking, so a Release made only to stop the thread exits without
            // thinking or signalling.
            if (!_shardsRun) break;
            // The catch is per bot, so one bot's exception does not skip the rest of its shard;
            // the message ends up in that bot's Doing. The outer finally guarantees the one Signal
            // this tick's CountdownEvent expects.
            try { foreach (var sb in s.Bots) try { Think(sb); } catch (Exception e) { sb.Brain.Doing = "error " + e.Message; } }
            finally { _shardsDone.Signal(); }
        }
    }
}
