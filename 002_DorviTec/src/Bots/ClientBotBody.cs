using System.Collections.Generic;
using System.Numerics;
using DorviTec.Animals;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Bots;

/// <summary>Everything a bot knows, read through the same <see cref="ClientSession"/> a human player uses — the interpolated world, the match events, the loot.</summary>
public sealed class ClientBotBody : BotBody
{
	/// <summary>
	/// Object kind that marks a car in the session's object table. Mates, Vehicle and Riding all
	/// filter on it.
	/// </summary>
	const int OBJ_CAR = 4;

	readonly ClientSession _s;
	public ClientBotBody(ClientSession s) { _s = s; }

	public override GameMap Map => _s.Map;
	public override ColliderWorld World => _s.World;
	public override double Clock => _s.Clock;
	public override MatchInfo Match => _s.Match;
	/// <summary>
	/// Plane time was stamped when the match info arrived. Adding the client clock elapsed since
	/// then keeps it running between updates.
	/// </summary>
	public override float PlaneTime => _s.Match.PlaneTime + (float)(_s.Clock - _s.MatchRecvTime);
	public override ushort MyId => _s.MyId;
	/// <summary>
	/// This is -1 until our own player record exists.
	/// </summary>
	public override int Team => _s.Me?.Team ?? -1;
	/// <summary>
	/// A bot needs both our own record and the collider world before it can act.
	/// </summary>
	public override bool Joined => _s.Me != null && _s.World != null;

	public override MoveState Self => _s.Predicted;
	public override Vector3 Eye => _s.EyePos;
	public override float Health => _s.Health;
	public override float HealPending => _s.HealPending;
	public override float Calories => _s.Calories;
	public override float Hydration => _s.Hydration;
	public override bool Bleeding => (_s.SelfFlags & PFlags.Bleeding) != 0;
	public override int ActiveSlot => _s.ServerSlot;
	public override float ReloadLeft => _s.ReloadLeft;
	public override bool Using => _s.UseLeft > 0;

	public override int CraftQueued => _s.CraftQueued;
	public override Item[] Main => _s.Main;
	public override Item[] Belt => _s.Belt;
	public override Item[] Wear => _s.Wear;
	public override uint LootEntity => _s.LootEntity;
	public override Item[] Loot => _s.Loot;
	public override bool HasZone => _s.HasZone;
	public override ZoneState Zone => _s.Zone;

	public override void Entities(Vector3 c, float r, List<NetEntity> into)
	{
		into.Clear();
		// Squared distances skip the square root. A target exactly at r is included.
		float r2 = r * r;
		foreach (var e in _s.Entities.Values)
			if (Vector3.DistanceSquared(e.Pos, c) <= r2) into.Add(e);
	}

	public override NetEntity Entity(uint id) => _s.Entities.GetValueOrDefault(id);

	public override void Players(Vector3 c, float r, List<BotPlayer> into)
	{
		// Everyone we have a recent sample of. NPCs carry a player id too, so the
		// roster tells ours from the dummies.
		into.Clear();
		// A teammate being DRAGGED keeps his own prone stance, so drag speed is read from how fast
		// the position is actually changing, not from the mode. Two samples apart (~100 ms) rather
		// than one tick: one sample is 5 cm of noise over 33 ms.
		float now = _s.RenderTickF;
		// History is the set of players we have heard of, not the set VISIBLE right now: someone
		// behind a wall stops streaming but is standing where we last saw him. Dropping him from a
		// teammate's report would defeat the point of sharing what the team knows.
		foreach (var (pid, _) in _s.History)
		{
			// Skips ourselves and anyone with no sample at the render tick.
			if (pid == _s.MyId || !_s.TryGetRemote(pid, out var p, now)) continue;
			if (p.Mode is MoveMode.InPlane or MoveMode.Dead or MoveMode.Spectate) continue;
			if (Vector3.DistanceSquared(p.Pos, c) > r * r) continue;
			var vel = Vector3.Zero;
			// Velocity needs a second sample three ticks earlier. Without one it stays zero.
			if (_s.TryGetRemote(pid, out var q, now - 3 /* two 30 Hz sends back, ~100 ms */))
			{
				// Three ticks at 30 Hz is 0.1 s, so 0.5 m moved reads as 5 m/s.
				vel = (p.Pos - q.Pos) / (3 * (1f / 30f));
				// Only ground speed counts, so a fall or a jump does not read as running.
				vel.Y = 0;
				if (vel.Length() > 12f) vel = Vector3.Zero; // a respawn, not a sprint
			}
			// Stance from the stance that is REPLAYED at the render tick, same as position.
			bool exists = _s.Roster.TryGetValue(pid, out var rosterEntry);
			into.Add(new BotPlayer { Id = pid, Pos = p.Pos, Vel = vel, Mode = p.Mode,
				Crouched = (p.Flags & PFlags.Crouched) != 0, Prone = (p.Flags & PFlags.Prone) != 0,
				Mate = _s.IsTeammate(pid), Npc = !exists,
				Firing = (p.Flags & PFlags.Firing) != 0 });
		}
	}

	public override bool Reviving => (_s.SelfFlags & PFlags.Reviving) != 0;

