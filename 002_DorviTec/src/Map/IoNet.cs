/*
 * Builds and runs a simulated electrical network from two sources: per-prefab wiring topologies
 * and IO records carried in the map. The topologies are loaded once from an embedded gzip resource
 * and stamped onto each placed monument. Build creates nodes, links them with Wire, groups them
 * into connected components by breadth-first search, and keeps only components with wiring and
 * something to power. It then settles once to a stable state. Step runs per tick: countdowns,
 * wheels, Settle, rising-edge latches, a second Settle if needed, then door orders, returning the
 * nodes whose visible state moved. Use changes one node directly, and Step picks that up.
 */
using System.IO.Compression;
using System.Numerics;

namespace DorviTec.Map;

public sealed partial class IoNet
{
    /// <summary>
    /// Only nodes that survived the component filter in Build; each node's Index is its position
    /// here, and Settle and Step walk the list in this order.
    /// </summary>
    public readonly List<IoNode> Nodes = new();
    /// <summary>
    /// Number of distinct monument prefab instances that host at least one kept node.
    /// </summary>
    public int Monuments;
    /// <summary>
    /// Number of kept nodes that came from map records rather than monument topologies.
    /// </summary>
    public int FromMap;

    /// <summary>
    /// One device in a prefab's local space: Index is the key the wires refer to, Set holds named
    /// numeric settings read with defaults in Build, and Door is an optional local point converted
    /// to world space.
    /// </summary>
    public sealed class ProtoNode
    {
        public string Class = "";
        public int Index;
        public uint PrefabId;
        public string Name = "";
        public Vector3 Local;
        public Quaternion Rot;
        public Dictionary<string, float> Set = new();
        public Vector3? Door;
    }
    public sealed class Proto
    {
        public readonly List<ProtoNode> Nodes = new();
        /// <summary>
        /// From and To are ProtoNode Index values, not list positions; Build only wires types 0, 2
        /// and 3.
        /// </summary>
        public readonly List<(int From, int FromSlot, int To, int ToSlot, int Type)> Wires = new();
    }

    // prefab path -> topology.
    private static Dictionary<string, Proto>? _table;
    /// <summary>
    /// Matching ignores case; a null or unknown path gives null, and the first call of either
    /// member triggers the load.
    /// </summary>
    public static Proto? Of(string? prefabPath)
    {
        Load();
        return prefabPath != null && _table!.TryGetValue(prefabPath, out var p) ? p : null;
    }
    public static int TableCount { get { Load(); return _table!.Count; } }

