/*
 * Reads a binary glTF 2.0 file held in memory into lists of drawable parts, materials, textures
 * and image ranges, refusing the whole file on the first problem. Parse creates an instance and
 * calls Run, which checks the GLB header and chunks, parses the JSON, and caches its top-level
 * arrays. It then reads materials before walking the node tree, because Emit checks material
 * indices against Materials and marks materials for vertex colours. Each emitted primitive is read
 * through Acc, which bounds every accessor to the binary chunk. A private Fail exception carries
 * each refusal reason back to Parse.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace DorviTec.Map;

// A hardened reader for binary glTF 2.0 (.glb) files. It runs no native code,
// and every index, count and range is checked before it is used.
public sealed class GlbModel
{
    // Required glTF extensions this reader does not support. A model that NEEDS
    // one of them is refused rather than drawn wrong.
    static readonly string[] Refused =
    {
        "KHR_draco_mesh_compression", "EXT_meshopt_compression",
        "KHR_mesh_quantization", "EXT_mesh_gpu_instancing"
    };

    /// <summary>
    /// One entry per triangle primitive that survives Emit, in the order the scene walk reaches it.
    /// </summary>
    public readonly List<GlbPart> Parts = new();
    /// <summary>
    /// Indexed by GlbPart.Material; stays empty when geometryOnly is set, because ReadMaterials is
    /// then never called.
    /// </summary>
    public readonly List<GlbMaterial> Materials = new();
    /// <summary>
    /// May hold null where ReadImage refused an image, so positions still match the glTF image
    /// indices that textures use.
    /// </summary>
    public readonly List<GlbImage> Images = new();
    public readonly List<GlbTexture> Textures = new();

    /// <summary>
    /// Holds the whole file, not only the binary chunk; BinStart and BinLength locate the chunk
    /// inside it, and the offsets in accessors and GlbImage are absolute positions in this array.
    /// </summary>
    public byte[] Bin = Array.Empty<byte>();
    /// <summary>
    /// Taken from the first BIN chunk with a nonzero length; BinLength stays 0 when the file has no
    /// BIN chunk, and then every bufferView must be empty.
    /// </summary>
    public int BinStart, BinLength;
    /// <summary>
    /// They start at opposite extremes so the first transformed vertex replaces both; after Run
    /// they are the world-space bounds of all parts.
    /// </summary>
    public Vector3 Min = new(float.MaxValue), Max = new(float.MinValue);
    /// <summary>
    /// Running total over all parts, checked against a cap after every primitive.
    /// </summary>
    public long Triangles;
    /// <summary>
    /// Problems that drop one image but do not refuse the file.
    /// </summary>
    public readonly List<string> Warnings = new();

    const int Magic = 0x46546C67; // "glTF"
    /// <summary>
    /// The chunk-type words the GLB container uses to mark its JSON and BIN chunks.
    /// </summary>
    const int ChunkJson = 0x4E4F534A, ChunkBin = 0x004E4942;
    /// <summary>
    /// When set, Emit keeps only positions and indices, and no materials, textures or images are
    /// read.
    /// </summary>
    bool _geomOnly;

    // The whole file; accessors and images are read from it.
    byte[] _d = Array.Empty<byte>();
    /// <summary>
    /// The top-level glTF arrays, copied once so that a JSON index can be checked with a single
    /// unsigned compare against their length.
    /// </summary>
    JsonElement[] _accessors = Array.Empty<JsonElement>();
    JsonElement[] _views = Array.Empty<JsonElement>();
    JsonElement[] _meshes = Array.Empty<JsonElement>();
    JsonElement[] _nodes = Array.Empty<JsonElement>();
    /// <summary>
    /// Vertex total across every part so far, checked against a cap in Emit.
    /// </summary>
    long _verts;
    /// <summary>
    /// Current recursion depth of Visit; raised on entry and lowered on exit.
    /// </summary>
    int _depth;
    /// <summary>
    /// Every node entered during the walk, across all root nodes together.
    /// </summary>
    HashSet<int> _visited = new();

    /// <summary>
    /// Marks expected refusals so Parse can return their message unchanged, without the exception
    /// type name it adds for other exceptions.
    /// </summary>
    sealed class Fail : Exception { public Fail(string m) : base(m) { } }

    // Reads a .glb. EVERY problem - not valid GLB, needs an unsupported extension,
    // out-of-range index, unreasonable number of anything - refuses this file and
    // still lets the game run. This never runs native code: GLB has no script.
    public static GlbModel? Parse(byte[] glb, bool geometryOnly, out string? why)
    {
        // Cleared first so a successful parse always reports null.
        why = null;
        // A fresh instance per call, so no state from an earlier file can leak into this one; any
        // other exception, such as malformed or too deeply nested JSON, is caught below and also
        // refuses the file.
        try { return new GlbModel().Run(glb, geometryOnly); }
        catch (Fail f) { why = f.Message; return null; }
        catch (Exception e) { why = e.GetType().Name + ": " + e.Message; return null; }
    }

    GlbModel Run(byte[] d, bool geometryOnly)
    {
        _d = d;
        _geomOnly = geometryOnly;
        // Bin is the whole array; the chunk bounds found below are what make offsets into it
        // meaningful.
        Bin = d;

        // 20 bytes is the 12-byte header plus one 8-byte chunk header, the least a GLB can hold.
        if (d == null || d.Length < 20) throw new Fail("not a GLB (too short)");
        if (BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(0, 4)) != Magic)
            throw new Fail("not a GLB (magic)");
        if (BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(4, 4)) != 2)
            throw new Fail("GLB version is not 2");
        // The declared total length is read unsigned into a long so a huge value cannot turn
        // negative; since it must not exceed the array, every later span stays inside d.
        long total = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8, 4));
        if (total < 20 || total > d.Length) throw new Fail("GLB length is wrong");

        int jsonOff = -1, jsonLen = 0;
        // Chunks start right after the 12-byte header, each being an 8-byte length and type
        // followed by the payload.
        long o = 12;
        while (o + 8 <= total)
        {
            long len = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)o, 4));
            int type = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan((int)o + 4, 4));
            // Written as a subtraction so the test cannot overflow; for example, with total 100
            // and o 12, a chunk may hold at most 80 bytes.
            if (len > total - o - 8) throw new Fail("GLB chunk overruns the file");
            // Only the FIRST JSON chunk is used - a second one is ignored.
            if (type == ChunkJson && jsonOff < 0) { jsonOff = (int)o + 8; jsonLen = (int)len; }
            // Ditto the binary chunk: the first one is the geometry.
            else if (type == ChunkBin && BinLength == 0) { BinStart = (int)o + 8; BinLength = (int)len; }
            // Steps past the header and payload to the next chunk; the loop stops once fewer than
            // 8 bytes remain.
            o += 8 + len;
        }
        if (jsonOff < 0) throw new Fail("GLB has no JSON chunk");
        // The JSON chunk is limited to 32 MiB before it is parsed.
        if (jsonLen > 32 << 20) throw new Fail("GLB JSON is too long");

        // The JSON is parsed straight out of the file array without copying; nesting beyond 64
        // levels makes JsonDocument throw, which Parse turns into a refusal.
        using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(d, jsonOff, jsonLen),
            new JsonDocumentOptions { MaxDepth = 64 });
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new Fail("glTF JSON is not an object");

        // Runs before anything else is read, so a model needing an unsupported encoding is refused
        // before its accessors are misread.
        CheckExtensions(root);

        // Only one buffer is accepted, and it must be the binary chunk; Acc and ReadImage refuse
        // any bufferView naming another buffer.
        var buffers = Items(root, "buffers", 4);
        if (buffers.Length > 1) throw new Fail("more than one buffer");
        if (buffers.Length == 1)
        {
            // A buffer with a uri would need a file - GLB must not have one.
            if (buffers[0].TryGetProperty("uri", out _)) throw new Fail("a buffer has a uri");
            // A missing byteLength counts as 0 here, and a negative one throws in LongOf.
            if (LongOf(buffers[0], "byteLength", 0) > BinLength) throw new Fail("buffer is longer than the binary chunk");
        }
        // Each cap makes Items throw before a huge array is copied.
        _views = Items(root, "bufferViews", 65536);
        _accessors = Items(root, "accessors", 65536);
        _meshes = Items(root, "meshes", 65536);
        _nodes = Items(root, "nodes", 65536);
        // Must come before the scene walk, since Emit looks primitives' materials up in Materials.
        if (!_geomOnly) ReadMaterials(root);

        // Walk the scene. With no scene named, the first one is used.
        var roots = new List<int>();
        var scenes = Items(root, "scenes", 4096);
        // A scene value that is absent or not a 32-bit integer falls back to 0; with no scenes
        // array the value is not used at all.
        int sceneIdx = root.TryGetProperty("scene", out var sj) && sj.TryGetInt32(out var s) ? s : 0;
        if (scenes.Length > 0)
        {
            if ((uint)sceneIdx >= (uint)scenes.Length) throw new Fail("the scene index is out of range");
            // The cap is tied to the node count; a longer list would have to repeat a node, which
            // Visit refuses anyway.
            foreach (var n in Items(scenes[sceneIdx], "nodes", _nodes.Length + 1))
                roots.Add(IntOf(n, "scene node"));
        }
        else
        {
            // No scenes at all: a glTF's default is then every node that is not a
            // child of another.
            var hasParent = new bool[_nodes.Length];
            for (int n = 0; n < _nodes.Length; n++)
                foreach (var c in Items(_nodes[n], "children", _nodes.Length + 1))
                {
                    int ci = IntOf(c, "child node");
                    // An out-of-range child is skipped here; Visit refuses it when its parent is
                    // walked.
                    if ((uint)ci < hasParent.Length) hasParent[ci] = true;
                }
            for (int n = 0; n < _nodes.Length; n++)
                if (!hasParent[n]) roots.Add(n);
        }
        // One set for all roots, so a node reached from two roots, or listed twice, refuses the
        // file.
        _visited = new HashSet<int>();
        foreach (var r in roots) Visit(r, Matrix4x4.Identity);

        // A file whose primitives are all points, lines, lack positions or triangulate to nothing
        // is refused.
        if (Parts.Count == 0) throw new Fail("no triangles");
        foreach (var part in Parts)
            foreach (var v in part.Positions)
            {
                // Bounds are taken after each part's node transform, so they describe the model as
                // placed in the world.
                var w = Vector3.Transform(v, part.Node);
                Min = Vector3.Min(Min, w);
                Max = Vector3.Max(Max, w);
            }
        // Summing the six components catches any NaN or infinity in one test; each coordinate is
        // then held to within 100000 units of the origin.
        if (!float.IsFinite(Min.X + Min.Y + Min.Z + Max.X + Max.Y + Max.Z) ||
            MathF.Max(MathF.Abs(Min.X), MathF.Max(MathF.Abs(Min.Y), MathF.Abs(Min.Z))) > 100000f ||
            MathF.Max(MathF.Abs(Max.X), MathF.Max(MathF.Abs(Max.Y), MathF.Abs(Max.Z))) > 100000f)
            throw new Fail("vertices are out of range");
        return this;
    }

    // Only the extensions in Refused make a model unreadable; any other required
    // extension is let through.
    static void CheckExtensions(JsonElement root)
    {
        // No extensionsRequired array means nothing is refused.
        if (!root.TryGetProperty("extensionsRequired", out var req) || req.ValueKind != JsonValueKind.Array) return;
        // Entries that are not strings are ignored, and names are matched exactly, including case.
        foreach (var x in req.EnumerateArray())
            if (x.ValueKind == JsonValueKind.String && Array.IndexOf(Refused, x.GetString()!) >= 0)
                throw new Fail("needs " + x.GetString() + ", which is not supported");
    }

    /// <summary>
    /// Returns the named array's elements, or an empty array when the property is missing, not an
    /// array, or its owner is not an object; a missing array therefore reads as having no entries.
    /// </summary>
    static JsonElement[] Items(JsonElement o, string name, int limit)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();
        // The length is checked before anything is allocated, so an oversized array costs nothing.
        if (a.GetArrayLength() > limit) throw new Fail("too many " + name);
        var r = new JsonElement[a.GetArrayLength()];
        int i = 0;
        // Copied out so callers can index by number and check indices against Length.
        foreach (var v in a.EnumerateArray()) r[i++] = v;
        return r;
    }

    /// <summary>
    /// Rejects anything that is not a JSON number fitting in an int, including fractions and values
    /// past the int range.
    /// </summary>
    static int IntOf(JsonElement e, string what)
    {
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out var v))
            throw new Fail(what + " is not an integer");
        return v;
    }

    /// <summary>
    /// Absent means the default; present but not an integer refuses the file instead of falling
    /// back.
    /// </summary>
    static int Int(JsonElement o, string n, int def)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var v)) return def;
        return IntOf(v, n);
    }

    /// <summary>
    /// Like Int but 64-bit and non-negative; the default may be negative (Acc passes -1) to spot a
    /// missing byteLength.
    /// </summary>
    static long LongOf(JsonElement o, string n, long def)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var v)) return def;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var x) || x < 0) throw new Fail(n + " is not a non-negative integer");
        return x;
    }

    /// <summary>
    /// Absent gives the default; a present value must be a finite single-precision number or the
    /// file is refused.
    /// </summary>
    static float Float(JsonElement o, string n, float def)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var v)) return def;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetSingle(out var x) || !float.IsFinite(x)) throw new Fail(n + " is not a number");
        return x;
    }

    /// <summary>
    /// Only a literal JSON true counts; any other value, or none, is false.
    /// </summary>
    static bool Bool(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A non-string value reads as null, the same as an absent one.
    /// </summary>
    static string? Str(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // A fixed-length float array, or null when the property is not there.
    static bool FloatArr(JsonElement o, string n, int count, out float[]? a)
    {
        a = null;
        // A missing property, a non-array or one of the wrong length returns false, so the caller
        // keeps its default instead of failing.
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != count) return false;
        var r = new float[count];
        int i = 0;
        foreach (var e in v.EnumerateArray())
        {
            // Once the length matches, a non-number or non-finite element refuses the file.
            if (e.ValueKind != JsonValueKind.Number || !e.TryGetSingle(out var x) || !float.IsFinite(x)) throw new Fail(n + " has a bad number");
            r[i++] = x;
        }
        a = r;
        return true;
    }

    // Walking the node tree, applying each node's TRS / matrix as the world moves
    // through it the way glTF defines. A node visited twice is a cycle and a model
    // built as a cyclic graph would never finish otherwise. The node count is the
    // natural bound: each node is drawn at most once.
    void Visit(int idx, Matrix4x4 parent)
    {
        // The unsigned compare rejects negative indices in the same test as too-large ones.
        if ((uint)idx >= _nodes.Length) throw new Fail("node index out of range");
        // Add returns false for a node already entered, whether through a cycle or through two
        // parents; either way the file is refused.
        if (!_visited.Add(idx)) throw new Fail("a node is used twice (cycle?)");
        // 64 levels caps recursion, so a long chain of single children cannot exhaust the stack.
        if (++_depth > 64) throw new Fail("node hierarchy too deep");
        var n = _nodes[idx];
        // System.Numerics uses row vectors, so local-then-parent order is local times parent; the
        // product is the node's world matrix, handed on to its children.
        var m = NodeMatrix(n) * parent;
        if (n.TryGetProperty("mesh", out var me))
            // A skinned mesh would need a skeleton; for a level a static one is enough.
            Emit(IntOf(me, "mesh"), n.TryGetProperty("skin", out _) ? Matrix4x4.Identity : m);
        // Children are read even when the node has a mesh; the cap is the same as for scene roots.
        var kids = Items(n, "children", _nodes.Length + 1);
        for (int i = 0; i < kids.Length; i++) Visit(IntOf(kids[i], "child node"), m);
        // Only reached on success; a Fail ends the whole parse, so the counter need not be
        // restored on that path.
        _depth--;
    }

    static Matrix4x4 NodeMatrix(JsonElement n)
    {
        // A matrix property, when present, is used instead of translation, rotation and scale.
        if (FloatArr(n, "matrix", 16, out var m))
        {
            // glTF stores the matrix column-major, so loading the 16 values in order into
            // Matrix4x4 gives the row-vector form directly; elements 3, 7 and 11 then land in the
            // projective column, which must be zero for an affine transform.
            if (m![3] != 0 || m[7] != 0 || m[11] != 0) throw new Fail("a node matrix is not affine");
            // Elements 12 to 14 become M41 to M43, where System.Numerics keeps the translation.
            return new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }
        var t = Vector3.Zero;
        var s = Vector3.One;
        var q = Quaternion.Identity;
        if (FloatArr(n, "translation", 3, out var tr)) t = new(tr![0], tr[1], tr[2]);
        if (FloatArr(n, "scale", 3, out var sc)) s = new(sc![0], sc[1], sc[2]);
        if (FloatArr(n, "rotation", 4, out var rot))
        {
            q = new(rot![0], rot[1], rot[2], rot[3]);
            // A near-zero quaternion cannot be normalised into a rotation, so it is refused rather
            // than divided by its tiny length.
            if (q.Length() < 0.0001f) throw new Fail("a node has a zero rotation");
            q = Quaternion.Normalize(q);
        }
        // Each component is already finite from FloatArr; this also rejects values so large that
        // their sum overflows to infinity.
        if (!float.IsFinite(t.X + t.Y + t.Z + s.X + s.Y + s.Z)) throw new Fail("a node has a bad transform");
        // In row-vector order this applies scale, then rotation, then translation to a vertex.
        return Matrix4x4.CreateScale(s) * Matrix4x4.CreateFromQuaternion(q) * Matrix4x4.CreateTranslation(t);
    }

    void Emit(int mesh, Matrix4x4 xf)
    {
        if ((uint)mesh >= _meshes.Length) throw new Fail("mesh index out of range");
        // Every primitive of the mesh becomes its own part, drawn with the same world matrix.
        foreach (var p in Items(_meshes[mesh], "primitives", 4096))
        {
            // Tested before each primitive, so at most 4096 parts are ever added.
            if (Parts.Count >= 4096) throw new Fail("too many primitives");
            // A missing mode means 4, a plain triangle list; 5 is a strip and 6 a fan.
            int mode = Int(p, "mode", 4);
            if (mode is < 4 or > 6) continue; // points and lines are not shown
            // A primitive without a POSITION accessor is skipped rather than refused.
            if (!p.TryGetProperty("attributes", out var att) || att.ValueKind != JsonValueKind.Object || !att.TryGetProperty("POSITION", out var pos))
                continue;
            int posAcc = IntOf(pos, "POSITION");
            // A missing material reads as -1, meaning none.
            var part = new GlbPart { Node = xf, Material = Int(p, "material", -1) };
            // In a geometry-only read Materials is empty, so the index is not checked against it.
            if (part.Material >= 0 && !_geomOnly && part.Material >= Materials.Count) throw new Fail("primitive material index out of range");
            part.Positions = ReadVec3(posAcc, true);
            _verts += part.Positions.Length;
            // The running total stops the file once it passes 16 million vertices over all parts.
            if (_verts > 16_000_000) throw new Fail("too many vertices");
            // The same 100000-unit limit as the world bounds, but on local coordinates, before any
            // transform.
            foreach (var v in part.Positions)
                if (!float.IsFinite(v.X + v.Y + v.Z) || MathF.Abs(v.X) > 100000 || MathF.Abs(v.Y) > 100000 || MathF.Abs(v.Z) > 100000)
                    throw new Fail("a vertex is out of range");

            // Without an index accessor the vertices are used in order, 0 to n-1; ReadIndices has
            // already checked that every index falls inside Positions.
            part.Indices = p.TryGetProperty("indices", out var idxa) ? ReadIndices(IntOf(idxa, "indices"), part.Positions.Length)
                : Sequence(part.Positions.Length);
            // Every mode ends up as a plain triangle list; a part with no whole triangle left is
            // dropped.
            part.Indices = Triangulate(part.Indices, mode);
            if (part.Indices.Length < 3) continue;

            // Triangles is a long, so the count cannot wrap before the 12 million check.
            Triangles += part.Indices.Length / 3;
            if (Triangles > 12_000_000) throw new Fail("too many triangles");

            // Geometry-only reads need none of the rest - and must not be refused
            // for a material they never look at.
            if (!_geomOnly)
            {
            // A NORMAL accessor that is not float VEC3 refuses the file inside ReadVec3.
            if (att.TryGetProperty("NORMAL", out var nor))
                part.Normals = ReadVec3(IntOf(nor, "NORMAL"), false);
            if (part.Normals == null || part.Normals.Length != part.Positions.Length)
                // Missing or miscounted normals are computed, smoothed across
                // shared vertices.
                part.Normals = SmoothNormals(part.Positions, part.Indices);
            // Read normals are normalised as well as computed ones, so every normal ends up unit
            // length or (0,1,0).
            for (int i = 0; i < part.Normals.Length; i++) part.Normals[i] = SafeUnit(part.Normals[i]);

            if (att.TryGetProperty("TEXCOORD_0", out var uv))
            {
                part.Uv = ReadVec2(IntOf(uv, "TEXCOORD_0"));
                // UVs whose count differs from the vertex count are dropped, not refused.
                if (part.Uv.Length != part.Positions.Length) part.Uv = null;
            }
            if (att.TryGetProperty("TANGENT", out var tg))
            {
                // Four floats per vertex, with any non-finite value already set to 0 by
                // ReadFloats.
                part.Tangents = ReadFloats(IntOf(tg, "TANGENT"), 4);
                // A tangent of the wrong count is ignored.
                if (part.Tangents.Length != part.Positions.Length * 4) part.Tangents = null;
            }
            if (att.TryGetProperty("COLOR_0", out var col))
            {
                part.Colors = ReadColors(IntOf(col, "COLOR_0"));
                // ReadColors always returns four floats per vertex, so the match is against four
                // times the vertex count.
                if (part.Colors.Length != part.Positions.Length * 4) part.Colors = null;
            }
            // A primitive with usable vertex colours turns them on for its material.
            if (part.Colors != null && part.Material >= 0) Materials[part.Material].VertexColors = true;
            }
            // In a geometry-only read the part carries only Node, Material, Positions and Indices.
            Parts.Add(part);
        }
    }

    /// <summary>
    /// The index list 0, 1, ..., n-1 used when a primitive has no indices accessor.
    /// </summary>
    static int[] Sequence(int n) { var a = new int[n]; for (int i = 0; i < n; i++) a[i] = i; return a; }

    // POINTS and LINES are skipped by the caller - this is only ever given a
    // triangle list, a strip, or a fan.
    static int[] Triangulate(int[] i, int mode)
    {
        // A list whose length is not a multiple of 3 loses its trailing indices; for example 7
        // indices keep the first 6.
        if (mode == 4) return i.Length % 3 == 0 ? i : i[..(i.Length - i.Length % 3)];
        if (i.Length < 3) return Array.Empty<int>();
        // A strip or fan of n indices gives n-2 triangles; for example 5 indices give 3 triangles,
        // 9 entries.
        var r = new int[(i.Length - 2) * 3];
        for (int k = 0, to = 0; k < i.Length - 2; k++, to += 3)
        {
            if (mode == 5) // strip: reverses the two first of every other triangle
            {
                // Swapping the first two indices of every odd triangle keeps all the strip's
                // triangles wound the same way; for example indices 0,1,2,3 give triangles (0,1,2)
                // and (2,1,3).
                if ((k & 1) != 0) { r[to] = i[k + 1]; r[to + 1] = i[k]; r[to + 2] = i[k + 2]; }
                else              { r[to] = i[k]; r[to + 1] = i[k + 1]; r[to + 2] = i[k + 2]; }
            }
            else // fan
            {
                // Every fan triangle shares the first index; for example 0,1,2,3 gives (0,1,2) and
                // (0,2,3).
                r[to] = i[0]; r[to + 1] = i[k + 1]; r[to + 2] = i[k + 2];
            }
        }
        return r;
    }

    /// <summary>
    /// Face normals are summed into each corner's vertex without normalising, so larger triangles
    /// weigh more; the caller normalises the sums with SafeUnit.
    /// </summary>
    static Vector3[] SmoothNormals(Vector3[] v, int[] idx)
    {
        var n = new Vector3[v.Length];
        // Steps through whole triangles only; every index is already below v.Length.
        for (int f = 0; f + 2 < idx.Length; f += 3)
        {
            var c = Vector3.Cross(v[idx[f + 1]] - v[idx[f]], v[idx[f + 2]] - v[idx[f]]);
            // A face whose cross product is not finite adds nothing, so one bad triangle cannot
            // spoil its neighbours.
            if (!float.IsFinite(c.X + c.Y + c.Z)) continue;
            n[idx[f]] += c; n[idx[f + 1]] += c; n[idx[f + 2]] += c;
        }
        return n;
    }

    // A unit vector, or one that is safe to use anyway: asset normals arrive
    // long, short and zero, and a zero or NaN normal lights a surface BLACK.
    static Vector3 SafeUnit(Vector3 n)
    {
        float l = n.Length();
        // A zero-length, tiny or non-finite vector becomes straight up (0,1,0); any other is
        // scaled to unit length.
        return !float.IsFinite(l) || l <= 1e-8f ? Vector3.UnitY : n / l;
    }

    // The offset, count, componentType, components, stride, component size and
    // normalized flag of one accessor, checked so that reading `count` elements
    // cannot leave the binary chunk and cannot wrap.
    (int off, int count, int type, int comps, int stride, int compSize, bool norm) Acc(int i)
    {
        if ((uint)i >= _accessors.Length) throw new Fail("accessor index out of range");
        var a = _accessors[i];
        if (a.ValueKind != JsonValueKind.Object) throw new Fail("bad accessor");
        // Sparse accessors store overrides elsewhere, which this reader does not apply, so they
        // are refused.
        if (a.TryGetProperty("sparse", out _)) throw new Fail("sparse accessors are not supported");
        // A missing count reads as -1 and falls outside the accepted range of 1 to 16 million.
        int count = Int(a, "count", -1);
        if (count is < 1 or > 16_000_000) throw new Fail("accessor count out of range");
        int type = Int(a, "componentType", -1);
        // The glTF componentType codes for signed and unsigned bytes, shorts, unsigned ints and
        // floats, mapped to their byte size.
        int compSize = type switch { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => throw new Fail("bad componentType") };
        int comps = Str(a, "type") switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => throw new Fail("bad accessor type") };
        int view = Int(a, "bufferView", -1);
        if ((uint)view >= _views.Length) throw new Fail("bufferView index out of range");
        var v = _views[view];
        // Only buffer 0, the binary chunk, may be named.
        if (Int(v, "buffer", 0) != 0) throw new Fail("a bufferView names another buffer");
        long voff = LongOf(v, "byteOffset", 0);
        long vlen = LongOf(v, "byteLength", -1);
        long aoff = LongOf(a, "byteOffset", 0);
        // A missing byteLength gives -1 and is refused here, as is a view ending past the binary
        // chunk.
        if (vlen < 0 || voff + vlen > BinLength) throw new Fail("bufferView overruns the binary chunk");
        int packed = compSize * comps;
        int stride = Int(v, "byteStride", 0);
        // A stride of 0 means tightly packed; otherwise it must fit one whole element and be at
        // most 252 bytes.
        if (stride == 0) stride = packed; else if (stride < packed || stride > 252) throw new Fail("bad byteStride");
        // Everything that might be read is inside `vlen`; `aoff + (count-1)*stride`
        // is the bound, so an out-of-range index cannot be computed afterwards.
        if (aoff + (long)(count - 1) * stride + packed > vlen) throw new Fail("accessor overruns its bufferView");
        // Every term was bounded above, so the absolute offset fits in an int and points inside
        // the binary chunk.
        return ((int)(BinStart + voff + aoff), count, type, comps, stride, compSize, Bool(a, "normalized"));
    }

    /// <summary>
    /// Reads an accessor as float VEC3; the position flag only picks the refusal message.
    /// </summary>
    Vector3[] ReadVec3(int acc, bool position)
    {
        var (off, count, type, comps, stride, _, _) = Acc(acc);
        if (type != 5126 || comps != 3) throw new Fail(position ? "POSITION is not float VEC3" : "NORMAL is not float VEC3");
        var r = new Vector3[count];
        var d = _d;
        // Each element starts stride bytes after the previous one, and Acc has already shown the
        // last one fits.
        for (int i = 0, p = off; i < count; i++, p += stride)
            r[i] = new(BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p, 4)),
                       BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p + 4, 4)),
                       BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p + 8, 4)));
        return r;
    }

    /// <summary>
    /// Reads an accessor of float elements with the given component count into a flat array, comps
    /// floats per element.
    /// </summary>
    float[] ReadFloats(int acc, int comps)
    {
        var (off, count, type, c, stride, _, _) = Acc(acc);
        if (type != 5126 || c != comps) throw new Fail("an attribute is not float");
        var r = new float[count * comps];
        var d = _d;
        for (int i = 0, p = off; i < count; i++, p += stride)
            for (int k = 0; k < comps; k++) r[i * comps + k] = BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p + k * 4, 4));
        // Non-finite values become 0 rather than refusing the file.
        for (int i = 0; i < r.Length; i++) if (!float.IsFinite(r[i])) r[i] = 0;
        return r;
    }

    Vector2[] ReadVec2(int acc)
    {
        // Any componentType Acc accepts is allowed; Comp turns integer components into fractions
        // and reads floats as they are.
        var (off, count, type, comps, stride, cs, norm) = Acc(acc);
        if (comps != 2) throw new Fail("TEXCOORD is not VEC2");
        var r = new Vector2[count];
        var d = _d;
        for (int i = 0, p = off; i < count; i++, p += stride)
        {
            // The second component sits one component size after the first, for example 2 bytes on
            // for unsigned short UVs.
            float x = Comp(d, p, type), y = Comp(d, p + cs, type);
            if (!float.IsFinite(x)) x = 0;
            if (!float.IsFinite(y)) y = 0;
            r[i] = new(x, y);
        }
        return r;
    }

    /// <summary>
    /// Returns four floats per vertex whatever the accessor holds, each clamped to 0 to 1, with a
    /// non-finite value becoming 1.
    /// </summary>
    float[] ReadColors(int acc)
    {
        var (off, count, type, comps, stride, cs, _) = Acc(acc);
        if (comps is not (3 or 4)) throw new Fail("COLOR_0 is not VEC3 or VEC4");
        var r = new float[count * 4];
        var d = _d;
        for (int i = 0, p = off; i < count; i++, p += stride)
        {
            for (int k = 0; k < comps; k++)
            {
                float v = Comp(d, p + k * cs, type);
                r[i * 4 + k] = float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 1f;
            }
            // VEC3 colours get full alpha.
            if (comps == 3) r[i * 4 + 3] = 1f;
        }
        return r;
    }

    /// <summary>
    /// Reads one component as a float; unsigned integers are divided by their maximum to give 0 to
    /// 1, and signed ones by their positive maximum, clamped so the lowest value still gives
    /// exactly -1; for example a signed byte of -128 gives -1.008, clamped to -1.
    /// </summary>
    static float Comp(byte[] d, int p, int comp) => comp switch
    {
        5126 => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p, 4)),
        5121 => d[p] / 255f,
        5123 => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p, 2)) / 65535f,
        5120 => Math.Max(((sbyte)d[p]) / 127f, -1f),
        5122 => Math.Max(BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p, 2)) / 32767f, -1f),
        _ => 0,
    };

    /// <summary>
    /// Reads unsigned byte, short or int indices and checks each against the vertex count of its
    /// primitive.
    /// </summary>
    int[] ReadIndices(int acc, int vertexCount)
    {
        var (off, count, type, comps, stride, cs, _) = Acc(acc);
        if (comps != 1 || type is not (5121 or 5123 or 5125)) throw new Fail("indices are not unsigned scalars");
        var r = new int[count];
        var d = _d;
        for (int i = 0, p = off; i < count; i++, p += stride)
        {
            uint v = type switch { 5123 => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p, 2)), 5125 => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p, 4)), _ => d[p] };
            // For example, with 100 vertices an index of 100 refuses the file; this keeps every
            // later lookup in Positions inside the array.
            if (v >= (uint)vertexCount) throw new Fail("an index is outside its vertices");
            r[i] = (int)v;
        }
        return r;
    }

    /// <summary>
    /// Images come first, then textures, then materials, because each checks its indices against
    /// the list read before it.
    /// </summary>
    void ReadMaterials(JsonElement root)
    {
        // Refused images are added as null so later indices still line up.
        foreach (var im in Items(root, "images", 1024)) Images.Add(ReadImage(im));
        var samplers = Items(root, "samplers", 65536);

        foreach (var t in Items(root, "textures", 65536))
        {
            // A missing source reads as -1.
            int source = Int(t, "source", -1);
            // A WebP texture names its image in an extension.
            if (t.TryGetProperty("extensions", out var ext) && ext.ValueKind == JsonValueKind.Object &&
                ext.TryGetProperty("EXT_texture_webp", out var wp))
            {
                int ws = Int(wp, "source", -1);
                // A valid-looking extension source replaces the core one.
                if (ws >= 0) source = ws;
            }
            // A source past the end of Images becomes -1, for no image.
            if (source >= Images.Count) source = -1;
            var tex = new GlbTexture { Image = source };
            int si = Int(t, "sampler", -1);
            if ((uint)si < samplers.Length)
            {
                // These are the GL filter and wrap codes glTF uses; only NEAREST magnification
                // gives Nearest, and a missing magFilter counts as LINEAR.
                tex.Nearest = Int(samplers[si], "magFilter", 0x2601) == 0x2600;
                // Repeat is off when either axis clamps to edge; a missing wrap value counts as
                // REPEAT.
                tex.Repeat = Int(samplers[si], "wrapS", 10497) != 0x812F && Int(samplers[si], "wrapT", 10497) != 0x812F;
            }
            Textures.Add(tex);
        }

        foreach (var m in Items(root, "materials", 65536))
        {
            var mat = new GlbMaterial
            {
                Name = MapObjectSet.Show(Str(m, "name"), 48),
                DoubleSided = Bool(m, "doubleSided"),
                AlphaMode = Str(m, "alphaMode") ?? "OPAQUE",
                AlphaCutoff = Float(m, "alphaCutoff", 0.5f),
            };
            if (FloatArr(m, "emissiveFactor", 3, out var em)) mat.Emissive = new(em![0], em[1], em[2]);
            // NormalScale is read only when a valid texture index was found.
            if (TexOf(m, "normalTexture", out var nt, out var ni)) { mat.NormalTex = nt; mat.NormalScale = Float(ni!.Value, "scale", 1); }
            if (TexOf(m, "occlusionTexture", out int ot, out _)) mat.OccTex = ot;
            if (TexOf(m, "emissiveTexture", out int et, out _)) mat.EmissiveTex = et;
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.ValueKind == JsonValueKind.Object)
            {
                if (FloatArr(pbr, "baseColorFactor", 4, out var bc)) mat.BaseColor = new(bc![0], bc[1], bc[2], bc[3]);
                // Both factors default to 1 when absent.
                mat.Metallic = Float(pbr, "metallicFactor", 1);
                mat.Roughness = Float(pbr, "roughnessFactor", 1);
                if (TexOf(pbr, "baseColorTexture", out var bt, out var bti))
                {
                    mat.BaseTex = bt;
                    // KHR_texture_transform - the offset and scale a trim tile is on.
                    if (bti!.Value.TryGetProperty("extensions", out var bte) && bte.ValueKind == JsonValueKind.Object &&
                        bte.TryGetProperty("KHR_texture_transform", out var tr))
                    {
                        // The transform is read only when baseColorTexture has a valid index;
                        // offset and scale each need exactly two finite numbers.
                        if (FloatArr(tr, "offset", 2, out var o)) { mat.UvOffsetX = o![0]; mat.UvOffsetY = o[1]; }
                        if (FloatArr(tr, "scale", 2, out var sv)) { mat.UvScaleX = sv![0]; mat.UvScaleY = sv[1]; }
                    }
                }
                if (TexOf(pbr, "metallicRoughnessTexture", out int mr, out _)) mat.MrTex = mr;
            }
            if (m.TryGetProperty("extensions", out var me) && me.ValueKind == JsonValueKind.Object)
            {
                // The unlit extension counts only by being present.
                mat.Unlit = me.TryGetProperty("KHR_materials_unlit", out _);
                if (me.TryGetProperty("KHR_materials_emissive_strength", out var es))
                    mat.EmissiveStrength = Float(es, "emissiveStrength", 1);
            }
            // A material tagged in `extras` uses vertex colours.
            if (m.TryGetProperty("extras", out var extras) && Bool(extras, "ralleRexVertexColors")) mat.VertexColors = true;
            Materials.Add(mat);
        }
    }

    // A texture reference on a material / textureInfo. False when there is none.
    bool TexOf(JsonElement o, string name, out int tex, out JsonElement? info)
    {
        // Both outputs are set up front so every return path leaves them defined.
        tex = -1;
        info = null;
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var ti)) return false;
        if (ti.ValueKind != JsonValueKind.Object) return false;
        // info is filled even when the index then turns out invalid, but callers read it only
        // after a true result.
        info = ti;
        tex = Int(ti, "index", -1);
        // An index that is missing, negative or past the end of Textures gives false.
        return tex >= 0 && tex < Textures.Count;
    }

    // An image is a range of the binary chunk; it is checked here before it is
    // probed.
    GlbImage? ReadImage(JsonElement im)
    {
        // Images that point at a uri are dropped with a warning, not refused, since a GLB must be
        // self-contained.
        if (im.TryGetProperty("uri", out _)) { Warnings.Add("an image has a uri, ignored"); return null; }
        int view = Int(im, "bufferView", -1);
        if ((uint)view >= _views.Length) { Warnings.Add("an image has no valid bufferView"); return null; }
        var v = _views[view];
        long off = LongOf(v, "byteOffset", 0), len = LongOf(v, "byteLength", -1);
        // The view must be non-empty, inside the binary chunk, at most 64 MiB and in buffer 0.
        if (len <= 0 || off + len > BinLength || len > 64 << 20 || Int(v, "buffer", 0) != 0)
        { Warnings.Add("an image overruns the file or is too large"); return null; }
        // The offset becomes an absolute position in the file array, like the offsets Acc returns.
        int o = (int)(BinStart + off), n = (int)len;
        // ImageProbe.Read is handed only this range, and its refusal reason is kept in the
        // warning.
        if (!ImageProbe.Read(_d, o, n, out var kind, out int w, out int h, out string? why))
        { Warnings.Add("an image is refused: " + why); return null; }
        // An image larger than 4096 px on a side is not used.
        if (w > 4096 || h > 4096)
        { Warnings.Add($"an image of {w} x {h} is over the {4096} px limit"); return null; }
        // Offset and Length point into the file array, so the image bytes are kept there rather
        // than copied.
        return new GlbImage { Kind = kind, Offset = o, Length = n, Width = w, Height = h };
    }
}
