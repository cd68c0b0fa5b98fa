/*
 * Turns the prefabs placed on a map into world-space ride geometry: zip-line cables, swinging
 * vines and climbable trunk volumes. Build walks every prefab once and gathers zip launch points
 * (from the shared point table, else from the monument entity list), zip targets and vine trees.
 * BuildZipline then chains legs from each launch to the nearest target that passes the distance,
 * drop, heading, facing and clearance tests. BuildVines pairs vine launch points with arrival
 * points on other trees and raises a hang anchor above them. Everything lands in one TraversalSet,
 * and the point table is created on first read and then shared.
 */
using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Physics;

/// <summary>
/// Rust's point-to-point traversal rides: zip lines (a ride down a wire from a launch point to a dismount target)
/// and swinging vines (an arc between two trees). Each ride is a drawn path: the player is carried ALONG it.
///
/// The ride points of the known prefabs are shipped as a table. Launch points come from that table when it has
/// any for a prefab; otherwise they are taken from the monument's entity list.
/// </summary>
public static class Traversal
{
    public const float ZipMoveSpeed = 12f;
    public const float ZipForwardAdditive = 7.5f;
    public const float ZipSpeedUpTime = 3f;
    public const float ZipEaseIn = 0.3f;
    public const float ZipSlack = 2f;
    public const float ZipHang = 2f;
    /// <summary>
    /// Extra height that BuildVines adds above the higher vine endpoint when it raises the anchor.
    /// </summary>
    public const float VineHang = 2f;
    public const float VineReach = 1.6f;
    public const float VineDescend = 5f;
    /// <summary>
    /// Backing store for Prefabs: null until the first read, then filled once with the table below
    /// and reused on every later call.
    /// </summary>
    private static Dictionary<string, List<Point>>? _prefabs;
    /// <summary>
    /// Largest gap SafeLanding allows between the chest point (2 below the cable end) and the
    /// ground, checked only when a ColliderWorld is given.
    /// </summary>
    public const float SafeDrop = 2.5f;

