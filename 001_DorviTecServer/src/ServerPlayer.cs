using System.Numerics;
using LiteNetLib;
using DorviTec.Bots;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Physics;

namespace DorviTec.Server;

/// <summary>
/// One player as the server keeps it: a connected human, a bot or an NPC. A reference type, so the
/// same object is the dictionary value, the key of per-player tables and what == compares.
/// </summary>
public sealed class ServerPlayer
{
    // ---- identity and connection
    public ushort Id;
    public string Name = "";
    public NetPeer? Peer;
    public string Address = "";
    /// <summary>The identity token the client sent, and its hash (bans and load failures are kept by the hash).</summary>
    public string Token = "", TokenHash = "";
    public bool Disconnected;
    public double DisconnectedAt;
    /// <summary>A live peer that has not dropped: only then may anything be sent to it.</summary>
    public bool Connected => Peer != null && !Disconnected;
    public bool Admin;
    /// <summary>Smoothed round trip, the base of the lag-compensation rewind.</summary>
    public readonly LagCompensation Latency = new();
    public int Strikes;
    public int KickTicks;
    public double NextKick;
    public int MsgCount;
    public double MsgWindow;

    // ---- loading
    public bool MapReady, WorldLoaded, Ready;

    // ---- replication
    public readonly HashSet<uint> Known = new();
    public readonly List<SEntity> PendingSpawn = new(), PendingUpdate = new();
    public readonly List<(uint Id, byte Fx)> PendingDestroy = new();
    public double NextAoi;
    /// <summary>The tick the client last drew, from its input: how far back its shots are rewound.</summary>
    public uint ViewTick;
    // -1 forces the next send.
    public int InvSentVersion = -1;
    public ushort InvSentOf;
    public int WearSentVersion = -1;
    public long BodiesSent = -1;

    // ---- roles
    public bool Bot, Npc, God, Vanish, InfStamina, Esp;
    /// <summary>The bot brain's tier; -1 for anyone who is not a bot.</summary>
    public sbyte BotTier = -1;
    /// <summary>The match start a vanished admin left as a ghost in; -1 when not vanished.</summary>
    public double VanishGhostOf = -1;
    public bool VanishOldInMatch;
    public MoveMode VanishOldMode;
    // Player ids, 0 = nobody.
    public ushort Watching, Spectating, Following;

    // ---- match
    public int Team = -1, RequestedTeam = -1, Party;
    public bool InMatch;
    public double MatchStart, Survived, DeathTime;
    public int Placement, Kills, Assists;
    public float DamageDealt;
    /// <summary>The corpse container this player left, 0 for none.</summary>
    public uint BodyId;
    /// <summary>In the match and not dead: downed players still count.</summary>
    public bool Alive => InMatch && Move.Mode is not (MoveMode.Dead or MoveMode.Spectate);
    /// <summary>Alive and on their feet.</summary>
    public bool Standing => Alive && Move.Mode != MoveMode.Downed;

    // ---- movement (Move, LastInput, InputTokens and PlaneJumpHeld are passed by ref)
    public MoveState Move;
    public float Yaw, Pitch;
    public readonly Queue<InputCmd> Inputs = new();
    public InputCmd LastInput;
    public uint LastSeq;
    public Buttons PrevButtons;
    public float InputTokens;
    /// <summary>Simulation clock of this player's own inputs, in seconds.</summary>
    public double SimTime;
    public float PlaneJumpHeld;
    /// <summary>Where the eyes are: feet plus the eye height of the pose, shifted by the lean.</summary>
    public Vector3 Eye => Move.Pos + new Vector3(0, MoveParams.EyeOf(in Move), 0) + MoveParams.LeanOffset(in Move, Yaw);

    // ---- health
    public float Health = Game.MaxHealth, HealPending, DownedHp;
    public bool Bleeding;
    public float BleedRate, BleedLeft;
    public float Calories = Metabolism.CaloriesStartMax, Hydration = Metabolism.HydrationStartMax;
    public float Oxygen = 1f, Exposure, RadiationLevel, PoisonLevel;
    public float BurnLeft;
    public ServerPlayer? BurnBy;
    public ushort BurnWeapon;
    public bool InSafeZone, LightsOn;
    public int KnockCount;
    public ushort Knocker;
    public ServerPlayer? RevivedBy;
    public float ReviveProgress;
    public ushort ReviveTarget;
    public ushort LastAttacker, LastAttackWeapon;
    public double LastAttackTime, LastDamageTime;
    /// <summary>Damage taken per attacker this life, for assists.</summary>
    public readonly Dictionary<ushort, float> DamageFrom = new();

