/*
 * Places the things a mission's stages ask for, by kind: scientists, the Bradley, a patrol
 * helicopter, a cargo ship, a barricade, a crate or a loose item. MissionSpawn builds a
 * MissionThing, puts the world object in place, adds its map marker when asked, and records it in
 * _mThings through MissionMerge. Scientists go through SpawnMissionScientists and AddScientist;
 * the second takes a player id and adds a Scientist to _scientists. A Chinook drop needs three
 * calls in order: MissionCh47 launches the flight and keeps the drop spec, MissionCh47Arrived
 * marks it unloading, and MissionCh47Unload puts the scientists on the ground and clears the spec.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

/// <summary>
/// Mission spawning: the things a mission's stages place, the scientists, and the Chinook that
/// drops them.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>Spawn one thing by kind, with its properties, and put it in the registry.</summary>
    private void MissionSpawn(string what, JsonObject o)
    {
        // With no id, the kind plus the current registry size is used, so the fourth thing
        // registered with no id, a crate, gets "crate3"; an id already in the registry is
        // overwritten at the end.
        string id = (string)o["id"] ?? (what + _mThings.Count);
        var t = new MissionThing { Id = id, Kind = what, Spec = o, Seen = true };
        switch (what)
        {
            case "scientist":
            {
                // a garrison: count identical scientists around the same spot
                SpawnMissionScientists(t, o, o["at"]);
                if (o["respawn"] is JsonObject rs)
                {
                    t.Respawn = rs;
                    // The respawn stage is the index of the stage whose id matches `while`, or the
                    // current stage when there is no `while`; FindIndex gives -1 when no stage has
                    // that id.
                    t.RespawnStage = rs["while"] is JsonValue wv
                        ? _mission["stages"].AsArray().ToList().FindIndex(s => (string)s?["id"] == (string)wv)
                        : _mStage;
                    if (rs["until"] is JsonValue ru)
                        t.RespawnUntil = _mission["stages"].AsArray().ToList().FindIndex(s => (string)s?["id"] == (string)ru);
                }
                if (o["marker"] is JsonValue mv)
                {
                    // Any earlier marker for this id is removed first, so spawning the same
                    // garrison again leaves one marker; its position falls back to the origin when
                    // ThingPos finds nothing.
                    _mMarkers.RemoveAll(m => m.Id == "of:" + id);
                    _mMarkers.Add(new MissionMarker
                    {
                        Id = "of:" + id, Label = (string)mv, At = new JsonObject { ["entity"] = id },
                        Stage = _mStage, Keep = (bool?)o["keep"] ?? false,
                        Pos = ThingPos(id) ?? default(Vector3)
                    });
                }
                break;
            }
            case "bradley":
            {
                // The current Bradley is removed only when a place is given; it is placed there
                // only if the 90 m ring yields at least three points.
                if (o["at"] != null && PlaceOf(o["at"], true) is Vector3 pos)
                {
                    RemoveBradley();
                    var fit = BradleyPatrol.Ring(Map, World, pos, 90f, _bradScratch);
                    if (fit.Count >= 3) PlaceBradley(fit, "the mission's place");
                }
                // Reached both when no place was given and when the ring had too few points.
                if (_bradley == null)
                {
                    // no place of its own, or none it fits on: the launch site's ring
                    SpawnBradley(true);
                }
                t.Seen = _bradley != null;
                // With no Bradley the mission ends as failed and the thing is never registered.
                if (_bradley == null)
                {
                    Log.Warn($"mission {_missionId}: the Bradley has no ground to drive on (no launch site, or none it fits on)");
                    MissionEnd(false, "The Bradley could not be placed on this map: its launch site has no ground it can drive on.");
                    return;
                }
                if (o["marker"] is JsonValue bv) _mMarkers.Add(new MissionMarker
                {
                    Id = "of:" + id, Label = (string)bv, At = new JsonObject { ["entity"] = id },
                    Stage = _mStage, Keep = (bool?)o["keep"] ?? false, Pos = _bradley.Pos
                });
                break;
            }
            case "patrol_heli":
            {
                // No `at` means the centre the players are around.
                Vector3? h0 = PlaceOf(o["at"], false) ?? PlaceOf(new JsonObject { ["players"] = "centre" }, false);
                // Both the asked place and the players' centre failed: the helicopter is skipped
                // and nothing is registered.
                if (h0 is not Vector3 hp) { Log.Warn($"mission {_missionId}: the helicopter {id} has no place"); return; }
                SpawnPatrolHeli(hp, (float?)o["health"] ?? 0f);
                if (o["marker"] is JsonValue pv) _mMarkers.Add(new MissionMarker
                {
                    Id = "of:" + id, Label = (string)pv, At = new JsonObject { ["entity"] = id },
                    Stage = _mStage, Keep = (bool?)o["keep"] ?? false, Pos = _heli?.Pos ?? default
                });
                break;
            }
            case "cargo_ship":
            {
                // The ship anchors in deep water, as near as it can to `at` (or the players' centre)
                Vector3 prefer = PlaceOf(o["at"], false) is Vector3 p0 ? p0
                    : PlaceOf(new JsonObject { ["players"] = "centre" }, false) is Vector3 c0 ? c0 : Vector3.Zero;
                // A hull qualifies only if it is a cargo ship, no mission thing already holds it,
                // and it floats at its present position and yaw.
                SVehicle? reused = _vehicles.FirstOrDefault(v => v.Def.Type == VehicleType.CargoShip
                    && !_mThings.Values.Any(x => x.Ship == v) && CargoShipData.Floats(Map, v.State.Pos, v.State.Yaw));
                if (reused != null)
                {
                    // one already afloat, and no other mission thing's, becomes the mission's
                    // rather than a second hull
                    CargoAdopt(reused);
                    t.Ship = reused;
                    CargoHorn(reused);
                    Log.Game($"mission {_missionId}: the cargo ship already afloat ({reused.Obj.Id}) is the mission's");
                }
                else if (CargoShipData.FindAnchorage(Map, prefer, _mRng) is (Vector3 at, float yaw))
                    t.Ship = SpawnCargoShip(at, yaw);
                else { Log.Warn($"mission {_missionId}: no deep water for the cargo ship {id}"); return; }
                Vector3 ship = t.Ship.State.Pos;
                if (o["marker"] is JsonValue sv) _mMarkers.Add(new MissionMarker
                {
                    Id = "of:" + id, Label = (string)sv, At = new JsonObject { ["entity"] = id },
                    Stage = _mStage, Keep = (bool?)o["keep"] ?? false,
                    Pos = ship + new Vector3(0, 9.5f, 0)   // the bridge, above the hull
                });
                break;
            }
            case "barricade":
            {
                // a deployed barricade: the one a monument already built at the place is re-armed
                // rather than a second one placed alongside it
                ItemDef? bd = ItemDefs.Get((string?)o["item"] ?? "barricade.concrete") ?? ItemDefs.Get("barricade.concrete");
                if (bd?.Deploy == null || PlaceOf(o["at"], true) is not Vector3 bp) { Log.Warn($"mission {_missionId}: barricade {id} has no place"); return; }
                float bh = (float?)o["health"] ?? bd.Deploy.Health;
                // A NaN place yaw gives a yaw of 0.
                float byaw = float.IsNaN(_mPlaceYaw) ? 0f : _mPlaceYaw;
                if (MonumentBarricadeAt(bp) is SEntity built)
                {
                    t.Entity = built;
                    // The barricade already built keeps its spot and gets both health and maximum
                    // set to the mission's value; MarkUpdated sends the change on.
                    built.Net.Health = built.Net.MaxHealth = bh;
                    MarkUpdated(built);
                }
                else t.Entity = AddEntity(new() { Kind = EntKind.Deployable, Def = bd.Id, Pos = bp, Yaw = byaw,
                    Team = -2, Health = bh, MaxHealth = bh });
                // only explosives harm it when the mission says so
                t.ExplosiveOnly = (string)o["only"] == "explosive";
                break;
            }
            case "crate":
            {
                // a crate at the place: a locked one waits out its seconds before it opens, any
                // other kind is dropped already open. A locked crate with the highest loot rolls
                // the top tier; crates of the loot kinds already standing on its spot are removed.
                if (PlaceOf(o["at"], true) is not Vector3 cp) { Log.Warn($"mission {_missionId}: crate {id} has no place"); return; }
                string ck = (string?)o["kind"] ?? "elite";
                string cloot = (string?)o["loot"] ?? "highest";
                // With no place yaw the crate faces a random way: _mRng.Next() scaled by 2π.
                float cyaw = float.IsNaN(_mPlaceYaw) ? _mRng.Next() * MathF.PI * 2 : _mPlaceYaw;
                // "military" maps to Military and "normal" to Crate; any other kind, "locked" and
                // "elite" among them, uses Elite.
                LootKind ckind = ck switch { "military" => LootKind.Military, "normal" => LootKind.Crate, _ => LootKind.Elite };
                // A locked crate with loot "highest" rolls tier_highest, loot "second" rolls
                // tier_second for any kind, and the rest roll their loot kind; a "military" crate
                // with loot "highest" therefore rolls Military, not the top tier.
                List<Item> contents = cloot == "highest" && ck == "locked" ? Loot.RollTier("tier_highest", _mRng)
                    : cloot == "second" ? Loot.RollTier("tier_second", _mRng) : Loot.Roll(ckind, _mRng);
                // Only a locked crate clears its spot: containers found within 2 m are destroyed
                // when their loot kind is Military, Crate or Elite and they stand within 1.2 m
                // (1.44 is 1.2 squared).
                if (ck == "locked") foreach (SEntity le in EntitiesNear(cp, 2f).ToList())
                    if (le.Kind == EntKind.Container
                        && le.Kind switch { EntKind.Container => (LootKind)le.Net.Sub is LootKind.Military or LootKind.Crate or LootKind.Elite, _ => false }
                        && Vector3.DistanceSquared(le.Net.Pos, cp) < 1.44f)
                        DestroyEntity(le);
                // The container has at least 12 slots, more if the roll gave more items.
                t.Entity = CreateContainer(ckind, cp, cyaw, ck == "locked" ? "Locked crate" : "",
                    Math.Max(12, contents.Count), contents);
                if (ck == "locked")
                {
                    // A locked crate waits 60 seconds unless `seconds` says otherwise.
                    t.CrateSeconds = (double?)o["seconds"] ?? 60;
                    t.Kind = "crate";
                }
                else t.CrateOpened = true;   // dropped already opened: no timer to wait out
                break;
            }
            case "item":
            {
                // a single found item on the floor; it is not kept in the registry
                ItemDef? idef = ItemDefs.Get((string?)o["item"]);
                // An unknown item or a missing place drops nothing and logs nothing.
                if (idef == null || PlaceOf(o["at"], true) is not Vector3 ip) return;
                DropItem(new(idef.Id, (int?)o["count"] ?? 1, 0), ip + new Vector3(0, 0.4f, 0));
                return;
            }
            default:
                // Kinds not handled here go to MissionSpawnMore; false means it does not know the
                // kind, and the thing is not registered.
                if (!MissionSpawnMore(what, o, t))
                {
                    Log.Warn($"mission {_missionId}: nothing called {what} can be spawned");
                    return;
                }
                break;
        }
        // MissionMerge's result replaces any entry already under this id.
        _mThings[id] = MissionMerge(id, t, o);
    }

    /// <summary>A garrison: identical scientists, `count`, spread through the one spot.</summary>
    private void SpawnMissionScientists(MissionThing t, JsonObject o, JsonNode? place)
    {
        // `count` is kept between 1 and 40: 0 gives 1 and 100 gives 40.
        int count = Math.Clamp((int?)o["count"] ?? 1, 1, 40);
        bool heavy = (string?)o["kind"] == "heavy";
        for (int i = 0; i < count; i++)
        {
            // The place is resolved again for each scientist; if it fails partway, those already
            // added stay in t.Npcs but MissionGuards is not run.
            if (PlaceOf(place, true) is not Vector3 spot) { Log.Warn($"mission {_missionId}: {t.Id} has no place to stand"); return; }
            Vector3 at = MissionSciSpot(spot, place, t.Id);
            // Roam is `roam` if given, else 16 when `hold` is false and 5 otherwise; the ledge
            // flag is set on a deck or indoors.
            ServerPlayer sc = AddScientist(at, heavy, (string?)o["gun"],
                (float?)o["health"] ?? 0f, (float?)o["roam"] ?? ((bool?)o["hold"] == false ? 16f : 5f), _mRng,
                OnDeck(at) || MissionIndoors(at));
            MissionWear(sc, o);
            // Only the first scientist carries the `carry` items.
            if (i == 0 && o["carry"] is JsonArray carry)
                foreach (string cn in carry)
                {
                    (ItemDef? cd, int cc) = ItemSpec(cn);
                    if (cd != null) sc.Inv.Give(new(cd.Id, cc, 0));
                }
            t.Npcs.Add(sc);
            MissionNpcOptions(t, o, sc);
        }
        MissionGuards(t, o);
        t.Seen = true;
    }

    /// <summary>
    /// One hostile NPC player, a scientist, armed and dressed for its kind, on the first free id.
    /// </summary>
    private ServerPlayer AddScientist(Vector3 spot, bool heavy, string? gunName, float health, float patrol, Rng rng, bool ledge = false)
    {
        // The first id from 1 not in Players: with ids 1, 2 and 4 taken, the scientist gets 3.
        ushort pid = 1;
        while (Players.ContainsKey(pid)) pid++;
        var sc = new ServerPlayer
        {
            Id = pid, Name = heavy ? "Heavy Scientist" : "Scientist", Token = "npc:" + pid, TokenHash = "npc" + pid,
            Bot = true, Npc = true, Team = -2, InMatch = true, Ready = true, MapReady = false
        };
        sc.Move = new MoveState { Mode = MoveMode.Walk, Pos = spot, Grounded = true };
        // A health of 0 or less picks the default for the kind.
        sc.Health = health > 0f ? health : heavy ? HeavySciHealth : SciHealth;
        sc.Calories = 400f;
        sc.Hydration = 200f;
        // A named gun comes first, then the M249 for heavies or a random pick from SciGuns; a name
        // that is not found falls back to the MP5.
        ItemDef? gun = ItemDefs.Get(gunName ?? (heavy ? "lmg.m249" : SciGuns[rng.Range(0, SciGuns.Length)])) ?? ItemDefs.Get("smg.mp5");
        if (gun?.Weapon != null)
        {
            // The gun goes in the belt with a full magazine; the spare ammo is three magazines,
            // capped at one stack, so a 30-round gun gets 90 unless the stack is smaller.
            sc.Inv.Belt.Add(new Item(gun.Id, 1, gun.Weapon.MagSize));
            ushort ammo = ItemDefs.AmmoItem(gun.Weapon.Ammo);
            if (ammo != 0)
                sc.Inv.Give(new Item(ammo, Math.Min(ItemDefs.Get(ammo).MaxStack, gun.Weapon.MagSize * 3), 0));
        }
        if (heavy)
        {
            foreach (string wear in new[] { "heavy.plate.helmet", "heavy.plate.jacket", "heavy.plate.pants" })
            {
                ItemDef? wd = ItemDefs.Get(wear);
                if (wd != null) sc.Inv.Wear.Add(new Item(wd.Id, 1, 0));
            }
        }
        else
        {
            // The scientist's own hazmat suit, or the plain one when it is not defined.
            ItemDef? suit = ItemDefs.Get("hazmatsuit_scientist") ?? ItemDefs.Get("hazmatsuit");
            if (suit != null) sc.Inv.Wear.Add(new Item(suit.Id, 1, 0));
        }
        sc.ActiveSlot = 0;
        Players[pid] = sc;
        // The patrol radius is at least 2, whatever was asked.
        _scientists.Add(new Scientist { P = sc, Home = spot, Patrol = MathF.Max(2f, patrol), WanderTo = spot, Ledge = ledge });
        // The roster changed, with the new NPC in Players.
        RosterDirty();
        return sc;
    }

    /// <summary>A mission Chinook: flies to its landing spot, and drops scientists there when it has a `drop`.</summary>
    private void MissionCh47(JsonObject o)
    {
        if (PlaceOf(o["to"], true) is not Vector3 asked)
        {
            Log.Warn("mission " + _missionId + ": the Chinook has nowhere to go");
            return;
        }
        // The landing spot can differ from the place asked; the log gives the distance.
        Vector3 land = Ch47LandingSpot(asked);
        Log.Game(string.Create(CultureInfo.InvariantCulture,
            $"mission {_missionId}: the Chinook lands at {land.X:F0},{land.Y:F1},{land.Z:F0} ({MathX.Dist2D(asked, land):F0} m from the place asked for, terrain there {Map.Height(land.X, land.Z):F1})"));
        string id = (string?)o["id"] ?? "heli";
        // The flight is launched first and its fields are then set for the mission.
        Ch47Flight flight = LaunchCh47(-1, land);
        flight.Mission = true;
        flight.Land = (bool?)o["land"] ?? false;
        flight.LandAt = land;
        // The Chinook heads for a point 28 m above its landing spot; at 45 per second a 900 m
        // flight lasts 20 seconds.
        flight.To = new Vector3(land.X, land.Y + 28f, land.Z);
        flight.Duration = Vector3.Distance(flight.From, flight.To) / 45f;
        // The heading is flat: only X and Z count.
        flight.Dir = Vector3.Normalize(new Vector3(flight.To.X - flight.From.X, 0f, flight.To.Z - flight.From.Z));
        // Registered under `id`, or "heli"; a second Chinook with no id replaces the first's
        // entry.
        _mThings[id] = new MissionThing { Id = id, Kind = "heli", Heli = flight, Spec = o, Seen = true };
        if (o["drop"] is JsonObject drop)
        {
            flight.DropSpec = drop;
            // Its scientists will be registered under this id with ".drop" appended.
            flight.DropId = id + ".drop";
        }
    }

    /// <summary>The mission Chinook is over its spot: one with scientists aboard starts unloading.</summary>
    private void MissionCh47Arrived(Ch47Flight f)
    {
        if (f.DropSpec != null)
        {
            // Unloading only starts here; MissionCh47Unload places the scientists.
            f.Unloading = true;
            Announce("A Chinook is coming down with scientists aboard!");
        }
        // Set whether or not a drop is aboard.
        _mDirty = true;
    }

    /// <summary>The Chinook's scientists step off, in rows of five fanned out behind it.</summary>
    private void MissionCh47Unload(Ch47Flight f)
    {
        if (f.DropSpec != null)
        {
            var dropped = new MissionThing { Id = f.DropId, Kind = "scientist", Spec = f.DropSpec, Seen = true };
            // `count` defaults to 4 and is kept between 1 and 30.
            int count = Math.Clamp((int?)f.DropSpec["count"] ?? 4, 1, 30);
            // Heavy unless `kind` is exactly "scientist", so a drop with no kind is heavy.
            bool heavy = (string?)f.DropSpec["kind"] != "scientist";
            for (int n = 0; n < count; n++)
            {
                // Each scientist faces away from the Chinook's heading, in five columns spread
                // from -0.64 to 0.64 radians.
                float ang = MathF.Atan2(-f.Dir.Z, -f.Dir.X) + (n % 5 - 2) * 0.32f;
                // Rows are five apiece by integer division: the eighth scientist (n = 7) is in row
                // 1, at 11.2 m.
                float reach = 9f + n / 5 * 2.2f;
                Vector3? stand = null;
                // Steps 1 m closer to the landing spot each time until StandSpot finds ground or
                // the distance drops below 1 m.
                for (float r = reach; r >= 1f && stand == null; r--)
                    stand = StandSpot(f.LandAt.X + MathF.Cos(ang) * r, f.LandAt.Z + MathF.Sin(ang) * r, f.LandAt.Y);
                Vector3 at = stand ?? new Vector3(f.LandAt.X + MathF.Cos(ang) * reach, f.LandAt.Y + 2f, f.LandAt.Z + MathF.Sin(ang) * reach);
                // With no standing spot the scientist goes at full reach, on the ground or the
                // water level, whichever is higher.
                if (stand == null)
                    at.Y = MathF.Max(World.GroundHeight(at.X, at.Z, 0.4f, at.Y + 1f, _probe), Map.WaterLevel(at.X, at.Z));
                // Dropped scientists roam 10, not the garrison's 5 or 16.
                dropped.Npcs.Add(AddScientist(at, heavy, (string?)f.DropSpec["gun"], (float?)f.DropSpec["health"] ?? 0f,
                    10f, _mRng, OnDeck(at)));
            }
            _mThings[f.DropId] = dropped;
            // Clearing the spec makes a further call drop no one.
            f.DropSpec = null;
            Announce(heavy ? "Heavy scientists are on the ground!" : "Scientists are on the ground!");
        }
        _mDirty = true;
    }
}
