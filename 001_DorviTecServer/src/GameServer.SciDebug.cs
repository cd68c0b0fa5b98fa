/*
 * Yields one report line per living scientist, judging from the monument around its home whether
 * it sits in a lab, on an open spot, on a good spot or on a spot with a problem, and where it
 * could be shot from. After the scientists it yields one line of search counters for each cached
 * reach entry.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Animals;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer
{
    /// <summary>Every scientist and where it thinks it is, with how well it could be killed from there.</summary>
    public IEnumerable<string> SciReport()
    {
        var inv = CultureInfo.InvariantCulture;
        // Iterates a copied list, so this lazy report walks the scientists present when the loop
        // starts.
        foreach (var s in _scientists.ToList())
        {
            Vector3 home = s.Home;
            if (!s.P.Alive) continue;
            var m = SciMonument(home);
            // With no monument found, or no prefab collision loaded, the scientist is reported as
            // "open" and nothing further is checked.
            if (m == null || _prefabCol == null) { yield return string.Create(inv, $"sci #{s.P.Id} {home.X:F1} {home.Y:F1} {home.Z:F1} - open"); continue; }
            var reach = MonumentReach(m.Pos, m.Radius);
            // Underwater monuments and indoor mission spots count as a lab, so both the spot check
            // and the shot search are skipped.
            bool indoors = m.Name.Contains("underwater", StringComparison.OrdinalIgnoreCase) || MissionIndoors(home);
            string? problem = indoors ? null : SciSpotProblem(reach, home);
            // A shot position is searched for only when the spot has no problem.
            Vector3? spot = !indoors && problem == null ? reach.ShotFrom(home, 3f, 60f, 300) : null;
            string verdict = indoors ? "lab" : problem == null ? "ok" : "BAD (" + problem + ")";
            yield return string.Create(inv, $"sci #{s.P.Id} {home.X:F1} {home.Y:F1} {home.Z:F1} {Path.GetFileNameWithoutExtension(m.Name)} {verdict}" +
                $"{(spot.HasValue ? string.Create(inv, $" shot-from {spot.Value.X:F1} {spot.Value.Y:F1} {spot.Value.Z:F1} ({Vector3.Distance(spot.Value, home):F1} m)") : "")}");
        }
        foreach (var (name, reach) in _reach)
            yield return $"reach {name}: {reach.Searches} searches, {reach.Visited} cells looked at, {reach.Cells.Count} known connected, {reach.Ms:F0} ms";
    }
}
