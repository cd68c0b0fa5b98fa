using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// A plan view of the whole island in the style of Rust's own radar map. Ground materials come
/// from the splat layers and relief from the normal map. Water is shaded by its depth and its
/// distance from the shore. It is rendered in-process from the baked terrain data as raw RGB.
/// </summary>
public static class RustMapImage
{
    // Pixels across the finished picture: half the map size, kept between 1024 and 2048.
    public static int ResFor(GameMap map) => Math.Clamp(map.Size / 2, 1024, 2048);

    /// <summary>
    /// World x and z run from -Half to +Half and are clamped to the edge pixel. With map 4000 and
    /// res 2000 (2 m per pixel), x = -2000 gives column 0 and x = 2000 gives column 1999.
    /// </summary>
    public static (int X, int Z) PixelOf(GameMap map, float x, float z, int res)
    {
        float px = map.Size / (float)res;
        return (Math.Clamp((int)MathF.Floor((x + map.Half) / px), 0, res - 1),
                Math.Clamp((int)MathF.Floor((z + map.Half) / px), 0, res - 1));
    }

    public static byte[] Render(GameMap map, int res)
    {
        int n = res * res;
        float px = map.Size / (float)res;

        float[] depth = new float[n];
        float[] ground = new float[n];
        Parallel.For(0, res, y =>
        {
            float z = -map.Half + (y + 0.5f) * px;
            for (int x = 0; x < res; x++)
            {
                float wx = -map.Half + (x + 0.5f) * px;
                float h = map.Height(wx, z);
                float w = map.WaterLevel(wx, z);
                ground[y * res + x] = h;
                // -1 marks cells with no water level at all. A cell whose ground is above its
                // water level keeps depth 0 and still counts as water here.
                depth[y * res + x] = w > float.MinValue ? MathF.Max(w - h, 0f) : -1f;
            }
        });
        // Must run only after the first pass has filled depth for every row, because the distance
        // pass reads neighbouring cells.
        float[] shore = ShoreDistance(depth, res, px);

        var rgb = new byte[n * 3];
        Parallel.For(0, res, y =>
        {
            float z = -map.Half + (y + 0.5f) * px;
            // shared per row; the rows go to separate threads, so one 8-float scratch each
            Span<float> sp = stackalloc float[8];
            for (int x = 0; x < res; x++)
            {
                float wx = -map.Half + (x + 0.5f) * px;
                int at = y * res + x;
                Vector3 nm = map.Normal(wx, z);
                // The normal's Z is negated before it is dotted with the sun. Faces turned away
                // clamp to 0, so light stays in 0..1.
                float light = MathF.Max(Vector3.Dot(new Vector3(nm.X, nm.Y, -nm.Z), SunDirection), 0f);

                Splat(map, wx, z, sp);
                Vector4 color = StartColor;
                // Each layer is lerped over the colour so far, so later layers cover earlier ones.
                // Reordering Order changes the picture.
                foreach (var (i, c) in Order)
                    color = Vector4.Lerp(color, c, sp[i] * c.W);

                float wd = 0;
                if (depth[at] >= 0)
                {
                    wd = depth[at];

                    // dry cells and water off the sea take their depth from the distance to the shore
                    bool sea = (map.TopologyAt(wx, z) & OceanTopology) != 0;
                    if (wd <= 0 || !sea) wd = MathF.Max(wd, 0.1f * shore[at]);

                    // Guarantees that every cell with a water level gets the water tint, even at
                    // zero depth.
                    if (wd <= 0) wd = 0.01f;
                }

                if (wd > 0)
                {
                    // The blend reaches full water colour at 2.5 m depth. A depth of 0.01 m still
                    // blends about half.
                    color = Vector4.Lerp(color, WaterColor, Math.Clamp(0.5f + wd / 5f, 0f, 1f));
                    // The off-shore colour fades in linearly up to MaxDepth: 10 m gives 0.2 and 50
                    // m or more gives 1.
                    color = Vector4.Lerp(color, OffShoreColor, Math.Clamp(wd / MaxDepth, 0f, 1f));
                }
                else
                {
                    // land gets the sun and contrast; water is flat after tinting
                    color += (light - 0.5f) * SunPower * color;
                    // Light 0.5 leaves the colour unchanged, while light 1 adds 65% × 0.5 = 32.5%.
                    // Contrast then pulls every channel toward mid-grey.
                    color = (color - Half) * Contrast + Half;
                }
                color *= Brightness;

                int o = at * 3;
                // Sun and brightness can push channels past 1, so each is rounded and clamped
                // before the byte cast.
                rgb[o] = (byte)Math.Clamp(color.X * 255f + 0.5f, 0, 255);
                rgb[o + 1] = (byte)Math.Clamp(color.Y * 255f + 0.5f, 0, 255);
                rgb[o + 2] = (byte)Math.Clamp(color.Z * 255f + 0.5f, 0, 255);
            }
        });
        return rgb;
    }

