/*
 * Describes one cargo ship hull in ship-local coordinates, with X across the beam, Y up and Z
 * along the keel, and the bow at negative Z. It answers position queries and moves the ship. Every
 * query (OnDeck, UseOf, HullDistance, ladders, boarding) first converts a world point with
 * ToLocal, and results are mapped back with ToWorld. Colliders are loaded on first use from an
 * embedded resource or built from Boxes. Step advances a VehicleState each tick and uses Floats
 * plus the map's water level to stop the hull at shallows or near the map limit. FindAnchorage
 * reuses Floats with a deeper requirement to pick a spawn pose.
 */
using System;
using System.Numerics;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Vehicles;

/// <summary>
/// cargoshiptest, in ship-local coordinates: deck Y at +9.5, keel -11.5,
/// topside 46. Half-width 12.3, bow -82.1, stern +59.3 local.
/// </summary>
public static class CargoShipData
{
    public const string Prefab = "assets/content/vehicles/boats/cargoship/cargoshiptest.prefab";

    public const float DeckY = 9.5f;
    public const float HalfWidth = 12.3f;
    public const float Bow = -82.1f;
    public const float Stern = 59.3f;
    public const float BridgeY = 24.5f;
    public const float BridgeZ = 39.5f;
    public const float CrewFront = 36.4f;
    public const float CrewBack = 51.5f;
    public const float CrewTop = 27.5f;
    public const float MaxSpeed = 7.5f;
    public const float Reverse = 2.5f;
    public const float Accel = 0.625f;
    public const float TurnRate = 0.10f;
    public const float Draft = 3f;
    public const float BoardReach = 9f;
    public const float HelmReach = 7f;
    public const float MinSpawnDepth = 12f;
    public const byte EvHorn = 9;
    public const byte EvCrash = 10;
    public const float HornCooldown = 6f;

    public const float Top = 46f;          // hull apex y +46
    public const float Keel = -11.5f;

    private static readonly object _colLock = new();
    private static PrefabColliders? _colliders;
    /// <summary>
    /// Built on first read by LoadColliders and kept in _colliders for later reads.
    /// </summary>
    public static PrefabColliders Colliders => _colliders ??= LoadColliders();
    private static PrefabColliders LoadColliders()
    {
        lock (_colLock)
        {
            if (_colliders != null) return _colliders;
            try
            {
                using var s = typeof(CargoShipData).Assembly
                    .GetManifestResourceStream("RoyaleCore.cargoship.col");
                if (s != null)
                {
                    using var ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    var loaded = PrefabColliders.FromBytes(ms.ToArray());
                    // An embedded set is used only if it holds at least one yaw box or instance;
                    // an empty or unreadable one falls through to the boxes below.
                    if (loaded.YawBoxes.Count + loaded.Instances.Count > 0) return loaded;
                }
            }
            catch { /* embedded copy is optional; fall back to the approximate boxes */ }

            var pc = new PrefabColliders();
            // Fallback: each entry of Boxes becomes a ship-local box with zero extra yaw.
            foreach (var (c, h) in Boxes) pc.YawBoxes.Add((c, h, 0f));
            return pc;
        }
    }

    /// <summary>
    /// Centre and half-size pairs in ship-local space. The first spans Z from −57 to 59.3, ending
    /// at Stern. The fourth spans Z 36.4–51.5 and Y 9.5–27.5, which is exactly CrewFront–CrewBack
    /// and DeckY–CrewTop. The three thin ones sit 9.5–10.5 high along the sides and stern.
    /// </summary>
    public static readonly (Vector3 Centre, Vector3 Half)[] Boxes = {
        (new Vector3(0f, 3.75f, 1.15f), new Vector3(12.3f, 5.75f, 58.15f)),
        (new Vector3(0f, 3.75f, -63.5f), new Vector3(8.5f, 5.75f, 6.5f)),
        (new Vector3(0f, 3.75f, -76f), new Vector3(4.2f, 5.75f, 6f)),
        (new Vector3(0f, 18.5f, 43.95f), new Vector3(12.1f, 9f, 7.55f)),
        (new Vector3(12.15f, 10f, -10.3f), new Vector3(0.15f, 0.5f, 46.7f)),
        (new Vector3(-12.15f, 10f, -10.3f), new Vector3(0.15f, 0.5f, 46.7f)),
        (new Vector3(0f, 10f, 59.15f), new Vector3(12.3f, 0.5f, 0.15f)) };

