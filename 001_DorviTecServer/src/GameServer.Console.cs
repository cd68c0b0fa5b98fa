/*
 * Parses one admin command line and dispatches on its first word, answering through the supplied
 * reply callback, which the caller passes in from the console or a network session. The network
 * flag marks lines from a remote session: it limits what the map command accepts, and it is passed
 * on to the vanish, stamina and plugin handlers. Most cases resolve a player argument with Find
 * and hand the work to an Admin* helper or to a server method such as Kick, Ban, LoadMap or
 * ApplyDamage. Other cases change player, vehicle or zone state directly and then report the
 * result. A word that no case matches goes to PluginCommand, and only if that also declines does
 * the caller get the unknown-command reply.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Handles one command line. Tokens are split on single spaces with empty entries dropped, so
    /// repeated spaces never make an empty argument. Only the command word is lower-cased;
    /// subcommand words such as "off", "skip" or "items" must match exactly as typed.
    /// </summary>
    void ExecCommand(string line, Action<string> reply, bool network = false)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank or all-space line splits into no tokens and is ignored without a reply.
        if (a.Length == 0)
            return;
        switch (a[0].ToLowerInvariant())
        {
            case "help" or "?":
                reply(HelpText);
                break;
            case "status":
                // Zone phases are shown 1-based (Phase + 1) and zone, match and real times in
                // minutes; for example a ZoneTime of 450 s prints as 7.5min. The zone part is left
                // out while _zone is null.
                reply($"{Cfg.ServerName} | port {Cfg.Port} | {Modes.Name(_mode)} | map {_mapName} " +
                      $"({Map.Size} m) | phase {_phase} | players {Players.Count} ({Players.Values.Count(p => p.Bot)} bots), alive {Players.Values.Count(p => p.Alive)}, " +
                      $"teams alive {AliveTeams().Count()} | entities {_entities.Count} | tick avg {AvgTickMs:F2} ms max {MaxTickMs:F2} ms" +
                      (_zone != null
                          ? $" | zone phase {_zone.State.Phase + 1}/{_zone.PhaseCount} t={_zone.ZoneTime / 60f:F1}min match {(Time - _matchStart) / 60.0:F1}min kills {_zone.EnemyKills}"
                          : ""));
                break;
            case "players":
                // One line per player, ordered by id. The padded widths keep the columns aligned,
                // and the last field is "bot", or the ping and address of a connected peer, or
                // "disconnected".
                foreach (var p in Players.Values.OrderBy(p => p.Id))
                    reply($"#{p.Id,-3} {p.Name,-20} team {p.Team,3} {p.Move.Mode,-9} hp {p.Health,5:F0} kills {p.Kills,2} " +
                          (p.Bot ? "bot" : p.Connected ? $"{p.Peer.Ping}ms {p.Address}" : "disconnected"));
                break;
            case "kick":
                // Any words after the player argument are joined back into the kick reason; with
                // none, a default reason is used.
                var k = a.Length > 1 ? Find(a[1]) : null;
                if (k == null)
                {
                    reply("no such player");
                    break;
                }
                Kick(k, a.Length > 2 ? string.Join(' ', a[2..]) : "Kicked by admin");
                reply($"kicked {k.Name}");
                break;
            case "ban":
                var b = a.Length > 1 ? Find(a[1]) : null;
                if (b == null)
                {
                    reply("no such player");
                    break;
                }
                // The name is read before Ban runs, so the reply does not depend on the player's
                // state once Ban returns.
                var name = b.Name;
                Ban(b, a.Length > 2 ? string.Join(' ', a[2..]) : "");
                reply($"banned {name} (identity, address and PC; 'unban {name}' undoes it)");
                break;
            case "bans" or "banip" or "unban":
                // The lambda lets BanCommand rejoin the words from any index onward, for a reason
                // or name that contains spaces.
                BanCommand(a, i => string.Join(' ', a[i..]), reply);
                break;
            case "say":
                // The whole rest of the line is the announcement; a bare "say" sends an empty
                // string.
                Announce(string.Join(' ', a[1..]));
                break;
            case "start":
                AdminStart(a, reply);
                break;
            case "manualstart":
                AdminManualStart(a, reply);
                break;
            case "end":
                ForceEnd();
                reply("ended");
                break;
            case "mode":
                // An unknown or missing mode name only prints the usage; on success the configured
                // mode rotation is emptied after the mode is set.
                if (a.Length < 2 || !Modes.TryParse(a[1], out var pm))
                    reply("mode solo|duo|quad|team");
                else
                {
                    SetMode(pm);
                    Cfg.ModeRotation.Clear();
                    reply($"mode {Modes.Name(pm)}");
                }

                break;
            case "map":
                // The map can only be changed while the phase is Lobby or Countdown.
                if (_phase is not (MatchPhase.Lobby or MatchPhase.Countdown))
                {
                    reply("only in the lobby");
                    break;
                }

                var want = string.Join(' ', a[1..]);
                // Over the network the spec is checked and may be rewritten in place by
                // NetworkMapSpec; a console line is passed to LoadMap unchanged.
                if (network && !NetworkMapSpec(ref want))
                {
                    reply("over the network: a map's file name only (no folders), or procedural:size:seed");
                    break;
                }

                try
                {
                    // If LoadMap throws, the catch reports the message, and EnterLobby and the
                    // kicks that follow are skipped.
                    LoadMap(want);
                    EnterLobby();
                    // ToList takes a snapshot of the connected players, so the loop does not walk
                    // Players directly while Kick runs for each of them.
                    foreach (var p in Players.Values.Where(p => p.Connected).ToList())
                        Kick(p, "Map changed - please reconnect");
                    reply($"map {_mapName}");
                }
                catch (Exception e) { reply($"map load failed: {e.Message}"); }
                break;
            case "bots":
                // Subcommand words are tested before the number parse, so "bots 12" reaches
                // AddBots and a word such as "status" never does. "find" needs a third word to
                // count.
                if (a.Length > 1 && a[1] == "off")
                {
                    StopBots();
                    reply("bots removed");
                }
                else if (a.Length > 1 && a[1] == "status")
                    reply($"{BotCount} bots: {BotReport()}");
                else if (a.Length > 1 && a[1] == "perf")
                    reply($"{BotCount} bots, {Players.Values.Count(p => p.Bot && p.Alive && p.InMatch)} alive, tick avg {AvgTickMs:F2} ms, bots think {BotThinkWindowMs:F2} ms a tick: {BotTiming.Peek()}{(BotNav.Floors ? "" : " [floors off]")}");
                else if (a.Length > 2 && a[1] == "find")
                    reply(BotFind(string.Join(' ', a[2..])));
                else if (a.Length > 1 && a[1] == "craft")
                    reply(BotCraftAdmin(a));
                else if (a.Length > 1 && a[1] == "difficulty")
                    reply(SetBotDifficulty(a.Length > 2 ? a[2] : ""));
                else if (a.Length > 1 && int.TryParse(a[1], out var n))
                {
                    AddBots(n);
                    reply($"adding {n} bots");
                }
                else
                    reply("bots <n> | bots off | bots status | bots difficulty easy|medium|hard|mixed");

                break;
            case "zone":
                if (_zone == null)
                {
                    reply("no zone (lobby)");
                    break;
                }

                // Skips zone time in 1 s updates: "zone skip 2.5" runs Update at t = 0, 1 and 2,
                // three steps in all. There is no break after this branch, so the status reply
                // further down is sent as well.
                if (a.Length > 2 && a[1] == "skip" && float.TryParse(a[2], out var sec))
                {
                    for (var t = 0f; t < sec; t += 1f)
                        _zone.Update(1f);
                    reply($"zone advanced to {_zone.ZoneTime / 60f:F1} min");
                }

                // The index must lie within _safeState. The entry is set to 2 and the match state
                // is broadcast, so clients receive the change in the same command.
                if (a.Length > 2 && a[1] == "hostile" && int.TryParse(a[2], out var hz) &&
                    hz >= 0 && hz < _safeState.Length)
                {
                    _safeState[hz] = 2;
                    BroadcastMatch();
                    reply($"the {Map.SafeZones[hz].Name}'s sentries fire");
                    break;
                }

                // Plain "zone", or any subcommand that matched nothing above, ends with this
                // status line. It shows the current and next radius, the damage per second, the
                // speed factor, and the kill bonus multiplied by the enemy kill count.
                var st = _zone.State;
                reply(
                    $"phase {st.Phase + 1}/{_zone.PhaseCount} {(st.Shrinking ? "shrinking" : "waiting")} r={st.CurRadius:F0}->{st.NextRadius:F0} " +
                    $"dps={st.Dps} speed={st.Speed:F2}x zone={_zone.ZoneTime / 60f:F1}min " +
                    $"real={_zone.Elapsed / 60f:F1}min next in {st.SecondsToNext:F0}s, " +
                    $"kill bonus {_zone.KillBonus:F0}s x {_zone.EnemyKills}");
                break;
            case "give":
                // Both lookups need at least three words; with fewer, both stay null and the usage
                // is printed.
                var gp = a.Length > 2 ? Find(a[1]) : null;
                var gdef = a.Length > 2 ? ItemDefs.Get(a[2]) : null;
                if (gp == null || gdef == null)
                {
                    reply("give <id> <item> [amount]");
                    break;
                }

                // The amount defaults to 1 when missing or not a number. A weapon's item is
                // created with its MagSize as the third value and any other item with 0.
                var gn = a.Length > 3 && int.TryParse(a[3], out var gq) ? gq : 1;
                var grem = gp.Inv.Give(new Item(gdef.Id, gn, gdef.Weapon?.MagSize ?? 0));
                // Give returns what did not fit, so the reply counts only what was placed: giving
                // 10 with 3 left over prints "gave 7".
                reply($"gave {gn - grem} {gdef.Name} to {gp.Name}");
                break;
            case "vehicle":
                var vp = a.Length > 2 ? Find(a[1]) : null;
                // When a player is found, the a.Length > 2 check has already held, so reading a[2]
                // is in range. The vehicle type name is matched without regard to case.
                if (vp == null || !Enum.TryParse<VehicleType>(a[2], true, out var vt2))
                {
                    reply($"vehicle <id> <{string.Join("|", Enum.GetNames<VehicleType>())}>");
                    break;
                }

                var vdef = VehicleDefs.Get(vt2);
                // The spawn point is placed in front of the player, one vehicle radius plus 1.5 m
                // away, so the new vehicle does not overlap them.
                var vp2 = vp.Move.Pos + MathX.FlatForward(vp.Yaw) * (vdef.Radius + 1.5f);
                if (vdef.Class == VehicleClass.Water)
                {
                    // A boat goes on the water where there is any
                    var wat = Map.WaterLevel(vp2.X, vp2.Z);
                    // WaterLevel gives float.MinValue where there is no water; in that case the
                    // boat keeps the player's own height.
                    vp2.Y = wat > float.MinValue ? wat : vp2.Y;
                }
                else
                    vp2.Y = MathF.Max(Map.Height(vp2.X, vp2.Z),
                        World.GroundHeight(vp2.X, vp2.Z, 0.5f, vp.Move.Pos.Y + 2f, new List<Box>()));

                // The train goes on the rails, near the player
                if (vdef.Class == VehicleClass.Rail)
                {
                    // Rail vehicles ignore the spot computed above and are placed by
                    // PlaceTrainNear, which returns null when there is nothing to place on.
                    reply(PlaceTrainNear(vp.Move.Pos, vp.Yaw) ?? "this map has no rails");
                    break;
                }

                if (vt2 == VehicleType.CargoShip)
                {
                    // On the water where there is any; the reply says whether it floats there
                    var near = vp.Move.Pos + MathX.FlatForward(vp.Yaw) * 24.3f;
                    var nwat = Map.WaterLevel(near.X, near.Z);
                    near.Y = nwat > float.MinValue ? nwat : near.Y;
                    var ship = AddVehicle(vdef, near, vp.Yaw + MathF.PI / 2);
                    CargoAdopt(ship);
                    reply($"{vdef.Name} placed" + (CargoShipData.Floats(Map, near, vp.Yaw + MathF.PI / 2, 3f) ? ""
                        : " (not afloat here: it cannot sail)"));
                    break;
                }

                AddVehicle(vdef, vp2, vp.Yaw);
                reply($"{vdef.Name} placed");
                break;
            case "fuel":
                // Set a vehicle's tank as a fraction of full
                var fid = a.Length > 2 && uint.TryParse(a[1], out var fobj)
                    ? _vehicles.FirstOrDefault(x => x.Obj.Id == fobj) : null;
                if (fid == null || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fuelFrac))
                {
                    reply("fuel <vehicleObj> <low grade>");
                    break;
                }

                // The tank is the fraction times the vehicle's full FuelSeconds. Negative input
                // clamps to 0, but nothing caps values above 1: with FuelSeconds 600, 0.25 gives
                // 150 s and 1.5 gives 900 s.
                fid.State.FuelLeft = MathF.Max(0f, fuelFrac) * fid.Def.FuelSeconds;
                reply($"{fid.Def.Name}: {fid.State.FuelLeft:F1} s of running in the tank");
                break;
            case "seat":
                // Seat a named player in any vehicle
                var sp = a.Length > 3 ? Find(a[1]) : null;
                // Needs a player, a vehicle object id and a seat number; the usage shows -1 as the
                // other accepted value, and AdminSeat does the seating and builds the reply.
                if (sp == null || !uint.TryParse(a[2], out var sobj) || !int.TryParse(a[3], out var sseat))
                {
                    reply("seat <id> <vehicleObj> <-1|seat>");
                    break;
                }

                reply(AdminSeat(sp, sobj, sseat));
                break;
            case "bradley":
                var bp = a.Length > 1 ? Find(a[1]) : null;
                if (bp == null)
                {
                    reply("bradley <id> [here|off|hit <dmg>]");
                    break;
                }

                reply(AdminBradley(bp, a));
                break;
            case "cargo":
                var kp = a.Length > 1 ? Find(a[1]) : null;
                if (kp == null)
                {
                    reply("cargo <id> [aboard|helm|status|off|kill|to <x> <z> [yaw]]");
                    break;
                }

                reply(AdminCargo(kp, a));
                break;
            case "lab":
            case "excavator":
                var lp = a.Length > 1 ? Find(a[1]) : null;
                if (lp == null)
                {
                    // Both commands share one case and pick their usage text and helper by
                    // comparing a[0] with "lab".
                    reply(a[0] == "lab"
                        ? "lab <id> [pool|under|floor|status|kill|sub|village|doors [open]|door|edge [m]] [n]"
                        : "excavator <id> [engine|controls|pile|status|run|fuel <n>|stop]");
                    break;
                }

                reply(a[0] == "lab" ? AdminLab(lp, a) : AdminExcavator(lp, a));
                break;
            case "arctic":
                AdminArctic(a, reply);
                break;
            case "scispots":
                // Who the map's scientists are
                var spots = 0;
                // Each line from SciReport is sent as it arrives, and the closing line gives the
                // count of lines sent.
                foreach (var l in SciReport())
                {
                    reply(l);
                    spots++;
                }

                reply($"scispots: {spots} scientists");
                break;
            case "forest":
                reply(ForestStatus(a));
                break;
            case "rails":
            case "junk":
                if (a[0] == "rails")
                    reply(RailsStatus());
                else
                    AdminJunk(a, reply);
                break;
            case "underground":
                // "underground tp <id> <target>" needs four words; any other form prints the
                // underground status. A failed Find passes null on to UndergroundTp.
                reply(a.Length >= 4 && a[1] == "tp" ? UndergroundTp(Find(a[2]), a[3]) : UndergroundStatus());
                break;
            case "heli":
                var hp = a.Length > 1 ? Find(a[1]) : null;
                if (hp == null)
                {
                    reply("heli <id> [here|off|status|hit <dmg>]");
                    break;
                }

                reply(AdminHeli(hp, a));
                break;
            case "chinook":
                var shp = a.Length > 1 ? Find(a[1]) : null;
                if (shp == null)
                {
                    reply("chinook <id>");
                    break;
                }

                reply(AdminChinook(shp));
                break;
            case "wreck":
            {
                // Burn out a named vehicle
                if (a.Length > 1 && uint.TryParse(a[1], out var wid))
                {
                    // The argument must parse as an unsigned vehicle object id; anything else
                    // prints the usage.
                    reply(AdminWreck(wid));
                    break;
                }

                reply("wreck <vehicleObj>");
                break;
            }
            case "crate":
            {
                // Put an airdrop crate in front of a player
                var cp = a.Length > 1 ? Find(a[1]) : null;
                if (cp == null)
                {
                    reply("crate <id>");
                    break;
                }

                // The crate goes 1.8 m ahead of the player, at the higher of the terrain and the
                // player's height, so it is not buried when the player stands on a structure.
                var cpos = cp.Move.Pos + MathX.FlatForward(cp.Yaw) * 1.8f;
                // The loot roll is seeded from the process tick count, so repeated crates roll
                // different contents.
                SpawnLootContainer(new Rng((ulong)Environment.TickCount64),
                    new Vector3(cpos.X, MathF.Max(Map.Height(cpos.X, cpos.Z), cp.Move.Pos.Y), cpos.Z),
                    LootKind.Airdrop, true);
                reply("crate placed");
                break;
            }
            case "train":
                AdminTrain(a, reply);
                break;
            case "pump":
                AdminPump(a, reply);
                break;
            case "oil":
                AdminOil(a, reply);
                break;
            case "fix":
                AdminFix(a, reply);
                break;
            case "animal" or "animals":
                AdminAnimal(a, reply);
                break;
            case "items":
                reply(string.Join(", ", ItemDefs.All.Select(d => d.Short)));
                break;
            case "skull":
                // Give a player the skull tagged with another player's id
                var skTo = a.Length > 2 ? Find(a[1]) : null;
                var skv = a.Length > 2 ? Find(a[2]) : null;
                if (skTo == null || skv == null)
                {
                    reply("skull <to id> <owner id>");
                    break;
                }

                // The skull is item 700, and its third value carries the owner's player id; that
                // is how the skull is tied to the other player.
                skTo.Inv.Give(new Item(700, 1, (int)skv.Id));
                reply($"gave {skTo.Name} {skv.Name}'s skull");
                break;
            case "esp":
            {
                // Set or toggle a player's ESP flag
                var ep = a.Length > 1 ? Find(a[1]) : null;
                if (ep == null)
                {
                    reply("no such player");
                    break;
                }

                // With a third word only "on", "1" or "true" turn ESP on and any other word turns
                // it off; with no third word the flag toggles.
                ep.Esp = a.Length > 2 ? a[2] is "on" or "1" or "true" : !ep.Esp;
                reply($"ESP {(ep.Esp ? "on" : "off")} for {ep.Name}");
                break;
            }
            case "watch":
            {
                // Point a player's spectate camera at another player, or stop it
                var wa = a.Length > 1 ? Find(a[1]) : null;
                if (wa == null)
                {
                    reply("no such player");
                    break;
                }

                // A missing target or "off", "0" or "stop" clears Watching to 0. A target that is
                // the watcher themself is refused with "no such player".
                if (a.Length < 3 || a[2] is "off" or "0" or "stop")
                {
                    wa.Watching = 0;
                    reply("stopped watching");
                }
                else
                {
                    var wt = Find(a[2]);
                    if (wt == null || wt == wa)
                    {
                        reply("no such player");
                        break;
                    }

                    wa.Watching = wt.Id;
                    reply($"{wa.Name} is watching {wt.Name}");
                }

                break;
            }
            case "god":
            {
                var gp2 = a.Length > 1 ? Find(a[1]) : null;
                if (gp2 == null)
                {
                    reply("no such player");
                    break;
                }

                // Uses the same on/toggle rule as ESP. Turning god mode on also restores full
                // health and stops bleeding; turning it off changes neither.
                gp2.God = a.Length > 2 ? a[2] is "on" or "1" or "true" : !gp2.God;
                if (gp2.God)
                {
                    gp2.Health = 100f;
                    gp2.Bleeding = false;
                }

                reply($"god mode {(gp2.God ? "on" : "off")} for {gp2.Name}");
                break;
            }
            case "noclip":
            {
                // Walk through anything while on foot
                var np = a.Length > 1 ? Find(a[1]) : null;
                if (np == null)
                {
                    reply("no such player");
                    break;
                }

                // Only switching noclip on requires walking or swimming; switching it off is
                // allowed in any mode.
                var on = a.Length > 2 ? a[2] is "on" or "1" or "true" : !np.Move.Noclip;
                if (on && np.Move.Mode is not (MoveMode.Walk or MoveMode.Swim))
                {
                    reply($"{np.Name} must be on foot");
                    break;
                }

                np.Move.Noclip = on;
                // Velocity is zeroed and the recorded air peak is reset to the current height, so
                // motion and peak height from before the switch do not carry over.
                np.Move.Vel = Vector3.Zero;
                np.Move.AirPeakY = np.Move.Pos.Y;
                reply($"noclip {(on ? "on" : "off")} for {np.Name}");
                break;
            }
            case "down":
            {
                // Down a player with a heavy environment hit
                var dp = a.Length > 1 ? Find(a[1]) : null;
                if (dp == null)
                {
                    break;
                }

                // 10000 points of fall damage with no attacker; the reply prints the move mode the
                // player ends up in, which shows whether the hit downed or killed them.
                ApplyDamage(dp, 10000f, null, 0, DamageType.Fall, false, Vector3.UnitY);
                reply($"{dp.Name}: {dp.Move.Mode}");
                break;
            }
            case "vanish":
                // These helpers receive the network flag and may treat remote lines differently
                // from console lines.
                AdminVanish(a, reply, network);
                break;
            case "stamina":
                AdminStamina(a, reply, network);
                break;
            case "heal":
            {
                var hp2 = a.Length > 1 ? Find(a[1]) : null;
                if (hp2 == null)
                {
                    break;
                }

                // Restores health to 100 and stops bleeding without touching any other state.
                hp2.Health = 100f;
                hp2.Bleeding = false;
                reply("healed");
                break;
            }
            case "kill":
            {
                var kp2 = a.Length > 1 ? Find(a[1]) : null;
                if (kp2 == null)
                {
                    break;
                }

                // Kills through the normal Kill path as a suicide-type death with "admin" as the
                // cause text.
                Kill(kp2, null, 0, DamageType.Suicide, false, "admin");
                reply("killed");
                break;
            }
            case "tp":
            {
                var tp = a.Length > 3 ? Find(a[1]) : null;
                // Both coordinates are parsed with the invariant culture. A missing player or a
                // bad number ends without a reply.
                if (tp == null || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var tx) ||
                    !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tz))
                {
                    break;
                }

                // The height argument is where the ground and its rock roof are not one
                var ty = a.Length > 4 && float.TryParse(a[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var th)
                    ? th + 0.05f : Map.Height(tx, tz) + 0.5f;
                tp.Move.Pos = new Vector3(tx, ty, tz);
                tp.Move.Vel = Vector3.Zero;
                // Teleporting is landing, so the mid-air mode must not survive it: a
                // glider still open would fly the player back up.
                if (tp.InMatch && tp.Move.Mode is MoveMode.Freefall or MoveMode.Parachute or MoveMode.InPlane)
                {
                    tp.Move.Mode = MoveMode.Walk;
                    tp.Move.ChuteCut = false;
                }
                reply("teleported");
                break;
            }
            case "housedoors":
                // A missing or unknown player argument passes null to HouseDoorsReport.
                reply(HouseDoorsReport(a.Length > 1 ? Find(a[1]) : null));
                break;
            case "navprobe":
            {
                // The access reasoning at a named point or an entity, or checks over the house floors
                var inv = CultureInfo.InvariantCulture;
                Vector3 at;
                // Three numbers probe that point. A single number that names an entity probes that
                // entity's position. "items" and "houses" run the floor and loot surveys below.
                if (a.Length >= 4 && float.TryParse(a[1], NumberStyles.Float, inv, out var nx)
                    && float.TryParse(a[2], NumberStyles.Float, inv, out var ny)
                    && float.TryParse(a[3], NumberStyles.Float, inv, out var nz))
                    at = new Vector3(nx, ny, nz);
                else if (a.Length >= 2 && uint.TryParse(a[1], out var pid) && _entities.TryGetValue(pid, out var pe))
                    at = pe.Net.Pos;
                else if (a.Length >= 2 && a[1] == "items")
                {
                    // Each world item against the nearest floor under or over it: how many
                    // sit sunk below the floor top, and how many float above it.
                    var all = 0;
                    var under = 0;
                    var over = 0;
                    var detail = new StringBuilder();
                    var worst = 0f;
                    // Only world-placed Floor and FloorFrame blocks count as floors for the items
                    // survey.
                    var floors = _entities.Values
                        .Where(e => e.Net.World && e.Kind == EntKind.Block &&
                                    e.Net.Type is BlockType.Floor or BlockType.FloorFrame)
                        .Select(e => e.Net).ToList();

                    foreach (var it in _entities.Values)
                    {
                        if (it.Kind != EntKind.WorldItem)
                            continue;
                        var p = it.Net.Pos;
                        NetEntity best = null;
                        var bestD = float.MaxValue;
                        foreach (var fl in floors)
                        {
                            // The offset is rotated into the floor's own frame by its negative
                            // yaw, so the 1.5 m square test works on floors placed at any angle.
                            var d = MathX.RotY(p - fl.Pos, -fl.Yaw);
                            if (MathF.Abs(d.X) > 1.5f || MathF.Abs(d.Z) > 1.5f || // the floor square still
                                MathF.Abs(d.Y) > 1.5f)                            // the floor in height
                                continue;
                            // Keeps the floor with the smallest vertical gap, but stores the
                            // signed gap, so a negative bestD means the item is below that floor's
                            // position.
                            if (MathF.Abs(d.Y) < MathF.Abs(bestD))
                            {
                                bestD = d.Y;
                                best = fl;
                            }
                        }

                        // Items with no floor within 1.5 m on each local axis are left out of
                        // every count.
                        if (best == null)
                            continue;
                        all++;
                        // Only a sink of more than 2 cm counts: -0.01 is ignored, while -0.05
                        // counts and can lower the worst value. At most the first five sunk items
                        // are listed in detail.
                        if (bestD < -0.02f)
                        {
                            under++;
                            worst = MathF.Min(worst, bestD);
                            if (under <= 5)
                                detail.Append('\n').Append(
                                    $"  sunk {bestD:F2} m: {ItemDefs.Get(it.Net.Def)?.Name} at {p.X:F1},{p.Y:F2},{p.Z:F1} on {best.Type} L{best.L}");
                        }
                        else if (bestD > 0.3f)
                            over++;
                    }

                    reply($"house floor items: {all}, under the floor top {under} (worst {worst:F2} m), over 0.3 m above it {over}" + detail);
                    break;
                }
                else if (a.Length >= 2 && a[1] == "houses")
                {
                    // Probe the loot spots inside buildings and report how many were
                    // probed and from how many sides each is reached.
                    var cap = a.Length > 2 && int.TryParse(a[2], out var cn) ? cn : 40;
                    var probed = 0;
                    var didReach = 0;
                    var didnt = 0;
                    var fourway = 0;
                    var some = 0;
                    var upper = 0;
                    var upperNone = 0;
                    var detail = new StringBuilder();
                    var sample = new List<Vector3>();
                    var floors = _entities.Values
                        .Where(e => e.Net.World && e.Kind == EntKind.Block)
                        .Select(e => e.Net.Pos).ToList();
                    foreach (var e in _entities.Values)
                    {
                        if (probed >= cap)
                            break;
                        // Candidates are containers of the Crate, Military or Elite loot kinds,
                        // plus world items, and must lie within 2.5 m on all three axes of some
                        // world block.
                        if (!((e.Kind == EntKind.Container && e.Net.Sub is (byte)LootKind.Crate or (byte)LootKind.Military or (byte)LootKind.Elite) ||
                              e.Kind == EntKind.WorldItem))
                            continue;
                        var p = e.Net.Pos;
                        if (!floors.Any(h => MathF.Abs(h.X - p.X) < 2.5f && MathF.Abs(h.Z - p.Z) < 2.5f &&
                                             MathF.Abs(h.Y - p.Y) < 2.5f))
                            continue;
                        probed++;
                        // RoutesIn reports how many sides the spot is reached from, within 10 m: 4
                        // counts as all sides, 0 as none, anything between as some.
                        var r = BotNav.RoutesIn(World, p, Time, 10f);
                        // A spot more than 2.4 m above the terrain counts as an upper floor, and
                        // the ground-floor figures in the reply are the totals minus the upper
                        // ones.
                        var elevated = p.Y - Map.Height(p.X, p.Z) > 2.4f;
                        if (elevated)
                            upper++;
                        if (r == 0)
                        {
                            didnt++;
                            if (elevated)
                                upperNone++;
                            // Up to three unreached spots are kept, and each one gets a full Probe
                            // trace appended to the reply.
                            if (sample.Count < 3)
                                sample.Add(p);
                        }
                        else
                        {
                            if (r == 4)
                                fourway++; else some++;
                        }
                    }

                    detail.Append($"house loot probed: {probed}; reached from all 4 sides {fourway}, from some {some}, from none {didnt} (upper floors: {upperNone} of {upper} reached from none; ground floor: {didnt - upperNone} of {probed - upper})");
                    foreach (var s in sample)
                        detail.Append('\n').Append(BotNav.Probe(World, s, Time));
                    reply(detail.ToString());
                    break;
                }
                else
                {
                    reply("navprobe x y z | navprobe <entity id>");
                    break;
                }
                // Reached only from the coordinate or entity branches, which set 'at'; every other
                // branch breaks before this.
                reply(BotNav.Probe(World, at, Time));
                break;
            }
            case "houses":
                reply(HousesReport());
                break;
            case "perf":
                if (a.Length > 1 && a[1] == "stages")
                {
                    // Where the tick goes, by stage
                    reply($"stages {StageReport()}");
                    break;
                }
                reply(
                    $"tick last {LastTickMs:F2} ms avg {AvgTickMs:F2} max {MaxTickMs:F2} (budget {1000.0 / 30:F1}) | " +
                    $"projectiles {_projectiles.Count} objects {_objects.Count} | " +
                    $"colliders {World.BoxCount} | " +
                    $"sent {_net.Statistics.BytesSent / (1024.0 * 1024):F1} MB recv {_net.Statistics.BytesReceived / (1024.0 * 1024):F1} MB | " +
                    $"packet loss {_net.Statistics.PacketLossPercent}%");
                break;
            case "save":
                Stats.Save();
                reply("saved");
                break;
            case "stop" or "quit" or "exit":
                // The reply is sent before Stop is called.
                reply("stopping");
                Stop();
                break;
            case "time" or "climate" or "weather" or "daylength":
                AdminSky(a, reply);
                break;
            default:
                // PluginCommand gets the first chance at any unmatched word; only when it returns
                // false does the caller get the unknown-command reply.
                if (!PluginCommand(a, reply, network))
                    reply($"unknown command '{a[0]}' (help)");
                break;
        }
    }
}
