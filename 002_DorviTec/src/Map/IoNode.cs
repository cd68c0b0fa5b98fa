/*
 * Holds one component of the map's electrical graph: its identity and placement, its outgoing
 * wiring, per-kind settings and changing state, with three state flags packed into one byte. The
 * static helpers classify a component, either from its exact class name or, failing that, from
 * keywords in its prefab file name. They also look up where in the prefab's own frame a player
 * uses it.
 */
using System;
using System.IO;
using System.Numerics;

namespace DorviTec.Map;

// An electrical component of the map's IO graph, with its wiring and state.
public sealed class IoNode
{
    public int Index;
    public IoKind Kind;
    public string Class = "", Name = "", Path = "";
    public uint PrefabId;
    public Vector3 Pos;
    public float Yaw;
    public bool FromMap;    // placed by the map
    public MapPrefab? Host;
    // Where a player uses this.
    public Vector3 UseAt;

    /// <summary>
    /// Each outgoing edge pairs a target node with a slot number on that node; empty until wiring
    /// is assigned.
    /// </summary>
    public (IoNode To, int Slot)[] Out = Array.Empty<(IoNode, int)>();

    // DoorManipulator
    public int Level;
    public float Timer;
    public int Amount;
    public int DoorAction = 1;

    public float PressPowerTime = 0.5f;
    public int PressPowerAmount = 2;

    public int Frequency;

    /// <summary>
    /// Prev and In start with four entries each, all zero.
    /// </summary>
    internal int[] Prev = new int[4];
    public int[] In = new int[4];
    public int[] OutPow = Array.Empty<int>();

    // Branch
    public int Target;
    public int Consumption;

    public bool Passthrough;

    public bool SmallBurst;
    public Vector3? DoorAt;

    // State
    public bool On, Powered;
    public float Left, Burst;
    public int Count;
    public bool? Order;
    internal bool WasPowered;

    public bool Fuse;
    public float FuseLeft;
    public const float FuseSeconds = 200f;
    public const string FuseItem = "fuse";

    public float Turn;
    public float Hold;
    public byte Slide;

    public const float TurnSeconds = 8f;

    public const byte BitOn = 1, BitPowered = 2, BitFuse = 4;

    /// <summary>
    /// On gives 1, Powered gives 2 and Fuse gives 4, so a node that is on with a fuse fitted but
    /// not powered packs to 5.
    /// </summary>
    public byte StateBits => (byte)((On ? BitOn : (byte)0)
                           | (Powered ? BitPowered : (byte)0)
                           | (Fuse ? BitFuse : (byte)0));

    /// <summary>
    /// Seven kinds count as interactive; every other kind, including Light, Door and Slide, does
    /// not.
    /// </summary>
    public bool Interactive => Kind is IoKind.Switch or IoKind.Timer or IoKind.Button
        or IoKind.Card or IoKind.Fuse or IoKind.Wheel or IoKind.FuelGen;

    /// <summary>
    /// CardNames and CardItems line up by index: index 0 is green with keycard_green, then blue,
    /// then red.
    /// </summary>
    public static readonly string[] CardNames = { "green", "blue", "red" };
    public static readonly string[] CardItems = { "keycard_green", "keycard_blue", "keycard_red" };

    // Use points in the prefab's own frame, matched by prefab id or file name.
    static readonly (uint id, string file, Vector3 at)[] UsePoints =
    {
        (1841596500u, "cardreader", new(0, 1.35f, -0.22f)),
        (3622071578u, "fusebox", new(0, 1.30f, -0.09f)),
        (2055550712u, "simpleswitch", new(0, 1.00f, -0.10f)),
        (4224395968u, "pressbutton", new(0, 1.24f, -0.22f)),
        (2873681431u, "timerswitch", new(0, 1.06f, -0.10f)),
        (407841511u, "simpleswitch_lightswitch", new(0, 1.00f, -0.07f)),
        (489802822u, "caboose_lightswitch", new(0, 1.00f, -0.07f)),
        (297783762u, "small_fuel_generator.static", new(0, 0.35f, 0f)),
        (1268553078u, "wheelswitch", new(0, 1.00f, 0f)),
    };

    // Local offset of a prefab's use point, or zero when none is known.
    public static Vector3 UseLocal(uint prefabId, string? path)
    {
        // The name is the file name without its extension, so a path ending in fusebox.prefab
        // yields fusebox; a null or empty path turns off name matching.
        string? name = string.IsNullOrEmpty(path) ? null : System.IO.Path.GetFileNameWithoutExtension(path);
        // The first entry wins, matched either by a non-zero id or by a case-insensitive
        // whole-name match; a prefab id of 0 can only match by name.
        foreach ((uint id, string file, Vector3 at) in UsePoints)
            if ((prefabId != 0 && id == prefabId) || (name != null && string.Equals(file, name, StringComparison.OrdinalIgnoreCase)))
                return at;
        // Every table entry has a non-zero height, so a zero result always means no entry matched.
        return Vector3.Zero;
    }