    // Standing spots. Order is the order they are handed out.
    public static readonly Vector3[] DeckSpots = MakeDeckSpots();
    private static Vector3[] MakeDeckSpots()
    {
        Vector3[] p = {
            new(0f, DeckY, Bow + 7f), new(-0f, DeckY, -65.2f),
            new(-6.4f, DeckY, Bow + 22f), new(6.5f, DeckY, Bow + 22f),
            new(0.10f, DeckY, Bow + 27f), new(0.10f, DeckY, Bow + 37f),
            new(8.2f, DeckY, Bow + 37f), new(-8.4f, DeckY, Bow + 37f),
            new(0.10f, DeckY, Bow + 47f), new(-7.9f, DeckY, Bow + 46f), new(8.2f, DeckY, Bow + 47f),
            new(0.10f, DeckY, Bow + 57f), new(-0.1f, DeckY, Bow + 67f),
            new(7.5f, DeckY, Bow + 63.7f),
            new(-5f, 6.5f, Bow + 29.5f), new(5f, 6.5f, Bow + 29.5f),
            new(-6.9f, 6.5f, Bow + 57f), new(7.1f, 6.5f, Bow + 57f),
            new(3.6f, 6.5f, 3.2f), new(-4f, 6.5f, 3.1f),
            new(9.1f, 6.5f, 0.2f), new(-9.6f, 6.5f, 0.9f),
            new(9.6f, 6.5f, 6.2f), new(-10.4f, 6.5f, 20.7f),
            new(0.10f, 3.5f, -58f), new(9.6f, 3.5f, -48.9f), new(-9.7f, 3.5f, -48.8f),
            new(-9.7f, 3.5f, -40.9f),
            new(9.1f, 3.5f, -37.9f), new(-9.7f, 3.5f, -34.9f),
            new(1.6f, 0.5f, -47f), new(-4.5f, 0.5f, -41.9f), new(5.6f, 0.5f, -42.4f),
        };
        var outv = new Vector3[p.Length];
        // Spots are handed out in the order 0, 7, 14, 21, 28, 2, 9, … (index c·7 mod 33). Since 7
        // and 33 share no factor, each spot appears exactly once. A count that is a multiple of 7
        // would repeat some spots and drop others.
        for (int c = 0; c < p.Length; c++) outv[c] = p[c * 7 % p.Length];
        return outv;
    }
    public static readonly Vector3 HelmExit = new(0f, DeckY, 34.2f);   // local

    /// <summary>
    /// Port/starboard pairs at DeckY on the deck edge; BoardAt picks the one nearest in X/Z.
    /// </summary>
    public static readonly Vector3[] BoardingPoints = {
        new( 10.6f, 9.5f,   3f), new(-10.6f, 9.5f,   3f),
        new( 10.6f, 9.5f, -2.3f), new(-10.6f, 9.5f, -2.3f),
        new( 10.6f, 9.5f, -18.8f), new(-10.6f, 9.5f, -18.8f),
        new( 10.6f, 9.5f, -24f), new(-10.6f, 9.5f, -24f) };
    /// <summary>
    /// Ladder bottoms at local Y 0, just outside the 12.3 half-width, at the same Z stations as
    /// BoardingPoints.
    /// </summary>
    public static readonly Vector3[] LadderFeet = {
        new( 12.4f, 0f,  3f), new(-12.4f, 0f,  3f),
        new( 12.4f, 0f, -2.3f), new(-12.4f, 0f, -2.2f),
        new( 12.4f, 0f, -18.8f), new(-12.4f, 0f, -18.8f),
        new( 12.4f, 0f, -24f), new(-12.4f, 0f, -24f) };

    /// <summary>
    /// Eleven local X/Z points around the hull outline, bow to stern, each of which Floats checks
    /// for depth.
    /// </summary>
    private static readonly (float X, float Z)[] HullProbes = {
        (0, Bow), (0, -70), (8, -55), (-8, -55), (10, -25), (-10, -25),
        (10, 10), (-10, 10), (10, 40), (-10, 40), (0, Stern),
    };

    /// <summary>
    /// UseOf only ever returns None or Helm.
    /// </summary>
    public enum Use : byte { None, Board, Helm }

    /// <summary>
    /// Local X runs along FlatRight and local Y adds straight to height. Positive local Z runs
    /// opposite FlatForward, so the bow's negative Z maps along FlatForward.
    /// </summary>
    public static Vector3 ToWorld(Vector3 shipPos, float yaw, Vector3 local)
        => shipPos + MathX.FlatRight(yaw) * local.X + new Vector3(0f, local.Y, 0f) - MathX.FlatForward(yaw) * local.Z;

