using DorviTec.Bots;
using DorviTec.Items;
using DorviTec.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace DorviTec.Server;

/// <summary>Authoritative host for maps, storms, looting and combat.</summary>
public sealed partial class GameServer : INetEventListener
{
    private void ClearBots()
    {
        foreach (var b in _bots)
        {
            var p = b.P;
            if (!Players.ContainsKey(p.Id)) continue;
            HookDisconnected(p);
            if (p.Looting != null) StopLooting(p);
            // A bot that is still alive in a match stays as a disconnected non-bot player, so its
            // body and inventory remain in the match; any other bot is removed outright.
            if (p.Alive && p.InMatch) { p.Disconnected = true; p.DisconnectedAt = Time; p.Bot = false; }
            else Players.Remove(p.Id);
        }
        var was = _bots.Count;
        _bots.Clear();
        // The shard lists are cleared too, so no shard keeps a bot that is gone.
        if (_shards != null) foreach (var sh in _shards) sh.Bots.Clear();
        if (was > 0) { RosterDirty(); Log.Info($"{was} bots removed"); }
    }

    // what the bots are doing right now, most common first - tells you where the floor is
    private string BotReport()
    {
        var by = _bots.GroupBy(b => b.Brain.Doing).OrderByDescending(g => g.Count()).Take(8)
            .Select(g => $"{g.Key} {g.Count()}");
        // plus what has happened today, because "what are they doing" is only half the question
        return string.Join(", ", by)
            + $" | totals: opened {BotBrain.Opened}, picked up {BotBrain.PickedUp}, worn {BotBrain.Worn}, mods {BotBrain.ModsOn}, dropped {BotBrain.Dropped}, healed {BotBrain.Heals}, bandaged {BotBrain.Bandaged}, ate {BotBrain.Eaten}, drank {BotBrain.Drunk}, {BotBrain.CraftReport()}, cover {BotBrain.CoversPlaced}/{BotBrain.CoverTries}, unstuck {BotBrain.Unstucks}, paths {BotNav.Searches} ({BotNav.SearchFails} failed), team revives {BotBrain.TeamRevives}, skulls fetched {BotBrain.SkullsFetched}, recalls {BotBrain.Recalls}, left safe zones {BotBrain.ZoneFlees}, {BotBrain.FloorReport()}, {BotHealthReport()}; {BotBrain.LoopReport()}; difficulty {Cfg.BotDifficulty}, {BotBrain.TierReport()}, fell back to heal {BotBrain.Retreats}, shots held (out of range) {BotBrain.HeldFire}";
    }

    /// <summary>How healthy the bots on the ground are - the average and who is hurt. If this is low before the storm does anything, the combat numbers are too harsh; if it is full, everyone heals exactly as much as they lose and nobody ever wins.</summary>
    private string BotHealthReport()
    {
        int alive = 0, low = 0, mid = 0; float sum = 0;
        foreach (var b in _bots)
        {
            var p = b.P;
            // Only bots on the ground count; anyone in the air or in a jeep is left out.
            if (!Players.ContainsKey(p.Id) || !p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Parachute or MoveMode.Freefall or MoveMode.InPlane or MoveMode.Driving) continue;
            alive++; sum += p.Health;
            if (p.Health < 50) low++; else if (p.Health < 80) mid++;
        }
        return alive == 0 ? "health: nobody on the ground" : $"health: avg {sum / alive:F0} of {alive} on the ground, under 50: {low}, 50-80: {mid}";
    }

    /// <summary>Describe the given bots, the next one round each time - so when a number turns red you can ask who is doing it and what.</summary>
    private string BotFind(string what)
    {
        var which = _bots.Where(b => Players.ContainsKey(b.P.Id) && b.Brain.Doing.Contains(what, StringComparison.OrdinalIgnoreCase)).ToList();
        if (which.Count == 0) return "no bot is " + what;
        // The counter advances on every call, so repeated calls step through the matches: with 3
        // matches, calls return 0, 1, 2, 0.
        var b = which[_botFindNext++ % which.Count];
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return $"bot #{b.P.Id} at {b.P.Move.Pos.X.ToString("F1", inv)} {b.P.Move.Pos.Y.ToString("F1", inv)} {b.P.Move.Pos.Z.ToString("F1", inv)} yaw {b.P.Yaw.ToString("F2", inv)} hp {b.P.Health:F0}: {b.Brain.Doing} ({b.P.Name})";
    }

