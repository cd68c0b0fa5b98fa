using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Bots;

/// <summary>
/// The brain's own part: its state, the counters every bot adds to, and <see cref="Next"/>, the
/// per-tick driver that runs the behaviours of the other pieces in turn.
/// </summary>
public sealed partial class BotBrain
{
    // --- counters shared by every bot (read by the server's bot report) -----------------------
    /// <summary>Containers opened, items picked up, armour put on, mods attached and items dropped.</summary>
    public static long Opened, PickedUp, Worn, ModsOn, Dropped;
    /// <summary>Meds used, bandages used, food eaten and drinks drunk.</summary>
    public static long Heals, Bandaged, Eaten, Drunk;
    /// <summary>Barricades placed as cover, and the placements tried.</summary>
    public static long CoversPlaced, CoverTries;
    /// <summary>Seconds counted as stuck, mates revived, skulls fetched, recalls completed, safe zones left.</summary>
    public static long Unstucks, TeamRevives, SkullsFetched, Recalls, ZoneFlees;
    /// <summary>Fall-backs to heal, and shots a Hard bot held for being out of its range.</summary>
    public static long Retreats, HeldFire;
    // For LoopReport and FloorReport.
    static long GaveUpDeadline, GaveUpHopeless, GaveUpNoWay, GaveUpUse, GoalRepeats, GoalRepeatsJunk;
    static long HurtPicks, LaddersUp, OpenedNothing, UpperGaveUp, UpperOpened, UpperPicked;

    // --- constants ----------------------------------------------------------------------------
    /// <summary>A height gap at least this big puts a thing on another floor; also the reach kept to things on the floor.</summary>
    const float OtherFloor = BotNav.FloorTolerance;
    /// <summary>Metres within which a goal counts as close enough for floor routing and ladders; degrees of view for tight steps.</summary>
    const float FloorNear = 15f;
    /// <summary>How far ahead a box is looked for on a recall trip; ZoneExit's 16 candidate points use it too.</summary>
    const float RecallBoxAhead = 16f;
    /// <summary>Seconds a box on the way may take.</summary>
    const double RecallBoxSeconds = 20;
    /// <summary>The first wait after a node proved unreachable; it doubles with each fail up to NoWayMaxSeconds.</summary>
    const double NoWayFirstSeconds = 60;
    const double NoWayMaxSeconds = 600;
    /// <summary>The Use target flag that marks a vehicle id rather than an entity.</summary>
    const uint UseVehicleRef = 0x4000_0000u;
    // A moment long before any clock, so "seconds since" starts out large.
    const double LongAgo = -1e9;

    // --- the body, and who this bot is ---------------------------------------------------------
    readonly BotBody _b;
    readonly Rng _rng;
    /// <summary>What the bot is doing, in words, for the server's reports; errors are written here too.</summary>
    public string Doing { get; set; } = "idle";
    /// <summary>Difficulty tier, set by SetDifficulty.</summary>
    public BotTier Tier { get; private set; }
    /// <summary>Skill within the tier's band, 0..1, set by SetDifficulty.</summary>
    public float Skill { get; private set; }

    // --- the command being built this tick -----------------------------------------------------
    float _yaw, _pitch;                 // where the behaviours want to look
    float _viewYaw, _viewPitch;         // where the view is, turned toward the wanted view a step a tick
    sbyte _mz, _mx, _lastMz;
    Buttons _btn;
    byte _slot;
    bool _fire, _jumpLast;
    int _aimShot;                       // 1 = a shot, 2 = a swing: Fire waits for the view to be that close
    MoveMode _lastMode;
    float _lastHealth;
    double _readyAt;

    // --- target and fight ----------------------------------------------------------------------
    ushort _target;
    Vector3 _targetPos;
    double _targetSeenAt = LongAgo, _seenAt = LongAgo, _playersAt, _lastFight = LongAgo, _lastHurt = LongAgo, _lastThreat = LongAgo;
    float _aimErr;
    bool _aimHead;
    double _aimHeadNext;
    double _openingShotAt = -1;         // the first shot at this target, -1 before it
    Vector2 _openingSide = Vector2.UnitX;
    int _coverStep;
    double _coverStepAt, _coverUntil, _nextCover;
    Vector3 _coverPos, _coverFace;
    bool _peeking, _closeIn;
    double _peekSwitch;
    int _strafeDir = 1;
    double _strafeFlip;
    float _blockedSide;
    double _blockedUntil;
    double _retreatUntil, _retreatNext;
    uint _turret;
    double _turretScanAt;
    readonly List<NetEntity> _turretScan = new();
    readonly List<BotPlayer> _players = new();
    readonly List<BotMate> _mates = new();
    double _nextScan;