    // ---- inventory and actions (times in SimTime seconds, -1 = none)
    public readonly PlayerInventory Inv = new();
    public int ActiveSlot;
    /// <summary>The item in the active belt slot, or null.</summary>
    public Item? Held => ActiveSlot >= 0 && ActiveSlot < 6 ? Inv.Belt[ActiveSlot] : null;
    public double ReloadEnd = -1, UseEnd = -1, SwingAt = -1, NextAttack;
    public int ReloadSlot = -1, UseSlot = -1;
    /// <summary>The mate a med is being used on, 0 for oneself.</summary>
    public int UseOther;
    public Item? SwingItem;
    public WeaponDef? SwingW;
    public int BurstShots;
    public readonly AimConeState Aim = new();
    public readonly RecoilWatch RecoilStats = new();
    public bool WeaponsAway;
    public double RearmAt = -1;
    public readonly List<GameServer.CraftJob> Crafts = new();

    // ---- world
    public SEntity? Looting;
    public SEntity? Station;
    public int StationCam;
    public Vector3 StationAt;
    public float StationHp;
    public GameServer.SVehicle? Vehicle;
    public GameServer.Ch47Flight? Ride;
    public double NextSeatSwap;
    public Vector3? Marker;
    public double MarkerAt;
    public ushort TradeAskTo, TradeBot;
    public double TradeAskAt;
    public BotOrder Order;
    public double OrderAt;

    // ---- lag compensation: where this player stood on each recent tick
    // 64 ticks is a little over 2 s at 30 Hz, more than the default 400 ms rewind cap needs.
    const int HistoryTicks = 64;
    readonly (bool Kept, uint Tick, Vector3 Pos, MoveMode Mode, bool Ducked, float Yaw, float PronePitch)[] _history
        = new (bool, uint, Vector3, MoveMode, bool, float, float)[HistoryTicks];

    /// <summary>Stores this tick's pose; called once per tick after the simulation.</summary>
    public void Record(uint tick) =>
        _history[tick % HistoryTicks] = (true, tick, Move.Pos, Move.Mode, Move.Crouched, Yaw, Move.Prone ? Move.ProneTilt : float.NaN);

    /// <summary>Feet, mode and crouch at a past tick. A tick not recorded yet (the current one) gives
    /// the current pose; one older than the history gives the oldest pose kept.</summary>
    public (Vector3, MoveMode, bool) At(uint tick)
    {
        int i = Pose(tick);
        return i >= 0 ? (_history[i].Pos, _history[i].Mode, _history[i].Ducked) : (Move.Pos, Move.Mode, Move.Crouched);
    }

    /// <summary>The prone body pitch at a past tick (NaN when not prone then), and the yaw then.</summary>
    public float PronePitchAt(uint tick, out float yaw)
    {
        int i = Pose(tick);
        yaw = i >= 0 ? _history[i].Yaw : Yaw;
        return i >= 0 ? _history[i].PronePitch : Move.Prone ? Move.ProneTilt : float.NaN;
    }

    /// <summary>The history slot that stood for the tick: its own record, else the latest one
    /// before it, else the oldest kept; -1 when the tick is newer than every record.</summary>
    int Pose(uint tick)
    {
        int before = -1, oldest = -1, newest = -1;
        for (int i = 0; i < HistoryTicks; i++)
        {
            var h = _history[i];
            if (!h.Kept) continue;
            if (h.Tick == tick) return i;
            if (h.Tick < tick && (before < 0 || h.Tick > _history[before].Tick)) before = i;
            if (oldest < 0 || h.Tick < _history[oldest].Tick) oldest = i;
            if (newest < 0 || h.Tick > _history[newest].Tick) newest = i;
        }
        if (newest < 0 || tick > _history[newest].Tick) return -1;
        return before >= 0 ? before : oldest;
    }
}
