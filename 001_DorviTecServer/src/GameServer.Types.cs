/*
 * Declares the mutable per-object records the partial GameServer keeps for animals, vehicles,
 * flights, crates, guards, missions and trades, many with chosen starting values such as -1 or
 * NaN. It also declares two adapters that expose the server to plugins. PlayerHandle wraps one
 * ServerPlayer for IPlayer, reading live fields and gating or clamping writes such as health and
 * teleport. ServerApi implements IServer by forwarding to its GameServer. It puts command handlers
 * and timers into the server's tables, runs console commands with their output captured, and reads
 * and writes per-plugin JSON config and data folders under the plugin folder.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Animals;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Server.Plugins;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    sealed class SAnimal
    {
        public ushort Id;
        /// <summary>
        /// D may be null; the bot threat scan skips animals without one.
        /// </summary>
        public AnimalDef? D;
        public Vector3 Pos, Home, Goal;
        public float Yaw;
        public float Health;
        public float Speed;
        public AnimalAnim Anim;
        public bool Dead;
        public double DiedAt;
        public double NextThink, GoalUntil, NextAttack, AttackUntil, NextCall, NextProbe;
        public double FleeUntil, AngryUntil;
        public ServerPlayer? Target;
        public Vector3 FleeFrom;
        public ServerPlayer? HurtBy;
        public double HurtAt;
        public bool Awake;
        public float Steer;
        public double SteerUntil;
        public float GatherHp;
        public int[]? Left;
        public readonly List<Box> Solids = new();
        public bool BiteClear = true;

        /// <summary>
        /// Looks up a past pose in the Hist ring. Tick 100 maps to slot 100 % 48 = 4. If slot 4
        /// still records tick 100, that pose is returned; if it records 52 or 148, the current Pos
        /// and Yaw are returned instead. Requests older than 48 ticks therefore fall back to the
        /// present.
        /// </summary>
        public (Vector3 Pos, float Yaw) At(uint tick)
        {
            var h = Hist[tick % Hist.Length];
            return h.Tick == tick ? (h.Pos, h.Yaw) : (Pos, Yaw);
        }
        /// <summary>
        /// Fixed 48-slot ring keyed by tick modulo its length; each slot stores the tick that wrote
        /// it, so At can tell a stale slot from a matching one.
        /// </summary>
        public readonly (uint Tick, Vector3 Pos, float Yaw)[] Hist = new (uint, Vector3, float)[48];
    }

    public sealed class SBradley
    {
        public SObject Obj = null!;
        public Vector3 Pos;
        public float Yaw, Pitch, Roll, Speed;
        public float TurretYaw, GunPitch;
        /// <summary>
        /// Initialised with null!, so Path must be assigned before PathAt or PathWay are used;
        /// PathWay starts at 1 and Health at 720.
        /// </summary>
        public List<Vector3> Path = null!;
        public int PathAt, PathWay = 1;
        public ServerPlayer? Target;
        public double TargetSeen;
        public double NextScan, NextCoax, NextMain, NextHitLog;
        public int CoaxBurst, MainBurst;
        public double ColliderAt;
        public Vector3 ColliderPos;
        public float ColliderYaw;
        public float Health = 720;
    }

    sealed class CargoState
    {
        public Buttons Prev;
        public SVehicle? V;
        public Vector3 ColPos;
        /// <summary>
        /// NaN until a value is stored, so every comparison with it is false. HornAt and AgroundAt
        /// start at -100 rather than 0.
        /// </summary>
        public float ColYaw = float.NaN;
        public bool Wrecked, Sailed;
        public double HornAt = -100, AgroundAt = -100;
    }

    sealed class RouteFlight
    {
        public SObject Obj = null!;
        public List<Vector3> Way = new();
        public int At, Phase;
        public double LeaveAt;
        public readonly List<Vector3> Drops = new();
        public double HoverUntil = -1;
    }

    sealed class DropCrate { public SEntity Crate = null!; public bool Open; public double Started = -1; }

    /// A roaming HackableCrate site plus, when invaded, its drop scientists (2.0.1).
    sealed class CrateEv { public ExtCrateEvent E = null!; public SEntity Crate = null!; public bool Open; public double Started = -1, RespawnAt = -1, NpcsAt = -1; public readonly List<ServerPlayer> Npcs = new(); }

    sealed class CarRun
    {
        public Elevator E = null!;
        public SEntity Ent = null!;
        public int Going = -1;
        public double MoveAt;
        /// <summary>
        /// Initialised with null!, so Doors must be assigned before use; Going starts at -1.
        /// </summary>
        public uint[] Doors = null!;
    }

    sealed class PlayerGuard
    {
        public double ConnectedAt;
        public uint LoadSeenSeq;
        public int LoadActiveInputs;
        public bool PlayedWhileLoading;
        public int MapAbuse;
        public bool MapFlooded;
        public double ChatAt;
        public readonly Queue<long> MapQueue = new();
        public readonly HashSet<long> MapServed = new();
        /// <summary>
        /// ChatTokens starts at 5 and ChatNoticeAt at -10; VisibleUntil is allocated with a fixed
        /// 256 entries per guard.
        /// </summary>
        public double ChatTokens = 5;
        public double ChatNoticeAt = -10;
        public double[] VisibleUntil = new double[256];
    }

    sealed class MoveGuard
    {
        public int Starved;
        public double NextEat;
        public double InputWindow;
        public int InputCount;
    }

    sealed class ProfileBox
    {
        public MapPrefab Prefab = null!;
        public ExtLootProfile Profile = null!;
        public LootKind Kind;
        public uint Entity;
        public double RefillAt;
        public double RespawnAt;
        public float RespawnMin;
        public float RespawnMax;
    }

    sealed class MapNpc
    {
        public ExtNpcSpawner S = null!;
        public ServerPlayer? P;
        public double RespawnAt;
    }

    sealed class MapLock
    {
        public bool Key;
        public string Code = "";
        public readonly HashSet<ushort> Opened = new();
        /// <summary>
        /// Tries keys a count and a time by ushort id, and Opened holds ushort ids, both per lock.
        /// </summary>
        public readonly Dictionary<ushort, (int Count, double Locked)> Tries = new();
    }

    sealed class Chaser
    {
        public ServerPlayer P = null!;
        public SVehicle Veh = null!;
        public string? Target;
        public bool Attack;
        public double BlockedSince, FarSince;
        public double ReverseUntil;
        public double NextLook;
        public double OffAt;
        public int Stuck;
        public float Side;
        public double NearerAt;
        /// <summary>
        /// Starts at float.MaxValue so the first measured distance is always smaller.
        /// </summary>
        public float Nearest = float.MaxValue;
    }

    sealed class ExcavatorSite
    {
        public MapPrefab Prefab = null!;
        public SEntity Engine = null!;
        public SEntity Controls = null!;
        public SEntity? Pile;
        public readonly Excavator.State St = new();
        public double NextCycle;
    }

    sealed class CraneState
    {
        public bool On;
        public Buttons Prev;
        public SVehicle? Held;
        public ServerPlayer? Told;
        public ushort Key;
    }

    sealed class WreckState
    {
        public bool Lifted, Falling, Chute;
        public SVehicle? HeldBy;
        public float Fall;
        public float YawOff;
        public string Group = "";
    }

    sealed class WreckGroup
    {
        public readonly List<SVehicle> All = new();
        public int Lifted, Shredded, Total;
        public Vector3 Intake, Out;
    }

    sealed class MTrain
    {
        public string Id = "";
        public string? Quarry;
        public readonly List<ServerPlayer> Crew = new();
        public SVehicle Veh = null!;
        public bool Off, Braking;
        public double SpawnedAt, SlowSince, NextRoute;
        public int Steer;
        /// <summary>
        /// RailGap starts at -1 rather than 0.
        /// </summary>
        public float RailGap = -1;
    }

    sealed class MSat
    {
        public SObject Obj = null!;
        public Vector3 Impact;
        public double Due;
        public bool Landed;
        public SEntity? Wreck;
    }

    sealed class UStation
    {
        public MapPrefab Pre = null!;
        public List<Vector3>? Spots;
        public Vector3 Track;
        public float Floor;
        public bool AlongX;
        public int Next;
        public int RustCount;
        public bool GridDone;
    }

    sealed class MissionSubs
    {
        public readonly List<SVehicle> Vehicles = new();
        public bool ForAll;
        public Vector3 Berth;
        public float Yaw;
        public int Made;
    }

    sealed class MissionThing
    {
        public string Id = "", Kind = "";
        public SEntity? Entity;
        public readonly List<ServerPlayer> Npcs = new();
        public Ch47Flight? Heli;
        public double RespawnAt = -1;
        public int RespawnStage = -1, RespawnUntil = -1;
        public JsonObject? Respawn;
        public JsonObject? Spec;
        public double CrateStarted = -1, CrateSeconds;
        public bool CrateOpened;
        public string? CrateLoot;
        public bool ExplosiveOnly, Seen;
        public SVehicle? Ship;
        public int DeckNext;
        public SVehicle? Veh;
    }

    sealed class MissionMarker
    {
        public string Id = "", Label = "";
        public JsonNode? At;
        public int Stage;
        public bool Keep;
        public string? Follow;
        Vector3 _pos; public bool Placed;
        /// <summary>
        /// Placed latches. Assigning any non-default position sets it, and assigning default later
        /// leaves it true. A marker set to Vector3.Zero, the default, is never marked placed.
        /// </summary>
        public Vector3 Pos { get => _pos; set { _pos = value; if (value != default) Placed = true; } }
    }

    sealed class MissionVideoFile { public string Mission = "", Name = "", Path = "", Hash = ""; public int Bytes; public byte[]? Data; }

    sealed class Trade
    {
        public SEntity E = null!;
        public ServerPlayer A = null!, B = null!;
        public bool OkA, OkB;
        public int Version;
        public bool Ending;
    }

    public sealed class SPatrolHeli
    {
        public SObject Obj = null!;
        public Vector3 Pos, Vel, Centre;
        public float Yaw, Pitch, Roll;
        public float Health, MaxHealth;
        public float Angle;
        public bool Arrived, Dying;
        public double DyingAt;
        public int Way = 1;
        public double NextScan, NextGun, NextRocket, NextHitLog;
        public double TargetSeen;
        public int GunBurst, RocketBurst;
        public ServerPlayer? Target;
        public ServerPlayer? KilledBy;
        /// Game time of the launched warhead, or -1.
        public double RocketAt = -1;
    }

    /// <summary>
    /// Reads go straight to the wrapped ServerPlayer, so each property returns the current value
    /// rather than a copy taken at construction.
    /// </summary>
    sealed class PlayerHandle : IPlayer
    {
        readonly GameServer _g;
        readonly ServerPlayer _p;
        public PlayerHandle(GameServer g, ServerPlayer p) { _g = g; _p = p; }
        public ushort Id => _p.Id;
        public string Name => _p.Name;
        public int Team => _p.Team;
        public bool IsBot => _p.Bot;
        public bool IsScientist => _p.Npc;
        public bool IsAlive => _p.Alive;
        public bool IsDowned => _p.Move.Mode == MoveMode.Downed;
        public bool IsAdmin => _p.Admin;
        /// <summary>
        /// Writes are clamped to 0..300, e.g. 450 stores 300 and -5 stores 0.
        /// </summary>
        public float Health { get => _p.Health; set => _p.Health = Math.Clamp(value, 0, 300); }
        public Vector3 Position => _p.Move.Pos;
        public int Kills => _p.Kills;
        public string Mode => _p.Move.Mode.ToString();
        public void Message(string text) => _g.Notice(_p, text);
        /// <summary>
        /// A name ItemDefs.Get does not resolve is ignored without any report. A weapon's MagSize
        /// is passed as the third Item argument, and 0 for other items.
        /// </summary>
        public void Give(string item, int amount = 1)
        {
            var d = ItemDefs.Get(item);
            if (d != null) _p.Inv.Give(new Item(d.Id, amount, d.Weapon?.MagSize ?? 0));
        }
        /// <summary>
        /// Unknown names return 0 here and in Take, the same as owning none.
        /// </summary>
        public int Count(string item)
        {
            var d = ItemDefs.Get(item);
            return d == null ? 0 : _p.Inv.Count(d.Id);
        }
        public int Take(string item, int amount)
        {
            var d = ItemDefs.Get(item);
            return d == null ? 0 : _p.Inv.Take(d.Id, amount);
        }
        public void Teleport(Vector3 pos)
        {
            // Only Walk, Swim and Downed players are moved; any other mode ignores the call.
            // Velocity is zeroed so no momentum carries to the new spot.
            if (_p.Move.Mode is MoveMode.Walk or MoveMode.Swim
                || _p.Move.Mode == MoveMode.Downed)
            { _p.Move.Pos = pos; _p.Move.Vel = Vector3.Zero; }
        }
        public void Kill()
        {
            // Does nothing for a dead player. Otherwise it kills with DamageType.Suicide and no
            // killer, naming a plugin as the cause.
            if (_p.Alive) _g.Kill(_p, null, 0, DamageType.Suicide, false, "a plugin");
        }
        public void Kick(string reason) => _g.Kick(_p, reason);
    }

    sealed partial class ServerApi : IServer
    {
        readonly GameServer _g;
        public ServerApi(GameServer g) => _g = g;
        public string MapName => _g._mapName;
        public string Mode => _g._mode.ToString();
        public string Phase => _g._phase.ToString();
        public double Time => _g.Time;
        /// <summary>
        /// Builds a new handle list on every read.
        /// </summary>
        public IReadOnlyList<IPlayer> Players => _g.Players.Values.Select(_g.Handle).ToList();
        public IPlayer? FindPlayer(string s) => _g.Handle(_g.Find(s));
        public void Broadcast(string text)
        {
            foreach (var o in _g.Players.Values) _g.Notice(o, text);
        }
        public void Announce(string text) => _g.Announce(text);
        public void Log(string text) => Server.Log.Info("[plugin] " + text);
        public string RunCommand(string command)
        {
            var sb = new StringBuilder();
            // Runs with network: false, collecting each output line; TrimEnd removes the newline
            // left by the last AppendLine.
            _g.ExecCommand(command, s => sb.AppendLine(s), network: false);
            return sb.ToString().TrimEnd();
        }
        public void AddChatCommand(RoyalePlugin owner, string name, Action<IPlayer, string[]> handler)
            => _g._chatCmds[name.TrimStart('/')] = (owner, handler);
        public void AddConsoleCommand(RoyalePlugin owner, string name, Func<string[], string> handler)
            => _g._consoleCmds[name] = (owner, handler);
        public void After(RoyalePlugin owner, double s, Action a)
            => _g._timers.Add((owner, _g.Time + s, 0, a));
        public void Every(RoyalePlugin owner, double s, Action a)
            => _g._timers.Add((owner, _g.Time + s, Math.Max(0.05, s), a));
        /// <summary>
        /// The path is built only from the plugin's Name, so plugins with the same Name share one
        /// file.
        /// </summary>
        string ConfigPath(RoyalePlugin o) => Path.Combine(_g._plugins.Folder, "config", o.Name + ".json");
        public T Config<T>(RoyalePlugin owner) where T : new()
        {
            var path = ConfigPath(owner);
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<T>(File.ReadAllText(path),
                        new JsonSerializerOptions { IncludeFields = true }) ?? new T();
            }
            catch (Exception e)
            {
                Server.Log.Warn($"plugin {owner.Name}: config {path} unreadable ({e.Message}), using the defaults");
                return new T();
            }
            var fresh = new T();
            SaveConfig(owner, fresh);
            return fresh;
        }
        public void SaveConfig<T>(RoyalePlugin owner, T config)
            => File.WriteAllText(ConfigPath(owner), JsonSerializer.Serialize(config,
                new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
        public string DataFolder(RoyalePlugin owner)
        {
            var dir = Path.Combine(_g._plugins.Folder, "data", owner.Name);
            // CreateDirectory does nothing when the folder already exists, so every call returns
            // the same path.
            Directory.CreateDirectory(dir);
            return dir;
        }
        /// <summary>
        /// Lists each definition's Short name, rebuilt on every read.
        /// </summary>
        public IReadOnlyList<string> Items => ItemDefs.All.Select(d => d.Short).ToList();
        public void SpawnCrate(string kind, Vector3 pos)
        {
            // Parsing ignores case, and Enum.TryParse also accepts numeric strings. An
            // unrecognised kind falls back to LootKind.Crate instead of failing.
            if (!Enum.TryParse<LootKind>(kind, true, out var k)) k = LootKind.Crate;
            // Each call seeds a new Rng from the millisecond tick count.
            _g.SpawnLootContainer(new Rng((ulong)Environment.TickCount64), pos, k, true);
        }
    }
}