    // --- health, loot and use ------------------------------------------------------------------
    int _useSlot = -1, _useAmount, _useTries;
    double _useStarted, _nextHeal, _nextEat;
    uint _goal;
    double _goalDeadline, _goalSince, _goalCheckAt, _goalTick, _nextGoalPick, _nextUse;
    float _goalCheckDist;
    int _goalNoProg;
    readonly Dictionary<uint, int> _goalPicks = new();
    readonly HashSet<uint> _junkSeen = new();
    BotGunNeed _gunNeed;
    double _gunNeedAt;
    double _lootUntil, _lootOpenedAt, _lootRouteArm;
    uint _lootRouteFor;
    bool _lootRouted, _tookFromLoot;
    readonly Dictionary<uint, double> _ignore = new();     // entity -> until
    readonly Dictionary<ushort, double> _letGo = new();    // item def -> until
    double _brainNow;
    readonly List<NetEntity> _ents = new();
    double _nextInventory, _nextCraft;
    int _buildStep;
    double _buildAt = -1;

    // --- navigation ----------------------------------------------------------------------------
    readonly BotNav _nav = new();
    BotNav.LongRoute? _route;
    Vector3 _routeGoal;
    int _routeNext, _routeStalls;
    double _routeMoved;
    int _stuck;
    double _progressAt, _climbWanted;
    Vector3 _progressPos;
    bool _navMoved;
    int _sidestepDir = 1;
    double _sidestepUntil, _treeDodgeUntil, _noJumpUntil;
    Vector3 _autoGoal = new(float.NaN);
    bool _autoRoute;
    double _autoArm;
    Vector3 _wanderTo;
    double _wanderUntil;
    int _ladder = -1;
    double _ladderUntil, _ladderNext;
    uint _ladderGoal, _ladderTried;
    readonly Dictionary<int, double> _ladderSkip = new();
    double _doorUseAt;
    readonly List<NetEntity> _doorScan = new();
    Vector3? _landing;                  // where a bot with nobody to follow comes down

    // --- team -----------------------------------------------------------------------------------
    bool _catchingUp, _fleeing;
    Vector3 _fleeTo;
    double _humanJumpAt = -1;
    double _followCheckAt, _followWaterUntil, _followPauseUntil;
    float _followLastD = float.MaxValue;
    int _followNoProg;
    Vector3 _spot, _spreadBase;
    double _spotUntil;
    int _spreadRound = -1, _spreadSlot, _spreadCount;
    readonly List<Box> _spreadScratch = new();
    uint _boardFor;
    double _boardSince, _boardNext, _boardOffAt = -1;
    readonly Dictionary<uint, double> _boardSkip = new();
    ushort _reviveFor, _reviving;
    double _reviveSince, _nextReviveUse;
    readonly Dictionary<ushort, double> _reviveSkip = new();
    double _orderSeen, _lootBackAt, _handOverNext;
    bool _lootReturning;

    // --- recall --------------------------------------------------------------------------------
    Rc _rc;
    ushort _rcMate;
    bool _rcHuman, _rcSwim, _rcCounted;
    uint _rcItem, _rcShop, _rcBox;
    Vector3 _rcItemPos, _rcDead, _rcShopPos, _rcDetour;
    int _rcZone = -1, _rcUses, _rcTries, _rcStuck;
    double _rcSince, _rcCheckAt, _rcLook, _rcTick, _rcHandAt, _rcLootAt, _rcDetourUntil, _rcBoxUntil, _rcBoxLook, _nextRecallPick;
    float _rcLastDist = float.MaxValue;
    readonly Dictionary<ushort, double> _rcSkip = new();
    readonly Dictionary<ushort, int> _rcFails = new();
    readonly HashSet<int> _rcBadZones = new();

    /// <summary>A brain for this body; the seed makes its random choices repeatable.</summary>
    public BotBrain(BotBody body, ulong seed)
    {
        _b = body;
        _rng = new Rng(seed);
    }

    /// <summary>
    /// One tick: reads the body, runs the first behaviour that applies and returns the input for
    /// it. The caller numbers the command (Seq, ViewTick).
    /// </summary>
    public InputCmd Next()
    {
        long t0 = BotTiming.Start();
        try { return Think(); }
        finally { BotTiming.Add(BotStage.Total, t0); BotTiming.Tick(); }
    }

