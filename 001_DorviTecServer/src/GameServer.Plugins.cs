using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Server.Plugins;

namespace DorviTec.Server;

public partial class GameServer
{
    /// <summary>Loads the .cs plugins from the plugins folder, and drops a plugin's chat commands,
    /// console commands and timers when it is unloaded.</summary>
    private void StartPlugins()
    {
        if (!Cfg.Plugins) return;
        string dir = Path.IsPathRooted(Cfg.PluginsFolder) ? Cfg.PluginsFolder : PathIn(Cfg.PluginsFolder);
        _plugins = new PluginManager(dir, _ => new ServerApi(this));
        // a plugin that is removed (file deleted and reloaded, or unloaded by name) leaves its chat
        // commands and timers behind, which error on every use
        _plugins.Unloading += p =>
        {
            // The keys are copied with ToList first, because removing from a dictionary while
            // enumerating it throws.
            foreach (string c in _chatCmds.Where(kv => kv.Value.Owner == p).Select(kv => kv.Key).ToList()) _chatCmds.Remove(c);
            foreach (string c in _consoleCmds.Where(kv => kv.Value.Owner == p).Select(kv => kv.Key).ToList()) _consoleCmds.Remove(c);
            _timers.RemoveAll(t => t.Owner == p);
        };
        _plugins.LoadAll();
    }
    /// <summary>Fires the plugin timers and the once-a-second <c>OnTick</c>.</summary>
    private void TickPlugins()
    {
        if (_plugins == null) return;
        // Walking backwards lets RemoveAt(i) run without skipping an entry. A timer added by an
        // action lands past i and waits for the next tick.
        for (int i = _timers.Count - 1; i >= 0; i--)
        {
            var t = _timers[i];
            if (Time < t.Due) continue;
            // The next run counts from now, not from Due, so a late tick never fires a burst of
            // catch-up runs. The list is updated before the action runs, so a throwing action
            // still repeats, or is still removed.
            if (t.Every > 0) _timers[i] = (t.Owner, Time + t.Every, t.Every, t.Action);
            else _timers.RemoveAt(i);
            try { t.Action(); }
            catch (Exception ex) { Log.Error($"plugin {t.Owner.Name} timer: {ex.Message}"); }
        }
        if (Time >= _nextPluginTick) { _nextPluginTick = Time + 1.0; _plugins.Call(p => p.OnTick()); }
    }

    /// <summary>
    /// Each ServerPlayer is cached, so plugins get the same IPlayer from every hook. A null player,
    /// such as a missing attacker, stays null.
    /// </summary>
    private IPlayer Handle(ServerPlayer p) => p == null ? null : (_handles.TryGetValue(p, out var h) ? h : _handles[p] = new PlayerHandle(this, p));
    private void HookConnected(ServerPlayer p) => _plugins?.Call(x => x.OnPlayerConnected(Handle(p)));
    private void HookDisconnected(ServerPlayer p) => _plugins?.Call(x => x.OnPlayerDisconnected(Handle(p)));
    private void HookLanded(ServerPlayer p) => _plugins?.Call(x => x.OnPlayerLanded(Handle(p)));
    private void HookDowned(ServerPlayer v, ServerPlayer a) => _plugins?.Call(x => x.OnPlayerDowned(Handle(v), Handle(a)));
    private void HookDeath(ServerPlayer v, ServerPlayer k, ushort weapon, bool head) =>
        _plugins?.Call(x => x.OnPlayerDeath(Handle(v), Handle(k), ItemDefs.Get(weapon)?.Short ?? "", head));
    private void HookMatchStart() => _plugins?.Call(x => x.OnMatchStart());
    private void HookMatchEnd()
    {
        var winners = Players.Values.Where(p => p.InMatch && !p.Npc && p.Team == _winnerTeam).Select(Handle).ToList();
        _plugins?.Call(x => x.OnMatchEnd(winners));
    }
    private void HookZonePhase(int phase) => _plugins?.Call(x => x.OnZonePhase(phase));
    private void HookLoot(LootKind k, Vector3 at, List<Item> items)
    {
        // loot that wears starts the match roughly used. Done before the plugins see it, so they
        // read the same condition the client draws
        foreach (var it in items) if (Durability.Wears(it.Def)) it.Condition = _rng.Range(0.2f, 0.5f);
        _plugins?.Call(x => x.OnLootSpawn(k.ToString().ToLowerInvariant(), at, items));
    }
    private bool HookCraft(ServerPlayer p, ItemDef d, int n) => _plugins?.Allow(x => x.OnCraftAllow(Handle(p), d.Short, n)) ?? true;
    private bool HookBuild(ServerPlayer p, string what, Vector3 at) => _plugins?.Allow(x => x.OnBuildAllow(Handle(p), what, at)) ?? true;
    private float HookDamage(ServerPlayer v, ServerPlayer a, float dmg, ushort weapon, DamageType type, bool head)
    {
        // With no plugins loaded, no DamageInfo is built.
        if (_plugins == null || !_plugins.All.Any()) return dmg;
        var info = new DamageInfo { Victim = Handle(v), Attacker = Handle(a), Damage = dmg, Weapon = ItemDefs.Get(weapon)?.Short ?? "", Type = type.ToString(), Headshot = head };
        _plugins.Call(x => x.OnPlayerDamage(info));
        // A negative damage from a plugin is clamped to 0, so a plugin can't turn a hit into
        // healing. For example, -5 becomes 0.
        return info.Cancel ? 0 : MathF.Max(0, info.Damage);
    }