    /// <summary>prefab ごとのポイントデータ。</summary>
    public static IReadOnlyDictionary<string, List<Point>> Prefabs => _prefabs ??= new Dictionary<string, List<Point>>(StringComparer.OrdinalIgnoreCase)
    {
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerline_a.prefab"] = new()
        {
            new() { Name = "MonumentZiplineDismountPoint_(2)", Cls = "ZiplineTarget", Pos = new Vector3(0f, 25.516f, -0f), Fwd = new Vector3(0f, 0f, -1f), X = [1f, 0.5f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(-9.0049f, 25.516f, -0f), Fwd = new Vector3(-0f, 0f, 1f), X = [1f, 0.5f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(8.986f, 25.516f, -0f), Fwd = new Vector3(0f, 0f, -1f), X = [1f, 0.5f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerline_b.prefab"] = new()
        {
            new() { Name = "MonumentZiplineDismountPoint_(2)", Cls = "ZiplineTarget", Pos = new Vector3(8.84f, 26.65f, 1.62f), Fwd = new Vector3(0f, 0f, -1f), X = [1f, 0.5f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(-14.45f, 22.49f, -2.45f), Fwd = new Vector3(0f, 0f, 1f), X = [1f, 0.5f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(-8.744f, 23.211f, -1.677f), Fwd = new Vector3(0f, 0f, -1f), X = [1f, 0.5f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerline_c.prefab"] = new()
        {
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(8.841f, 26.595f, 1.658f), Fwd = new Vector3(-0f, 0f, 1f), X = [1f, 0.5f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(8.841f, 26.595f, 1.658f), Fwd = new Vector3(0f, 0f, -1f), X = [1f, 0.5f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerline_d.prefab"] = new(),
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerlineplatform_a.prefab"] = new()
        {
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, -1.6f), Fwd = new Vector3(0f, 0f, -1f) },
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, 1.6f), Fwd = new Vector3(0f, 0f, 1f) },
            new() { Name = "MonumentZiplineDismountPoint_(5)", Cls = "ZiplineTarget", Pos = new Vector3(-3.128f, 13.524f, -0.03f), Fwd = new Vector3(-1f, 0f, -0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(4)", Cls = "ZiplineTarget", Pos = new Vector3(3.161f, 13.524f, -0.026f), Fwd = new Vector3(1f, 0f, 0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(3)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 20.26f, 1.868f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 15.02f, 3.992f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(2)", Cls = "ZiplineTarget", Pos = new Vector3(0f, 23.078f, -2.85f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(0f, 4.47f, -7.62f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerlineplatform_b.prefab"] = new()
        {
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, -1.6f), Fwd = new Vector3(0f, 0f, -1f) },
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, 1.6f), Fwd = new Vector3(0f, 0f, 1f) },
            new() { Name = "MonumentZiplineDismountPoint_(5)", Cls = "ZiplineTarget", Pos = new Vector3(-3.128f, 13.524f, -0.03f), Fwd = new Vector3(-1f, 0f, -0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(4)", Cls = "ZiplineTarget", Pos = new Vector3(3.161f, 13.524f, -0.026f), Fwd = new Vector3(1f, 0f, 0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(3)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 20.26f, 1.868f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(2)", Cls = "ZiplineTarget", Pos = new Vector3(0f, 23.078f, -2.85f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 15.02f, 3.992f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(0f, 4.47f, -7.62f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/decor/powerline/powerlineplatform_c.prefab"] = new()
        {
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, -1.6f), Fwd = new Vector3(0f, 0f, -1f) },
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(0f, 25.4219f, 1.6f), Fwd = new Vector3(0f, 0f, 1f) },
            new() { Name = "MonumentZiplineDismountPoint_(5)", Cls = "ZiplineTarget", Pos = new Vector3(-3.128f, 13.524f, -0.03f), Fwd = new Vector3(-1f, 0f, -0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(4)", Cls = "ZiplineTarget", Pos = new Vector3(3.161f, 13.524f, -0.026f), Fwd = new Vector3(1f, 0f, 0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(3)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 20.26f, 1.868f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(2)", Cls = "ZiplineTarget", Pos = new Vector3(0f, 23.078f, -2.85f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(0.07f, 15.02f, 3.992f), Fwd = new Vector3(-0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(0f, 4.47f, -7.62f), Fwd = new Vector3(0f, 0f, -1f), X = [0f, 0.2f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtreeprefab.prefab"] = new()
        {
            new() { Name = "assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtreeprefab.prefab", Cls = "VineSwingingTree", Pos = new Vector3(0f, 0f, -0f), Fwd = new Vector3(0f, 0f, -1f), X = [30f, 12f] },
            new() { Name = "VineLaunchPoint_(2)", Cls = "VineLaunchPoint", Pos = new Vector3(3.036f, 20.52f, 3.171f), Fwd = new Vector3(0.7298f, 0f, 0.6836f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(3.7196f, 20.52f, 2.4412f), Fwd = new Vector3(0.7298f, 0f, 0.6836f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(2.3524f, 20.52f, 3.9008f), Fwd = new Vector3(0.7298f, 0f, 0.6836f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(3.7427f, 20.52f, 3.1479f), Fwd = new Vector3(0.7298f, 0f, 0.6836f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(3.0591f, 20.52f, 3.8777f), Fwd = new Vector3(0.7298f, 0f, 0.6836f) },
            new() { Name = "VineLaunchPoint_(1)", Cls = "VineLaunchPoint", Pos = new Vector3(-4.715f, 19.067f, -0.153f), Fwd = new Vector3(-0.9831f, 0f, 0.1833f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(-4.5317f, 19.067f, 0.8301f), Fwd = new Vector3(-0.9831f, 0f, 0.1833f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(-4.8983f, 19.067f, -1.1361f), Fwd = new Vector3(-0.9831f, 0f, 0.1833f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(-5.1149f, 19.067f, 0.4302f), Fwd = new Vector3(-0.9831f, 0f, 0.1833f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(-5.2982f, 19.067f, -0.5529f), Fwd = new Vector3(-0.9831f, 0f, 0.1833f) },
            new() { Name = "VineLaunchPoint", Cls = "VineLaunchPoint", Pos = new Vector3(1.649f, 16.742f, -3.526f), Fwd = new Vector3(0.2566f, 0f, -0.9665f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(0.6825f, 16.742f, -3.7826f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(2.6155f, 16.742f, -3.2694f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(1.2941f, 16.742f, -4.1376f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(2.2606f, 16.742f, -3.8809f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "TrunkLadder_(1)", Cls = "TriggerLadder", Pos = new Vector3(-0.28f, 12.63f, 0.06f), Fwd = new Vector3(-0.0249f, 0.9996f, 0.0147f), X = [1.13f, 20.11f] },
            new() { Name = "TrunkLadderTipVolume", Cls = "TriggerVineClimbTip", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [3f, 5.8f] },
            new() { Name = "TrunkLadder", Cls = "TriggerLadder", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [1.67f, 5.8f] },
        },
        ["assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtree02.prefab"] = new()
        {
            new() { Name = "assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtree02.prefab", Cls = "VineSwingingTree", Pos = new Vector3(0f, 0f, -0f), Fwd = new Vector3(0f, 0f, -1f), X = [35f, 10f] },
            new() { Name = "VineLaunchPoint_(2)", Cls = "VineLaunchPoint", Pos = new Vector3(0.39f, 20.52f, 4.35f), Fwd = new Vector3(-0.004f, 0f, 1f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(1.39f, 20.52f, 4.354f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(-0.61f, 20.52f, 4.346f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(0.888f, 20.52f, 4.852f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(-0.112f, 20.52f, 4.848f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "VineLaunchPoint", Cls = "VineLaunchPoint", Pos = new Vector3(1.649f, 22.98f, -3.526f), Fwd = new Vector3(0.2566f, 0f, -0.9665f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(0.6825f, 22.98f, -3.7826f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(2.6155f, 22.98f, -3.2694f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(1.2941f, 22.98f, -4.1376f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(2.2606f, 22.98f, -3.8809f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "TrunkLadder_(1)", Cls = "TriggerLadder", Pos = new Vector3(-0.06f, 15.3673f, 0.06f), Fwd = new Vector3(0f, 1f, -0f), X = [1.13f, 25.5846f] },
            new() { Name = "TrunkLadderTipVolume", Cls = "TriggerVineClimbTip", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [3f, 5.8f] },
            new() { Name = "TrunkLadder", Cls = "TriggerLadder", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [1.67f, 5.8f] },
        },
        ["assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtree03.prefab"] = new()
        {
            new() { Name = "assets/bundled/prefabs/autospawn/resource/vine_swinging/vineswingingtree03.prefab", Cls = "VineSwingingTree", Pos = new Vector3(0f, 0f, -0f), Fwd = new Vector3(0f, 0f, -1f), X = [32.7f, 10f] },
            new() { Name = "VineLaunchPoint_(2)", Cls = "VineLaunchPoint", Pos = new Vector3(0.39f, 20.52f, 4.35f), Fwd = new Vector3(-0.004f, 0f, 1f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(1.39f, 20.52f, 4.354f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(-0.61f, 20.52f, 4.346f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(0.888f, 20.52f, 4.852f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(-0.112f, 20.52f, 4.848f), Fwd = new Vector3(-0.004f, 0f, 1f) },
            new() { Name = "VineLaunchPoint", Cls = "VineLaunchPoint", Pos = new Vector3(1.649f, 15.661f, -3.526f), Fwd = new Vector3(0.2566f, 0f, -0.9665f), X = [9f, 45f, -4f, -10f, 1f] },
            new() { Name = "ArrivalPoint_(3)", Cls = "ArrivalPoint", Pos = new Vector3(0.6825f, 15.661f, -3.7826f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(2)", Cls = "ArrivalPoint", Pos = new Vector3(2.6155f, 15.661f, -3.2694f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(4)", Cls = "ArrivalPoint", Pos = new Vector3(1.2941f, 15.661f, -4.1376f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "ArrivalPoint_(1)", Cls = "ArrivalPoint", Pos = new Vector3(2.2606f, 15.661f, -3.8809f), Fwd = new Vector3(0.2566f, 0f, -0.9665f) },
            new() { Name = "TrunkLadder_(1)", Cls = "TriggerLadder", Pos = new Vector3(0.05f, 14.323f, -0.21f), Fwd = new Vector3(0f, 1f, -0f), X = [1.13f, 23.496f] },
            new() { Name = "TrunkLadderTipVolume", Cls = "TriggerVineClimbTip", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [3f, 5.8f] },
            new() { Name = "TrunkLadder", Cls = "TriggerLadder", Pos = new Vector3(0f, 2.37f, -0f), Fwd = new Vector3(0f, 1f, -0f), X = [1.67f, 5.8f] },
        },
        ["assets/bundled/prefabs/autospawn/monument/harbor/harbor_1.prefab"] = new()
        {
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(32.193f, 25.407f, -130.6612f), Fwd = new Vector3(1f, 0f, -0.0009f) },
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(12.5587f, 22.278f, -120.3313f), Fwd = new Vector3(-0.7064f, 0f, 0.7078f) },
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(-9.0344f, 25.466f, -121.589f), Fwd = new Vector3(-0.2579f, 0f, 0.9662f) },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(4.5f, 9.4538f, -102.113f), Fwd = new Vector3(-0f, 0f, -1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(76.398f, 10.9848f, -118.506f), Fwd = new Vector3(-1f, 0f, -0f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(-38.1761f, 15.4118f, -91.1343f), Fwd = new Vector3(0.9585f, 0f, -0.285f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(108.2971f, 6.65f, 61.9832f), Fwd = new Vector3(0f, 0f, 1f), X = [0f, 0.2f, 1f] },
            new() { Name = "MonumentZiplineDismountPoint_(1)", Cls = "ZiplineTarget", Pos = new Vector3(-78.2709f, 7.139f, 21.005f), Fwd = new Vector3(-1f, 0f, 0f), X = [0f, 0.2f, 1f] },
        },
        ["assets/bundled/prefabs/autospawn/monument/jungle_ruins/jungle_ruins_e.prefab"] = new()
        {
            new() { Name = "ZiplineLaunchPoint", Cls = "ZiplineLaunchPoint", Pos = new Vector3(1.0424f, 8.1291f, 5.5777f), Fwd = new Vector3(-0.5551f, 0f, -0.8318f) },
            new() { Name = "ladder_volume", Cls = "TriggerLadder", Pos = new Vector3(5.1144f, 6.017f, 7.873f), Fwd = new Vector3(0f, 1f, -0f), X = [0.5f, 6f] },
            new() { Name = "MonumentZiplineDismountPoint", Cls = "ZiplineTarget", Pos = new Vector3(-7.0402f, 8.1308f, -5.8647f), Fwd = new Vector3(0.5733f, 0f, 0.8193f), X = [0f, 0.2f, 1f] },
        },
    };

    /// <summary>プレハブ基準の値をワールドへ移す。</summary>
    private static Vector3 Place(MapPrefab p, Vector3 local) => MonumentEntities.ToWorld(p, local);
    /// <summary>
    /// Rotates a local direction by the prefab's rotation, converted by UnityEuler. Unlike Place it
    /// adds no translation, so it suits facings rather than positions.
    /// </summary>
    private static Vector3 Turn(MapPrefab p, Vector3 dir) => Vector3.Transform(dir, MonumentEntities.UnityEuler(p.Euler));

    /// <summary>
    /// Builds the zip lines and the swinging vines for this map. Zip lines are one ride per launch point; at
    /// each step the nearest suitable target wins, and an open target lets the ride go on to a further one.
    /// Vines are paired launch→arrival between different trees. Climbable vine trunks come from the trees'
    /// ladder trigger volumes.
    /// </summary>
    public static TraversalSet Build(GameMap map, Action<string>? log = null, ColliderWorld? world = null)
    {
        // The set is filled in place: zip lines after all prefabs are scanned, vines and climbs by
        // BuildVines.
        var set = new TraversalSet();
        var launches = new List<(Vector3 pos, Vector3 fwd)>();
        // open, fLo and fHi come from a target row's X; see where targets are added.
        var targets = new List<(Vector3 pos, Vector3 fwd, bool open, float fLo, float fHi)>();
        // Holds only prefabs whose rows include a VineSwingingTree entry, with those rows kept for
        // BuildVines.
        var trees = new List<(MapPrefab node, List<Point> items)>();
        foreach (var node in map.Prefabs)
        {
            // Prefabs without a path give no launches, targets or trees.
            if (string.IsNullOrEmpty(node.Path)) continue;
            // The lookup ignores case because the table uses OrdinalIgnoreCase. rows stays null
            // for prefabs that are not in the table.
            Prefabs.TryGetValue(node.Path, out var rows);
            // The table's launch points when it has any for this prefab; otherwise the monument's entity list.
            if (rows is not null && rows.Any(t => t.Cls == "ZiplineLaunchPoint"))
            {
                // Each table launch is placed with Place and its facing is rotated with Turn, so
                // both end up in world space.
                foreach (var t in rows) if (t.Cls == "ZiplineLaunchPoint") launches.Add((Place(node, t.Pos), Turn(node, t.Fwd)));
            }
            else
            {
                // Reached both for prefabs missing from the table and for table entries without
                // launch rows, such as powerline_d's empty list. Each entity pairs a class name
                // (Item1) with a local position (Item2), and its facing is looked up by the same
                // index j.
                var monument = MonumentEntities.Of(node.Path);
                for (int j = 0; j < monument.Count; j++)
                    if (monument[j].Item1.Equals("ZiplineLaunchPoint", StringComparison.OrdinalIgnoreCase))
                        launches.Add((MonumentEntities.ToWorld(node, monument[j].Item2),
                            Turn(node, MonumentEntities.FacingOf(node.Path, j))));
            }
            // Targets and vine trees come only from the table, so a prefab outside it can add
            // launches but nothing else.
            if (rows is null) continue;
            foreach (var t in rows)
            {
                // X[0] above 0.5 marks an open target. X[1] and X[2] are the low and high bounds
                // of the facing test and default to 0.2 and 1 when absent. For example,
                // powerline_a rows [1, 0.5, 1] are open with range 0.5..1, while platform rows [0,
                // 0.2, 1] are closed.
                if (t.Cls == "ZiplineTarget")
                    targets.Add((Place(node, t.Pos), Turn(node, t.Fwd),
                        t.X.Length > 0 && t.X[0] > 0.5f, t.X.Length > 1 ? t.X[1] : 0.2f, t.X.Length > 2 ? t.X[2] : 1f));
            }
            // Scans every row of every table prefab: the powerline prefabs are not added, the
            // three vine tree prefabs are.
            if (rows.Any(t => t.Cls == "VineSwingingTree")) trees.Add((node, rows));
        }

        // Every launch tries to build one ride against the whole shared target list, so two
        // launches may end at the same target.
        foreach (var (start, fwd) in launches)
        {
            // Returns null when no chain of legs ends at a closed target with a safe landing.
            var zip = BuildZipline(map, world, start, fwd, targets);
            if (zip is not null) set.Ziplines.Add(zip);
        }

        // Vines are built only after all prefabs are scanned, because a launch on one tree may
        // pair with an arrival on any later tree.
        BuildVines(map, trees, set);
        log?.Invoke($"traversal: {set.Ziplines.Count} zip lines (of {launches.Count} launch points, {targets.Count} targets), {set.Vines.Count} swinging vines, {set.Climbs.Count} climbable vine trunks ({trees.Count} vine trees)");
        return set;
    }

    /// <summary>
    /// Greedily chains cable legs from start. Each leg goes to the nearest passing target, and the
    /// ride continues through open targets for up to 8 legs. The ride is kept only if it stops at a
    /// closed target where SafeLanding holds.
    /// </summary>
    private static Zipline? BuildZipline(GameMap map, ColliderWorld? world, Vector3 start, Vector3 fwd,
        List<(Vector3 pos, Vector3 fwd, bool open, float fLo, float fHi)> targets)
    {
        // Only the horizontal heading of the launch matters, because legs are tested against this
        // flattened axis.
        var dir = new Vector3(fwd.X, 0f, fwd.Z);
        // A launch facing straight up or down has no heading and yields no ride.
        if (dir.LengthSquared() < 1e-6f) return null;
        dir = Vector3.Normalize(dir);

        // The polyline starts at the launch point itself, and each leg then appends 24 samples.
        // That gives at most 1 + 8 × 24 = 193 points.
        var pts = new List<Vector3> { start };
        var cur = start;
        // Point count up to the last safe landing. It stays 0 unless the chain ends on a closed
        // target that passes SafeLanding.
        var safe = 0;
        // Scratch list handed to every SafeLanding call of this ride, so GroundHeight can reuse it
        // across calls.
        var boxes = new List<Box>(32);
        for (int depth = 0; depth < 8; depth++)
        {
            // Index of the closest target that passes every test for this leg; -1 means none did.
            int best = -1;
            float bestLen = float.MaxValue;
            for (int i = 0; i < targets.Count; i++)
            {
                var tg = targets[i];
                // Offset from the current cable point to the candidate. Its flattened length l is
                // both the leg length and the ranking key.
                var d = tg.pos - cur;
                var xz = new Vector3(d.X, 0f, d.Z);
                var l = xz.Length();
                // Every leg spans 12 to 200 m horizontally.
                if (l < 12f || l > 200f) continue;
                // Positive drop means the target is lower. For a closed target at l = 50, drop
                // must lie between 1 and 30 (0.6 × 50); an open target already passes from 0.3.
                var drop = cur.Y - tg.pos.Y;
                if (drop < (tg.open ? 0.3f : 1f) || drop > l * 0.6f) continue;
                // 0.94 is the cosine limit, so legs may bend only about 20 degrees off the launch
                // heading, even after several open targets.
                if (Vector3.Dot(xz / l, dir) < 0.94f) continue;                              // keep it on the travel axis
                // Target facing flattened. A vertical or zero facing skips the facing test
                // entirely.
                var tf = new Vector3(tg.fwd.X, 0f, tg.fwd.Z);
                if (tf.LengthSquared() > 1e-4f)
                {
                    // The target's facing must lie in its allowed range, measured either way along the cable.
                    var df = Vector3.Dot(Vector3.Normalize(tf), -xz / l);
                    // First test, against the direction back toward the cable's start. For
                    // example, travel toward +Z with target facing (0,0,-1) gives df = 1, which is
                    // inside 0.2..1. The 0.001 slack admits values that land on a bound.
                    if (df < tg.fLo - 0.001f || df > tg.fHi + 0.001f)
                    {
                        // Second chance, against the travel direction itself. The target is
                        // dropped only if both readings fall outside its range.
                        df = Vector3.Dot(Vector3.Normalize(tf), xz / l);
                        if (df < tg.fLo - 0.001f || df > tg.fHi + 0.001f) continue;
                    }
                }
                if (!CableClear(map, cur, tg.pos)) continue;           // the line would run into the terrain or water
                // Strict less-than keeps the earlier index on equal lengths.
                if (l < bestLen) { bestLen = l; best = i; }
            }
            // No passing target ends the chain. If only open targets were reached, safe is still 0
            // and the ride is discarded below.
            if (best < 0) break;
            var t = targets[best];
            // Samples run from s = 1, so the current point, already in pts, is not added twice.
            // The last sample lands exactly on the target.
            for (int s = 1; s <= 24; s++)
            {
                var f = s / 24f;
                // Sag of 8·f·(1−f) below the straight line: 0 at the ends, 1.5 at f = 0.25 and 2
                // at the midpoint. This matches the curve CableClear tested.
                pts.Add(Vector3.Lerp(cur, t.pos, f) - new Vector3(0f, 8f * f * (1f - f), 0f));
            }
            // The next leg starts from this target, and later drop and heading tests are measured
            // from here.
            cur = t.pos;
            // Setting safe to the full count keeps every point drawn so far.
            if (!t.open && SafeLanding(map, world, t.pos, boxes)) safe = pts.Count;
            if (!t.open) break;                                                      // only an open target continues the ride
        }
        // safe is either 0 or at least 25 (the launch plus one leg), so this rejects only rides
        // with no safe closed end.
        if (safe < 2) return null;
        // Finish must run after Pts is set, because it fills the cumulative lengths that At, Dir
        // and Length read.
        var line = new Zipline { Pts = pts.Take(safe).ToArray() };
        line.Finish();
        return line;
    }

    /// <summary>
    /// Whether a ride may end here: not under water deeper than a metre over the ground and, when colliders are
    /// known, with no more than <see cref="SafeDrop"/> between the chest-height end point and the ground below.
    /// </summary>
    private static bool SafeLanding(GameMap map, ColliderWorld? world, Vector3 end, List<Box> scratch)
    {
        // The end point is the cable. The rider's chest hangs 2 below it, and this is what is
        // compared to the floor.
        var chest = end.Y - 2f;
        // With colliders, the floor comes from ColliderWorld.GroundHeight at the end's X and Z,
        // given 0.35, a height of end.Y − 0.3 and the shared scratch list. Without colliders it is
        // the terrain height.
        var floor = world is not null
            ? world.GroundHeight(end.X, end.Z, 0.35f, end.Y - 0.3f, scratch)
            : map.Height(end.X, end.Z);
        // WaterLevel may return float.MinValue, which the next line treats as no water there.
        var water = map.WaterLevel(end.X, end.Z);
        // Fails when the water surface is more than 1 above the floor.
        if (water > float.MinValue && water > floor + 1f) return false;
        // Without colliders only the water test applies. For example, an end at Y = 20 gives a
        // chest at 18, and a floor at 16 leaves a gap of 2, which is within 2.5.
        return world is null || chest - floor <= SafeDrop;
    }
    /// <summary>Samples the sagging cable between two points and returns whether the rider stays clear of the terrain and water.</summary>
    private static bool CableClear(GameMap map, Vector3 a, Vector3 b)
    {
        // Samples s = 2..29 of 31 steps, skipping the ones nearest either end, where the rider is
        // at the launch or the target.
        for (int s = 2; s < 30; s++)
        {
            var f = s / 31f;
            // Uses the same peak sag as the drawn cable: 2 × 4 × f × (1 − f) reaches 2 at the
            // midpoint.
            var p = Vector3.Lerp(a, b, f) - new Vector3(0f, 2f * 4f * f * (1f - f), 0f);
            // Whichever is higher of terrain and water surface counts as the obstacle.
            var g = MathF.Max(map.Height(p.X, p.Z), map.WaterLevel(p.X, p.Z));
            // The rider hangs 2 below the cable and needs 0.3 more clearance, so a cable point at
            // Y = 20 fails wherever that obstacle is above 17.7.
            if (p.Y - 2f - 0.3f < g) return false;
        }
        return true;
    }

    /// <summary>
    /// First gathers every arrival point and ladder volume from the vine trees. Then each vine
    /// launch gets the nearest arrival point on a different tree, and launches with no match are
    /// skipped. Nothing stops two launches from sharing one arrival point.
    /// </summary>
    private static void BuildVines(GameMap map, List<(MapPrefab node, List<Point> items)> trees, TraversalSet set)
    {
        // Arrival points of all trees, each tagged with the index of its tree so that same-tree
        // pairs can be skipped.
        var arr = new List<(int tree, Vector3 pos)>();
        for (int t = 0; t < trees.Count; t++)
        {
            var (node, items) = trees[t];
            foreach (var p in items)
            {
                // Rows whose Cls is ArrivalPoint become pairing candidates.
                if (p.Cls == "ArrivalPoint") arr.Add((t, Place(node, p.Pos)));
                // Only TriggerLadder rows of vine trees become climbs; ladders on other prefabs,
                // such as jungle_ruins_e's, never reach this list. The second value is not placed
                // in the world: it is (X[0], half of max(X[1], 2·X[0]) × |Fwd.Y|, X[0]), with
                // radius 0. For example, TrunkLadder [1.67, 5.8] with Fwd.Y = 1 gives (1.67, 2.9,
                // 1.67).
                if (p.Cls == "TriggerLadder" && p.X.Length >= 2)
                    set.Climbs.Add((Place(node, p.Pos), new Vector3(p.X[0], MathF.Max(p.X[1], 2f * p.X[0]) * MathF.Abs(p.Fwd.Y) / 2f, p.X[0]), 0f));
            }
        }

        for (int t = 0; t < trees.Count; t++)
        {
            var (node, items) = trees[t];
            // The tree row's X[0] sets the minimum anchor height above the tree's base. It
            // defaults to 30 when the row or its values are absent.
            var tree = items.FirstOrDefault(p => p.Cls == "VineSwingingTree");
            var reach = tree is not null && tree.X.Length > 0 ? tree.X[0] : 30f;
            foreach (var lp in items.Where(p => p.Cls == "VineLaunchPoint"))
            {
                var start = Place(node, lp.Pos);
                // band and horiz are the minimum and maximum flat distances to an arrival point,
                // defaulting to 9 and 45. Both are read only when X holds at least two values.
                var band = lp.X.Length > 1 ? lp.X[0] : 9f; var horiz = lp.X.Length > 1 ? lp.X[1] : 45f;
                // These are the allowed height change from launch to arrival, read only when X has
                // at least four values. With the defaults -4 and -10, the arrival must be 3.5 to
                // 10.5 lower once the 0.5 margins are added.
                var dropMax = lp.X.Length > 3 ? lp.X[2] : -4f; var dropMin = lp.X.Length > 3 ? lp.X[3] : -10f;
                int best = -1; float bestLen = float.MaxValue;
                for (int i = 0; i < arr.Count; i++)
                {
                    if (arr[i].tree == t) continue;                                // a vine does not return to its own tree here
                    var a = arr[i].pos;
                    // Flat distance in the X/Z plane, which is also the ranking key; height is
                    // tested separately.
                    var flat = MathX.Dist2D(a, start);
                    // A negative value means the arrival point is below the launch.
                    var drop = a.Y - start.Y;
                    if (flat < band || flat > horiz) continue;
                    if (drop > dropMax + 0.5f || drop < dropMin - 0.5f) continue;
                    // Strict less-than keeps the earlier arrival point on equal distances.
                    if (flat < bestLen) { bestLen = flat; best = i; }
                }
                if (best < 0) continue;
                var end = arr[best].pos;
                // The anchor sits above the midpoint of launch and arrival, so the swing is
                // centred between them.
                var anchor = (start + end) * 0.5f;
                // The anchor takes the higher of two heights: the tree base plus reach, or the
                // higher endpoint plus 0.35 × flat distance plus VineHang. For example, a base at
                // 10 with reach 30 gives 40. A start at 30.5 with flat distance 20 gives 30.5 + 7
                // + 2 = 39.5. So the anchor sits at 40.
                var anchorY = MathF.Max(node.Pos.Y + reach, MathF.Max(start.Y, end.Y) + 0.35f * bestLen + VineHang);
                var a2 = new Vector3(anchor.X, anchorY, anchor.Z);
                // Only the anchor, launch and target are stored; SwingVine derives the hanging
                // length from the anchor and the launch.
                set.Vines.Add(new SwingVine { Anchor = a2, Launch = start, Target = end });
            }
        }
    }

    /// <summary>One prefab entity: name, class, local position, forward direction and extra values.</summary>
    public sealed class Point
    {
        public string Name = "", Cls = "";
        public Vector3 Pos, Fwd;
        /// <summary>
        /// An empty array by default, so rows without extra values fail every X.Length check and
        /// fall back to the defaults.
        /// </summary>
        public float[] X = [];
    }
}
