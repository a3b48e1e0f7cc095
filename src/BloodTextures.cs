/*
 * Paints blood textures on the CPU and caches them. Build fills two float buffers for a 512x512
 * grid of four 256-pixel stain cells, one for alpha and one for shape shading, and also makes the
 * round and flat 64-pixel droplet textures. StainAtlas calls Build first, then turns those buffers
 * into an RGBA texture for a quantized blood colour and flat or shaded mode, and caches it by key.
 * Each cell is painted by a Painter that maps cell coordinates in [-1, 1] to an (alpha, shading)
 * pair, and CellRect gives callers the matching UV rectangle.
 */
using System;
using System.Collections.Generic;
using BetterBlood.FastMath;
using UnityEngine;

namespace BetterBlood;

/// <summary>
/// Procedural blood-stain source textures: one white alpha mask holding four stains in a 2x2 grid
/// (two splat variations, a bare blood disc and a streak), plus a round droplet and a flat droplet.
/// A stain's blood colour is applied when its atlas is built.
/// </summary>
internal static class BloodTextures
{
    /// <summary>
    /// Cell indices run row by row: index % 2 is the column and index / 2 the row, which matches
    /// both the PaintCell calls in Build and CellRect.
    /// </summary>
    public const int CellSplatA = 0, CellSplatB = 1, CellDisc = 2, CellLine = 3;
    /// <summary>
    /// The same ratio sets where Splat's lobes start and where Dot begins to feather, so changing
    /// it reshapes both.
    /// </summary>
    public const float DiscInner = 0.8f; // Radius where a soft dot starts to feather, in units of its outer radius.

    /// <summary>
    /// Null until Build has run.
    /// </summary>
    public static Texture2D Droplet, DropletFlat;

    /// <summary>
    /// The atlas is 2x2 cells, so it is 512 pixels square.
    /// </summary>
    private const int Cell = 256, AtlasSize = Cell * 2;
    /// <summary>
    /// Row-major buffers of AtlasSize * AtlasSize values, written by PaintCell; Build uses a null
    /// _alpha as its sign to paint.
    /// </summary>
    private static float[] _alpha;
    private static float[] _shade; // Second channel: shape shading.
    /// <summary>
    /// Keyed by Key, with bit 20 added for the flat variant.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _atlases = new();

    /// <summary>
    /// Cache key for a blood colour: each channel is quantized to 6 bits, so colours that differ
    /// only slightly share one atlas.
    /// </summary>
    public static int Key(Col c) =>
        MathfM.RoundToInt(c.r * 63f) << 12 | MathfM.RoundToInt(c.g * 63f) << 6 | MathfM.RoundToInt(c.b * 63f);

    /// <summary>
    /// Stain atlas in a given blood colour, built once per colour key and cached. The shaded
    /// variant multiplies the colour by the stain's shape shading; the flat variant uses the
    /// plain colour with a sharpened alpha edge.
    /// </summary>
    public static Texture2D StainAtlas(Col blood, bool flat = false)
    {
        // Build returns at once when everything already exists, so calling it here makes the atlas
        // usable without a separate setup step.
        Build();
        // For channels in 0..1 the colour key fits in 18 bits (at most 63 << 12 | 63 << 6 | 63),
        // so bit 20 cannot clash with a colour; pure red gives 63 << 12 = 258048.
        int k = Key(blood) | (flat ? 1 << 20 : 0);
        // A cached texture that compares equal to null is rebuilt and replaced.
        if (_atlases.TryGetValue(k, out Texture2D cached) && cached != null) return cached;

        Color32[] px = new Color32[AtlasSize * AtlasSize];
        // Flat maps alpha 0.35 to 0 and 0.475 to 1 with slope 8, so 0.4 becomes 0.4; shaded
        // multiplies the colour by _shade, and ToC32 clamps any channel pushed above 1.
        for (int i = 0; i < px.Length; i++)
            px[i] = flat ? ToC32(blood, MathfM.Clamp01((_alpha[i] - 0.35f) * 8f))
                         : ToC32(blood * _shade[i], _alpha[i]);
        Texture2D tex = Make(AtlasSize, px, "MadnessBlood_StainAtlas_" + k);
        _atlases[k] = tex;
        return tex;
    }

    private delegate V2 Painter(float u, float v); // (x = alpha, y = shape shading.)

