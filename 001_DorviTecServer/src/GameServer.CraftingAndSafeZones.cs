/*
 * Handles several server-side features: snow patch placement, admin and player commands that start
 * a match, the crafting queue, safe zones that turn hostile as the match zone closes, gatherable
 * pickups, and markers for teammates' bodies. OnCraft checks a request, takes all ingredients for
 * the batch at once and queues a job, and TickCrafting then advances only the job at the head of
 * that queue. SetupSafeZones sizes _safeState and _safeSince to Map.SafeZones, and TickSafeZones
 * and ProtectingSafeZone both index those arrays. Each zone's state goes from 0 (safe) to 1
 * (siren) to 2 (hostile), and a zone protects only while its state is below 2. TickTeamBodies
 * rebuilds _bodies every half second and sends each viewer a new list only when what that viewer
 * may see has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Makes up to 60 attempts and returns null if all of them fail. When anchors exist, about half
    /// the attempts look near an arctic_research monument and the rest pick random land.
    /// </summary>
    Vector3? SnowSpot(Rng rng)
    {
        // Anchors are gathered once, matching the path case-insensitively, and cached for every
        // later call.
        _snowAnchors ??= Map.Monuments.Where(m => m.Path != null && m.Path.Contains("arctic_research", StringComparison.OrdinalIgnoreCase))
                               .Select(m => m.Pos).ToList();
        for (int attempt = 0; attempt < 60; attempt++)
        {
            Vector3 p;
            if (_snowAnchors.Count > 0 && rng.Chance(0.5f))
            {
                // A great snow patch at (or next to) an Arctic Research base
                var a = _snowAnchors[(int)(rng.Next() * _snowAnchors.Count) % _snowAnchors.Count];
                // The distance is 70 m plus up to 60 m times rng.Next(), measured around the
                // chosen anchor.
                float ang = rng.Next() * MathF.PI * 2, d = 70f + rng.Next() * 60f;
                p = new Vector3(a.X + MathF.Cos(ang) * d, 0, a.Z + MathF.Sin(ang) * d);
                // A normal Y below 0.94 means ground too steep, so the candidate is dropped.
                if (!Map.IsLand(p.X, p.Z) || Map.Normal(p.X, p.Z).Y < 0.94f) continue;
            }
            else
            {
                p = Map.RandomLand(rng, slopeMin:0.9f, minDistEach:30, keepOut:0.25f);
                // Random land is kept only where splat layer 1 weighs at least 0.5.
                if (Map.SplatWeight(p.X, p.Z, 1) < 0.5f) continue;
            }
            // Both branches share these final rejections. IsLand is checked again here because the
            // random-land branch has not tested it.
            if (InPrefab(p, 2.5f) || NearHouse(new Vector2(p.X, p.Z), 4f) || !Map.IsLand(p.X, p.Z)) continue;
            // The candidate's Y was 0 until now; the returned point takes its height from the
            // heightmap.
            return new Vector3(p.X, Map.Height(p.X, p.Z), p.Z);
        }
        return null;
    }

    /// <summary>
    /// a[1] is the subcommand: "cancel", "now", or nothing.
    /// </summary>
    void AdminStart(string[] a, Action<string> reply)
    {
        var arg = a.Length > 1 ? a[1].ToLowerInvariant() : "";
        if (arg == "cancel")
        {
            // Cancel works only under manual start during a countdown, and it only clears the
            // _adminStart flag.
            if (Cfg.ManualStart && _phase == MatchPhase.Countdown)
            {
                _adminStart = false;
                reply("start cancelled: back to the lobby");
            }
            else reply("nothing to cancel");
            return;
        }
        // Starting is refused once the phase is past Lobby or Countdown.
        if (_phase is not (MatchPhase.Lobby or MatchPhase.Countdown))
        {
            reply("a match is running");
            return;
        }
        var problem = MissionLobbyProblem();
        if (problem != null)
        {
            _mRefusedAt = -100;
            MissionRefusesStart();
            reply("not started: " + problem);
            return;
        }
        // Under manual start in the lobby, and without "now", this arms the countdown. Every other
        // case, including a running countdown or manual start off, calls ForceStart.
        if (Cfg.ManualStart && _phase == MatchPhase.Lobby && arg != "now")
        {
            // Refuses when no player is both connected and map-ready and no bot is a non-NPC. An
            // empty Players set also refuses, because All is true on an empty sequence.
            if (Players.Values.All(p => (!p.Connected || !p.MapReady) && (!p.Bot || p.Npc)))
            {
                reply("nobody is in the lobby yet");
                return;
            }
            _adminStart = true;
            // Reports the smaller of the two countdown settings, rounded to whole seconds.
            reply($"the match starts in {MathF.Min(Cfg.LobbyCountdown, Cfg.ManualCountdown):F0} s ('start now' skips the countdown, 'start cancel' stops it)");
        }
        else
        {
            ForceStart();
            reply("starting");
        }
    }

    void AdminManualStart(string[] a, Action<string> reply)
    {
        // With an argument, only "on", "1" or "true" turn it on, and any other word turns it off.
        // With no argument the setting toggles.
        Cfg.ManualStart = a.Length > 1 ? a[1] is "on" or "1" or "true" : !Cfg.ManualStart;
        // Turning manual start off also drops a pending admin start.
        if (!Cfg.ManualStart) _adminStart = false;
        // Rules are resent so connected clients learn the new setting.
        foreach (ServerPlayer p in Players.Values)
            if (p.Connected) SendRules(p);
        reply(Cfg.ManualStart ? "manual start on: matches wait for an admin's 'start'" : "manual start off: matches start by themselves");
    }

    void OnStartNow(ServerPlayer p)
    {
        if (Cfg.ManualStart)
        {
            Notice(p, "An admin starts the matches on this server.");
            return;
        }
        int humans = Players.Values.Count(o => o.Connected && !o.Bot);
        // A player can start early only when alone: in the lobby, connected, not a bot, and the
        // only connected human.
        if (_phase != MatchPhase.Lobby || p.Bot || !p.Connected || humans != 1)
        {
            Notice(p, "The match can't be started now.");
            return;
        }
        // This sets a flag and marks the player ready; the match itself is started elsewhere.
        _startNow = true;
        p.Ready = true;
        Log.Game($"{p.Name} (#{p.Id}) started the match without waiting for other players");
    }

    // ---------------------------------------------------------------- crafting

    void OnCraft(ServerPlayer p, ushort defId, int count)
    {
        // Requests made while dead, outside a match or not walking or swimming are ignored without
        // a notice.
        if (!p.InMatch || !p.Alive || p.Move.Mode is not (MoveMode.Walk or MoveMode.Swim)) return;
        var def = ItemDefs.Get(defId);
        if (def == null || !Crafting.CanCraft(def)) { Notice(p, "That can't be crafted."); return; }
        // The queue holds at most 8 jobs.
        if (p.Crafts.Count >= 8) { Notice(p, "Your crafting queue is full."); return; }
        // Training mode takes over before the workbench and ingredient checks.
        if (Training) { TrainingCraft(p, def, count); return; }
        if (Crafting.NeedsWorkbench(def) && !AtSafeWorkbench(p))
        {
            Notice(p, def.Name + ": guns and explosives are crafted at a workbench in a safe zone (Outpost, Bandit Camp, fishing village).");
            return;
        }
        // The count is clamped to 1–50, then lowered until the inventory covers it. For example,
        // asking for 10 with ingredients for 3 crafts 3.
        count = Math.Clamp(count, 1, 50);
        while (count > 0 && !Crafting.HasIngredients(p.Inv, def, count)) count--;
        // CanCraft already passed, so a recipe is expected here.
        var r = Crafting.Recipe(def)!;
        if (count == 0)
        {
            // Reached only when count is 0, so it reports the shortfall for a single craft. For
            // example, if the recipe needs 100 wood and the player holds 40, it says "60 wood".
            var missing = r.Ingredients.Select(i => (Def: ItemDefs.Get(i.Item)!, i.Amount)).Where(x => p.Inv.Count(x.Def.Id) < x.Amount)
                                     .Select(x => $"{x.Amount - p.Inv.Count(x.Def.Id)} {x.Def.Name}");
            Notice(p, def.Name + ": missing " + string.Join(", ", missing) + ".");
            return;
        }
        // HookCraft can veto after the count is known but before anything is taken.
        if (!HookCraft(p, def, count)) { Notice(p, def.Name + " can't be crafted here."); return; }
        // Ingredients for the whole batch are removed up front.
        foreach (var ing in r.Ingredients) p.Inv.Take(ItemDefs.Get(ing.Item)!.Id, ing.Amount * count);
        float each = Crafting.Time(def);
        // Left and Total hold the time for one item; the notice shows the time for the whole
        // batch.
        p.Crafts.Add(new() { Def = def.Id, Count = count, Left = each, Total = each });
        Notice(p, $"Crafting {count} x {def.Name} ({each * count:F0}s)");
    }

    void TickCrafting(ServerPlayer p, float dt)
    {
        // Only the head job advances. Time left over past zero is not carried into the next item.
        if (p.Crafts.Count == 0) return;
        var job = p.Crafts[0];
        job.Left -= dt;
        if (job.Left > 0) return;
        var item = ItemDefs.Get(job.Def)!;
        // Each finished step yields the recipe's output amount, at least 1, or 1 when no recipe is
        // found.
        int per = Math.Max(1, Crafting.Recipe(item)?.Amount ?? 1);
        var made = new Item(item.Id, per);
        int left = p.Inv.Give(made);
        // Whatever the inventory cannot hold is dropped 0.5 m above the player.
        if (left > 0) { made.Amount = left; DropItem(made, p.Move.Pos + new Vector3(0, 0.5f, 0)); }
        Notice(p, "Crafted " + (per > 1 ? per + " x " : "") + item.Name);
        Event(p, new GameEvent { Kind = EvKind.ItemCrafted, A = p.Id, Def = item.Id, Pos = p.Move.Pos });
        // The job stays queued, with its timer reset, until its count runs out. For example, Count
        // 3 and Total 10 give three items 10 s apart.
        if (--job.Count <= 0) p.Crafts.RemoveAt(0); else job.Left = job.Total;
    }

    // ---------------------------------------------------------------- safe zones

    SafeZone? ProtectingSafeZone(Vector3 pos)
    {
        // The first containing zone wins. A zone counts while it is not hostile, or while its
        // index lies beyond _safeState.
        foreach (var z in Map.SafeZones)
            if ((z.Index >= _safeState.Length || _safeState[z.Index] < 2) && z.Contains(pos)) return z;
        return null;
    }

    // At one of the workbenches of the safe zone protecting the player, or at a monument's workbench.
    bool AtSafeWorkbench(ServerPlayer p)
    {
        var z = ProtectingSafeZone(p.Move.Pos);
        // Only benches within 3.5 m that belong to the zone containing the player count. Otherwise
        // any monument bench outside safe zones within 3.5 m counts.
        if (z != null && _safeBenches.TryGetValue(z.Index, out var spots) && spots.Any(b => Vector3.Distance(b, p.Move.Pos) < 3.5f)) return true;
        return _monWorkbenches.Any(b => Vector3.Distance(b, p.Move.Pos) < 3.5f);
    }

    /// <summary>
    /// Clears and refills _monWorkbenches and returns how many benches were spawned.
    /// </summary>
    int SpawnMonumentBenches()
    {
        _monWorkbenches.Clear();
        var garage = ItemDefs.Get("workbench1");
        var repair = ItemDefs.Get("box.repair.bench");
        int n = 0;
        foreach (var b in MonumentBenches.Find(Map))
        {
            bool outpost = Map.SafeZones.Any(z => z.Contains(b.Pos));
            if (b.Repair)
            {
                // Repair benches inside a safe zone are skipped, as is any bench whose definition
                // cannot be deployed. Spawned repair benches get a one-slot container.
                if (outpost || repair?.Deploy == null) continue;
                AddEntity(new NetEntity { Kind = EntKind.Deployable, Def = repair.Id, Pos = b.Pos, Yaw = b.Yaw, Team = -1, World = true, State = 1, Health = 500, MaxHealth = 500 },
                          new ItemContainer(1));
            }
            else
            {
                if (garage?.Deploy == null) continue;
                // Workbenches inside a safe zone are still spawned but not recorded here, so they
                // count only if they also appear in that zone's _safeBenches list.
                if (!outpost) _monWorkbenches.Add(b.Pos);
                AddEntity(new NetEntity { Kind = EntKind.Deployable, Def = garage.Id, Pos = b.Pos, Yaw = b.Yaw, Team = -1, World = true, State = 1, Health = 500, MaxHealth = 500 });
            }
            n++;
        }
        return n;
    }

    /// <summary>
    /// Rebuilds the per-zone state arrays. A zone with no workbenches from the map gets one placed:
    /// first near the centre, within 18 m or 0.4 of the radius (12 m for radius 30), and otherwise
    /// through FloorSpot.
    /// </summary>
    void SetupSafeZones(Rng rng)
    {
        _safeState = new byte[Map.SafeZones.Count];
        _safeSince = new double[Map.SafeZones.Count];
        _safeBenches.Clear();
        int benches = 0, rbenches = 0;
        foreach (var z in Map.SafeZones)
        {
            var ws = new List<Vector3>(z.Workbenches);
            if (ws.Count == 0)
            {
                var spot = RandomNear(rng, new Vector2(z.Pos.X, z.Pos.Z), MathF.Min(18, z.Radius * 0.4f)) ?? FloorSpot(rng, z);
                if (spot is { } w)
                {
                    var def = ItemDefs.Get("workbench1");
                    if (def != null)
                    {
                        AddEntity(new NetEntity { Kind = EntKind.Deployable, Def = def.Id, Pos = w, Yaw = rng.Next() * MathF.PI * 2, Team = -1, World = true, Health = 500, MaxHealth = 500 });
                        ws.Add(w);
                        benches++;
                    }
                }
            }
            // The list is stored even when empty, so the log line below finds an entry for every
            // zone.
            _safeBenches[z.Index] = ws;
            // PlaceRepairBench runs only when repair benches are enabled in the config.
            if (Cfg.RepairBenches && PlaceRepairBench(rng, z)) rbenches++;
        }
        if (Map.SafeZones.Count > 0)
            Log.Info($"safe zones: {string.Join(", ", Map.SafeZones.Select(z => $"{z.Name} ({z.Turrets.Count} sentries, {_safeBenches[z.Index].Count} workbenches)"))}; " +
                     $"{benches} workbench(es) placed, {rbenches} repair bench(es)");
    }

    /// <summary>
    /// Makes up to 200 attempts and returns null if none fits.
    /// </summary>
    Vector3? FloorSpot(Rng rng, SafeZone z)
    {
        // a spot on the zone's ground, above the water and clear of colliders
        var tmp = new List<Box>();
        for (int a = 0; a < 200; a++)
        {
            // The square root spreads the points evenly over a disc of 0.6 times the zone radius.
            float ang = rng.Next() * MathF.PI * 2, d = z.Radius * 0.6f * MathF.Sqrt(rng.Next());
            float x = z.Pos.X + MathF.Cos(ang) * d, zz = z.Pos.Z + MathF.Sin(ang) * d;
            float ground = Map.Height(x, zz), sea = Map.WaterLevel(x, zz);
            // The ground is probed from 12 m above whichever is higher, the terrain or the sea.
            float y = World.GroundHeight(x, zz, 0.8f, MathF.Max(ground, sea) + 12f, tmp);
            // A water level of float.MinValue means no water. In that case the spot only has to be
            // no more than 1 m below the terrain.
            if (y < (sea > float.MinValue ? sea + 0.5f : ground - 1f)) continue;       // it would spawn under the water or the  land
            if (World.MeshBlocks(new Vector3(x, y, zz), y + 0.2f, y + 1.8f, 0.9f)) continue;
            // The flag is set when a collider box overlaps the 0.9 m circle between 0.2 and 1.8 m
            // above the spot. The spot is returned only when the flag stays false.
            bool clear = false;
            World.Query(x - 1f, zz - 1f, x + 1f, zz + 1f, tmp);
            foreach (var b0 in tmp)
            {
                // A copy is needed because CircleOverlapsBox takes its box by ref, and a foreach
                // variable cannot be passed by ref.
                var b = b0;
                if (b.Bottom < y + 1.8f && b.Top > y + 0.2f && ColliderWorld.CircleOverlapsBox(ref b, x, zz, 0.9f)) { clear = true; break; }
            }
            if (!clear) return new Vector3(x, y, zz);
        }
        return null;
    }

    // Alert when the zone is about to close into a safe zone, then make its sentries hostile.    
    void TickSafeZones()
    {
        // Does nothing until SetupSafeZones has sized the arrays for the current map, and runs
        // only every 15th tick.
        if (Map.SafeZones.Count == 0 || _safeState.Length != Map.SafeZones.Count) return;      
        if (_phase != MatchPhase.Playing || _zone == null) return;                            
        if (Pve) return;                                                                        
        if (Tick % 15 != 0) return;
        var z = _zone.State;
        bool changed = false;
        foreach (var s in Map.SafeZones)
        {
            ref var st = ref _safeState[s.Index];
            float dCur = Vector2.Distance(new Vector2(s.Pos.X, s.Pos.Z), z.CurCenter);
            // A zone counts as incoming when the closing circle's edge comes within its radius
            // plus 150 m. For example, a current radius of 800, a zone 700 m from the centre and a
            // zone radius of 80 give 100 < 230. It also counts from phase 1 on when the next
            // circle does not fully enclose the zone.
            bool incoming = z.CurRadius - dCur < s.Radius + 150f || (z.NextRadius > 0 && Vector2.Distance(new Vector2(s.Pos.X, s.Pos.Z), z.NextCenter) + s.Radius > z.NextRadius && z.Phase >= 1);
            if (st == 0 && incoming)
            {
                st = 1;
                // The siren time marks when the zone turns hostile, 30 s later.
                _safeSince[s.Index] = Time;
                changed = true;
                Announce($"SIREN at the {s.Name}: the zone is closing in - its sentries open fire in 30s!");
                EventAll(new GameEvent { Kind = EvKind.SafeZoneSiren, Pos = s.Pos, Value = 30, A = (ushort)s.Index }, s.Pos, 100000f);
            }
            else if (st == 1 && Time - _safeSince[s.Index] > 30)
            { st = 2; changed = true; Announce($"The {s.Name} is hostile: its sentries fire on anyone inside!"); }
            // Hostile zones fire once per check, every 15 ticks.
            if (st == 2) SafeZoneTurrets(s);
        }
        // The match state is broadcast only when some zone changed state.
        if (changed) BroadcastMatch();
    }

    void SafeZoneTurrets(SafeZone z)
    {
        // rifleDef falls back to 0 when "rifle.ak" is undefined.
        var rifle = ItemDefs.Get("rifle.ak");
        ushort rifleDef = rifle?.Id ?? 0;
        foreach (var p in Players.Values)
        {
            if (!p.Alive || !p.InMatch || !z.Contains(p.Move.Pos)) continue;
            var chest = p.Move.Pos + new Vector3(0, 1.2f, 0);
            // the nearest sentry in range with a clear line of sight fires
            Vector3? best = null;
            float bestD = TurretRange;
            // Finds the nearest sentry within TurretRange that has a line of sight. A ray from the
            // chest toward the muzzle that stops more than 2 m short counts as blocked, and
            // distances under 0.5 m are skipped, which also avoids dividing by a tiny d.
            for (int i = 0; i < z.Turrets.Count; i++)
            {
                var t = z.Turrets[i];
                // When TurretRigs is shorter than Turrets, a default rig is used.
                var rig = i < z.TurretRigs.Count ? z.TurretRigs[i] : (Scientist: false, Yaw: 0f);
                var (fire, aim) = Sentries.Aim(rig.Scientist, t, rig.Yaw, chest);
                float d = Vector3.Distance(fire, chest);
                if (d >= bestD || d < 0.5f) continue;
                var hit = World.Raycast(chest, (fire - chest) / d, d, ColLayer.Terrain | ColLayer.Static | ColLayer.Construction, 0, false);
                if (hit.Hit && hit.Dist < d - 2) continue;
                bestD = d;
                best = aim;
            }
            // A player hidden from every sentry takes no damage; a diagnostic is logged whenever
            // Tick is a multiple of 150.
            if (best == null && z.Turrets.Count > 0)
            {
                if (Tick % 150 == 0)
                {
                    var probes = z.Turrets.OrderBy(t => Vector3.Distance(t, chest)).Take(3).Select(t =>
                    {
                        var eye = t + new Vector3(0, 1.0f, 0);
                        var hit = World.Raycast(eye, Vector3.Normalize(chest - eye), Vector3.Distance(eye, chest), ColLayer.Terrain | ColLayer.Water | ColLayer.Static | ColLayer.Construction | ColLayer.Vehicle | ColLayer.Prop, 0, false);
                        return $"{Vector3.Distance(t, chest):F0}m at {t} hit {(hit.Hit ? $"{hit.Dist:F1}m {(hit.Terrain ? "terrain" : hit.Layer.ToString())}" : "none")}";
                    });
                    Log.Info($"[safezone] {z.Name}: {p.Name} at {p.Move.Pos} hidden from all {z.Turrets.Count} sentries; nearest: {string.Join("; ", probes)}");
                }
            }
            else
            {
                // Each hit deals 9 bullet damage per firing pass.
                var from = best ?? z.Pos + new Vector3(0, 8, 0);   // no sentries: the shots come from above the zone's centre
                var aim = Vector3.Normalize(chest - from);
                ApplyDamage(p, 9f, null, rifleDef, DamageType.Bullet, false, aim);
                // the shot is shown from the sentry that fired it
                if (best.HasValue)
                    EventAll(new GameEvent { Kind = EvKind.Shot, A = 0, Def = rifleDef, Pos = from, Dir = aim, Seed = (uint)_rng.Next(), Value = 0.5f }, from, 300f);
            }
        }
    }

    // =============================================================
    // interactive world entities (harvestable trees/rocks, gatherables)
    // =============================================================

    static (string Def, int Min, int Max)? CollectYield(string prefab)
    {
        // what a plant or pickup gives (pick-up-able gatherables)
        string k = Path.GetFileNameWithoutExtension(prefab ?? "").ToLowerInvariant();
        // The first match wins, so order matters. For example, a name containing both "metal" and
        // "stone" yields metal fragments.
        if (k.Contains("hemp")) return ("cloth", 10, 10);
        if (k.Contains("mushroom")) return ("mushroom", 1, 2);
        if (k.Contains("berry"))
        {
            foreach (var c in new[] { "black", "blue", "green", "red", "white", "yellow" })
                if (k.Contains(c) && ItemDefs.Get(c + ".berry") != null) return (c + ".berry", 2, 4);
            return ("blueberries", 2, 4);
        }
        if (k.Contains("corn")) return ("corn", 2, 3);
        if (k.Contains("potato")) return ("potato", 2, 3);
        if (k.Contains("pumpkin")) return ("pumpkin", 1, 1);
        if (k.Contains("sulfur")) return ("sulfur", 25, 40);
        if (k.Contains("metal")) return ("metal.fragments", 20, 35);
        if (k.Contains("stone")) return ("stones", 40, 60);
        if (k.Contains("wood")) return ("wood", 40, 60);
        if (k.Contains("diesel")) return ("diesel_barrel", 1, 1);
        return null;
    }

    int SpawnCollectibles(Rng rng)
    {
        int n = 0;
        // With no spawn list, nothing is spawned and 0 is returned.
        if (_collectSpawns == null) return 0;
        foreach (var sp in _collectSpawns)
        {
            var y = CollectYield(sp.Prefab); if (y == null) continue;
            var def = ItemDefs.Get(y.Value.Def); if (def == null) continue;
            // The yaw comes from the spawn rotation applied to -Z.
            var fwd = Vector3.Transform(-Vector3.UnitZ, sp.Rot);
            AddEntity(new NetEntity { Kind = EntKind.Collectible, Pos = sp.Pos, Yaw = MathF.Atan2(-fwd.X, -fwd.Z), Name = sp.Prefab, Def = def.Id, Amount = rng.Range(y.Value.Min, y.Value.Max + 1), Team = -1, World = true });
            n++;
        }
        return n;
    }

    void PickCollectible(ServerPlayer p, SEntity e)
    {
        // At least one item is given even when Amount is 0, though the event below reports the raw
        // Amount.
        var item = new Item(e.Net.Def, Math.Max(1, e.Net.Amount));
        int left = p.Inv.Give(item);
        // Overflow is dropped 0.3 m above the pickup, and the entity is destroyed either way.
        if (left > 0) { item.Amount = left; DropItem(item, e.Net.Pos + new Vector3(0, 0.3f, 0)); }
        Event(p, new GameEvent { Kind = EvKind.Gather, Def = e.Net.Def, Value = e.Net.Amount, Pos = e.Net.Pos });
        DestroyEntity(e);
    }

    // =============================================================
    // team bodies (where your fallen teammates' bodies lie)
    // =============================================================

    void TickTeamBodies()
    {
        // Runs at most every 0.5 s.
        if (Time < _bodiesAt) return;
        _bodiesAt = Time + 0.5;
        _bodies.Clear();
        foreach (var p in Players.Values)
        {
            if (p.BodyId == 0) continue;
            // BodyId is cleared once the entity is gone, is not a container with Sub 6, or is
            // empty.
            if (!_entities.TryGetValue(p.BodyId, out var e) || e.Kind != EntKind.Container || e.Net.Sub != 6 || e.Items == null || e.Items.IsEmpty) { p.BodyId = 0; continue; }
            // Only dead players in a team are listed, and never in solo.
            if (p.Alive || Solo || p.Team < 0) continue;
            _bodies.Add((p.Id, p.BodyId, e.Net.Pos));
        }
        foreach (var viewer in Players.Values)
        {
            // Only connected, map-ready humans receive the list.
            if (!viewer.Connected || !viewer.MapReady || viewer.Bot || viewer.Npc) continue;
            long hash = 17;
            int n = 0;
            foreach (var b in _bodies)
            {
                if (!Shows(b.Owner, viewer)) continue;
                // The hash covers body IDs and positions rounded to half a metre, so a body moving
                // 0.5 m triggers a resend.
                n++; hash = hash * 31 + b.Body;
                hash = hash * 31 + (long)MathF.Round(b.Pos.X * 2) * 7 + (long)MathF.Round(b.Pos.Y * 2) * 13 + (long)MathF.Round(b.Pos.Z * 2);
            }
            // An empty set hashes to 0, so it is compared like any other set.
            if (n == 0) hash = 0;
            if (hash == viewer.BodiesSent) continue;
            viewer.BodiesSent = hash;
            // The packet holds the message type, a ushort count, then the owner, body and position
            // of each entry.
            _w.Reset(); _w.Put((byte)Msg.TeamBodies);
            _w.Put((ushort)n);
            foreach (var b in _bodies)
            {
                if (!Shows(b.Owner, viewer)) continue;
                _w.Put(b.Owner); _w.Put(b.Body);
                NetEntity.PutV(_w, b.Pos);
            }
            viewer.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
        }
    }

    /// <summary>
    /// Shows a body only to the owner's teammates, never to the owner, and never for team -1 or
    /// below.
    /// </summary>
    bool Shows(ushort owner, ServerPlayer to) => owner != to.Id && Players.TryGetValue(owner, out var o) && o.Team >= 0 && o.Team == to.Team;

    /// <summary>
    /// Returns 0 for an unknown player.
    /// </summary>
    public uint BodyOf(ushort id) => Players.TryGetValue(id, out var p) ? p.BodyId : 0;

    //shooting range

    bool Training => _mode == GameMode.Training;
    /// <summary>
    /// Both vectors lie on the XZ plane. Yaw 0 gives forward (0,0,-1) and right (1,0,0), which are
    /// perpendicular.
    /// </summary>
    Vector3 RangeForward => new(-MathF.Sin(_rangeYaw), 0, -MathF.Cos(_rangeYaw));
    Vector3 RangeRight => new(MathF.Cos(_rangeYaw), 0, -MathF.Sin(_rangeYaw));
}
