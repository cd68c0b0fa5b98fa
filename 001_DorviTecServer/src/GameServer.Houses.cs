/*
 * Decides when the shrinking zone is held still, and reports a frozen zone state to clients until
 * the plane's flight plus a grace period has passed. Builds procedural houses from block templates
 * through the Building engine, checking the ground, seating the pieces, testing that the house can
 * be walked, then scattering loot per cell. Also holds static tables of names, explosives, NPC
 * weapons, fixed offsets and mission words. Small helpers handle deck and deep-water tests,
 * surface sampling, hazard grid registration and inventory room. Ends with the bot body, which
 * exposes a server player's live state to the bot brain.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Physics;
using DorviTec.Map;
using static DorviTec.Map.Hazards;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// The plane speed is floored at 1 so the division cannot blow up; e.g. start 100 s, length
    /// 2000, speed 50 gives 100 + 40 + 300 = 440 s.
    /// </summary>
    double ZoneFrom => _planeStartTime + _planeLen / Math.Max(1f, Cfg.PlaneSpeed) + 300;
    /// <summary>
    /// Coop always holds the zone; other modes hold it only when ZoneTime is not positive and the
    /// clock is still before ZoneFrom.
    /// </summary>
    bool ZoneHeld => _zone != null && (Modes.Coop(_mode) || (_zone.ZoneTime <= 0 && Time < ZoneFrom));
    /// <summary>
    /// While held, the sent state is flattened to a stationary circle: from, current and next all
    /// match, there is no damage or shrink, and the countdown runs to ZoneFrom (0 in coop).
    /// </summary>
    ZoneState WireZone() { var s = _zone.State; if (!ZoneHeld) return s; s.Phase = -1; s.Shrinking = false; s.Final = false; s.Speed = 1; s.Dps = 0; s.NextCenter = s.CurCenter; s.NextRadius = s.CurRadius; s.FromCenter = s.CurCenter; s.FromRadius = s.CurRadius; s.SecondsToNext = Modes.Coop(_mode) ? 0 : (float)(ZoneFrom - Time); return s; }
    /// <summary>
    /// Tries up to 30 (built map) or 14 (procedural) random spots near around and builds the first
    /// that passes every check; returns false if none does.
    /// </summary>
    bool TryPlaceHouse(Rng rng, Vector2 around, float radius, int tier, float minDist = 0f)
    {
        // Built inside the Building engine: each piece gets real cell coordinates, so
        // Stability/collapse and door↔stairs↔upper-floor routing all work.
        bool gridOwn = _mapHash != "procedural";
        float roll = rng.Next();
        // Template pick odds: 40% for 0, 32% for 1, 18% for 2 and 10% for 3.
        int w = roll < 0.4f ? 0 : roll < 0.72f ? 1 : roll < 0.9f ? 2 : 3;
        var pieces = Template(w, rng, out int wide, out int deep);
        for (int i = 0; i < pieces.Count; i++)
        {
            var s = pieces[i]; if (s.T != BlockType.Stairs) continue;
            // Vector from the stairs cell towards the footprint centre; e.g. wide 3, deep 3,
            // stairs at I=0, K=1 gives (1-0, 1-1) = (1, 0).
            Vector2 cell = new Vector2((wide - 1) / 2f - s.I, (deep - 1) / 2f - s.K);
            // Stairs exactly at the centre have no direction to face, so they keep the template
            // rotation.
            if (cell.LengthSquared() < 0.0001f) continue;
            cell = Vector2.Normalize(cell);
            byte best = s.Rot; float score = float.MinValue;
            // Of the four facings, keeps the one whose entry direction has the largest dot product
            // with the inward vector.
            for (byte f = 0; f < 4; f++) { float v = Vector2.Dot(BuildGeo.StairsEntryDir(f), cell); if (v > score) { score = v; best = f; } }
            pieces[i] = s with { Rot = best };
        }
        // Cells are 3 m, so each half extent is 1.5 m per cell; e.g. wide 4, deep 2 gives halfW 6,
        // halfD 3 and halfR about 6.71.
        float halfW = wide * 1.5f, halfD = deep * 1.5f, halfR = MathF.Sqrt(halfW * halfW + halfD * halfD);
        for (int a = 0; a < (gridOwn ? 30 : 14); a++)
        {
            float th = rng.Next() * MathF.Tau;
            // The square root spreads attempts evenly over the disc's area instead of bunching
            // them near the centre, and minDist then pushes them outward.
            float dist = minDist + radius * MathF.Sqrt(rng.Next());
            var spot = around + new Vector2(MathF.Cos(th) * dist, MathF.Sin(th) * dist);
            // Rejects spots within 60 of the map edge or within halfR + 4 of a house already
            // recorded in _houseSpots.
            if (!Map.InBounds(spot.X, spot.Y, 60) || NearHouse(spot, halfR + 4f)) continue;
            // Roughly one in five used to land dead centre of an airfield or a camp, where a
            // pile of prefabs already occupies the ground; on the built map hard-avoid both
            // list-backed placements instead of fighting them after the fact.
            if (gridOwn)
            {
                bool nearMon = false;
                // Monument clearance uses 90% of the monument radius plus the house's bounding
                // radius.
                foreach (var mon in Map.Monuments) if (MathX.Dist2D(new Vector3(spot.X, 0, spot.Y), mon.Pos) < mon.Radius * .9f + halfR) { nearMon = true; break; }
                if (nearMon || HouseGroundBad(spot.X, spot.Y)) continue;
            }
            if (InSafeZoneMargin(spot, halfR)) continue;
            float baseYaw = rng.Next() * MathF.Tau;
            // Sample a 4x4 grid over the footprint: the house only goes on land that is
            // level enough, clear of prefabs and off the rail lines.
            float ymax = float.MinValue, ymin = float.MaxValue; bool bad = false;
            const int corners = 16;
            for (int c = 0; c < corners; c++)
            {
                // c % 4 and c / 4 each run 0..3; dividing by 3 and subtracting 0.5 gives
                // -0.5..0.5, so samples span -half..+half on both axes before the yaw rotation.
                var local = MathX.RotY(new Vector3(((c % 4) / 3f - .5f) * 2 * halfW, 0, ((c / 4) / 3f - .5f) * 2 * halfD), baseYaw);
                float wx = spot.X + local.X, wz = spot.Y + local.Z, g = Map.Height(wx, wz);
                ymax = MathF.Max(ymax, g); ymin = MathF.Min(ymin, g);
                if (!Map.IsLand(wx, wz) || InPrefab(new Vector3(wx, 0, wz), 1f)) bad = true;
                else if (Map.RailNet.Lines.Count > 0 && Map.RailNet.Near(new Vector3(wx, g, wz), 4.5f)) bad = true;
                else if (gridOwn && HouseGroundBad(wx, wz)) bad = true;
            }
            // Any bad sample, or more than 2.6 m between the highest and lowest sample, rejects
            // the spot.
            if (bad || ymax - ymin > 2.6f) continue;
            // The floor sits 0.2 m above the highest sample so no corner is buried, and the
            // rotated offset moves the cell grid's centre onto spot.
            var ws = new Vector3(spot.X, ymax + .2f, spot.Y) - MathX.RotY(new Vector3((wide - 1) * 1.5f, 0, (deep - 1) * 1.5f), baseYaw);
            // Counted in _housesSteep, and the loop moves on to the next spot.
            if (!DoorsReachable(pieces, ws, baseYaw)) { _housesSteep++; continue; }
            // The foundation is what seats the rest, so it is placed first with the house's
            // yaw and every other block is added to the building it creates, so the structure
            // is tracked and the floor under it cannot be built over later.
            var found = AddEntity(new NetEntity { Kind = EntKind.Building, Pos = ws, Yaw = baseYaw, Team = -1, World = true })!;
            var built = new List<SEntity> { found };
            var blds = Buildings.Buildings[found.Id];
            // Tier 2 and up is always armored; below that it is a coin flip between stone and
            // wood.
            var grade = tier >= 2 ? Grade.Armored : rng.Chance(.5f) ? Grade.Stone : Grade.Wood;
            var doors = new List<uint>();
            foreach (var s in pieces.OrderBy(p => p.K).ThenBy(p => p.I))
            {
                // Wall-like pieces are turned to face out of the house, using the template itself
                // as the occupancy test; other pieces keep their rotation.
                var protoNe = new NetEntity { Kind = EntKind.Block, Ref = blds.Id, Type = s.T, I = s.I, K = s.K, L = s.L, Grade = grade, Team = -1, World = true,
                    Rot = s.T is BlockType.Wall or BlockType.LowWall or BlockType.Window or BlockType.Doorway ? WallFacing.FacedOut((ci, ck, cl) => pieces.Any(q => q.I == ci && q.K == ck && q.L == cl), s.I, s.K, s.L, s.Rot) : s.Rot,
                    Pos = blds.ToWorld(BuildGeo.CellLocal(s.I, s.K, s.L)), Yaw = baseYaw };
                var b = AddEntity(protoNe)!;
                built.Add(b);
                if (s.T == BlockType.Doorway) doors.Add(b.Id);
            }
            // Doors go in only after every block exists; a null result adds nothing to the
            // rollback list.
            foreach (var dw in doors) { var d = AddHouseDoor(dw, grade); if (d is not null) built.Add(d); }
            // A house that cannot be walked is torn down newest first, so blocks go before their
            // foundation, and is counted in _housesSealed.
            if (!HouseWalkable(pieces, blds)) { for (int i = built.Count - 1; i >= 0; i--) DestroyEntity(built[i]); _housesSealed++; continue; }
            // Recording the spot is what lets NearHouse keep later houses away from this one.
            _houseSpots.Add((spot, halfR));
            // The highest foundation level, or 0 when the template has none.
            int roofY = pieces.Where(p => p.T == BlockType.Foundation).Select(p => p.L).DefaultIfEmpty(0).Max();
            bool openRoof = pieces.Any(p => p.T == BlockType.Floor && p.L == roofY);

            // Loot per footprint cell per floor, not per floor. One scatter across the whole
            // castle read as a cluster of drops on the far wall; spreading it out makes the
            // interior cover the same turf the ground floor used to.
            foreach (var pc in pieces.Where(p => p.T == BlockType.Foundation))
            {
                // Skips a foundation cell when any piece above it in the same column gives a
                // negative DiagonalTriangle result.
                if (pieces.Any(q => q.I == pc.I && q.K == pc.K && q.L > pc.L && BuildGeo.DiagonalTriangle(q.Rot, q.T) < 0)) continue;
                // Jittered up to 0.9 m each way and raised 2 cm so the drop does not start inside
                // the floor.
                var at = blds.ToWorld(BuildGeo.CellLocal(pc.I, pc.K, pc.L) + new Vector3(rng.Range(-0.9f, .9f), 0.02f, rng.Range(-.9f, .9f)));
                // Dividing by LootDensity shrinks the roll as density rises; below 0.12 a
                // container spawns (tier 3+: 40% elite, else military; tier 2: military; tier 1:
                // 30% military, else crate; tier 0: crate), below 0.6 a ground roll drops,
                // otherwise nothing. E.g. density 2 and a draw of 0.2 gives 0.1, a container.
                float lr = rng.Next() / Cfg.LootDensity;
                // A container that would block the way is turned into a ground scatter by lifting
                // the roll to exactly 0.12.
                if (lr < .12f && InTheWay(pieces, blds, pc.L, at)) lr = .12f;
                // Container or scatter per cell, not per house. A lockable chest standing next
                // to three crates reads as a shop's back company.
                if (lr < .12f) SpawnLootContainer(rng, at, tier >= 3 ? (rng.Chance(.4f) ? LootKind.Elite : LootKind.Military) : tier == 2 ? LootKind.Military : tier == 1 && rng.Chance(.3f) ? LootKind.Military : LootKind.Crate);
                else if (lr < .6f)
                    foreach (var li in Loot.Roll(LootKind.Ground, rng))
                        DropItem(li, at + new Vector3(rng.Range(-.4f, .4f), .3f, rng.Range(-.4f, .4f)));
            }
            return true;
        }
        return false;
    }
    static readonly string[] NameAdjectives = { "Silent", "Toxic", "Salty", "Lazy", "Angry", "Sneaky", "Crispy", "Greasy", "Lucky", "Feral",
        "Rusty","Naked","Sweaty","Drunk","Grumpy","Shady","Frosty","Dirty","Mad","Sleepy","Cursed","Based","Tiny","Big","Dark",
        "Turbo","Captain","Uncle","Lord","Doctor","Mr","Sir","Baby","Old","Ghost","Iron","Wild","Noob","Pro","Dank" };
    static readonly string[] NameNouns = { "Wolf", "Viper", "Goblin", "Potato", "Reaper", "Badger", "Raccoon", "Sniper", "Bandit", "Nomad",
        "Hermit","Roamer","Raider","Farmer","Looter","Camper","Zerg","Gremlin","Moose","Otter","Pickle","Toaster","Hatchet","Pumpkin",
        "Scrap","Sulfur","Bean","Noodle","Wizard","Shark","Crow","Mantis","Biscuit","Waffle","Taco","Kebab","Hobo","Goose","Yeti",
        "Panda","Ferret","Hornet","Rocket","Bolty","Tommy","Spoon","Wrench","Cobra" };
    static readonly string[] NameSolo = { "kev","dazza","mikey","jonno","shaz","bazza","tommo","lex","nico","sven","ivan","pavel",
        "luca","matteo","yuki","hiro","diego","rafa","omar","zane","kai","finn","josh","ben","sam","max","leo","ash","jake","ryan",
        "liam","noah","emma","mia","zoe","chloe","anya","katya","freya","ruby" };
    static readonly string[] NameTags = { "NZ", "AU", "UK", "EU", "TTV", "FaZe", "KOS", "RIP", "OG", "GG", "404", "AFK", "WTF", "LOL", "TNT", "C4", "AK", "M2" };
    /// <summary>
    /// Case-insensitive, so "Wolf" and "wolf" count as the same name.
    /// </summary>
    bool NameTaken(string n) => Players.Values.Any(q => q.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
    static readonly string[] BotNames = { "Sparky", "Rusty", "Gravel", "Scrap", "Tinker", "Bolt", "Flint", "Rivet", "Ash", "Cinder", "Hatchet", "Pebble", "Ember", "Static", "Wrench", "Copper", "Nails", "Grit", "Torch", "Dusty" };
    static readonly int[] BotsArmedAt = { 30, 60, 90, 120, 150, 180, 240, 300, 420, 600 };

    /// <summary>
    /// One shared client with a 10 s timeout serves every request.
    /// </summary>
    static readonly HttpClient BanHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly ExplosiveDef BradleyShell = new() { Radius = 8f, MinRadius = 2f, DamageTypes = BradleyData.ShellDamage };
    static readonly ExplosiveDef BradleyDeathBlast = new() { PlayerDamage = 120, Radius = 11f, MinRadius = 3f, BuildingDamage = 0 };
    /// <summary>
    /// 4 ms expressed in Stopwatch ticks; at a frequency of 10,000,000 ticks per second this is
    /// 40,000.
    /// </summary>
    static readonly long CullBudgetTicks = (long)(0.004 * Stopwatch.Frequency);
    static readonly string[][] NpcGuns =
    {
        new[] { "rifle.lr300", "rifle.ak", "pistol.m92" },
        new[] { "rifle.m39" },
        new[] { "lmg.m249", "shotgun.spas12", "rifle.lr300" },
        new[] { "pistol.m92" },
        new[] { "rifle.semiauto" },
        new[] { "chainsaw", "machete" },
        new[] { "pitchfork", "sickle", "bone.club" },
    };
    static readonly Item KickItem = new() { DefId = 19, Amount = 1 };
    static readonly Vector3[] HangarSnowmobiles = { new(39.12f, 1.505f, -6.453f), new(24.12f, 1.505f, -6.453f) };
    /// <summary>
    /// The quaternion (0, 1, 0, 0) is a half turn about the Y axis.
    /// </summary>
    static readonly Quaternion HangarFacing = new(0f, 1f, 0f, 0f);
    static readonly string[] MissionConditionsVehicles = { "vehicle", "driving", "lifted", "shredded" };
    static readonly ExplosiveDef SatelliteBlast = new() { PlayerDamage = 120, Radius = 16f, MinRadius = 4f, BuildingDamage = 0 };
    static readonly Vector3[] DishLocal = { new(56.25f, 6.03f, 7.06f), new(-54.75f, 5.92f, 7.06f), new(-12.68f, 5.41f, -42.55f) };
    static readonly Vector3[] RustStationNpc = { new(12.07f, 1.6f, -38.05f), new(29.45f, 1.6f, -44.64f), new(18.44f, 1.6f, -30.69f), new(11.08f, 1.6f, -45.57f) };
    static readonly Vector3[] RustStationStrip =
    {
        new(10.42f, 1.63f, 53.44f), new(10.23f, 1.63f, 61.64f), new(-0.3f, 1.63f, 61.25f), new(-0.49f, 1.63f, 69.45f),
        new(-0.49f, 1.63f, 41.15f), new(-0.68f, 1.63f, 49.35f), new(0.06f, 1.63f, -7.45f), new(-0.13f, 1.63f, 0.75f),
        new(0.11f, 1.63f, -72.38f), new(-0.08f, 1.63f, -64.18f),
    };
    static readonly Vector3[] RustStraightA =
    {
        new(7.84f, 0.13f, 32.43f), new(7.65f, 0.13f, 40.63f), new(-7.62f, 0.13f, -22.25f), new(-7.43f, 0.13f, -30.45f),
        new(7.7f, 0.13f, -38.49f), new(7.51f, 0.13f, -30.29f), new(-0.21f, 0.13f, -26.6f), new(-0.02f, 0.13f, -34.8f),
        new(-0.21f, 0.13f, 33.6f), new(-0.02f, 0.13f, 25.4f),
    };
    static readonly Vector3[] RustStraightC =
    {
        new(0.28f, 0.13f, -46.78f), new(0.09f, 0.13f, -38.58f), new(8.26f, 0.13f, -48.67f), new(8.07f, 0.13f, -40.47f),
        new(0.22f, 0.13f, -15.44f), new(0.03f, 0.13f, -7.24f), new(0.51f, 0.13f, -1.54f), new(0.32f, 0.13f, 6.66f),
        new(0.51f, 0.13f, 26.4f), new(0.32f, 0.13f, 34.6f), new(-8.05f, 0.13f, 23.73f), new(-8.24f, 0.13f, 31.93f),
        new(8.61f, 0.13f, 25.94f), new(8.42f, 0.13f, 34.14f),
    };
    static readonly string[] MissionActionsExcavators = { "scatter" };
    static readonly string[] MissionConditionsExcavators = { "deposited", "running", "mining", "vehicle" };
    /// <summary>
    /// Mission JSON may contain comments and trailing commas.
    /// </summary>
    static readonly JsonSerializerOptions MissionJson = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>
    /// Sets give fast membership tests, and repeated words collapse into one entry.
    /// </summary>
    static readonly HashSet<string> MissionActions = new(MissionFiles.ActionWords);
    static readonly HashSet<string> MissionConditions = new(MissionFiles.ConditionWords);
    static readonly string[] VideoSources = { ".mp4", ".mov", ".webm", ".mkv", ".avi", ".m4v" };
    static readonly ExplosiveDef HeliRocket = new() { PlayerDamage = 28, Radius = 5f, MinRadius = 1.2f, BuildingDamage = 0 };
    static readonly ExplosiveDef HeliDeathBlast = new() { PlayerDamage = 110, Radius = 10f, MinRadius = 3f, BuildingDamage = 0 };
    static readonly string[] StageNames = { "match", "plugins+misc", "scientists", "players", "projectiles", "objects", "entities", "animals", "record", "map+video", "send", "periodic", "bots" };
    static readonly Item FistItem = new() { DefId = 0, Amount = 1 };
    /// <summary>
    /// Comma-separated list from the environment; when the variable is unset, the list has no
    /// entries.
    /// </summary>
    static readonly string[] ForceDud = (Environment.GetEnvironmentVariable("ROYALE_FORCE_DUD") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Ranks are 1-based, and played seconds are clamped to int.MaxValue before the cast.
    /// </summary>
    static Net.Leaderboard.Row ToRow(int i, StatsEntry e) => new()
    {
        Rank = i + 1, Name = e.Name, Matches = e.Matches, Wins = e.Wins, Kills = e.Kills, PlayerKills = e.PlayerKills,
        Deaths = e.Deaths, Headshots = e.Headshots, Seconds = (int)Math.Min(e.SecondsPlayed, int.MaxValue),
        Damage = (float)e.Damage, Longest = (float)e.LongestKill
    };
    /// <summary>
    /// Null or empty values are ignored; banning the same value again replaces its note.
    /// </summary>
    void Ban(string v, string kind, string note) { if (!string.IsNullOrEmpty(v)) { _bans.Add(v); _banNotes[v] = kind + " | " + note; } }

    /// <summary>
    /// Counts only buildings players placed (not world-spawned) that still own at least one block.
    /// </summary>
    bool HasPlayerBlocks(BuildingInfo b) => !b.World && Buildings.BlocksOf.TryGetValue(b.Id, out var blocks) && blocks.Count > 0;

    // A deck a few metres above the sea: hit from above, not terrain.
    bool DeckAt(float x, float z, float sea, out float y)
    {
        // The ray starts 40 m above the sea and is 60 m long, so it reaches 20 m below. Only a
        // non-terrain hit between 0.3 and 9 m above the sea counts, and y is float.MinValue on a
        // miss.
        var hit = World.Raycast(new Vector3(x, sea + 40f, z), -Vector3.UnitY, 60f, ColLayer.Terrain | ColLayer.Static, 0, false);
        y = hit.Hit ? hit.Point.Y : float.MinValue;
        return hit.Hit && !hit.Terrain && y > sea + .3f && y < sea + 9f;
    }

    bool DeepOpenWater(float x, float z)
    {
        float water = Map.WaterLevel(x, z);
        // A float.MinValue level means no water here; anything shallower than 4 m over the terrain
        // is also rejected.
        if (water <= float.MinValue || water - Map.Height(x, z) < 4f) return false;
        var hit = World.Raycast(new Vector3(x, water + 30f, z), -Vector3.UnitY, 31f, ColLayer.Terrain | ColLayer.Static, 0, false);
        // The ray reaches 1 m below the surface, so the water is open only if it hits nothing,
        // hits terrain, or hits static geometry at least 0.2 m under the surface.
        return !hit.Hit || hit.Terrain || hit.Point.Y < water - .2f;
    }

    /// <summary>
    /// Lazy: lines are read as the caller iterates, and the caller still owns and disposes the
    /// reader.
    /// </summary>
    internal static IEnumerable<string> ReadLines(StreamReader r)
    {
        string line;
        while ((line = r.ReadLine()) != null) yield return line;
    }

    bool NameInUse(string n) => Players.Values.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Registers the volume in every grid cell its square reach overlaps; e.g. with a 3 m reach at
    /// X = 10 and a cell size of 8, columns floor(7/8) = 0 to floor(13/8) = 1 are both filled.
    /// </summary>
    void AddHazard(Vol v, ref int wires, ref int cacti)
    {
        float reach = v.Reach;
        for (int cx = (int)MathF.Floor((v.C.X - reach) / HazardCell); cx <= (int)MathF.Floor((v.C.X + reach) / HazardCell); cx++)
            for (int cz = (int)MathF.Floor((v.C.Z - reach) / HazardCell); cz <= (int)MathF.Floor((v.C.Z + reach) / HazardCell); cz++)
            {
                if (!_hazGrid.TryGetValue((cx, cz), out var list)) _hazGrid[(cx, cz)] = list = new List<Vol>();
                list.Add(v);
            }
        // Any kind other than Wire is tallied as a cactus.
        if (v.Kind == Kind.Wire) wires++;
        else cacti++;
    }

    /// <summary>
    /// A disconnected player keeps their slot until ReconnectGrace seconds have passed.
    /// </summary>
    bool ReconnectLapsed(ServerPlayer p) => p.Disconnected && Time - p.DisconnectedAt > Cfg.ReconnectGrace;

    float SurfaceAt(float x, float z, float top, out bool wet)
    {
        // Casts down 400 m against every layer and falls back to the heightmap when nothing is
        // hit.
        var hit = World.Raycast(new Vector3(x, top, z), -Vector3.UnitY, 400f, ColLayer.All, 0, false);
        float ground = hit.Hit ? hit.Point.Y : Map.Height(x, z);
        float water = Map.WaterLevel(x, z);
        // When water stands above the ground, the water level is returned and wet is set.
        wet = water > float.MinValue && water > ground;
        return wet ? water : ground;
    }

    bool LevelAround(float x, float z, float y, float top)
    {
        // 16 samples on rings of 2.5 and 5 m at 45° steps; any one more than 0.5 m from y fails
        // the test.
        foreach (float r in new[] { 2.5f, 5f })
            for (int i = 0; i < 8; i++)
            {
                float th = i * MathF.PI / 4f;
                if (MathF.Abs(SurfaceAt(x + MathF.Cos(th) * r, z + MathF.Sin(th) * r, top, out _) - y) > 0.5f) return false;
            }
        return true;
    }

    internal static bool HasRoom(ItemContainer c, ushort def, int amount)
    {
        // An unknown definition is treated as a stack of 1.
        int max = ItemDefs.Get(def)?.MaxStack ?? 1;
        int room = 0;
        // Slots below index 6 are not counted. An empty slot gives a full stack and a matching
        // stack gives its remaining space; e.g. max 100 with one stack of 60 and one empty slot
        // gives 40 + 100 = 140.
        for (int i = 6; i < c.Size; i++)
            room += c[i] is null ? max : c[i].DefId == def ? max - c[i].Amount : 0;
        return room >= amount;
    }

    static readonly float[] RangeDistances = { 10, 25, 50, 75, 100, 150, 200 };
    static readonly ExplosiveDef MinicopterBlast = new() { PlayerDamage = 150, Radius = 7f, MinRadius = 2.5f, BuildingDamage = 0 };
    static readonly string[] SciGuns = { "smg.mp5", "rifle.semiauto", "pistol.semiauto", "smg.2", "shotgun.pump" };

    /// <summary>
    /// Per-bot bundle that ties a server player to its body, brain, shard, latest input command
    /// with its sequence number, and a list of pending actions.
    /// </summary>
    sealed class SimBot
    {
        public ServerPlayer P;
        public ServerBotBody Body;
        public BotBrain Brain;
        public int Shard;
        public InputCmd Cmd;
        public bool HasCmd;
        public uint Seq;
        public readonly List<Action> Requests = new();
    }

    sealed partial class ServerBotBody : BotBody
    {
        readonly GameServer _g;
        readonly SimBot _sb;
        ServerPlayer P => _sb.P;
        public ServerBotBody(GameServer g, SimBot sb) { _g = g; _sb = sb; }
        /// <summary>
        /// Queues the action on the bot's Requests list instead of running it now.
        /// </summary>
        void Q(Action a) => _sb.Requests.Add(a);

        public override GameMap Map => _g.Map;
        public override ColliderWorld World => _g.World;
        public override double Clock => _g.Time;
        public override MatchInfo Match => _g._botMatch;
        /// <summary>
        /// Seconds since the plane started, in the bot's float clock.
        /// </summary>
        public override float PlaneTime => (float)(_g.Time - _g._planeStartTime);
        public override ushort MyId => P.Id;
        public override int Team => P.Team;
        public override bool Joined => true;
        public override MoveState Self => P.Move;
        public override Vector3 Eye => P.Eye;
        public override float Health => P.Health;
        public override float HealPending => P.HealPending;
        public override float Calories => P.Calories;
        public override float Hydration => P.Hydration;
        public override bool Bleeding => P.Bleeding;
        public override int ActiveSlot => P.ActiveSlot;
        /// <summary>
        /// Seconds left on the reload, clamped at 0; e.g. end 12.5 and SimTime 12 gives 0.5.
        /// Returns 0 when no reload end is set.
        /// </summary>
        public override float ReloadLeft => P.ReloadEnd > 0 ? (float)Math.Max(0, P.ReloadEnd - P.SimTime) : 0f;
        /// <summary>
        /// True for as long as a use end time is set.
        /// </summary>
        public override bool Using => P.UseEnd > 0;
        public override int CraftQueued => P.Crafts.Count;
        public override Item[] Main => P.Inv.Main.Slots;
    }
}