    public static void Build()
    {
        // Everything is repainted if either droplet texture compares equal to null, even when the
        // buffers exist.
        if (_alpha != null && Droplet != null && DropletFlat != null) return;
        int size = AtlasSize;
        _alpha = new float[size * size];
        _shade = new float[size * size];

        // Each splat uses a fixed seed, so the two cells differ from each other but come out the
        // same on every build.
        PaintCell(size, 0, 0, (u, v) => Splat(u, v, 1234, 7));
        PaintCell(size, 1, 0, (u, v) => Splat(u, v, 98765, 11));
        PaintCell(size, 0, 1, (u, v) => Disc(u, v));
        PaintCell(size, 1, 1, (u, v) => Line(u, v));

        // One droplet: a round white droplet with a soft highlight toward the upper left.
        Col blood = Col.white;
        int ds = 64;
        Color32[] px = new Color32[ds * ds];
        for (int y = 0; y < ds; y++)
            for (int x = 0; x < ds; x++)
            {
                // Pixel centres map into [-1, 1]: x = 0 gives u = -63/64 and x = 63 gives 63/64.
                float u = ((x + 0.5f) / ds) * 2f - 1f, v = ((y + 0.5f) / ds) * 2f - 1f;
                float r = MathfM.Sqrt(u * u + v * v);
                // Alpha is 1 out to radius 0.6 and 0 from radius 1, so the texture's corners are
                // transparent.
                float edge = 1f - Smooth(0.6f, 1f, r);
                // Highlight.
                float ball = MathfM.Clamp01(1f - V2.Distance(new V2(u, v), new V2(-0.3f, 0.35f)) * 2.2f);
                // Brightness runs from 0.72 away from the highlight up to 1 at its centre.
                Col c = blood * MathfM.Min(1f, 0.72f + 0.28f * ball);
                px[y * ds + x] = ToC32(c, edge);
            }
        Droplet = Make(ds, px, "MadnessBlood_Droplet");

        // Flat variant: unshaded disc with a sharper edge.
        Color32[] flat = new Color32[ds * ds];
        for (int y = 0; y < ds; y++)
            for (int x = 0; x < ds; x++)
            {
                float u = ((x + 0.5f) / ds) * 2f - 1f, v = ((y + 0.5f) / ds) * 2f - 1f;
                float r = MathfM.Sqrt(u * u + v * v);
                // The feather band 0.82..0.95 is much narrower than the round droplet's 0.6..1.
                flat[y * ds + x] = ToC32(Col.white, 1f - Smooth(0.82f, 0.95f, r));
            }
        DropletFlat = Make(ds, flat, "MadnessBlood_DropletFlat");
    }

    /// <summary>UV rect of <paramref name="cell"/> in the 2x2 stain grid.</summary>
    public static RectM CellRect(int cell) =>
        new((cell % 2) * 0.5f, (cell / 2) * 0.5f, 0.5f, 0.5f);

    /// <summary>
    /// Writes one 256-pixel cell at column cx, row cy of the full buffers; size is the buffer's row
    /// width.
    /// </summary>
    private static void PaintCell(int size, int cx, int cy, Painter paint)
    {
        for (int y = 0; y < Cell; y++)
            for (int x = 0; x < Cell; x++)
            {
                // Cell space [-1, 1]^2.
                float u = ((x + 0.5f) / Cell) * 2f - 1f;
                float v = ((y + 0.5f) / Cell) * 2f - 1f;
                V2 res = paint(u, v);
                // Offset into the atlas: cell (1, 1) starts at pixel (256, 256).
                int px = cx * Cell + x, py = cy * Cell + y;
                _alpha[py * size + px] = res.x;
                _shade[py * size + px] = res.y;
            }
    }

