using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    private async Task SendStatsReport(string json, List<(string, long)> acks)
    {
        try
        {
            System.Net.Http.HttpRequestMessage req;
            {
                // The timestamp and the nonce are part of the signed string.
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // 16 random bytes, written as 32 lowercase hex characters.
                string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                // A URL that already has a query gets "&report=1" added; one without gets
                // "?report=1".
                req = new HttpRequestMessage(HttpMethod.Post,
                    Cfg.LeaderboardUrl + (Cfg.LeaderboardUrl.Contains('?') ? "&" : "?") + "report=1")
                {
                    // The body is the same json string that is passed to Sign below.
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };
                req.Headers.TryAddWithoutValidation("X-RR-Server", Cfg.LeaderboardServerId);
                req.Headers.TryAddWithoutValidation("X-RR-Timestamp", ts.ToString());
                req.Headers.TryAddWithoutValidation("X-RR-Nonce", nonce);
                req.Headers.TryAddWithoutValidation("X-RR-Signature", global::DorviTec.Net.StatsReport.Sign(Cfg.LeaderboardKey, ts, nonce, json));
            }
            HttpResponseMessage response = await _http.SendAsync(req);
            if (response.IsSuccessStatusCode)
            {
                // Only acknowledged when 2xx; otherwise the warning is logged so the failure is not silent.
                _statsAcks.Enqueue(acks);
                Log.Info($"leaderboard: reported {acks.Count} players");
            }
            else
            {
                Log.Warn($"leaderboard: {Cfg.LeaderboardUrl} answered {(int)response.StatusCode}");
            }
        }
        catch (Exception e)
        {
            // Network errors and timeouts are logged, not rethrown, and the acknowledgements are
            // not queued.
            Log.Warn("leaderboard: " + e.Message);
        }
        finally
        {
            // Cleared only when the attempt finishes.
            _statsReporting = false;
            // While acknowledgements wait in _statsAcks, another report is marked due. This line
            // only ever sets the flag and never clears it.
            _statsReportDue |= _statsAcks.Count > 0;
        }
    }

    private void OnVoice(ServerPlayer p, NetDataReader r)
    {
        var limit = Profile(p);
        if (!Cfg.VoiceChat || !p.MapReady || !p.Connected) return;
        // The rate check comes before the length check, so a flood of malformed packets is
        // throttled as well.
        if (!limit.Voice.AllowPacket(Time))
        {
            if (limit.Voice.FloodStrike(Time)) Strike(p, "voice flood");
            return;
        }
        // The length is checked before the body is read, so a bogus packet is never parsed.
        if (r.AvailableBytes != 245) { Strike(p, "bad voice packet"); return; }
        // 245 bytes are the 2-byte sequence number plus the 243-byte voice payload, with nothing
        // left over.
        ushort seq = r.GetUShort();
        r.GetBytes(_voicePayload, 243);
        if (!VoiceCodec.Valid(_voicePayload)) { Strike(p, "bad voice packet"); return; }
        // The dead stay silent while the match is on.
        if ((_phase is MatchPhase.Playing or MatchPhase.Plane) && !p.Alive) return;
        // The clamp keeps a bad `voicerange` from making a radius that reaches across the whole map.
        float range = Math.Clamp(Cfg.VoiceRange, 1f, 500f);
        // One shared writer builds the packet once, and the same packet goes to every listener in
        // range.
        _w.Reset();
        // Layout: message byte, speaker id, sequence, payload, in that order.
        _w.Put((byte)131);
        _w.Put(p.Id);
        _w.Put(seq);
        _w.Put(_voicePayload);
        var speaker = p.Move.Pos;
        foreach (var o in Players.Values)
        {
            if (o == p || o.Bot || !o.Connected || !o.MapReady) continue;
            // Distance is taken to the listener's ViewPos, not its move position.
            if (!VoiceRules.InRange(speaker, ViewPos(o), range)) continue;
            // Each listener's own Listener admits or drops this speaker.
            if (!Profile(o).Listener.Admit(p.Id, Time)) continue;
            // Sent unreliable, so a lost packet is not resent.
            o.Peer.Send(_w, DeliveryMethod.Unreliable);
        }
    }

    private void SpawnPumpJacks()
    {
        int jacks = 0, fuel = 0;
        // Seeded from the tick count, so fuel placement differs between runs.
        var rng = new Rng((ulong)Environment.TickCount64);
        foreach (var prefab in Map.Prefabs)
        {
            if (string.IsNullOrEmpty(prefab.Path) || !prefab.Path.Contains("/monument/", StringComparison.OrdinalIgnoreCase)) continue;
            var entries = MonumentEntities.Of(prefab.Path);
            for (int i = 0; i < entries.Count; i++)
            {
                if (!entries[i].Prefab.StartsWith("pumpjack-static", StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 at = MonumentEntities.ToWorld(prefab, entries[i].Pos);
                Vector3 facing = Vector3.Transform(MonumentEntities.FacingOf(prefab.Path, i), MonumentEntities.UnityEuler(prefab.Euler));
                // Yaw comes from the reversed facing. Facing (0,0,-1) gives 0, and facing (-1,0,0)
                // gives atan2(1,0) = π/2.
                float yaw = MathF.Atan2(-facing.X, -facing.Z);
                // The panel at the drill's foot, in front of the derrick.
                Vector3 panel = at + Vector3.Transform(PumpJack.ControlLocal, Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));
                var jackEnt = CreateContainer(LootKind.PumpJack, panel, yaw, "Pump Jack", 6);
                _pumps[jackEnt.Id] = new PumpJack.State();
                jacks++;
                // Fuel beside the unit: three loose charges to carry over.
                var def = ItemDefs.Get(PumpJack.Diesel);
                // Without the diesel item the jack is still placed, just with no fuel beside it.
                if (def == null) continue;
                // A random start angle, then three charges 120 degrees apart around the jack.
                float ringYaw = rng.Next() * MathF.PI * 2f;
                for (int k = 0; k < 3; k++)
                {
                    float a = ringYaw + k * (MathF.PI * 2f / 3f);
                    // Each charge starts 3 units above the ring point and is settled by RestPos.
                    var pos = RestPos(new Vector3(at.X + MathF.Cos(a) * DieselRing, at.Y + 3f, at.Z + MathF.Sin(a) * DieselRing), 0.2f);
                    AddEntity(new NetEntity { Kind = EntKind.Collectible, Pos = pos, Yaw = rng.Next() * MathF.PI * 2f, Name = "assets/content/structures/excavator/prefabs/diesel_collectable.prefab", Def = def.Id, Amount = 1, Team = -1, World = true }, null);
                    fuel++;
                }
            }
        }
        if (jacks > 0) Log.Info($"pump jacks: {jacks} (Rust's, at the monuments), {fuel} diesel fuel beside them");
    }

    private void OnPumpJackToggle(ServerPlayer p)
    {
        var e = p.Looting;
        if (e == null || !PumpJack.IsPumpJack(e.Net) || e.Items == null) return;
        // State 3 is running. Stopping never needs fuel.
        if (e.Net.State == 3) { SetPumpJack(e, false); return; }
        // A unit without state gets fresh state here rather than being refused.
        if (!_pumps.TryGetValue(e.Id, out var state)) _pumps[e.Id] = state = new PumpJack.State();
        if (!PumpJack.HasFuel(e.Items, state)) { Notice(p, "The pump jack needs diesel fuel."); return; }
        SetPumpJack(e, true);
    }

    /// <summary>Starts the unit or stops it.</summary>
    private void SetPumpJack(SEntity e, bool on)
    {
        e.Net.State = on ? (byte)3 : (byte)1;
        MarkUpdated(e);
        foreach (var viewer in e.Looters) SendContainer(viewer, e);
    }

    /// <summary>The pump: one cycle every two seconds. A unit whose cycle ends it is stopped; otherwise its viewers are sent the slots when they change.</summary>
    private void TickPumpJacks()
    {
        // The next cycle counts from now, not from the missed time, so a late tick is not made up.
        if (Time < _nextPump) return;
        _nextPump = Time + 2d;
        List<uint> gone = null;
        List<SEntity> drums = null;
        foreach (var (id, state) in _pumps)
        {
            // Entries are collected and removed after the loop, since the dictionary cannot change
            // while it is enumerated.
            if (!_entities.TryGetValue(id, out var e) || e.Items == null) { (gone ??= new()).Add(id); continue; }
            if (e.Net.State != 3) continue;
            int before = e.Items.Version;
            var r = PumpJack.Cycle(e.Items, state);
            // Any result other than Nothing stops the unit once the loop is done.
            if (r != PumpJack.Result.Running) (drums ??= new()).Add(e);
            else if (e.Items.Version != before) foreach (var viewer in e.Looters) SendContainer(viewer, e);
        }
        if (gone != null) foreach (var id in gone) _pumps.Remove(id);
        if (drums != null) foreach (var e in drums) SetPumpJack(e, false);
    }

    /// <summary>`pump` console command: where the pump jacks are, or one placed in front of a player.</summary>
    private void AdminPump(string[] args, Action<string> reply)
    {
        if (args.Length > 1 && args[1] == "list")
        {
            var all = _entities.Values.Where(e => PumpJack.IsPumpJack(e.Net)).ToList();
            // The count covers every unit, but only the first 12 are listed.
            reply($"{all.Count} pump jacks ({all.Count(e => e.Net.State == 3)} running): " + string.Join("; ", all.Take(12).Select(e => $"{e.Id} at {e.Net.Pos.X:F0},{e.Net.Pos.Y:F1},{e.Net.Pos.Z:F0}")));
            return;
        }
        // Only "pump <id> here" places a unit; any other form prints the usage.
        var p = args.Length > 2 && args[2] == "here" ? Find(args[1]) : null;
        if (p == null) { reply("pump <id> here|list"); return; }
        // Ahead of the owner's feet, on the ground.
        var spot = p.Move.Pos + MathX.FlatForward(p.Yaw) * 1.8f;
        // Never below the player's own height, so a player standing above the terrain gets the
        // unit at the player's level.
        spot.Y = Math.Max(Map.Height(spot.X, spot.Z), p.Move.Pos.Y);
        var e = CreateContainer(LootKind.PumpJack, spot, p.Yaw, "Pump Jack", 6);
        _pumps[e.Id] = new PumpJack.State();
        reply($"pump jack {e.Id} placed");
    }

    /// <summary>Refuses a move into or out of a pump jack that would put an item where it cannot go, and resends the container so the player's view goes back to what it was.</summary>
    private bool PumpJackRefuses(ServerPlayer p, ContainerId sc, int ss, ContainerId dc, ref int ds)
    {
        var e = p.Looting;
        if (e == null || !PumpJack.IsPumpJack(e.Net)) return false;
        if (sc != ContainerId.Loot && dc != ContainerId.Loot) return false;
        var src = ContainerFor(p, sc); var dst = ContainerFor(p, dc);
        if (src?[ss] is not { } moving || dst == null) return false;
        string why = null;
        // Moving between the outlet slots of the unit is always allowed.
        bool takesOut = sc == ContainerId.Loot && dc == ContainerId.Loot && ss >= 1 && ds >= 1 && ds != 255;
        if (dc == ContainerId.Loot && !takesOut)
        {
            // ds is passed by ref. 255 means no slot was chosen, and the slot picked here goes
            // back to the caller. A negative result refuses the move.
            if (ds == 255) { ds = PumpJack.SlotFor(moving.DefId); if (ds < 0) why = "The pump jack only takes diesel fuel."; }
            else if (!PumpJack.CanPlace(ds, moving.DefId)) why = ds >= 1 ? "That's where the fuel comes out." : "The pump jack only takes diesel fuel.";
        }
        // When taking out of the unit onto an occupied slot holding a different item, that item
        // swaps back into the source slot, so it must be allowed there.
        if (why == null && sc == ContainerId.Loot && ds != 255 && ds >= 0 && dst[ds] is { } n) { if (n.DefId != moving.DefId && !takesOut && !PumpJack.CanPlace(ss, n.DefId)) why = "That can't go into the pump jack."; }
        if (why == null) return false;
        Notice(p, why);
        p.InvSentVersion = -1;
        SendContainer(p, e);
        return true;
    }

    /// <summary>The field, read once per map. Null on a map without radiation zones, and then there is nothing to compute and nothing to send.</summary>
    private RadiationZones.Field RadField()
    {
        // The cache is keyed on the map object itself. Because a null field fails this check, a
        // map without zones is looked up again on every call.
        if (!ReferenceEquals(_radMap, Map) || _radField == null)
        {
            _radMap = Map;
            _radField = RadiationZones.For(Map);
            if (_radField != null) Log.Info($"radiation ({(Cfg.Radiation ? "on" : "off")}): {_radField.All.Count} volumes in {_radField.Sources.Values.Sum()} prefabs" + (_radField.Sources.Count > 0 ? " (" + string.Join(", ", _radField.Sources.OrderBy(k => k.Key).Select(k => k.Value > 1 ? $"{k.Key} x{k.Value}" : k.Key)) + ")" : ""));
        }
        return _radField;
    }

    /// <summary>Radiation for one player: the level follows what the field says at the player's point, and weather protection scales the damage. Skipped, and cleared, for a player who is dead, out of the match, swimming or in a vehicle, in god mode or in training.</summary>
    private void TickRadiation(ServerPlayer p, float dt)
    {
        if (!Cfg.Radiation) return;
        // `swimming` is true only for a living player in the match who is not in swim mode and is
        // not entering, inside or leaving a vehicle.
        bool swimming = p.Alive && p.InMatch && p.Move.Mode != MoveMode.Swim && p.Move.Mode is not MoveMode.Driving;
        if (!swimming || p.God || Training)
        {
            // Leaving these conditions clears the level at once.
            p.RadiationLevel = 0f;
            _radLogged.Remove(p.Id);
            return;
        }
        var field = RadField();
        float rads = field == null || field.All.Count == 0 ? 0f : field.Level(p.Move.Pos, RadiationZones.Protection(p.Inv.Wear.Items));
        // One line on entering a zone or when the reading moves by more than 5, with the numbers that decide the outcome.
        if (rads > 0f)
        {
            // If 12 was logged, a reading of 18 logs again and 16 does not.
            if (!_radLogged.TryGetValue(p.Id, out float before) || MathF.Abs(before - rads) > 5f)
            {
                _radLogged[p.Id] = rads;
                Log.Info($"[radiation] {p.Name} at {p.Move.Pos.X:F0} {p.Move.Pos.Y:F0} {p.Move.Pos.Z:F0}: {rads:F1} rads (raw {field.Raw(p.Move.Pos):F1}, protection {RadiationZones.Protection(p.Inv.Wear.Items):F0}), poisoning {p.RadiationLevel:F0}");
            }
        }
        else _radLogged.Remove(p.Id);
        // Step updates RadiationLevel in place and returns the damage factor. Zero or less means
        // no damage this tick.
        float dmgFactor = RadiationZones.Step(ref p.RadiationLevel, rads, dt);
        if (dmgFactor <= 0f) return;
        // Weather protection in the radiation column scales the dose.
        var weather = p.Inv.ProtectionFor(null)[13];
        // The clamp keeps the multiplier between 0 and 2. Weather 0.4 gives 0.6 of the dose, -0.5
        // gives 1.5, and 1 or more gives none.
        dmgFactor *= 1f - Math.Clamp(weather, -1f, 1f);
        ApplyDamage(p, dmgFactor, null, 0, DamageType.Radiation, false, Vector3.Zero);
    }

    /// <summary>Rust's recyclers, one at each spot a monument has one.</summary>
    private void SpawnRecyclers()
    {
        int recyclers = 0;
        foreach (var prefab in Map.Prefabs)
        {
            if (string.IsNullOrEmpty(prefab.Path) || !prefab.Path.Contains("/monument/", StringComparison.OrdinalIgnoreCase)) continue;
            var entries = MonumentEntities.Of(prefab.Path);
            for (int i = 0; i < entries.Count; i++)
            {
                if (!entries[i].Prefab.StartsWith("recycler", StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 at = MonumentEntities.ToWorld(prefab, entries[i].Pos);
                Vector3 facing = Vector3.Transform(MonumentEntities.FacingOf(prefab.Path, i), MonumentEntities.UnityEuler(prefab.Euler));
                // Twelve slots: 0 to 5 are input and 6 up are output, as TickRecyclers and Put use
                // them.
                CreateContainer(LootKind.Recycler, at, MathF.Atan2(-facing.X, -facing.Z), "Recycler", 12);
                recyclers++;
            }
        }
        if (recyclers > 0) Log.Info($"recyclers: {recyclers} (Rust's, at the monuments)");
    }

    /// <summary>The loot panel's switch: hands off to whatever machine is open, and otherwise starts or stops a recycler, which only starts with something in its input slots.</summary>
    private void OnRecyclerToggle(ServerPlayer p)
    {
        var e = p.Looting;
        // If something is open but has no entity container, the toggle does nothing.
        if (e != null && ContainerFor(p, ContainerId.Loot) == null) return;
        // The handlers run in this order and the first that takes the toggle ends it. The recycler
        // comes last.
        if (TradeToggle(p)) return;
        if (ExcavatorToggle(p)) return;
        if (PumpJack.IsPumpJack(e?.Net)) { OnPumpJackToggle(p); return; }
        if (Refining.IsRefinery(e?.Net)) { OnRefineryToggle(p); return; }
        if (e == null || e.Kind != EntKind.Container || e.Net.Sub != 8) return;
        if (e.Net.State == 3) { RecyclerSwitch(e, false); return; }
        bool loaded = false;
        // Only the six input slots, 0 to 5, count. An empty recycler does not start and gives no
        // notice.
        for (int i = 0; i < 6 && !loaded; i++) loaded = e.Items != null && e.Items[i] != null && Recycling.Recyclable(e.Items[i].Def);
        if (loaded) RecyclerSwitch(e, true);
    }

    /// <summary>Starts the recycler, with its first cycle two seconds away, or stops it.</summary>
    private void RecyclerSwitch(SEntity e, bool on)
    {
        e.Net.State = (byte)(on ? 3 : 1);
        // The first cycle is two seconds from now. Stopping drops the schedule.
        if (on) _recycleDue[e.Id] = Time + 2d;
        else _recycleDue.Remove(e.Id);
        MarkUpdated(e);
        foreach (var viewer in e.Looters) SendContainer(viewer, e);
        EventAll(new GameEvent { Kind = EvKind.RecyclerToggle, Pos = e.Net.Pos, Flags = (byte)(on ? 1 : 0) }, e.Net.Pos, 40f, null);
    }

    /// <summary>Each running recycler takes one item from its first filled input slot every two seconds and puts what it yields into the output slots. It stops when the input is empty or the output has no room.</summary>
    private void TickRecyclers()
    {
        if (_recycleDue.Count == 0) return;
        // Due ids are copied out first because the loop below adds to and removes from
        // _recycleDue.
        _recycleDueNow.Clear();
        foreach (var (id, due) in _recycleDue)
            if (Time >= due) _recycleDueNow.Add(id);
        foreach (var id in _recycleDueNow)
        {
            if (!_entities.TryGetValue(id, out var e) || e.Kind != EntKind.Container || e.Net.Sub != 8 || e.Net.State != 3 || e.Items == null)
            {
                _recycleDue.Remove(id);
                continue;
            }
            // It is rescheduled before the work, so a cycle that stops the recycler is then
            // removed again by RecyclerSwitch.
            _recycleDue[id] = Time + 2d;
            int slot = -1;
            for (int i = 0; i < 6; i++)
            {
                if (e.Items[i] != null && Recycling.Recyclable(e.Items[i].Def)) { slot = i; break; }
            }
            if (slot < 0) { RecyclerSwitch(e, false); continue; }
            var item = e.Items[slot];
            var output = Recycling.Yield(item.Def, _rng);
            // Nothing is consumed unless every yielded stack fits, all of them together: each is
            // checked and put in turn into a copy of the output slots. Otherwise the recycler stops
            // with its input intact.
            var trial = new ItemContainer(e.Items.Size);
            for (int i = 6; i < trial.Size; i++) trial[i] = e.Items[i]?.Clone();
            if (!output.All(o => { bool fits = HasRoom(trial, o.Item1, o.Item2); Put(trial, o.Item1, o.Item2); return fits; })) { RecyclerSwitch(e, false); continue; }
            if (--item.Amount <= 0) e.Items[slot] = null;
            else e.Items.Version++;
            foreach (var (def, amount) in output) Put(e.Items, def, amount);
            bool loaded = false;
            for (int i = 0; i < 6 && !loaded; i++) loaded = e.Items[i] != null;
            if (loaded) foreach (var viewer in e.Looters) SendContainer(viewer, e);
            else RecyclerSwitch(e, false);
        }

        // Tops up stacks of the same item in the output slots first, then fills empty ones.
        static void Put(ItemContainer into, ushort def, int amount)
        {
            // An unknown item stacks to 1.
            int max = ItemDefs.Get(def)?.MaxStack ?? 1;
            for (int i = 6; i < into.Size && amount > 0; i++)
            {
                if (into[i] == null || into[i].DefId != def || into[i].Amount >= max) continue;
                // With a max of 1000, a stack of 950 and 120 to add, 50 go here and 70 remain.
                int add = Math.Min(amount, max - into[i].Amount);
                into[i].Amount += add;
                amount -= add;
                into.Version++;
            }
            // Put reports no remainder that finds no slot; the caller checks HasRoom on a copy
            // before calling it.
            for (int i = 6; i < into.Size && amount > 0; i++)
            {
                if (into[i] != null) continue;
                int add = Math.Min(amount, max);
                into[i] = new Item(def, add);
                amount -= add;
            }
        }
    }

    /// <summary>Rust's small oil refineries at the monuments, each with a wood charge to start with.</summary>
    private void SpawnRefineries()
    {
        int refineries = 0;
        foreach (var prefab in Map.Prefabs)
        {
            if (string.IsNullOrEmpty(prefab.Path) || !prefab.Path.Contains("/monument/", StringComparison.OrdinalIgnoreCase)) continue;
            var entries = MonumentEntities.Of(prefab.Path);
            for (int i = 0; i < entries.Count; i++)
            {
                if (!entries[i].Prefab.StartsWith("small_refinery_static", StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 at = MonumentEntities.ToWorld(prefab, entries[i].Pos);
                Vector3 facing = Vector3.Transform(MonumentEntities.FacingOf(prefab.Path, i), MonumentEntities.UnityEuler(prefab.Euler));
                // Five slots, starting with 100 wood.
                CreateContainer(LootKind.Refinery, at, MathF.Atan2(-facing.X, -facing.Z), "Small Oil Refinery", 5, new List<Item>
                {
                    // The wood charge left in it: enough to start with.
                    new(Refining.Wood, 100),
                });
                refineries++;
            }
        }
        if (refineries > 0) Log.Info($"oil refineries: {refineries} (Rust's, at the monuments)");
    }

    /// <summary>Rust's oil barrel, placed a quarter of the time, with the oil barrel's loot.</summary>
    private bool TrySpawnOilBarrel(Rng rng, Vector3 p)
    {
        // No barrel when the crude oil item is missing.
        if (Refining.Crude == 0 || !rng.Chance(.25f)) return false;
        var loot = Refining.OilBarrelLoot(rng);
        HookLoot(LootKind.Barrel, p, loot);
        CreateContainer(LootKind.Barrel, p, rng.Next() * MathF.PI * 2f, "Oil Barrel", 6, loot);
        return true;
    }

    private void OnRefineryToggle(ServerPlayer p)
    {
        var e = p.Looting;
        if (e == null || !Refining.IsRefinery(e.Net) || e.Items == null) return;
        if (e.Net.State == 3) { SetRefinery(e, false); return; }
        // It burns wood, so it only lights with wood in the fuel slot.
        if (e.Items[0]?.DefId != Refining.Wood) { Notice(p, "The refinery needs wood to burn."); return; }
        SetRefinery(e, true);
    }

    /// <summary>Lights the refinery or puts it out; its cycle state starts and stops with it.</summary>
    private void SetRefinery(SEntity e, bool on)
    {
        // Off is 1 for containers and 0 for other kinds, such as the deployed refinery the oil
        // command places.
        e.Net.State = on ? (byte)3 : (byte)(e.Kind == EntKind.Container ? 1 : 0);
        // TryAdd keeps the cycle state of a refinery that is already in the table.
        if (on) _refining.TryAdd(e.Id, new Refining.State());
        else _refining.Remove(e.Id);
        MarkUpdated(e);
        foreach (var viewer in e.Looters) SendContainer(viewer, e);
        EventAll(new GameEvent { Kind = EvKind.RefineryToggle, Pos = e.Net.Pos, Flags = (byte)(on ? 1 : 0) }, e.Net.Pos, 50f, null);
    }

    /// <summary>Each burning refinery's cycle, twice a second.</summary>
    private void TickRefineries()
    {
        if (Time < _nextRefine) return;
        _nextRefine = Time + 0.5;
        List<uint> gone = null;
        List<SEntity> spent = null;
        foreach (var (id, state) in _refining)
        {
            // Entries for gone, itemless or unlit refineries are dropped, so a refinery put out by
            // SetRefinery does not linger here.
            if (!_entities.TryGetValue(id, out var e) || e.Items == null || e.Net.State != 3) { (gone ??= new()).Add(id); continue; }
            int before = e.Items.Version;
            var r = Refining.Cycle(e.Items, state, _rng.Next());
            if (r != Refining.Result.Burning)
            {
                (spent ??= new()).Add(e);
            }
            else if (e.Items.Version != before)
                foreach (var viewer in e.Looters) SendContainer(viewer, e);
        }
        if (gone != null) foreach (var id in gone) _refining.Remove(id);
        if (spent != null) foreach (var e in spent) SetRefinery(e, false);
    }

    /// <summary>`oil` console command: where the refineries are, or a barrel or a refinery placed in front of a player.</summary>
    private void AdminOil(string[] args, Action<string> reply)
    {
        if (args.Length > 1 && args[1] == "list")
        {
            var all = _entities.Values.Where(e => Refining.IsRefinery(e.Net)).ToList();
            reply($"{all.Count} refineries ({all.Count(e => e.Net.State == 3)} lit): " + string.Join("; ", all.Take(12).Select(e => $"{e.Id} at {e.Net.Pos.X:F0},{e.Net.Pos.Y:F1},{e.Net.Pos.Z:F0}")));
            return;
        }
        var p = args.Length > 2 ? Find(args[1]) : null;
        // args[2] is only read when Find ran, which needs at least three arguments.
        if (p == null || args[2] is not ("barrel" or "refinery")) { reply("oil <id> barrel|refinery|list"); return; }
        // The barrel goes 1.8 ahead and the refinery 2.5.
        var at = p.Move.Pos + MathX.FlatForward(p.Yaw) * (args[2] == "barrel" ? 1.8f : 2.5f);
        at.Y = Math.Max(Map.Height(at.X, at.Z), p.Move.Pos.Y);
        if (args[2] == "barrel")
        {
            var rng = new Rng((ulong)Environment.TickCount64);
            CreateContainer(LootKind.Barrel, at, rng.Next() * MathF.PI * 2f, "Oil Barrel", 6, Refining.OilBarrelLoot(rng));
            reply("oil barrel placed");
            return;
        }
        var def = ItemDefs.Get("small.oil.refinery");
        if (def?.Deploy == null) { reply("no small.oil.refinery item"); return; }
        // Turned half a turn from the player's yaw. Team and owner come from the player.
        var e = AddEntity(new NetEntity { Kind = EntKind.Deployable, Def = def.Id, Pos = at, Yaw = p.Yaw + MathF.PI, Team = p.Team, Health = def.Deploy.Health, MaxHealth = def.Deploy.Health }, new ItemContainer(def.Deploy.Slots));
        e.Owner = p.Id;
        reply($"oil refinery {e.Id} placed");
    }
}