    /// <summary>Run a chat line through the plugins' chat commands, then <c>OnChat</c>. Returns false when
    /// a command consumed the line or chat is blocked.</summary>
    private bool HookChat(ServerPlayer p, string text, bool team)
    {
        if (text.StartsWith('/') && text.Length > 1)
        {
            var parts = text[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && _chatCmds.TryGetValue(parts[0], out var c))
            {
                try { c.Action(Handle(p), parts.Skip(1).ToArray()); } catch (Exception ex) { Log.Error($"plugin {c.Owner.Name} /{parts[0]}: {ex.Message}"); }
                // The line is consumed even when the command throws. An unknown /word falls
                // through to OnChat.
                return false;
            }
        }
        return _plugins?.Allow(x => x.OnChat(Handle(p), text, team)) ?? true;
    }
    /// <summary>Console share of the plugin commands; returns true when it was one of them. The <c>plugins</c>
    /// command over the remote console cannot be pointed at any other folder.</summary>
    private bool PluginCommand(string[] a, Action<string> reply, bool network = false)
    {
        if (a[0].Equals("plugins", StringComparison.OrdinalIgnoreCase))
        {
            if (_plugins == null) { reply("plugins are off (server.json: \"plugins\": true)"); return true; }
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "list";
            // Only load takes a path. Reload and unload take plugin names.
            if (network && sub == "load" && a.Length > 2 && !TextGuard.BareFileName(a[2]))
            {
                reply("over the network: a plugin's file name only (no folders)");
                return true;
            }
            reply(sub switch
            {
                "reload" => _plugins.Reload(a.Length > 2 ? a[2] : null),
                "load" => a.Length > 2 ? _plugins.Load(Path.Combine(_plugins.Folder, a[2].Contains('.') ? a[2] : a[2] + ".cs")) : _plugins.List(),
                "unload" => a.Length > 2 ? _plugins.UnloadByName(a[2]) : _plugins.List(),
                _ => _plugins.List() + (_consoleCmds.Count > 0 ? "\n  commands: " + string.Join(", ", _consoleCmds.Keys) : ""),
            });
            return true;
        }
        if (_consoleCmds.TryGetValue(a[0], out var c))
        {
            try { reply(c.Func(a.Skip(1).ToArray()) ?? ""); }
            catch (Exception ex) { reply($"{c.Owner.Name}: {ex.Message}"); }
            return true;
        }
        return false;
    }

    private PlayerProfile Profile(ServerPlayer p) => _profiles.GetOrCreateValue(p);

