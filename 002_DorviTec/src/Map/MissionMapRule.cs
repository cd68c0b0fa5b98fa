/*
 * Decides whether a mission's JSON can run on a given map and server. Missing walks every node
 * under stages and, by the keys it finds, collects one message for each monument, spawn, shop,
 * excavator, railway, underground station or lab that the map or the Options lack. HostProblem
 * applies this to all missions or only the asked id. It returns null as soon as one mission needs
 * nothing, and otherwise joins every reason into one message. HasMonument matches a name fragment
 * against the map's monuments and monument prefab paths, and MonumentWord turns a name into the
 * wording of those messages.
 */
using System.Text.Json.Nodes;

namespace DorviTec.Map;

/// <summary>
/// Whether a mission can run on a map. A mission names monuments and other
/// things on the map, and a map without them has nothing to run it on.
/// </summary>
public static class MissionMapRule
{
    /// <summary>
    /// The fields default to true and the Bradley check to none, so calling without Options assumes
    /// shops, vehicles and a collision file are all present.
    /// </summary>
    public sealed class Options
    {
        /// <summary>The problem with spawning the mission's Bradley, or null when there is none.</summary>
        public System.Func<string> BradleyProblem;
        /// <summary>Whether the server has shops and vehicles turned on.</summary>
        public bool Shops = true, Vehicles = true;
        /// <summary>Whether the map has a collision file (.col).</summary>
        public bool HasCollision = true;
    }

    /// <summary>Why none of the host's missions can run on the map, or null when one can.</summary>
    public static string HostProblem(System.Collections.Generic.IReadOnlyList<JsonObject> missions,
        string asked, GameMap map, Options opt = null)
    {
        if (missions == null || missions.Count == 0)
        {
            return "No mission files: put missions in the server's missions folder.";
        }
        // An empty asked means every mission; otherwise the id is matched ignoring case.
        var list = string.IsNullOrEmpty(asked) ? missions.ToList()
            : missions.Where(m => string.Equals((string)m["id"], asked, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (list.Count == 0)
        {
            // The message lists the ids that are there to choose from.
            return $"There is no mission \"{asked}\" in the server's missions folder ({
                string.Join(", ", missions.Select(m => (string)m["id"]))}).";
        }
        var why = new System.Collections.Generic.List<string>();
        foreach (var m in list)
        {
            var miss = Missing(m, map, opt);
            if (miss.Count == 0)
            {
                // One runnable mission is enough for the host.
                return null;
            }
            // Each reason is labeled with the mission's name, or with its id when it has no name.
            why.Add(($"{(string)m["name"] ?? (string)m["id"]}: " +
                string.Join(", ", miss)));
        }
        // The singular wording is used when exactly one mission was checked.
        return (list.Count == 1 ? "The mission cannot run on this map. " : "None of the missions can run on this map. ") +
            string.Join("; ", why) +
            ". Host a generated Rust map (the game makes one with what the mission needs) or choose a map that has it.";
    }

