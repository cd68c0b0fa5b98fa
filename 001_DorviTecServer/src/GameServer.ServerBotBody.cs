/*
 * Builds bot-side views of the live game from the collections held in _g. Read members filter and
 * snapshot players, vehicles, entities, team mates and animals, judged by distance and by team
 * relative to P, into value types such as BotPlayer, BotVehicle and BotMate. Action members never
 * call a _g handler directly. Each one hands Q a lambda around the matching handler, with
 * arguments narrowed to the handler's byte and ushort types. List queries clear the list the
 * caller passes in and then refill it, so one buffer can be reused on every call.
 */
using System.Numerics;
using DorviTec.Animals;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer
{
    sealed partial class ServerBotBody : BotBody
    {
        public override Item[] Belt => P.Inv.Belt.Slots;
        public override Item[] Wear => P.Inv.Wear.Slots;
        /// <summary>
        /// Reports 0 when nothing is being looted, and also when the looted object's Id is no
        /// longer a key in _g._entities. A removed container therefore never hands a stale id to
        /// the bot.
        /// </summary>
        public override uint LootEntity => P.Looting != null && _g._entities.ContainsKey(P.Looting.Id) ? P.Looting.Id : 0;
        /// <summary>
        /// Falls back to an empty array, so callers can iterate without null checks when nothing is
        /// open or the target has no item slots.
        /// </summary>
        public override Item[] Loot => P.Looting?.Items?.Slots ?? [];

        public override bool HasZone => _g._zone != null;
        /// <summary>
        /// With no zone this yields default(ZoneState), which cannot be told apart from a real
        /// state, so read HasZone first.
        /// </summary>
        public override ZoneState Zone => _g._zone?.State ?? default;

        public override void Entities(Vector3 c, float r, List<NetEntity> into)
        {
            // Clearing first lets the caller reuse one list; the result follows the order
            // EntitiesNear yields.
            into.Clear();
            foreach (var e in _g.EntitiesNear(c, r)) into.Add(e.Net);
        }

        public override NetEntity? Entity(uint id) => _g._entities.TryGetValue(id, out var e) ? e.Net : null;

        public override void Players(Vector3 c, float r, List<BotPlayer> into)
        {
            into.Clear();
            var self = P;
            // Comparing squared distances avoids a square root per player. With r = 10, r2 = 100,
            // and a player offset by (6, 0, 8) gives exactly 100, which is not greater, so the
            // radius is inclusive.
            float r2 = r * r;
            foreach (var o in _g.Players.Values)
            {
                if (o == self || !o.Alive || o.Move.Mode == MoveMode.Dead) continue;
                if (Vector3.DistanceSquared(o.Move.Pos, c) > r2) continue;
                // The vertical velocity component is zeroed, so bots see only horizontal motion.
                var v = o.Move.Vel; v.Y = 0;
                // Mate needs self.Team >= 0, so a negative team makes nobody a mate. Prone
                // switches on once ProneT reaches 0.5. Firing needs both the Fire button in the
                // last input and a held weapon of Gun kind.
                into.Add(new BotPlayer
                {
                    Id = o.Id, Pos = o.Move.Pos, Vel = v, Mode = o.Move.Mode,
                    Crouched = o.Move.Crouched, Prone = o.Move.ProneT >= 0.5f,
                    Mate = self.Team >= 0 && o.Team == self.Team,
                    Npc = o.Npc,
                    Firing = (o.LastInput.Buttons & Buttons.Fire) != 0
                          && o.Held?.Def?.Weapon?.Kind is WeaponKind.Gun,
                });
            }
        }

        public override bool Reviving => P.ReviveTarget != 0;

        BotVehicle ViewOf(SVehicle v)
        {
            var self = P;
            var d = v.Def;
            // The vehicle counts as an enemy if its driver or any passenger is someone other than
            // P and off P's team. With a negative team, every other occupant counts, and an empty
            // vehicle is never an enemy.
            bool enemy = v.Driver is { } dr && dr != self && (self.Team < 0 || dr.Team != self.Team);
            foreach (var p in v.Passengers) enemy |= p != null && p != self && (self.Team < 0 || p.Team != self.Team);
            // Stuck needs BlockedSince set (0 means unset) and more than 3 elapsed on _g.Time.
            // Flying needs an Air-class vehicle more than 1.5 above the map height beneath it.
            // StoppedFor reads 0 while StoppedSince is unset.
            return new BotVehicle
            {
                Id = v.Obj.Id, Type = d.Type, Pos = v.State.Pos, Yaw = v.State.Yaw, Speed = v.State.Speed,
                Driver = v.Driver?.Id ?? 0, FreeSeats = v.FreeSeatCount(), Enemy = enemy,
                Stuck = v.BlockedSince != 0 && _g.Time - v.BlockedSince > 3,
                Flying = d.Class == VehicleClass.Air && v.State.Pos.Y - _g.Map.Height(v.State.Pos.X, v.State.Pos.Z) > 1.5f,
                StoppedFor = v.StoppedSince == 0 ? 0 : _g.Time - v.StoppedSince,
            };
        }

        public override bool Vehicle(uint id, out BotVehicle v)
        {
            // Linear scan of _g._vehicles by object id; each hit builds a fresh snapshot through
            // ViewOf.
            foreach (var x in _g._vehicles)
                if (x.Obj.Id == id) { v = ViewOf(x); return true; }
            v = default; return false;
        }

        public override BotOrder Order => P.Order;

        public override bool MarkerOf(ushort player, out Vector3 at)
        {
            // Only markers of players on P's team are returned; an unknown player or one without a
            // marker gives false and a default position.
            if (_g.Players.TryGetValue(player, out var o) && o.Team == P.Team && o.Marker is { } m) { at = m; return true; }
            at = default; return false;
        }

        public override ushort LootedBy =>
            _g._botBoxes.TryGetValue(P.Id, out var e) && e.Looters.Count > 0 ? e.Looters.First().Id : (ushort)0;
        public override void HandOver(ushort to) => Q(() => _g.HandOver(P, to));

        public override bool Riding(out BotVehicle v)
        {
            // The vehicle must still be listed in _g._vehicles, so a reference kept after removal
            // reads as not riding.
            if (P.Vehicle is { } mine && _g._vehicles.Contains(mine)) { v = ViewOf(mine); return true; }
            v = default; return false;
        }

        public override void Mates(List<BotMate> into)
        {
            into.Clear();
            var me = P;
            // With no team, or a team missing from _g._botTeams, the already cleared list stays
            // empty.
            if (me.Team < 0 || !_g._botTeams.TryGetValue(me.Team, out var team)) return;
            foreach (var o in team)
            {
                if (o == me || o.Vanish) continue;
                bool human = !o.Bot && o.Connected;
                // A mate following a bot does not count as its player - the whole team has to live
                // on that one bot, so dying cannot end a match that is still being played.
                if (human && o.Following != 0 && o.Move.Mode is MoveMode.Dead or MoveMode.Spectate or MoveMode.Downed
                    && _g.Players.TryGetValue(o.Following, out var lead) && lead.Bot && lead.Team == o.Team && lead.Alive)
                    human = false;
                // Recallable marks dead mates that are bots or still connected; PosKnown is set
                // true for every mate here.
                into.Add(new BotMate {
                    Id = o.Id, Pos = o.Move.Pos, Vel = o.Move.Vel, Mode = o.Move.Mode,
                    Human = human, Alive = o.Alive, Recallable = !o.Alive && (o.Bot || o.Connected),
                    PosKnown = true, Vehicle = o.Vehicle?.Obj.Id ?? 0,
                });
            }
        }

        public override bool FindSkull(ushort owner, Vector3 near, out uint entity, out Vector3 pos)
        {
            entity = 0; pos = default;
            // Searches a fixed radius of 140 and returns the first match in EntitiesNear order,
            // which need not be the nearest.
            foreach (var e in _g.EntitiesNear(near, 140f))
            {
                bool mine = false;
                // Containers with Sub 6 are checked slot by slot, while a world item is checked
                // only at index 0. A match needs DefId 700 with Ammo equal to owner.
                if (e.Kind == EntKind.Container && e.Net.Sub == 6 && e.Items != null)
                {
                    foreach (var it in e.Items.Slots) if (it != null && it.DefId == 700 && it.Ammo == owner) { mine = true; break; }
                }
                else if (e.Kind == EntKind.WorldItem && e.Items?[0] is { } it0 && it0.DefId == 700 && it0.Ammo == owner) mine = true;
                if (mine) { entity = e.Id; pos = e.Net.Pos; return true; }
            }
            return false;
        }

        public override void CallBack(uint shop, ushort owner) => Q(() => _g.OnCallBack(P, shop, owner));

        public override bool AnimalThreat(out Vector3 pos, out float height, out string name)
        {
            // When nothing is found, the outputs stay at height 1 and an empty name.
            pos = default; height = 1; name = "";
            // best starts at 25, so only animals strictly closer than 25 count. Each closer hit
            // replaces the previous one, leaving the nearest live animal whose Target is P.
            float best = 25; bool found = false;
            foreach (var a in _g._animals)
            {
                if (a.Dead || a.Target != P || a.D == null) continue;
                float d = Vector3.Distance(a.Pos, P.Move.Pos);
                if (d >= best) continue;
                best = d; pos = a.Pos; height = a.D.Height; name = a.D.Name; found = true;
            }
            return found;
        }

        /// <summary>
        /// Each action from here down only queues a lambda through Q around the matching _g
        /// handler; ints are cast to the handler's narrower types.
        /// </summary>
        public override void Ready() => Q(() => _g.OnLobby(P, LobbyOp.Ready, 0));
        public override void Use(uint entity) => Q(() => _g.OnUse(P, entity));
        public override void MoveItem(ContainerId sc, int ss, ContainerId dc, int ds, int amount) =>
            Q(() => _g.OnInvMove(P, sc, (byte)ss, dc, (byte)ds, (ushort)Math.Clamp(amount, 0, ushort.MaxValue)));
        public override void Drop(ContainerId c, int slot, int amount) =>
            Q(() => _g.OnDrop(P, c, (byte)slot, (ushort)Math.Clamp(amount, 0, ushort.MaxValue)));
        public override void CloseLoot() => Q(() => _g.StopLooting(P));
        public override void Deploy(int slot, byte rot, float yaw, float pitch) =>
            Q(() => _g.OnDeploy(P, (byte)slot, rot, yaw, pitch));
        public override void ItemAction(ContainerId c, int slot, byte action) =>
            Q(() => _g.OnItemAction(P, c, (byte)slot, action));
        public override void ModAttach(ContainerId mc, int ms, ContainerId gc, int gs) =>
            Q(() => _g.OnModAttach(P, mc, (byte)ms, gc, (byte)gs));
        /// <summary>
        /// The craft count is clamped to 1..50 before the byte cast, so 0 asks for one and 80 for
        /// fifty.
        /// </summary>
        public override void Craft(ushort def, int count) => Q(() => _g.OnCraft(P, def, (byte)Math.Clamp(count, 1, 50)));
        public override void Build(BlockType t, byte rot, float yaw, float pitch) =>
            Q(() => _g.OnBuild(P, t, rot, yaw, pitch));
    }
}