    InputCmd Think()
    {
        // Inputs are rebuilt every tick; the wanted view and the slot carry over.
        _btn = Buttons.None; _fire = false; _aimShot = 0; _mz = 0; _mx = 0;
        double now = _b.Clock;
        if (!_b.Joined) { Doing = "idle"; return Command(now); }
        if (_b.Match is { Phase: MatchPhase.Lobby or MatchPhase.Countdown })
        {
            // The server ignores a repeat, but each one costs a request: once a second is enough.
            if (now >= _readyAt) { _readyAt = now + 1; _b.Ready(); }
            Doing = "in the lobby";
            return Command(now);
        }
        var st = _b.Self;
        // Into the plane means a new match: the team jobs of the last one are void.
        if (st.Mode == MoveMode.InPlane && _lastMode != MoveMode.InPlane) { ResetTeam(); _landing = null; }
        _lastMode = st.Mode;
        _b.Mates(_mates);
        if (_b.Health < _lastHealth) _lastHurt = now;
        _lastHealth = _b.Health;

        if (st.Mode == MoveMode.InPlane) { if (!PlaneFollow(now)) PlaneJump(now); }
        else if (st.Mode is MoveMode.Freefall or MoveMode.Parachute) { if (!FallFollow(st)) FallTo(st, _landing ?? st.Pos); }
        else if (st.Mode == MoveMode.Downed) { ClearTeamBusy(); Downed(st, now); }
        else if (st.Mode is MoveMode.Dead or MoveMode.Spectate or MoveMode.Lobby) Doing = "dead";
        else if (_b.Riding(out _)) RideWithTeam(st, now);
        else if (st.Mode is MoveMode.VineSwing or MoveMode.VineClimb) OffTheVine(st, now);
        else if (!OnLadder(st)) { OnFoot(st, now); Progress(st, now); }
        return Command(now);
    }

    /// <summary>
    /// The behaviours on foot, most urgent first; each returns whether it drove the bot this tick,
    /// and the first that does ends the list. Chores that only touch the inventory don't end it.
    /// </summary>
    void OnFoot(MoveState st, double now)
    {
        if (now >= _nextScan)
        {
            _nextScan = now + 0.2;
            long t = BotTiming.Start();
            Scan(st, now);
            BotTiming.Add(BotStage.Scan, t);
        }
        // A target seen in the last 0.6 s is a threat (the same window RideFight fires in).
        bool threat = _target != 0 && now - _targetSeenAt < 0.6;
        if (threat) _lastThreat = now;
        float enemyDist = threat ? Vector3.Distance(_targetPos, st.Pos) : float.MaxValue;

        // A safe zone turning dangerous comes before everything.
        if (FleeNeeded(st, now)) { FleeZone(st, now); return; }
        // A use under way ends itself when the bot is shot at.
        if (_useSlot >= 0 && ContinueUse(now)) return;
        if (now >= _nextHeal && BotHealthRules.HealNow(_b.Health, _b.HealPending, threat, now - _lastThreat))
        {
            if (TryUseMed(now, _b.Bleeding)) return;
            _nextHeal = now + 1;
        }
        // A downed mate comes first unless the enemy is nearer than a revive can stand.
        if (DownedMate(st, now, out var mate, out float mateDist) && enemyDist > BotTeamRules.ReviveFightRange(mate.Human, mateDist))
        {
            Revive(st, mate, now);
            return;
        }
        if (FightNow(st, now, threat, enemyDist)) return;
        if (Recall(st, now, threat)) return;
        // An open box: take what is worth it, then close it.
        if (_b.LootEntity != 0) { Looting(now); return; }
        Chores(now, threat);
        // Stuck below the ground (Progress sets the wish): up the nearest ladder that leads up.
        if (now < _climbWanted && Underground(st) && ClimbOut(st, now)) return;
        if (Ordered(st, now)) return;
        if (TryBuild(now)) return;
        if (BoardVehicle(st, now)) return;
        if (FollowLeader(st, now)) return;
        if (!GunDetour(st, now) && Zone(st, now)) return;
        if (LootGoal(st, now)) return;
        if (StayNear(st, now)) return;
        Wander(st, now);
    }

    /// <summary>Animals and enemy turrets nearer than the enemy player, then the player.</summary>
    bool FightNow(MoveState st, double now, bool threat, float enemyDist)
    {
        long t = BotTiming.Start();
        try
        {
            if (AnimalFight(st, enemyDist)) return true;
            if (TurretFight(st, now, enemyDist)) return true;
            if (_target == 0 || KeepLootingForGun(now, st)) return false;
            Fight(st, now, threat, enemyDist);
            // A target lost from sight and not chased is dropped, and the bot goes on.
            return _target != 0;
        }
        finally { BotTiming.Add(BotStage.Fight, t); }
    }

