namespace DorviTec.Server;

internal static class MissionDefaults
{
    /// <summary>Makes the mission folder when it is missing; it starts empty unless it already holds files.</summary>
    public static void Restore(string dir)
    {
        try
        {
            // An existing folder is left exactly as it is. A failure only warns, so startup
            // carries on.
            if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); Log.Info($"missions: no missions folder: {dir} made (empty: put mission files there)"); }
        }
        catch (Exception ex) { Log.Warn($"missions: {ex.Message}"); }
    }
}