    /// <summary>
    /// _table is assigned only after parsing ends, so a half-filled dictionary is never seen; a
    /// missing resource or any exception leaves an empty table, which is kept, so the load is not
    /// retried.
    /// </summary>
    private static void Load()
    {
        if (_table != null) return;
        var t = new Dictionary<string, Proto>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var res = typeof(IoNet).Assembly.GetManifestResourceStream("RoyaleCore.monument_io.txt.gz");
            if (res != null)
            {
                using var gz = new GZipStream(res, CompressionMode.Decompress);
                Parse(new StreamReader(gz), t);
            }
        }
        catch { }
        _table = t;
    }

    /// <summary>
    /// Reads three space-separated floats with the invariant culture, so "1.5 0 -2" gives (1.5, 0,
    /// -2) on any locale; fewer than three parts, or a doubled space, throws.
    /// </summary>
    internal static Vector3 ParseVector(string s) { var p = s.Split(' '); return new Vector3(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture)); }

    /// <summary>
    /// Connects an output slot of from to an input slot of to; slots outside 0..15 and self-links
    /// are dropped. Out grows to fit, so slot 3 on a node with one output resizes it to four with
    /// empty entries between; a later wire on the same slot overwrites the earlier one. In and Prev
    /// grow together so Settle can index both by slot.
    /// </summary>
    private static void Wire(IoNode from, int slot, IoNode to, int toSlot)
    {
        if (slot is < 0 or > 15 || toSlot is < 0 or > 15 || ReferenceEquals(from, to)) return;
        if (from.Out.Length <= slot) Array.Resize(ref from.Out, slot + 1);
        from.Out[slot] = (to, toSlot);
        if (to.In.Length <= toSlot)
        {
            Array.Resize(ref to.In, toSlot + 1);
            Array.Resize(ref to.Prev, toSlot + 1);
        }
    }

    public static IoNet Build(GameMap map)
    {
        var net = new IoNet();
        var all = new List<IoNode>();

        // Monuments: a documented topology placed on the procedural map instance by instance.
        foreach (var m in map.Prefabs)
        {
            if (string.IsNullOrEmpty(m.Path)) continue;
            var proto = Of(m.Path);
            if (proto == null) continue;
            // The instance rotation, combined below with each node's local rotation.
            var pr = MonumentEntities.UnityEuler(m.Euler);
            var built = new Dictionary<int, IoNode>();
            foreach (var pn in proto.Nodes)
            {
                var set = pn.Set;
                // Looks up a named setting, falling back to the given default.
                float E(string k, float d) => set.TryGetValue(k, out var v) ? v : d;
                var r = Quaternion.Normalize(pr * pn.Rot);
                // Yaw comes from the rotated -Z axis: an unrotated node has f = (0, 0, -1), so Yaw
                // = Atan2(0, 1) = 0.
                var f = Vector3.Transform(new Vector3(0, 0, -1), r);
                // accessLevel is one-based here: the default 1 gives level 0, 3 gives 2, and
                // anything higher clamps to 2.
                var n = new IoNode
                {
                    Kind = IoNode.KindOfClass(pn.Class), Class = pn.Class, Name = pn.Name, PrefabId = pn.PrefabId,
                    Pos = MonumentEntities.ToWorld(m, pn.Local), Yaw = MathF.Atan2(-f.X, -f.Z),
                    Host = m, Level = Math.Clamp((int)E("accessLevel", 1f) - 1, 0, 2), Frequency = (int)E("frequency", 0),
                    Target = (int)E("targetCounterNumber", 0),
                    SmallBurst = E("smallBurst", 0) != 0,
                    PressPowerTime = E("pressPowerTime", 0.5f),
                    PressPowerAmount = (int)E("pressPowerAmount", 2),
                    DoorAction = (int)E("powerAction", 1),
                    DoorAt = pn.Door is { } dr ? MonumentEntities.ToWorld(m, dr) : null,
                };
                // Default durations are 5 s for buttons and 10 s for timers and cards; other kinds
                // get 0.
                n.Timer = n.Kind == IoKind.Button ? E("pressDuration", 5f) : n.Kind == IoKind.Timer ? E("timerLength", 10f) : n.Kind == IoKind.Card ? E("accessDuration", 10f) : 0;
                // The generator amount is capped at one million before the int cast.
                n.Amount = n.Kind == IoKind.Generator ? (int)Math.Min(E("electricAmount", 8f), 1000000f) : n.Kind == IoKind.FuelGen ? (int)E("outputEnergy", 35f) : n.Kind == IoKind.Branch ? (int)E("branchAmount", 2f) : 0;
                // Fuel generators start running; a switch starts on when either isOn or startsOn
                // is nonzero.
                n.On = n.Kind == IoKind.FuelGen || (n.Kind == IoKind.Switch && (E("isOn", 0) != 0 || E("startsOn", 0) != 0));
                // The interaction point is the prefab's local use offset, scaled by the instance
                // scale and turned with the node's rotation.
                n.UseAt = n.Pos + Vector3.Transform(IoNode.UseLocal(pn.PrefabId, null) * m.Scale, r);
                // Keyed by the topology Index so wires can find their ends; a repeated Index
                // replaces the earlier node, which is then left out of all.
                built[pn.Index] = n;
            }
            foreach (var w in proto.Wires)
                if (w.Type is 0 or 2 or 3 && built.TryGetValue(w.From, out var a) && built.TryGetValue(w.To, out var b))
                    Wire(a, w.FromSlot, b, w.ToSlot);
            all.AddRange(built.Values);
        }

        // Free installs placed in the world data itself: wired by the builder like these, so the same evaluation.
        var bySource = new Dictionary<IoRecord, IoNode>();
        foreach (var rec in map.Extras.Io)
        {
            var kind = IoNode.KindOfPath(rec.Path);
            // Unlike monument nodes, AccessLevel is taken as zero-based, a timer defaults to 0.25
            // s, and a negative DoorEffect falls back to action 1.
            var n = new IoNode
            {
                Kind = kind, Class = kind.ToString(), Name = Path.GetFileNameWithoutExtension(rec.Path), Path = rec.Path,
                PrefabId = rec.Match?.Id ?? 0, Pos = rec.Pos, FromMap = true, Host = rec.Match,
                Level = Math.Clamp(rec.AccessLevel, 0, 2), Frequency = rec.Frequency, Target = rec.CounterTarget,
                Passthrough = rec.CounterPassthrough,
                DoorAction = rec.DoorEffect < 0 ? 1 : rec.DoorEffect,
                Timer = kind == IoKind.Button ? (rec.Timer > 0 ? rec.Timer : 5f) : kind == IoKind.Timer ? (rec.Timer > 0 ? rec.Timer : 0.25f) : kind == IoKind.Card ? (rec.Timer > 0 ? rec.Timer : 10f) : 0,
            };
            // Any positive press time switches the button into small-burst mode.
            if (rec.PressPowerTime > 0) { n.PressPowerTime = rec.PressPowerTime; n.SmallBurst = true; }
            if (rec.PressPowerAmount > 0) n.PressPowerAmount = rec.PressPowerAmount;
            // Generators whose path contains "static" or "test" give 200 and others 40; fuel
            // generators give 40; branches use BranchAmount or 2.
            n.Amount = kind == IoKind.Generator ? (rec.Path.Contains("static") || rec.Path.Contains("test") ? 200 : 40) : kind == IoKind.FuelGen ? 40 : kind == IoKind.Branch ? (rec.BranchAmount > 0 ? rec.BranchAmount : 2) : 0;
            n.On = kind == IoKind.FuelGen;
            // With a matched prefab, yaw and use offset follow its rotation and scale; without one
            // the offset is added unrotated and Yaw keeps its default.
            if (rec.Match != null)
            {
                var r = MonumentEntities.UnityEuler(rec.Match.Euler);
                var f = Vector3.Transform(new Vector3(0, 0, -1), r);
                n.Yaw = MathF.Atan2(-f.X, -f.Z);
                n.UseAt = n.Pos + Vector3.Transform(IoNode.UseLocal(0, rec.Path) * rec.Match.Scale, r);
            }
            else n.UseAt = n.Pos + IoNode.UseLocal(0, rec.Path);
            bySource[rec] = n;
            all.Add(n);
        }
        // An output's array index is its slot; targets that are not map records are skipped.
        foreach (var (rec, n) in bySource)
            for (var s = 0; s < rec.Outputs.Length; s++)
            {
                var o = rec.Outputs[s];
                if (o?.To == null || o.Type is not (0 or 2 or 3)) continue;
                if (bySource.TryGetValue(o.To, out var b)) Wire(n, s, b, o.Slot);
            }

        // adj holds reverse edges, target to sources, so the search below follows wires in both
        // directions.
        var comp = new Dictionary<IoNode, int>();
        int ncomp = 0;
        var adj = new Dictionary<IoNode, List<IoNode>>();
        foreach (var n in all)
            foreach (var (to, _) in n.Out)
                if (to != null)
                {
                    if (!adj.TryGetValue(to, out var l)) adj[to] = l = new();
                    l.Add(n);
                }
        // Each unvisited node seeds a search, and TryAdd both tests and marks a visit. With A→B
        // and C→B, starting at A reaches B by Out and C through adj, so all three share a
        // component.
        foreach (var n in all)
        {
            if (comp.ContainsKey(n)) continue;
            var q = new Queue<IoNode>();
            q.Enqueue(n);
            comp[n] = ncomp;
            while (q.Count > 0)
            {
                var a = q.Dequeue();
                foreach (var (to, _) in a.Out)
                    if (to != null && comp.TryAdd(to, ncomp)) q.Enqueue(to);
                if (adj.TryGetValue(a, out var l))
                    foreach (var u in l) if (comp.TryAdd(u, ncomp)) q.Enqueue(u);
            }
            ncomp++;
        }
        // hasSrc marks components with any wire in or out; hasLoad marks those holding a door, a
        // slide, or any map-record node.
        var hasSrc = new bool[ncomp]; var hasLoad = new bool[ncomp];
        foreach (var n in all)
        {
            if (n.Out.Any(o => o.To != null) || adj.ContainsKey(n)) hasSrc[comp[n]] = true; // has an outlet directly or can be fed
            if (n.Kind is IoKind.Door or IoKind.Slide || n.FromMap) hasLoad[comp[n]] = true; // has something to power
        }
        var hosts = new HashSet<MapPrefab>();
        foreach (var n in all)
        {
            // Whole components are kept or dropped together, so every wire from a kept node leads
            // to another kept node, and dropped nodes get no Index or OutPow.
            if (!hasLoad[comp[n]] || !hasSrc[comp[n]]) continue; // a panel wired to nothing is decoration
            n.Index = net.Nodes.Count;
            // One output value per Out slot, written by Compute.
            n.OutPow = new int[n.Out.Length];
            net.Nodes.Add(n);
            if (n.FromMap)
            {
                net.FromMap++;
                continue; // carries its own host; not part of any monument
            }
            if (n.Host != null) hosts.Add(n.Host);
        }
        net.Monuments = hosts.Count;
        net.Settle();
        // Clearing orders and recording the settled power keeps the first Step from treating the
        // initial state as a change.
        foreach (var n in net.Nodes) { n.Order = null; n.WasPowered = n.Powered; }
        return net;
    }

    public string Summary()
    {
        // For example "12 wired parts (2 wired by the map, the rest in 3 monuments): 5 Door, 4
        // Switch, 3 Generator", kinds ordered by count descending.
        var kinds = Nodes.GroupBy(n => n.Kind).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}");
        return $"{Nodes.Count} wired parts ({FromMap} wired by the map, the rest in {Monuments} monuments): {string.Join(", ", kinds)}";
    }

    private readonly HashSet<int> _live = new();
    private readonly Dictionary<IoNode, int[]> _edge = new();
    /// <summary>
    /// A slot the node lacks reads as no power.
    /// </summary>
    private static int In(IoNode n, int slot) => slot < n.In.Length ? n.In[slot] : 0;

    /// <summary>
    /// Sets Powered and OutPow from the current In values and never writes In. Switches, buttons,
    /// timers and cards consume one unit, or Consumption if positive, whenever input 0 is live; the
    /// rest is divided by integer division among connected outputs. Input 10 on a switch with two
    /// outputs: need 1, live 9, each gets 4, so the remainder is lost.
    /// </summary>
    private void Compute(IoNode n)
    {
        // Writes only to connected outputs, leaving empty slots at zero.
        void All(int v) { for (var t = 0; t < n.Out.Length; t++) if (n.Out[t].To != null) n.OutPow[t] = v; }
        var a = In(n, 0);
        var b = In(n, 1);
        var c = In(n, 2);
        var need = n.Kind is IoKind.Switch or IoKind.Button or IoKind.Timer or IoKind.Card ? Math.Min(1, a) * (n.Consumption > 0 ? n.Consumption : 1) : 0;
        var live = Math.Clamp(a - need, 0, a);
        var outs = 0; foreach (var (to, _) in n.Out) if (to != null) outs++;
        var each = outs > 0 ? live / outs : 0;
        n.Powered = a > 0;
        // Outputs are reset so each kind writes only what it produces.
        Array.Clear(n.OutPow);
        switch (n.Kind)
        {
            case IoKind.Generator:
                n.Powered = true; All(n.Amount); break;
            case IoKind.FuelGen:
                n.Powered = n.On; All(n.On ? n.Amount : 0); break;
            // A wheel reports power when its linked slide is open and puts out 1 while held.
            case IoKind.Wheel: n.Powered = SlideOf(n) is { } s && s.On; All(n.On ? 1 : 0); break;
            case IoKind.Slide:
                n.Powered = n.On; break;
            case IoKind.Switch:
            case IoKind.Timer:
            case IoKind.Card:
                All(n.On ? each : 0); break;
            case IoKind.Button:
                // A small button is for a brief burst: pressed with nothing more to power it, its wire goes live for a
                // moment and a lamp it closed switches off by itself once the press has passed.
                All(n.SmallBurst ? (n.Burst > 0 ? Math.Max(n.PressPowerAmount, each) : 0) : (n.On ? each : 0)); break;
            case IoKind.Fuse:
                All(n.Fuse ? each : 0); break;
            case IoKind.And:
                // And, Or and Xor pass on the larger of their two inputs.
                n.Powered = a > 0 && b > 0; All(n.Powered ? Math.Max(a, b) : 0); break;
            case IoKind.Or:
                n.Powered = a > 0 || b > 0; All(Math.Max(a, b)); break;
            case IoKind.Xor:
                n.Powered = (a > 0) != (b > 0); All(n.Powered ? Math.Max(a, b) : 0); break;
            // The remainder goes one unit at a time to the first connected outputs: live 10 over
            // three outputs gives 4, 3, 3.
            case IoKind.Splitter:
            {
                if (outs == 0) break;
                var q = live / outs;
                var rem = live - q * outs;
                for (var i = 0; i < n.Out.Length; i++)
                    if (n.Out[i].To != null) { n.OutPow[i] = q + (rem-- > 0 ? 1 : 0); }
                break;
            }
            // Slot 1 takes up to Amount and slot 0 the rest; live 10 with Amount 2 gives 8 and 2.
            // The branch share is taken from slot 0 even when slot 1 is unconnected.
            case IoKind.Branch:
            {
                var branch = Math.Min(live, Math.Max(0, n.Amount));
                if (n.OutPow.Length > 1) n.OutPow[1] = n.Out[1].To != null ? branch : 0;
                if (n.OutPow.Length > 0) n.OutPow[0] = live - branch;
                break;
            }
            // Any power on input 1 shuts all outputs.
            case IoKind.Blocker:
                All(b > 0 ? 0 : each); break;
            case IoKind.Combiner:
                n.Powered = a + b + c > 0; All(a + b + c); break;
            // Passthrough forwards the whole live value; otherwise the split share flows only once
            // Count reaches Target.
            case IoKind.Counter:
                All(n.Passthrough ? live : (n.Count >= n.Target ? each : 0)); break;
            // Set sends live power to slot 0, reset sends it to slot 1.
            case IoKind.FlipFlop:
                if (n.OutPow.Length > 0) n.OutPow[0] = n.On ? live : 0;
                if (n.OutPow.Length > 1) n.OutPow[1] = n.On ? 0 : live;
                break;
            case IoKind.RfSend:
                if (n.Powered) _live.Add(n.Frequency);
                All(each); break;
            case IoKind.RfReceive:
                // Carries what the sender put out, minimum one unit: a bare receiver wired straight to a door still opens it.
                All(_live.Contains(n.Frequency) ? Math.Max(each, n.Powered ? each : 1) : 0);
                // Powered reflects only whether the frequency is live, not the receiver's own
                // input.
                n.Powered = _live.Contains(n.Frequency); break;
            default:
                All(each); break;
        }
    }

    /// <summary>Propagates power through the wires until the inputs stop changing, at most 24 passes.</summary>
    private void Settle()
    {
        // Every node is computed from the previous pass's inputs, then each input becomes the
        // largest output feeding that slot. The loop stops when no input changes; a circuit that
        // keeps oscillating stops after 24 passes. The closing pass makes OutPow and Powered match
        // the final inputs.
        for (var pass = 0; pass < 24; pass++)
        {
            // Senders with a live input register their frequency before Compute, so a receiver
            // computed before its sender in Nodes still sees it.
            _live.Clear();
            foreach (var n in Nodes) if (n.Kind == IoKind.RfSend && In(n, 0) > 0) _live.Add(n.Frequency);
            foreach (var n in Nodes) Compute(n);
            var moved = false;
            // Prev is rebuilt from scratch so a wire that went dead drops to zero.
            foreach (var n in Nodes) Array.Clear(n.Prev);
            foreach (var n in Nodes)
                for (var s = 0; s < n.Out.Length; s++)
                {
                    var (to, slot) = n.Out[s];
                    // Several wires into one slot give their maximum, not their sum.
                    if (to != null && slot < to.Prev.Length) to.Prev[slot] = Math.Max(to.Prev[slot], n.OutPow[s]);
                }
            foreach (var n in Nodes)
                for (var i = 0; i < n.In.Length; i++)
                    if (n.In[i] != n.Prev[i]) { n.In[i] = n.Prev[i]; moved = true; }
            if (!moved) break;
        }
        _live.Clear();
        foreach (var n in Nodes) if (n.Kind == IoKind.RfSend && In(n, 0) > 0) _live.Add(n.Frequency);
        foreach (var n in Nodes) Compute(n);
    }

    /// <summary>
    /// Returns the first output that targets a slide, or null.
    /// </summary>
    public static IoNode? SlideOf(IoNode wheel)
    {
        foreach (var (to, _) in wheel.Out) if (to is { Kind: IoKind.Slide }) return to;
        return null;
    }

    /// <summary>A player takes the wheel for a moment; the linked door turns with it while it is held.</summary>
    public void HoldWheel(IoNode wheel)
    {
        // Hold lasts 0.35 s and decays in StepWheels, so repeated calls keep the wheel held.
        if (wheel.Kind == IoKind.Wheel) wheel.Hold = 0.35f;
    }

    /// <summary>
    /// While held, the slide's Turn rises over its Timer if above 0.2 s, else 8 s: with dt 0.1 and
    /// 8 s, 0.0125 per step, 80 steps to open. At 1 it latches open; released early, it winds back
    /// at the same rate. Slide is 1 open, 2 turning, 0 otherwise.
    /// </summary>
    private void StepWheels(float dt)
    {
        foreach (var w in Nodes)
        {
            if (w.Kind != IoKind.Wheel) continue;
            var held = w.Hold > 0; if (held) w.Hold -= dt;
            var s = SlideOf(w);
            if (s == null) { w.On = held; continue; }
            var slow = s.Timer > 0.2f ? s.Timer : 8f;
            if (s.On) { held = false; s.Turn = 1f; } // it has reached the open side: the player lets go and the door stays open
            else if (held) { s.Turn = MathF.Min(1f, s.Turn + dt / slow); if (s.Turn >= 1f) { s.On = true; held = false; } }
            else if (s.Turn > 0f) s.Turn = MathF.Max(0f, s.Turn - dt / slow); // letting go closes it again
            w.On = held; w.Turn = s.Turn;
            s.Slide = s.On ? (byte)1 : held ? (byte)2 : (byte)0;
        }
    }

    /// <summary>Advances countdowns and re-evaluates the network; entities whose written state changed come back.</summary>
    public List<IoNode> Step(float dt)
    {
        // StateBits are captured before anything moves, for comparison at the end.
        var changed = new List<IoNode>();
        var before = new byte[Nodes.Count];
        for (var i = 0; i < Nodes.Count; i++) before[i] = Nodes[i].StateBits;

        foreach (var n in Nodes)
        {
            // Bursts decay; a running countdown switches its button, timer or card off when it
            // reaches zero.
            if (n.Burst > 0) n.Burst = MathF.Max(0, n.Burst - dt);
            if (n.Left > 0 && n.Kind is IoKind.Button or IoKind.Timer or IoKind.Card)
                if ((n.Left -= dt) <= 0) { n.Left = 0; n.On = false; }
            // A timer or card that loses power drops out at once.
            if (n.Kind is IoKind.Timer or IoKind.Card && n.On && !n.Powered) { n.On = false; n.Left = 0; }
            // A fuse burns down only while powered and opens when FuseLeft runs out.
            if (n.Kind == IoKind.Fuse && n.Fuse && n.Powered && (n.FuseLeft -= dt) <= 0) n.Fuse = false;
        }

        // Slide position is captured before StepWheels moves it, at one-hundredth resolution.
        var slides = new Dictionary<IoNode, (byte, int)>();
        foreach (var w in Nodes)
            if (w.Kind is IoKind.Wheel or IoKind.Slide)
                slides[w] = (w.Slide, (int)(w.Turn * 100));
        StepWheels(dt);

        Settle();
        var changedState = false;
        foreach (var n in Nodes)
        {
            if (n.Kind is Map.IoKind.Switch or Map.IoKind.Timer or Map.IoKind.Counter or IoKind.FlipFlop)
            {
                // A fresh zeroed record, on first sight or after In changed size, means an input
                // already live counts as a rise.
                if (!_edge.TryGetValue(n, out var was) || was.Length != n.In.Length) _edge[n] = was = new int[n.In.Length];
                // A rise is an input now positive that was not positive on the previous Step.
                bool Rose(int s) => s < n.In.Length && n.In[s] > 0 && was[s] <= 0;
                switch (n.Kind)
                {
                    case Map.IoKind.Switch:
                        if (Rose(1) && !n.On) { n.On = true; changedState = true; }
                        if (Rose(2) && n.On) { n.On = false; changedState = true; }
                        break;
                    case IoKind.Timer:
                        // A timer starts only when powered and idle, so rises while running don't
                        // restart it.
                        if (Rose(1) && n.Powered && !n.On) { n.On = true; n.Left = n.Timer; changedState = true; }
                        break;
                    case IoKind.Counter:
                        // The count stays within 0 to 999.
                        if (Rose(1)) { n.Count = Math.Min(999, n.Count + 1); changedState = true; }
                        if (Rose(2)) { n.Count = Math.Max(0, n.Count - 1); changedState = true; }
                        if (Rose(3)) { n.Count = 0; changedState = true; }
                        break;
                    case IoKind.FlipFlop:
                        // The S/R combo: set, reset, and each press of T toggles it
                        if (Rose(1)) { n.On = true; changedState = true; }
                        if (Rose(2)) { n.On = false; changedState = true; }
                        if (Rose(3)) { n.On = !n.On; changedState = true; }
                        break;
                }
                Array.Copy(n.In, was, was.Length);
            }
        }
        // Settling again lets outputs reflect the new latch states within the same step.
        if (changedState) Settle();

        foreach (var n in Nodes)
        {
            // Doors react only when their power changes: action 0 closes on power and ignores its
            // loss, 1 follows power, and any other value toggles on power gain. While Order is
            // non-null the node is reported as changed.
            if (n.Kind == IoKind.Door)
            {
                if (n.Powered != n.WasPowered)
                    n.Order = n.DoorAction switch
                    {
                        0 => n.Powered ? false : (bool?)null,
                        1 => n.Powered,
                        _ => n.Powered ? !n.On : (bool?)null,
                    };
                if (n.Order is { } o) n.On = o;
            }
            n.WasPowered = n.Powered;
        }

        for (var i = 0; i < Nodes.Count; i++)
        {
            // Nodes without a snapshot compare against their current values, so only their
            // StateBits or Order can report them.
            var (s, t) = slides.TryGetValue(Nodes[i], out var prev) ? prev : (Nodes[i].Slide, (int)(Nodes[i].Turn * 100));
            if (Nodes[i].StateBits != before[i] || Nodes[i].Order != null || t != (int)(Nodes[i].Turn * 100) || s != Nodes[i].Slide) changed.Add(Nodes[i]);
        }
        return changed;
    }

    /// <summary>Reaches one device directly rather than through its wire: the wrench, a lockpick popped or reprogrammed with the card it carries, or a remote.</summary>
    public bool Use(IoNode n, out string why)
    {
        // Kinds not listed return false with an empty reason.
        why = "";
        switch (n.Kind)
        {
            case IoKind.Switch:
            case IoKind.FuelGen:
                n.On = !n.On;
                return true;
            case IoKind.Button:
                n.On = true;
                // A zero Timer falls back to 5 s.
                n.Left = n.Timer > 0 ? n.Timer : 5f;
                n.Burst = n.PressPowerTime;
                return true;
            case Map.IoKind.Timer:
                if (!n.Powered) { why = "It has no power."; return false; }
                n.On = true;
                n.Left = n.Timer > 0 ? n.Timer : 10f;
                return true;
            case Map.IoKind.Card:
                if (!n.Powered) { why = "The card reader has no power."; return false; }
                n.On = true;
                n.Left = n.Timer > 0 ? n.Timer : 10f;
                return true;
            case IoKind.Fuse:
                n.Fuse = !n.Fuse;
                // A closed fuse gets 200 seconds of powered time before Step opens it.
                if (n.Fuse) n.FuseLeft = 200;
                return true;
            case Map.IoKind.Wheel:
            {
                var s = SlideOf(n);
                if (s == null) { why = "The wheel turns freely: no door is linked to it."; return false; }
                if (s.On) { s.On = false; return true; } // it winds back closed
                n.Hold = 0.35f; // otherwise a hand takes it and the door turns, and lets back if the hand does
                return true;
            }
        }
        return false;
    }
}
