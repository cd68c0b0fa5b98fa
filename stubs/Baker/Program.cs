// Stand-in for the game client run headless as the collision baker: RoyaleServer starts it (ROYALE_BAKER) as
// `<exe> --headless [--path <project>] -- --bake <full map path>` when a file map's `.col` sidecar is missing or
// stale (GameServer.BansAndBradley.cs, AutoBakeIfNeeded), and judges success only by the sidecar being current afterwards.
// It writes `<map>.col` through the library's own PrefabColliders, stamped with the map's hash, holding the map's
// own placed objects (MapObjectSet.AddToBake). Rust's prefab meshes, doors and ladders come from the game's
// assets, which only the real client has, so this bake holds none of them, and it leaves a `.pop` file as it is.
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Stubs;

public static class Program
{
    /// <summary>Bakes the map named after --bake; the other options of the game build are accepted and ignored.</summary>
    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--bake");
        if (at < 0 || at + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: Baker [--headless] [--path <project>] -- --bake <map>");
            return 2;
        }
        string mapPath = Path.GetFullPath(args[at + 1]);
        try
        {
            // Prefab names aren't needed: nothing here is looked up by prefab.
            GameMap map = GameMap.Load(mapPath, null);
            var col = new PrefabColliders { MapHash = map.Hash };
            map.Objects?.AddToBake(col);
            string sidecar = PrefabColliders.SidecarOf(mapPath);
            col.Save(sidecar);
            Console.WriteLine($"baked {Path.GetFileName(sidecar)}: {col.Summary}, {col.MapObjectsBaked} map objects");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("bake failed: " + e.Message);
            return 1;
        }
    }
}