    public static Vector3 ToLocal(Vector3 shipPos, float yaw, Vector3 world)
    {
        Vector3 d = world - shipPos;
        // Reverses ToWorld's axes: X and Z are the offset's projections onto FlatRight and
        // FlatForward, with Z negated to match.
        return new Vector3(Vector3.Dot(d, MathX.FlatRight(yaw)), d.Y, -Vector3.Dot(d, MathX.FlatForward(yaw)));
    }

    public static void AddColliders(ColliderWorld world, uint id, Vector3 shipPos, float yaw)
    {
        world.PlaceMovingSet(id, Colliders, shipPos, yaw);
    }

    public static void RemoveColliders(ColliderWorld world, uint id)
    {
        // Clears both the moving collider set and any plain entity under the same id.
        world.RemoveMovingSet(id);
        world.RemoveEntity(id);
    }

    public static bool OnDeck(Vector3 shipPos, float yaw, Vector3 feet)
    {
        Vector3 l = ToLocal(shipPos, yaw, feet);
        // Loose bounds: 0.7 beyond the beam, 0.5 past the bow, 4 past the stern, and anywhere from
        // keel to hull top vertically.
        return MathF.Abs(l.X) <= HalfWidth + 0.7f && l.Z >= Bow - 0.5f && l.Z <= Stern + 4f
            && l.Y >= Keel && l.Y <= Top;
    }
    public static bool OnMainDeck(Vector3 shipPos, float yaw, Vector3 feet)
    {
        // Also needs the feet no lower than local Y 8.9, which is 0.6 below DeckY.
        return OnDeck(shipPos, yaw, feet) && ToLocal(shipPos, yaw, feet).Y >= DeckY - 0.6f;
    }
    public static float HullDistance(Vector3 shipPos, float yaw, Vector3 p)
    {
        Vector3 l = ToLocal(shipPos, yaw, p);
        // X/Z distance from the hull rectangle, 0 inside. Example: local (15.3, y, −90) gives dx 3
        // and dz 7.9, so the distance is about 8.45.
        float dx = MathF.Max(0f, MathF.Abs(l.X) - HalfWidth);
        float dz = MathF.Max(0f, MathF.Max(Bow - l.Z, l.Z - Stern));
        return MathF.Sqrt(dx * dx + dz * dz);
    }
    public static Use UseOf(Vector3 shipPos, float yaw, Vector3 feet)
    {
        if (!OnMainDeck(shipPos, yaw, feet)) return Use.None;
        Vector3 l = ToLocal(shipPos, yaw, feet);
        // Main-deck helm area: within 1.5 of DeckY, with Z between 29.4 and 36.9, just before
        // CrewFront.
        bool helmStand = MathF.Abs(l.Y - DeckY) < 1.5f && l.Z > CrewFront - 7f && l.Z < CrewFront + 0.5f
            && MathF.Abs(l.X) < HalfWidth;
        // Bridge helm area: Y 23–26, Z 35.5–43.5, |X| under 8.
        bool bridge = MathF.Abs(l.Y - BridgeY) < 1.5f && MathF.Abs(l.Z - BridgeZ) < 4f && MathF.Abs(l.X) < 8f;
        if (!(helmStand || bridge)) return Use.None;
        return Use.Helm;
    }

    public static (Vector3 Feet, float Dist) NearestLadder(Vector3 shipPos, float yaw, Vector3 p)
    {
        Vector3 l = ToLocal(shipPos, yaw, p);
        Vector3 best = LadderFeet[0]; float bd = float.MaxValue;
        foreach (var f in LadderFeet)
        {
            // The returned foot stays in ship-local coordinates; height is ignored in the
            // distance.
            float d = MathF.Sqrt((f.X - l.X) * (f.X - l.X) + (f.Z - l.Z) * (f.Z - l.Z));
            if (d < bd) { bd = d; best = f; }
        }
        return (best, bd);
    }
    public static Vector3 BoardAt(Vector3 shipPos, float yaw, Vector3 feet)
    {
        Vector3 l = ToLocal(shipPos, yaw, feet);
        Vector3 best = BoardingPoints[0]; float bd = float.MaxValue;
        foreach (var b in BoardingPoints)
        {
            // Squared distance is enough to rank points; the winner goes back to world space, 0.05
            // above the deck.
            float d = (b.X - l.X) * (b.X - l.X) + (b.Z - l.Z) * (b.Z - l.Z);
            if (d < bd) { bd = d; best = b; }
        }
        return ToWorld(shipPos, yaw, best) + new Vector3(0, 0.05f, 0);
    }