    /// <summary>Records a player's character from a wire segment; an empty one clears any look.</summary>
    private void SetLook(ServerPlayer p, ReadOnlySpan<byte> wire)
    {
        var look = CharacterLook.Read(wire);
        Profile(p).Look = look;
        // The look is stored even when invalid, so WriteLook then sends only the id and false. An
        // empty segment clears the look without a warning.
        if (!look.Valid && wire.Length > 0) Log.Warn($"{p.Name} (#{p.Id}) sent an invalid character look");
    }
    /// <summary>Put one player's look on the wire: id, flag, then the look itself.</summary>
    private void WriteLook(ServerPlayer p)
    {
        var look = Profile(p).Look;
        _w.Put(p.Id); _w.Put(look.Valid);
        if (look.Valid) look.Write(_w);
    }
    /// <summary>Send one player's look to everyone else, for when it changes in the lobby.</summary>
    private void BroadcastLook(ServerPlayer p)
    {
        _w.Reset(); _w.Put((byte)Msg.Looks); _w.Put((ushort)1); WriteLook(p);
        // The sender is left out here, unlike skins, which go back to the sender as well. Players
        // still loading get the look through SendLooks instead.
        foreach (var o in Players.Values) if (o != p && o.Connected && o.MapReady) o.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }
    /// <summary>A player has changed their skins. One change every second and a half at the most.
    /// What they now wear is kept, so someone who walks in afterwards still sees it.</summary>
    private void OnSkins(ServerPlayer p, LiteNetLib.Utils.NetDataReader r)
    {
        var prof = Profile(p);
        // A change within 1.5 s of the last one is dropped, not queued. The stamp is set before
        // parsing, so an invalid list also uses up the slot.
        if (Time - prof.SkinsAt < 1.5) return;
        prof.SkinsAt = Time;
        var skins = PlayerSkins.Read(r);
        if (skins == null) { Log.Warn($"{p.Name} (#{p.Id}) sent an invalid skin list"); return; }
        prof.Skins = skins;
        _w.Reset(); _w.Put((byte)Msg.SkinsOf); _w.Put((ushort)1); _w.Put(p.Id);
        PlayerSkins.Write(_w, skins);
        foreach (var o in Players.Values) if (o.Connected && o.MapReady) o.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        DemoBroadcast(_w);
    }
    /// <summary>Everyone's skins, for a player who has just joined, all in one packet in the same
    /// wire form.</summary>
    private void SendSkins(ServerPlayer to)
    {
        if (!to.Connected) return;
        var have = Players.Values.Where(p => Profile(p).Skins.Count > 0).ToList();
        if (have.Count == 0) return;
        _w.Reset(); _w.Put((byte)Msg.SkinsOf); _w.Put((ushort)have.Count);
        foreach (var p in have) { _w.Put(p.Id); PlayerSkins.Write(_w, Profile(p).Skins); }
        to.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }
    private void SendLooks(ServerPlayer to)
    {
        if (!to.Connected) return;
        // The count covers every player, including the recipient and those without a valid look,
        // since WriteLook always writes an id and a flag.
        _w.Reset(); _w.Put((byte)Msg.Looks); _w.Put((ushort)Players.Count);
        foreach (var p in Players.Values) WriteLook(p);
        to.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }
    /// <summary>A player has changed the tattoo on part 0 or 1, sent in pieces, or cleared it (a total
    /// of 0 bytes). Once it is whole it is kept and put out to everyone.</summary>
    private void OnTattoo(ServerPlayer p, LiteNetLib.Utils.NetDataReader r)
    {
        // 11 bytes is the smallest header: 1 for part, 4 each for total and offset, and 2 for the
        // ushort length prefix that GetBytesWithLength reads.
        if (r.AvailableBytes < 11) return;
        byte part = r.GetByte();
        int total = r.GetInt(), offset = r.GetInt();
        byte[] chunk = r.GetBytesWithLength();
        if (part > 1 || total < 0 || total > TattooWire.Max(part) || offset < 0 || offset + chunk.Length > total) return;
        var prof = Profile(p);
        if (total == 0) { prof.Tattoos[part] = null; BroadcastTattoo(p.Id, part, null); return; }
        // Offset 0 always starts a fresh buffer and discards any partial upload.
        if (offset == 0) { prof.TattooIn[part] = new byte[total]; prof.TattooGot[part] = 0; }
        var buf = prof.TattooIn[part];
        // Pieces must come in order, with no gaps, for the same total. A piece that doesn't line
        // up is dropped, and so is every later one, until an upload restarts at offset 0.
        if (buf == null || buf.Length != total || prof.TattooGot[part] != offset) return;
        Buffer.BlockCopy(chunk, 0, buf, offset, chunk.Length);
        prof.TattooGot[part] += chunk.Length;
        if (prof.TattooGot[part] < total) return;
        // The incoming slot is emptied, so the next upload must begin at offset 0.
        prof.Tattoos[part] = buf; prof.TattooIn[part] = null; prof.TattooGot[part] = 0;
        BroadcastTattoo(p.Id, part, buf);
    }
    private void BroadcastTattoo(ushort owner, byte part, byte[] data)
    {
        foreach (var o in Players.Values)
            if (o.Connected && o.MapReady) SendTattoo(o, owner, part, data);
    }
    /// <summary>One player's tattoo on one part, in pieces of <see cref="SkinPackPiece"/> bytes. An
    /// empty one clears it.</summary>
    private void SendTattoo(ServerPlayer to, ushort owner, byte part, byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            // A clear uses the same layout as a piece (total 0, offset 0, no bytes), which is
            // exactly what OnTattoo accepts as a clear.
            _w.Reset(); _w.Put((byte)Msg.Tattoo); _w.Put(owner); _w.Put(part); _w.Put(0); _w.Put(0);
            _w.PutBytesWithLength(Array.Empty<byte>());
            to.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
            return;
        }
        // Each piece repeats the full length and its offset, so the receiver can build it up the
        // way OnTattoo does. For example, 2500 bytes in pieces of 1000 go as offsets 0, 1000 and
        // 2000, and the last piece is 500 bytes.
        for (int off = 0; off < data.Length; off += SkinPackPiece)
        {
            int at = off, len = Math.Min(SkinPackPiece, data.Length - off);
            _w.Reset(); _w.Put((byte)Msg.Tattoo); _w.Put(owner); _w.Put(part); _w.Put(data.Length); _w.Put(at);
            // The length is cast to ushort, so SkinPackPiece must fit in one.
            _w.PutBytesWithLength(data, at, (ushort)len);
            to.Peer.Send(_w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }
    }
    private void SendTattoos(ServerPlayer to)
    {
        if (!to.Connected) return;
        foreach (var p in Players.Values)
            for (byte part = 0; part < 2; part++)
            {
                var d = Profile(p).Tattoos[part];
                // A joiner is sent only the tattoos that are kept, never clears.
                if (d != null && d.Length > 0) SendTattoo(to, p.Id, part, d);
            }
    }

