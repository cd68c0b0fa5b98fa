/*
 * Runs each excavator prefab on the map as three storage containers (an engine hatch, a one-slot
 * controls box and an output pile) that share one ExcavatorSite state, and places mission guards
 * and ground pickups. Starting the engine at the hatch and then digging at the controls both go
 * through ExcavatorEngine and ExcavatorDig, which set the state, the entity's state byte and a
 * nearby announcement. Stopping the engine also stops digging. While digging, TickExcavators runs
 * Excavator.Cycle every two seconds, stops on no fuel or a full pile, and resends a container to
 * its looters only when its Items.Version changed. Guard posts come from a per-site list that is
 * built once, shuffled and interleaved, then handed out from the back, or from a three-pass search
 * around a mission thing's first npc.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // One excavator per excavator prefab on the map: the engine's fuel hatch, the controls by the
    // arm and the output pile, each a container standing on the prefab's decks.
    void SpawnExcavators()
    {
        // Starts from an empty list, so each call rebuilds the sites from the map's prefabs.
        _excavators.Clear();
        foreach (var p in Map.Prefabs)
        {
            // a point on the prefab, put down on the deck below it when one is close
            Vector3 On(Vector3 local, float above)
            {
                // The ground probe starts `above` metres over the point, and the deck it finds is
                // used only within 1.6 m: a point at y 10 with a hit at 9.2 snaps to 9.2, but a
                // hit at 7.0 leaves it at 10.
                var w = MonumentEntities.ToWorld(p, local);
                float h = World.GroundHeight(w.X, w.Z, 0.3f, w.Y + above, _probe);
                return MathF.Abs(h - w.Y) < 1.6f ? new Vector3(w.X, h, w.Z) : w;
            }
            // Only prefabs whose path ends in excavator_1.prefab, in any letter case, become
            // sites; a null path is skipped.
            if (p.Path == null || !p.Path.EndsWith("excavator_1.prefab", StringComparison.OrdinalIgnoreCase)) continue;
            // The forward is local -Z turned by the prefab's rotation; for a forward of (0,0,-1),
            // the yaw is Atan2(0, 1) = 0, the same for all three containers.
            var fwd = Vector3.Transform(-Vector3.UnitZ, MonumentEntities.UnityEuler(p.Euler));
            float yaw = MathF.Atan2(-fwd.X, -fwd.Z);
            var site = new ExcavatorSite { Prefab = p };
            // The engine gets 6 slots, the controls 1 and the pile 18; the pile is probed from
            // higher up (1.2 m) than the other two.
            site.Engine = CreateContainer(LootKind.Storage, On(Excavator.EngineLocal, 0.6f), yaw, "Excavator Engine", 6, null);
            site.Controls = CreateContainer(LootKind.Storage, On(Excavator.ControlsLocal, 0.6f), yaw, "Excavator Controls", 1, null);
            site.Pile = CreateContainer(LootKind.Storage, On(Excavator.PileLocal, 1.2f), yaw, "Excavator Output Pile", 18, null);
            _excavators.Add(site);
        }
        // The log notes a missing .col when _prefabCol is null, since the deck snapping in On then
        // has no decks to find.
        if (_excavators.Count > 0)
            Log.Info($"excavators: {_excavators.Count} (Rust's Giant Excavator: diesel in the engine, the controls by the arm, High Quality Metal on the output pile{(_prefabCol is null ? "; the map has no .col: its decks are not there" : "")})");
    }

    /// <summary>
    /// A linear search over the sites; any container that is not one of the three parts gives null.
    /// </summary>
    ExcavatorSite ExcavatorOf(SEntity e)
    {
        foreach (var site in _excavators)
            if (site.Engine == e || site.Controls == e || site.Pile == e) return site;
        return null;
    }

    // With several excavators, the one nearest the living players' middle.
    ExcavatorSite ExcavatorFor(JsonNode which)
    {
        // No sites gives null; a single site is returned with no player lookup.
        if (_excavators.Count <= 1) return _excavators.FirstOrDefault();
        var alive = MissionPlayers().Where(p => p.Alive).ToList();
        // With no living mission player there is no centre to measure from, so the first site is
        // used.
        if (alive.Count == 0) return _excavators[0];
        // Only X and Z are averaged and Dist2D is used, so height plays no part: players at x 0
        // and x 100 give a centre at x 50.
        var centre = new Vector3(alive.Average(p => p.Move.Pos.X), 0f, alive.Average(p => p.Move.Pos.Z));
        return _excavators.OrderBy(s => MathX.Dist2D(s.Engine.Net.Pos, centre)).First();
    }

    // The toggle while looting an excavator part: the engine starts or stops.
    bool ExcavatorToggle(ServerPlayer p)
    {
        var e = p.Looting;
        // False means the toggle is not an excavator one; a toggle at the controls or the pile
        // returns true with no effect.
        if (e == null || !Excavator.IsPart(e.Net)) return false;
        var site = ExcavatorOf(e);
        if (site == null) return false;
        if (e != site.Engine) return true;
        if (site.St.EngineOn)
        {
            ExcavatorEngine(site, false, p.Name + " stopped the excavator's engine.");
            return true;
        }
        // Fuel is checked only when starting; stopping always works, even with an empty hatch.
        if (!Excavator.HasFuel(site.Engine.Items, site.St))
        {
            Notice(p, "The engine needs diesel fuel: put it in the first slot.");
            return true;
        }
        ExcavatorEngine(site, true, p.Name + " started the excavator's engine. Now the controls, up by the arm.");
        return true;
    }

    // Using the controls starts or stops the digging.
    bool ExcavatorUse(ServerPlayer p, SEntity e)
    {
        // True means the use was handled, including when only a notice was sent.
        if (!Excavator.IsControls(e.Net)) return false;
        var site = ExcavatorOf(e);
        if (site == null) return false;
        // Stopping is checked first, so digging can always be stopped, whatever the engine and the
        // fuel.
        if (site.St.Mining)
        {
            ExcavatorDig(site, false, p.Name + " stopped the excavator.");
            return true;
        }
        if (!site.St.EngineOn)
        {
            Notice(p, "The engine is not running: fuel it and start it at the fuel hatch on the lower platform.");
            return true;
        }
        if (!Excavator.HasFuel(site.Engine.Items, site.St))
        {
            Notice(p, "The engine has no diesel left.");
            return true;
        }
        ExcavatorDig(site, true, p.Name + " started the excavator: High Quality Metal comes out at the output pile.");
        return true;
    }

    /// <summary>
    /// State byte 3 marks the engine running and 1 stopped; the container is resent to every looter
    /// so the change shows in an open loot screen.
    /// </summary>
    void ExcavatorEngine(ExcavatorSite site, bool on, string say)
    {
        site.St.EngineOn = on;
        site.Engine.Net.State = on ? (byte)3 : (byte)1;
        MarkUpdated(site.Engine);
        foreach (var p in site.Engine.Looters) SendContainer(p, site.Engine);
        // Turning the engine off also ends digging, silently, so Mining is not left true on a
        // stopped engine.
        if (!on && site.St.Mining) ExcavatorDig(site, false, null);
        if (say != null) AnnounceNear(site.Engine.Net.Pos, say);
        _mCheckAt = 0d;
    }

    void ExcavatorDig(ExcavatorSite site, bool on, string say)
    {
        site.St.Mining = on;
        // Both starting and stopping push the next cycle 2 s ahead, so the first cycle after
        // starting comes 2 s later and not on the next tick.
        site.NextCycle = Time + 2d;
        site.Controls.Net.State = on ? (byte)3 : (byte)1;
        MarkUpdated(site.Controls);
        if (say != null) AnnounceNear(site.Engine.Net.Pos, say);
        _mCheckAt = 0d;
    }

    // In a mission everybody hears it; otherwise the players within 300 m.
    void AnnounceNear(Vector3 at, string text)
    {
        // Outside a mission, only connected non-NPC players within 300 m (3D distance) get the
        // notice.
        if (_mission != null)
        {
            Announce(text);
            return;
        }
        foreach (var p in Players.Values)
            if (p.Connected && !p.Npc && Vector3.Distance(p.Move.Pos, at) < 300f)
                Notice(p, text);
    }

    // A digging cycle every two seconds: diesel burnt, metal onto the pile.
    void TickExcavators()
    {
        TickLabPools();
        foreach (var site in _excavators)
        {
            // A site whose engine entity is gone, or whose containers have no items, is skipped on
            // this tick.
            if (!_entities.ContainsKey(site.Engine.Id) || site.Engine.Items is null || site.Pile.Items is null) continue;
            // Fuelled never drops: with 3 burnt and 4 in the hatch it becomes 7, but a Fuelled of
            // 9 stays 9. This runs on every tick, even when the site is not digging.
            site.St.Fuelled = Math.Max(site.St.Fuelled, site.St.Burnt + Excavator.InHatch(site.Engine.Items));
            if (!site.St.Mining || Time < site.NextCycle) continue;
            // The next cycle is counted from now, not from the old NextCycle, so a late tick runs
            // one cycle and not a burst to catch up.
            site.NextCycle = Time + 2d;
            // The versions are taken before the cycle and any stop, so looters are resent only
            // when the contents really changed.
            int engineVersion = site.Engine.Items.Version;
            int pileVersion = site.Pile.Items.Version;
            var result = Excavator.Cycle(site.Engine.Items, site.Pile.Items, site.St);
            // Running out of fuel stops the engine, which also stops digging; a full pile stops
            // only the digging and leaves the engine on.
            if (result == Excavator.Result.OutOfFuel)
                ExcavatorEngine(site, false, "The excavator has run out of diesel and stopped.");
            else if (result == Excavator.Result.OutputFull)
                ExcavatorDig(site, false, "The excavator's output pile is full: it has stopped digging.");
            if (site.Engine.Items.Version != engineVersion)
                foreach (var p in site.Engine.Looters) SendContainer(p, site.Engine);
            if (site.Pile.Items.Version != pileVersion)
                foreach (var p in site.Pile.Looters) SendContainer(p, site.Pile);
        }
    }

    // Where each excavator's guards stand: rings round the engine and the controls on the decks,
    // and level ground in the pit round the engine and the pile. Worked out once, then taken from
    // the back one by one; when none are left they are worked out afresh.
    Vector3? ExcavatorGuardSpot(ExcavatorSite site)
    {
        // Compares squared distances; on an empty list All is true, so the first spot always
        // passes.
        static bool Apart(List<Vector3> spots, Vector3 at, float min) =>
            spots.All(s => Vector3.DistanceSquared(s, at) > min * min);

        // The list is built again when there is none for the site yet, or when every spot has been
        // handed out.
        if (!_excGuardSpots.TryGetValue(site, out var spots) || spots.Count == 0)
        {
            var ground = new List<Vector3>();
            var decks = new List<Vector3>();
            foreach (var part in new[] { site.Engine, site.Controls })
            {
                // Rings from 2.5 m outward in 2.3 m steps up to 14 m, ten points each, turned by
                // r*0.37 so the rings don't line up. A deck spot must be standable, 3.5 m from the
                // others, unblocked, and in line of sight at 1.3 m from the part.
                for (float r = 2.5f; r <= 14f; r += 2.3f)
                {
                    for (int k = 0; k < 10; k++)
                    {
                        float ang = k * MathF.Tau / 10f + r * 0.37f;
                        if (StandSpot(part.Net.Pos.X + MathF.Cos(ang) * r, part.Net.Pos.Z + MathF.Sin(ang) * r, part.Net.Pos.Y) is Vector3 s
                            && Apart(decks, s, 3.5f)
                            && !PlayerMovement.StandingBlocked(World, s)
                            && World.LineOfSight(part.Net.Pos + new Vector3(0f, 1.3f, 0f), s + new Vector3(0f, 1.3f, 0f), 0u))
                            decks.Add(s);
                    }
                }
            }
            foreach (var part in new[] { site.Engine, site.Pile })
            {
                // The 24-spot cap is shared by both parts, so if the engine's tries fill it, the
                // pile adds no ground spots.
                for (int n = 0; n < 160 && ground.Count < 24; n++)
                {
                    float ang = _mRng.Next() * MathF.Tau;
                    float r = 10f + _mRng.Next() * 38f;
                    float x = part.Net.Pos.X + MathF.Cos(ang) * r;
                    float z = part.Net.Pos.Z + MathF.Sin(ang) * r;
                    // Rejects spots that are not bare ground, and slopes whose normal Y is under
                    // 0.75 (about 41°).
                    if (!BareGround(x, z, out float y) || 1f - Map.Normal(x, z).Y > 0.25f) continue;
                    var at = new Vector3(x, y, z);
                    // A 0.6 m-wide column from 0.25 m to 1.8 m above the ground must be free of
                    // mesh and boxes, and ground spots stay 6 m apart.
                    if (World.MeshBlocks(at, y + 0.25f, y + 1.8f, 0.6f) || BoxBlocks(at, y + 0.25f, y + 1.8f, 0.6f)
                        || !Apart(ground, at, 6f) || PlayerMovement.StandingBlocked(World, at + new Vector3(0f, 0.02f, 0f))) continue;
                    // The spot counts as level when at least 3 of the 4 points 2 m away (east,
                    // north, west, south) are bare ground within 0.8 m of its height.
                    int level = 0;
                    for (int v = 0; v < 4; v++)
                        if (BareGround(x + MathF.Cos(v * MathF.PI / 2f) * 2f, z + MathF.Sin(v * MathF.PI / 2f) * 2f, out float vy) && MathF.Abs(vy - y) < 0.8f)
                            level++;
                    if (level >= 3) ground.Add(at);
                }
            }
            // Shuffles the deck spots by swapping from the end; Math.Min keeps the index at x or
            // less even if the draw reaches x+1.
            for (int x = decks.Count - 1; x > 0; x--)
            {
                int y = Math.Min(x, (int)(_mRng.Next() * (x + 1)));
                (decks[x], decks[y]) = (decks[y], decks[x]);
            }
            _excGuardSpots[site] = spots = new List<Vector3>();
            // Ground and deck spots are interleaved and then reversed, so taking from the back
            // hands out ground first. For ground [g0,g1] and decks [d0], the list [g0,d0,g1]
            // becomes [g1,d0,g0], and spots are given as g0, d0, g1.
            for (int n = 0; n < Math.Max(ground.Count, decks.Count); n++)
            {
                if (n < ground.Count) spots.Add(ground[n]);
                if (n < decks.Count) spots.Add(decks[n]);
            }
            spots.Reverse();
            Log.Game($"mission {_missionId}: the excavator's guard posts: {ground.Count} on the ground of the pit, {decks.Count} on its decks");
        }
        // With no spot found, the empty list stays cached and the next call searches again.
        if (spots.Count == 0) return null;
        var spot = spots[^1];
        spots.RemoveAt(spots.Count - 1);
        return spot;
    }

    // The mission's ground scatter: pickups laid about the given place, kept apart, each with a
    // marker if the JSON asks for one.
    void MissionScatter(string item, JsonObject o)
    {
        var def = ItemDefs.Get(item);
        // An unknown item name logs a warning and places nothing.
        if (def is null)
        {
            Log.Warn("mission " + _missionId + ": scatter: no item " + item);
            return;
        }
        string id = (string)o["id"] ?? item;
        // The count is kept to 1–40 and the amount to at least 1; the id falls back to the item
        // name.
        int count = Math.Clamp(((int?)o["count"]) ?? 1, 1, 40);
        int amount = Math.Max(1, ((int?)o["amount"]) ?? 1);
        int placed = 0;
        for (int n = 0; n < count; n++)
        {
            // A failed place skips this pickup, so fewer than count may be placed.
            if (PlaceOf(o["at"], true) is not Vector3 at) continue;
            // Up to 4 redraws while any earlier scatter entity that still exists lies within 30 m
            // (900 = 30²); after that the last draw is kept even if it is close.
            for (int tries = 0; tries < 4 && _mScatter.Any(s => _entities.TryGetValue(s.Item2, out var e) && Vector3.DistanceSquared(e.Net.Pos, at) < 900f); tries++)
                if (PlaceOf(o["at"], true) is Vector3 again) at = again;
            var pos = RestPos(at + new Vector3(0f, 0.6f, 0f), 0.2f);
            // Diesel becomes a world collectible with its own prefab and a random yaw; anything
            // else is dropped as an item 0.3 m higher.
            SEntity ent = def.Id == Excavator.Diesel
                ? AddEntity(new NetEntity
                {
                    Kind = EntKind.Collectible,
                    Pos = pos,
                    Yaw = _mRng.Next() * MathF.Tau,
                    Name = "assets/content/structures/excavator/prefabs/diesel_collectable.prefab",
                    Def = def.Id,
                    Amount = amount,
                    Team = -1,
                    World = true,
                }, null)
                : DropItem(new Item(def.Id, amount, 0), pos + new Vector3(0f, 0.3f, 0f));
            string marker = "";
            // A marker is made only when "marker" is a JSON value; its id joins the scatter id and
            // the entity id, and "keep" defaults to true.
            if (o["marker"] is JsonValue label)
            {
                marker = $"of:{id}:{ent.Id}";
                _mMarkers.Add(new MissionMarker
                {
                    Id = marker,
                    Label = (string)label,
                    At = new JsonObject { ["pos"] = new JsonArray(pos.X, pos.Y, pos.Z), ["ground"] = false },
                    Pos = pos,
                    Stage = _mStage,
                    Keep = ((bool?)o["keep"]) ?? true,
                });
            }
            // Every placed pickup is recorded, with an empty marker string when it has none.
            _mScatter.Add((id, ent.Id, marker));
            placed++;
        }
        Log.Game($"mission {_missionId}: {placed} {def.Name} scattered ({id})");
    }

    // Admin: the nearest excavator's state, fuel for it, stop, run, or a trip to one of its parts.
    string AdminExcavator(ServerPlayer p, string[] a)
    {
        // Invariant culture keeps '.' as the decimal separator in the reply.
        var inv = CultureInfo.InvariantCulture;
        // The nearest site by 3D distance from the admin.
        var site = _excavators.OrderBy(s => Vector3.Distance(s.Engine.Net.Pos, p.Move.Pos)).FirstOrDefault();
        if (site == null) return "this map has no excavator";
        string what = a.Length > 2 ? a[2] : "status";
        if (what == "status")
        {
            return string.Create(inv,
                $"engine {site.Engine.Id} at {site.Engine.Net.Pos.X:F1} {site.Engine.Net.Pos.Y:F1} {site.Engine.Net.Pos.Z:F1} on {(site.St.EngineOn ? 1 : 0)} hatch {Excavator.InHatch(site.Engine.Items)} burnt {site.St.Burnt} fuelled {site.St.Fuelled} work {site.St.Work:F0}; controls {site.Controls.Id} at {site.Controls.Net.Pos.X:F1} {site.Controls.Net.Pos.Y:F1} {site.Controls.Net.Pos.Z:F1} digging {(site.St.Mining ? 1 : 0)}; pile {site.Pile.Id} at {site.Pile.Net.Pos.X:F1} {site.Pile.Net.Pos.Y:F1} {site.Pile.Net.Pos.Z:F1} holds {site.Pile.Items.Count(Excavator.Output)} mined {site.St.Mined}");
        }
        if (what == "fuel")
        {
            // The extra fuel is kept to 1–20, and is 4 when it is missing or not a number.
            int add = a.Length > 3 && int.TryParse(a[3], out int n) ? Math.Clamp(n, 1, 20) : 4;
            var hatch = site.Engine.Items[0];
            // An existing diesel stack is topped up to at most 20 and its Version is raised so
            // looters are resent on the next tick; any other item in slot 0 is replaced.
            if (hatch is not null && hatch.DefId == Excavator.Diesel)
            {
                hatch.Amount = Math.Min(20, hatch.Amount + add);
                site.Engine.Items.Version++;
            }
            else
            {
                site.Engine.Items[0] = new Item(Excavator.Diesel, add, 0);
            }
            return $"{Excavator.InHatch(site.Engine.Items)} diesel in the hatch";
        }
        if (what == "stop")
        {
            ExcavatorEngine(site, false, null);
            return "excavator stopped";
        }
        // "run" has no return, so after starting, it falls through to the trip to the controls.
        if (what == "run")
        {
            if (!Excavator.HasFuel(site.Engine.Items, site.St))
                site.Engine.Items[0] = new Item(Excavator.Diesel, 4, 0);
            ExcavatorEngine(site, true, null);
            ExcavatorDig(site, true, null);
        }
        // Any other word, "controls" included, goes to the controls.
        var to = what switch
        {
            "engine" => site.Engine,
            "pile" => site.Pile,
            _ => site.Controls,
        };
        if (p.Vehicle != null) Dismount(p);
        var pos = to.Net.Pos + new Vector3(0f, 0.1f, 0f);
        // Tries 8 points on a 1.3 m ring and takes the first standable one; otherwise the player
        // lands 0.1 m above the part.
        for (int k = 0; k < 8; k++)
        {
            float ang = k * MathF.PI / 4f;
            if (StandSpot(to.Net.Pos.X + MathF.Cos(ang) * 1.3f, to.Net.Pos.Z + MathF.Sin(ang) * 1.3f, to.Net.Pos.Y) is Vector3 s)
            {
                pos = s + new Vector3(0f, 0.05f, 0f);
                break;
            }
        }
        // Velocity, grounding and the air peak all restart at the new spot, so nothing from the
        // old movement carries over.
        p.Move.Pos = pos;
        p.Move.Vel = Vector3.Zero;
        p.Move.Grounded = false;
        p.Move.AirPeakY = pos.Y;
        // A player still in the drop (plane, freefall or parachute) is switched to walking.
        if (p.InMatch && p.Move.Mode is MoveMode.InPlane or MoveMode.Freefall or MoveMode.Parachute)
        {
            p.Move.Mode = MoveMode.Walk;
            p.Move.ChuteCut = false;
        }
        return string.Create(inv, $"{p.Name} at the excavator's {(what == "run" ? "controls, the excavator running" : what)}: {pos.X:F1} {pos.Y:F1} {pos.Z:F1}");
    }

    // "guards": a number (at most 12) or true for three; without it, a thing to carry gets three.
    static int MissionGuardCount(JsonObject o)
    {
        // A number is kept to 0–12 and true gives 3; false, or a value that is neither (such as a
        // string), gives 0. The non-short-circuit & is harmless because on stays false when the
        // read fails.
        if (o["guards"] is JsonValue guards)
        {
            if (guards.TryGetValue(out int n)) return Math.Clamp(n, 0, 12);
            return guards.TryGetValue(out bool on) & on ? 3 : 0;
        }
        // With no "guards" key, a non-empty "carry" array gives 3 guards.
        return o["carry"] is JsonArray carry && carry.Count > 0 ? 3 : 0;
    }

    // Scientists posted round a mission thing's first npc, facing away from it.
    void MissionGuards(MissionThing t, JsonObject o)
    {
        int count = MissionGuardCount(o);
        string id = t.Id + ".guards";
        // Guards already posted for this thing are removed and the same entry is refilled, so a
        // second call replaces them instead of adding more.
        if (_mThings.TryGetValue(id, out var old))
        {
            foreach (var g in old.Npcs) RemoveMissionNpc(g);
            old.Npcs.Clear();
        }
        // With a count of 0 or no npc to guard, an existing entry is left in _mThings with no
        // npcs.
        if (count <= 0 || t.Npcs.Count == 0) return;
        var guards = old ?? new MissionThing { Id = id, Kind = "scientist", Spec = o, Seen = true };
        var centre = t.Npcs[0].Move.Pos;
        // The centre starts out as taken, so guards keep 2.2 m from the guarded npc as well as
        // from each other.
        var taken = new List<Vector3> { centre };
        for (int i = 0; i < count; i++)
        {
            var at = MissionGuardSpot(centre, taken, i, count);
            taken.Add(at);
            var npc = AddScientist(at, false, (string)o["guard_gun"], 0f, 5f, _mRng, OnDeck(at) || MissionIndoors(at));
            npc.Yaw = MathF.Atan2(-(at.X - centre.X), -(at.Z - centre.Z));
            guards.Npcs.Add(npc);
        }
        _mThings[id] = guards;
        string spread = string.Join(" ", guards.Npcs.Select(n => $"{Vector3.Distance(n.Move.Pos, centre):F1}m"));
        Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: {count} guards round {t.Id} at {centre.X:F0},{centre.Z:F0} ({spread})"));
    }

    // A guard's post: open ground near the centre's level first, then bare ground in sight of it,
    // then anywhere to stand; failing all, a short ring round the centre.
    Vector3 MissionGuardSpot(Vector3 centre, List<Vector3> taken, int i, int of)
    {
        // 4.84 is 2.2²: a spot must be more than 2.2 m from every taken point.
        bool Free(Vector3 r) => taken.All(q => Vector3.DistanceSquared(q, r) > 4.84f);

        // Three passes of 24 tries each, from strictest to loosest; the first spot that passes is
        // returned.
        for (int pass = 0; pass < 3; pass++)
        {
            for (int k = 0; k < 24; k++)
            {
                // Each guard i of `of` gets its own sector of the circle, moved by the draw and by
                // 0.7 rad per try; the radius is 3.5 m plus 5.5 m times the draw.
                float ang = (i + _mRng.Next()) * MathF.Tau / Math.Max(1, of) + k * 0.7f;
                float r = 3.5f + _mRng.Next() * 5.5f;
                float x = centre.X + MathF.Cos(ang) * r;
                float z = centre.Z + MathF.Sin(ang) * r;
                if (pass == 0)
                {
                    // Pass 0: open ground within 3 m of the centre's height.
                    if (OpenGround(x, z, out var open) && MathF.Abs(open.Y - centre.Y) < 3f && Free(open)) return open;
                }
                else if (pass == 1)
                {
                    // Pass 1: bare ground within 3 m of the centre's height, with a clear body
                    // column and line of sight at 1.2 m.
                    if (!BareGround(x, z, out float y) || MathF.Abs(y - centre.Y) > 3f) continue;
                    var bare = new Vector3(x, y, z);
                    if (!World.MeshBlocks(bare, y + 0.25f, y + 1.8f, 0.6f) && !BoxBlocks(bare, y + 0.25f, y + 1.8f, 0.6f) && Free(bare)
                        && World.LineOfSight(centre + new Vector3(0f, 1.2f, 0f), bare + new Vector3(0f, 1.2f, 0f), 0u))
                        return bare;
                }
                else
                {
                    // Pass 2: any spot to stand on near the centre's height.
                    if (StandSpot(x, z, centre.Y) is Vector3 stand && Free(stand)) return stand;
                }
            }
        }
        // The fallback does not check taken spots: guard i of of sits on a 2.5 m ring at angle
        // i·2π/of, so i 1 of 4 is 2.5 m along +Z. Its height is the ground probed from 1.5 m above
        // the centre, but never below the centre minus 1 m.
        float fallback = i * MathF.Tau / Math.Max(1, of);
        var spot = centre + new Vector3(MathF.Cos(fallback) * 2.5f, 0f, MathF.Sin(fallback) * 2.5f);
        spot.Y = MathF.Max(World.GroundHeight(spot.X, spot.Z, 0.4f, centre.Y + 1.5f, _probe), centre.Y - 1f);
        return spot;
    }

    void MissionRemoveGuards(string id)
    {
        // Does nothing when the thing has no guards entry.
        if (_mThings.Remove(id + ".guards", out var guards))
            foreach (var g in guards.Npcs) RemoveMissionNpc(g);
    }

    void JunkClear()
    {
        // Each wreck's world object is removed by its id before the crane, wreck, group and
        // box-position tables are emptied.
        foreach (var v in _wrecks.Keys) World.RemoveEntity(v.Obj.Id);
        _cranes.Clear();
        _wrecks.Clear();
        _wreckGroups.Clear();
        _wreckBoxAt.Clear();
    }
}