    /// <summary>
    /// A blood splat: a blob with a wavy rim, outward-pointing lobes ending in round tips, and
    /// satellite droplets scattered around it. Shading is brighter at the centre and darker toward the rim.
    /// </summary>
    private static V2 Splat(float u, float v, int seed, int satellites)
    {
        // A new Random with the same seed repeats the same sequence on every call, so outline,
        // lobes and satellites are the same for every pixel of the cell and only u and v change.
        System.Random R = new(seed);
        float r = MathfM.Sqrt(u * u + v * v);
        float ang = MathfM.Atan2(v, u);
        const float rad = 0.42f;

        // Blob outline: low-frequency angular wave noise.
        float wob = 0f;
        // Harmonic k gets an amplitude of at most 0.11 / (k / 2): 0.11 at k = 2, about 0.024 at k
        // = 9.
        for (int k = 2; k <= 9; k++)
            wob += (float)(R.NextDouble() * 0.11 / (k * 0.5)) * MathfM.Sin(k * ang + (float)R.NextDouble() * 6.283f);
        float rim = rad * (1f + wob);
        // The edge is uneven: it starts fading 0.02 inside the rim and is gone 0.01 outside it.
        float blob = 1f - Smooth(rim - 0.02f, rim + 0.01f, r);
        float core = MathfM.Clamp01((rim - r) / rim); // 1 at the middle, 0 at the rim
        float alpha = blob;
        // core is 1 at the centre, giving shading 0.78, and 0 at the rim, giving 1.15; the square
        // root makes it drop quickly just inside the rim, so core 0.25 already gives about 0.965.
        float shade = MathfM.Lerp(1.15f, 0.78f, MathfM.Sqrt(core));
        // Darken a thin band along the rim.
        float rimBand = Smooth(0.12f, 0f, MathfM.Abs(rim - r)) * blob;
        shade *= 1f - 0.18f * rimBand;

        // Lobes: tapering strokes pointing outward, each ending in a round tip.
        int lobes = 5 + R.Next(5);
        for (int i = 0; i < lobes; i++)
        {
            float a = (float)R.NextDouble() * 6.283f;
            float len = 0.15f + (float)R.NextDouble() * 0.35f;
            float w = 0.025f + (float)R.NextDouble() * 0.03f;
            V2 d = new(MathfM.Cos(a), MathfM.Sin(a));
            V2 p = new(u, v);
            // t is the distance along the lobe direction; side is the distance from the lobe's
            // axis, taken from the 2D cross product.
            float t = V2.Dot(p, d), side = MathfM.Abs(d.x * v - d.y * u);
            // The stroke starts at rad * DiscInner = 0.336, and the tip's centre sits one w past
            // the stroke's end.
            V2 tip = d * ((rad * DiscInner) + len + w);
            // vt runs from 0 to 1 along the stroke while its half width tapers from w to 0.3w.
            float vt = (t - rad * DiscInner) / len;
            if (vt > 0f && vt < 1f)
            {
                float ww = w * (1f - vt * 0.7f);
                // Max merges the overlapping shapes into one mask.
                alpha = MathfM.Max(alpha, 1f - Smooth(ww * 0.7f, ww, side));
            }
            // The tip is drawn whatever vt is, with radius 1.5w.
            alpha = MathfM.Max(alpha, Dot(p, tip, w * 1.5f));
        }

        // Satellite droplets outside the blob, kept inside the cell.
        for (int k = 0; k < satellites; k++)
        {
            float a = (float)R.NextDouble() * 6.283f;
            // Between 1.15 and 2.05 times rad, about 0.48 to 0.86 from the centre.
            float rdist = rad * (1.15f + (float)R.NextDouble() * 0.9f);
            float r2 = 0.015f + (float)R.NextDouble() * 0.045f;
            // Keeps the droplet's outer edge at 0.97, inside the cell: rdist 0.95 with r2 0.05
            // becomes 0.92.
            if (rdist + r2 > 0.97f) rdist = 0.97f - r2;
            alpha = MathfM.Max(alpha, Dot(new V2(u, v), new V2(MathfM.Cos(a), MathfM.Sin(a)) * rdist, r2));
        }
        // Alpha is capped at 0.96; shading is not clamped and can reach 1.15.
        return new(MathfM.Clamp01(alpha) * 0.96f, shade);
    }

    /// <summary>A bare disc: full alpha inside, shading brighter toward the rim with a darker ring near it.</summary>
    private static V2 Disc(float u, float v)
    {
        float r = MathfM.Sqrt(u * u + v * v);
        // Alpha is 1 inside r 0.8 and fades to 0 at r 1; shading rises from 0.74 at the centre to
        // 1.06 at r 0.8 and beyond, darkened by up to 16% in a ring around r 0.76.
        float alpha = 1f - Smooth(DiscInner, 1f, r);
        float core = MathfM.Clamp01(r / DiscInner);
        float shade = MathfM.Lerp(0.74f, 1.06f, core * core);
        shade *= 1f - 0.16f * Smooth(0.1f, 0f, MathfM.Abs(r - 0.76f));
        return new(alpha * 0.97f, shade);
    }

    /// <summary>A drag streak along u: fills the cell's height and fades out toward both ends.</summary>
    private static V2 Line(float u, float v)
    {
        // Uses only u, so the streak fills the full height; alpha is 1 out to |u| 0.62 and 0 at
        // |u| 1, and shading goes from 0.78 in the middle to 1.05 at the ends.
        float ua = MathfM.Abs(u);
        float shape = 1f - Smooth(0.62f, 1f, ua);
        float shade = MathfM.Lerp(0.78f, 1.05f, ua);
        return new(shape * 0.96f, shade);
    }

