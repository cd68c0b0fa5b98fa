/*
 * Runs one player's share of each server tick. ProcessInput takes one input command: it records
 * sequence, latency and aim, then sends the player down one branch by state (lobby, plane, dead,
 * downed, driving, on foot). On foot it runs movement simulation, landing damage and reviving,
 * then handles attacks for each weapon kind. Reloads, item uses and melee swings are started here
 * and finished on a later call, when the player's SimTime passes the stored ReloadEnd, UseEnd or
 * SwingAt. StatusEffects applies the time-based drains and heals for a living player, and Shoot
 * and Throw add projectiles and world objects to the server's shared lists.
 */
using System;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    void ProcessInput(ServerPlayer p, InputCmd cmd, bool simulateOnly = false)
    {
        if (!simulateOnly) // simulate-only: advance the player without touching the real command stream
        {
            // Only real commands move the acknowledged sequence and view tick forward, so a
            // simulated step never changes what the client is told was applied.
            p.LastSeq = cmd.Seq;
            p.ViewTick = cmd.ViewTick;
            if (p.Peer != null) p.Latency.Sample(p.Peer.RoundTripTime, Game.TickDt);
        }
        // SimTime advances one tick for every command, even in the lobby, plane or dead branches,
        // and every timer below (NextAttack, ReloadEnd, UseEnd, SwingAt) is measured against it.
        p.SimTime += Game.TickDt;
        p.Aim.NoteAim((cmd.Buttons & Buttons.Aim) != 0, p.SimTime);
        p.Yaw = cmd.Yaw; p.Pitch = cmd.Pitch; p.LastInput = cmd;
        if (!simulateOnly) p.LightsOn = (cmd.Buttons & Buttons.Lights) != 0;
        // Edge detection: pressed holds only the bits that are down now but were up last command;
        // with PrevButtons = Fire and Buttons = Fire|Reload, pressed = Reload. PrevButtons must be
        // updated after this line.
        var pressed = cmd.Buttons & ~p.PrevButtons;
        p.PrevButtons = cmd.Buttons;

        if (!p.InMatch) { LobbyMove(p, cmd); return; }

        if (p.Move.Mode == MoveMode.InPlane)
        {
            if (p.Ride != null) // on a chopper
            {
                if ((pressed & Buttons.Jump) != 0) MissionLeave(p); // Jump = get off while hovering
                return;
            }
            // Ejecting needs the jump input to be ready and at least 2 seconds since the plane
            // started.
            if (PlaneJumpReady(p, cmd.Buttons, pressed) && Time - _planeStartTime > 2) Eject(p);
            return;
        }
        if (!p.Alive) { if (p.Vanish && p.InMatch) VanishMove(p, cmd); return; } // ghost: free movement after death

        TickHolster(p);
        // Switching slots cancels any reload or use, and delays the next attack to at least 0.35 s
        // from now; Math.Max keeps a longer cooldown that is already pending.
        if (cmd.Slot != p.ActiveSlot)
        {
            p.ActiveSlot = cmd.Slot; p.ReloadEnd = -1; p.UseEnd = -1; p.UseOther = 0;
            p.NextAttack = Math.Max(p.NextAttack, p.SimTime + 0.35);
        }

        var prevMode = p.Move.Mode;
        // Stamina capacity and regeneration come from the current calories and hydration on every
        // tick, so hunger and thirst shrink the stamina bar as they happen.
        var (sta, staRegen) = Metabolism.Stamina(p.Calories, p.Hydration);
        if (p.Move.StaminaMax <= 0) { p.Move.Stamina = sta; p.Move.Winded = false; } // first tick only
        p.Move.StaminaMax = sta; p.Move.StaminaRegen = staRegen;
        // These edits to cmd happen before PlayerMovement.Simulate and the attack code, so
        // everything below sees the locked-down command.
        if (p.Move.Mode == MoveMode.Downed && p.ReviveProgress > 0 && p.RevivedBy != null)
        { cmd.MoveX = 0; cmd.MoveZ = 0; } // being revived: locked still
        if (p.Station != null) { cmd.MoveX = 0; cmd.MoveZ = 0; cmd.Buttons = 0; pressed = 0; } // locked in the station seat
        // The server fills in these movement scales itself from the held weapon and the worn gear,
        // replacing whatever the command carried.
        cmd.SpinScale = AimConeState.SpinMoveScale(p.Held?.Weapon, cmd.Buttons, p.ReloadEnd > 0 || p.UseEnd > 0);
        cmd.SwimScale = Diving.SwimScale(p.Inv.Wear.Slots);
        cmd.LandScale = Diving.LandScale(p.Inv.Wear.Slots);
        CarrierYawFor(p, ref cmd);
        // KickTicks counts down by one for each tick the kick flag is passed to the movement
        // simulation.
        cmd.Kicking = p.KickTicks > 0;
        if (cmd.Kicking) p.KickTicks--;
        var evs = PlayerMovement.Simulate(ref p.Move, ref cmd, Game.TickDt, World);
        if (p.InfStamina) FillStamina(p);
        if (p.Move.Mode is MoveMode.Freefall or MoveMode.Parachute) TrackAirOpen(p);
        // Only a change from the air into Walk or Swim runs the landing fix-ups, and it runs once,
        // on that tick.
        if (prevMode is MoveMode.Freefall or MoveMode.Parachute && p.Move.Mode is MoveMode.Walk or MoveMode.Swim)
        {
            NudgeOutOfRock(ref p.Move); // bottoming out between boulders shoves you up: no embed on land
            LandedSealedIn(p);
            HookLanded(p);
        }
        // Parachute is not a listed previous mode, so a parachute landing never takes fall damage,
        // and NPCs never take it either.
        if (evs.Landed && evs.LandingSpeed > 0 && prevMode is MoveMode.Walk or MoveMode.Swim or MoveMode.Freefall)
        {
            float dmg = PlayerMovement.FallDamage(evs.LandingSpeed);
            if (dmg > 0 && !p.Npc) ApplyDamage(p, dmg, null, 0, DamageType.Fall, false, Vector3.UnitY);
        }
        if (!p.Alive) return; // hurt off a ledge: dead-body branch above next tick

        // While driving, a fresh Use or SwapSeat press uses up the tick. Non-passengers stop here,
        // and only passengers go on to the attack code below.
        if (p.Move.Mode == MoveMode.Driving)
        {
            if ((pressed & Buttons.Use) != 0) { UseWhileDriving(p); return; }
            if ((pressed & Buttons.SwapSeat) != 0) { ChangeSeat(p); return; }
            if (!IsPassenger(p)) return; // pilot/gunner drives, not on foot
        }
        else
        {
            PushOutOfPlayers(p);
            PushOutOfVehicles(p);
            // Traps are checked every third tick while grounded. Adding Id staggers the hazard and
            // barricade checks across players; at Tick 10, Id 2 gives 12 % 3 = 0, so that player
            // is checked this tick.
            if (Tick % 3 == 0 && p.Move.Grounded) CheckTraps(p);
            if ((Tick + p.Id) % 3 == 0) { CheckHazards(p); CheckBarricades(p); }
        }

        // Downed, airborne and traversing players cannot attack, and clearing ReviveTarget stops
        // any revive they were giving.
        if (p.Move.Mode == MoveMode.Downed) { p.ReviveTarget = 0; return; }
        if (p.Move.Mode is MoveMode.Freefall or MoveMode.Parachute) return;
        if (OnTraversal(p)) { p.ReviveTarget = 0; return; }

        // Each tick of holding Use adds TickDt/6 to the target's progress, so a revive completes
        // after 6 seconds of holding, as long as the target stays downed and within 2.6 m.
        if (p.ReviveTarget != 0)
        {
            // keep reviving while holding Use; releasing the key or moving away cancels
            if ((cmd.Buttons & Buttons.Use) == 0 || !Players.TryGetValue(p.ReviveTarget, out var tgtR)
                || tgtR.Move.Mode != MoveMode.Downed || Vector3.Distance(tgtR.Move.Pos, p.Move.Pos) > 2.6f)
            {
                // On cancel the target's progress is reset to zero and RevivedBy is cleared, so a
                // new reviver starts over and the downed player bleeds out again.
                if (Players.TryGetValue(p.ReviveTarget, out var stale)) { stale.ReviveProgress = 0; stale.RevivedBy = null; }
                p.ReviveTarget = 0; // falls through to normal processing
            }
            else
            {
                tgtR.ReviveProgress += Game.TickDt / 6f;
                tgtR.RevivedBy = p;
                if (tgtR.ReviveProgress >= 1) Revive(tgtR, p);
                return;
            }
        }

        var held = p.Held;
        var def = held?.Def;
        bool hopping = p.Move.Mode == MoveMode.Swim; // gliding = mid-hop
        // A ReloadEnd or UseEnd of -1 means nothing is pending. Any timer that has run out is
        // finished before new input is read.
        if (p.ReloadEnd > 0 && p.SimTime >= p.ReloadEnd) FinishReload(p);
        if (p.UseEnd > 0 && p.SimTime >= p.UseEnd) FinishUse(p);
        if (p.SwingAt > 0 && p.SimTime >= p.SwingAt) // the swing lands mid-arc, not at the tick
        {
            p.SwingAt = -1;
            // The swing lands only if the same thing is still in hand. A kick always lands, a fist
            // swing needs empty hands, and an item swing needs the same Item object held.
            if (p.SwingItem == KickItem || (p.SwingItem == FistItem ? p.Held == null : p.Held == p.SwingItem))
                Swing(p, p.SwingItem, p.SwingW, cmd);
        }

        float hspeed = new Vector3(p.Move.Vel.X, 0, p.Move.Vel.Z).Length();
        // Driving counts as grounded and passes a speed of zero, so vehicle motion does not widen
        // the aim cone.
        p.Aim.Tick(held?.Weapon, p.SimTime, Game.TickDt, p.Move.Grounded | (p.Move.Mode == MoveMode.Driving), p.Move.Mode == MoveMode.Driving ? 0 : hspeed, p.Move.Crouched);
        // With RepeatDelay 0.1 s, a gap longer than 0.35 s since the last shot resets BurstShots,
        // and the cone goes back to its first-shot size.
        if (held?.Weapon is { } wR && p.SimTime - p.Aim.LastShot > wR.RepeatDelay * 2.5 + 0.1) p.BurstShots = 0; // a pause ends the burst
        p.Aim.TickSpin(held?.Weapon, (cmd.Buttons & (Buttons.Fire | Buttons.Aim)) != 0 && p.ReloadEnd <= 0 && p.UseEnd <= 0 && !hopping, Game.TickDt);

        bool fire = (cmd.Buttons & Buttons.Fire) != 0, tap = (pressed & Buttons.Fire) != 0;
        // A kick can take the tick before any weapon handling, except while driving.
        if (p.Move.Mode != MoveMode.Driving && TryKick(p, pressed)) return;

        if (def == null)
        {
            int bs = p.ActiveSlot;
            // Only belt slots 0 to 5 are checked. The message is shown only on a fresh press, so
            // holding Fire does not repeat it.
            if (bs >= 0 && bs < 6 && Durability.Broken(p.Inv.Belt[p.ActiveSlot]))
            {
                if (tap) Notice(p, "Your " + p.Inv.Belt[p.ActiveSlot].Def.Name + " is broken - repair it at a repair bench in a safe zone.");
                return; // broken slot is empty until repaired: no bare-hand punch
            }
            // A bare-hand punch needs a fresh press and no pending use; its cooldown is the fists'
            // RepeatDelay scaled by SwingStamina.
            if (fire && tap && p.SimTime >= p.NextAttack && p.UseEnd < 0)
            {
                p.NextAttack = p.SimTime + ItemDefs.Fists.RepeatDelay * SwingStamina(p, 0, ItemDefs.Fists);
                StartSwing(p, FistItem, ItemDefs.Fists);
            }
            return;
        }
        // While hopping, only melee weapons go further; everything else returns before reloads are
        // even checked.
        if (hopping && def.Weapon is not { Kind: WeaponKind.Melee }) return;

        if ((pressed & Buttons.Reload) != 0) StartReload(p);

        // Med items never reach the weapon code. A fresh Fire press starts the use timer for the
        // player, and the item is used up in FinishUse.
        if (def.Med != null)
        {
            if (tap && p.UseEnd < 0)
            {
                p.UseEnd = p.SimTime + def.Med.UseTime; p.UseSlot = p.ActiveSlot; p.UseOther = 0;
            }
            else if ((pressed & Buttons.AltFire) != 0) TryStartMateHeal(p, def, cmd); // aimed at a friend > heal theirs
            return;
        }

        var w = held.Weapon;
        // Any pending reload or use blocks firing, and so does a NextAttack that FireTiming.Ready
        // says has not come yet.
        if (w == null || !fire || !FireTiming.Ready(p.SimTime, p.NextAttack) || p.ReloadEnd > 0 || p.UseEnd > 0) return;
        if (Durability.Broken(held))
        {
            if (tap) Notice(p, "Your " + def.Name + " is broken - repair it at a repair bench in a safe zone.");
            return; // broken weapon: no attack, no ammo burn
        }
        switch (w.Kind)
        {
            case WeaponKind.Melee:
                // aiming + throw-capable melee = throw it
                if (tap && (cmd.Buttons & Buttons.Aim) != 0 && p.Aim.AimSettled(p.SimTime) && w.RMelee is { CanThrow: true } rm && rm.Thrown is { Projectile: not null })
                { ThrowMelee(p, held, def, w, cmd); return; }
                p.NextAttack = p.SimTime + w.RepeatDelay * SwingStamina(p, held.DefId, w);
                Wear(p, held);
                StartSwing(p, held, w);
                break;
            case WeaponKind.Gun: case WeaponKind.Bow: case WeaponKind.Launcher:
                // Semi-automatic weapons need a new press for each shot, while automatic ones fire
                // while the button is held.
                if (!w.Automatic && !tap) break; // semi-auto: one shot per press
                // fed is true when a worn ammo pack can supply this weapon. An empty magazine with
                // no pack feed turns a press into a reload.
                bool fed = AmmoPack.FeedType(p.Inv.Wear.Slots, p.Inv.Pack.Slots, held) != 0;
                if (held.Ammo <= 0 && !fed) { if (tap) StartReload(p); break; } // empty: a press starts a reload
                if (!p.Aim.SpinReady(w)) break; // the gun is still spinning up
                // The next attack time is worked out by FireTiming.Next from the previous
                // NextAttack together with the current SimTime.
                p.NextAttack = FireTiming.Next(p.NextAttack, p.SimTime, w.RepeatDelay);
                // A round is taken from the pack first, and the magazine loses one only when there
                // is no pack or TakeRound fails; the belt version is bumped either way.
                if (!fed || !AmmoPack.TakeRound(p.Inv, held)) held.Ammo--; p.Inv.Belt.Version++; // a worn ammo pack feeds the round when it can
                Wear(p, held);
                Shoot(p, held, w, cmd); break;
            case WeaponKind.Throwable:
                // Throwables throw once per fresh press, and the cooldown is the plain RepeatDelay
                // with no stamina scaling.
                if (!tap) break;
                p.NextAttack = p.SimTime + w.RepeatDelay;
                Throw(p, held, def, cmd); break;
        }
    }

    /// <summary>
    /// Unhurt players skip starvation damage and bleeding, and keep at least half their food and
    /// water.
    /// </summary>
    bool Unhurt(ServerPlayer p) => p.God || (Training && !p.Npc); // wave trainer mannequin

    /// <summary>Per-tick statuses of a living player: downed bleed-out, metabolism and exposure, breath,
    /// night vision battery, crafting, bleeding, burning, radiation and healing over time.</summary>
    void StatusEffects(ServerPlayer p)
    {
        // The second Alive check is needed because CheckRockStuck can kill the player.
        if (!p.Alive) return;
        float dt = Game.TickDt;
        CheckRockStuck(p);
        if (!p.Alive) return;

        if (p.Move.Mode == MoveMode.Downed)
        {
            if (p.RevivedBy == null)
            {
                // bleeding out while nobody revives; repeated knocks bleed out faster
                p.DownedHp -= dt * 3.3f * (1f + 0.6f * (p.KnockCount - 1));
                // The knocker is looked up by id, so the kill is credited to nobody if that player
                // has left.
                if (p.DownedHp <= 0) Kill(p, Players.GetValueOrDefault(p.Knocker), p.LastAttackWeapon, DamageType.Bleed, false, "bled out");
            }
            return;
        }
        // Metabolism runs only in these modes; in freefall, parachute, the plane or while downed
        // the stores do not change.
        if (p.Move.Mode is MoveMode.Walk or MoveMode.Swim or MoveMode.Driving or MoveMode.Vault or MoveMode.VineClimb or MoveMode.Zipline or MoveMode.VineSwing)
        {
            bool sprinting = p.Move.Mode == MoveMode.Walk && (p.LastInput.Buttons & Buttons.Sprint) != 0;
            bool exert = sprinting && new Vector3(p.Move.Vel.X, 0, p.Move.Vel.Z).LengthSquared() > 9f; // sprinting faster than 3 m/s
            var exE = p.Calories; var exH = p.Hydration; bool unhurt = Unhurt(p);
            if (!p.Bot && !p.Npc)
            {
                // Climate only applies to real players. Indoors counts only when the biome id is 3
                // and a campfire is near.
                bool indoors = Map.BiomeAt(p.Move.Pos.X, p.Move.Pos.Z) == 3 && ByCampfire(p.Move.Pos);
                p.Exposure = Climate.Step(p.Exposure, Climate.Target(Map, p.Move.Pos, p.Inv.Wear.Slots, indoors), dt);
                float eMul = Climate.CaloriesMul(p.Exposure), hMul = Climate.HydrationMul(Map, p.Move.Pos, p.Exposure);
                // The extra drain grows with how far each climate multiplier is above 1, and the
                // stores are clamped at zero.
                p.Calories = MathF.Max(0, p.Calories - 0.05f * (eMul - 1f) * dt); // shivering/sweating draws the stores too
                p.Hydration = MathF.Max(0, p.Hydration - 0.04f * (hMul - 1f) * dt);
            }
            // A positive overMul from Metabolism.Tick is dealt as starvation damage this tick.
            float overMul = Metabolism.Tick(ref p.Calories, ref p.Hydration, dt, exert);
            // exE and exH were saved before the climate step, so an unhurt player keeps the larger
            // of those values and half of the maximum.
            if (unhurt) { p.Calories = MathF.Max(exE, Metabolism.CaloriesMax * 0.5f); p.Hydration = MathF.Max(exH, Metabolism.HydrationMax * 0.5f); }
            else if (overMul > 0) ApplyDamage(p, overMul, null, 0, DamageType.Starvation, false, Vector3.Zero);
        }

        float wy = World.WaterAt(p.Move.Pos, 1f);
        bool breathes = p.Move.Mode is MoveMode.Walk or MoveMode.Swim or MoveMode.Downed or MoveMode.Driving;
        // A water height above float.MinValue means water was found here; the player counts as
        // under only when their eye is more than 0.05 below the surface.
        bool under = breathes && wy > float.MinValue && p.Move.Pos.Y + MoveParams.EyeOf(ref p.Move) < wy - 0.05f && !BreathesAboard(p);
        if (under)
        {
            if (Diving.Breathe(p.Inv, dt)) under = false; // breathing gear: submerged, but not short of air
        }
        // Oxygen drains from full to empty in BreathSeconds and refills from empty in 4 seconds.
        p.Oxygen = under ? MathF.Max(0, p.Oxygen - dt / BreathSeconds(p)) : MathF.Min(1, p.Oxygen + dt / 4f);
        if (under && p.Oxygen <= 0) ApplyDamage(p, 12f * dt, null, 0, DamageType.Drown, false, Vector3.Zero); // hypoxia: 12 hp per second
        if (p.LightsOn && p.Move.Mode is not (MoveMode.InPlane or MoveMode.Dead or MoveMode.Downed or MoveMode.Spectate))
        {
            var nvg = PlayerLights.WornNvg(p.Inv); float condBefore = nvg?.Condition ?? 0;
            // The battery drains at rate 1, or 0 when DurabilityRate is off. The low warning fires
            // once, on the tick the condition drops below 0.1.
            int nvgNote = PlayerLights.RunNvg(p.Inv, dt, Cfg.DurabilityRate > 0 ? 1f : 0f);
            if (nvgNote == 2) Notice(p, "Your night vision goggles' battery is flat - recharge it at a repair bench in a safe zone.");
            else if (nvgNote == 1 && nvg != null && nvg.Condition < 0.1f && condBefore >= 0.1f)
                Notice(p, "Your night vision goggles' battery is low (" + Durability.Text(nvg) + ").");
        }
        TickCrafting(p, dt);
        if (p.Bleeding && Unhurt(p)) { p.Bleeding = false; p.BleedRate = 0; }
        // Bleeding never drains slower than 0.3 per second, whatever BleedRate says.
        if (p.Bleeding) ApplyDamage(p, MathF.Max(0.3f, p.BleedRate) * dt, null, 0, DamageType.Bleed, false, Vector3.Zero);
        TickBurn(p, dt);
        TickEdgeRadiation(p, dt);
        TickRadiation(p, dt);
        // Healing is 4 hp per second, taken from HealPending; 10 pending points take 2.5 s to
        // apply.
        if (p.HealPending > 0 && p.Health < 100f && Time - p.LastDamageTime > 1) // heal over time, starting 1 s after the last hit
        {
            float amt = MathF.Min(p.HealPending, 4f * dt);
            p.HealPending -= amt;
            p.Health = MathF.Min(100f, p.Health + amt);
        }
        // Any pending healing left once health reaches 100 is thrown away.
        if (p.Health >= 100f) p.HealPending = 0;
    }

    // === combat

    void StartReload(ServerPlayer p)
    {
        var it = p.Held; var w = it?.Weapon;
        // Melee and throwables never reload, and a reload already in progress or a full magazine
        // stops this one.
        if (w == null || w.Kind is WeaponKind.Melee or WeaponKind.Throwable || p.ReloadEnd > 0) return;
        if (it.Ammo >= w.MagSize) return;
        ushort ammo = AmmoTypes.Loaded(it);
        // When the loaded ammo type is not carried, the gun is unloaded and switched to the first
        // compatible type the player has; if none is carried, no reload starts. Training skips the
        // inventory check.
        if (p.Inv.Count(ammo) <= 0 && !Training)
        {
            var alt = AmmoTypes.For(it.Def).FirstOrDefault(a => p.Inv.Count(a.Id) > 0);
            if (alt == null) return;
            UnloadGun(p, it);
            it.AmmoDef = AmmoTypes.Field(it.Def, alt.Id); p.Inv.Belt.Version++; w = it.Weapon; // switch to whichever ammo type is carried
        }
        // ReloadSlot is stored so FinishReload can drop the reload if the player switched slots in
        // the meantime.
        p.ReloadEnd = p.SimTime + w.ReloadTime; p.ReloadSlot = p.ActiveSlot;
        EventAll(new GameEvent { Kind = EvKind.Reload, A = p.Id, Def = it.DefId }, p.Move.Pos, 60f);
    }

    void FinishReload(ServerPlayer p)
    {
        p.ReloadEnd = -1;
        // The timer is cleared before any check, so a reload that is dropped simply ends with
        // nothing loaded.
        if (p.ReloadSlot != p.ActiveSlot) return;
        var it = p.Held; var w = it?.Weapon;
        if (w == null) return;
        ushort ammo = AmmoTypes.Loaded(it);
        int need = w.MagSize - it.Ammo;
        if (need <= 0) return;
        // Inv.Take can return less than asked: with MagSize 30, Ammo 12 and 10 rounds carried,
        // need is 18, take is 10 and Ammo ends at 22.
        int take = Training ? need : p.Inv.Take(ammo, need);
        it.Ammo += take; p.Inv.Belt.Version++;
    }

    void FinishUse(ServerPlayer p)
    {
        p.UseEnd = -1;
        // Switching slots during the use cancels it without using up an item; a nonzero UseOther
        // sends it down the teammate heal path.
        if (p.UseSlot != p.ActiveSlot) { p.UseOther = 0; return; }
        var it = p.Held;
        if (it?.Def?.Med == null) { p.UseOther = 0; return; }
        var d = it.Def;
        if (p.UseOther != 0) { FinishMateHeal(p, it, d); return; }
        // One item of the stack is used up, the slot is cleared when the stack reaches zero, and
        // only then are the effects applied.
        p.Inv.Belt[p.ActiveSlot].Amount--; // stacked consumables: one is used up
        if (it.Amount <= 0) p.Inv.Belt[p.ActiveSlot] = null;
        p.Inv.Belt.Version++;
        ApplyConsumable(p, d);
    }

    void ApplyConsumable(ServerPlayer p, ItemDef d)
    {
        var m = d.Med;
        if (m == null) return;
        ushort item = d.Id;
        // Health and HealPending are capped at 100, food and water are clamped to their maximums,
        // and poison and radiation never go below zero.
        p.Health = MathF.Min(100f, p.Health + m.Instant);
        p.Calories = MathX.Clamp(p.Calories + m.Calories, 0, Metabolism.CaloriesMax);
        p.Hydration = MathX.Clamp(p.Hydration + m.Hydration, 0, Metabolism.HydrationMax);
        p.HealPending = MathF.Min(100f, p.HealPending + m.OverTime);
        if (m.StopsBleed) { p.Bleeding = false; p.BleedLeft = 0; p.BleedRate = 0; }
        p.PoisonLevel = MathF.Max(0, p.PoisonLevel + m.PoisonChange);
        p.RadiationLevel = MathF.Max(0, p.RadiationLevel + m.RadChange);
        Event(p, new GameEvent { Kind = EvKind.Med, A = p.Id, Def = item, Value = m.Instant });
    }

    /// <summary>Rewind window for a shot: how many ticks back the world state the shooter saw lies,
    /// clamped to the configured maximum; bots see the current world, so 0.</summary>
    uint RewindTicks(ServerPlayer p) => p.Bot ? 0
        : Combat.LagCompensation.Clamp(Tick, p.ViewTick, p.Latency.RttMs, Cfg.MaxRewindMs);

    void Shoot(ServerPlayer p, Item it, WeaponDef w, in InputCmd cmd)
    {
        var eye = p.Eye;
        var fwd = MathX.Forward(cmd.Yaw, cmd.Pitch);
        // One seed per trigger pull is shared by every pellet and sent in the Shot event; the
        // pellet index tells the pellets apart.
        uint seed = Spread.NewSeed();
        bool settled = (cmd.Buttons & Buttons.Aim) != 0 && p.Aim.AimSettled(p.SimTime);
        // no-recoil detection: sustained bursts with barely any aim kick while the weapon is held
        if (!p.Bot && !p.Npc && p.RecoilStats.OnShot(w, (cmd.Buttons & Buttons.Aim) != 0, cmd.Yaw, cmd.Pitch, p.SimTime))
            Log.Warn($"{p.Name} (#{p.Id}): 3 sustained bursts with the {it.Def?.Name} barely moved their aim ({p.RecoilStats.LastRatio:P0} of the expected kick): possibly a no-recoil client, review before acting");
        // The cone is computed before BurstShots is increased, so the first shot of a burst uses a
        // count of 0.
        float cone = p.Aim.Cone(w, settled, p.BurstShots); // inaccuracy grows over the burst
        p.Aim.OnShot(w, p.SimTime);
        p.BurstShots++;
        var pat = w.Gun?.Recoil is { OverrideAimconeWithCurve: true } r ? r.AimconeProbabilityCurve : null; // weapon's own aim cone curve, when set
        // The shot is heard within 250 m when silenced and 900 m otherwise.
        ShotEvent(p, new GameEvent { Kind = EvKind.Shot, A = p.Id, B = w.AmmoItem, Def = it.DefId, Pos = eye, Dir = fwd, Seed = seed, Value = cone,
            Flags = (byte)(w.Silenced ? 1 : 0) },
            w.Silenced ? 250f : 900f);
        if (w.Kind == WeaponKind.Launcher) // launcher: fires a rocket object, not bullets
        {
            var dir = Spread.Apply(fwd, cone, seed, 0);
            // The rocket is the weapon's own ammo item if that is explosive, then the item for its
            // ammo kind, then plain Rockets. The fuse is FuseMax, or 8 s when that is not set.
            ushort rk = w.AmmoItem != 0 && ItemDefs.Get(w.AmmoItem)?.Explosive != null ? w.AmmoItem
                : ItemDefs.AmmoItem(w.Ammo);
            if (ItemDefs.Get(rk)?.Explosive == null) rk = ItemDefs.Rockets; // no explosive ammo item: plain rocket
            var ex = ItemDefs.Get(rk).Explosive;
            _objects.Add(new SObject { Id = NextId(), Def = rk, Kind = 1, Pos = eye + dir * 1.2f,
                Vel = dir * w.ProjectileSpeed, Owner = p, Fuse = Time + (ex.FuseMax > 0 ? ex.FuseMax : 8.0) });
            return;
        }
        // The rewind is worked out once and shared by every pellet of the shot.
        int rewind = (int)RewindTicks(p);
        for (int i = 0; i < w.Pellets; i++)
        {
            // When ProjectileSpread is above zero, each pellet gets the aim cone and then its own
            // spread, drawn with the seed XORed by a fixed constant so the two draws differ.
            var dir = Spread.Apply(fwd, cone, seed, i, pat) is var d && w.ProjectileSpread > 0
                ? Spread.Apply(d, w.ProjectileSpread, seed ^ 0x9E3779B9u, i) : Spread.Apply(fwd, cone, seed, i, pat);
            _projectiles.Add(new Projectile
            {
                Pos = eye, Vel = dir * Ballistics.Speed(w, seed, i), Owner = p, Weapon = it.DefId,
                Damage = w.Damage, HeadMul = w.HeadMul, Rewind = rewind,
                GravityMul = w.GravityMul, Drag = w.Drag, DamageTypes = w.DamageTypes, Bones = w.Bones,
                Life = Time + 8, Arrow = w.Ammo == AmmoKind.Arrow,
                W = w, Burns = w.Burns, Blast = w.Blast, Ammo = w.AmmoItem,
            });
        }
    }

    void Throw(ServerPlayer p, Item it, ItemDef def, in InputCmd cmd)
    {
        var eye = p.Eye; var fwd = MathX.Forward(cmd.Yaw, cmd.Pitch + 0.12f); // aim slightly up
        var ex = def.Explosive!;
        _objects.Add(new SObject { Id = NextId(), Def = def.Id, Kind = 0, Pos = eye + fwd * 0.6f,
            Vel = fwd * ex.ThrowSpeed + p.Move.Vel * 0.5f, Owner = p, // throw speed + half the player's own motion
            Fuse = Time + (ex.FuseMax > ex.FuseMin ? ex.FuseMin + _rng.Next() * (ex.FuseMax - ex.FuseMin) : ex.Fuse) }); // fuse: uniform between FuseMin and FuseMax
        // One item of the stack is used up, and the belt slot is cleared when the stack is empty.
        p.Inv.Belt[p.ActiveSlot].Amount--; // stacked throwables: one is used up
        if (it.Amount <= 0) p.Inv.Belt[p.ActiveSlot] = null;
        p.Inv.Belt.Version++;
        EventAll(new GameEvent { Kind = EvKind.Throw, A = p.Id, Def = def.Id, Pos = p.Eye }, p.Move.Pos, 80);
    }

    /// <summary>Charge the held item's durability on use (per shot or swing), and tell the player when it
    /// breaks or runs low. Broken items stop working until repaired at a repair bench.</summary>
    void Wear(ServerPlayer p, Item it)
    {
        // A loss of zero or less, for example when DurabilityRate is zero, leaves the item
        // unchanged.
        float loss = Durability.PerUse(it.Def, Cfg.DurabilityRate) * (p.Npc ? 0.25f : p.Bot ? 0.5f : 1f); // NPCs take a quarter of the wear, bots half
        if (loss <= 0) return;
        bool wasOk = it.Condition > 0;
        it.Condition = MathF.Max(0, it.Condition - loss);
        p.Inv.Belt.Version++;
        // Each warning fires only on the crossing. From 0.25 with a loss of 0.1, the item drops to
        // 0.15 and warns; the next use drops it to 0.05 and does not warn again.
        if (wasOk && it.Condition <= 0)
        {
            Notice(p, "Your " + it.Def.Name + " broke! Repair it at a repair bench in a safe zone.");
            Event(p, new GameEvent { Kind = EvKind.HeldItem, A = p.Id, Def = it.DefId, Flags = 1, Pos = p.Eye });
        }
        else if (it.Condition < 0.2f && it.Condition + loss >= 0.2f) // just dropped below 20%
            Notice(p, $"Your {it.Def.Name} is nearly broken ({Durability.Text(it)}).");
    }

    /// <summary>Start a melee swing: the animation goes to every client now, the hit lands partway
    /// through the arc rather than on the tick the button went down</summary>
    void StartSwing(ServerPlayer p, Item it, WeaponDef w)
    {
        EventAll(new GameEvent { Kind = EvKind.Attack, A = p.Id, Def = it.DefId }, p.Move.Pos, 60, p);
        // The hit lands after the smaller of SwingStrike and 60% of RepeatDelay, and ProcessInput
        // resolves it once SimTime reaches SwingAt.
        p.SwingAt = p.SimTime + MathF.Min(SwingStrike, w.RepeatDelay * 0.6f); p.SwingItem = it; p.SwingW = w;
    }

}