    public static bool HasMonument(GameMap map, string text)
    {
        // Matching is by substring ignoring case, so oilrig finds both oilrig_1 and oilrig_2.
        foreach (var m in map.Monuments)
        {
            if ((m.Name ?? "").Contains(text, System.StringComparison.OrdinalIgnoreCase) ||
                (m.Path ?? "").Contains(text, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // Prefabs are searched too, by the file name of any path under /monument/.
        foreach (var p in map.Prefabs)
        {
            if (p.Path != null && p.Path.Contains("/monument/") &&
                System.IO.Path.GetFileNameWithoutExtension(p.Path).Contains(text, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The monument word for the message: oilrig_1 and oilrig_2 are both "oil rig".</summary>
    public static string MonumentWord(string name)
    {
        // For example, oilrig_2 gives oil rig, and a name like harbor_1 gives harbor 1.
        return name.Contains("oilrig", System.StringComparison.OrdinalIgnoreCase) ? "oil rig"
            : name.Contains("launch", System.StringComparison.OrdinalIgnoreCase) ? "launch site"
            : name.Replace('_', ' ').Trim();
    }

    /// <summary>A word from the world, not a mission control word: it names an oil rig or has an underscore.</summary>
    public static bool LooksLikeMonument(string s)
    {
        // Unlike HasMonument, this check is case-sensitive, and any string with an underscore
        // counts.
        return s.Contains("oilrig") || s.Contains('_');
    }

    /// <summary>What the mission needs that the map or the server does not have.</summary>
    public static System.Collections.Generic.List<string> Missing(JsonObject mission, GameMap map, Options opt = null)
    {
        opt ??= new Options();
        var res = new System.Collections.Generic.List<string>();
        // aim visits objects and arrays depth-first, collecting messages through Add.
        void aim(JsonNode n)
        {
            if (n is JsonObject o)
            {
                // Monument values that start with $ are not checked against the map.
                if (o["monument"] is JsonValue mv && mv.TryGetValue(out string w) && !w.StartsWith("$"))
                {
                    // unit tells apart a monument that is absent from the map and one that is
                    // present but unusable without collision.
                    if (!HasCollision(w))
                    {
                        Add(unit(w));
                    }
                }
                // A set with a pick list counts only when every entry looks like a monument and
                // none is usable, so one usable entry is enough. The message words the first
                // entry: pick [oilrig_1, oilrig_2] on a map with neither gives "the map has no oil
                // rig".
                if (o["set"] != null && o["pick"] is System.Text.Json.Nodes.JsonArray p && p.Count > 0 &&
                    p.All(v => v is System.Text.Json.Nodes.JsonValue kv && kv.TryGetValue(out string s) && LooksLikeMonument(s) && !HasCollision(s)))
                {
                    Add(p.Any(v => HasMonument(map, (string)v)) ? "the map has no collision file (.col) for its " + MonumentWord((string)p[0])
                        : "the map has no " + MonumentWord((string)p[0]));
                }
                if (o["spawn"] is JsonValue s2 && s2.TryGetValue(out string kind))
                {
                    // Only a Bradley without its own at position needs the launch site, and
                    // BradleyProblem is asked only when the launch site exists.
                    if (kind == "bradley" && o["at"] == null)
                    {
                        if (!HasMonument(map, "launch"))
                        {
                            Add("the map has no launch site");
                        }
                        else if (opt.BradleyProblem?.Invoke() is { } why)
                        {
                            Add(why);
                        }
                    }
                    if (kind == "cargo_ship")
                    {
                        // The anchorage search starts from the origin with a fixed seed; only
                        // whether it finds one is used.
                        if (Vehicles.CargoShipData.FindAnchorage(map, System.Numerics.Vector3.Zero, new Rng(1)) == null)
                        {
                            Add("the map has no open sea deep enough for a cargo ship");
                        }
                    }
                }
                if (o["bought"] != null)
                {
                    if (!opt.Shops || !opt.Vehicles)
                    {
                        Add("shops or vehicles are turned off on this server");
                    }
                    else if (map.SafeZones.All(z => !z.Shops.Any(s => s.Item3 == DorviTec.Items.ShopKind.Boats) ||
                        !z.VehiclePads.Any(s => s.Item3 == DorviTec.Items.ShopKind.Boats)))
                    {
                        Add("the map has no fishing village with a boat vendor");
                    }
                }
                // machine, deposited, running and mining each need the excavator prefab, and then
                // a collision file.
                var mine = o["machine"] is JsonValue || o["deposited"] != null || o["running"] != null || o["mining"] != null;
                if (mine && !map.Prefabs.Any(p => p.Path != null && p.Path.EndsWith("excavator_1.prefab", System.StringComparison.OrdinalIgnoreCase)))
                {
                    Add("the map has no excavator");
                }
                else if (mine && !opt.HasCollision)
                {
                    Add("the map has no collision file (.col) for its excavator");
                }
                // A rail key or a train spawn needs at least one rail line.
                if ((o["rail"] != null || o["spawn"] is JsonValue sv2 && (string)sv2 == "train") && map.RailNet.Lines.Count == 0)
                {
                    Add("the map has no railway");
                }
                if ((o["underground"] != null || o["spawn"] is JsonValue sv3 && (string)sv3 == "station_crews"))
                {
                    if (!map.Prefabs.Any(p => p.Path != null && p.Path.Contains("/tunnel-station/", System.StringComparison.OrdinalIgnoreCase)))
                    {
                        Add("the map has no underground rail stations");
                    }
                    else if (!opt.HasCollision)
                    {
                        Add("the map has no collision file (.col) for its underground railway");
                    }
                }
                if (o["lab"] != null)
                {
                    if (!map.Prefabs.Any(p => UnderwaterLab.IsMoonPool(p.Path)))
                    {
                        Add("the map has no underwater lab");
                    }
                    else if (!opt.HasCollision)
                    {
                        Add("the map has no collision file (.col) for its underwater lab");
                    }
                }
                // Every value except points is walked, so actions and conditions are checked at
                // any depth.
                foreach (var (k, v) in o)
                {
                    if (k != "points")
                    {
                        aim(v);
                    }
                }
            }
            else if (n is System.Text.Json.Nodes.JsonArray a)
            {
                foreach (var v in a)
                {
                    aim(v);
                }
            }
        }
        aim(mission["stages"]);
        // Add keeps each message once, in the order it was found.
        void Add(string why)
        {
            if (!res.Contains(why))
            {
                res.Add(why);
            }
        }
        // The monument is on the map and a mission can run on it.
        bool HasCollision(string name)
        {
            // Only an oil rig needs the collision file here; other monuments count as usable
            // whenever they are on the map.
            return HasMonument(map, name) && (opt.HasCollision || !name.Contains("oilrig", System.StringComparison.OrdinalIgnoreCase));
        }
        string unit(string name)
        {
            return !HasMonument(map, name) ? "the map has no " + MonumentWord(name)
                : "the map has no collision file (.col) for its " + MonumentWord(name);
        }
        return res;
    }
}