    /// <summary>A pool: a large blob with a wavy rim, darker toward the middle.</summary>
    private static V2 Pool(float u, float v)
    {
        System.Random R = new(4242);
        float r = MathfM.Sqrt(u * u + v * v);
        float ang = MathfM.Atan2(v, u);
        float wob = 0f;
        for (int k = 3; k <= 7; k++)
            wob += (float)(R.NextDouble() * 0.06) * MathfM.Sin(k * ang + (float)R.NextDouble() * 6.283f);
        float rim = 0.9f * (1f + wob);
        // The rim can wobble past 0.97, and this cap keeps it inside the cell.
        if (rim > 0.97f) rim = 0.97f;
        float shape = 1f - Smooth(rim - 0.03f, rim, r);
        float core = MathfM.Clamp01((rim - r) / rim);
        float shade = MathfM.Lerp(1.05f, 0.62f, MathfM.Pow(core, 0.6f));
        shade += Smooth(0.05f, 0f, rim - r) * 0.2f; // brighter rim
        return new(shape * 0.97f, shade);
    }

    /// <summary>
    /// A drip: a body that narrows from v = 1 toward v = -1, ending in a round drop near v = -0.82.
    /// </summary>
    private static V2 Drip(float u, float v)
    {
        float rt = (1f - v) * 0.5f; // 0 at v = 1, 1 at v = -1
        // Width profile: half width 0.42 at v = 1 narrowing to 0.3 at v = -1.
        float hw = MathfM.Lerp(0.42f, 0.30f, rt);
        // The body fades out for rt between 0.86 and 0.9, which is v from -0.72 to -0.8; there the
        // round drop, centred at v -0.82 with radius 0.4, takes over.
        float shapeX = (1f - Smooth(hw * 0.75f, hw, MathfM.Abs(u))) * (1f - Smooth(0.86f, 0.9f, rt));
        float shapeBottom = Dot(new V2(u, v), new V2(0f, -0.82f), 0.4f);
        float alpha = MathfM.Max(shapeX, shapeBottom) * Smooth(0f, 0.06f, rt); // soft fade at v = 1
        float shade = MathfM.Lerp(1.05f, 0.75f, 1f - MathfM.Abs(u) / MathfM.Max(hw, 0.01f))
                      * MathfM.Lerp(1f, 0.85f, rt);
        return new(MathfM.Clamp01(alpha) * 0.95f, shade);
    }

    /// <summary>Soft dot: full alpha within <see cref="DiscInner"/> times <paramref name="radius"/>, feathered to 0 at <paramref name="radius"/>.</summary>
    private static float Dot(V2 p, V2 c, float radius)
    {
        float d = V2.Distance(p, c);
        return 1f - Smooth(radius * DiscInner, radius, d);
    }

    /// <summary>
    /// Hermite smoothstep: Smooth(0, 1, 0.25) = 0.0625 * 2.5 = 0.15625; with e0 &gt; e1 it falls
    /// from 1 to 0 instead of rising.
    /// </summary>
    private static float Smooth(float e0, float e1, float x)
    {
        float t = MathfM.Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Channels are clamped to 0..255 before the byte cast, so shading above 1 saturates instead of
    /// wrapping around.
    /// </summary>
    private static Color32 ToC32(Col c, float a) => new(
        (byte)MathfM.Clamp(c.r * 255f, 0f, 255f), (byte)MathfM.Clamp(c.g * 255f, 0f, 255f),
        (byte)MathfM.Clamp(c.b * 255f, 0f, 255f), (byte)MathfM.Clamp(a * 255f, 0f, 255f));

    /// <summary>RGBA32 with mipmaps, trilinear filtering and 4x anisotropic filtering.</summary>
    private static Texture2D Make(int size, Color32[] px, string name)
    {
        // The last constructor argument asks for mipmaps, which Apply then fills in from the new
        // pixels.
        Texture2D tex = new(size, size, TextureFormat.RGBA32, true)
        {
            name = name, wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear, anisoLevel = 4,
        };
        // SetPixels32 is given an Il2Cpp array, so the managed pixels are copied into one element
        // by element.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> a = new(px.Length);
        for (int i = 0; i < px.Length; i++) a[i] = px[i];
        tex.SetPixels32(a);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset; // Keep the texture when unused assets are unloaded.
        return tex;
    }
}
