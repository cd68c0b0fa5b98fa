/*
 * Places outpost scientists at monuments, spawns scrap-trading shops, and handles buying from them
 * and calling dead players back by Chinook. It also flies those Chinooks, relays clients' skin
 * packs to each other in pieces, and keeps the match's sky clock and weather. ShopNear gates both
 * shop actions, and a call-back hands its flight to TickCh47s, which moves the aircraft and its
 * linked riders each tick. Flights live in both _ch47s and _objects and leave both together. Every
 * sky read or admin sky command runs SkyInit first, which reads the config only once.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

/// <summary>
/// Authoritative game: lobby, match flow, movement, combat, loot, zone, scoring.
/// </summary>
public sealed partial class GameServer : INetEventListener
{
    // ---- outpost scientists (CH47 events) ---------------------------------
    Vector3? GuardSpot(Rng rng, MapMonument m, float r)
    {
        // A position for which IsRig holds gets no guard spot; null tells the caller that no spot
        // was found.
        if (IsRig(Map, m.Pos)) return null;
        var reach = MonumentReach(m.Pos, m.Radius);
        // Up to 30 random samples; if none passes every check the method returns null.
        for (int tries = 0; tries < 30; tries++)
        {
            float ang = rng.Next() * MathF.Tau;
            // Taking the square root of the draw spreads samples evenly by area over the disc of
            // radius r instead of bunching them at the centre: a draw of 0.25 lands at half of r.
            float dist = r * MathF.Sqrt(rng.Next());
            float x = m.Pos.X + MathF.Cos(ang) * dist;
            float z = m.Pos.Z + MathF.Sin(ang) * dist;
            // Water and points within 2 m of a house are skipped without probing the ground.
            if (!Map.IsLand(x, z) || NearHouse(new Vector2(x, z), 2f)) continue;
            float y = World.GroundHeight(x, z, 0.4f, Map.Height(x, z) + 1.2f, _probe);
            // A sample is accepted only if StandSpot gives a spot, SciSpotProblem finds nothing
            // wrong, and no existing scientist stands within 2 m (squared distance 4).
            if (StandSpot(x, z, y) is { } s && SciSpotProblem(reach, s) == null
                && !_scientists.Any(o => Vector3.DistanceSquared(o.P.Move.Pos, s) < 4f))
                return s;
        }
        return null;
    }

    /// <summary>A mission scientist placed on a bad spot of a monument is moved to the nearest good one within 16 m.</summary>
    Vector3 MissionSciSpot(Vector3 at, JsonNode place, string id)
    {
        // Without prefab collision data, or when the placement names an entity, the given position
        // is kept unchanged.
        if (_prefabCol == null || (place as JsonObject)?["entity"] != null) return at;
        var mon = SciMonument(at);
        // Monuments whose name contains "underwater" and positions MissionIndoors reports are left
        // as placed.
        if (mon == null || mon.Name.Contains("underwater", StringComparison.OrdinalIgnoreCase) || MissionIndoors(at)) return at;
        var reach = MonumentReach(mon.Pos, mon.Radius);
        var problem = SciSpotProblem(reach, at);
        // The problem text is kept for the log lines below; a null problem means the spot is fine.
        if (problem == null) return at;
        // Rings are tried at whole-metre radii from 1 to 16, nearest first, so the first spot that
        // passes is the closest one this search finds.
        for (float dist = 1f; dist <= 16f; dist++)
        {
            // The ring's sample count grows with its radius, with at least 6: radius 1 gets 6
            // points and radius 10 gets 60, about one per metre of its 63 m circumference.
            for (int k = 0, n = Math.Max(6, (int)(dist * 6f)); k < n; k++)
            {
                float ang = k * MathF.Tau / n;
                float x = at.X + MathF.Cos(ang) * dist;
                float z = at.Z + MathF.Sin(ang) * dist;
                // At each point the ground probe starts at three heights relative to the original
                // spot: 0.6 m and 2.5 m above, and 2 m below.
                foreach (var dy in new[] { 0.6f, 2.5f, -2f })
                {
                    float y = World.GroundHeight(x, z, 0.4f, at.Y + dy, _probe);
                    // Ground found more than 3 m above or below the original height is rejected,
                    // keeping the new spot near the original level.
                    if (MathF.Abs(y - at.Y) > 3f) continue;
                    // Scientists here only need 1.5 m of spacing (squared distance 2.25), closer
                    // than the 2 m that GuardSpot requires.
                    if (StandSpot(x, z, y) is { } s && SciSpotProblem(reach, s) == null
                        && !_scientists.Any(o => Vector3.DistanceSquared(o.P.Move.Pos, s) < 2.25f))
                    {
                        // Invariant culture makes the coordinates print with a decimal point
                        // whatever the server's locale.
                        Log.Game(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"mission {_missionId}: {id} at {at.X:F1},{at.Y:F1},{at.Z:F1} was {problem}: moved {Vector3.Distance(at, s):F1} m to {s.X:F1},{s.Y:F1},{s.Z:F1}"));
                        return s;
                    }
                }
            }
        }
        // When nothing within 16 m passes, the scientist keeps its original spot and the problem
        // is logged as a warning.
        Log.Warn($"mission {_missionId}: {id}: {problem}, and no better spot found within 16 m");
        return at;
    }

    // ---- shops -------------------------------------------------------------
    void SpawnShops(Rng rng)
    {
        // With shops switched off in the config, no shop entity of any kind is spawned.
        if (!Cfg.Shops) return;
        int count = 0;
        foreach (var zone in Map.SafeZones)
        {
            foreach (var (pos, yaw, kind) in zone.Shops)
            {
                // Team carries the safe zone's index. ShopNear reads it to find the zone's sentry
                // state, and a call-back reads it to pick the Chinook's destination. Sub carries
                // the shop kind that OnShopBuy casts back to ShopKind.
                AddEntity(new NetEntity { Kind = EntKind.Shop, Pos = pos, Yaw = yaw, Sub = (byte)kind, Team = zone.Index, World = true }, null);
                count++;
            }
            // a zone without shops of its own gets one beside the first bench the builder put there
            if (zone.Shops.Count == 0 && _safeBenches.TryGetValue(zone.Index, out var benches) && benches.Count > 0)
            {
                // The fallback shop stands 1.2 m along +X from the zone's first bench, with a
                // random yaw and kind 0.
                AddEntity(new NetEntity { Kind = EntKind.Shop, Pos = benches[0] + new Vector3(1.2f, 0f, 0f), Yaw = rng.Next() * MathF.Tau, Sub = 0, Team = zone.Index, World = true }, null);
                count++;
            }
        }
        if (Cfg.MapExtras)
        {
            // Map profile machines are only turned into shops when the profile lists at least one
            // offer at that position. Team -1 ties them to no safe zone, so ShopNear's sentry
            // check and LaunchCh47's zone lookup both skip them.
            foreach (var machine in Shops.ProfileMachines(Map))
            {
                if (Shops.OffersOf(Map, ShopKind.MapProfile, machine.Pos).Length == 0) continue;
                AddEntity(new NetEntity { Kind = EntKind.Shop, Pos = machine.Pos, Yaw = MapExtras.YawOf(machine.Euler.Y), Sub = (byte)ShopKind.MapProfile, Team = -1, World = true }, null);
                count++;
            }
        }
        // Nothing is logged when no shop was spawned.
        if (count > 0)
            Log.Info($"shops: {count} (scrap trading; dead players' skulls call them back during the first {Cfg.CallBackZones} zones)");
    }

    SEntity? ShopNear(ServerPlayer p, uint shopId)
    {
        // Only a living player who is walking or swimming can trade; in any other movement mode
        // the request is dropped without a notice.
        if (!p.Alive || p.Move.Mode is not (MoveMode.Walk or MoveMode.Swim)) return null;
        // The id must name an existing entity of the shop kind; anything else is ignored silently.
        if (!_entities.TryGetValue(shopId, out var shop) || shop.Kind != EntKind.Shop) return null;
        // The reach test is the straight 3D distance, so a player standing well above or below a
        // shop counts as too far.
        if (Vector3.Distance(shop.Net.Pos, p.Move.Pos) > 5.5f)
        {
            Notice(p, "Too far from the shop.");
            return null;
        }
        // A zone whose _safeState entry is 2 closes its shops. The bounds checks keep shops with
        // Team -1, or a zone beyond the state array, open.
        if (shop.Net.Team >= 0 && _safeState != null && shop.Net.Team < _safeState.Length && _safeState[shop.Net.Team] == 2)
        {
            Notice(p, "The shop is closed - the sentries are firing!");
            return null;
        }
        return shop;
    }

    void OnShopBuy(ServerPlayer p, uint shopId, int offer)
    {
        var shop = ShopNear(p, shopId);
        if (shop == null) return;
        // The offer list is rebuilt from the map, the shop's kind and its position on each
        // request. An out-of-range index from the client is dropped silently.
        var offers = Shops.OffersOf(Map, (ShopKind)shop.Net.Sub, shop.Net.Pos);
        if (offer < 0 || offer >= offers.Length) return;
        var o = offers[offer];
        // Vehicle offers go to BuyVehicle, which handles both the payment and the delivery.
        if (o.Vehicle is { } vehicle)
        {
            BuyVehicle(p, shop, o, vehicle);
            return;
        }
        var item = ItemDefs.Get(o.Item);
        var currency = ItemDefs.Get(o.Currency);
        // If either the item or the currency definition is unknown, the purchase stops before
        // anything is taken.
        if (item == null || currency == null) return;
        // Nothing is taken unless the player holds the full price.
        if (p.Inv.Count(currency.Id) < o.Price)
        {
            Notice(p, $"You need {o.Price} {currency.Name} for {o.Amount} {item.Name} (you have {p.Inv.Count(currency.Id)}).");
            return;
        }
        // The currency is taken before the goods are given. A weapon arrives with its magazine
        // full (MagSize as its ammo); other items carry 0.
        p.Inv.Take(currency.Id, o.Price);
        int left = p.Inv.Give(new Item(item.Id, o.Amount, item.Weapon?.MagSize ?? 0));
        // Whatever does not fit in the inventory is dropped one step ahead of the player, without
        // loaded ammo.
        if (left > 0) DropItem(new Item(item.Id, left, 0), p.Move.Pos + MathX.FlatForward(p.Yaw));
        Event(p, new GameEvent { Kind = EvKind.ShopBuy, Def = item.Id, Value = o.Amount, Pos = shop.Net.Pos });
        Log.Game($"{p.Name} bought {o.Amount} {item.Name} for {o.Price} scrap");
    }

    /// <summary>Hands a dead player's skull to a shop: a Chinook flies them back in, fresh, to that safe zone.</summary>
    void OnCallBack(ServerPlayer p, uint shopId, ushort owner)
    {
        var shop = ShopNear(p, shopId);
        if (shop == null) return;
        // Call-backs need a running countdown or match and an existing zone.
        if (_phase is not (MatchPhase.Countdown or MatchPhase.Playing) || _zone == null)
        {
            Notice(p, "Players can only be called back during the match.");
            return;
        }
        // With CallBackZones set to 3, zone phases 0, 1 and 2 pass and phase 3 is refused.
        if (_zone.State.Phase >= Cfg.CallBackZones)
        {
            Notice(p, $"Too late: players can only be called back during the first {Cfg.CallBackZones} zones.");
            return;
        }
        // The target must be a known non-NPC player who is taking part in this match.
        if (!Players.TryGetValue(owner, out var t) || t.Npc || !t.InMatch)
        {
            Notice(p, "That player isn't in this match.");
            return;
        }
        if (t.Alive)
        {
            Notice(p, t.Name + " is still alive.");
            return;
        }
        // Bots can be called back without a connection; human players must still be connected.
        if (!t.Bot && !t.Connected)
        {
            Notice(p, t.Name + " has left the game.");
            return;
        }
        // Main is searched before Belt, and exactly one matching skull is removed: the skull whose
        // Ammo field holds the dead player's id. Once paid, the inner loop's condition stops all
        // further matches. Bumping Version marks the container as changed.
        bool paid = false;
        foreach (var c in new[] { p.Inv.Main, p.Inv.Belt })
        {
            for (int i = 0; i < c.Size && !paid; i++)
            {
                var it = c[i];
                if (it != null && it.DefId == 700 && it.Ammo == owner)
                {
                    c[i] = null;
                    c.Version++;
                    paid = true;
                }
            }
        }
        if (!paid)
        {
            Notice(p, "You need " + t.Name + "'s skull.");
            return;
        }

        // The flight is launched first so that the player's new position can start at the
        // aircraft.
        var heli = LaunchCh47(shop.Net.Team, shop.Net.Pos);
        // The whole move state is replaced, so no velocity or other movement state carries over
        // from the death.
        t.Move = new MoveState { Mode = MoveMode.InPlane, Pos = heli.Obj.Pos };
        // Health, bleeding, downed and revive state, spectating and match results are all reset.
        // Food and water are drawn fresh from the metabolism start ranges, as for a new player.
        t.Health = 100f;
        t.HealPending = 0f;
        t.Bleeding = false;
        t.BleedRate = 0f;
        t.BleedLeft = 0f;
        t.DownedHp = 0f;
        t.KnockCount = 0;
        t.ReviveProgress = 0f;
        t.RevivedBy = null;
        t.ReviveTarget = 0;
        t.Spectating = 0;
        t.Placement = 0;
        t.Survived = 0;
        t.Oxygen = 1f;
        t.Calories = _rng.Range(Metabolism.CaloriesStartMin, Metabolism.CaloriesStartMax);
        t.Hydration = _rng.Range(Metabolism.HydrationStartMin, Metabolism.HydrationStartMax);
        // The inventory is wiped before the starting items are given, so nothing the player held
        // before dying returns.
        t.Inv.Clear();
        t.ActiveSlot = 0;
        t.ReloadEnd = t.UseEnd = -1;
        t.Crafts.Clear();
        GiveStartingItems(t);
        // The link runs both ways. TickCh47s only moves riders whose Ride still points at this
        // flight.
        t.Ride = heli;
        heli.Riders.Add(t);
        // Any elimination recorded for the called-back player's team is dropped.
        _teamEliminations.RemoveAll(x => x.Item1 == t.Team);
        // The shop's zone index is clamped before naming a safe zone in the announcement.
        Announce($"{p.Name} called {t.Name} back: a Chinook is bringing them to the {Map.SafeZones[Math.Clamp(shop.Net.Team, 0, Map.SafeZones.Count - 1)].Name}");
        RosterDirty();
        BroadcastMatch();
    }

    Ch47Flight LaunchCh47(int zone, Vector3 shopPos)
    {
        // An index outside the safe zone list, such as -1 for a map profile shop, makes the flight
        // head for the shop itself.
        var safe = zone >= 0 && zone < Map.SafeZones.Count ? Map.SafeZones[zone] : null;
        var at = safe?.Pos ?? shopPos;
        float ground = Map.Height(at.X, at.Z);
        // The destination sits 85 m above the higher of the ground and the water.
        var to = new Vector3(at.X, MathF.Max(ground, Map.WaterLevel(at.X, at.Z)) + 85f, at.Z);
        float ang = _rng.Next() * MathF.Tau;
        var dir = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
        // The start lies up to 900 m back along a random heading, less on small maps: with Half
        // 1000 it is 900 m, with Half 500 it is 450 m.
        var from = to - dir * MathF.Min(900f, Map.Half * 0.9f);
        // The start is clamped to 97 % of the half extent so that it stays inside the map.
        float edge = Map.Half * 0.97f;
        from.X = Math.Clamp(from.X, -edge, edge);
        from.Z = Math.Clamp(from.Z, -edge, edge);
        // The flight starts at least 40 m above both its destination and the highest terrain, then
        // descends to the destination.
        from.Y = MathF.Max(to.Y + 40f, Map.MaxHeight + 40f);
        var flight = new Ch47Flight
        {
            From = from,
            To = to,
            Dir = Vector3.Normalize(new Vector3(to.X - from.X, 0f, to.Z - from.Z)),
            Start = Time,
            Zone = zone,
        };
        // The duration assumes 45 m/s: a 900 m approach that drops 100 m is about 905 m long and
        // takes about 20 s.
        flight.Duration = Vector3.Distance(from, to) / 45f;
        // Obj is the flight's world object; Def is 0 in flight and is set to 1 once a landing
        // flight touches down.
        flight.Obj = new SObject { Id = NextId(), Def = 0, Kind = 3, Pos = from };
        _objects.Add(flight.Obj);
        _ch47s.Add(flight);
        return flight;
    }

    void TickCh47s()
    {
        // The loop walks backwards so that RemoveAt does not skip the next flight.
        for (int i = _ch47s.Count - 1; i >= 0; i--)
        {
            var f = _ch47s[i];
            // While DroppedAt is negative the flight is still on its approach.
            if (f.DroppedAt < 0)
            {
                // Progress is the elapsed time over the duration, clamped to 0 to 1; the duration
                // is floored at 1 s for the division.
                float t = (float)Math.Clamp((Time - f.Start) / Math.Max(1, f.Duration), 0, 1);
                // eases in over the last 15 % of the way
                float k = t < 0.85f ? t : 0.85f + (1f - MathF.Pow(1f - (t - 0.85f) / 0.15f, 2f)) * 0.15f;
                // Worked through the easing: t 0.85 gives k 0.85, t 0.925 gives 0.85 + 0.75 × 0.15
                // = 0.9625, and t 1 gives 1.
                f.Obj.Pos = Vector3.Lerp(f.From, f.To, k);
                // Linked riders in the plane hang 2.5 m below the aircraft.
                foreach (var r in f.Riders)
                    if (r.Ride == f && r.Move.Mode == MoveMode.InPlane)
                        r.Move.Pos = f.Obj.Pos - new Vector3(0f, 2.5f, 0f);
                // On arrival every linked rider is unlinked. Those still in the plane fall from 4
                // m below and 3 m behind the aircraft, moving forward at 4 m/s.
                if (t >= 1f)
                {
                    foreach (var r in f.Riders)
                    {
                        if (r.Ride != f) continue;
                        r.Ride = null;
                        if (r.Move.Mode != MoveMode.InPlane) continue;
                        r.Move.Mode = MoveMode.Freefall;
                        r.Move.Pos = f.Obj.Pos - new Vector3(0f, 4f, 0f) - f.Dir * 3f;
                        r.Move.Vel = f.Dir * 4f;
                        r.Move.AirPeakY = r.Move.Pos.Y;
                        r.Move.JumpHeld = true;
                    }
                    // Setting DroppedAt ends the approach; mission callbacks and Arrived run once,
                    // on this tick only.
                    f.DroppedAt = Time;
                    if (f.Mission) MissionCh47Arrived(f);
                    f.Arrived?.Invoke();
                }
                continue;
            }

            // Mission flights told to land or unload descend onto LandAt instead of flying off.
            if (f.Mission && (f.Land || f.Unloading))
            {
                if (!f.Landed)
                {
                    // The aircraft snaps over LandAt and sinks 0.15 m per tick, never lower than
                    // 0.4 m above the landing height.
                    float y = MathF.Max(f.LandAt.Y + 0.4f, f.Obj.Pos.Y - 0.15f);
                    f.Obj.Pos = new Vector3(f.LandAt.X, y, f.LandAt.Z);
                    // Touchdown counts once the aircraft is within 0.45 m of the landing height,
                    // which the 0.4 m floor guarantees.
                    if (y > f.LandAt.Y + 0.45f) continue;
                    f.Landed = true;
                    if (f.DropSpec != null) MissionCh47Unload(f);
                    // A landing flight stays parked, because the Land check on the waiting step
                    // below keeps skipping it.
                    if (f.Land)
                    {
                        f.Obj.Def = 1;
                        Announce("The Chinook has landed: get in with F.");
                        _mDirty = true;
                        continue;
                    }
                    // An unloading flight leaves 2.5 s after touchdown by setting DroppedAt and
                    // entering the fly-off.
                    f.UnloadedAt = Time;
                    continue;
                }
                if (f.Land || Time - f.UnloadedAt <= 2.5) continue;
                f.Landed = false;
                f.Unloading = false;
                f.DroppedAt = Time;
                continue;
            }

            // During fly-off each tick moves the aircraft 1/30 of 45 m/s forward and 6 m/s up.
            f.Obj.Pos += (f.Dir * 45f + new Vector3(0f, 6f, 0f)) * (1f / 30f);
            // Twenty-five seconds after the drop, the aircraft leaves both _objects and _ch47s.
            if (Time - f.DroppedAt > 25)
            {
                _objects.Remove(f.Obj);
                _ch47s.RemoveAt(i);
            }
        }
    }

    void ClearCh47s()
    {
        // Every flight is removed and its riders are unlinked; their movement modes are left as
        // they are.
        foreach (var f in _ch47s)
        {
            _objects.Remove(f.Obj);
            foreach (var r in f.Riders)
                if (r.Ride == f) r.Ride = null;
        }
        _ch47s.Clear();
    }

    // ---- skin packs --------------------------------------------------------
    bool SkinChosenBy(ServerPlayer p, uint id) => Profile(p).Skins.Values.Contains(id);

    void OnSkinPackWant(ServerPlayer p, NetDataReader r)
    {
        // Without 4 bytes for the id, the request is ignored.
        if (!Cfg.SkinPacks || r.AvailableBytes < 4) return;
        uint id = r.GetUInt();
        // at most 60 asks a minute per player
        var (since, wants) = _skinWants.GetValueOrDefault(p.Id);
        if (Time - since > 60) (since, wants) = (Time, 0);
        wants++;
        _skinWants[p.Id] = (since, wants);
        if (wants > 60) return;
        // A stored pack is sent straight back to the asker.
        if (_skinPacks.TryGetValue(id, out var pack))
        {
            SendSkinPack(p, id, pack);
            return;
        }
        // Otherwise the asker waits for another connected human whose profile chose this skin. The
        // asker is added to the waiting set even when the ask to the owner is held back.
        var owner = Players.Values.FirstOrDefault(o => o != p && o.Connected && !o.Bot && SkinChosenBy(o, id));
        if (owner == null) return;
        if (!_skinWaiting.TryGetValue(id, out var waiting))
            _skinWaiting[id] = waiting = new HashSet<ushort>();
        waiting.Add(p.Id);
        // Each skin's owner is asked at most once per 20 s, however many players wait.
        if (_skinAsked.TryGetValue(id, out var asked) && Time - asked < 20) return;
        _skinAsked[id] = Time;
        _w.Reset();
        _w.Put((byte)128);
        _w.Put(id);
        owner.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    void OnSkinPack(ServerPlayer p, NetDataReader r)
    {
        // The header needs 12 bytes: the id, the total size and the offset.
        if (!Cfg.SkinPacks || r.AvailableBytes < 12) return;
        uint id = r.GetUInt();
        int total = r.GetInt();
        int offset = r.GetInt();
        // Only a player whose profile chose the skin may upload it. The total size is capped by
        // SkinPackMax, and a pack that is already stored is not replaced.
        if (total <= 0 || total > SkinPackMax || !SkinChosenBy(p, id) || _skinPacks.ContainsKey(id)) return;
        var piece = r.GetBytesWithLength();
        // An upload starts afresh at offset 0, replacing any earlier one. A piece with a non-zero
        // offset is dropped unless the same player's upload is still live, with its last piece
        // less than 30 s ago.
        if (!_skinUploads.TryGetValue(id, out var up) || up.From != p.Id || Time - up.At > 30 || offset == 0)
        {
            if (offset != 0) return;
            _skinUploads[id] = up = new SkinUpload { Buf = new byte[total], From = p.Id };
        }
        // Pieces must arrive in order with no gaps: with a total of 10000 and 4096 bytes received,
        // the next offset must be 4096. Any mismatch discards the whole upload.
        if (up.Buf.Length != total || offset != up.Got || piece.Length == 0 || offset + piece.Length > total)
        {
            _skinUploads.Remove(id);
            return;
        }
        Buffer.BlockCopy(piece, 0, up.Buf, offset, piece.Length);
        up.Got += piece.Length;
        up.At = Time;
        if (up.Got < total) return;

        _skinUploads.Remove(id);
        _skinPacks[id] = up.Buf;
        _skinPackOrder.Add(id);
        // At most SkinPacksKept packs are kept, and the oldest stored pack is dropped first.
        while (_skinPackOrder.Count > SkinPacksKept)
        {
            _skinPacks.Remove(_skinPackOrder[0]);
            _skinPackOrder.RemoveAt(0);
        }
        // The size is logged in whole KB, rounded down.
        Log.Info($"skin pack {id}: {total / 1024} KB from {p.Name}");
        // Everyone waiting for this skin who is still connected receives it, and the waiting set
        // is cleared.
        if (_skinWaiting.Remove(id, out var waiting))
            foreach (var pid in waiting)
                if (Players.TryGetValue(pid, out var w) && w.Connected)
                    SendSkinPack(w, id, up.Buf);
    }

    void SendSkinPack(ServerPlayer to, uint id, byte[] data)
    {
        // Each piece repeats the id, the total size and its offset so the receiver can reassemble
        // the pack: 10000 bytes in 4096-byte pieces go out as 4096, 4096 and 1808.
        for (int at = 0; at < data.Length; at += SkinPackPiece)
        {
            int n = Math.Min(SkinPackPiece, data.Length - at);
            var w = new NetDataWriter();
            w.Put((byte)126);
            w.Put(id);
            w.Put(data.Length);
            w.Put(at);
            w.PutBytesWithLength(data, at, (ushort)n);
            to.Peer.Send(w, DeliveryMethod.ReliableOrdered);
        }
    }

    // ---- sky (a whole match) ----------------------------------------------
    void SkyInit()
    {
        // The config is read once, on the first sky read or admin sky command.
        if (_skyInit) return;
        _skyInit = true;
        // A negative start hour stands for the game's usual daylight, as the admin reply below
        // shows.
        _skyStart = SkyRules.NormalizeHour(Cfg.TimeOfDay);
        // A negative day length is clamped to 0, which stops the clock.
        _skyDayLength = MathF.Max(0f, Cfg.DayLengthMinutes);
        // Unknown weather falls back to Clear, with a warning only when the config value is not
        // blank.
        if (!SkyRules.TryParseWeather(Cfg.Weather, out _skyWeather))
        {
            _skyWeather = Weather.Clear;
            if (!string.IsNullOrWhiteSpace(Cfg.Weather))
                Log.Warn($"server.json: weather \"{Cfg.Weather}\" is not one of {string.Join(", ", SkyRules.WeatherNames)} - using auto");
        }
        // The sky is only logged when it differs from the defaults.
        if (_skyStart >= 0 || _skyWeather != Weather.Clear)
        {
            var day = _skyStart >= 0 && _skyDayLength > 0
                ? $", a day takes {_skyDayLength:0.#} minutes" : "";
            Log.Info($"sky: time of day {SkyRules.Clock(_skyStart)}{day}, weather {SkyRules.Name(_skyWeather)}");
        }
    }

    /// <summary>The in-match hour to send. Outside a running match the clock stands at the start hour.</summary>
    public float SkyHour
    {
        get
        {
            SkyInit();
            // The clock runs from the later of the match start and the last change of the sky.
            var elapsed = _phase >= MatchPhase.Countdown && _phase != MatchPhase.Ended
                ? Math.Max(0, Time - Math.Max(_skySetAt, _matchStart)) : 0;
            // For example, with the match started at 100, the sky changed at 160 and the time now
            // 200, the clock has run 40.
            return SkyRules.HourAt(_skyStart, _skyDayLength, elapsed);
        }
    }

    /// <summary>
    /// Weather also triggers the lazy init, so it reflects the config before the first command.
    /// </summary>
    public Weather SkyWeather { get { SkyInit(); return _skyWeather; } }

    void AdminSky(string[] a, Action<string> reply)
    {
        SkyInit();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The first argument picks the subcommand; an unknown one gets no reply.
        switch (a[0])
        {
            case "time":
                if (a.Length > 1)
                {
                    float hour;
                    // These words reset the hour to -1, the usual daylight. "14:30" parses as
                    // 14.5.
                    if (a[1] is "default" or "auto" or "off" or "normal") hour = -1f;
                    else if (a[1].Contains(':') && a[1].Split(':') is [var hs, var ms]
                        && int.TryParse(hs, out var h) && int.TryParse(ms, out var m)) hour = h + m / 60f;
                    else if (!float.TryParse(a[1], System.Globalization.NumberStyles.Float, inv, out hour))
                    { reply("time <hour 0-24 | 14:30 | default>"); return; }
                    // Hours above 24 are refused with the usage text.
                    if (hour > 24) { reply("time <hour 0-24 | 14:30 | default>"); return; }
                    // Setting _skySetAt restarts the clock, so the new hour applies from this
                    // moment.
                    _skyStart = SkyRules.NormalizeHour(hour); _skySetAt = Time; BroadcastMatch();
                }
                reply("time of day " + SkyRules.Clock(SkyHour)
                    + (_skyStart < 0 ? " (the game's usual daylight)"
                        : _skyDayLength > 0 ? $" (a day takes {_skyDayLength.ToString("0.#", inv)} minutes)" : " (the clock stands)"));
                return;
            case "weather":
                if (a.Length > 1)
                {
                    if (!SkyRules.TryParseWeather(a[1], out var w)) { reply("weather <" + string.Join("|", SkyRules.WeatherNames) + ">"); return; }
                    // Changing the weather does not touch the clock.
                    _skyWeather = w; BroadcastMatch();
                }
                reply($"weather {SkyRules.Name(_skyWeather)}");
                return;
            case "climate":
                var p = a.Length > 1 ? Find(a[1]) : null;
                if (p == null) { reply("climate <id> [exposure -1..1]"); return; }
                // A given exposure is clamped to -1..1; an unparsable value is ignored and the
                // report still follows.
                if (a.Length > 2 && float.TryParse(a[2], System.Globalization.NumberStyles.Float, inv, out var ex)) p.Exposure = Math.Clamp(ex, -1f, 1f);
                var pos = p.Move.Pos;
                var bm = Map.BiomeAt(pos.X, pos.Z);
                var fire = ByCampfire(pos);
                var heat = Map.NearFire(pos);
                var worn = Climate.Warmth(p.Inv.Wear.Slots);
                // A placed fire counts toward the target only in biome 3.
                var target = Climate.Target(Map, pos, p.Inv.Wear.Slots, bm == 3 && fire);
                reply(string.Create(inv, $"climate {p.Name}: biome {bm} worn {Climate.Worn(p.Inv.Wear.Slots)} warmth {worn:F2} heat {(heat ? "map" : fire ? "placed" : "none")} target {target:F2} exposure {p.Exposure:F2} food {p.Calories:F1} water {p.Hydration:F1} health {p.Health:F1}"));
                return;
            case "daylength":
                if (a.Length > 1)
                {
                    // A negative or unparsable length is refused. The current hour becomes the new
                    // start and the clock restarts, so the sky keeps its place: at 14.5, changing
                    // the length of a day still continues from 14.5.
                    if (!float.TryParse(a[1], System.Globalization.NumberStyles.Float, inv, out var len) || len < 0)
                    { reply("daylength <minutes a whole day takes; 0: the clock stands>"); return; }
                    // keep the sky where it stands now
                    var hour = SkyHour; _skyDayLength = len; if (hour >= 0) _skyStart = hour; _skySetAt = Time; BroadcastMatch();
                }
                reply(_skyDayLength > 0 ? $"a day takes {_skyDayLength.ToString("0.#", inv)} minutes" + (_skyStart < 0 ? " (once a time of day is set: time <hour>)" : "") : "the clock stands (daylength 0)");
                return;
        }
    }
}
