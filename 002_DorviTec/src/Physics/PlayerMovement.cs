/*
 * Advances one body's movement by one tick from an input command against a collision world.
 * Simulate picks the path: riding a carrier (simulated in the carrier's own local world), standing
 * in a moving elevator car, or the plain world. SimulateCore then hands the tick to traversal,
 * air, noclip or ladder handling, or runs walking and swimming with stamina, prone, lean, jumps
 * and vaults, sliced wall collision and floor landing. All state lives in the MoveState passed by
 * ref, and each call reports what happened through MoveEvents. Box queries share one per-thread
 * scratch list that every query overwrites. Input budgeting, idle commands, reach checks and fall
 * damage helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Physics;

public static class PlayerMovement
{
    /// <summary>
    /// Per-thread box list reused by every world query in this class; each Query overwrites it.
    /// Because it is ThreadStatic it starts null on each thread, so entry points create it with ??=
    /// before the helpers that dereference it with the null-forgiving operator run. A loop that
    /// walks this list must not call anything that queries again, or the list changes under it.
    /// </summary>
    [ThreadStatic] private static List<Box>? _scratch;

    /// <summary>Reach while swimming at a ladder on the water: the top few rungs stay above it.</summary>
    private const float SwimLadderReach = 1.2f;

    /// <summary>Hand reach onto a rung you are standing beside on land.</summary>
    public const float LadderHandReach = 0.4f;

    /// <summary>
    /// Test-only: the older air movement — no flat wall sweep, a fixed landing probe and no
    /// structure check before the canopy opens.
    /// </summary>
    public static bool LegacyAir;

    /// <summary>Input budget: packets refilled per tick, capped at <see cref="InputTokenCap"/>.</summary>
    public const float InputRefill = 1.02f;

    /// <summary>
    /// BudgetTick caps the bucket here, so a client that has sent nothing for a while can burst at
    /// most eight queued packets in one tick.
    /// </summary>
    public const float InputTokenCap = 8f;

    /// <summary>Ticks in a row without a packet after which an idle tick is due.</summary>
    public const int IdleAfterTicks = 9;

    /// <summary>Largest aim yaw an input counts as.</summary>
    public const float MaxAimYaw = 100000f;

    public const int InputPacketsPerSecond = 240;

    public const int InputPacketsStrike = 600;

    public const float BodyNear = 2.7f;
    public const float BodyGrace = 2.2f;

    /// <summary>Seconds to go fully prone, and back up.</summary>
    public const float ProneTransition = 0.4f;

    /// <summary>Largest ground rise per metre along the body that a prone body may lie on.</summary>
    public const float ProneMaxSlope = 0.84f;

    /// <summary>Deepest water a body may lie down in.</summary>
    public const float ProneMaxWater = 0.30f;

    /// <summary>Height above the feet of the ray that checks the legs' room.</summary>
    public const float ProneLegRay = 0.30f;

    /// <summary>Largest shove a single body circle gives a prone body in one step.</summary>
    public const float ProneMaxShove = 0.2f;

    /// <summary>Wall step height while fully prone.</summary>
    public const float ProneWallStep = 0.12f;

    /// <summary>
    /// Simulate runs the stuck-body push-out only when the command sequence number is a multiple of
    /// this value.
    /// </summary>
    private const uint RockCheckEvery = 4; // 5 Hz

    /// <summary>
    /// The vault runs in three timed phases: rise onto the sill, cross it, come down. Their lengths
    /// and the body used for room checks along the path are set here.
    /// </summary>
    public const float VaultTime = 0.65f;
    public const float VaultBodyHeight = 0.8f;
    public const float VaultBodyRadius = 0.25f;
    public const float SwingPump = 4.5f;
    public const float SwingDrag = 0.04f;
    public const float ZipLowerSpeed = 3f;
    private const float VaultRise = 0.25f;
    private const float VaultOver = 0.15f;
    /// <summary>
    /// Time left for the descent after the fixed rise and crossing: 0.65 - 0.25 - 0.15 = 0.25 s.
    /// VaultDownTime lengthens it for deep drops.
    /// </summary>
    private const float VaultDown = VaultTime - VaultRise - VaultOver;
    /// <summary>
    /// Each metre the landing lies more than VaultExtraDrop below the vault height adds
    /// VaultDropTime seconds to the descent. For example, a 2.6 m drop is one metre past the
    /// allowance and adds 0.18 s, giving 0.43 s down.
    /// </summary>
    private const float VaultExtraDrop = 1.6f;
    private const float VaultDropTime = 0.18f;
    private const float VaultClearance = 0.05f;
    private const float VaultEyeLow = 0.55f;

    /// <summary>
    /// Distances behind the chest, along the back direction, of the extra circles that make up a
    /// lying body. CanGoProne, ProneBodyPush and the leg ray all take their reach from this array,
    /// and the last entry is the deepest.
    /// </summary>
    public static readonly float[] ProneBodyCircles = { 0.5f, 1f };

    /// <summary>
    /// Entry point for one tick. A carried body that stays carried returns early. Otherwise the
    /// elevator car is picked from the position before any movement, and that same position later
    /// steers ElevatorRide. The stuck-body push-out and boarding run after movement, so they see
    /// where the body ended up.
    /// </summary>
    public static MoveEvents Simulate(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world)
    {
        // Riding a carrier: the body moves in carrier-local space and is put back through the
        // carrier's pose afterwards.
        if (s.Carrier != 0 && SimulateCarried(ref s, in cmd, dt, world, out MoveEvents carried))
            return carried;

        // Pre-move position. Both the car lookup and ElevatorRide use it, so whether a body rides
        // is decided by where it stood at the start of the tick.
        Vector3 before = s.Pos;
        Elevator? car = s.Noclip || s.Mode is not (MoveMode.Walk or MoveMode.Downed)
            ? null : RideCar(world, before);
        MoveEvents ev = car != null
            ? SimulateRiding(ref s, in cmd, dt, world, car)
            : SimulateCore(ref s, in cmd, dt, world);
        // Runs for every body in walking or downed mode. It only changes the body when the
        // pre-move position is inside a moving car.
        ElevatorRide(ref s, before, dt, world);
        // Every few ticks a body stuck inside solid geometry is pushed out of it.
        if (cmd.Seq % RockCheckEvery == 0 && s.Mode is MoveMode.Walk or MoveMode.Downed && !s.Noclip
            && !s.Climbing && car == null)
        {
            // PushOutOfSolid works on a copy. The body is changed only when it reports a push.
            // Velocity and grounding are then cleared and the fall peak is reset to the new
            // height, so the shove itself does not count as a fall.
            Vector3 fixedPos = s.Pos;
            if (world.PushOutOfSolid(ref fixedPos, MoveParams.HeightOf(in s), 0.35f))
            {
                s.Pos = fixedPos;
                s.Vel = default;
                s.AirPeakY = fixedPos.Y;
                s.Grounded = false;
            }
        }

        // Boarding comes last, after this tick's movement.
        if (world.Carriers.Count > 0)
            TryBoard(ref s, world);

        return ev;
    }

    /// <summary>
    /// Returns true when the carried simulation handled the tick. It returns false, after clearing
    /// the carrier link, when the carrier no longer exists, the body is in noclip or a non-riding
    /// mode, or the stored local position maps more than 8 m (squared distance 64) away from the
    /// world position. The caller then simulates normally in the same tick.
    /// </summary>
    private static bool SimulateCarried(
        ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world, out MoveEvents ev)
    {
        ev = default;
        if (!world.Carriers.TryGetValue(s.Carrier, out CarrierPose pose)
            || s.Noclip || s.Mode is not (MoveMode.Walk or MoveMode.Downed)
            || Vector3.DistanceSquared(pose.ToWorld(s.Local), s.Pos) > 64f)
        {
            s.Carrier = 0;
            s.Local = default;
            return false;
        }

        uint carrier = s.Carrier;
        // The carrier's own collision world is simulated lifted well above its origin.
        Vector3 grade = new(0f, 100f, 0f);
        // The body is simulated on a copy with its carrier link cleared, so SimulateCore does not
        // see it as carried. Position and fall peak are both shifted by the same 100 m, so heights
        // relative to the peak are unchanged.
        MoveState lifted = s;
        lifted.Carrier = 0;
        lifted.Local = default;
        lifted.Pos = s.Local + grade;
        lifted.AirPeakY = s.AirPeakY + 100f;
        // Aim is turned into the carrier's frame. The command can supply the carrier yaw it was
        // made against; otherwise the current pose yaw is used. The result is wrapped back into
        // range.
        InputCmd under = cmd with
        {
            Yaw = MathX.WrapAngle(cmd.Yaw - (cmd.CarrierYawSet ? cmd.CarrierYaw : pose.Yaw))
        };
        ev = SimulateCore(ref lifted, in under, dt, pose.Def.World);
        lifted.Pos -= grade;
        lifted.AirPeakY -= 100f;

        // A body that left walking or downed mode, or whose local position fails the carrier's
        // Stays test, leaves the carrier this tick.
        if (lifted.Mode is not (MoveMode.Walk or MoveMode.Downed) || !pose.Def.Stays(lifted.Pos))
        {
            // Stepped off or left the riding modes: back to world space.
            Vector3 world1 = pose.ToWorld(lifted.Pos);
            s = lifted;
            s.Pos = world1;
            s.Vel = pose.DirToWorld(lifted.Vel);
            // The local fall peak is moved up by the same offset that maps the local height to the
            // world height, but it is never set below the current world height. For example, a
            // local height of 1, a local peak of 3 and a world height of 51 give a world peak of
            // 53.
            s.AirPeakY = MathF.Max(world1.Y, lifted.AirPeakY + (world1.Y - lifted.Pos.Y));
            return true;
        }
        // Still riding: keep the local position and put it through this tick's pose.
        s = lifted;
        s.Carrier = carrier;
        s.Local = lifted.Pos;
        s.Pos = pose.ToWorld(lifted.Pos);
        return true;
    }

    /// <summary>
    /// Bodies that are already carried, in noclip, on a ladder, not walking or downed, or rising
    /// faster than 1.5 m/s never board. The first carrier in dictionary order whose Boards test
    /// accepts the local position wins.
    /// </summary>
    private static void TryBoard(ref MoveState s, ColliderWorld world)
    {
        if (s.Carrier != 0 || s.Noclip || s.Climbing || s.Mode is not (MoveMode.Walk or MoveMode.Downed)
            || s.Vel.Y > 1.5f)
            return;
        foreach (var (id, pose) in world.Carriers)
        {
            Vector3 lp = pose.ToLocal(s.Pos);
            if (pose.Def.Boards(lp))
            {
                // The local height is raised to at least the carrier's Floor, so a body found
                // slightly below the deck is put on top of it.
                Board(ref s, id, pose, new Vector3(lp.X, MathF.Max(lp.Y, pose.Def.Floor), lp.Z));
                return;
            }
        }
    }

    /// <summary>
    /// Boards a carrier: carrier-local position, the world position from the pose, velocity
    /// turned into the carrier's frame with any fall discarded.
    /// </summary>
    public static void Board(ref MoveState s, uint id, in CarrierPose c, Vector3 local)
    {
        s.Carrier = id;
        s.Local = local;
        s.Pos = c.ToWorld(local);
        // Velocity is turned into the carrier's frame and any downward part is dropped, so
        // boarding mid-fall does not carry the fall onto the deck.
        s.Vel = c.DirToLocal(s.Vel);
        if (s.Vel.Y < 0f)
            s.Vel.Y = 0f;
        s.AirPeakY = local.Y;
        s.Climbing = false;
    }

    /// <summary>
    /// Re-derives a carried body's world position from its carrier's current pose.
    /// Returns false when the body rides nothing or the carrier is gone.
    /// </summary>
    public static bool CarrierRefresh(ref MoveState s, ColliderWorld world)
    {
        // Only the world position changes; velocity and mode are left as they are.
        if (s.Carrier == 0 || world == null || !world.Carriers.TryGetValue(s.Carrier, out CarrierPose c))
            return false;
        s.Pos = c.ToWorld(s.Local);
        return true;
    }

    /// <summary>Debug flag: collision off, travel by facing.</summary>
    private static MoveEvents SimNoclip(ref MoveState s, in InputCmd cmd, float dt)
    {
        // Noclip travels along the full 3D facing, pitch included. Jump and crouch add straight up
        // and down. The wish is normalised only when longer than one, so a partial stick gives
        // partial speed.
        Vector3 fwd = MathX.Forward(cmd.Yaw, cmd.Pitch);
        Vector3 right = MathX.FlatRight(cmd.Yaw);
        Vector3 wish = fwd * (cmd.MoveZ / 127f) + right * (cmd.MoveX / 127f);
        if (cmd.Has(Buttons.Jump)) wish.Y += 1f;
        if (cmd.Has(Buttons.Crouch)) wish.Y -= 1f;
        if (wish.LengthSquared() > 1f) wish = Vector3.Normalize(wish);
        // 12 m/s, or 40 m/s with sprint. State that walking would carry (crouch, lean, prone, fall
        // peak) is reset every tick so nothing stale remains when noclip ends.
        Vector3 v = wish * (cmd.Has(Buttons.Sprint) ? 40f : 12f);
        s.Vel = v;
        s.Pos += v * dt;
        s.Mode = MoveMode.Walk;
        s.Grounded = false;
        s.Crouched = false;
        s.AirPeakY = s.Pos.Y;
        s.Lean = 0f;
        s.Prone = false;
        s.ProneT = s.ProneLift = s.ProneTilt = 0f;
        return new MoveEvents();
    }

    /// <summary>
    /// Main per-tick step for every mode. The switch returns for modes that take no input, or for
    /// modes with their own simulation. Walking and swimming then run in a fixed order: ladder,
    /// traversal start, prone, crouch, lean, stamina and vaults, speed, vertical velocity, sliced
    /// horizontal collision, floor and ceiling, then map clamp and prone settle.
    /// </summary>
    private static MoveEvents SimulateCore(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world)
    {
        _scratch ??= new List<Box>(64);
        MoveEvents ev = new();

        // A prone press counts only on the first tick the button is down. The held flag updates
        // even in modes that return early, so a button held through a mode change does not fire
        // later.
        bool pronePress = cmd.Has(Buttons.Prone) && !s.ProneHeld;
        s.ProneHeld = cmd.Has(Buttons.Prone);
        // Leaving walking drops prone at once, with no transition.
        if (s.Mode != MoveMode.Walk)
            s.Prone = false;
        if (s.Mode != MoveMode.Walk)
            s.ProneT = s.ProneLift = s.ProneTilt = 0f;

        switch (s.Mode)
        {
            case MoveMode.Dead:
            case MoveMode.Spectate:
            case MoveMode.Lobby:
            case MoveMode.Driving:
            case MoveMode.InPlane:
                return ev; // these modes take no movement input

            case MoveMode.Vault:
            case MoveMode.VineClimb:
            case MoveMode.VineSwing:
            case MoveMode.Zipline:
                return SimTraversal(ref s, in cmd, dt, world);

            case MoveMode.Freefall:
            case MoveMode.Parachute:
                return SimAir(ref s, in cmd, dt, world);
        }

        // Noclip only takes over walking and swimming; a downed body in noclip still runs the
        // normal path below.
        if (s.Noclip && (s.Mode == MoveMode.Walk || s.Mode == MoveMode.Swim))
            return SimNoclip(ref s, in cmd, dt);

        // The ladder comes first and claims the whole tick while climbing. When it returns false
        // without grabbing, the jump and use held flags are left for the code below to update.
        if (SimLadder(ref s, in cmd, dt, world, ref ev)) return ev;
        if (TryStartTraversal(ref s, in cmd, dt, world, ref ev)) return ev;

        GameMap map = world.Map;
        bool downed = s.Mode == MoveMode.Downed;
        StepProne(ref s, cmd.Yaw, dt, world, pronePress, cmd.Has(Buttons.Jump) && !s.JumpHeld);
        // Any prone progress forces crouch height. A downed body never crouches.
        bool crouched = (cmd.Has(Buttons.Crouch) || s.ProneT > 0f) && !downed;
        // A body that cannot stand up under a roof stays crouched.
        if (!crouched && s.Crouched && Blocked(world, s.Pos, 1.8f))
            crouched = true;
        s.Crouched = crouched;

        // Lean eases rather than snaps, and stops short of a wall beside the head.
        float leanDir = 0f;
        // Lean is off while downed, prone or in transition, or while sprint is held. Pressing both
        // lean buttons cancels out to zero.
        if (!downed && s.ProneT <= 0f && !cmd.Has(Buttons.Sprint))
            leanDir = (cmd.Has(Buttons.LeanRight) ? 1f : 0f) - (cmd.Has(Buttons.LeanLeft) ? 1f : 0f);
        float lean = leanDir;
        if (lean != 0f)
        {
            Vector3 eye = s.Pos + new Vector3(0, MoveParams.EyeOf(in s) - 0.05f, 0);
            Vector3 side = MathX.FlatRight(cmd.Yaw) * MathF.Sign(lean);
            // The side ray reaches 0.67 m. A hit scales the lean by how much of the last 0.42 m is
            // free. For example, a hit at 0.46 m gives (0.46 - 0.25) / 0.42 = 0.5, so half the
            // lean; a hit at 0.25 m or closer gives none.
            RayHit clearance = world.Raycast(eye, side, 0.25f + 0.42f, ColLayer.All, 0, false);
            if (clearance.Hit)
                lean *= MathX.Clamp01((clearance.Dist - 0.25f) / 0.42f);
        }
        // Lean moves at most 7 units per second toward its target. At dt = 0.05 that is 0.35 per
        // tick, so a full lean from zero takes three ticks.
        float maxStep = 7f * dt;
        s.Lean = MathF.Abs(lean - s.Lean) <= maxStep
            ? lean
            : s.Lean + MathF.Sign(lean - s.Lean) * maxStep;

        float h = MoveParams.HeightOf(in s);
        Vector3 fwd = MathX.FlatForward(cmd.Yaw);
        Vector3 right = MathX.FlatRight(cmd.Yaw);
        // Stick axes are scaled by 127 into about -1..1. A full diagonal (127, 127) has length
        // about 1.41 and is scaled back to one, so diagonal movement is no faster.
        Vector3 wish = fwd * (cmd.MoveZ / 127f) + right * (cmd.MoveX / 127f);
        float wishMag = wish.Length();
        if (wishMag > 1f) { wish /= wishMag; wishMag = 1f; }

        // WaterAt returns float.MinValue where there is no water, which is why every use checks
        // for a larger value. The body swims once the surface is more than 1.3 m above its feet.
        float waterSurf = world.WaterAt(s.Pos, 1.0f);
        bool swimming = !downed && waterSurf > float.MinValue && waterSurf - s.Pos.Y > 1.3f;

        // Stamina: a peak of zero is a spawn without a class profile — the defaults apply.
        float staminaMax = s.StaminaMax > 0f ? s.StaminaMax : 100f;
        float staminaRegen = s.StaminaMax > 0f ? s.StaminaRegen : 15f;
        if (s.Stamina <= 0f && s.StaminaMax <= 0f && !s.Winded)
            s.Stamina = staminaMax;
        if (s.Stamina > staminaMax)
            s.Stamina = staminaMax;
        // Jumps and vaults need a fresh jump press and at least 6 stamina, and each costs 12 once
        // it happens.
        bool burst = cmd.Has(Buttons.Jump) && !s.JumpHeld && !downed && s.Stamina >= 6f;
        // Crouch plus jump on the ground tries a window vault first. On success it starts Vault
        // mode and ends the tick, so no normal movement runs.
        if (burst && s.ProneT <= 0f && s.Grounded && !swimming && cmd.Has(Buttons.Crouch)
            && TryWindowVault(ref s, in cmd, world))
        {
            ev.Jumped = true;
            s.Stamina = MathF.Max(0f, s.Stamina - 12f);
            s.StaminaIdle = 0f;
            return ev;
        }
        // A ledge vault needs forward input above 20 and no crouch. It only sets a velocity, so
        // the rest of the tick runs on. Clearing swimming makes the mode below become Walk and
        // applies gravity rather than buoyancy.
        if (burst && (s.Grounded || swimming) && !s.Crouched && cmd.MoveZ > 20
            && TryVault(ref s, in cmd, world, swimming))
        {
            ev.Jumped = true;
            swimming = false;
            s.Stamina = MathF.Max(0f, s.Stamina - 12f);
        }
        if (swimming && s.Mode != MoveMode.Swim)
            ev.EnteredWater = true;
        if (!downed)
            s.Mode = swimming ? MoveMode.Swim : MoveMode.Walk;

        bool firing = cmd.SpinScale > 0f && !swimming && !downed;
        bool kicking = cmd.Kicking && !swimming && !downed;
        // Sprint needs forward-only input (no strafe), no aim, firing, kick, crouch or wind, and
        // some stamina. Stamina drains below only while grounded, so airborne sprint keeps its
        // speed for free.
        bool sprinting = !downed && !swimming && !s.Crouched
                         && cmd.Has(Buttons.Sprint) && cmd.MoveZ > 20 && cmd.MoveX == 0
                         && !cmd.Has(Buttons.Aim) && !s.Winded && s.Stamina > 0f && !firing && !kicking;
        // Swim sprint only counts near the swimming level, no more than 0.3 m below the point 1.45
        // m under the surface.
        bool swimSprint = swimming && cmd.Has(Buttons.Sprint) && cmd.MoveZ > 20
                         && !cmd.Has(Buttons.Crouch) && !s.Winded && s.Stamina > 0f
                         && s.Pos.Y >= waterSurf - 1.45f - 0.3f;

        // The first matching case sets the base speed. Prone movement is 1 m/s when fully down and
        // zero during the transition either way.
        float speed = downed ? 0.9f
            : swimSprint ? 3.7f
            : swimming ? 2.3f
            : s.ProneT >= 1f ? 1f
            : s.ProneT > 0f ? 0f // mid-transition: no movement while going down or getting up
            : s.Crouched ? 1.7f
            : sprinting ? 5.5f
            : 2.8f;
        // Sprint drains 11 per second and swim sprint 9. Otherwise stamina regains its regen rate
        // once it has been idle for 0.8 s. A downed body neither drains nor regains.
        if (sprinting && s.Grounded)
        {
            s.Stamina = MathF.Max(0f, s.Stamina - 11f * dt);
            s.StaminaIdle = 0f;
        }
        else if (swimSprint)
        {
            s.Stamina = MathF.Max(0f, s.Stamina - 9f * dt);
            s.StaminaIdle = 0f;
        }
        else if (!downed)
        {
            s.StaminaIdle += dt;
            if (s.StaminaIdle >= 0.8f)
                s.Stamina = MathF.Min(staminaMax, s.Stamina + staminaRegen * dt);
        }
        // Running dry winds the body until the stamina has come back well past empty.
        if (s.Stamina <= 0.01f)
            s.Winded = true;
        else if (s.Winded && s.Stamina >= MathF.Min(25f, staminaMax * 0.9f))
            s.Winded = false;
        // A firing scale replaces the aim penalty rather than adding to it. A crouched aimer moves
        // 1.7 × 0.6 = 1.02 m/s. A kick then caps whatever results at 1 m/s.
        if (firing)
            speed *= cmd.SpinScale;
        else if (cmd.Has(Buttons.Aim) && !swimming)
            speed *= 0.6f;
        if (kicking)
            speed = MathF.Min(speed, 1f);
        float swimScale = swimming && cmd.SwimScale > 0f ? cmd.SwimScale : 1f;
        speed *= swimScale;
        if (!downed && !swimming && cmd.LandScale > 0f)
            speed *= cmd.LandScale;

        Vector3 target = wish * speed;

        // Horizontal velocity approaches the target; air control is weak.
        Vector3 hv = new(s.Vel.X, 0, s.Vel.Z);
        // Acceleration is 50 m/s² on the ground or in water and 6 m/s² in the air. At dt = 0.05
        // that is 2.5 m/s versus 0.3 m/s of change per tick.
        float accel = swimming || s.Grounded ? 50f : 6f;
        hv = Approach(hv, target, accel * dt);
        s.Vel.X = hv.X;
        s.Vel.Z = hv.Z;

        bool diving = false;
        if (swimming)
        {
            float ground = world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f, s.Pos.Y + 0.45f, _scratch);
            // The body floats 1.45 m under the surface, or on the ground when the water is
            // shallower than that.
            float surface = MathF.Max(waterSurf - 1.45f, ground);
            // Entering the water fast: the plunge is braked rather than steered.
            diving = s.Vel.Y < -1.8f * swimScale - 0.05f;
            if (diving)
            {
                // Dividing by 1 - 0.25·v·dt, which is above one for a negative v, shrinks the
                // plunge. Then 30·dt is added, and the result never turns upward. For example, v =
                // -10 at dt = 0.05 gives -10/1.125 ≈ -8.89, plus 1.5, so about -7.39.
                float braked = s.Vel.Y / (1f - 0.25f * s.Vel.Y * dt);
                s.Vel.Y = MathF.Min(0f, braked + 30f * dt);
            }
            else if (cmd.Has(Buttons.Crouch))
                s.Vel.Y = MathF.Max(s.Vel.Y - 6f * swimScale * dt, -1.8f * swimScale);
            else if (cmd.Has(Buttons.Jump))
                s.Vel.Y = MathF.Min(s.Vel.Y + 6f * swimScale * dt, 1.5f * swimScale);
            else
            {
                // With no input the body rises or sinks toward the swimming level at three times
                // the gap, clamped to -2..1.2 m/s. For example, 0.2 m below gives 0.6 m/s up.
                float toSurface = MathX.Clamp((surface - s.Pos.Y) * 3f, -2f, 1.2f);
                // A body already sinking faster than the target is eased back at 30 m/s² instead
                // of snapping to the target.
                s.Vel.Y = s.Vel.Y < 0f && s.Vel.Y < toSurface
                    ? MathF.Min(toSurface, s.Vel.Y + 30f * dt)
                    : toSurface;
            }
            // Upward speed is trimmed so this tick's rise lands exactly on the swimming level and
            // never goes past it.
            if (s.Pos.Y + s.Vel.Y * dt > surface && s.Vel.Y > 0f)
                s.Vel.Y = MathF.Max(0f, (surface - s.Pos.Y) / dt);
            s.Grounded = false;
            s.AirPeakY = s.Pos.Y;
        }
        else
        {
            if (s.Grounded && burst && !s.Crouched)
            {
                // 5.2 m/s against the 15 m/s² gravity below gives an apex of 5.2²/30 ≈ 0.9 m.
                s.Vel.Y = 5.2f;
                s.Grounded = false;
                ev.Jumped = true;
                s.Stamina = MathF.Max(0f, s.Stamina - 12f);
                s.StaminaIdle = 0f;
            }
            // Falling fast into shallow water: no gravity while below its surface.
            if (!(waterSurf > float.MinValue && s.Pos.Y < waterSurf && s.Vel.Y < -1.8f && !downed))
                s.Vel.Y -= 15f * dt;
            if (s.Vel.Y < -60f)
                s.Vel.Y = -60f;
        }
        s.JumpHeld = cmd.Has(Buttons.Jump);

        // Horizontal motion in slices, each pushed out of walls on its own.
        Vector3 dh = new Vector3(s.Vel.X, 0, s.Vel.Z) * dt;
        float dist = dh.Length();
        // Travel is split into slices of at most 0.25 m, capped at 32. For example, 0.6 m becomes
        // three slices of 0.2 m. Beyond 8 m per tick the slices grow longer.
        int steps = float.IsFinite(dist)
            ? Math.Clamp((int)MathF.Ceiling(dist / 0.25f), 1, 32)
            : 1; // NaN and infinity never hang the loop
        for (int i = 0; i < steps; i++)
        {
            Vector3 nextPos = s.Pos + dh / steps;
            float cur = map.Height(s.Pos.X, s.Pos.Z);
            float nextGround = map.Height(nextPos.X, nextPos.Z);
            float run = MathF.Max(MathX.Dist2D(nextPos, s.Pos), 0.0001f);
            // Terrain too steep to walk up holds the body where it is.
            if (!swimming && nextGround - cur > run * 1.6f && nextGround > s.Pos.Y + 0.05f
                && !world.TerrainOpen(nextPos.X, nextPos.Z, s.Pos.Y + 0.45f))
                nextPos = new Vector3(s.Pos.X, nextPos.Y, s.Pos.Z);
            float wallStep = WallStep(in s);
            // A lying body first has its trailing circles pushed out of walls, then the chest
            // circle is pushed with the step height for the current prone progress. Only X and Z
            // are kept from the push; height is settled below.
            if (s.ProneT > 0f)
                nextPos = ProneBodyPush(world, nextPos, s.Pos.Y, h, cmd.Yaw, 0.45f, s.Pos);
            nextPos = PushOut(world, nextPos, s.Pos.Y, h, wallStep, s.Pos);
            s.Pos = new Vector3(nextPos.X, s.Pos.Y, nextPos.Z);
        }

        // Vertical: rise up to the ceiling, land on the floor, step down small drops.
        float dy = s.Vel.Y * dt;
        // The floor is probed from 0.45 m above the feet. A floor found up to that high above the
        // feet is stepped onto by the landing branch below.
        float floor = world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f, s.Pos.Y + 0.45f, _scratch);
        if (dy > 0)
        {
            float ceil = CeilingAbove(world, s.Pos, h);
            if (s.Pos.Y + h + dy > ceil)
            {
                // Upward travel stops with the head exactly at the ceiling, and the rise speed is
                // cleared.
                dy = MathF.Max(0f, ceil - h - s.Pos.Y);
                s.Vel.Y = 0f;
            }
        }
        float ny = s.Pos.Y + dy;
        // A dive goes no deeper than seven metres below the swimming level.
        if (diving && ny < waterSurf - 1.45f - 7f)
        {
            ny = waterSurf - 1.45f - 7f;
            s.Vel.Y = 0f;
        }
        if (swimming && ny < floor)
        {
            ny = floor;
            if (diving)
                s.Vel.Y = 0f;
        }
        bool wasGrounded = s.Grounded;
        // A body reaching the floor from the air reports a landing with its downward speed. The
        // fall peak resets to the floor.
        if (!swimming && ny <= floor + 0.001f)
        {
            if (!wasGrounded) { ev.Landed = true; ev.LandingSpeed = -s.Vel.Y; }
            ny = floor;
            s.Vel.Y = 0f;
            s.Grounded = true;
            s.AirPeakY = ny;
        }
        else if (!swimming && wasGrounded && s.Vel.Y <= 0f && ny - floor < 0.35f)
        {
            ny = floor; // stepping down a small drop stays grounded
            s.Vel.Y = 0f;
            s.Grounded = true;
        }
        else
        {
            s.Grounded = false;
            if (ny > s.AirPeakY) s.AirPeakY = ny;
        }
        s.Pos.Y = ny;

        ClampToMap(ref s, world);
        // Prone lift and tilt are computed from the final position, after the map clamp.
        ProneSettle(ref s, cmd.Yaw, world);
        return ev;
    }

    /// <summary>
    /// A ladder the body is facing is grabbed with Use. Climbing claims the tick: up and down
    /// along the rungs, sideways along the face, off the top onto the ground, and jumping
    /// pushes away. Returns true while the body is on the rungs.
    /// </summary>
    private static bool SimLadder(
        ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world, ref MoveEvents ev)
    {
        // Only walking or swimming bodies, in a world that has ladders, can use one. Anything else
        // also clears the climbing flag.
        bool swimming = s.Mode == MoveMode.Swim;
        if ((s.Mode != MoveMode.Walk && !swimming) || world.Ladders.Count == 0)
        {
            s.Climbing = false;
            return false;
        }

        // The reach above a 1.8 m body is larger in water, so the top rungs of a ladder that rises
        // out of the water can be grabbed.
        int idx = world.LadderAt(s.Pos, 0.35f, 1.8f + (swimming ? SwimLadderReach : LadderHandReach));
        if (idx < 0)
        {
            s.Climbing = false;
            return false;
        }

        Box rung = world.Ladder(idx);
        Vector3 fwd = MathX.FlatForward(cmd.Yaw);
        // The thinner horizontal half of the ladder box is taken as its axis (the direction faced
        // when climbing). The longer one is the face that side movement follows.
        Vector3 axis = rung.Half.X <= rung.Half.Z
            ? rung.DirToWorld(Vector3.UnitX)
            : rung.DirToWorld(Vector3.UnitZ);
        Vector3 frontDir = rung.Half.X <= rung.Half.Z
            ? rung.DirToWorld(Vector3.UnitZ)
            : rung.DirToWorld(Vector3.UnitX);
        // A nearly square ladder box, where the long side is under 1.5 times the short one, counts
        // as faced from any direction. Otherwise the view must line up with the axis, with |dot|
        // above 0.6.
        bool facing = MathF.Max(rung.Half.X, rung.Half.Z) < 1.5f * MathF.Min(rung.Half.X, rung.Half.Z)
                      || MathF.Abs(Vector3.Dot(fwd, axis)) > 0.6f;

        bool jump = cmd.Has(Buttons.Jump) && !s.JumpHeld;
        bool usePress = cmd.Has(Buttons.Use) && !s.UseHeld;
        if (!s.Climbing)
        {
            // A grab needs a fresh Use press while facing, with no crouch, jump or prone progress,
            // and the body must not be rising faster than 0.5 m/s.
            if (s.ProneT > 0f || !facing || jump || cmd.Has(Buttons.Crouch) || !usePress)
                return false;
            if (!s.Grounded && s.Vel.Y > 0.5f)
                return false;
            s.Climbing = true;
            s.Crouched = false;
            if (swimming)
            {
                // Grabbing from the water lifts the body upright onto the rungs.
                s.Mode = MoveMode.Walk;
                s.Grounded = false;
                s.Vel = Vector3.Zero;
                // The body is lifted so its head sits at least 0.3 m above the ladder's bottom,
                // keeping it on the rungs.
                s.Pos.Y = MathF.Max(s.Pos.Y, rung.Bottom - 1.8f + 0.3f);
                s.AirPeakY = s.Pos.Y;
            }
        }
        s.JumpHeld = cmd.Has(Buttons.Jump);
        s.UseHeld = cmd.Has(Buttons.Use);

        // Jumping off always lets go. Two head-height rays along the axis find walls on either
        // side, and the body's offset from the ladder centre decides which side it is on.
        if (jump)
        {
            s.Climbing = false;
            s.Grounded = false;
            ev.Jumped = true;
            Vector3 awayH = new Vector3(axis.X, 0f, axis.Z);
            awayH = awayH.LengthSquared() > 1e-6f ? Vector3.Normalize(awayH) : -fwd;
            Vector3 head = s.Pos + new Vector3(0, 1.2f, 0);
            bool past = world.Raycast(head, awayH, 1.5f, ColLayer.All, 0, false).Hit;
            bool comingBack = world.Raycast(head, -awayH, 1.5f, ColLayer.All, 0, false).Hit;
            Vector3 c = s.Pos - rung.Center;
            c.Y = 0f;
            float along = Vector3.Dot(c, awayH);
            bool quad = MathF.Max(rung.Half.X, rung.Half.Z) < 1.5f * MathF.Min(rung.Half.X, rung.Half.Z);
            // When exactly one ray hits, the side is the one away from that wall. Otherwise the
            // side is where the body stands, or zero within 5 cm of centre.
            int side = past != comingBack ? (past ? -1 : 1)
                : MathF.Abs(along) > 0.05f ? MathF.Sign(along) : 0;
            // The leap forward (5.5 m/s ahead, 4 m/s up) is taken when the view points off the
            // ladder: away from the centre on a square ladder, not sharply back toward the chosen
            // side, or roughly across the axis when no side is known. Otherwise the body pushes
            // back off.
            if (quad && past == comingBack
                    ? c.Length() <= 0.05f || Vector3.Dot(fwd, c) >= 0f
                : side != 0
                    ? Vector3.Dot(fwd, awayH * side) >= -0.5f
                : MathF.Abs(Vector3.Dot(fwd, awayH)) < 0.7f)
            {
                Vector3 leap = fwd * 5.5f;
                s.Vel = new Vector3(leap.X, 4.0f, leap.Z);
            }
            else // squarely over the rungs: push back off them
            {
                Vector3 back = -fwd * 2.5f;
                s.Vel = new Vector3(back.X, 2.5f, back.Z);
            }
            s.AirPeakY = s.Pos.Y;
            return false;
        }

        float climb = cmd.MoveZ / 127f;
        float slide = cmd.MoveX / 127f;
        // Climbing past the top hops off forward onto whatever is up there.
        if (climb > 0f && s.Pos.Y >= rung.Top - 0.25f)
        {
            s.Climbing = false;
            s.Grounded = false;
            s.AirPeakY = s.Pos.Y;
            Vector3 hop = fwd * 2.2f;
            s.Vel = new Vector3(hop.X, 3.2f, hop.Z);
            return false;
        }
        Vector3 chestSide = MathX.FlatRight(cmd.Yaw);
        // Side input moves along the ladder face at up to 1.2 m/s, scaled by how well the chest's
        // right vector lines up with the face. For example, a body turned 60° from square moves at
        // half that.
        Vector3 sideways = frontDir * (Vector3.Dot(chestSide, frontDir) * slide * 1.2f);
        float height = 1.8f;
        // Side movement is pushed out of walls with no sweep origin; the height is left unchanged.
        Vector3 pushed = PushOut(world, s.Pos + sideways * dt, s.Pos.Y, height, 0.45f, null);
        s.Pos = new Vector3(pushed.X, s.Pos.Y, pushed.Z);

        // Climbing runs at 2.5 m/s at full stick, and upward travel stops at the ceiling.
        float climbSpeed = climb * 2.5f;
        float rise = climbSpeed * dt;
        if (rise > 0f)
        {
            float ceilAt = CeilingAbove(world, s.Pos, height);
            if (s.Pos.Y + height + rise > ceilAt)
            {
                rise = MathF.Max(0f, ceilAt - height - s.Pos.Y);
                climbSpeed = 0f;
            }
        }

        float floorH = world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f, s.Pos.Y + 0.45f, _scratch);
        float nextY = s.Pos.Y + rise;
        s.Vel = new Vector3(sideways.X, climbSpeed, sideways.Z);
        s.Grounded = false;
        s.Lean = 0f; // the hands hold the rungs
        // Climbing down onto a floor ends the climb grounded and reports a landing. Its landing
        // speed stays zero, so no fall damage figure comes from it.
        if (rise < 0f && nextY <= floorH + 0.001f)
        {
            nextY = floorH;
            s.Climbing = false; // climbed down onto the floor
            s.Grounded = true;
            s.Vel = Vector3.Zero;
            ev.Landed = true;
        }
        s.Pos.Y = nextY;
        s.AirPeakY = nextY;
        ClampToMap(ref s, world);
        return true;
    }

    /// <summary>
    /// Freefall and canopy. The canopy opens by itself near the ground or on a jump press lower
    /// down, and can be cut away with another press after a second. A cut body falls with
    /// little control until it lands.
    /// </summary>
    private static MoveEvents SimAir(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world)
    {
        MoveEvents ev = new();
        // Height above ground counts from the terrain or a water surface, whichever is higher.
        // Where there is no water, the float.MinValue water value leaves the terrain.
        float tHeight = MathF.Max(world.Map.Height(s.Pos.X, s.Pos.Z), world.WaterAt(s.Pos, 1.0f));
        float agl = s.Pos.Y - tHeight;
        bool chute = s.Mode == MoveMode.Parachute;

        bool chutePress = cmd.Has(Buttons.Jump) && !s.JumpHeld;
        // Near structures the height above ground counts from their tops too.
        if (!LegacyAir && !chute && !s.ChuteCut
            && agl >= 160f && s.Pos.Y - 160f < world.TopY)
        {
            if (_scratch == null)
                _scratch = new List<Box>(64);
            agl = MathF.Min(agl, s.Pos.Y - world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f,
                                                              s.Pos.Y + 2f, _scratch));
        }
        // The canopy opens by itself below 160 m, or on a fresh jump press below 900 m. A cut body
        // never reopens it.
        if (!chute && !s.ChuteCut
            && (agl < 160f || (chutePress && agl < 900f)))
        {
            s.Mode = MoveMode.Parachute;
            chute = true;
            ev.ChuteOpened = true;
            // Opening caps the fall at 12 m/s at once. The canopy clock restarts, and the cut
            // press must come later than one second.
            s.Vel.Y = MathF.Max(s.Vel.Y, -12f);
            s.ChuteT = 0f;
            chutePress = false; // the press that opens the canopy never also cuts it
        }
        if (chute && chutePress && s.ChuteT > 1f)
        {
            s.Mode = MoveMode.Freefall;
            chute = false;
            s.ChuteCut = true;
            ev.ChuteCut = true;
        }
        if (chute)
            s.ChuteT += dt;

        s.JumpHeld = cmd.Has(Buttons.Jump);

        // After a cut, the stick gives at most 4 m/s of horizontal drift, reached at 3 m/s².
        // Gravity of 15 m/s² applies up to a 52 m/s fall.
        if (s.ChuteCut && !chute)
        {
            Vector3 cutFwd = MathX.FlatForward(cmd.Yaw);
            Vector3 cutRight = MathX.FlatRight(cmd.Yaw);
            Vector3 cutWish = (cutFwd * (cmd.MoveZ / 127f) + cutRight * (cmd.MoveX / 127f)) * 4f;
            Vector3 cutHv = Approach(new Vector3(s.Vel.X, 0, s.Vel.Z), cutWish, 3f * dt);
            s.Vel = new Vector3(cutHv.X, MathF.Max(s.Vel.Y - 15f * dt, -52f), cutHv.Z);
            Vector3 cutNp = s.Pos + s.Vel * dt;
            // Walls are swept first at the starting height, then, if no landing happens, again at
            // the new height.
            AirWallsFlat(world, s.Pos, ref cutNp, tHeight);
            if (_scratch == null)
                _scratch = new List<Box>(64);
            // The landing probe reaches down at least as far as the body falls this step, plus 0.3
            // m, so a fast fall cannot step through a thin roof between ticks.
            float cutProbe = LegacyAir ? 2f : MathF.Max(2f, s.Pos.Y - cutNp.Y + 0.3f);
            float cutGy = world.GroundHeight(cutNp.X, cutNp.Z, 0.35f, cutNp.Y + cutProbe, _scratch);
            float cutSurf = world.WaterAt(cutNp, 1.0f);
            if (cutNp.Y <= cutGy || (cutSurf > float.MinValue && cutNp.Y <= cutSurf))
            {
                // Water counts as a swim landing only when it is deeper than 1.3 m. The body is
                // then put 1.4 m under the surface, keeps its vertical speed, and reports no
                // landing speed.
                bool inWater = cutSurf > float.MinValue && cutSurf - cutGy > 1.3f;
                cutNp.Y = inWater ? cutSurf - 1.4f : cutGy;
                s.Mode = inWater ? MoveMode.Swim : MoveMode.Walk;
                ev.Landed = true;
                ev.LandingSpeed = inWater ? 0f : -s.Vel.Y;
                s.Vel = inWater ? new Vector3(0, s.Vel.Y, 0) : Vector3.Zero;
                s.Grounded = s.Mode == MoveMode.Walk;
                s.AirPeakY = cutNp.Y;
                s.ChuteCut = false;
            }
            else
            {
                AirWalls(world, s.Pos, ref cutNp, tHeight);
            }
            s.Pos = cutNp;
            ClampToMap(ref s, world);
            return ev;
        }

        Vector3 fwd = MathX.FlatForward(cmd.Yaw);
        Vector3 right = MathX.FlatRight(cmd.Yaw);
        float fz = cmd.MoveZ / 127f;
        float fx = cmd.MoveX / 127f;
        // Looking down while pushing forward dives.
        float dive = MathX.Clamp01(-cmd.Pitch / 1.2f) * MathX.Clamp01(fz);
        Vector3 hv;
        float sink;
        if (chute)
        {
            Vector3 flat = new(s.Vel.X, 0f, s.Vel.Z);
            float flatSpeed = flat.Length();
            // The canopy's target ground speed is 7 m/s, rising to 17 with forward input and
            // falling to 4 with back input.
            float wantSpeed = fz > 0.05f ? MathX.Lerp(7f, 17f, fz)
                : fz < -0.05f ? MathX.Lerp(7f, 4f, -fz)
                : 7f;
            // Speed above 17 bleeds off at 12 m/s². Otherwise the canopy speeds up at 8 m/s² and
            // slows at 2.5 m/s².
            float rate = flatSpeed > 17f ? 12f : wantSpeed > flatSpeed ? 8f : 2.5f;
            float newSpeed = flatSpeed < wantSpeed
                ? MathF.Min(wantSpeed, flatSpeed + rate * dt)
                : MathF.Max(wantSpeed, flatSpeed - rate * dt);
            Vector3 steer = fwd + right * (fx * 0.6f);
            steer = steer.LengthSquared() > 1e-6f ? Vector3.Normalize(steer) : fwd;
            // The canopy keeps flying along its current ground track and only turns toward the
            // steer direction at 1.8 rad/s. A nearly stopped canopy points straight along the
            // steer direction.
            Vector3 heading = flatSpeed > 0.5f ? flat / flatSpeed : steer;
            float headingYaw = MathF.Atan2(heading.X, heading.Z);
            float steerYaw = MathF.Atan2(steer.X, steer.Z);
            // The canopy turns at a limited rate.
            headingYaw += MathX.Clamp(MathX.WrapAngle(steerYaw - headingYaw), -1.8f * dt, 1.8f * dt);
            hv = new Vector3(MathF.Sin(headingYaw), 0f, MathF.Cos(headingYaw)) * newSpeed;
            // The canopy sinks at 4.5 m/s, and up to 10 m/s at full forward input.
            sink = -MathX.Lerp(4.5f, 10f, MathX.Clamp01(fz));
        }
        else
        {
            float push = MathX.Clamp01(fz);
            // Freefall steers at up to 40 m/s, 16 backward and 24 sideways. Diving removes up to
            // 60% of that. The sink target goes from 52 toward 34 with forward input, then toward
            // 66 with dive. A full dive sinks at 66 m/s with 16 m/s forward.
            Vector3 wish = (fwd * (fz > 0f ? fz : fz * 0.4f) + right * (fx * 0.6f)) * 40f * (1f - dive * 0.6f);
            sink = -MathX.Lerp(MathX.Lerp(52f, 34f, push), 66f, dive);
            hv = Approach(new Vector3(s.Vel.X, 0f, s.Vel.Z), wish, 14f * dt);
        }
        // Vertical speed closes twice dt of the gap to the sink target each tick, for example 10%
        // per tick at dt = 0.05, so changes ease in.
        s.Vel = new Vector3(hv.X, MathX.Lerp(s.Vel.Y, sink, MathX.Clamp01(dt * 2f)), hv.Z);

        Vector3 np = s.Pos + s.Vel * dt;
        AirWallsFlat(world, s.Pos, ref np, tHeight);
        if (_scratch == null)
            _scratch = new List<Box>(64);
        // The landing probe covers the distance the body falls this step.
        float probe = LegacyAir ? 2f : MathF.Max(2f, s.Pos.Y - np.Y + 0.3f);
        float gy = world.GroundHeight(np.X, np.Z, 0.35f, np.Y + probe, _scratch);
        float surf = world.WaterAt(np, 1.0f);
        if (np.Y <= gy || (surf > float.MinValue && np.Y <= surf))
        {
            // The landing height is the ground, or 1.4 m under a water surface when that is
            // higher.
            np.Y = MathF.Max(gy, surf > float.MinValue ? surf - 1.4f : gy);
            s.Mode = surf > float.MinValue && surf - gy > 1.3f ? MoveMode.Swim : MoveMode.Walk;
            ev.Landed = true;
            // A canopy landing or a water landing reports zero landing speed. Only a freefall onto
            // ground keeps its downward speed.
            ev.LandingSpeed = chute || s.Mode == MoveMode.Swim ? 0f : -s.Vel.Y;
            s.Vel = !chute && s.Mode == MoveMode.Swim ? new Vector3(0, s.Vel.Y, 0) : Vector3.Zero;
            s.Grounded = s.Mode == MoveMode.Walk;
            s.AirPeakY = np.Y;
        }
        else
        {
            AirWalls(world, s.Pos, ref np, tHeight);
        }
        s.Pos = np;

        ClampToMap(ref s, world);
        return ev;
    }

    /// <summary>
    /// Swept walls for air movement: the horizontal travel is split into steps of at most
    /// 30 cm, each pushed out at the standing height. Skipped high above the ground and
    /// above every structure.
    /// </summary>
    private static void AirWalls(ColliderWorld world, Vector3 from, ref Vector3 p, float groundY)
    {
        // Sweeping is skipped more than 120 m above the ground when the body is also above every
        // structure top. LegacyAir skips it on height alone.
        if (p.Y - groundY > 120f && (LegacyAir || p.Y > world.TopY + 0.5f))
            return;
        Vector3 delta = p - from;
        float dist = MathF.Sqrt(delta.X * delta.X + delta.Z * delta.Z);
        // At most eight steps of 0.3 m each, so travel beyond 2.4 m uses longer steps. For
        // example, 5 m becomes 8 steps of 0.625 m.
        int steps = Math.Clamp((int)MathF.Ceiling(dist / 0.3f), 1, 8);
        Vector3 at = from;
        for (int i = 0; i < steps; i++)
        {
            Vector3 step = at + delta / steps;
            // Each step pushes a standing-height body out of walls at the height of that step.
            // Only X and Z carry over to the next step.
            Vector3 placed = PushOut(world, step, step.Y, 1.8f, 0.45f, null);
            at = new Vector3(placed.X, step.Y, placed.Z);
        }
        p.X = at.X;
        p.Z = at.Z;
    }

    /// <summary>Swept walls on the flat, at the starting height.</summary>
    private static void AirWallsFlat(ColliderWorld world, Vector3 from, ref Vector3 p, float groundY)
    {
        if (LegacyAir)
            return;
        // The sweep runs at the starting height, and only the horizontal result is kept. This
        // catches walls the body passes beside before it drops.
        Vector3 level = new(p.X, from.Y, p.Z);
        AirWalls(world, from, ref level, groundY);
        p.X = level.X;
        p.Z = level.Z;
    }

    private static void ClampToMap(ref MoveState s, ColliderWorld world)
    {
        GameMap map = world.Map;
        // Keeps X and Z inside the map's reachable area.
        map.KeepReachable(ref s.Pos.X, ref s.Pos.Z, out bool breached);
        float floor = map.Height(s.Pos.X, s.Pos.Z);
        // A body sunk below the terrain with nothing open beneath it is put back on top.
        if (s.Pos.Y < floor - 0.5f && s.Mode != MoveMode.Swim
            && world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f, s.Pos.Y + 0.45f, _scratch) >= floor)
        {
            s.Pos.Y = floor;
            if (s.Vel.Y < 0f) s.Vel.Y = 0f;
        }
    }

    /// <summary>
    /// Moves v toward target by at most maxDelta. For example, from 0 toward 5 with a step of 2.5
    /// gives 2.5. A gap within the step, or a nearly zero gap, returns the target exactly.
    /// </summary>
    private static Vector3 Approach(Vector3 v, Vector3 target, float maxDelta)
    {
        Vector3 delta = target - v;
        float len = delta.Length();
        if (len <= maxDelta || len < 1e-6f)
            return target;
        return v + delta / len * maxDelta;
    }

    /// <summary>Jump-vault onto a ledge in front: a hop just high enough to clear it.</summary>
    private static bool TryVault(ref MoveState s, in InputCmd cmd, ColliderWorld world, bool swimming)
    {
        _scratch ??= new List<Box>(64);
        Vector3 fwd = MathX.FlatForward(cmd.Yaw);
        // Up to 1.9 m from the ground and 2.6 m from the water. Two points ahead are tried, and
        // the first usable ledge wins.
        float maxRise = swimming ? 2.6f : 1.9f;
        foreach (float reach in new[] { 0.55f, 0.85f })
        {
            Vector3 probe = s.Pos + fwd * reach;
            // The probe circle is 0.21 m, narrower than the body. A rise of half a metre or less
            // is left to stepping and jumping.
            float top = world.GroundHeight(probe.X, probe.Z, 0.35f * 0.6f, s.Pos.Y + maxRise, _scratch);
            float rise = top - s.Pos.Y;
            if (rise <= 0.5f || rise > maxRise)
                continue;
            // The ledge needs 1.15 m of room above it, and the space over the body's current
            // position must also reach that height.
            if (Blocked(world, new Vector3(probe.X, top, probe.Z), 1.15f))
                continue;
            if (CeilingAbove(world, s.Pos, 1.8f) < top + 1.15f)
                continue;
            // v = sqrt(2·15·(rise + 0.3)) reaches its apex 0.3 m above the ledge under 15 m/s²
            // gravity. For example, a 1 m ledge gives sqrt(39) ≈ 6.24 m/s, with 2.2 m/s forward to
            // carry onto it.
            s.Vel.Y = MathF.Sqrt(30f * (rise + 0.3f));
            Vector3 onto = fwd * 2.2f;
            s.Vel.X = onto.X;
            s.Vel.Z = onto.Z;
            s.Grounded = false;
            s.Mode = MoveMode.Walk;
            s.JumpHeld = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Pushes a body circle at <paramref name="p"/> out of the boxes between its step height
    /// and its head, then out of the collision meshes.
    /// </summary>
    public static Vector3 PushOut(ColliderWorld world, Vector3 p, float feet, float h,
                                  float meshStep = 0.45f, Vector3? from = null)
    {
        // The body circle is 0.35 m. Boxes are queried 2 m beyond it, and up to three passes run,
        // since pushing out of one box can push into another. It stops early once a pass moves
        // nothing.
        _scratch ??= new List<Box>(64);
        float r = 0.35f;
        for (int pass = 0; pass < 3; pass++)
        {
            world.Query(p.X - r - 2f, p.Z - r - 2f, p.X + r + 2f, p.Z + r + 2f, _scratch);
            bool moved = false;
            foreach (Box box in _scratch)
            {
                // Boxes are ignored when their top is within 0.45 m of the feet (a step that can
                // be climbed over) or when their bottom is at or above the head. The meshStep
                // argument only affects the mesh pass at the end.
                if ((box.Layer & (ColLayer.World | ColLayer.Wall | ColLayer.Prop | ColLayer.Door
                                  | ColLayer.Tree | ColLayer.Vehicle)) == 0
                    || box.Top <= feet + 0.45f || box.Bottom >= feet + h)
                    continue;
                // The circle centre is taken into the box's frame and clamped to the box, which
                // gives its closest point. The push moves the centre out along the separating
                // direction until it is exactly r away.
                Vector3 local = box.ToLocal(new Vector3(p.X, 0f, p.Z));
                float cx = MathX.Clamp(local.X, -box.Half.X, box.Half.X);
                float cz = MathX.Clamp(local.Z, -box.Half.Z, box.Half.Z);
                float dx = local.X - cx;
                float dz = local.Z - cz;
                float d2 = dx * dx + dz * dz;
                if (d2 >= r * r)
                    continue;
                Vector3 push;
                if (d2 > 1e-8f)
                {
                    float d = MathF.Sqrt(d2);
                    push = new Vector3(dx / d * (r - d), 0f, dz / d * (r - d));
                }
                else
                {
                    // Centre inside the box: out through the nearest side.
                    float outX = box.Half.X - MathF.Abs(local.X) + r;
                    float outZ = box.Half.Z - MathF.Abs(local.Z) + r;
                    push = outX < outZ
                        ? new Vector3(MathF.Sign(local.X == 0f ? 1f : local.X) * outX, 0f, 0f)
                        : new Vector3(0f, 0f, MathF.Sign(local.Z == 0f ? 1f : local.Z) * outZ);
                }
                Vector3 w = box.DirToWorld(push);
                p = new Vector3(p.X + w.X, p.Y, p.Z + w.Z);
                moved = true;
            }
            if (!moved)
                break;
        }
        // The mesh pass uses the caller's step height and optional sweep origin.
        return world.MeshPushOut(p, feet + meshStep, feet + h, r, out _, from);
    }

    private static float CeilingAbove(ColliderWorld world, Vector3 p, float h)
    {
        // The lowest box bottom at or above the head (less 5 cm) that overlaps a 0.28 m circle is
        // taken, together with the mesh ceiling searched up to 60 m higher. With neither found,
        // the box part is float.MaxValue.
        float r = 0.28f;
        float lowest = float.MaxValue;
        world.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _scratch);
        foreach (Box box in _scratch!)
        {
            if ((box.Layer & (ColLayer.World | ColLayer.Wall | ColLayer.Prop | ColLayer.Door)) != 0
                && !(box.Bottom < p.Y + h - 0.05f)
                && ColliderWorld.CircleOverlapsBox(in box, p.X, p.Z, r)
                && box.Bottom < lowest)
                lowest = box.Bottom;
        }
        float mesh = world.MeshCeiling(p.X, p.Z, p.Y + h - 0.05f, 60f);
        return MathF.Min(lowest, mesh);
    }

    private static bool Blocked(ColliderWorld world, Vector3 p, float h)
    {
        // True when a 0.315 m circle hits a box or mesh between 0.45 m above p and p.Y + h. Steps
        // below that height do not count.
        float r = 0.315f;
        world.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _scratch);
        foreach (Box box in _scratch!)
        {
            if ((box.Layer & (ColLayer.World | ColLayer.Wall | ColLayer.Prop | ColLayer.Door)) != 0
                && !(box.Bottom >= p.Y + h) && !(box.Top <= p.Y + 0.45f)
                && ColliderWorld.CircleOverlapsBox(in box, p.X, p.Z, r))
                return true;
        }
        return world.MeshBlocks(p, p.Y + 0.45f, p.Y + h, r);
    }

    /// <summary>Damage for a landing at the given speed: none up to 15 m/s, 500 at 100 m/s.</summary>
    public static float FallDamage(float landingSpeed)
        => MathX.Clamp((landingSpeed - 15f) / 85f, 0f, 1f) * 500f;

    /// <summary>The moving elevator car the feet stand in, if any.</summary>
    public static Elevator? RideCar(ColliderWorld world, Vector3 feet)
    {
        GadgetSet? gadgets = world?.Gadgets;
        if (gadgets == null)
            return null;
        // The first moving car that contains the feet, within 5 cm, is returned.
        foreach (Elevator car in gadgets.Elevators)
        {
            if (car.Moving && car.InCar(feet, 0.05f))
                return car;
        }
        return null;
    }

    public static bool RidingElevator(ColliderWorld world, Vector3 feet)
        => RideCar(world, feet) != null;

    /// <summary>
    /// Simulates a body in a moving car at the car's target height; the car, not the
    /// simulation, lands it, so no landing is reported.
    /// </summary>
    private static MoveEvents SimulateRiding(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world, Elevator car)
    {
        // The body is simulated as if already at the car's target height, so the core sees the
        // car's destination floor, then shifted back by the same amount. ElevatorRide then moves
        // it the limited distance for this tick.
        float lift = car.TargetY - s.Pos.Y;
        s.Pos.Y += lift;
        s.AirPeakY += lift;
        MoveEvents ev = SimulateCore(ref s, in cmd, dt, world);
        s.Pos.Y -= lift;
        s.AirPeakY -= lift;
        ev.Landed = false;
        ev.LandingSpeed = 0f;
        return ev;
    }

    /// <summary>Carries a body in a moving car toward the car's height and keeps it inside the car.</summary>
    private static void ElevatorRide(ref MoveState s, Vector3 before, float dt, ColliderWorld world)
    {
        GadgetSet? gadgets = world.Gadgets;
        if (gadgets == null || gadgets.Elevators.Count == 0 || s.Noclip
            || s.Mode is not (MoveMode.Walk or MoveMode.Downed))
            return;
        foreach (Elevator car in gadgets.Elevators)
        {
            if (!car.Moving || !car.InCar(before, 0.05f))
                continue;
            // The car carries the body at most 3.5 m/s toward its target height. At dt = 0.05 that
            // is 0.175 m per tick.
            float step = MathX.Clamp(car.TargetY - before.Y, -3.5f * dt, 3.5f * dt);
            s.Pos.Y = before.Y + step;
            s.Vel.Y = 0f;
            s.Grounded = true;
            s.AirPeakY = s.Pos.Y;
            // The offset from the car axis is turned into the car's frame by its yaw, each axis is
            // clamped to ±1.35 m, and the result is turned back. This keeps the body within a 2.7
            // m square car footprint.
            float cos = MathF.Cos(car.Yaw);
            float sin = MathF.Sin(car.Yaw);
            float ox = s.Pos.X - car.Axis.X;
            float oz = s.Pos.Z - car.Axis.Z;
            float lx = MathX.Clamp(ox * cos - oz * sin, -1.35f, 1.35f);
            float lz = MathX.Clamp(ox * sin + oz * cos, -1.35f, 1.35f);
            s.Pos.X = car.Axis.X + lx * cos + lz * sin;
            s.Pos.Z = car.Axis.Z - lx * sin + lz * cos;
            return;
        }
    }

    /// <summary>
    /// Pitch only has to be finite; yaw must also lie within ±MaxAimYaw.
    /// </summary>
    public static bool SaneAim(float yaw, float pitch)
        => float.IsFinite(yaw) && float.IsFinite(pitch) && MathF.Abs(yaw) <= MaxAimYaw;

    /// <summary>
    /// One tick of a client's input budget: refills the bucket, takes as many queued packets
    /// as it allows and reports when the client has been starved long enough for an idle tick.
    /// </summary>
    public static int BudgetTick(ref float tokens, ref int starved, int queued, out bool idleDue)
    {
        // Whole tokens pay for packets, and the fraction carries over. With a steady queue that is
        // one packet per tick, plus one extra about every fiftieth tick once the 0.02 remainders
        // add up.
        tokens = MathF.Min(tokens + InputRefill, InputTokenCap);
        int take = Math.Min(queued, (int)tokens);
        tokens -= take;
        // Each packet taken pays one tick of starvation back. Each empty tick adds one, capped at
        // IdleAfterTicks, so after nine empty ticks every further empty tick is due an idle tick.
        if (take > 0)
            starved = Math.Max(0, starved - take);
        else
            starved = Math.Min(IdleAfterTicks, starved + 1);
        idleDue = take == 0 && starved >= IdleAfterTicks;
        return take;
    }

    /// <summary>
    /// Swimming, dead and other modes count as not airborne; walking and downed bodies count as
    /// airborne only when not grounded.
    /// </summary>
    public static bool Airborne(in MoveState s) => s.Mode switch
    {
        MoveMode.Freefall or MoveMode.Parachute => true,
        MoveMode.Walk or MoveMode.Downed => !s.Grounded,
        MoveMode.Vault or MoveMode.VineClimb or MoveMode.VineSwing or MoveMode.Zipline => true,
        _ => false,
    };

    /// <summary>The command replayed when no packet arrived: same aim, only held postures.</summary>
    public static InputCmd IdleCmd(in InputCmd last) => new InputCmd
    {
        Seq = last.Seq,
        Yaw = last.Yaw,
        Pitch = last.Pitch,
        Slot = last.Slot,
        ViewTick = last.ViewTick,
        Buttons = last.Buttons & (Buttons.Crouch | Buttons.Prone),
    };

    /// <summary>Whether a target is within reach from the eye and not walled off.</summary>
    public static bool ReachClear(ColliderWorld world, Vector3 eye, Vector3 target, float range, uint entity,
                                  float grace = 1f, uint frame = 0, float near = 1.4f)
    {
        // Allowed up to 0.6 m beyond range. A target almost on the eye always counts as clear.
        float dist = Vector3.Distance(eye, target);
        if (dist > range + 0.6f)
            return false;
        if (dist < 0.01f)
            return true;
        // Two rays go to points 0.25 m and 0.9 m above the target, and either one being clear is
        // enough. A hit on the given frame entity also counts as clear.
        foreach (float up in new[] { 0.25f, 0.9f })
        {
            Vector3 to = target + new Vector3(0f, up, 0f) - eye;
            float len = to.Length();
            RayHit hit = world.Raycast(eye, to / len, len, ColLayer.World | ColLayer.Wall | ColLayer.Door, entity, false);
            if (!hit.Hit || (frame != 0 && hit.Entity == frame))
                return true;
            // A wall or door hit always blocks. Other hits, such as terrain or plain world boxes,
            // are forgiven when the target is nearer than near, or when the hit lies within grace
            // of the ray's end. For example, on a 3 m ray with grace 1, a hit at 2 m or farther
            // passes.
            bool hard = !hit.Terrain && (hit.Layer & (ColLayer.Wall | ColLayer.Door)) != 0;
            if (!hard && (dist < near || hit.Dist >= len - grace))
                return true;
        }
        return false;
    }

    public static bool LyingBlocked(ColliderWorld world, Vector3 p)
    {
        _scratch ??= new List<Box>(64);
        // The lying body's check starts at the prone step height, is 0.4 m tall and has a 0.22 m
        // radius, with no step allowance above that.
        return BlockedR(world, p + new Vector3(0f, ProneWallStep, 0f), 0.4f, 0.22f);
    }

    public static bool StandingBlocked(ColliderWorld world, Vector3 p)
    {
        _scratch ??= new List<Box>(64);
        return Blocked(world, p, 1.8f);
    }

    public static float ProneBlend(float t) => Smooth(t);

    /// <summary>
    /// Returns float.MinValue where there is no water, so depth comparisons such as &gt;
    /// ProneMaxWater come out false there.
    /// </summary>
    private static float WaterDepth(ColliderWorld world, Vector3 p)
    {
        float surf = world.WaterAt(p, 1f);
        if (!(surf > float.MinValue))
            return float.MinValue;
        return surf - p.Y;
    }

    /// <summary>
    /// Lying down needs a grounded walking body off ladders in at most 0.3 m of water, with 0.55 m
    /// of room, clear legs, and ground under each body circle.
    /// </summary>
    private static bool CanGoProne(in MoveState s, float yaw, ColliderWorld world)
    {
        if (!s.Grounded || s.Climbing || s.Mode != MoveMode.Walk || WaterDepth(world, s.Pos) > ProneMaxWater)
            return false;
        if (Blocked(world, s.Pos, 0.55f))
            return false;
        Vector3 back = -MathX.FlatForward(yaw);
        // The leg ray reaches just past the last body circle (1 + 0.175 m).
        if (LegsBlocked(world, s.Pos, s.Pos.Y, back, ProneBodyCircles[^1] + 0.175f, out _))
            return false;
        foreach (float along in ProneBodyCircles)
        {
            Vector3 c = s.Pos + back * along;
            float ground = world.GroundHeight(c.X, c.Z, 0.175f, s.Pos.Y + 0.45f, _scratch);
            // The allowed height difference grows with distance: 0.42 m at the 0.5 m circle and
            // 0.84 m at the 1 m circle.
            if (MathF.Abs(ground - s.Pos.Y) > along * ProneMaxSlope)
                return false;
            if (Blocked(world, new Vector3(c.X, ground, c.Z), 0.55f))
                return false;
        }
        return true;
    }

    private static void StepProne(ref MoveState s, float yaw, float dt, ColliderWorld world, bool pronePress, bool jumpPress)
    {
        if (s.Prone)
        {
            // Getting up by prone or jump press needs the full lie-down done and 1.15 m of room;
            // otherwise the press is ignored. Water deeper than the limit, or falling faster than
            // 1 m/s, ends prone regardless.
            if ((pronePress || jumpPress) && s.ProneT >= 1f && !Blocked(world, s.Pos, 1.15f))
                s.Prone = false;
            else if (WaterDepth(world, s.Pos) > ProneMaxWater || (!s.Grounded && s.Vel.Y < -1f))
                s.Prone = false;
        }
        else if (pronePress && s.ProneT <= 0f && CanGoProne(in s, yaw, world))
        {
            s.Prone = true;
        }
        // Progress runs from zero to one over 0.4 s either way. At dt = 0.05 that is 0.125 per
        // tick, so eight ticks.
        float step = dt / ProneTransition;
        s.ProneT = MathX.Clamp01(s.ProneT + (s.Prone ? step : -step));
    }

    private static bool LegsBlocked(ColliderWorld world, Vector3 p, float feet, Vector3 back, float reach, out float at)
    {
        RayHit hit = world.Raycast(new Vector3(p.X, feet + ProneLegRay, p.Z), back, reach,
                                   ColLayer.World | ColLayer.Wall | ColLayer.Prop | ColLayer.Door
                                   | ColLayer.Tree | ColLayer.Vehicle, 0, false);
        at = hit.Dist;
        // The ray sits 0.3 m above the feet. Only steep non-terrain faces (normal Y below 0.6)
        // block, so slopes and floors do not.
        return hit.Hit && !hit.Terrain && hit.Normal.Y < 0.6f;
    }

    /// <summary>
    /// The step height eases from 0.45 m standing to 0.12 m lying, along the smoothed prone
    /// progress. For example, progress 0.5 gives 0.285 m.
    /// </summary>
    private static float WallStep(in MoveState s)
        => s.ProneT > 0f ? MathX.Lerp(0.45f, ProneWallStep, ProneBlend(s.ProneT)) : 0.45f;

    /// <summary>Pushes each circle of a prone body out of walls, each by a limited amount.</summary>
    private static Vector3 ProneBodyPush(ColliderWorld world, Vector3 p, float feet, float h, float yaw,
                                         float wallStep, Vector3 chest)
    {
        // The circles are pushed in order, each from the position the previous shove left, with
        // the chest as sweep origin. Each shove is capped at 0.2 m, so one wall cannot fling the
        // body.
        Vector3 back = -MathX.FlatForward(yaw);
        foreach (float along in ProneBodyCircles)
        {
            Vector3 c = p + back * along;
            Vector3 pushed = PushOut(world, c, feet, h, wallStep, chest);
            Vector3 shove = new(pushed.X - c.X, 0f, pushed.Z - c.Z);
            float len = shove.Length();
            if (len > ProneMaxShove)
                shove *= ProneMaxShove / len;
            p += shove;
        }
        return p;
    }

    /// <summary>Body pitch of a prone body following the ground from head to feet.</summary>
    public static float ProneTilt(ColliderWorld world, Vector3 pos, float yaw)
    {
        _scratch ??= new List<Box>(64);
        Vector3 fwd = MathX.FlatForward(yaw);
        float probeTop = pos.Y + 0.6f;
        // Ground samples 0.45 m ahead and 1.05 m behind are 1.5 m apart. For example, a head side
        // 0.3 m higher gives atan(0.2) ≈ 0.197 rad, and the result is clamped to ±0.75 rad.
        float head = world.GroundHeight(pos.X + fwd.X * 0.45f, pos.Z + fwd.Z * 0.45f, 0.1f, probeTop, _scratch);
        float feet = world.GroundHeight(pos.X - fwd.X * 1.05f, pos.Z - fwd.Z * 1.05f, 0.1f, probeTop, _scratch);
        return MathX.Clamp(MathF.Atan2(head - feet, 1.5f), -0.75f, 0.75f);
    }

    private static void ProneSettle(ref MoveState s, float yaw, ColliderWorld world)
    {
        if (s.ProneT <= 0f)
        {
            s.ProneLift = 0f;
            s.ProneTilt = 0f;
            return;
        }
        s.ProneTilt = ProneTilt(world, s.Pos, yaw);
        Vector3 ahead = s.Pos + MathX.FlatForward(yaw) * 0.7f;
        // The body is raised by how far the ground 0.7 m ahead stands more than 0.15 m above the
        // feet, between zero and 0.3 m. The lift is also limited to the room under the ceiling
        // less 0.5 m.
        float rise = MathX.Clamp(world.GroundHeight(ahead.X, ahead.Z, 0.1f, s.Pos.Y + 0.7f, _scratch)
                                 - s.Pos.Y - 0.15f, 0f, 0.3f);
        float room = CeilingAbove(world, s.Pos, 0.55f) - s.Pos.Y - 0.42f - 0.08f;
        s.ProneLift = MathF.Min(rise, MathF.Max(0f, room));
    }

    /// <summary>Starts a zipline, vine swing or tree climb from walking, when one is at hand.</summary>
    private static bool TryStartTraversal(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world, ref MoveEvents ev)
    {
        // The use held flag is updated here for every walking tick that reaches this point, even
        // when no traversal starts.
        bool usePress = cmd.Has(Buttons.Use) && !s.UseHeld;
        s.UseHeld = cmd.Has(Buttons.Use);
        TraversalSet trav = world.Traversal;
        if (s.Mode != MoveMode.Walk || trav.Count == 0 || s.Climbing || s.ProneT > 0f)
            return false;
        bool jump = cmd.Has(Buttons.Jump) && !s.JumpHeld;
        if (usePress)
        {
            // A zipline within 1.8 m takes priority over vines and trunks.
            int zi = trav.ZiplineAt(s.Pos, 1.8f);
            if (zi >= 0)
            {
                StartZipline(ref s, zi);
                s.JumpHeld = cmd.Has(Buttons.Jump);
                return true;
            }
        }
        // A vine can be caught by a jump press in the air or by Use. It is looked for at hand
        // height, 2 m above the feet.
        if ((jump && !s.Grounded) || usePress)
        {
            Vector3 hands = s.Pos + new Vector3(0f, 2f, 0f);
            int vi = trav.VineAt(hands, !s.Grounded, out float grip, out bool launch);
            if (vi >= 0)
            {
                StartVine(ref s, trav, vi, grip, launch);
                s.JumpHeld = cmd.Has(Buttons.Jump);
                return true;
            }
        }
        // A trunk is grabbed only with Use, without jump or crouch, and not while rising faster
        // than 0.5 m/s.
        if (usePress && !jump && !cmd.Has(Buttons.Crouch) && (s.Grounded || s.Vel.Y <= 0.5f))
        {
            int ti = TrunkAt(trav, world, s.Pos, MathX.FlatForward(cmd.Yaw));
            if (ti >= 0)
            {
                s.Mode = MoveMode.VineClimb;
                s.TravIdx = (ushort)ti;
                s.TravClock = 0f;
                s.Crouched = false;
                s.Lean = 0f;
                s.Grounded = false;
                s.Vel = Vector3.Zero;
                return true;
            }
        }
        return false;
    }

    /// <summary>The climbable trunk in front of a body, or -1.</summary>
    public static int TrunkAt(TraversalSet t, ColliderWorld world, Vector3 p, Vector3 fwd)
    {
        for (int i = 0; i < t.Climbs.Count; i++)
        {
            var (center, half, _) = t.Climbs[i];
            Vector3 to = new(center.X - p.X, 0f, center.Z - p.Z);
            float d = to.Length();
            // A trunk is skipped when it is more than 3.4 m beyond its half-width, when the feet
            // are outside its height range, or when it is more than about 53° off the facing (dot
            // below 0.6). The first trunk in list order that passes is returned.
            if (d > half.X + 3.4f || d < 0.001f
                || p.Y < center.Y - half.Y - 0.6f || p.Y > center.Y + half.Y - 1f
                || Vector3.Dot(to / d, fwd) < 0.6f)
                continue;
            // Beyond 1.55 m past the trunk's half-width, a 0.9 m chest-height ray must hit a world
            // or tree box that is not terrain.
            if (d > half.X + 0.35f + 1.2f)
            {
                // Farther off, the trunk must actually be right in front of the chest.
                RayHit hit = world.Raycast(p + new Vector3(0f, 1.1f, 0f), fwd, 0.9f,
                                           ColLayer.World | ColLayer.Tree, 0, false);
                if (!hit.Hit || hit.Terrain)
                    continue;
            }
            return i;
        }
        return -1;
    }

    private static void StartZipline(ref MoveState s, int zi)
    {
        s.Mode = MoveMode.Zipline;
        s.TravIdx = (ushort)zi;
        s.TravT = 0f;
        s.TravV = 0f;
        s.TravClock = 0f;
        // The grab point is remembered for the 0.3 s blend onto the line. TravTo.X is reused as
        // the distance already lowered at the line's end.
        s.TravFrom = s.Pos;
        s.TravTo = Vector3.Zero;
        s.Crouched = false;
        s.Lean = 0f;
        s.Grounded = false;
        s.Climbing = false;
        s.Vel = Vector3.Zero;
    }

    private static void StartVine(ref MoveState s, TraversalSet t, int vi, float at, bool launch, Vector3? from = null)
    {
        SwingVine vine = t.Vines[vi];
        // The grip is the given point, else the vine's launch point, else the point at distance at
        // below the anchor. TravT holds the rope length from the anchor.
        Vector3 grip = from ?? (launch ? vine.Launch : vine.Anchor - new Vector3(0f, at, 0f));
        s.Mode = MoveMode.VineSwing;
        s.TravIdx = (ushort)vi;
        s.TravT = launch ? vine.Length : at;
        s.TravClock = 0f;
        s.TravFrom = s.Pos;
        s.TravTo = Vector3.Zero;
        s.Pos = grip - new Vector3(0f, 2f, 0f);
        Vector3 rope = Vector3.Normalize(grip - vine.Anchor);
        // The velocity part along the rope is removed, leaving only the swing.
        s.Vel -= rope * Vector3.Dot(s.Vel, rope);
        s.Crouched = false;
        s.Lean = 0f;
        s.Grounded = false;
        s.Climbing = false;
    }

    private static MoveEvents SimTraversal(ref MoveState s, in InputCmd cmd, float dt, ColliderWorld world)
    {
        _scratch ??= new List<Box>(64);
        MoveEvents ev = new();
        // Fresh-press detection is shared by all traversal modes, and the held flags are updated
        // before any early return.
        bool jump = cmd.Has(Buttons.Jump) && !s.JumpHeld;
        s.JumpHeld = cmd.Has(Buttons.Jump);
        bool usePress = cmd.Has(Buttons.Use) && !s.UseHeld;
        s.UseHeld = cmd.Has(Buttons.Use);
        s.TravClock += dt;
        s.Lean = 0f;
        // Only the vault keeps a crouched height.
        s.Crouched = s.Mode == MoveMode.Vault;
        s.Climbing = false;
        TraversalSet trav = world.Traversal;
        switch (s.Mode)
        {
            case MoveMode.Zipline:
            {
                // A stored index that no longer exists in the set drops the body, keeping its
                // velocity.
                if (s.TravIdx >= trav.Ziplines.Count)
                {
                    LetGo(ref s, s.Vel);
                    return ev;
                }
                Zipline line = trav.Ziplines[s.TravIdx];
                if (jump && s.TravClock > 0.3f)
                {
                    LetGo(ref s, s.Vel);
                    ev.Jumped = true;
                    return ev;
                }
                Vector3 dir = line.Dir(s.TravT);
                // Speeds up over three seconds, faster downhill, and slows toward the end.
                float speed = MathX.Clamp01(s.TravClock / 3f) * (7.5f + 12f * MathX.Clamp01(-dir.Y * 4f));
                float left = line.Length - s.TravT;
                // Near the end the speed is capped at 1.5 times the distance left, but never below
                // 2.5. Overall it is never below 1. For example, 4 m left caps it at 6 m/s.
                speed = MathF.Min(speed, MathF.Max(2.5f, left * 1.5f));
                s.TravV = MathF.Max(1f, speed);
                s.TravT = MathF.Min(line.Length, s.TravT + s.TravV * dt);
                Vector3 at = line.At(s.TravT) - new Vector3(0f, 2f, 0f);
                // During the first 0.3 s the body eases from its grab point onto the line along a
                // smoothstep.
                if (s.TravClock < 0.3f)
                {
                    float m = s.TravClock / 0.3f;
                    m = m * m * (3f - 2f * m);
                    at = Vector3.Lerp(s.TravFrom, at, m);
                }
                if (left < 4f)
                {
                    float ground = world.GroundHeight(at.X, at.Z, 0.35f, at.Y + 2f - 0.3f, _scratch);
                    if (ground > at.Y)
                        at.Y = ground;
                }
                // Something solid in the hanging body's space drops it, but only more than 3 m
                // from either end.
                if (s.TravT > 3f && left > 3f && Blocked(world, at, 1.8f))
                {
                    LetGo(ref s, Vector3.Zero);
                    return ev;
                }
                s.Vel = dir * s.TravV;
                s.Pos = at;
                s.AirPeakY = at.Y;
                s.Grounded = false;
                if (s.TravT >= line.Length - 0.01f)
                {
                    // At the end: lowered down to the ground (or the water) before letting go.
                    float floor = world.GroundHeight(at.X, at.Z, 0.35f, at.Y + 0.3f, _scratch);
                    float water = world.Map.WaterLevel(at.X, at.Z);
                    // Over water deeper than the ground, the lowest point is 1.3 m under the
                    // surface.
                    if (water > floor)
                        floor = water - 1.3f;
                    // At the end, TravTo.X grows at ZipLowerSpeed each tick. The body hangs that
                    // far under the line until within 0.6 m of the floor, then lets go with 1.5
                    // m/s along the line.
                    float lowered = at.Y - s.TravTo.X;
                    if (lowered - floor > 0.6f)
                    {
                        s.TravTo.X += ZipLowerSpeed * dt;
                        s.Pos.Y = MathF.Max(floor, at.Y - s.TravTo.X);
                        s.Vel = new Vector3(0f, -ZipLowerSpeed, 0f);
                        s.AirPeakY = s.Pos.Y;
                        return ev;
                    }
                    s.Pos.Y = MathF.Max(floor, lowered);
                    s.AirPeakY = s.Pos.Y;
                    Vector3 off = new(dir.X, 0f, dir.Z);
                    off = off.LengthSquared() > 1e-6f ? Vector3.Normalize(off) : Vector3.Zero;
                    LetGo(ref s, off * 1.5f);
                }
                return ev;
            }
            case MoveMode.VineSwing:
            {
                if (s.TravIdx >= trav.Vines.Count)
                {
                    LetGo(ref s, s.Vel);
                    return ev;
                }
                SwingVine vine = trav.Vines[s.TravIdx];
                // Letting go by jump or use is allowed only after 0.2 s, and adds 1.5 m/s upward.
                if ((jump || usePress) && s.TravClock > 0.2f)
                {
                    LetGo(ref s, s.Vel + new Vector3(0f, 1.5f, 0f));
                    ev.Jumped = true;
                    return ev;
                }
                Vector3 anchor = vine.Anchor;
                Vector3 hands = s.Pos + new Vector3(0f, 2f, 0f);
                // Lowering was started at the target when it was too high to drop. The swing is
                // damped by e^(-4t) while the rope slides.
                bool lowering = s.TravTo.X > 0f;
                if (lowering)
                    s.Vel *= MathF.Exp(-4f * dt);
                if (cmd.Has(Buttons.Crouch) || lowering)
                {
                    // Sliding down the rope until the feet reach the ground.
                    float ground = world.GroundHeight(s.Pos.X, s.Pos.Z, 0.35f, s.Pos.Y + 0.1f, _scratch);
                    // The rope pays out at 5 m/s, and the body lets go once the hanging feet would
                    // reach ground level.
                    s.TravT += 5f * dt;
                    if (anchor.Y - s.TravT - 2f <= ground + 0.05f)
                    {
                        s.Pos.Y = MathF.Max(s.Pos.Y, ground);
                        LetGo(ref s, Vector3.Zero);
                        return ev;
                    }
                }
                Vector3 fwd = MathX.FlatForward(cmd.Yaw);
                Vector3 right = MathX.FlatRight(cmd.Yaw);
                Vector3 wish = fwd * (cmd.MoveZ / 127f) + right * (cmd.MoveX / 127f);
                if (wish.LengthSquared() > 1f)
                    wish = Vector3.Normalize(wish);
                // The swing uses 15 m/s² gravity plus the stick push and a light drag. The hands
                // are then put back on a sphere of the rope length around the anchor, and the
                // rope-wise velocity is removed, so the motion is a pendulum.
                Vector3 vel = s.Vel + new Vector3(0f, -15f * dt, 0f) + wish * (SwingPump * dt);
                vel *= 1f - SwingDrag * dt;
                Vector3 next = hands + vel * dt;
                Vector3 rope = next - anchor;
                float ropeLen = rope.Length();
                if (ropeLen < 0.0001f)
                    rope = -Vector3.UnitY;
                else
                    rope /= ropeLen;
                next = anchor + rope * s.TravT;
                vel -= rope * Vector3.Dot(vel, rope);
                Vector3 feet = next - new Vector3(0f, 2f, 0f);
                // The feet hitting closed terrain, or (after 0.8 s) moving into a wall from a
                // clear spot, keeps the old position and reverses the swing at 30%.
                if ((feet.Y < world.Map.Height(feet.X, feet.Z) && !world.TerrainOpen(feet.X, feet.Z, feet.Y))
                    || (s.TravClock > 0.8f && Blocked(world, feet, 1.15f) && !Blocked(world, s.Pos, 1.15f)))
                {
                    // Hit the ground or a wall: bounce back weakly.
                    vel = -vel * 0.3f;
                    feet = s.Pos;
                }
                s.Vel = vel;
                s.Pos = feet;
                s.AirPeakY = feet.Y;
                s.Grounded = false;
                // After one second, with no forward input, within 2 m of the vine's target and not
                // rising fast, the body drops off with 20% of its swing if the ground is within 4
                // m. Otherwise lowering starts.
                if (!lowering && s.TravClock > 1f && cmd.MoveZ <= 20
                    && MathX.Dist2D(next, vine.Target) < 2f && vel.Y < 1.5f)
                {
                    float landY = world.GroundHeight(feet.X, feet.Z, 0.35f, feet.Y + 0.3f, _scratch);
                    if (feet.Y - landY <= 4f)
                        LetGo(ref s, vel * 0.2f);
                    else
                        s.TravTo.X = 1f;
                }
                return ev;
            }
            case MoveMode.VineClimb:
            {
                if (s.TravIdx >= trav.Climbs.Count)
                {
                    LetGo(ref s, Vector3.Zero);
                    return ev;
                }
                var (center, half, _) = trav.Climbs[s.TravIdx];
                Vector3 fwd = MathX.FlatForward(cmd.Yaw);
                Vector3 hands = s.Pos + new Vector3(0f, 2f, 0f);
                // Jump or use passes to a vine within reach, else to one reachable from the trunk
                // within 5.5 m. Only a jump with no vine pushes off the trunk backward.
                if (jump || usePress)
                {
                    int vi = trav.VineAt(hands, true, out float grip, out bool launch);
                    if (vi >= 0)
                    {
                        StartVine(ref s, trav, vi, grip, launch);
                        return ev;
                    }
                    vi = trav.VineFromTrunk(hands, 5.5f);
                    if (vi >= 0)
                    {
                        StartVine(ref s, trav, vi, Vector3.Distance(trav.Vines[vi].Anchor, hands), false, hands);
                        return ev;
                    }
                    if (jump)
                    {
                        LetGo(ref s, new Vector3(-fwd.X * 2.5f, 2.5f, -fwd.Z * 2.5f));
                        ev.Jumped = true;
                        return ev;
                    }
                }
                float climb = cmd.MoveZ / 127f;
                float slide = cmd.MoveX / 127f;
                Vector3 outward = new(s.Pos.X - center.X, 0f, s.Pos.Z - center.Z);
                float outLen = outward.Length();
                outward = outLen > 0.001f ? outward / outLen : -fwd;
                float radius = half.X + 0.35f + 0.05f;
                // Sideways input walks the body around the trunk.
                float turn = -slide * 1.2f / radius * dt;
                outward = Vector3.Normalize(new Vector3(
                    outward.X * MathF.Cos(turn) - outward.Z * MathF.Sin(turn), 0f,
                    outward.X * MathF.Sin(turn) + outward.Z * MathF.Cos(turn)));
                float top = center.Y + half.Y - 1f;
                float y = s.Pos.Y + climb * 2.5f * dt;
                // The top of a trunk is 1 m below its box top. Moving past either end switches to
                // another trunk within 4 m horizontally whose range covers the new height.
                if (y > top || y < center.Y - half.Y - 0.2f)
                {
                    // Past this trunk's ends: move onto a stacked trunk if there is one.
                    int next = -1;
                    for (int j = 0; j < trav.Climbs.Count && next < 0; j++)
                    {
                        if (j == s.TravIdx)
                            continue;
                        var (otherCenter, otherHalf, _) = trav.Climbs[j];
                        if (MathX.Dist2D(otherCenter, center) < 4f
                            && y >= otherCenter.Y - otherHalf.Y - 0.5f && y <= otherCenter.Y + otherHalf.Y - 1f)
                            next = j;
                    }
                    if (next >= 0)
                    {
                        s.TravIdx = (ushort)next;
                        (center, half, _) = trav.Climbs[next];
                        radius = half.X + 0.35f + 0.05f;
                        top = center.Y + half.Y - 1f;
                    }
                }
                y = MathF.Min(top, y);
                Vector3 spot = new Vector3(center.X, y, center.Z) + outward * radius;
                float floor = world.GroundHeight(spot.X, spot.Z, 0.35f, y + 0.45f, _scratch);
                // Velocity is taken from the displacement, so it reflects the movement even though
                // the position is set directly.
                s.Vel = (spot - s.Pos) / MathF.Max(dt, 0.0001f);
                s.Grounded = false;
                s.AirPeakY = y;
                // Climbing down onto the floor returns to walking and reports a landing with zero
                // speed.
                if (climb < 0f && y <= floor + 0.001f)
                {
                    s.Pos = new Vector3(spot.X, floor, spot.Z);
                    s.Mode = MoveMode.Walk;
                    s.Grounded = true;
                    s.Vel = Vector3.Zero;
                    ev.Landed = true;
                    return ev;
                }
                s.Pos = spot;
                return ev;
            }
            case MoveMode.Vault:
            {
                Vector3 at = VaultAt(in s, s.TravClock);
                // The duration depends on the drop to the landing, so it is computed from state
                // set when the vault began.
                bool done = s.TravClock >= VaultDuration(in s);
                s.Vel = (at - s.Pos) / MathF.Max(dt, 0.0001f);
                s.Pos = at;
                s.AirPeakY = at.Y;
                s.Grounded = false;
                if (done)
                {
                    // On completion the body walks on crouched at 1.2 m/s along the vault's ground
                    // direction.
                    Vector3 dir = s.TravTo - s.TravFrom;
                    dir.Y = 0f;
                    dir = dir.LengthSquared() > 1e-6f ? Vector3.Normalize(dir) : Vector3.Zero;
                    s.Mode = MoveMode.Walk;
                    s.Crouched = true;
                    s.Vel = dir * 1.2f;
                    s.AirPeakY = at.Y;
                }
                return ev;
            }
            default:
                return ev;
        }
    }

    private static void LetGo(ref MoveState s, Vector3 v)
    {
        s.Mode = MoveMode.Walk;
        s.Vel = v;
        s.Grounded = false;
        s.AirPeakY = s.Pos.Y;
        s.Crouched = false;
        s.Climbing = false;
        s.TravClock = 0f;
    }

    private static bool WindowBarsAt(ColliderWorld world, Vector3 c, float y0, float y1)
    {
        // Boxes on the MeleeOnly layer that overlap a 0.3 m circle between y0 and y1 count as bars
        // across an opening.
        world.Query(c.X - 0.3f, c.Z - 0.3f, c.X + 0.3f, c.Z + 0.3f, _scratch);
        foreach (Box b in _scratch!)
        {
            if ((b.Layer & ColLayer.MeleeOnly) != 0 && b.Bottom < y1 && b.Top > y0
                && ColliderWorld.CircleOverlapsBox(in b, c.X, c.Z, 0.3f))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Vaulting through a window or over a low wall: a sill in front at chest height with
    /// room over it and a landing behind it.
    /// </summary>
    private static bool TryWindowVault(ref MoveState s, in InputCmd cmd, ColliderWorld world)
    {
        _scratch ??= new List<Box>(64);
        Vector3 fwd = MathX.FlatForward(cmd.Yaw);
        float feet = s.Pos.Y;
        // Reach is tried from 0.4 to 1.2 m in 10 cm steps. The first reach whose sill rises 0.5 to
        // 1.9 m decides the outcome: every later check either succeeds or returns false, and no
        // further reach is tried.
        for (float reach = 0.4f; reach <= 1.2f; reach += 0.1f)
        {
            Vector3 sillAt = s.Pos + fwd * reach;
            float sill = world.GroundHeight(sillAt.X, sillAt.Z, 0.12f, feet + 1.9f + 0.1f, _scratch);
            float rise = sill - feet;
            if (rise < 0.5f || rise > 1.9f)
                continue;
            // The path to the sill, bars in the opening, and room for a 0.8 m tall, 0.25 m wide
            // body on the sill must all be clear.
            if (VaultPathBlocked(world, s.Pos, sillAt, sill))
                return false;
            if (WindowBarsAt(world, sillAt, sill, sill + 1.2f))
                return false;
            if (BlockedR(world, new Vector3(sillAt.X, sill + 0.03f, sillAt.Z), VaultBodyHeight, VaultBodyRadius))
                return false;
            // Beyond the sill, while the ground stays within 0.3 m of the sill (a wall top or deep
            // ledge), each 5 cm point needs room for the vault body. The first point that drops
            // away fixes the landing.
            for (float over = 0.15f; over <= 1f; over += 0.05f)
            {
                Vector3 o = sillAt + fwd * over;
                float ground = world.GroundHeight(o.X, o.Z, 0.12f, sill + 0.1f, _scratch);
                if (WindowBarsAt(world, o, sill, sill + 1.2f))
                    return false;
                if (ground > sill - 0.3f)
                {
                    if (BlockedR(world, new Vector3(o.X, sill + 0.03f, o.Z), VaultBodyHeight, VaultBodyRadius))
                        return false;
                }
                else
                {
                    // The far side drops away: land half a metre beyond the edge.
                    Vector3 landAt = o + fwd * 0.5f;
                    float land = world.GroundHeight(landAt.X, landAt.Z, 0.35f, sill + 0.2f, _scratch);
                    // A drop of more than 3.5 m puts the landing 1.5 m below the sill instead.
                    if (sill - land > 3.5f)
                        land = sill - 1.5f;
                    Vector3 landing = new(landAt.X, land, landAt.Z);
                    if (Blocked(world, landing, 1.15f))
                        return false;
                    if (BlockedR(world, new Vector3(landing.X, sill + 0.03f, landing.Z), VaultBodyHeight, VaultBodyRadius))
                        return false;
                    if (VaultPathBlocked(world, sillAt, landing, sill))
                        return false;
                    s.Mode = MoveMode.Vault;
                    s.TravFrom = s.Pos;
                    s.TravTo = landing;
                    // TravT holds the height over the sill (plus 5 cm clearance), and TravV the
                    // distance to the sill. VaultAt uses both to shape the path.
                    s.TravT = sill + VaultClearance;
                    s.TravV = reach;
                    s.TravClock = 0f;
                    s.Crouched = true;
                    s.Grounded = false;
                    s.JumpHeld = true;
                    s.Vel = Vector3.Zero;
                    s.Lean = 0f;
                    return true;
                }
            }
            return false;
        }
        return false;
    }

    private static float VaultDownTime(in MoveState s)
        => VaultDown + MathF.Max(0f, s.TravT - s.TravTo.Y - VaultExtraDrop) * VaultDropTime;

    public static float VaultDuration(in MoveState s)
        => VaultRise + VaultOver + VaultDownTime(in s);

    private static float Smooth(float x)
    {
        x = MathX.Clamp01(x);
        // Smoothstep 3x² - 2x³ on the clamped input: zero slope at both ends, with 0.5 mapping to
        // 0.5.
        return x * x * (3f - 2f * x);
    }

    private static float Hermite(float a, float b, float ma, float mb, float span, float u)
    {
        float u2 = u * u;
        float u3 = u2 * u;
        // Cubic Hermite from a to b. The end tangents are given per unit time, so multiplying by
        // span turns them into the curve's 0..1 parameter.
        return a * (2f * u3 - 3f * u2 + 1f) + ma * span * (u3 - 2f * u2 + u)
             + b * (-2f * u3 + 3f * u2) + mb * span * (u3 - u2);
    }

    private static float Harmonic(float a, float b)
    {
        // Zero when either speed is not positive (or is NaN), which gives a standing start or stop
        // at that join.
        if (!(a > 0.0001f) || !(b > 0.0001f))
            return 0f;
        return 2f * a * b / (a + b);
    }

    /// <summary>
    /// Position along a vault at time <paramref name="t"/>: up onto the sill, across it, and
    /// down to the landing, with matched speeds between the phases.
    /// </summary>
    public static Vector3 VaultAt(in MoveState s, float t)
    {
        // The path runs rise, then over, then down. sillD is reach less 0.15 m, within 0..dist.
        // clearD is 0.4 m short of the landing, never before sillD.
        float down = VaultDownTime(in s);
        float rise = VaultRise;
        float overEnd = rise + VaultOver;
        float end = overEnd + down;
        t = MathX.Clamp(t, 0f, end);
        Vector3 flat = new(s.TravTo.X - s.TravFrom.X, 0f, s.TravTo.Z - s.TravFrom.Z);
        float dist = flat.Length();
        Vector3 dir = dist > 0.0001f ? flat / dist : Vector3.Zero;
        float sillD = MathX.Clamp(s.TravV - VaultOver, 0f, dist);
        float clearD = MathF.Max(sillD, dist - 0.4f);
        // Each phase's average speed is its distance over its time. The tangent at each join is
        // the harmonic mean of the speeds on both sides, so the speed does not jump between
        // phases. The end tangent is capped at 1.2, the walk-off speed.
        float vRise = sillD / rise;
        float vOver = (clearD - sillD) / VaultOver;
        float vDown = (dist - clearD) / down;
        // For example, reach 0.8 and dist 1.8 with a 0.25 s descent give sillD 0.65 and clearD
        // 1.4, with speeds 2.6, 5 and 1.6. That makes m0 ≈ 3.42, m1 ≈ 2.42 and mEnd 1.2.
        float m0 = Harmonic(vRise, vOver);
        float m1 = Harmonic(vOver, vDown);
        float mEnd = MathF.Min(1.2f, 3f * vDown);
        float along = t < rise ? Hermite(0f, sillD, 0f, m0, rise, t / rise)
            : t < overEnd ? Hermite(sillD, clearD, m0, m1, VaultOver, (t - rise) / VaultOver)
            : Hermite(clearD, dist, m1, mEnd, down, (t - overEnd) / down);
        // Height eases up to the vault height during the rise, holds while crossing, and eases
        // down to the landing.
        float y = t < rise ? MathX.Lerp(s.TravFrom.Y, s.TravT, Smooth(t / rise))
            : t < overEnd ? s.TravT
            : MathX.Lerp(s.TravT, s.TravTo.Y, Smooth((t - overEnd) / down));
        return new Vector3(s.TravFrom.X + dir.X * along, y, s.TravFrom.Z + dir.Z * along);
    }

    /// <summary>Eye height during a vault: ducking low over the sill.</summary>
    public static float VaultEye(in MoveState s)
    {
        float over = VaultRise + VaultOver;
        // The duck builds over the rise and eases out over the descent. The eye goes from 1.05 m
        // down to VaultEyeLow and back.
        float duck = Smooth(s.TravClock / VaultRise) * (1f - Smooth((s.TravClock - over) / VaultDownTime(in s)));
        return MathX.Lerp(1.05f, VaultEyeLow, duck);
    }

    private static bool VaultPathBlocked(ColliderWorld world, Vector3 a, Vector3 b, float sill)
    {
        Vector3 flat = new(b.X - a.X, 0f, b.Z - a.Z);
        float len = flat.Length();
        if (len < 0.0001f)
            return false;
        Vector3 dir = flat / len;
        Vector3 start = new(a.X, sill + 0.03f, a.Z);
        // Samples are taken every 5 cm, always including the end point, with a thin 0.1 m body 0.8
        // m tall just above the sill.
        for (float d = 0f; ; d += 0.05f)
        {
            if (d > len)
                d = len;
            if (BlockedR(world, start + dir * d, VaultBodyHeight, 0.1f))
                return true;
            if (d >= len)
                return false;
        }
    }

    /// <summary>
    /// Like Blocked, but the room counts from p.Y itself with no step allowance, for radius r and
    /// height h.
    /// </summary>
    private static bool BlockedR(ColliderWorld world, Vector3 p, float h, float r)
    {
        world.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _scratch);
        foreach (Box b in _scratch!)
        {
            if ((b.Layer & (ColLayer.World | ColLayer.Wall | ColLayer.Prop | ColLayer.Door)) != 0
                && !(b.Bottom >= p.Y + h) && !(b.Top <= p.Y)
                && ColliderWorld.CircleOverlapsBox(in b, p.X, p.Z, r))
                return true;
        }
        return world.MeshBlocks(p, p.Y, p.Y + h, r);
    }
}