    /// <summary>
    /// Class names are matched exactly and case-sensitively; any unlisted class falls through to
    /// IoKind.Pass.
    /// </summary>
    public static IoKind KindOfClass(string cls) => cls switch
    {
        "ElectricGenerator" or "SolarPanel" or "ElectricWindmill" or "ElectricWaterWheel" or "ElectricBattery" => IoKind.Generator,
        "WheelSwitch" or "ItemRestrictedWheelSwitch" => IoKind.Wheel,
        "SlidingProgressDoor" or "ProgressDoor" => IoKind.Slide,
        "BiofuelGenerator" or "FuelGenerator" or "FuelElectricGenerator" => IoKind.FuelGen,
        "DummySwitch" or "SmartSwitch" or "ElectricSwitch" => IoKind.Switch,
        "CustomTimerSwitch" or "TimerSwitch" => IoKind.Timer,
        "PressButton" or "PressButton_TrainTunnel" => IoKind.Button,
        "RANDSwitch" or "ANDSwitch" => IoKind.And,
        "ORSwitch" => IoKind.Or,
        "XORSwitch" => IoKind.Xor,
        "Splitter" => IoKind.Splitter,
        "ElectricalBranch" => IoKind.Branch,
        "ElectricalBlocker" => IoKind.Blocker,
        "ElectricalCombiner" => IoKind.Combiner,
        "PowerCounter" => IoKind.Counter,
        "ElectricalDFlipFlop" => IoKind.FlipFlop,
        "RFBroadcaster" => IoKind.RfSend,
        "RFReceiver" => IoKind.RfReceive,
        "DoorManipulator" or "CustomDoorManipulator" => IoKind.Door,
        "CardReader" => IoKind.Card,
        "ItemBasedFlowRestrictor" => IoKind.Fuse,
        "LaserLight" or "SirenLight" or "DiscoFloor" or "SimpleLight" or "StrobeLight"
            or "SearchLight" or "CeilingLight" or "FlasherLight" or "StringLights" or "NeonSign" => IoKind.Light,
        _ => IoKind.Pass,
    };

    // Kind guessed from the prefab's file name, for objects without a class.
    // The checks run in order, so the more specific names come first.
    public static IoKind KindOfPath(string? path)
    {
        // A null path becomes an empty name, which matches none of the keys and ends as Pass;
        // lowercasing makes every check case-insensitive.
        string n = System.IO.Path.GetFileNameWithoutExtension(path ?? "").ToLowerInvariant();
        bool Has(params string[] keys)
        {
            foreach (string k in keys)
                if (n.Contains(k)) return true;
            return false;
        }

        // gearbox must be the whole name, unlike the substring keys.
        if (Has("wheelswitch") || n == "gearbox") return IoKind.Wheel;
        if (Has("sliding_blast_door", "progressdoor", "slidingprogressdoor")) return IoKind.Slide;
        if (Has("cardreader")) return IoKind.Card;
        if (Has("fusebox")) return IoKind.Fuse;
        if (Has("doormanipulator", "doorcontroller")) return IoKind.Door;
        // button must be the whole name, so longer names containing it only match through
        // pressbutton.
        if (Has("pressbutton") || n == "button") return IoKind.Button;
        // Timer is tested before the generic switch check, so timerswitch becomes Timer rather
        // than Switch.
        if (Has("timer")) return IoKind.Timer;
        // orswitch is also a substring of xorswitch, so the xor exclusion lets a name like
        // xorswitch skip this line and reach Xor.
        if (Has("orswitch") && !Has("xor")) return IoKind.Or;
        if (Has("xorswitch")) return IoKind.Xor;
        // randswitch contains andswitch, so it also lands on And, matching how RANDSwitch is
        // classed.
        if (Has("andswitch")) return IoKind.And;
        if (Has("splitter")) return IoKind.Splitter;
        if (Has("branch")) return IoKind.Branch;
        if (Has("blocker")) return IoKind.Blocker;
        if (Has("combiner")) return IoKind.Combiner;
        if (Has("counter")) return IoKind.Counter;
        if (Has("flipflop", "memorycell")) return IoKind.FlipFlop;
        if (Has("rfbroadcaster", "broadcaster")) return IoKind.RfSend;
        if (Has("rfreceiver", "receiver")) return IoKind.RfReceive;
        // Tested before the generic generator keys, so small_fuel_generator.static becomes FuelGen
        // instead of Generator.
        if (Has("fuel_generator", "fuelgenerator")) return IoKind.FuelGen;
        if (Has("generator", "solar", "windmill", "watermill", "waterwheel", "battery", "powersource", "power_source")) return IoKind.Generator;
        // Switch is tested after every specific switch and before lights, so
        // simpleswitch_lightswitch becomes Switch, not Light.
        if (Has("switch")) return IoKind.Switch;
        if (Has("light", "neon", "siren", "flasher")) return IoKind.Light;
        return IoKind.Pass;
    }
}