    private string BotCraftAdmin(string[] a)
    {
        if (a.Length < 3) return BotBrain.CraftReport();
        var b = ushort.TryParse(a[2], out var id) ? _bots.FirstOrDefault(x => x.P.Id == id) : null;
        if (b == null) return "no such bot";
        var p = b.P;
        // hurt <cloth> - strip a bot of its meds, hand it cloth and wound it, so its bandage
        // crafting can be watched on its own instead of waiting for it in the middle of a match.
        var cloth = ItemDefs.Get("cloth");
        if (a.Length > 3 && a[3] == "hurt")
        {
            foreach (var d in ItemDefs.All.Where(d => d.Cat == ItemCat.Medical)) p.Inv.Take(d.Id, 100000);
            if (cloth != null) p.Inv.Take(cloth.Id, 100000);
            // Gives 12 cloth unless a count is given. Zero or a negative count leaves the bot with
            // none.
            var meds = a.Length > 4 && int.TryParse(a[4], out int k) ? k : 12;
            if (cloth != null && meds > 0) p.Inv.Give(new Item(cloth.Id, meds, 0));
            // Queued crafts, pending heals and bleeding are cleared, so only bandages it crafts
            // can change its health from 40.
            p.Crafts.Clear(); p.Health = 40; p.HealPending = 0; p.Bleeding = false;
        }
        var healing = p.Inv.AllItems().Where(i => i.Def is { Cat: ItemCat.Medical }).Sum(i => i.Amount);
        var q = string.Join("+", p.Crafts.Select(c => $"{c.Count}x{ItemDefs.Get(c.Def)?.Short}"));
        return $"bot #{p.Id} hp {p.Health:F0} meds {healing} bandages {p.Inv.Count(ItemDefs.Bandage)} cloth {(cloth == null ? 0 : p.Inv.Count(cloth.Id))} queue [{q}] alive {p.Alive}: {b.Brain.Doing}";
    }

    /// <summary>
    /// An id is tried first, then an exact name, then the first name with this prefix. A number
    /// that is not an id falls through to the name searches.
    /// </summary>
    private ServerPlayer? Find(string s)
        => ushort.TryParse(s, out var id) && Players.TryGetValue(id, out var p) ? p
        : Players.Values.FirstOrDefault(p => p.Name.Equals(s, StringComparison.OrdinalIgnoreCase))
      ?? Players.Values.FirstOrDefault(p => p.Name.StartsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Run one admin command on a client's behalf - only with the right password.</summary>
    private void OnAdmin(ServerPlayer p, string password, string command)
    {
        // The lockout is checked before the password, so a locked address gets no further guesses
        // until the wait runs out.
        if (_adminFails.Locked(p.Address, Time, out var wait))
        { Notice(p, $"Admin: too many wrong passwords - try again in {Math.Ceiling(wait):F0} s."); return; }
        // With no password configured, every attempt is refused but none counts toward the
        // lockout; a wrong password counts and also strikes the player.
        if (string.IsNullOrEmpty(Cfg.AdminPassword) || password != Cfg.AdminPassword)
        { if (!string.IsNullOrEmpty(Cfg.AdminPassword)) _adminFails.Fail(p.Address, Time); Strike(p, "bad admin password"); Notice(p, "Admin: wrong password."); return; }
        // A correct password resets this address's failure count.
        _adminFails.Success(p.Address);
        p.Admin = true;
        Log.Warn("admin command from " + p.Name + ": " + command);
        ExecCommand(command, s => Notice(p, s), network: true);
    }

    // ----- sanitation for network-sourced map specs ------------------------------------
    // Specs from clients end up in file paths, so only procedural/training specs made of
    // letters, digits, ':' and '_' or bare file names are accepted.
    private bool NetworkMapSpec(ref string spec)
    {
        // These specs may hold only letters, digits, ':' and '_', so no separator or dot can reach
        // a path.
        if (spec.StartsWith("procedural", StringComparison.OrdinalIgnoreCase) || spec.StartsWith("training", StringComparison.OrdinalIgnoreCase))
            return spec.All(c => char.IsLetterOrDigit(c) || c == ':' || c == '_');
        if (!TextGuard.BareFileName(spec)) return false;
        // a bare name that only exists in maps/ is taken from there
        if (!File.Exists(PathIn(spec)) && File.Exists(PathIn(Path.Combine("maps", spec)))) spec = Path.Combine("maps", spec);
        return true;
    }
}