    // Nearest-sampled weights of the eight splat layers at a world point, normalized to sum to 1;
    // all grass where the map has no splat data or the weights are empty.
    static void Splat(GameMap map, float x, float z, Span<float> w)
    {
        w.Clear();
        if (map.Splat == null || map.SplatRes <= 0) { w[4] = 1; return; }
        int res = map.SplatRes, size = res * res;
        // Splat rows count from the +z edge, the opposite of the picture's rows.
        int px = Math.Clamp((int)((x + map.Half) / map.Size * res), 0, res - 1),
            py = Math.Clamp((int)((map.Half - z) / map.Size * res), 0, res - 1);
        float sum = 0;
        // The splat array holds eight planes of res*res bytes, layer by layer.
        for (int i = 0; i < 8; i++) { w[i] = map.Splat[i * size + py * res + px] / 255f; sum += w[i]; }
        if (sum <= 0.001f) { w[4] = 1; return; }
        for (int i = 0; i < 8; i++) w[i] /= sum;
    }

    // Distance in metres from each water cell to the nearest cell without water (two-pass
    // chamfer); 5000 where no such cell is reached.
    static float[] ShoreDistance(float[] depth, int res, float px)
    {
        // Far marks "not reached yet". Diagonal steps cost √2 cells.
        const float Far = 1e9f, Diag = 1.41421356f;
        var d = new float[depth.Length];
        // Cells with no water are the sources at distance 0.
        for (int i = 0; i < d.Length; i++) d[i] = depth[i] < 0 ? 0 : Far;

        // The forward pass takes neighbours above and to the left, and the backward pass takes
        // those below and to the right. Both passes are needed to reach shore on every side.
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                int i = y * res + x;
                float v = d[i];
                if (v == 0) continue;
                if (x > 0) v = MathF.Min(v, d[i - 1] + 1);
                if (y > 0)
                {
                    v = MathF.Min(v, d[i - res] + 1);
                    if (x > 0) v = MathF.Min(v, d[i - res - 1] + Diag);
                    if (x < res - 1) v = MathF.Min(v, d[i - res + 1] + Diag);
                }
                d[i] = v;
            }
        for (int y = res - 1; y >= 0; y--)
            for (int x = res - 1; x >= 0; x--)
            {
                int i = y * res + x;
                float v = d[i];
                if (v == 0) continue;
                if (x < res - 1) v = MathF.Min(v, d[i + 1] + 1);
                if (y < res - 1)
                {
                    v = MathF.Min(v, d[i + res] + 1);
                    if (x < res - 1) v = MathF.Min(v, d[i + res + 1] + Diag);
                    if (x > 0) v = MathF.Min(v, d[i + res - 1] + Diag);
                }
                d[i] = v;
            }
        // Distances are in cells until here. Three cells at 2 m per pixel become 6 m.
        for (int i = 0; i < d.Length; i++) d[i] = d[i] >= Far ? 5000 : d[i] * px;
        return d;
    }

    // Rust's ground material layers (Tex0 dirt, Tex1 snow, Tex2 sand, Tex3 rock, Tex4 grass,
    // Tex5 forest, Tex6 stones, Tex7 gravel) as the radar draws them.
    public static readonly Vector4 WaterColor = new(0.16941601f, 0.31755757f, 0.36200002f, 1);
    static readonly Vector4
        StartColor = new(73f / 255f, 69f / 255f, 63f / 255f, 1),
        GravelColor = new(0.25f, 0.24342105f, 0.22039475f, 1),    // Tex7
        DirtColor = new(0.6f, 0.47959462f, 0.33f, 1),    // Tex0
        SandColor = new(0.7f, 0.65968585f, 0.5277487f, 1),   // Tex2
        GrassColor = new(0.35486364f, 0.37f, 0.2035f, 1),     // Tex4
        ForestColor = new(0.24843751f, 0.3f, 0.0703125f, 1),    // Tex5
        RockColor = new(0.4f, 0.39379844f, 0.37519377f, 1),    // Tex3
        SnowColor = new(220f / 255f, 237f / 255f, 240f / 255f, 1),   // Tex1
        PebbleColor = new(35f / 255f, 71f / 255f, 0.2761563f, 1);    // Tex6
    public static readonly Vector4 OffShoreColor = new(0.04090196f, 0.22060032f, 0.27450982f, 1);

    const float MaxDepth = 50f, SunPower = 0.65f, Brightness = 1.05f, Contrast = 0.94f;
    static readonly Vector3 SunDirection = Vector3.Normalize(new(0.95f, 2.87f, 2.37f));
    static readonly Vector4 Half = new(0.5f, 0.5f, 0.5f, 0.5f);

    // topology bits that mark the sea
    const int OceanTopology = 384;

    // layers painted over the start colour in this order, each by its weight
    static readonly (int Layer, Vector4 Color)[] Order = new[]
    {
        (7, GravelColor),
        (6, PebbleColor),
        (3, RockColor),
        (0, DirtColor),
        (4, GrassColor),
        (5, ForestColor),
        (2, SandColor),
        (1, SnowColor),
    };
}
