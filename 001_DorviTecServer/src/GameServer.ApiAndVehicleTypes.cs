using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Net;
using DorviTec;
using DorviTec.Items;
using DorviTec.Vehicles;
using DorviTec.Server.Plugins;
using DorviTec.Physics;
using DorviTec.Building;
using DorviTec.Map;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    sealed partial class ServerApi : DorviTec.Server.Plugins.IServer
    {
        public void SpawnVehicle(string type, System.Numerics.Vector3 pos, float yaw = 0)
        {
            // The type name matches case-insensitively, so "Boat" and "boat" spawn the same
            // vehicle. A name that matches no VehicleType spawns nothing and raises no error.
            if (System.Enum.TryParse<DorviTec.Vehicles.VehicleType>(type, true, out var vt))
                _g.AddVehicle(DorviTec.Vehicles.VehicleDefs.Get(vt), pos, yaw);
        }
        public float GroundHeight(float x, float z) => _g.Map.Height(x, z);
    }

    // cosmetic state a joining player needs to see what's already worn
    sealed class PlayerProfile
    {
        public CharacterLook Look = CharacterLook.None;
        public Dictionary<ushort, uint> Skins = new();   // worn item def id → texture id
        public double SkinsAt = -10;
        /// <summary>
        /// Both slots stay null until a pair's bytes are assigned.
        /// </summary>
        public readonly byte[][] Tattoos = new byte[2][];   // .tat bytes per pair
        public readonly byte[][] TattooIn = new byte[2][];  // bytes arriving in chunks
        /// <summary>
        /// Counts the bytes already copied into the TattooIn buffer of the same pair.
        /// </summary>
        public readonly int[] TattooGot = new int[2];

        // VOX downlink: what this player is allowed to hear and whose mic they can hear.
        public readonly VoiceGate Voice = new();
        public readonly VoiceListener Listener = new();
        public double LeaderboardAt = -10;
    }

    sealed class Scientist   // rust-style environment npc: post, scan, suspicion, fire
    {
        public ServerPlayer P;
        public Vector3 Home;             // post the patrol radius is measured from
        public float Patrol;
        public ushort Target;
        public double TargetSince, NextLook, NextErr, BurstUntil, PauseUntil;
        public double WanderUntil; public Vector3 WanderTo;
        public float Speed = 70f, Sight = SciSight;
        public float ErrYaw, ErrPitch;
        public List<Vector3> Path;
        public int PathAt, PathDir = 1;
        public bool PathLoop, PathStop, Run, Sleeps, Asleep, Ledge;
        public float PathWait;
        public List<Vector3> MovePoints;
        public double SleepCheck, WaitUntil;
        public bool Dummy;        // a live braindead body — shootable, doesn't shoot back
        public ushort Hunt;       // who we're chasing
        public Vector3 CoverTo;
        public double CoverUntil;
        public bool HasCover;
    }

    // A ch47 crossing the map: in from the edge, down to unload, back out.
    public sealed class Ch47Flight
    {
        public SObject Obj;
        public Vector3 From, To, Dir;   // To is where it's aiming
        public double Start, Duration;
        public int Zone;
        public Action Arrived;
        public bool Unloading;          // the wheels are down
        public double UnloadedAt;       // when the last trooper was released
        public bool Mission;
        public bool Land;               // put down at the helipad and sit there
        public bool Landed, Leaving;
        public readonly List<ServerPlayer> Riders = new();
        public double LeftAt;
        public Vector3 LandAt;
        public JsonObject DropSpec;     // a data-driven drop: bespoke gear, its own bots
        public string DropId;
        public double DroppedAt = -1;
    }

    // A custom skin arriving in chunks.
    sealed class SkinUpload
    {
        public byte[] Buf;
        public int Got;         // bytes of it so far
        public ushort From;
        public double At;                 // when it last grew
    }

    // An item being crafted: a timer, not an instant item.
    public sealed class CraftJob
    {
        public ushort Def;
        public int Count;
        public float Left;
        public float Total;             // full crafting time
    }

    sealed class TrainDummy
    {
        public Vector3 At;      // where it stands right now
        public float Pace;
        public ServerPlayer P;
        public double DeadAt;
    }

    public sealed class SVehicle
    {
        public SObject Obj;
        public VehicleState State;
        public ServerPlayer Driver;
        public VehicleDef Def;
        public ServerPlayer[] Passengers;
        public ushort[] PassengerIds;
        public double MountedAt;
        public double[] PassengerAt;       // per seat
        public double BlockedSince;
        public double StoppedSince;
        public bool AnyPassenger;          // any(Passengers != null), cached when a rider changes
        public double NextCrashHurt;
        // the last pose the mover returned
        public Vector3 LastPos;
        public float LastYaw, LastPitch, LastRoll;
        public uint MovedTick;
        public Vector3 PushDir;             public float PushLeft;
        public ServerPlayer SpawnedBy;

        /// <summary>
        /// Seat 0 is the driver and passenger index i is seat i + 1. Returns -1 when p holds no
        /// seat.
        /// </summary>
        public int SeatOf(ServerPlayer p)
        {
            if (p == Driver) return 0;
            for (int i = 0; i < Passengers.Length; i++) if (Passengers[i] == p) return i + 1;
            return -1;
        }
        /// <summary>
        /// Null is rejected first because SeatOf(null) would match an empty driver seat or an empty
        /// passenger slot and report that as a seat.
        /// </summary>
        public bool Aboard(ServerPlayer p) => p != null && SeatOf(p) >= 0;
        /// <summary>
        /// Returns a Passengers index that can go straight to Set, or -1 when every passenger seat
        /// is taken. The driver seat is never counted.
        /// </summary>
        public int FreePassenger()
        {
            for (int i = 0; i < Passengers.Length; i++) if (Passengers[i] == null) return i;
            return -1;
        }
        public int FreeSeatCount() => Passengers.Count(p => p == null);
        /// <summary>
        /// passengerSeat is a Passengers index, not a SeatOf number, so passenger seat 2 from
        /// SeatOf is index 1 here. Passing null empties the seat and stores id 0.
        /// </summary>
        public void Set(int passengerSeat, ServerPlayer p)
        {
            Passengers[passengerSeat] = p;
            PassengerIds[passengerSeat] = p?.Id ?? 0;
            // This rescans every seat rather than trusting the new rider alone, so emptying one
            // seat leaves AnyPassenger true while others still ride.
            bool any = false; foreach (ServerPlayer q in Passengers) any |= q != null;
            AnyPassenger = any;
        }
    }

    sealed record Piece(BlockType T, int I, int K, int L, byte Rot);
}