	public override void Mates(List<BotMate> into)
	{
		into.Clear();
		foreach (var (pid, r) in _s.Roster)
		{
			if (pid == _s.MyId || !_s.IsTeammate(pid)) continue;
			// Only a dead teammate who is still connected, or is a bot, can be recalled. A live
			// one with no sample defaults to Walk.
			var m = new BotMate { Id = pid, Alive = r.Alive, Recallable = !r.Alive && (r.Connected || r.Bot), Mode = r.Alive ? MoveMode.Walk : MoveMode.Dead };
			// Position and live mode come only from a sample at the render tick. PosKnown stays
			// false otherwise.
			if (_s.TryGetRemote(pid, out var p, _s.RenderTickF)) { m.Pos = p.Pos; m.PosKnown = true; if (r.Alive) m.Mode = p.Mode; }
			// Which vehicle he is in, if any — a bot cannot follow a teammate by road without knowing
			// this. Same id space as Vehicle().
			foreach (var (id, (o, _)) in _s.Objects)
				if (o.Kind == OBJ_CAR && (o.Driver == pid || o.IsPassenger(pid))) m.Vehicle = id;
			// The scan does not stop at the first hit, so if he shows in several cars the last one
			// listed wins.
			into.Add(m);
		}
	}

	public override bool FindSkull(ushort owner, Vector3 near, out uint entity, out Vector3 pos)
	{
		entity = 0; pos = default;
		// With an unknown owner there is no name to build, so no body is found.
		if (!_s.Roster.TryGetValue(owner, out var rp)) return false;
		// Bodies are matched by container name alone. The first container with that name is
		// returned.
		string want = rp.Name + "'s body";
		foreach (var e in _s.Entities.Values)
			if (e.Kind == EntKind.Container && e.Name == want) { entity = e.Id; pos = e.Pos; return true; }
		return false;
	}

	public override void CallBack(uint shop, ushort owner) => _s.CallBack(shop, owner);

	public override bool Vehicle(uint id, out BotVehicle v)
	{
		v = default;
		foreach (var (oid, (o, _)) in _s.Objects)
		{
			if (oid != id || o.Kind != OBJ_CAR) continue;
			var def = VehicleDefs.Get((VehicleType)o.Def);
			// Friendly if every occupant is nobody, us or a teammate.
			bool free = o.Driver == 0 || o.Driver == _s.MyId || _s.IsTeammate(o.Driver);
			if (o.Passengers != null) foreach (var p in o.Passengers) free &= p == 0 || p == _s.MyId || _s.IsTeammate(p);
			// FreeSeats is 0 or 1, a flag rather than a count. Flying needs an air vehicle more
			// than 1.5 m above the terrain. With no map the gap is 0, so it is never flying.
			v = new BotVehicle { Id = id, Type = (VehicleType)o.Def, Pos = o.Pos, Yaw = o.Yaw, Driver = o.Driver,
				// TEAMMATES' vehicles are usable too.
				FreeSeats = o.FreeSeat(def.Seats.Length) ? 1 : 0,
			Enemy = !free,
			Flying = def.Class == VehicleClass.Air && o.Pos.Y - (_s.Map?.Height(o.Pos.X, o.Pos.Z) ?? o.Pos.Y) > 1.5f };
			return true;
		}
		return false;
	}

	/// <summary>The vehicle we are in right now — seat of own id in any object's roster.</summary>
	public override bool Riding(out BotVehicle v)
	{
		v = default;
		foreach (var (oid, (o, _)) in _s.Objects)
		{
			if (o.Kind != OBJ_CAR) continue;
			// The first car holding our id is the one taken.
			if (o.Driver == _s.MyId || o.IsPassenger(_s.MyId)) return Vehicle(oid, out v);
		}
		return false;
	}

	public override bool AnimalThreat(out Vector3 pos, out float height, out string name)
	{
		pos = default; height = 1; name = "";
		// Only animals strictly nearer than this count. Height and name keep these defaults when
		// nothing qualifies.
		float best = 25f; // metres: animals further off are no threat yet
		bool any = false;
		// The nearest living animal that is after us.
		foreach (var e in _s.Animals.All.Values)
		{
			// Only living animals that target us and have a definition count.
			if (e.Cur.Anim == AnimalAnim.Dead || e.Cur.Target != _s.MyId || e.Def == null) continue;
			// Distance is taken from our predicted position, not the server-confirmed one.
			float d = Vector3.Distance(e.Cur.Pos, _s.Predicted.Pos);
			if (d >= best) continue;
			best = d; pos = e.Cur.Pos; height = e.Def.Height; name = e.Def.Name; any = true;
		}
		return any;
	}

	// --- Decisions that cross the wire --------------------------------------

	public override void Ready() => _s.LobbyOp(LobbyOp.Ready, 0);
	public override void Use(uint entity) => _s.Use(entity);
	public override void MoveItem(ContainerId sc, int ss, ContainerId dc, int ds, int amount) => _s.MoveItem(sc, ss, dc, ds, amount);
	public override void Drop(ContainerId c, int slot, int amount) => _s.Drop(c, slot, amount);
	public override void CloseLoot() => _s.CloseLoot();
	public override void Deploy(int slot, byte rot, float yaw, float pitch) => _s.Deploy(slot, rot);
	public override void ItemAction(ContainerId c, int slot, byte action) => _s.ItemAction(c, slot, action);
	public override void ModAttach(ContainerId mc, int ms, ContainerId gc, int gs) => _s.ModAttach(mc, ms, gc, gs);
	public override void Craft(ushort def, int count) => _s.Craft(def, count);
	public override void Build(BlockType t, byte rot, float yaw, float pitch) => _s.Build(t, rot);
}