    /// <summary>Opens a stats line for each real player with a token as a match starts. Lines are
    /// keyed by the token's hash, so the token itself is never in the stats.</summary>
    private void BeginMatchStats(List<ServerPlayer> ps)
    {
        _matchLines.Clear();
        foreach (ServerPlayer p in ps)
            if (!p.Bot && !p.Npc && !string.IsNullOrEmpty(p.Token))
                _matchLines[p.TokenHash] = new MatchLine { Id = p.TokenHash, Name = p.Name, Joined = Time };
    }
    /// <summary>The line for a player of this match, if they are still in it.</summary>
    private MatchLine LineOf(ServerPlayer p) =>
        p == null || p.Bot || p.Npc || !_matchLines.TryGetValue(p.TokenHash ?? "", out var l) ? null : l;
    /// <summary>Adds to the damage on the attacker's line.</summary>
    private void NoteDamage(ServerPlayer attacker, float amount)
    {
        if (LineOf(attacker) is { } l) l.Damage += amount;
    }
    /// <summary>A player died: a death on their line, and for an enemy killer with a line a kill, a
    /// player kill if the victim was a player, a headshot if it was one, and the longest shot kill.</summary>
    private void NoteKill(ServerPlayer v, ServerPlayer killer, bool enemy, DamageType type, bool headshot)
    {
        if (LineOf(v) is { } d) { d.Deaths++; d.LeftAt = Time; }
        // Kills of teammates are not counted. The victim's death still is.
        if (enemy && LineOf(killer) is { } k)
        {
            k.Kills++;
            // Kills include bots and NPCs. PlayerKills counts only real players.
            if (!v.Bot && !v.Npc) k.PlayerKills++;
            if (headshot) k.Headshots++;
            // only a shot counts toward the longest kill
            if (type is DamageType.Bullet or DamageType.Arrow)
                k.LongestKill = Math.Max(k.LongestKill, Vector3.Distance(killer.Eye, v.Eye));
        }
    }
    /// <summary>The match is over: stamp each player's placement, fold the lines into their career
    /// and write it to disk. Dead players were left when they died; the ones found alive here are
    /// those the match ended on.</summary>
    private void RecordMatchStats()
    {
        foreach (var l in _matchLines.Values)
        {
            var p = Players.Values.FirstOrDefault(o => o.TokenHash == l.Id && o.InMatch && !o.Bot);
            // -1 marks a player who was alive at the end, as distinct from the time of a death.
            if (p != null) { l.Placement = p.Placement; l.Name = p.Name; if (p.Alive) l.LeftAt = -1; }
            Stats.Record(l, Time);
        }
        _matchLines.Clear();
        Stats.Save();
        // Makes TickStatsReport send on the next tick instead of waiting out the five-minute
        // interval.
        _statsReportDue = true;
    }
    /// <summary>Sends the caller the first 100 rows of the table ranked by <paramref name="sort"/>,
    /// and their own row; once a second at the most.</summary>
    private void OnLeaderboard(ServerPlayer p, byte sort)
    {
        var prof = Profile(p);
        // The stamp is set before the work. A request within 1 s gets no reply at all.
        if (Time - prof.LeaderboardAt < 1.0) return;
        prof.LeaderboardAt = Time;
        // Any byte above Longest falls back to Wins, so only Sort values up to Longest can be asked
        // for.
        var by = sort <= (byte)StatsBook.Sort.Longest ? (StatsBook.Sort)sort : StatsBook.Sort.Wins;
        var ranked = Stats.Ranked(by);
        var page = new Leaderboard { Sort = by, TotalPlayers = ranked.Count };
        // The rank is the position plus one, so tied careers still get distinct ranks.
        for (int i = 0; i < ranked.Count && page.Rows.Count < 100; i++) page.Rows.Add(Row(i, ranked[i].Value));
        // The caller's row is sent even when it falls outside the first 100. With no career, the
        // index is -1 and Me is left unset.
        int me = ranked.FindIndex(kv => kv.Key == p.TokenHash);
        Leaderboard.Row Row(int i, StatsEntry e) => new()
        {
            Rank = i + 1, Name = e.Name, Matches = e.Matches, Wins = e.Wins, Kills = e.Kills,
            PlayerKills = e.PlayerKills, Deaths = e.Deaths, Headshots = e.Headshots, Seconds = (int)Math.Min(e.SecondsPlayed, int.MaxValue),
            Damage = (float)e.Damage, Longest = (float)e.LongestKill,
        };
        if (me >= 0) page.Me = Row(me, ranked[me].Value);
        _w.Reset(); page.Write(_w); SendTo(p, _w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }
    /// <summary>How many players' careers go to the site in one report -- the least recently seen
    /// go first when more <i>remain</i>, and the rest follow in a later one.</summary>
    private const int StatsBatch = 200;
    /// <summary>Reporting is on only when the leaderboard url, key and server id are all set.</summary>
    private bool ReportingOn => !string.IsNullOrWhiteSpace(Cfg.LeaderboardUrl)
        && !string.IsNullOrWhiteSpace(Cfg.LeaderboardKey) && !string.IsNullOrWhiteSpace(Cfg.LeaderboardServerId);
    /// <summary>Called every tick: apply what acknowledged reports said, then, after a match or every
    /// five minutes, send up to <see cref="StatsBatch"/> careers that changed since they were last
    /// reported, one report at a time. A report acknowledges the revisions it carried, so a career that
    /// changed while it was in the air goes in a later one.</summary>
    private void TickStatsReport()
    {
        while (_statsAcks.TryDequeue(out var acked))
        {
            foreach (var (key, rev) in acked)
                if (Stats.Players.TryGetValue(key, out var e) && e.ReportedRev < rev) e.ReportedRev = rev;
            Stats.Save(); // so a restart does not publish the same careers twice
        }
        // Only one report is in the air at a time.
        if (!ReportingOn || _statsReporting || (!_statsReportDue && Time < _nextStatsReport)) return;
        var batch = Stats.Players
            .Where(kv => kv.Value.Rev != kv.Value.ReportedRev && kv.Value.Matches > 0)
            .OrderBy(kv => kv.Value.LastSeen).Take(StatsBatch).ToList();
        // The due flag is cleared even when nothing is owed.
        _statsReportDue = false;
        _nextStatsReport = Time + 300; // owed-but-unsent ones come back round on this interval
        if (batch.Count == 0) return;
        string json = StatsReport.Json(Cfg.ServerName, batch);
        // The revisions are captured when sent. Acknowledging the live Rev instead would mark a
        // career that changed in flight as reported, and that change would never be sent.
        var acks = batch.Select(kv => (kv.Key, kv.Value.Rev)).ToList(); // the revisions as sent, not as they are when acknowledged
        _statsReporting = true;
        SendStatsReport(json, acks);
    }
}
