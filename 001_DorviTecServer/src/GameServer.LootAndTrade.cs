using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec;
using DorviTec.Bots;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Map;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    private string FindFfmpeg()
    {
        string exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var cands = new List<string>
        {
            PathIn(Path.Combine("tools", "ffmpeg", exe)),
            PathIn(Path.Combine("tools", exe)),
        };
        string? env = Environment.GetEnvironmentVariable("FFMPEG");
        if (env != null && env.Length > 0) cands.Add(env);
        string sep = Path.PathSeparator.ToString();
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(sep, StringSplitOptions.RemoveEmptyEntries))
            cands.Add(Path.Combine(dir.Trim('"'), exe));
        // Candidates are tried in list order: the bundled tools folders, then FFMPEG, then PATH. A
        // path that throws is treated as missing.
        return cands.FirstOrDefault(f => { try { return File.Exists(f); } catch { return false; } });
    }

    // Converts a mission video to .ogv once, in the background; the video is offered only once that file is there.
    // A source that failed (at its current write time) is not tried again. _mvConverted tells that a file was written.
    private void ConvertVideo(string ffmpeg, string src, string ogv, string id)
    {
        // The key includes the source's write time. A source that failed is tried again once it is
        // rewritten, but never again at the same write time.
        string key = src + "|" + File.GetLastWriteTimeUtc(src).Ticks;
        lock (_mvConverting) {
            // Both checks sit under one lock, so two calls for the same source can never start two
            // ffmpeg runs.
            if (_mvFailed.Contains(key) || !_mvConverting.Add(src)) return;
        }
        Log.Info($"mission {id}: converting {Path.GetFileName(src)} to {Path.GetFileName(ogv)} with ffmpeg (once; the video is offered when it is done)");
        Task.Run(() => {
            // Into a .part file, renamed over the name the client looks for once the run has worked, so a client
            // that connects while the convert is still going is never handed a half-written .ogv.
            string part = ogv + ".part.ogv";
            try {
                var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
                };   // the list goes in ArgumentList, so a path with spaces needs no quoting
                foreach (string a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-i", src,
                    "-vf", "scale='min(1280,iw)':-2", "-c:v", "libtheora", "-g", "1", "-q:v", "6",
                    "-c:a", "libvorbis", "-q:a", "5", "-ar", "44100", part })
                    psi.ArgumentList.Add(a);
                using var ff = System.Diagnostics.Process.Start(psi)!;
                // Stderr is read asynchronously while stdout is read to the end. Reading both
                // streams synchronously one after the other can hang if ffmpeg fills the stderr
                // pipe while we wait on stdout.
                var err = ff.StandardError.ReadToEndAsync();
                ff.StandardOutput.ReadToEnd();
                // 900000 ms is 15 minutes. Kill(true) ends the whole process tree.
                if (!ff.WaitForExit(900000)) { try { ff.Kill(true); } catch { } throw new TimeoutException("ffmpeg took more than 15 minutes"); }
                // Output under 1000 bytes counts as a failure even when the exit code is 0.
                if (ff.ExitCode != 0 || !File.Exists(part) || new FileInfo(part).Length < 1000)
                    throw new IOException($"ffmpeg failed ({ff.ExitCode}): {err.Result.Trim().Split('\n').LastOrDefault()}");
                // The rename overwrites any older .ogv, and _mvConverted is set only after it.
                File.Move(part, ogv, true);
                Log.Info($"mission {id}: {Path.GetFileName(ogv)} written ({new FileInfo(ogv).Length / 1024} KB)");
                _mvConverted = true;
            } catch (Exception e) {
                Log.Warn($"mission {id}: {Path.GetFileName(src)} could not be converted: {e.Message}: no video");
                // The finally below removes src from _mvConverting whether the run worked or
                // failed. Only _mvFailed then holds a failed source back.
                lock (_mvConverting) _mvFailed.Add(key);
                try { File.Delete(part); } catch { }
            } finally { lock (_mvConverting) _mvConverting.Remove(src); }
        });
    }

    private int SpawnRustLoot(Rng rng)
    {
        // The lists are rebuilt on each spawn. SpawnOilRigLoot skips rigs found in _rustLootRigs,
        // so it has to run after this.
        _rustLootMonuments.Clear(); _rustLootRigs.Clear();
        int made = 0, floorMissed = 0, blocked = 0;
        var perPath = Environment.GetEnvironmentVariable("ROYALE_LOOT_DEBUG") == "1" ? new Dictionary<string, int>() : null;
        foreach (MapPrefab pf in Map.Prefabs) {
            if (string.IsNullOrEmpty(pf.Path)) continue;
            var sets = LootSpawns.Of(pf.Path);
            if (sets.Count == 0) continue;   // no loot spots in this prefab: nothing to do
            Quaternion rot = MonumentEntities.UnityEuler(pf.Euler);
            bool rig = pf.Path.Contains("/offshore/oilrig", StringComparison.OrdinalIgnoreCase);
            // The monument must have the same path and lie within 2 m of the prefab (squared
            // distance under 4).
            MapMonument? mon = Map.Monuments.FirstOrDefault(m => string.Equals(m.Path, pf.Path, StringComparison.OrdinalIgnoreCase)
                && Vector3.DistanceSquared(m.Pos, pf.Pos) < 4f);
            int before = made;
            foreach (var set in sets)
            foreach ((string prefab, int index) in LootSpawns.Fill(set, Cfg.LootDensity, rng.Next)) {
                var local = set.Points[index];
                // A container's position and heading turn with the prefab.
                LootKind? kindHit = LootSpawns.KindOf(prefab);
                if (kindHit == null) continue;
                LootKind kind = kindHit.GetValueOrDefault();
                var (pos, cYaw) = LootSpawns.Place(local, pf.Pos, rot, pf.Scale);
                // A spot more than 0.3 below the water surface is skipped, except in offshore or
                // underwater prefabs.
                if (Map.WaterLevel(pos.X, pos.Z) > pos.Y + 0.3f && !pf.Path.Contains("/offshore/") && !pf.Path.Contains("underwater")) continue;
                Vector3 p = RestPos(pos + new Vector3(0f, 0.15f, 0f), 0.4f);
                // A drop of more than 1.5 from the spot to the resting point counts as no floor
                // under it.
                if (pos.Y - p.Y > 1.5f) { p = pos; floorMissed++; }           // no walkable top under this point: keep the spot's own point
                else if (PlayerMovement.LyingBlocked(World, p)) blocked++;     // something solid overlaps the spot (counted only)
                if (kind == LootKind.Ground) {
                    // A soldier's spot drops its loot on the ground, with no container.
                    foreach (Item si in Loot.Roll(LootKind.Ground, rng))
                        DropItem(si, p + new Vector3(rng.Range(-0.3f, 0.3f), 0.3f, rng.Range(-0.3f, 0.3f)));
                } else {
                    // On an oil rig, the better crate spots get a container of the best tier.
                    bool ridUpright = rig && kind is LootKind.Elite or LootKind.Military;
                    // Elite and heli spots on a rig get the best tier even inside a monument. A
                    // None spot whose barrel fails to spawn falls through to a plain 6-slot
                    // container.
                    if (ridUpright) SpawnTierContainer(rng, p, "tier_highest");
                    else if (mon != null && kind != LootKind.Barrel) SpawnMonumentCrate(rng, p, mon, kind, cYaw);
                    else if (kind == LootKind.Barrel && prefab.Contains("oil_barrel") && TrySpawnOilBarrel(rng, p)) { }
                    else SpawnLootContainerAt(rng, p, kind, cYaw);
                }
                // Soldier drops and barrels count as made spots too.
                made++;
            }
            // A monument or rig is recorded only when at least one spot in it was made.
            if (made > before && mon != null) _rustLootMonuments.Add(mon);
            if (made > before && rig) _rustLootRigs.Add(pf);
            if (perPath != null && made > before) perPath[pf.Path] = perPath.GetValueOrDefault(pf.Path) + (made - before);
        }
        if (perPath != null)
            foreach (var e in perPath.OrderByDescending(k => k.Value)) Log.Info($"   {e.Value,4} x {e.Key}");
        if (made > 0) Log.Info($"Rust's loot spots: {made} {(made == 1 ? "crate or barrel" : "crates and barrels")} in " +
            $"{_rustLootMonuments.Count} {(_rustLootMonuments.Count == 1 ? "monument" : "monuments")} and other prefabs " +
            $"({floorMissed} with no floor known under them, {blocked} inside something solid)");
        return made;
    }

    /// <summary>A container of the given kind at `p`, with its rolled loot and the slot count of its kind.</summary>
    private void SpawnLootContainerAt(Rng rng, Vector3 p, LootKind k, float yaw)
    {
        var items = Loot.Roll(k, rng);
        HookLoot(k, p, items);
        // Kinds not listed get 12 slots.
        int size = k switch { LootKind.Barrel => 6, LootKind.Crate => 8, LootKind.Elite => 10, LootKind.Military => 12, _ => 12 };
        CreateContainer(k, p, yaw, "", size, items);
    }

    /// <summary>One monument crate at `p`: a second-tier container in a monument of tier 4 or more, else a container
    /// of the given kind. `yaw` is the crate's own heading as the map file placed it; without one, the container
    /// is spawned without it.</summary>
    private void SpawnMonumentCrate(Rng rng, Vector3 p, MapMonument m, LootKind kind, float yaw = float.NaN)
    {
        // In monuments of tier 4 or more, the kind and heading are not used.
        if (m.Tier >= 4) { SpawnTierContainer(rng, p, "tier_second"); return; }
        if (!float.IsNaN(yaw)) SpawnLootContainerAt(rng, p, kind, yaw);
        else SpawnLootContainer(rng, p, kind, false);
    }

    /// <summary>A container rolled from a loot tier, at a random heading, with at least 12 slots.</summary>
    public void SpawnTierContainer(Rng rng, Vector3 p, string tier)
    {
        var items = Loot.RollTier(tier, rng);
        HookLoot(LootKind.Military, p, items);
        // The heading is a random angle in 0..2π radians. Slots are at least 12, or one per rolled
        // item when there are more, so every item fits.
        CreateContainer(LootKind.Military, p, rng.Next() * 6.2831855f, "", Math.Max(12, items.Count), items);
    }

    /// <summary>Extra crates of the best tier on oil rigs that got none from their loot spots: random spots within
    /// reach of the rig, on a deck above the water and clear of walls.</summary>
    private int SpawnOilRigLoot(Rng rng)
    {
        int rigs = 0, made = 0;
        foreach (MapPrefab pf in Map.Prefabs) {
            if (pf.Path == null || !pf.Path.Contains("/offshore/oilrig", StringComparison.OrdinalIgnoreCase) || _rustLootRigs.Contains(pf)) continue;
            rigs++;
            // Up to HazardCell times the loot density a rig, with 30 tries for each.
            float water = Map.WaterLevel(pf.Pos.X, pf.Pos.Z);
            // The product is truncated; for example, 2.7 gives 2 crates. A result of 0 means no
            // tries at all.
            int want = (int)(16f * Cfg.LootDensity), placed = 0;
            for (int at = 0; at < want * 30 && placed < want; at++) {
                float ang = rng.Next() * MathF.Tau;
                // The square root spreads points evenly over the 42 m disc instead of bunching
                // them near the rig's centre.
                float dist = 42f * MathF.Sqrt(rng.Next());
                float x = pf.Pos.X + MathF.Cos(ang) * dist, z = pf.Pos.Z + MathF.Sin(ang) * dist;
                // The probe starts between 4 and 80 above the water, so decks at different heights
                // can be hit.
                float aboveWater = water + 4f + rng.Next() * 76f;   // a random height to probe down from
                float y = World.GroundHeight(x, z, 0.4f, aboveWater, _probe);
                if (y < water + 4f) continue;                        // a hole in the deck, or over the water
                World.Query(x - 0.6f, z - 0.6f, x + 0.6f, z + 0.6f, _probe);
                bool inside = false;
                // The copy is needed because the ref parameter cannot take a foreach variable. A
                // box counts when its height overlaps 0.15..1.8 above the deck and it overlaps a
                // 0.5 circle.
                foreach (Box b in _probe) { Box bb = b; if (bb.Bottom < y + 1.8f && bb.Top > y + 0.15f && ColliderWorld.CircleOverlapsBox(ref bb, x, z, 0.5f)) { inside = true; break; } }
                if (inside || World.MeshBlocks(new Vector3(x, y, z), y + 0.15f, y + 1.8f, 0.5f)) continue;   // a wall, roof, strut or pipe across it
                SpawnTierContainer(rng, new Vector3(x, y + 0.02f, z), "tier_highest");
                placed++;
            }
            made += placed;
        }
        if (rigs > 0) Log.Info($"oil rigs: {rigs}, {made} crates of the best loot on them");
        return made;
    }

    /// <summary>A hidden searchable container, registered as an entity: a bot's inventory or a trade box.</summary>
    private SEntity HiddenContainer(LootKind kind, Vector3 pos, string name, ItemContainer items)
    {
        var e = new SEntity {
            Net = new NetEntity { Id = NextId(), Kind = EntKind.Container, Pos = pos, Sub = (byte)kind, Name = name, Team = -1, State = 1 },
            Items = items, Created = Time, Cell = long.MinValue,
        };
        _entities[e.Id] = e;
        return e;
    }
    private void DropHidden(SEntity e)
    {
        // A copy is taken, so the loop is not disturbed if StopLooting changes Looters.
        foreach (ServerPlayer p in e.Looters.ToList()) StopLooting(p);
        _entities.Remove(e.Id);
    }

    // ------------------------------------------------------------- bot orders and player trades -------------
    /// <summary>Your bots: alive, in the match, on your side, not NPCs and not yourself.</summary>
    private IEnumerable<ServerPlayer> TeamBots(ServerPlayer p) =>
        Players.Values.Where(b => b.Bot && !b.Npc && b.Alive && b.InMatch && b.Team == p.Team && b != p);

    /// <summary>The wheel menu told your bots something: every bot of your side gets the order. A trade request
    /// goes to the trade handling; orders sent faster than the order interval, or off the map, are ignored.</summary>
    private void OnOrder(ServerPlayer p, byte kindByte, Vector3 at, ushort target)
    {
        if (!p.InMatch || !p.Alive || p.Bot || kindByte > (byte)BotOrderKind.Hold || Time - p.OrderAt < OrderInterval) return;
        if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z)
            || MathF.Abs(at.X) > Map.Half || MathF.Abs(at.Z) > Map.Half) return;
        // OrderAt is set before the Solo and no-bots checks, so those answers and trade requests
        // also count toward the order interval. Orders refused above do not.
        p.OrderAt = Time;
        var kind = (BotOrderKind)kindByte;
        // A trade request is handled before the Solo check, because trading with players works in
        // every mode.
        if (kind == BotOrderKind.Trade) { TradeAsk(p, target); return; }
        if (_mode == GameMode.Solo) { Notice(p, "Solo: there are no bots on your side to tell."); return; }
        var bots = TeamBots(p).ToList();
        if (bots.Count == 0) { Notice(p, "There are no bots alive on your team."); return; }
        ushort enemy = 0;
        if (kind == BotOrderKind.Attack) {
            // The named enemy while still alive, else the enemy nearest the point (within 18 m).
            if (target != 0 && Players.TryGetValue(target, out ServerPlayer? named) && named.Alive && named.Team != p.Team) enemy = named.Id;
            else enemy = Players.Values.Where(o => o.Alive && o.InMatch && !o.Vanish
                && (o.Team != p.Team || _mode == GameMode.Solo) && o != p && Vector3.Distance(o.Move.Pos, at) < 18f)
                .OrderBy(o => Vector3.DistanceSquared(o.Move.Pos, at)).FirstOrDefault()?.Id ?? 0;
        }
        // A new order closes any inventory box open on the bots.
        foreach (ServerPlayer b in bots) {
            // Only the entity is removed here. The _botBoxes entry is cleared by TickOrders on its
            // next pass, because the box is then no longer in _entities.
            if (_botBoxes.TryGetValue(b.Id, out SEntity? key)) DropHidden(key);
            b.Order = new BotOrder {
                Kind = kind, Pos = kind == BotOrderKind.Hold ? b.Move.Pos : at, Target = enemy, By = p.Id, At = Time,
            };
        }
        // A new order abandons a bot walking over to trade.
        p.TradeBot = 0;
        string who = bots.Count == 1 ? bots[0].Name : $"{bots.Count} bots";
        Notice(p, kind switch {
            BotOrderKind.Move => $"{who}: moving to the spot.", BotOrderKind.Defend => $"{who}: defending the spot.",
            BotOrderKind.Attack => enemy != 0 ? $"{who}: attacking {Players[enemy].Name}." : $"{who}: attacking the spot.",
            BotOrderKind.Loot => $"{who}: off to find items; back in about a minute.", BotOrderKind.Hold => $"{who}: holding position.", _ => $"{who}: following you.",
        });
        Log.Game($"{p.Name} orders {bots.Count} bot(s): {kind}{(enemy != 0 ? " " + Players[enemy].Name : "")}");
    }

    /// <summary>Once a second: an order is dropped when its bot or its giver is gone, dead or on another side, and a
    /// bot sent to trade opens its inventory once it is near its player. Every tick: open bot inventory boxes follow
    /// their bots and close when nobody looks, and trades end when a side leaves, dies or walks away.</summary>
    private void TickOrders()
    {
        if (Time >= _nextOrderCheck) {
            // The next check is one second from now, not from the previous deadline.
            _nextOrderCheck = Time + 1.0;
            foreach (ServerPlayer b in Players.Values) {
                if (b.Order.Kind != BotOrderKind.None && (!Players.TryGetValue(b.Order.By, out ServerPlayer? g) || !g.Alive || g.Team != b.Team || !b.Alive))
                    b.Order = default;
            }
            foreach (ServerPlayer p in Players.Values) {
                if (p.TradeBot == 0) continue;
                if (!Players.TryGetValue(p.TradeBot, out ServerPlayer? b) || !b.Alive || !p.Alive
                    || b.Order.Kind != BotOrderKind.Trade || b.Order.By != p.Id) { p.TradeBot = 0; continue; }
                // TradeBot is cleared before the box opens, so it opens only once.
                if (Vector3.Distance(b.Move.Pos, p.Move.Pos) < 3.5f) { p.TradeBot = 0; OpenBotBox(p, b); }
            }
        }
        foreach ((ushort botId, SEntity box) in _botBoxes.ToList()) {
            if (!Players.TryGetValue(botId, out ServerPlayer? b) || !b.Alive || box.Looters.Count == 0 || !_entities.ContainsKey(box.Id)) {
                DropHidden(box); _botBoxes.Remove(botId);   // the box closes, and a bot waiting to trade is released
                if (b != null && b.Order.Kind == BotOrderKind.Trade) b.Order = default;
                continue;
            }
            box.Net.Pos = b.Move.Pos + new Vector3(0f, 1f, 0f);
            // Ammo holds the Items version last sent. A change resends the box to each looter.
            if (box.Items.Version != box.Ammo) { box.Ammo = box.Items.Version; foreach (ServerPlayer o in box.Looters) SendContainer(o, box); }
        }
        // The loop runs backwards because TradeEnd removes the trade from _trades.
        for (int i = _trades.Count - 1; i >= 0; i--) {   // a walked-away or gone side calls the trade off
            Trade t = _trades[i];
            // Either side closing the box, since its Looting is then no longer E, calls the trade
            // off. So does walking more than 6 m apart.
            if (!_entities.ContainsKey(t.E.Id) || !t.A.Alive || !t.B.Alive || !t.A.Connected || !t.B.Connected
                || Vector3.Distance(t.A.Move.Pos, t.B.Move.Pos) > 6f || t.A.Looting != t.E || t.B.Looting != t.E) { TradeEnd(t, ok: false); continue; }
            t.E.Net.Pos = (t.A.Eye + t.B.Eye) * 0.5f;
            // Anything put in or taken out undoes both accepts, shown by the title.
            if (t.E.Items.Version != t.Version) { t.Version = t.E.Items.Version; if (t.OkA || t.OkB) { t.OkA = t.OkB = false; TradeTitle(t); } }
        }
    }

    private void OpenBotBox(ServerPlayer p, ServerPlayer bot)
    {
        // The box holds the bot's Main inventory itself, so moves in it change the bot's inventory
        // directly. An open box is reused.
        if (!_botBoxes.TryGetValue(bot.Id, out SEntity? box)) _botBoxes[bot.Id] = box = HiddenContainer(LootKind.BotInventory, bot.Move.Pos + new Vector3(0f, 1f, 0f), $"{bot.Name}'s inventory", bot.Inv.Main);
        // This sets the baseline, so the next tick does not resend an unchanged box.
        box.Ammo = box.Items.Version;
        // The GoTrade order keeps the bot waiting while its box is open.
        if (bot.Order.Kind != BotOrderKind.Trade) bot.Order = new BotOrder { Kind = BotOrderKind.Trade, Pos = p.Move.Pos, By = p.Id, At = Time };
        StartLooting(p, box);
    }

    /// <summary>A trade request: a nearby player (the named one first) is asked, and a request answered by the other
    /// side starts the trade; a bot of your side opens its inventory. With nobody near, the nearest bot of your side
    /// is sent over to trade.</summary>
    private void TradeAsk(ServerPlayer p, ushort target)
    {
        if (!p.Standing) { Notice(p, "You can trade once you are on your feet."); return; }
        ServerPlayer? other = null;
        if (target != 0 && Players.TryGetValue(target, out ServerPlayer? named) && named.Alive && named != p && Vector3.Distance(named.Move.Pos, p.Move.Pos) < TradeReach) other = named;
        other ??= Players.Values.Where(o => o != p && o.Alive && o.InMatch && o.Standing && !o.Npc && !o.Vanish
            && (o.Team == p.Team && _mode != GameMode.Solo || !o.Bot)
            && Vector3.Distance(o.Move.Pos, p.Move.Pos) < TradeReach)
            .OrderBy(o => Vector3.DistanceSquared(o.Move.Pos, p.Move.Pos)).FirstOrDefault();
        if (other == null) {   // nobody near: the nearest bot of your side comes over to trade
            ServerPlayer? bot = TeamBots(p).Where(b => b.Standing).OrderBy(b => Vector3.DistanceSquared(b.Move.Pos, p.Move.Pos)).FirstOrDefault();
            // The Solo check comes after the search, so with nobody near in Solo the plain notice
            // is shown.
            if (bot == null || _mode == GameMode.Solo) { Notice(p, "Nobody to trade with here. Stand next to a player (or a bot of your team) and choose Trade."); return; }
            bot.Order = new BotOrder { Kind = BotOrderKind.Trade, Pos = p.Move.Pos, By = p.Id, At = Time };
            p.TradeBot = bot.Id;
            Notice(p, $"{bot.Name} is coming over to trade.");
            return;
        }
        if (other.Bot) {
            if (other.Team != p.Team || _mode == GameMode.Solo) { Notice(p, "That bot is not on your team."); return; }
            OpenBotBox(p, other); return;   // straight to the bot's inventory
        }
        // A player who is already trading gets no answer.
        if (_trades.Any(t => t.A == p || t.B == p)) return;   // already trading
        if (_trades.Any(t => t.A == other || t.B == other)) { Notice(p, $"{other.Name} is trading with someone else."); return; }
        // A return request within 30 s starts the trade. The one who asked first becomes A and
        // gets the top row.
        if (other.TradeAskTo == p.Id && Time - other.TradeAskAt < 30) { other.TradeAskTo = 0; p.TradeAskTo = 0; TradeStart(other, p); return; }
        p.TradeAskTo = other.Id; p.TradeAskAt = Time;
        Notice(p, $"Asked {other.Name} to trade.");
        Notice(other, $"{p.Name} wants to trade. To accept: look at them, hold the middle mouse button and choose Trade.");
    }

    private void TradeStart(ServerPlayer a, ServerPlayer b)
    {
        var t = new Trade { A = a, B = b };
        // Twelve slots: the top row 0-5 is A's offer and the bottom row 6-11 is B's.
        t.E = HiddenContainer(LootKind.Trade, (a.Eye + b.Eye) * 0.5f, "", new ItemContainer(12));
        t.Version = t.E.Items.Version;
        _trades.Add(t);
        // No looters are present yet, so there is nobody to send the title to.
        TradeTitle(t, send: false);
        StartLooting(a, t.E);
        StartLooting(b, t.E);
        Log.Game($"trade: {a.Name} and {b.Name}");
    }

    private void TradeTitle(Trade t, bool send = true)
    {
        t.E.Net.Name = $"Trade  |  top row: {t.A.Name}{(t.OkA ? " (ACCEPTED)" : "")}  |  bottom row: {t.B.Name}{(t.OkB ? " (ACCEPTED)" : "")}";
        if (send) foreach (ServerPlayer w in t.E.Looters) SendContainer(w, t.E);
    }

    private Trade? TradeOf(SEntity? e) => e == null ? null : _trades.FirstOrDefault(x => x.E == e);

    /// <summary>Which row is whose in a trade box: a player may only take from and put into their own row; a put
    /// without a slot (255) goes to the first free slot of their row. True if the move was refused.</summary>
    private bool TradeRefuses(ServerPlayer p, ContainerId sc, int ss, ContainerId dc, ref int ds)
    {
        if (sc != ContainerId.Loot && dc != ContainerId.Loot) return false;
        Trade? t = TradeOf(p.Looting);
        if (t == null) return false;
        // A owns slots 0-5 and B owns 6-11. For example, B putting into slot 3 is refused, and B
        // taking from slot 8 is allowed.
        int mine = p == t.A ? 0 : 6;
        string? refuse = null;
        if (sc == ContainerId.Loot && (ss < mine || ss >= mine + 6)) refuse = "That is the other player's offer: it is yours once you have both accepted.";
        if (refuse == null && dc == ContainerId.Loot) {
            // 255 means no slot was given. ds becomes the first empty slot of the player's own
            // row, or stays -1 when that row is full.
            if (ds == 255) { ds = -1; for (int i = mine; i < mine + 6 && ds < 0; i++) if (t.E.Items[i] == null) ds = i; if (ds < 0) refuse = "Your row is full."; }
            else if (ds < mine || ds >= mine + 6) refuse = "Put your offer in your own row.";
        }
        if (refuse == null) return false;
        Notice(p, refuse);
        // The box is sent again so the player's view drops the refused move.
        p.InvSentVersion = -1; SendContainer(p, t.E);
        return true;
    }

    /// <summary>Accept or unaccept: both on completes the trade. True if the player is in a trade.</summary>
    private bool TradeToggle(ServerPlayer p)
    {
        Trade? t = TradeOf(p.Looting);
        if (t == null) return false;
        if (t.E.Items.Version != t.Version) { t.Version = t.E.Items.Version; t.OkA = t.OkB = false; }   // changed without anyone seeing, so neither stands by it
        if (p == t.A) t.OkA = !t.OkA; else t.OkB = !t.OkB;
        if (t.OkA && t.OkB) TradeEnd(t, ok: true); else TradeTitle(t);
        return true;
    }

    /// <summary>A trade box shut: completed (each row goes to the other player) or called off (each row goes back to
    /// its owner). What does not fit is dropped at the player's feet, and the box is thrown away.</summary>
    private void TradeEnd(Trade t, bool ok)
    {
        // Ending makes a second call return at once, so each stack is handed out only once. The
        // trade also leaves _trades first, so TradeOf no longer finds it while the box is being
        // emptied.
        if (t.Ending) return;
        t.Ending = true;
        _trades.Remove(t);
        int n = 0;
        for (int i = 0; i < 12; i++) if (t.E.Items[i] is Item it) {
            // The slot is emptied before the item is given, so the stack is never in the box and
            // an inventory at once.
            t.E.Items[i] = null;
            bool fromA = i < 6;
            // Completed: the top row goes to B and the bottom row to A. Called off: each row goes
            // back to its owner.
            ServerPlayer to = ok ? (fromA ? t.B : t.A) : (fromA ? t.A : t.B);
            // Give returns what did not fit. A dead recipient gets nothing, so the whole stack is
            // dropped where they are.
            int rest = to.Alive ? to.Inv.Give(it) : it.Amount;
            if (rest > 0) { it.Amount = rest; DropItem(it, to.Move.Pos + new Vector3(0, 0.6f, 0)); }
            n++;
        }
        DropHidden(t.E);
        foreach (ServerPlayer p in new[] { t.A, t.B }) if (p.Connected) Notice(p, ok ? "Trade done." : "Trade called off: your offer is back with you.");
        if (ok) Log.Game($"trade done: {t.A.Name} and {t.B.Name}, {n} stack(s)");
    }

    /// <summary>
    /// A closed box that is not a trade box is ignored.
    /// </summary>
    private void TradeClosed(SEntity? e) { Trade? t = TradeOf(e); if (t != null) TradeEnd(t, ok: false); }
    // ------------------------------------------------------------- end orders and trades --------------------
}