    /// <summary>Eating, sorting the inventory and crafting: a request now and then, no movement.</summary>
    void Chores(double now, bool threat)
    {
        if (!threat && now >= _nextEat) { _nextEat = now + 1; EatDrink(); }
        if (now >= _nextInventory)
        {
            _nextInventory = now + 1;
            long t = BotTiming.Start();
            ManageInventory(now);
            BotTiming.Add(BotStage.Inventory, t);
        }
        if (now >= _nextCraft)
        {
            _nextCraft = now + BotCraftRules.ThinkSeconds;
            long t = BotTiming.Start();
            var pick = BotCraftRules.Choose(Situation(now), Count);
            if (pick.Any)
            {
                _b.Craft(pick.Def!.Id, pick.Count);
                CraftedItems.AddOrUpdate(pick.Def.Short, pick.Count, (_, n) => n + pick.Count);
                Interlocked.Increment(ref CraftedWhy[(int)pick.Why]);
            }
            BotTiming.Add(BotStage.Craft, t);
        }
    }

    /// <summary>What the craft planner reads about this bot.</summary>
    BotCraftSituation Situation(double now)
    {
        // The gun in hand, else the first one on the belt.
        var gun = Belt(_b.ActiveSlot)?.Weapon;
        if (gun is not { Kind: WeaponKind.Gun or WeaponKind.Bow })
        {
            int g = FindBelt(i => i.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow });
            gun = g >= 0 ? Belt(g)!.Weapon : null;
        }
        ushort ammo = gun == null ? (ushort)0 : ItemDefs.AmmoItem(gun.Ammo);
        float best = 0;
        foreach (var it in AllItems()) if (it.Weapon is { } w) best = MathF.Max(best, w.Damage);
        return new BotCraftSituation
        {
            Health = _b.Health, HealPending = _b.HealPending, Bleeding = _b.Bleeding,
            Quiet = now - _lastThreat > BotCraftRules.QuietSeconds, Queued = _b.CraftQueued,
            Meds = MedsCarried(), GunAmmo = ammo, AmmoCarried = ammo == 0 ? 0 : Count(ammo),
            Armed = HasGun(), BestMelee = best,
            HasCover = FindBelt(IsBarricade) >= 0 || FindInv(IsBarricade).Item2 >= 0,
        };
    }

    /// <summary>Materials the bot could craft something it wants from keep a little value.</summary>
    float CraftMaterialValue(ItemDef d) => BotCraftRules.Ingredient(d.Id, Situation(_b.Clock)) ? 0.5f : 0f;

    /// <summary>Counts a med taken into use next to the crafted ones, so the report shows what was made and what was used.</summary>
    void NoteMedUsed(ItemDef? d)
    {
        if (d != null) CraftedItems.AddOrUpdate("used " + d.Short, 1, (_, n) => n + 1);
    }

    /// <summary>Craft picks by reason, then by item, most first.</summary>
    public static string CraftReport()
    {
        var why = new List<string>();
        for (int i = 1; i < CraftedWhy.Length; i++) why.Add($"{((BotCraftWhy)i).ToString().ToLowerInvariant()} {Interlocked.Read(ref CraftedWhy[i])}");
        var items = string.Join(", ", CraftedItems.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}"));
        return $"crafted: {string.Join(", ", why)}" + (items.Length > 0 ? $" ({items})" : "");
    }

    // --- plane and fall -------------------------------------------------------------------------

    /// <summary>With nobody to follow: pick a landing spot once, and jump when the plane is abreast of it.</summary>
    void PlaneJump(double now)
    {
        var m = _b.Match;
        var here = m.PlanePos(_b.PlaneTime);
        var track = m.PlaneEnd - m.PlaneStart; track.Y = 0;
        float len = track.Length();
        var dir = len > 1f ? track / len : Vector3.UnitX;
        _landing ??= PickLanding(here, dir, MathX.Dist2D(here, m.PlaneEnd), _rng);
        // Held from then on: the server lets its own bots jump on a press, but a bot playing through a
        // ClientSession must hold the button PlaneJump.HoldSeconds, as a player does.
        if (Vector3.Dot(_landing.Value - here, dir) <= 0) _btn |= Buttons.Jump;
        Doing = "plane";
    }

    /// <summary>Glides toward a spot (the landing spot, or the human for FallFollow), diving once within 90 m of it.</summary>
    void FallTo(MoveState st, Vector3 at)
    {
        Vector3 to = at - st.Pos;
        to.Y = 0f;
        float dist = to.Length();
        // Under 0.1 m the direction is unreliable, so the yaw is kept.
        if (dist > 0.1f) _yaw = MathF.Atan2(-to.X, -to.Z);
        _mz = (sbyte)(dist > 6f ? 127 : 0);
        // Dives nose-down only in freefall within 90 m of the spot.
        _pitch = st.Mode == MoveMode.Freefall && dist < 90f ? -1.2f : 0f;
        Doing = "falling to the landing spot";
    }

    // --- vehicles -------------------------------------------------------------------------------

    /// <summary>Drives the leader's vehicle toward the leader's map marker; false when there is no marker to drive to.</summary>
    bool Drive(MoveState st, BotVehicle v, double now)
    {
        if (!Leader(out var leader) || !_b.MarkerOf(leader.Id, out var at)) return false;
        var def = VehicleDefs.Get(v.Type);
        // Aircraft need lift and trains run on rails: neither is steered like this.
        if (def.Class is VehicleClass.Air or VehicleClass.Rail) return false;
        var to = at - v.Pos; to.Y = 0;
        if (to.Length() < def.Radius + 10f) { _mz = 0; Doing = "driving (there)"; return true; }
        // Steering saturates about 0.45 rad off the line; far off it, half throttle turns tighter.
        float off = MathX.WrapAngle(MathF.Atan2(-to.X, -to.Z) - v.Yaw);
        _mx = (sbyte)(Math.Clamp(-off * 2.2f, -1f, 1f) * 127f);
        _mz = (sbyte)(MathF.Abs(off) > 1.3f ? 64 : 127);
        _yaw = MathF.Atan2(-to.X, -to.Z);
        _pitch = 0f;
        Doing = "driving to the marker";
        return true;
    }

    // --- aim ------------------------------------------------------------------------------------

    /// <summary>True when the view is within this many degrees of where the bot wants to look.</summary>
    bool ViewOn(float deg)
    {
        var want = new Vector3(-MathF.Sin(_yaw) * MathF.Cos(_pitch), MathF.Sin(_pitch), -MathF.Cos(_yaw) * MathF.Cos(_pitch));
        var view = new Vector3(-MathF.Sin(_viewYaw) * MathF.Cos(_viewPitch), MathF.Sin(_viewPitch), -MathF.Cos(_viewYaw) * MathF.Cos(_viewPitch));
        return Vector3.Dot(want, view) >= MathF.Cos(MathX.Rad(deg));
    }

    /// <summary>The sway of the aim error (degrees) around the true line, in radians; phased per bot.</summary>
    void AimWobble(double now, out float yaw, out float pitch)
    {
        float e = MathX.Rad(_aimErr);
        float t = (float)now + _b.MyId * 1.7f;
        yaw = e * MathF.Sin(t * 2.1f);
        pitch = e * 0.6f * MathF.Sin(t * 3.3f + 1f);
    }

    /// <summary>A new target: the opening miss starts over, to a fresh side.</summary>
    void StartOpening()
    {
        _openingShotAt = -1;
        float a = _rng.Next() * MathF.Tau;
        _openingSide = new Vector2(MathF.Cos(a), MathF.Sin(a));
    }

    /// <summary>The first shot at a target starts the opening miss shrinking.</summary>
    void NoteShotFired(double now)
    {
        if (_openingShotAt < 0) _openingShotAt = now;
    }

    /// <summary>Moves the wanted view off the target by the opening miss (metres at this range).</summary>
    void OpeningAim(double now, float range)
    {
        double since = _openingShotAt < 0 ? 0 : now - _openingShotAt;
        float miss = BotAimRules.OpeningMiss(since, Skill, Tier);
        if (miss <= 0) return;
        float a = MathF.Atan2(miss, MathF.Max(1f, range));
        _yaw += a * _openingSide.X;
        _pitch += a * _openingSide.Y;
    }

    /// <summary>
    /// The input for this tick: the view turns toward the wanted one by at most a turn step, and
    /// Fire is pressed only once the view is on a shot or a swing.
    /// </summary>
    InputCmd Command(double now)
    {
        bool fighting = _aimShot != 0 || now - _lastFight < 1;
        float step = BotAimRules.TurnStep(fighting, Skill);
        _viewYaw = MathX.WrapAngle(_viewYaw + Math.Clamp(MathX.WrapAngle(_yaw - _viewYaw), -step, step));
        _viewPitch += Math.Clamp(_pitch - _viewPitch, -step, step);
        var btn = _btn;
        if (_fire && (_aimShot == 0 || ViewOn(_aimShot == 2 ? BotAimRules.SwingOnAim : BotAimRules.ShotOnAim))) btn |= Buttons.Fire;
        return new InputCmd { Yaw = _viewYaw, Pitch = _viewPitch, MoveX = _mx, MoveZ = _mz, Buttons = btn, Slot = _slot };
    }
}
