using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DorviTec.Physics;

/// <summary>
/// Triangle collision mesh with a flat BVH for ray and box-overlap queries.
/// </summary>
public sealed class ColMesh
{
    public Vector3[] V = Array.Empty<Vector3>();
    /// <summary>
    /// Three vertex indices per triangle, in the order Build leaves them.
    /// </summary>
    public int[] I = Array.Empty<int>();

    /// <summary>
    /// AABB (min/max in LOCAL space) of the whole mesh, computed once at build/parse time.
    /// </summary>
    public Vector3 Min, Max;

    /// <summary>
    /// A range with at most this many triangles becomes a leaf; it is part of TreeLayout, so a
    /// cache written with a different value is not reused.
    /// </summary>
    private const int LeafTris = 6;
    // Traversal stack, lazily allocated per thread.
    [ThreadStatic] private static int[]? _stack;
    /// <summary>
    /// Preorder array: every inner node's left child is the next element.
    /// </summary>
    private Node[] _nodes = Array.Empty<Node>();

    public int TriCount => I.Length / 3;

    /// <summary>A unit BOX collision mesh (8 verts, 12 tris), centered on the origin.</summary>
    public static ColMesh Cube()
    {
        var m = new ColMesh();
        m.V = new Vector3[8];
        // Bits 0, 1 and 2 of i choose the X, Y and Z sign, so vertex 0 is (-0.5,-0.5,-0.5) and
        // vertex 7 is (0.5,0.5,0.5).
        for (int i = 0; i < 8; i++)
            m.V[i] = new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f);
        // Four corner indices per face, six faces.
        int[] q = { 0, 1, 3, 2, 4, 5, 7, 6, 0, 1, 5, 4, 2, 3, 7, 6, 0, 2, 6, 4, 1, 3, 7, 5 };
        // split into triangles
        var tris = new List<int>();
        for (int f = 0; f < 6; f++)
        {
            // Each quad a,b,c,d becomes triangles a,b,c and a,c,d.
            tris.Add(q[f * 4 + 0]); tris.Add(q[f * 4 + 1]); tris.Add(q[f * 4 + 2]);
            tris.Add(q[f * 4 + 0]); tris.Add(q[f * 4 + 2]); tris.Add(q[f * 4 + 3]);
        }
        m.I = tris.ToArray();
        m.Build();
        return m;
    }

    /// <summary>Computes the bounds and builds the node tree; reorders I so every leaf's
    /// triangles are contiguous.</summary>
    public void Build()
    {
        int n = TriCount;
        // Start inverted so the first vertex sets both; with no vertices Min stays at
        // float.MaxValue and Max at float.MinValue.
        Min = new Vector3(float.MaxValue);
        Max = new Vector3(float.MinValue);
        foreach (var v in V)
        {
            Min = Vector3.Min(Min, v);
            Max = Vector3.Max(Max, v);
        }
        // No nodes means Ray and Overlap return at once with nothing found.
        if (n == 0) { _nodes = Array.Empty<Node>(); return; }
        var order = new int[n];
        var cent = new Vector3[n];
        for (int t = 0; t < n; t++)
        {
            order[t] = t;
            // Centroids serve only to sort triangles during the split.
            cent[t] = (V[I[t * 3]] + V[I[t * 3 + 1]] + V[I[t * 3 + 2]]) / 3f;
        }
        var nodes = new List<Node>(n / 2 + 1);
        BuildRec(nodes, order, cent, 0, n);
        // order now lists original triangle numbers in leaf order; copying their indices makes
        // every node's Start and Count index straight into I.
        var idx = new int[I.Length];
        for (int k = 0; k < n; k++)
        {
            int t = order[k];
            idx[k * 3] = I[t * 3];
            idx[k * 3 + 1] = I[t * 3 + 1];
            idx[k * 3 + 2] = I[t * 3 + 2];
        }
        I = idx;
        _nodes = nodes.ToArray();
    }

    // Median split on the longest axis of the centroid bounds; the left child always follows its
    // parent, the right child's index is stored.
    private int BuildRec(List<Node> nodes, int[] order, Vector3[] cent, int s, int e)
    {
        // The slot is reserved before recursing so this node precedes its children in the array.
        int self = nodes.Count;
        nodes.Add(default);
        // mn/mx bound the vertices and are stored in the node, while cmn/cmx bound only the
        // centroids and pick the split axis.
        Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
        Vector3 cmn = new(float.MaxValue), cmx = new(float.MinValue);
        for (int k = s; k < e; k++)
        {
            int t = order[k];
            for (int j = 0; j < 3; j++)
            {
                Vector3 v = V[I[t * 3 + j]];
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            cmn = Vector3.Min(cmn, cent[t]);
            cmx = Vector3.Max(cmx, cent[t]);
        }
        // Example: 14 triangles split 7/7, then each 7 splits 3/4, and both of those are leaves
        // since they hold at most 6.
        if (e - s <= LeafTris)
        {
            nodes[self] = new Node { Min = mn, Max = mx, Start = s, Count = e - s };
            return self;
        }
        Vector3 ext = cmx - cmn;
        // Ties prefer X, then Y.
        int axis = ext.X >= ext.Y && ext.X >= ext.Z ? 0 : ext.Y >= ext.Z ? 1 : 2;
        Array.Sort(order, s, e - s, Comparer<int>.Create((a, b) => Axis(cent[a], axis).CompareTo(Axis(cent[b], axis))));
        // The split is by count, not position, so both halves are non-empty and recursion ends
        // even when all centroids coincide.
        int mid = (s + e) / 2;
        // The left subtree is built first, so its root lands at self + 1, which traversal relies
        // on.
        BuildRec(nodes, order, cent, s, mid);
        int right = BuildRec(nodes, order, cent, mid, e);
        nodes[self] = new Node { Min = mn, Max = mx, Start = s, Count = 0, Right = right };
        return self;
    }

    private static float Axis(Vector3 v, int a) => a == 0 ? v.X : a == 1 ? v.Y : v.Z;

    /// <summary>Node struct size + leaf size, for the cache key.</summary>
    public static string TreeLayout => $"node{Unsafe.SizeOf<Node>()}leaf{LeafTris}";

    /// <summary>
    /// The field order must match ReadBuilt; nodes and arrays go out as raw struct bytes, so the
    /// data depends on Node's layout and the machine's byte order.
    /// </summary>
    public void WriteBuilt(BinaryWriter w)
    {
        w.Write(V.Length);
        w.Write(MemoryMarshal.AsBytes(V.AsSpan()));
        w.Write(I.Length);
        w.Write(MemoryMarshal.AsBytes(I.AsSpan()));
        w.Write(Min.X); w.Write(Min.Y); w.Write(Min.Z);
        w.Write(Max.X); w.Write(Max.Y); w.Write(Max.Z);
        w.Write(_nodes.Length);
        w.Write(MemoryMarshal.AsBytes(_nodes.AsSpan()));
    }

    public static ColMesh ReadBuilt(BinaryReader r)
    {
        var m = new ColMesh();
        m.V = new Vector3[r.ReadInt32()];
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(m.V.AsSpan()));
        m.I = new int[r.ReadInt32()];
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(m.I.AsSpan()));
        m.Min = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        m.Max = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        m._nodes = new Node[r.ReadInt32()];
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(m._nodes.AsSpan()));
        return m;
    }

    /// <summary>
    /// t is a position in the reordered I, as returned by Ray and Overlap.
    /// </summary>
    public void Tri(int t, out Vector3 a, out Vector3 b, out Vector3 c)
    {
        a = V[I[t * 3]];
        b = V[I[t * 3 + 1]];
        c = V[I[t * 3 + 2]];
    }

    /// <summary>
    /// Slab test using the reciprocal direction: it passes when the exit distance reaches
    /// max(entry, 0) and the entry is no farther than tmax, so boxes wholly behind the origin or
    /// past the current best are skipped.
    /// </summary>
    private static bool RayBox(Vector3 o, Vector3 inv, Vector3 mn, Vector3 mx, float tmax)
    {
        float t1 = (mn.X - o.X) * inv.X;
        float t2 = (mx.X - o.X) * inv.X;
        float tNear = MathF.Min(t1, t2);
        float tFar = MathF.Max(t1, t2);
        t1 = (mn.Y - o.Y) * inv.Y;
        t2 = (mx.Y - o.Y) * inv.Y;
        tNear = MathF.Max(tNear, MathF.Min(t1, t2));
        tFar = MathF.Min(tFar, MathF.Max(t1, t2));
        t1 = (mn.Z - o.Z) * inv.Z;
        t2 = (mx.Z - o.Z) * inv.Z;
        tNear = MathF.Max(tNear, MathF.Min(t1, t2));
        return MathF.Min(tFar, MathF.Max(t1, t2)) >= MathF.Max(tNear, 0f) && tNear <= tmax;
    }

    /// <summary>Ray/triangle distance along `d`, or -1 for a miss.</summary>
    public static float RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c)
    {
        // Möller–Trumbore test: u and v are barycentric coordinates of the hit, and t is the
        // distance in multiples of d.
        Vector3 e1 = b - a;
        Vector3 e2 = c - a;
        Vector3 p = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, p);
        // Only the magnitude is checked, so both windings are hit; a near-zero determinant means
        // the ray runs parallel to the plane.
        if (MathF.Abs(det) < 1e-12f) return -1f;
        float invDet = 1f / det;
        Vector3 s = o - a;
        float u = Vector3.Dot(s, p) * invDet;
        if (u < 0f || u > 1f) return -1f;
        Vector3 q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, q) * invDet;
        if (v < 0f || u + v > 1f) return -1f;
        float t = Vector3.Dot(e2, q) * invDet;
        // Written as !(t >= 0) so a NaN distance also counts as a miss.
        if (!(t >= 0f)) return -1f;
        return t;
    }

    /// <summary>Nearest hit closer than `best`. `filter`: 0 = any triangle, 1 = only floor-like
    /// triangles (world normal |y| >= 0.6), anything else = only wall-like ones.</summary>
    public bool Ray(Vector3 o, Vector3 d, ref float best, out int hitTri, int filter, in Matrix4x4 toWorld)
    {
        hitTri = -1;
        if (_nodes.Length == 0) return false;
        // With 128 slots, an inner node popped when fewer than two slots remain free is not
        // expanded.
        var stack = _stack ??= new int[128];
        // Zero components are replaced by 1e-20, giving a huge but finite reciprocal in place of
        // infinity.
        var inv = new Vector3(
            1f / (MathF.Abs(d.X) > 1e-20f ? d.X : 1e-20f),
            1f / (MathF.Abs(d.Y) > 1e-20f ? d.Y : 1e-20f),
            1f / (MathF.Abs(d.Z) > 1e-20f ? d.Z : 1e-20f));
        int sp = 0;
        stack[sp++] = 0;
        while (sp > 0)
        {
            int ni = stack[--sp];
            ref Node node = ref _nodes[ni];
            // best serves as tmax, so once a hit is found, farther nodes are pruned.
            if (!RayBox(o, inv, node.Min, node.Max, best)) continue;
            if (node.Count > 0)
            {
                for (int t = node.Start; t < node.Start + node.Count; t++)
                {
                    Tri(t, out var a, out var b, out var c);
                    float dist = RayTri(o, d, a, b, c);
                    // Only hits strictly closer than best are kept, so on equal distances the
                    // first triangle found wins.
                    if (dist < 0f || dist >= best) continue;
                    if (filter != 0)
                    {
                        // The normal is taken from world-space vertices, so the floor/wall split
                        // follows the transform; a triangle tilted 60° has |n.y|/len = 0.5 and
                        // counts as a wall.
                        Vector3 n = Vector3.Cross(Vector3.Transform(b, toWorld) - Vector3.Transform(a, toWorld),
                                                  Vector3.Transform(c, toWorld) - Vector3.Transform(a, toWorld));
                        float len = n.Length();
                        if (len < 1e-12f) continue;
                        bool floor = MathF.Abs(n.Y / len) >= 0.6f;
                        if ((filter == 1) != floor) continue;
                    }
                    best = dist;
                    hitTri = t;
                }
            }
            else if (sp < stack.Length - 2)
            {
                stack[sp++] = node.Right;
                // Left is pushed last so it is popped and searched first.
                stack[sp++] = ni + 1;
            }
        }
        return hitTri >= 0;
    }

    /// <summary>Triangles whose bounds overlap the box [mn, mx] (local space).</summary>
    public void Overlap(Vector3 mn, Vector3 mx, List<int> tris)
    {
        // The list is cleared first, so it holds only this call's result.
        tris.Clear();
        if (_nodes.Length == 0) return;
        var stack = _stack ??= new int[128];
        int sp = 0;
        stack[sp++] = 0;
        while (sp > 0)
        {
            int ni = stack[--sp];
            ref Node node = ref _nodes[ni];
            if (node.Max.X < mn.X || node.Min.X > mx.X || node.Max.Y < mn.Y || node.Min.Y > mx.Y
                || node.Max.Z < mn.Z || node.Min.Z > mx.Z) continue;
            if (node.Count > 0)
            {
                for (int t = node.Start; t < node.Start + node.Count; t++)
                {
                    Tri(t, out var a, out var b, out var c);
                    Vector3 tmn = Vector3.Min(a, Vector3.Min(b, c));
                    Vector3 tmx = Vector3.Max(a, Vector3.Max(b, c));
                    // Each triangle's own bounding box is compared, not the triangle itself, so
                    // near misses beside the box can be listed.
                    if (tmx.X < mn.X || tmn.X > mx.X || tmx.Y < mn.Y || tmn.Y > mx.Y
                        || tmx.Z < mn.Z || tmn.Z > mx.Z) continue;
                    tris.Add(t);
                }
            }
            else if (sp < stack.Length - 2)
            {
                stack[sp++] = node.Right;
                stack[sp++] = ni + 1;
            }
        }
    }

    // Leaves have Count > 0 (triangles Start..Start+Count); inner nodes have Count == 0, the left
    // child at index+1 and the right child at Right.
    private struct Node
    {
        /// <summary>
        /// Min and Max bound the vertices of every triangle under the node, in local space.
        /// </summary>
        public Vector3 Min;
        public Vector3 Max;
        public int Start;
        public int Count;
        public int Right;
    }
}