    public static bool Floats(GameMap map, Vector3 pos, float yaw, float need = 3f)
    {
        foreach (var (x, z) in HullProbes)
        {
            Vector3 w = ToWorld(pos, yaw, new Vector3(x, 0, z));
            float lvl = map.WaterLevel(w.X, w.Z);
            // A probe fails where there is no water (level at float.MinValue) or where the water
            // over terrain is shallower than need. One failing probe is enough to fail.
            if (lvl <= float.MinValue || lvl - map.Height(w.X, w.Z) < need) return false;
        }
        return true;
    }

    public static void Step(ref VehicleState v, float throttle, float steer, float dt, GameMap map)
    {
        // Impact stays 0 unless a move is refused below.
        v.Impact = 0f;
        float target = throttle >= 0f ? throttle * MaxSpeed : throttle * Reverse;
        // Speed eases toward throttle·MaxSpeed, or throttle·Reverse when backing, by at most
        // Accel·dt. From rest at full throttle it reaches 7.5 after 12 s.
        v.Speed += MathX.Clamp(target - v.Speed, -Accel * dt, Accel * dt);
        if (MathF.Abs(v.Speed) < 0.01f && throttle == 0f) v.Speed = 0f;
        // Turning scales with speed up to 3. At speed 1.5, steer 1 and dt 1, yaw changes by 0.05
        // rad. At rest the ship cannot turn, and in reverse the direction flips.
        float yaw = MathX.WrapAngle(v.Yaw - steer * TurnRate * MathX.Clamp(MathF.Abs(v.Speed) / 3f, 0f, 1f)
            * dt * (v.Speed < 0f ? -1 : 1));
        Vector3 next = v.Pos + MathX.FlatForward(yaw) * v.Speed * dt;
        float wl = map.WaterLevel(next.X, next.Z);
        if (wl > float.MinValue) next.Y = wl;
        // A ship that neither moves nor turns skips the float and bounds checks.
        if (v.Speed != 0f || yaw != v.Yaw)
        {
            float lim = map.LimitHalf - 60f;
            // The move is refused if any probe lacks 3 of depth at the new pose, or if the pose is
            // within 60 of LimitHalf.
            if (!Floats(map, next, yaw) || MathF.Abs(next.X) > lim || MathF.Abs(next.Z) > lim)
            {
                // The lost speed becomes Impact and the ship stays put. The new yaw is kept only
                // if the hull still floats at the old spot with it.
                v.Impact = MathF.Abs(v.Speed);
                v.Speed = 0f;
                next = v.Pos;
                if (!Floats(map, next, yaw)) yaw = v.Yaw;
            }
        }
        v.Pos = next;
        v.Yaw = yaw;
        v.Pitch = 0f;
        v.Roll = 0f;
        v.Running = MathF.Abs(v.Speed) > 0.05f || throttle != 0f;
    }

    public static System.Nullable<(Vector3 Pos, float Yaw)> FindAnchorage(
        GameMap map, Vector3 near, Rng rng)
    {
        // Searches 41 rings, 180 to 2580 out from near and 60 apart, with 24 points 15° apart from
        // a random start per ring. The first fit wins, so nearer rings come first.
        for (float r = 180f; r <= 2600f; r += 60f)
        {
            float a0 = rng.Next() * (2f * MathF.PI);
            for (int k = 0; k < 24; k++)
            {
                float a = a0 + k * (2f * MathF.PI / 24f);
                float x = near.X + MathF.Cos(a) * r, z = near.Z + MathF.Sin(a) * r;
                // Keeps 140 clear of the map's Half and skips dry points.
                if (MathF.Abs(x) > map.Half - 140f || MathF.Abs(z) > map.Half - 140f) continue;
                float wl = map.WaterLevel(x, z);
                if (wl <= float.MinValue) continue;
                // Yaw is the angle of the outward direction (spot minus near) plus a quarter turn.
                float yaw = MathF.Atan2(-(near.X - x), -(near.Z - z)) + 0.5f * MathF.PI;
                var p = new Vector3(x, wl, z);
                // A spawn needs MinSpawnDepth (12) under every probe, which is deeper than the 3
                // checked while moving.
                if (Floats(map, p, yaw, MinSpawnDepth)) return (p, yaw);
            }
        }
        return null;
    }
}
