using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;
using Wire = DorviTec.Net.Wire;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>Sends the roster the lobby shows to every connected client.</summary>

    void BroadcastRoster()
    {
        // Written once with no viewer, so all vanished players are hidden. Vanished players are
        // skipped here because the loop below rebuilds _w for each of them, which is why this
        // shared roster must go out first.
        WriteRoster(null);
        foreach (var o in Players.Values)
            if (o.Connected && o.MapReady && !o.Vanish)
                o.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
        SendAllMarkers();
        // a vanished player still sees themselves in their own roster
        foreach (var v in Players.Values)
            if (v.Vanish && v.Connected && v.MapReady)
            {
                WriteRoster(v);
                v.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
            }
    }

    void WriteRoster(ServerPlayer to)
    {
        int hidden = 0;
        // This count must use the same test as the skip below, or the client reads the entries out
        // of step. With null, every vanished player is left out.
        foreach (var x in Players.Values) if (x.Vanish && x != to) hidden++;
        _w.Reset(); _w.Put((byte)112);   // roster message
        _w.Put((ushort)(Players.Count - hidden));
        foreach (var p in Players.Values)
        {
            if (p.Vanish && p != to) continue;
            // Up to and including Loading the team the player asked for is shown, afterwards the
            // assigned one; this relies on MatchPhase's order.
            int effTeam = _phase <= MatchPhase.Countdown ? p.RequestedTeam : p.Team;
            _w.Put(p.Id); _w.Put(p.Name); _w.Put((short)effTeam);
            // Bits: 1 ready, 2 bot, 4 alive, 8 present (connected, or a bot). A connected, ready,
            // living human gives 1|4|8 = 13.
            _w.Put((byte)((p.Ready ? 1 : 0) | (p.Bot ? 2 : 0) | (p.Alive ? 4 : 0) | ((p.Connected || p.Bot) ? 8 : 0)));
            _w.Put((short)p.Kills);
            // the inventory screen's doll derives from this
            var wear = RosterWear(p);
            _w.Put((byte)wear.Length);
            foreach (var d in wear) _w.Put(d);
        }
    }

    MatchInfo BuildMatchInfo() => new()
    {
        CallBackZones = Cfg.Shops ? Cfg.CallBackZones : 0,
        MinicopterPrice = Cfg.MinicopterPrice, RowboatPrice = Cfg.RowboatPrice,
        RhibPrice = Cfg.RhibPrice, ScrapHeliPrice = Cfg.ScrapHeliPrice,
        Phase = _phase, Mode = _mode, Countdown = _countdown,
        AliveTeams = _phase >= MatchPhase.Playing ? AliveTeams().Count() : 0,
        AlivePlayers = Players.Values.Count(p => p.Alive && !p.Npc),
        TotalPlayers = _phase >= MatchPhase.Playing ? _startingPlayers : ConnectedCount,
        PlaneStart = _planeStart, PlaneEnd = _planeEnd,
        PlaneSpeed = Cfg.PlaneSpeed, PlaneTime = (float)(Time - _planeStartTime),
        Loading = _phase == MatchPhase.Countdown && _countdown <= 0f ? _loading : 0,
        InPlane = PlaneRiders(),
        DayHour = SkyHour, Weather = (byte)SkyWeather,
        SafeStates = _phase >= MatchPhase.Playing ? (byte[])_safeState.Clone() : new byte[_safeState.Length],
        MatchTime = _phase >= MatchPhase.Playing ? (float)(Time - _matchStart) : 0f,
        MinPlayers = Cfg.MinPlayers, MaxPlayers = Cfg.MaxPlayers, ServerName = Cfg.ServerName,
    };

    void SendMatch(ServerPlayer p)
    {
        _w.Reset(); BuildMatchInfo().Write(_w);
        SendTo(p, _w, DeliveryMethod.ReliableOrdered);
    }

    void BroadcastMatch()
    {
        _w.Reset(); BuildMatchInfo().Write(_w);
        Broadcast(_w, DeliveryMethod.ReliableOrdered);
    }

    void SendZone(ServerPlayer p)
    {
        if (_zone == null) return;
        _w.Reset(); var z = WireZone(); Wire.PutZone(_w, ref z);
        SendTo(p, _w, DeliveryMethod.ReliableOrdered);
    }

    void BroadcastPeriodic()
    {
        BroadcastMatch();
        if (_zone != null && _phase >= MatchPhase.Countdown)
        {
            _w.Reset(); var z = WireZone(); Wire.PutZone(_w, ref z);
            Broadcast(_w, DeliveryMethod.ReliableOrdered);
        }
        // a player who did not come back within the grace time is killed and removed
        foreach (var p in Players.Values.Where(p => p.Disconnected && Time - p.DisconnectedAt > Cfg.ReconnectGrace).ToList())
        {
            // Kill runs while the player is still in Players; only then is the entry removed.
            if (p.Alive) Kill(p, null, 0, DamageType.Suicide, false, "disconnected");
            Players.Remove(p.Id);
            RosterDirty();
        }
    }

    /// <summary>The mate in front of the player with the smallest angle.</summary>
    ServerPlayer MateHealTarget(ServerPlayer p, float yaw, float pitch)
    {
        ServerPlayer best = null;
        // Below any cosine (which is at least -1), so the first mate passing the checks is always
        // taken.
        float bestD = -2f;
        var eye = p.Eye;
        foreach (var o in Players.Values)
        {
            if (!MateHealable(p, o)) continue;
            var tgt = Chest(o);
            if (!MateHeal.Aimed(eye, yaw, pitch, tgt)) continue;
            if (!World.LineOfSight(eye, tgt)) continue;
            var d2 = tgt - eye; var d = d2.Length();
            // A larger dot means a smaller angle to the aim. A chest almost at the eye counts as
            // straight ahead.
            float dot = d > 0.001f ? Vector3.Dot(MathX.Forward(yaw, pitch), d2 / d) : 1f;
            if (dot > bestD) { bestD = dot; best = o; }
        }
        return best;
    }
    static Vector3 Chest(ServerPlayer t) => t.Move.Pos + new Vector3(0f, 1.0f, 0f);
    bool MateHealable(ServerPlayer p, ServerPlayer t) =>
        t != null && t != p && !t.Npc && t.Alive && _mode != GameMode.Solo && t.Team >= 0
        && t.Team == p.Team
        && t.Move.Mode == MoveMode.Walk;

    void TryStartMateHeal(ServerPlayer p, ItemDef def, in InputCmd cmd)
    {
        if (_mode == GameMode.Solo || !MateHeal.Item(def) || p.UseEnd >= 0) return;
        var other = MateHealTarget(p, cmd.Yaw, cmd.Pitch);
        if (other == null) { Notice(p, "Look at a team mate within reach to use it on them."); return; }
        // A bleeding mate at full health can still be healed.
        if (other.Health >= 100f && !other.Bleeding) { Notice(p, other.Name + " doesn't need healing."); return; }
        // Only the target's id is kept; FinishMateHeal looks it up again.
        p.UseEnd = p.SimTime + def.Med.UseTime; p.UseSlot = p.ActiveSlot; p.UseOther = other.Id;
        Notice(p, "Healing " + other.Name + "...");
    }

    /// End of the use: the target may have moved away; the notice says who didn't take it.
    void FinishMateHeal(ServerPlayer p, Item it, ItemDef def)
    {
        // Cleared before any check, so every return leaves no pending target.
        ushort oid = (ushort)p.UseOther; p.UseOther = 0;
        Players.TryGetValue(oid, out var other);
        // MateHealable fails on a null target before Chest is reached, so a target that left never
        // gets dereferenced. Everything is checked again because the mate may have moved, died or
        // lain down during the use; reach is 3.5 m from eye to chest.
        if (!MateHeal.Item(def) || !MateHealable(p, other) || Vector3.Distance(p.Eye, Chest(other)) > 3.5f
            || !World.LineOfSight(p.Eye, Chest(other)))
        { Notice(p, other == null ? "They are gone." : "Too far from " + other.Name + ": not healed."); return; }
        p.Inv.Belt[p.ActiveSlot].Amount--;
        if (it.Amount <= 0) p.Inv.Belt[p.ActiveSlot] = null;
        p.Inv.Belt.Version++;
        ApplyConsumable(other, def);
        Event(p, new GameEvent { Kind = EvKind.Heal, A = p.Id, Def = def.Id });
        Notice(p, "Healed " + other.Name + ".");
        Notice(other, p.Name + " healed you.");
        Log.Game($"{p.Name} healed {other.Name} with {def.Name}");
    }

    /// <summary>A kick: BUTTON.KICK while standing on the ground, not crouched or prone, with
    /// no attack, reload or use going on.</summary>
    bool TryKick(ServerPlayer p, Buttons pressed)
    {
        if ((pressed & Buttons.Kick) == 0) return false;
        if (p.Move.Mode != MoveMode.Walk || !p.Move.Grounded || p.Move.ProneT > 0 || p.Move.Crouched) return false;
        if (p.SimTime < p.NextKick || p.SimTime < p.NextAttack || p.ReloadEnd > 0 || p.UseEnd > 0) return false;
        // next kick after 1 s, next attack after 0.5 s, both scaled by stamina
        var kw = ItemDefs.KickDef; float stam = SwingStamina(p, 19, kw);
        p.NextKick = p.SimTime + 1.0 * stam;
        // Max keeps a longer attack delay already pending. Example: a stamina factor of 1.2 gives
        // the next kick after 1.2 s and the next attack after 0.6 s.
        p.NextAttack = Math.Max(p.NextAttack, p.SimTime + 0.5 * stam);
        p.KickTicks = 27;   // kick animation length in ticks
        StartSwing(p, KickItem, kw);
        return true;
    }

    /// Clear from the eye straight along the swing, OR from the eye to the victim's torso
    /// (their feet + 1.1 m standing, 0.8 m crouched, 0.35 m prone, 0.4 m swimming).
    bool MeleeLineClear(Vector3 eye, Vector3 dir, float dist, Vector3 victimFeet, MoveMode mode,
        bool crouched, float pronePitch)
    {
        if (World.LineOfSight(eye, eye + dir * dist)) return true;
        // Prone wins over swimming and swimming over crouched; a NaN pronePitch means not prone.
        float torso = !float.IsNaN(pronePitch) ? 0.35f : mode == MoveMode.Swim ? 0.40f : crouched ? 0.8f : 1.1f;
        return World.LineOfSight(eye, victimFeet + new Vector3(0f, torso, 0f));
    }

    /// <summary>What a bullet hit: a deployed entity by its sub kind, anything else as a
    /// melee hit would.</summary>

    static ushort BulletMaterial(SEntity e, bool terrain)
    {
        if (e is { Kind: EntKind.Deployable })
            return e.Net.Sub != 0 ? (ushort)3 : (ushort)1;
        return MeleeMaterial(e, terrain);
    }

    void ThrowMelee(ServerPlayer p, Item it, ItemDef def, WeaponDef w, in InputCmd cmd)
    {
        var rp = w.RMelee!.Thrown;
        var dir = MathX.Forward(cmd.Yaw, cmd.Pitch);
        p.NextAttack = p.SimTime + w.RepeatDelay;
        Wear(p, it);
        // The item lives on only as the projectile's Thrown until LandThrown drops it.
        p.Inv.Belt[p.ActiveSlot] = null; p.Inv.Belt.Version++;   // the item leaves the belt; it drops where it lands
        var hand = MathX.FlatRight(cmd.Yaw) * 0.28f + new Vector3(0, -0.08f, 0);
        var obj = new SObject
        {
            Id = NextId(), Def = def.Id, Kind = 6,
            Pos = p.Eye + hand, Vel = hand, Fuse = Time, Owner = p,
        };
        _objects.Add(obj);
        // The hit ray starts at the eye; the visible object starts at the hand offset. The
        // projectile expires 12 s after the throw.
        _projectiles.Add(new Projectile
        {
            Pos = p.Eye, Vel = dir * rp.Velocity, Owner = p, Weapon = def.Id,
            Damage = RDmg.Total(rp.Projectile.Damage), HeadMul = 2f, Rewind = (int)RewindTicks(p),
            GravityMul = rp.Projectile.Gravity, Drag = rp.Projectile.Drag,
            DamageTypes = rp.Projectile.Damage, Bones = rp.Projectile.Bones,
            Life = Time + 12, Thrown = it, Obj = obj,
        });
        EventAll(new GameEvent { Kind = EvKind.Attack, A = p.Id, Def = def.Id, Flags = 1 },
            p.Move.Pos, 60f, p);
    }

    /// <summary>A thrown weapon lands: its flying object goes and the item drops where it
    /// hit.</summary>
    void LandThrown(Projectile pr, Vector3 at, Vector3 normal)
    {
        if (pr.Obj != null) _objects.Remove(pr.Obj);
        // Clearing Obj and Thrown makes a second landing do nothing, so the item drops once.
        pr.Obj = null;
        if (pr.Thrown == null) return;
        // Lifted 0.08 m along the surface normal so it does not sit inside what it hit.
        DropItem(pr.Thrown, at + normal * 0.08f);
        pr.Thrown = null;
    }

    /// <summary>The snowmobile spots in the hangars of every arctic research base, set down
    /// on the ground where it is close.</summary>

    List<(Vector3, float)> HangarSpots(string monument = "arctic_research")
    {
        var outp = new List<(Vector3, float)>();
        foreach (var (name, _, _, _, _, pf) in FindMonuments(monument))
        {
            // Only prefabs whose path names the arctic research base are used, whatever monument
            // name is passed.
            if (pf?.Path == null || !pf.Path.Contains("arctic_research", StringComparison.OrdinalIgnoreCase)) continue;
            var quat = MonumentEntities.UnityEuler(pf.Euler);
            foreach (var hp in HangarSnowmobiles)
            {
                var (pos, yaw) = LootSpawns.Place((hp, HangarFacing), pf.Pos, quat, pf.Scale);
                float fl = World.GroundHeight(pos.X, pos.Z, 0.5f, pos.Y + 0.8f, _probe);
                // Snapped only when the ground is within 1.2 m. Example: spot at 10, ground at 9.5
                // gives 9.5; ground at 8.5 keeps 10.
                if (MathF.Abs(fl - pos.Y) < 1.2f) pos.Y = fl;
                outp.Add((pos, yaw));
            }
        }
        return outp;
    }

    /// <summary>Puts a snowmobile on every hangar spot.</summary>

    int SpawnHangarSnowmobiles()
    {
        int n = 0;
        foreach (var (pos, yaw) in HangarSpots())
        {
            AddVehicle(VehicleDefs.Get(VehicleType.Snowmobile), pos, yaw); n++;
        }
        if (n > 0) Log.Info($"arctic research base: {n} snowmobiles in its garages");
        return n;
    }

    /// <summary>An arctic research garage door that is open stays open.</summary>
    bool GarageStaysOpen(SEntity door) =>
        door.Net.State == 1 && (door.Net.Name ?? "").Contains("arctic.garage", StringComparison.OrdinalIgnoreCase);

    /// <summary>End of mission: the mission's vehicles go, with anyone in them dismounted,
    /// and its chasers, friendlies and props are cleared.</summary>
    void MissionClearMore()
    {
      foreach (var v in _mVehicles)
      {
        // A vehicle already gone from the world is skipped.
        if (!_vehicles.Contains(v)) continue;
        if (v.Driver != null) Dismount(v.Driver);
        // A copy, so the loop holds even if dismounting changes the passenger list. Riders are
        // dismounted before their vehicle is removed.
        foreach (var pis in v.Passengers.ToArray()) if (pis != null) Dismount(pis);
        _vehicles.Remove(v); _objects.Remove(v.Obj);
      }
      _mVehicles.Clear();
      _mChasers.Clear(); _mFriendly.Clear();
      JunkClear();
    }


    /// <summary>A vehicle type from its name, case, spaces and underscores ignored. Null if
    /// the name is none.</summary>

    static VehicleType? VehicleTypeOf(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // "Scrap_Heli" and "scrap heli" both become "ScrapHeli". Enum names are matched first; the
        // aliases below only when none fits.
        var key = name.Replace("_", "").Replace(" ", "");
        foreach (var t in Enum.GetValues<VehicleType>())
            if (string.Equals(t.ToString(), key, StringComparison.OrdinalIgnoreCase)) return t;
        return key.ToLowerInvariant() switch
        {
            "crane" => VehicleType.MagnetCrane,
            "wreck" => VehicleType.CarWreck,
            _ => null,
        };
    }

    void MissionMarkerOf(string id, JsonObject o, Vector3 at)
    {
        // Only a plain value makes a marker; an object or array is ignored.
        if (o["marker"] is not JsonValue lv) return;
        // a thing has one marker: a new one replaces the old
        _mMarkers.RemoveAll(m => m.Id == "of:" + id);
        _mMarkers.Add(new MissionMarker
        {
            Id = "of:" + id, Label = (string)lv, At = new JsonObject { ["entity"] = id },
            Stage = _mStage, Keep = (bool?)o["keep"] ?? false, Pos = at,
        });
    }

    /// <summary>One mission spawn record: a vehicle, a friendly npc, or a prop. false if the
    /// kind is none of those.</summary>
    bool MissionSpawnMore(string what, JsonObject o, MissionThing t)
    {
        switch (what)
        {
            case "vehicle":
            {
                if (VehicleTypeOf((string)o["type"]) is not { } vt
                    || PlaceOf(o["at"], true) is not { } at)
                { Log.Warn($"mission {_missionId}: vehicle {t.Id} has no type or no place"); return true; }
                // NaN means no yaw was given for the place.
                float yaw = float.IsNaN(_mPlaceYaw) ? _mRng.Next() * 6.2831855f : _mPlaceYaw;
                // The nearest existing vehicle of the type, by horizontal distance, is reused.
                // Only vehicles created here join _mVehicles, so the mission's end removes only
                // those.
                var v = _vehicles.Where(x => x.Def == VehicleDefs.Get(vt))
                    .OrderBy(x => Vector3.DistanceSquared(new Vector3(x.State.Pos.X, 0, x.State.Pos.Z),
                                                          new Vector3(at.X, 0, at.Z))).FirstOrDefault();
                if (v == null) { v = AddVehicle(VehicleDefs.Get(vt), at, yaw); _mVehicles.Add(v); }
                // Fuel is a fraction of the tank, negative taken as 0. Example: 0.5 with 600 s of
                // fuel gives 300 s.
                if ((float?)o["fuel"] is { } fr) v.State.FuelLeft = MathF.Max(0, fr) * v.Def.FuelSeconds;
                t.Veh = v; t.Kind = "vehicle"; MissionMarkerOf(t.Id, o, v.State.Pos);
                return true;
            }
            case "npc":
            {
                if (PlaceOf(o["at"], true) is not { } spot)
                { Log.Warn($"mission {_missionId}: {t.Id} has no place to stand"); return true; }
                t.Npcs.Add(AddFriendly(spot, (string)o["name"] ?? "Contact"));
                t.Kind = "npc"; MissionMarkerOf(t.Id, o, spot);
                return true;
            }
            default:
                return JunkSpawn(what, o, t);   // props
        }
    }

    /// <summary>A friendly npc: a bot player that can't be hurt, dressed for the cold, kept
    /// as a scientist that only turns to face the nearest player.</summary>
    ServerPlayer AddFriendly(Vector3 spot, string name)
    {
        // The lowest free id from 1.
        ushort id = 1;
        while (Players.ContainsKey(id)) id++;
        var p = new ServerPlayer
        {
            Id = id, Name = name, Token = "npc:" + id, TokenHash = "npc" + id,
            Bot = true, Npc = true, Team = 0, InMatch = true, Ready = true, MapReady = false,
            God = true,
        };
        p.Move = new MoveState { Mode = MoveMode.Walk, Pos = spot, Grounded = true };
        p.Health = 100f; p.Calories = 400; p.Hydration = 200;
        foreach (var d in new[] { "jacket.snow", "pants", "shoes.boots", "hat.beenie" })
            if (ItemDefs.Get(d) is { } def)
                p.Inv.Wear.Add(new Item(def.Id, 1, 0));
        p.ActiveSlot = 0;
        Players[id] = p;
        _scientists.Add(new Scientist { P = p, Home = spot, Patrol = 0, WanderTo = spot });
        _mFriendly.Add(id);
        RosterDirty();
        return p;
    }

    /// <summary>A scientist's mission input: a train crew's first, then a friendly's, then a
    /// chaser's.</summary>
    bool MissionSciInput(Scientist s)
    {
        // A train crew's input comes first, then a friendly's; everyone else falls to the chaser
        // logic.
        if (TrainCrewInput(s)) return true;
        if (_mFriendly.Contains(s.P.Id)) { FriendlyInput(s); return true; }
        return ChaserInput(s);
    }

    /// <summary>A friendly npc stands still and turns to face the nearest living real player
    /// within 40 m.</summary>
    void FriendlyInput(Scientist s)
    {
        var me = s.P; float yaw = me.Yaw;
        // The limit is 40 m, kept squared (1600) to match DistanceSquared.
        ServerPlayer near = null; float bestD = 40f * 40f;
        foreach (var o in Players.Values)
        {
            if (o.Npc || !o.Alive) continue;
            float d = Vector3.DistanceSquared(o.Move.Pos, me.Move.Pos);
            if (d < bestD) { bestD = d; near = o; }
        }
        if (near != null)
        {
            var d2 = near.Move.Pos - me.Move.Pos; var flat = new Vector3(d2.X, 0, d2.Z);
            // Turns only when more than 0.5 m away on the flat (0.25 = 0.5²), so a player on top
            // of it does not spin it.
            if (flat.X * flat.X + flat.Z * flat.Z > 0.25f) yaw = MathF.Atan2(-d2.X, -d2.Z);
        }
        // LastSeq + 1 makes it the next input in sequence.
        me.Inputs.Enqueue(new InputCmd { Seq = me.LastSeq + 1, Slot = 0, Yaw = yaw, Pitch = 0 });
    }

    /// <summary>A second "spawn" of the same id, that adds a scientist to the one already
    /// there: one contact with several men.</summary>
    MissionThing MissionMerge(string id, MissionThing t, JsonObject o)
    {
        // Merges only when "more" is true and both are scientists; otherwise t comes back
        // unchanged.
        if ((bool?)o["more"] != true || t.Kind != "scientist") return t;
        if (!_mThings.TryGetValue(id, out var home) || home.Kind != "scientist") return t;
        home.Npcs.AddRange(t.Npcs); home.Seen = true;
        return home;
    }

    /// <summary>A mission npc's ride/chase/attack options: it becomes a chaser, in a vehicle
    /// of its own when it rides.</summary>
    void MissionNpcOptions(MissionThing t, JsonObject o, ServerPlayer n)
    {
        string ride = (string)o["ride"], chase = (string)o["chase"];
        bool attack = (bool?)o["attack"] == true;
        if (ride == null && chase == null && !attack) return;
        // A chase target implies attacking.
        var c = new Chaser { P = n, Target = chase, Attack = attack || chase != null };
        if (VehicleTypeOf(ride) is { } vt)
        {
            // facing its quarry, else along +Z
            var quarry = Quarry(c);
            // With no quarry the direction is +Z.
            var to = (quarry?.Pos ?? n.Move.Pos + Vector3.UnitZ) - n.Move.Pos;
            c.Veh = AddVehicle(VehicleDefs.Get(vt), n.Move.Pos, MathF.Atan2(-to.X, -to.Z));
            // 600 * 60 = 36000 s of fuel.
            c.Veh.State.FuelLeft = 600 * 60;
            _mVehicles.Add(c.Veh);
            Seat(n, c.Veh, -1);
        }
        _mChasers[n.Id] = c;
        if (_scientists.FirstOrDefault(s => s.P == n) is { } sci) { sci.Run = true; sci.Ledge = false; }
    }

    /// <summary>What a chaser goes after: the real player driving its target's vehicle, else
    /// the nearest real player in the match on foot. Null when there is nobody to go at.</summary>
    (Vector3 Pos, Vector3 Vel, ServerPlayer Who)? Quarry(Chaser c)
    {
        if (c.Target != null && _mThings.TryGetValue(c.Target, out var t) && t.Veh is { } v
            && v.Driver is { Npc: false } d && d.Alive)
            return (v.State.Pos, MathX.FlatForward(v.State.Yaw) * v.State.Speed, d);
        ServerPlayer near = null; float bestD = float.MaxValue; var me = c.P.Move.Pos;
        foreach (var o in Players.Values)
        {
            if (o.Npc || !o.Alive || !o.InMatch || o.Vanish) continue;
            // Players in any mode from Crawling to Mounted are skipped; this relies on MoveMode's
            // order.
            if (o.Move.Mode is >= MoveMode.Downed and <= MoveMode.Driving) continue;
            float dd = Vector3.DistanceSquared(o.Move.Pos, me);
            if (dd < bestD) { bestD = dd; near = o; }
        }
        return (near != null) ? (near.Move.Pos, near.Move.Vel, near) : null;
    }
}
