/*
 * Builds stain shapes as triangle meshes in plain lists, filled by Splat, Speck, Pool or Drip and
 * then copied into a Unity Mesh by Apply. Each shape is built from Blob fans whose outline comes
 * from a radius-per-angle function, usually an ellipse wobbled by random Harmonics. All builders
 * append to the same buffers, so Clear must run between shapes that should stay separate. The
 * surface lies in the x-y plane with raised points on negative z. Tri rewinds every triangle, so
 * faces agree whatever order the builders pass indices in.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using BetterBlood.FastMath;

namespace BetterBlood;

/// <summary>
/// Procedural splatter outlines: wobbly blobs with long finger-like streaks, built as triangulated meshes.
/// Each one samples its own random pieces, so nearly every hit looks different.
/// Vertices are (x, y, -up) in metres.
/// </summary>
internal sealed class SplatMesh
{
    /// <summary>
    /// Parallel buffers: AddV appends to _v, _uv and _n together, so index i names the same vertex
    /// in all three. _t holds three indices per triangle into them.
    /// </summary>
    private readonly List<V3> _v = new List<V3>(512);
    private readonly List<V2> _uv = new List<V2>(512);
    private readonly List<V3> _n = new List<V3>(512);
    private readonly List<int> _t = new List<int>(2048);

    // Texture atlas cells: round blobs and streaks.
    private static readonly RectM Disc = BloodTextures.CellRect(BloodTextures.CellDisc);
    /// <summary>
    /// Blob maps every fan into Disc, and Drip spreads each streak across Line's width.
    /// </summary>
    private static readonly RectM Line = BloodTextures.CellRect(BloodTextures.CellLine);

    public int VertexCount => _v.Count;

    /// <summary>
    /// These return the live lists, not copies, so their contents change on the next build or
    /// Clear.
    /// </summary>
    public List<V3> Verts => _v;
    public List<V3> Normals => _n;
    public List<V2> Uvs => _uv;
    public List<int> Tris => _t;

    /// <summary>
    /// Radius multiplier around a closed curve: a sum of random sine harmonics plus optional
    /// rippled scallops along the rim.
    /// </summary>
    private struct Harmonics
    {
        private float[] _amp, _phase;
        private int _k0;
        private int _scallopK;
        private float _scallopAmp, _scallopPhase;

        /// <summary>
        /// Make(3, 9, 0.07, ...) gives seven harmonics at frequencies 3 to 9. Each amplitude is a
        /// random 0.3-1 share of amp divided by √(1 + i), so the first reaches 0.07 and the fourth
        /// 0.035. The frequencies are whole numbers, so the curve always closes at 2π.
        /// </summary>
        public static Harmonics Make(int k0, int k1, float amp, int scallopK, float scallopAmp)
        {
            // Always build through Make, because Eval reads _amp.Length and a default struct has
            // null arrays.
            var h = new Harmonics { _k0 = k0, _amp = new float[k1 - k0 + 1], _phase = new float[k1 - k0 + 1],
                _scallopK = scallopK, _scallopAmp = scallopAmp, _scallopPhase = Rng.value * 6.283f };
            for (int i = 0; i < h._amp.Length; i++)
            {
                h._amp[i] = Rng.Range(0.3f, 1f) * amp / MathfM.Sqrt(1 + i);
                h._phase[i] = Rng.value * 6.283f;
            }

            return h;
        }

        public float Eval(float th)
        {
            float r = 1f;
            // Starts at 1 so the result scales a base radius rather than replacing it.
            for (int i = 0; i < _amp.Length; i++) r += _amp[i] * MathfM.Sin((_k0 + i) * th + _phase[i]);
            // soft ripple scallops around the rim
            if (_scallopK > 0) r += _scallopAmp * MathfM.Abs(MathfM.Sin(_scallopK * th * 0.5f + _scallopPhase));
            // The absolute value means scallops only push the rim outward. Halving the angle gives
            // scallopK bumps per turn that still meet smoothly at 2π, even for an odd count.
            return r;
        }
    }

    public void Clear()
    {
        _v.Clear();
        _uv.Clear();
        _n.Clear();
        _t.Clear();
    }

    /// <summary>
    /// Flung splat: a noisy elliptical core with a tail along the travel axis, a ring of
    /// elongated lobes ahead of it and scattered fragments beyond.
    /// r0 = base radius (m), elong = main-axis stretch (1 = round).
    /// </summary>
    public void Splat(float r0, float elong, float speed)
    {
        // Clamping first keeps a × b = r0², so the core always covers the area of a circle of
        // radius r0. For example, elong 4 gives a = 2r0 and b = 0.5r0.
        elong = MathfM.Clamp(elong, 1f, 4.5f);
        float a = r0 * MathfM.Sqrt(elong);
        float b = r0 / MathfM.Sqrt(elong);
        // There is no tail at elong 1.15 or below. Elong 2 gives 0.595 × r0 of extra reach, and
        // elong 4 hits the 1.6 cap.
        float tail = MathfM.Clamp((elong - 1.15f) * 0.7f, 0f, 1.6f);
        // Travel runs along +y (angle π/2). The core shifts back along −y as it stretches, which
        // leaves the lobes and fragments ahead of it.
        var o = new V2(0f, -r0 * 0.15f * (elong - 1f));
        // Scallop depth grows with speed up to 0.05 at speed 6; speed 3 gives 0.025.
        Harmonics h = Harmonics.Make(3, 9, 0.07f, Rng.Range(11, 18), MathfM.Clamp01(speed / 6f) * 0.05f);
        float height = MathfM.Clamp(r0 * 0.14f, 0.0006f, 0.0026f);

        // outline of the main stain: noisy ellipse plus a tail bulge along the travel axis
        float outline(float th)
        {
            float r = Ellipse(th, MathfM.PI * 0.5f, a, b) * h.Eval(th);
            // A Gaussian bump 0.3 rad wide sits on the travel axis. It adds the full r0 × tail on
            // the axis and about 37% of that 0.3 rad off it. AngleDiff wraps the angle, so the
            // bump has no seam at 0.
            if (tail > 0f) r += r0 * tail * MathfM.Exp(-Sq(AngleDiff(th, MathfM.PI * 0.5f) / 0.3f));
            return r;
        }

        // main stain
        Blob(o, outline, MathfM.Clamp(MathfM.RoundToInt(r0 * 1600f), 14, 30), 0.12f, height);

        // ring of lobes in the travel direction
        float cone = MathfM.Lerp(MathfM.PI, 0.45f, MathfM.Clamp01((elong - 1f) / 2f));
        // Speed 1.2 or less gives no lobes, and speed 5 gives 2 to 7. Cone spans π for a round hit
        // and narrows to 0.45 rad from elong 3 up; it sets how widely lobes and fragments fan out.
        int ring = MathfM.Clamp(MathfM.FloorToInt((speed - 1.2f) * 1.6f * Rng.Range(0.4f, 1.2f)), 0, 10);
        for (int i = 0; i < ring; i++)
        {
            float th = MathfM.PI * 0.5f + Gauss() * cone * 0.6f;
            var dir = new V2(MathfM.Cos(th), MathfM.Sin(th));
            // Starting at 85% of the outline radius makes each lobe overlap the core, so no gap
            // shows between them.
            float bodyR = outline(th) * 0.85f;
            float gap = r0 * Rng.Range(0.5f, 1.7f) * (0.6f + speed * 0.15f);
            float ringR = r0 * Rng.Range(0.1f, 0.22f);
            // Centred half a gap out with half-length gap/2 along its own angle, the lobe spans
            // from the core rim to bodyR + gap.
            var c = o + dir * (bodyR + gap * 0.5f);
            NoisyEllipse(c, th, gap * 0.5f, ringR, 0.06f, 8, height * 0.45f);
            if (Rng.value < 0.75f)
            {
                float reach = ringR * Rng.Range(1f, 1.8f) * MathfM.Sqrt(elong) * 0.8f;
                NoisyEllipse(o + dir * (bodyR + gap + ringR * 1.4f), th, reach, ringR * Rng.Range(0.9f, 1.5f), 0.08f, 7, height * 0.6f);
            }
        }

        // compact fragments trailing the axis
        int fragments = MathfM.Clamp(MathfM.FloorToInt(Rng.value * (2f + speed * 2.4f)), 0, 16);
        // Fragments start beyond the stain's reach along its long axis, or beyond its half-width b
        // if that is larger.
        float tailReach = MathfM.Max(a + tail * r0, b);
        for (int i = 0; i < fragments; i++)
        {
            float th = MathfM.PI * 0.5f + Gauss() * cone;
            var dir = new V2(MathfM.Cos(th), MathfM.Sin(th));
            // Raising the random value to the power 1.6 crowds fragments near the stain, and
            // faster hits push them farther out.
            float d = tailReach + r0 * (0.25f + MathfM.Pow(Rng.value, 1.6f) * (1.2f + speed * 0.5f));
            float tr = r0 * Rng.Range(0.05f, 0.22f);
            float tw = MathfM.Sqrt(elong);
            // Fragments stay stretched along +y rather than along their own angle. Ones under 3 mm
            // use 6 segments to save vertices.
            NoisyEllipse(o + dir * d, MathfM.PI * 0.5f, tr * tw, tr, 0.1f, tr < 0.003f ? 6 : 8,
                 MathfM.Min(height * 0.5f, tr * 0.5f));
        }
    }

    /// <summary>
    /// Speck of blood flung against something: a small noisy ellipse stretched along the travel axis.
    /// </summary>
    public void Speck(float r, float elong)
    {
        // Uses the same area-preserving stretch as Splat, capped at 3.
        elong = MathfM.Clamp(elong, 1f, 3f);
        NoisyEllipse(V2.zero, MathfM.PI * 0.5f, r * MathfM.Sqrt(elong), r / MathfM.Sqrt(elong), 0.12f, 7, MathfM.Clamp(r * 0.25f, 0.0003f, 0.001f));
    }

    /// <summary>
    /// Settled puddle: lobed body like a splat, but no directional streaks.
    /// Lobes spread in random directions so dead bodies leave messy pools.
    /// </summary>
    public void Pool(float depth = 0.0028f)
    {
        // Pool takes no radius: the outline is built around 0.9 units plus up to 0.22 per lobe,
        // and depth is its only absolute size.
        Harmonics h = Harmonics.Make(2, 6, 0.06f, Rng.Range(7, 12), 0.015f);
        // Each of the Rng.Range(1, 4) lobes is a bump on the outline at a random angle, lw radians
        // wide and lh high.
        int lobes = Rng.Range(1, 4);
        float[] la = new float[lobes], lw = new float[lobes], lh = new float[lobes];
        for (int i = 0; i < lobes; i++)
        {
            la[i] = Rng.value * MathfM.PI * 2f;
            lw[i] = Rng.Range(0.35f, 0.8f);
            lh[i] = Rng.Range(0.08f, 0.22f);
        }
        Blob(V2.zero, (float th) =>
        {
            float r = 0.9f * h.Eval(th);
            for (int i = 0; i < lobes; i++) r += lh[i] * MathfM.Exp(-Sq(AngleDiff(th, la[i]) / lw[i]));
            return r;
        }, 36, 0.06f, depth);
    }

    /// <summary>
    /// Signed wrap-around difference in (−π, π]. For example, a = 0.1 and b = 6.2 give 0.183
    /// instead of −6.1.
    /// </summary>
    private static float AngleDiff(float a, float b) => MathfM.Repeat(a - b + MathfM.PI, MathfM.PI * 2f) - MathfM.PI;

    /// <summary>
    /// A streak running down a wall with wobbling width and a slightly wavy path, ending in a rounded bead.
    /// Uses the streak cell of the atlas.
    /// </summary>
    public void Drip(float length, float width, float seed)
    {
        const float seg = 0.008f;
        // One ring every 8 mm plus the end: length 0.1 gives 14 rings, the last clamped to exactly
        // 0.1. Very short drips still get two rings, so at least one segment forms.
        int rings = MathfM.Max(2, MathfM.CeilToInt(length / seg) + 1);
        // Indices are offset from baseV because the drip appends after whatever the buffers
        // already hold.
        int baseV = _v.Count;
        V2 prev = V2.zero;

        for (int i = 0; i < rings; i++)
        {
            // a centre line plus gentle noise gives the drip a slightly wavy, organic path
            float f = MathfM.Min(i * seg, length);
            // Two Perlin octaves keyed by the seed give about ±6 mm of slow sway and ±1 mm of fine
            // jitter. The +3 and +7 seed offsets keep the width and sway noise from matching.
            float center = (MathfM.PerlinNoise(seed, f * 6f) - 0.5f) * 0.012f
                         + (MathfM.PerlinNoise(seed + 7f, f * 25f) - 0.5f) * 0.002f;
            var c = new V2(center, -f);
            // The first ring has no predecessor, so it points straight down.
            V2 dir = i == 0 ? V2.down : (c - prev).normalized;
            var perp = new V2(-dir.y, dir.x);
            // width wobbles along the streak and narrows right at its start
            float w = width * (0.8f + 0.35f * MathfM.PerlinNoise(seed + 3f, f * 9f)) * MathfM.Lerp(0.55f, 1f, MathfM.Clamp01(f / 0.015f));
            // Each ring has three vertices: flat left and right edges and a centre raised by
            // flankH. Because layerH/flankH is fixed near 3.67, the flank normals tilt the same at
            // every width.
            float layerH = w * 0.5f / 0.62f;
            // flank normals tilt outward so the streak shades like a rounded tube
            float flankH = w * 0.22f;
            var nL = new V3(-perp.x, -perp.y, -layerH / flankH * 0.25f).normalized;
            var nR = new V3(perp.x, perp.y, -layerH / flankH * 0.25f).normalized;
            // Every ring uses one v value and maps across Line from xMin to xMax, so the texture
            // runs across the streak rather than along it.
            AddV(c - perp * layerH, new V2(Line.xMin, Line.center.y), 0f, FlipZ(nL));
            AddV(c, new V2(Line.center.x, Line.center.y), flankH, V3.back);
            AddV(c + perp * layerH, new V2(Line.xMax, Line.center.y), 0f, FlipZ(nR));
            if (i > 0)
            {
                // a and b are the first vertex of the previous and current ring; the two quads
                // fill the left and right halves between them.
                int a = baseV + (i - 1) * 3, b = baseV + i * 3;
                Quad(a, a + 1, b, b + 1);
                Quad(a + 1, a + 2, b + 1, b + 2);
            }
            prev = c;
        }

        // rounded bead at the tip
        float dr = width * 0.78f;
        // The bead sits a quarter of its radius past the last ring, so it overlaps the end of the
        // streak.
        NoisyEllipse(prev + new V2(0f, -dr * 0.25f), MathfM.PI * 0.5f, dr * 1.15f, dr, 0.05f, 12, dr * 0.45f);
    }

    /// <summary>Noisy ellipse rotated by rot, with half-axes along and across.</summary>
    private void NoisyEllipse(V2 c, float rot, float along, float across, float noise, int segs, float height)
    {
        Harmonics h = Harmonics.Make(2, 5, noise, 0, 0f);
        Blob(c, (float th) => Ellipse(th, rot, along, across) * h.Eval(th), segs, 0.12f, height);
    }

    /// <summary>
    /// Fan around a centre vertex standing `height` above the surface, with a raised inner lip ring
    /// and a feathered outer ring lying on the surface.
    /// </summary>
    private void Blob(V2 c, System.Func<float, float> radius, int segs, float featherScale, float height)
    {
        // Vertex layout: the centre sits at origin, then each step adds a raised lip vertex at
        // origin + 1 + 2i and a flat outer vertex right after it.
        int origin = _v.Count;
        V2 s = Disc.center;
        float rx = Disc.width * 0.5f, ry = Disc.height * 0.5f;
        AddV(c, s, height, V3.back);
        for (int i = 0; i < segs; i++)
        {
            float th = i * MathfM.PI * 2f / segs;
            var dir = new V2(MathfM.Cos(th), MathfM.Sin(th));
            // Floored at 0.5 mm so an outline function that dips to zero or below still yields a
            // usable fan.
            float r = MathfM.Max(radius(th), 0.0005f);
            // For example, r = 0.01 with featherScale 0.12 gives 0.0032, which is under the 0.0045
            // cap.
            float feather = MathfM.Clamp(0.002f + r * featherScale, 0.0008f, r * 0.45f);
            // The UVs depend only on angle, so the disc art stretches to fit any outline shape.
            var edge = new V2(dir.x * rx, dir.y * ry);
            // raised lip: rim normals tilt outward with the lip's slope
            float lh = MathfM.Min(height * 0.85f, r * 0.3f);
            // Lip normals tilt further the higher the lip is relative to its radius. The 1e-4
            // floor avoids a divide by zero.
            V3 nf = FlipZ(new V3(dir.x * lh / MathfM.Max(r - feather, 1e-4f) * 2.5f,
                                 dir.y * lh / MathfM.Max(r - feather, 1e-4f) * 2.5f, -1f).normalized);
            V3 nu = FlipZ(new V3(dir.x * 0.85f, dir.y * 0.85f, -1f).normalized);
            AddV(c + dir * (r - feather * 0.6f), s + edge * 0.8f, lh, nf);
            AddV(c + dir * (r + feather * 0.4f), s + edge, 0f, nu);
        }

        for (int i = 0; i < segs; i++)
        {
            int n = (i + 1) % segs;
            int o0 = origin + 1 + i * 2, o1 = o0 + 1, n0 = origin + 1 + n * 2, n1 = n0 + 1;
            Tri(origin, o0, n0);
            Quad(o0, o1, n0, n1);
        }
    }

    private void AddV(V2 p, V2 uv, float up, V3 normal)
    {
        // Height is stored as negative z, the same side that the FlipZ normals face.
        _v.Add(new V3(p.x, p.y, -up));
        _uv.Add(uv);
        _n.Add(normal);
    }

    /// <summary>Normal with its z forced to be non-positive, i.e. pointing away from the surface.</summary>
    private static V3 FlipZ(V3 n) => new V3(n.x, n.y, -MathfM.Abs(n.z));

    /// <summary>
    /// Adds a triangle wound by the sign of its 2D cross product so all faces point the same way.
    /// With double-sided stains both windings are added.
    /// </summary>
    private void Tri(int a, int b, int c)
    {
        V3 va = _v[a], vb = _v[b], vc = _v[c];
        // Triangles with cross ≤ 0, degenerate ones included, keep their order; the rest are
        // swapped, so every face shares one facing.
        float cross = (vb.x - va.x) * (vc.y - va.y) - (vb.y - va.y) * (vc.x - va.x);
        // Read for every triangle, so Settings.Init must have run before any shape is built.
        if (Settings.DoubleSidedStains.Value)
        {
            _t.Add(a); _t.Add(b); _t.Add(c);
            _t.Add(a); _t.Add(c); _t.Add(b);
        }
        else if (cross <= 0f)
        {
            _t.Add(a); _t.Add(b); _t.Add(c);
        }
        else
        {
            _t.Add(a); _t.Add(c); _t.Add(b);
        }
    }

    /// <summary>Two triangles between rings a0-a1 and b0-b1.</summary>
    private void Quad(int a0, int a1, int b0, int b1)
    {
        Tri(a0, a1, b1);
        Tri(a0, b1, b0);
    }

    public void Apply(Mesh m, Col col)
    {
        int count = _v.Count;
        var v = new Il2CppStructArray<Vector3>(count);
        var n = new Il2CppStructArray<Vector3>(count);
        var uv = new Il2CppStructArray<Vector2>(count);
        var cols = new Il2CppStructArray<Color>(count);
        for (int i = 0; i < count; i++)
        {
            v[i] = _v[i];
            n[i] = _n[i];
            uv[i] = _uv[i];
            cols[i] = col;
        }

        var tris = new Il2CppStructArray<int>(_t.Count);
        for (int i = 0; i < _t.Count; i++) tris[i] = _t[i];

        // Clearing first, and setting vertices before triangles, stops Unity from checking the new
        // indices against the old vertex count.
        m.Clear();
        m.vertices = v;
        m.normals = n;
        m.uv = uv;
        m.colors = cols;
        m.triangles = tris;
        m.RecalculateBounds();
    }

    private static float Ellipse(float th, float rot, float along, float across)
    {
        float t = th - rot;
        float c = MathfM.Cos(t), s = MathfM.Sin(t);
        // Polar radius of an ellipse rotated by rot: th = rot gives along, and th = rot + π/2
        // gives across.
        return along * across / MathfM.Sqrt(Sq(across * c) + Sq(along * s));
    }

    private static float Sq(float x) => x * x;

    private static float Gauss()
    {
        // Box–Muller transform. Flooring u1 at 1e-5 keeps zero out of Log and caps results near
        // ±4.8.
        float u1 = MathfM.Max(1e-5f, Rng.value), u2 = Rng.value;
        return MathfM.Sqrt(-2f * MathfM.Log(u1)) * MathfM.Cos(MathfM.PI * 2f * u2);
    }
}
