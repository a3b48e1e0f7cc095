/*
 * Tracks every blood decal the mod draws and moves each one through its life. Splat, Feed and Drip
 * get a Stain from Take, orient it with Place, build its mesh in the shared _build buffer and copy
 * it out with Finish. Splats with no parent skip this and go straight into _baked as world-space
 * geometry. Tick runs once per frame: it resets the per-frame splat budget, fades and expires
 * stains, grows pools and drips, and bakes settled unparented stains into _baked before returning
 * their objects to _free. _active, _baked and the MaxStains setting together bound the total, and
 * every placement path shares _layer to stagger surface offsets.
 */
namespace BetterBlood;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using UnityEngine.Rendering;

using Col = global::BetterBlood.FastMath.Col;
using MathfM = global::BetterBlood.FastMath.MathfM;
using V2 = global::BetterBlood.FastMath.V2;
using V3 = global::BetterBlood.FastMath.V3;

/// <summary>
/// Owns every decal. Splats are a bounded pool; drips are integrated and built analytically while live. Settled stains are batched into material/root buckets: submission stops scaling with visit count, while expected per-frame gore work stays independent of map total.
/// </summary>
internal sealed class StainManager
{
    /// <summary>
    /// _active holds every stain that has a live GameObject.
    /// </summary>
    private readonly List<Stain> _active = new();
    private readonly List<V3> _wv = new(256), _wn = new(256);   // world-baking scratch
    /// <summary>
    /// _recent is a ring of the last 96 stored splats, which StoreSplat uses to drop
    /// near-duplicates; _recentNext is the next slot to overwrite.
    /// </summary>
    private readonly Recent[] _recent = new Recent[96];
    private int _recentNext;
    /// <summary>
    /// Counts splats stored since the last Tick; StoreSplat stops at 48, or at 24 for specks.
    /// </summary>
    private int _newThisFrame;
    private const int NewPerFrame = 48;
    /// <summary>
    /// Released stains keep their inactive GameObject here so Take can reuse it.
    /// </summary>
    private readonly Stack<Stain> _free = new();
    /// <summary>
    /// Every entry is also in _active; Take and Release remove pools from both lists.
    /// </summary>
    private readonly List<Stain> _pools = new();   // active pools, for incremental feeding
    private const int MaxLiveDrips = 60;
    private readonly SplatMesh _build = new();
    private readonly StainBatches _baked = new();

    /// <summary>
    /// Includes baked stains, so this is the figure compared against MaxStains.
    /// </summary>
    public int Count => _active.Count + _baked.Count;
    public string Describe() => $"stains: {_active.Count} live (moving/spreading), {_baked.Describe()}";

    private GameObject? _root;
    /// <summary>
    /// The holder object is created lazily, so the first use after Clear builds a fresh one.
    /// </summary>
    private Transform Root => _root != null ? _root.transform : (_root = new GameObject("MadnessBlood_Stains")).transform;
    private int _layer;   // each new decal sits 0.12 mm further out, so nothing z-fights

    /// <summary>
    /// One remembered splat: position, normal, radius, colour key and the Time.time it was stored.
    /// </summary>
    private struct Recent
    {
        public V3 P;
        public V3 N;
        public float R;
        public int Key;
        public float T;
    }

    // -------- lifecycle --------

    public void Clear()
    {
        // Destroys live and pooled objects with their meshes, empties every list and the batches,
        // then destroys the root.
        foreach (var s in _active)
        {
            if (s.Go != null)
            {
                UnityEngine.Object.Destroy(s.Go);
            }
            if (s.Mesh != null)
            {
                UnityEngine.Object.Destroy(s.Mesh);
            }
        }

        foreach (var s in _free)
        {
            if (s.Go != null)
            {
                UnityEngine.Object.Destroy(s.Go);
            }
            if (s.Mesh != null)
            {
                UnityEngine.Object.Destroy(s.Mesh);
            }
        }

        _active.Clear(); _free.Clear(); _pools.Clear();
        _baked.Clear();
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }

        // The field is nulled at once because Destroy only takes effect at the end of the frame,
        // and Root would otherwise hand back the dying object.
        _root = null;
    }

    /// <summary>After a material rebuild: puts every stain on the current materials.</summary>
    public void RefreshMaterials()
    {
        // Live stains get their colour's material, or the default if there is none; pooled ones
        // are reset to the default, since Place picks the colour material again on reuse.
        foreach (var s in _active)
        {
            if (s.Renderer == null)
            {
                continue;
            }

            var m = BloodMaterials.StainFor(s.Color) ?? BloodMaterials.StainMat;
            if (m != null)
            {
                s.Renderer.sharedMaterial = m;
            }
        }

        foreach (var s in _free)
        {
            if (s.Renderer != null && BloodMaterials.StainMat != null)
            {
                s.Renderer.sharedMaterial = BloodMaterials.StainMat;
            }
        }

        _baked.RefreshMaterials();
    }

    // -------- splats --------

    public Stain? Splat(V3 point, V3 normal, V3 tangentDir, float radius, float elong, float speed,
        Transform parent, float light, Col color)
    {
        // An unparented splat is not kept as a live object: it is baked straight into world
        // geometry and the call returns null.
        int colorKey = BloodTextures.Key(color);
        if (parent == null)
        {
            return StoreSplat(point, normal, tangentDir, radius, elong, speed, light, color, colorKey);
        }

        // a sprayer pumps one hit per frame from nearly the same point and the same direction. Extend the newest splat of this colour instead of carpeting the surface in overlapping blobs.
        for (int i = _active.Count - 1; i >= 0 && i >= _active.Count - 40; i--)
        {
            var s = _active[i];
            if (s.Kind != StainKind.Splat || s.Parented || parent != null || s.ColorKey != colorKey) continue;
            if (V3.Dot(s.Normal, normal) < 0.9f) continue;

            float reach = s.Radius * s.Scale * 0.5f;
            if ((s.Point - point).sqrMagnitude >= reach * reach) continue;
            if (s.Scale >= 1.8f || radius > s.Radius) continue;

            s.Scale = MathfM.Min(s.Scale * (1f + 0.25f * radius / MathfM.Max(s.Radius, 0.001f)), 1.8f);
            s.T!.localScale = new Vector3(s.Scale, s.Scale, 1f);
            return s;
        }

        // Parented splats stay live so they follow their moving parent.
        var stain = Take();
        stain.Kind = StainKind.Splat;
        stain.Point = point; stain.Normal = normal;
        stain.Radius = radius; stain.Stretch = elong; stain.Scale = 1f;
        stain.Parented = parent != null;

        // Kind must be set before Place, because OffsetFor reads it to choose the surface offset.
        Place(stain, parent, point, normal, tangentDir, light, color);

        // Tiny hits (radius < 8 mm) collapse into a speck blob so they
        // don't read as discrete triangles.
        _build.Clear();
        if (radius < 0.008f) _build.Speck(radius, elong);
        else _build.Splat(radius, elong, speed);
        Finish(stain);
        stain.T!.localScale = Vector3.one;     // radius lives in the mesh; the transform scale is for the settle-grow
        return stain;
    }

    /// <summary>Hot path. No Unity component or mesh object is created for settled stains.</summary>
    private Stain? StoreSplat(V3 point, V3 normal, V3 tangentDir, float radius, float elong, float speed,
        float light, Col color, int colorKey)
    {
        // Specks get half the per-frame budget: 24 against 48.
        bool speck = radius < 0.008f;
        if (_newThisFrame >= (speck ? 24 : NewPerFrame)) return null;

        float now = Time.time;
        // A new splat is skipped when a recent one matches it on colour, is under 3 s old and at
        // least as large, lies within about 0.55 of its own radius (the square root of 0.3), and
        // faces within roughly 25 degrees (dot ≥ 0.9).
        for (int i = 0; i < _recent.Length; i++)
        {
            ref var r = ref _recent[i];
            if (r.Key != colorKey || now - r.T > 3f || r.R < radius) continue;
            var d = r.P - point;
            if (d.sqrMagnitude > r.R * r.R * 0.3f) continue;
            if (V3.Dot(r.N, normal) < 0.9f) continue;
            return null;
        }

        _build.Clear();
        if (speck) _build.Speck(radius, elong);
        else _build.Splat(radius, elong, speed);

        // Builds a frame with forward pointing into the surface and up along the tangent, with any
        // forward part removed from up; a zero or parallel tangent falls back to a cross product
        // with a world axis that points away from the normal.
        V3 forward = -normal;
        V3 up = tangentDir;
        if (up.sqrMagnitude < 0.0001f) up = V3.Cross(normal, V3.right);
        up -= forward * V3.Dot(up, forward);
        up = up.normalized;
        if (up.sqrMagnitude < 0.5f)
        {
            up = V3.Cross(normal, MathfM.Abs(normal.y) < 0.9f ? V3.up : V3.right).normalized;
        }
        V3 right = V3.Cross(up, forward);
        // Shares the _layer counter with OffsetFor, so baked splats and live decals use the same
        // 12-step stagger; at layer 11 the lift is 0.0035 + 11 × 0.00012 = 0.00482 m.
        _layer = (_layer + 1) % 12;
        V3 origin = point + normal * (0.0035f + _layer * 0.00012f);
        var lv = _build.Verts; var ln = _build.Normals;
        _wv.Clear(); _wn.Clear();
        // Moves the local mesh into world space by hand, since a baked splat has no transform.
        for (int i = 0; i < lv.Count; i++)
        {
            V3 v = lv[i], n = ln[i];
            _wv.Add(origin + right * v.x + up * v.y + forward * v.z);
            _wn.Add(right * n.x + up * n.y + forward * n.z);
        }

        // Only full splats evict baked stains to make room; specks are bounded on their own by
        // TrimSpecks right after they are added.
        if (!speck) MakeRoom();
        // If the batches refuse the geometry, the splat is neither counted nor remembered.
        if (!_baked.Add(_wv, _wn, _build.Uvs, _build.Tris, color, colorKey, light, speck, Root))
        {
            return null;
        }
        if (speck) _baked.TrimSpecks(MathfM.Max(16, Settings.MaxStains.Value));
        _newThisFrame++;
        _recent[_recentNext] = new Recent { P = point, N = normal, R = radius, Key = colorKey, T = now };
        _recentNext = (_recentNext + 1) % _recent.Length;
        // Always null: the caller gets no Stain for a baked splat.
        return null;
    }

    /// <summary>Evicts the oldest baked stains until the total is under the cap.</summary>
    private void MakeRoom()
    {
        // The floor of 16 keeps a tiny setting usable; the loop also stops when EvictOldest
        // reports nothing left, so live stains alone can stay at or above the cap.
        int max = MathfM.Max(16, Settings.MaxStains.Value);
        while (_active.Count + _baked.Count >= max && _baked.EvictOldest()) { }
    }

    /// <summary>Converts a live LOCAL-mesh decal into baked geometry and reports success. Drips that still need animation stay live.</summary>
    private bool BakeLive(Stain s)
    {
        // Fails for a stain with no captured mesh: Take nulls LocalV, and only Finish fills it
        // again.
        if (s.LocalV == null || s.LocalV.Length == 0 || s.T == null) return false;
        var m = s.T.localToWorldMatrix;
        // The columns of localToWorldMatrix are the transform's scaled axes and its position.
        V3 right = new(m.m00, m.m10, m.m20), up = new(m.m01, m.m11, m.m21), fwd = new(m.m02, m.m12, m.m22);
        V3 origin = new(m.m03, m.m13, m.m23);
        // inverse-transpose normal transform, in case the parent ever carries scale
        V3 nx = right / MathfM.Max(right.sqrMagnitude, 1e-12f);
        V3 ny = up / MathfM.Max(up.sqrMagnitude, 1e-12f);
        V3 nz = fwd / MathfM.Max(fwd.sqrMagnitude, 1e-12f);
        _wv.Clear(); _wn.Clear();
        // UVs and triangles are copied into fresh lists that are handed to the batch.
        var uvList = new List<V2>(s.LocalUV!.Length);
        var triList = new List<int>(s.LocalT!);
        for (int i = 0; i < s.LocalV.Length; i++)
        {
            V3 v = s.LocalV[i], n = s.LocalN![i];
            _wv.Add(origin + right * v.x + up * v.y + fwd * v.z);
            _wn.Add((nx * n.x + ny * n.y + nz * n.z).normalized);
            uvList.Add(s.LocalUV[i]);
        }
        MakeRoom();
        // On success Tick releases the live object; on failure the stain stays live and is tried
        // again next frame.
        return _baked.Add(_wv, _wn, uvList, triList, s.Color, s.ColorKey, s.Light, false, Root);
    }

    // -------- sources --------

    /// <summary>Per-frame continuous contribution from a source reporting <paramref name="units"/>.</summary>
    public void Feed(V3 point, V3 normal, float units, float light, Col color)
    {
        int colorKey = BloodTextures.Key(color);
        // Each call adds units × 0.0022 × PoolGrowth of area; with both at 1, a new pool targets
        // sqrt(0.0022/π) ≈ 0.026 m.
        float add = units * 0.0022f * Settings.PoolGrowth.Value;
        Stain? best = null; float bd = float.MaxValue;
        // Picks the nearest pool of the same colour whose normal is within about 32 degrees (dot
        // 0.85), that lies within 6 cm of the point along its normal, and whose centre is within
        // 1.05 × target radius + 4 cm; a 0.1 m pool accepts points up to 0.145 m away.
        foreach (var s in _pools)
        {
            if (V3.Dot(s.Normal, normal) < 0.85f || s.ColorKey != colorKey) continue;
            var d = point - s.Point;
            if (MathfM.Abs(V3.Dot(d, s.Normal)) > 0.06f) continue;
            float pd = d.magnitude;
            if (pd < s.TargetRadius * 1.05f + 0.04f && pd < bd) { best = s; bd = pd; }
        }

        if (best != null)
        {
            best.Area += add;
            // The centre drifts 4 % toward each feed point, so a source that moves slowly drags
            // its pool along.
            best.Point = V3.Lerp(best.Point, point, 0.04f);
            // The target radius treats the area as a disc and is capped at MaxRadius, which
            // TickPool may also lower to the surface edge.
            best.TargetRadius = MathfM.Min(MathfM.Sqrt(best.Area / Mathf.PI), best.MaxRadius);
            best.Born = Time.time;   // a living source keeps it alive
            return;
        }

        // hard cap on live ground pools. Past it the oldest one is retired.
        if (_pools.Count >= MathfM.Clamp(Settings.MaxStains.Value / 4, 8, 150))
        {
            RecycleOldestPool();
        }

        var stain = Take();
        stain.Kind = StainKind.Pool;
        stain.Point = point; stain.Normal = normal; stain.Parented = false;
        stain.Area = add; stain.Radius = 0.01f;
        stain.TargetRadius = MathfM.Sqrt(add / Mathf.PI);
        stain.CheckedRadius = 0f;
        // Each pool gets its own limit, between 0.75 and 1.1 times the setting.
        stain.MaxRadius = Settings.PoolMaxRadius.Value * FastMath.Rng.Range(0.75f, 1.1f);

        // A random tangent in the surface plane turns each pool mesh, so pools don't all share one
        // orientation.
        V3 tangent = V3.ProjectOnPlane(FastMath.Rng.onUnitSphere, normal);
        Place(stain, null, point, normal, tangent, light, color);
        _build.Clear();
        _build.Pool(0.0028f);      // real pools start at 2.8 mm so the edge ring survives the start of the grow
        Finish(stain);
        // The pool mesh is built once and sized through the transform's x/y scale, which TickPool
        // updates as Radius moves.
        stain.T!.localScale = new Vector3(stain.Radius, stain.Radius, 1f);
        _pools.Add(stain);
    }

    public void Drip(V3 top, V3 normal, float width, float maxLength, float light, Col color)
    {
        // The projected vector has squared length 1 − n.y², so a value under 0.01 means a surface
        // within about 6 degrees of horizontal, floor or ceiling; such surfaces get no drip.
        V3 down = V3.ProjectOnPlane(V3.down, normal);
        if (down.sqrMagnitude < 0.01f) return;         // under an overhang: run along it, don't hang off it

        int liveDrips = 0;
        // Counts running drips by scanning all live stains, and refuses a new one once 60 are
        // running.
        for (int i = 0; i < _active.Count; i++)
        {
            if (_active[i].Kind == StainKind.Drip && !_active[i].Done) liveDrips++;
        }

        if (liveDrips >= MaxLiveDrips) return;
        down = down.normalized;

        var s = Take();
        s.Kind = StainKind.Drip;
        s.Point = top; s.Normal = normal; s.Down = down;
        s.Width = width; s.Length = 0.005f;            // a stain 5 mm long the moment it appears, then punctuated growth
        s.MaxLength = maxLength;
        // Rate scales the growth speed in TickDrip; Seed goes to the mesh builder on every
        // rebuild, so a drip is always rebuilt with the same seed.
        s.Rate = FastMath.Rng.Range(0.6f, 1.3f);
        s.Done = false; s.NextEdgeCheck = 0f; s.Parented = false;
        s.Seed = FastMath.Rng.value * 1000f;

        Place(s, null, top, normal, -down, light, color);
        s.T!.localScale = Vector3.one;                 // geometry carries the scale
        BuildDrip(s);
    }

    // -------- lifecycle tick --------

    public void Tick(float dt, Action<V3, float, Col> dropFromEdge, Action<V3, V3, Col> reachedFloor)
    {
        float now = Time.time;
        float life = Settings.StainLifetime.Value;
        _newThisFrame = 0;                      // the per-frame splat budget resets here

        // Walks backwards because Release and RemoveAt take out the current index.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var s = _active[i];
            if (s.Parented && s.Go == null)   // parent died and took the decal with it; its mesh goes too
            {
                if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
                _active.RemoveAt(i); continue;
            }

            // age → fade → convert
            if (life > 0f)
            {
                // In the last 4 s of life, alpha falls linearly to 0: with a 60 s lifetime, age 58
                // gives (60 − 58)/4 = 0.5; a lifetime of 0 or less turns aging off.
                float age = now - s.Born;
                if (age > life) { Release(s, i); continue; }
                float a = MathfM.Clamp01((life - age) / 4f);
                SetAlpha(s, a);
            }

            switch (s.Kind)
            {
                case StainKind.Pool: TickPool(s, dt); break;
                case StainKind.Drip when !s.Done: TickDrip(s, dt, now, dropFromEdge, reachedFloor); break;
            }

            // retire settled decals from the dynamic object count. This runs even when the lifetime slider is Forever.
            if (!s.Parented && Settled(s, now) && BakeLive(s)) Release(s, i);
        }

        // Baked stains are aged by the batches with the same lifetime.
        _baked.Tick(life);
    }

    private bool Settled(Stain s, float now)
    {
        switch (s.Kind)
        {
            case StainKind.Splat:
                // Splats count as settled 2 s after Take.
                return now - s.Born > 2f;
            case StainKind.Drip:
                // Retire a drip only once it has stopped, its visible tip is built, and a short motionless grace period has passed.
                if (!s.Done) return false;
                if (s.DoneAt <= 0f) { s.DoneAt = now; return false; }
                // Rebuilds the mesh if growth since the last 4 mm rebuild was never shown, so the
                // baked copy has the full length.
                if (s.BuiltLength < s.Length) BuildDrip(s);
                return now - s.DoneAt > 0.5f;
            case StainKind.Pool:
                // Feed resets Born, so a pool that is still being fed never settles; it bakes 15 s
                // after its last feed, once it is within 1 mm of its target.
                return now - s.Born > 15f && MathfM.Abs(s.Radius - s.TargetRadius) < 0.001f;
            default:
                return false;
        }
    }

    /// <summary>Keeps a pool inside its surface and eases its radius toward the target.</summary>
    private void TickPool(Stain s, float dt)
    {
        // Edge probing casts up to 24 rays, so it runs again only after TargetRadius has grown 2.5
        // cm past the last checked radius.
        if (s.TargetRadius > s.CheckedRadius + 0.025f)   // only re-probe after real growth
        {
            float allowed = EdgeLimit(s.Point, s.Normal, s.TargetRadius);
            // A clipped target never drops below the current radius, and MaxRadius is lowered too,
            // so Feed cannot push the pool past the edge.
            if (allowed < s.TargetRadius) { s.TargetRadius = MathfM.Max(allowed, s.Radius); s.MaxRadius = s.TargetRadius; }
            s.CheckedRadius = s.TargetRadius;
        }

        if (MathfM.Abs(s.Radius - s.TargetRadius) <= 0.0005f) return;
        s.Radius = MathfM.MoveTowards(s.Radius, s.TargetRadius,
            dt * MathfM.Lerp(0.02f, 0.12f, (s.TargetRadius - s.Radius) * 8f));
        // Position is set again because Feed may have moved Point.
        s.T!.position = s.Point + s.Normal * s.Offset;
        s.T.localScale = new Vector3(s.Radius, s.Radius, 1f);
    }

    /// <summary>The blood surface follows the ground instead of spreading past its edge or onto moving bodies.</summary>
    private static float EdgeLimit(V3 c, V3 n, float r)
    {
        // u and v span the surface plane; the helper axis switches to forward when the normal is
        // near vertical, so the cross product stays non-zero.
        V3 u = V3.Cross(n, MathfM.Abs(n.y) < 0.9f ? V3.up : V3.forward).normalized;
        V3 v = V3.Cross(n, u);
        float allowed = r;
        // Eight directions 45 degrees apart, each probed at 0.5, 0.75 and 1.0 of r; each probe
        // casts along −n for 10 cm from 5 cm above a point at 0.85 of that distance, skipping
        // layer 2 and triggers.
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            V3 dir = u * MathfM.Cos(a) + v * MathfM.Sin(a);
            for (float rr = r * 0.5f; rr <= r + 0.0001f; rr += r * 0.25f)
            {
                if (!Physics.Raycast(c + dir * rr * 0.85f + n * 0.05f, -n, out var hit, 0.1f,
                    ~4, QueryTriggerInteraction.Ignore) || hit.rigidbody != null)
                {
                    // A miss, or a hit on a rigidbody, caps the radius at 0.8 of the failing
                    // distance: for r = 0.2, a miss at 0.15 allows 0.12.
                    allowed = MathfM.Min(allowed, rr * 0.8f);
                    break;
                }
            }
        }

        // Never below 1 cm.
        return MathfM.Max(allowed, 0.01f);
    }

    private void TickDrip(Stain s, float dt, float now,
        Action<V3, float, Col> dropFromEdge, Action<V3, V3, Col> reachedFloor)
    {
        // noise adds small pauses so the run feels uneven. Time-continuous decay gives the same profile at 30, 60, or 144 fps.
        float n = 0.5f + MathfM.PerlinNoise(s.Point.x * 13f + now * 1.7f, s.Point.z * 13f);
        // Length closes a fraction 1 − e^(−dt·Rate·n) of the remaining distance, so two
        // half-frames give the same growth as one full frame.
        float step = (s.MaxLength - s.Length) * (1f - MathfM.Exp(-dt * s.Rate * n));
        s.Length += step;

        if (s.Length - s.BuiltLength > 0.004f) BuildDrip(s);   // regenerate every 4 mm of travel

        // The raycasts run at most every 0.08 s per drip.
        if (now >= s.NextEdgeCheck)
        {
            s.NextEdgeCheck = now + 0.08f;

            var tip = s.Point + s.Down * s.Length;

            // a floor right below the tip: the drip ends there
            if (Physics.Raycast(tip + s.Normal * 0.01f, s.Down, out var hit, 0.03f, ~4, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.6f)
            {
                // A floor is a hit within 3 cm along Down whose normal.y exceeds 0.6, a slope
                // under about 53 degrees; reachedFloor gets that hit point and normal.
                s.Done = true;
                reachedFloor(hit.point, hit.normal, s.Color);
                return;
            }

            // no surface behind the tip: it has run off an edge and falls
            if (!Physics.Raycast(tip + s.Normal * 0.03f, -s.Normal, out _, 0.07f, ~4, QueryTriggerInteraction.Ignore))
            {
                // The probe starts 3 cm out and reaches 4 cm behind the surface; a miss means the
                // tip hangs past an edge, and dropFromEdge gets a point 5 mm off the surface and a
                // size of 0.35 × Width.
                s.Done = true;
                dropFromEdge(tip + s.Normal * 0.005f, s.Width * 0.35f, s.Color);
                return;
            }
        }

        // can grow no further down
        if (s.MaxLength - s.Length < 0.004f) s.Done = true;
    }

    // -------- pool mechanics --------

    private Stain Take()
    {
        // Evict baked stains first; if still full, reuse the first live non-pool decal.
        int max = MathfM.Max(16, Settings.MaxStains.Value);
        // Baked stains are evicted first, so a live decal is taken only when no baked one is left.
        while (_active.Count + _baked.Count >= max && _baked.EvictOldest()) { }
        Stain s;
        if (_active.Count + _baked.Count >= max && _active.Count > 0)
        {
            int pick = 0;
            // Only the first 60 live stains are searched for a non-pool to take; if all of them
            // are pools, index 0 is taken and also removed from _pools.
            for (int i = 0; i < MathfM.Min(_active.Count, MaxLiveDrips); i++)
            {
                if (_active[i].Kind != StainKind.Pool) { pick = i; break; }
            }
            s = _active[pick]; _active.RemoveAt(pick);
            if (s.Kind == StainKind.Pool) _pools.Remove(s);
        }
        else if (_free.Count > 0)
        {
            s = _free.Pop();
        }
        else
        {
            s = new Stain();
        }

        // Taken and pooled stains keep their GameObject; only a brand-new Stain creates one.
        if (s.Go == null) Create(s);
        s.Go!.SetActive(true);

        // Resets per-life state; nulling LocalV stops BakeLive from baking stale geometry before
        // Finish runs.
        s.Born = Time.time; s.LastAlpha = -1f; s.DoneAt = 0f; s.BuiltLength = 0f; s.LocalV = null;
        _active.Add(s);
        return s;
    }

    private void Release(Stain s, int index)
    {
        _active.RemoveAt(index);
        if (s.Kind == StainKind.Pool) _pools.Remove(s);
        // A stain whose object was destroyed along with its parent is dropped, not pooled, and its
        // mesh goes with it.
        if (s.Go == null)
        {
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            return;
        }
        s.Go.SetActive(false);
        if (s.Parented) s.T!.SetParent(Root, false);   // detach from a ragdoll the moment we pool, so nothing outlives its bone
        _free.Push(s);
    }

    /// <summary>Retire the oldest live pool. Used when the pool cap is full and a new pool wants in.</summary>
    private void RecycleOldestPool()
    {
        if (_pools.Count == 0) return;
        Stain oldest = _pools[0];
        // Oldest means the smallest Born, which Feed refreshes, so this retires the pool fed least
        // recently.
        foreach (var p in _pools) if (p.Born < oldest.Born) oldest = p;
        int idx = _active.IndexOf(oldest);
        if (idx >= 0) Release(oldest, idx);
        else _pools.Remove(oldest);     // not active but still listed → repair the list rather than leak
    }

    // -------- construction --------

    private void Create(Stain s)
    {
        s.Go = new GameObject("BloodStain");
        s.T = s.Go.transform;
        // New objects start under Root; Place reparents them where needed.
        s.T.SetParent(Root, false);

        s.Mesh = new Mesh { name = "BloodStainQuad" };
        s.Go.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
        s.Renderer = s.Go.AddComponent<MeshRenderer>();
        s.Renderer.sharedMaterial = BloodMaterials.StainMat;
        s.Renderer.shadowCastingMode = ShadowCastingMode.Off;     // 100–500 decals must not each redraw their cast shadow
        s.Renderer.receiveShadows = true;
    }

    private void Place(Stain s, Transform? parent, V3 point, V3 normal, V3 up, float light, Col color)
    {
        s.Light = light;
        s.Color = color;
        // Colour, key and material are set again on every placement because pooled stains come
        // back carrying an earlier colour.
        s.ColorKey = BloodTextures.Key(color);

        var mat = BloodMaterials.StainFor(color) ?? BloodMaterials.StainMat;
        if (s.Renderer!.sharedMaterial != mat) s.Renderer.sharedMaterial = mat;
        s.Life = Settings.StainLifetime.Value;

        // A zero up would leave LookRotation without a valid up, so a cross product with world
        // right is used instead.
        if (up.sqrMagnitude < 0.0001f) up = V3.Cross(normal, V3.right);
        // The mesh's forward points into the surface.
        var rot = Quaternion.LookRotation(-normal, up);

        s.T!.SetParent(parent != null ? parent : Root, true);   // keep the world pose while parenting
        // OffsetFor reads Kind, so callers must set it before Place.
        s.Offset = OffsetFor(s);
        s.T.SetPositionAndRotation(point + normal * s.Offset, rot);
    }

    private void Finish(Stain s)
    {
        // Vertex colour is grey at Light with full alpha; setting LastAlpha to 1 records that, so
        // SetAlpha skips writes that change nothing.
        _build.Apply(s.Mesh!, new Col(s.Light, s.Light, s.Light, 1f));
        s.VertCount = _build.VertexCount;
        // Local copies are kept so BakeLive can rebuild world geometry after _build has been
        // reused.
        s.LocalV = _build.Verts.ToArray();
        s.LocalN = _build.Normals.ToArray();
        s.LocalUV = _build.Uvs.ToArray();
        s.LocalT = _build.Tris.ToArray();
        s.LastAlpha = 1f;
    }

    private void BuildDrip(Stain s)
    {
        _build.Clear();
        _build.Drip(s.Length, s.Width, s.Seed);
        Finish(s);
        s.BuiltLength = s.Length;
    }

    // Pools sit closest to the surface, splats next, drips furthest out;
    // every new decal also steps 0.12 mm further out than the previous one,
    // cycling over 12 layers, so neighbours don't z-fight.
    private float OffsetFor(Stain s)
    {
        _layer = (_layer + 1) % 12;
        float head = s.Kind == StainKind.Pool ? 0.0025f
            : s.Kind == StainKind.Splat ? 0.0035f : 0.0045f;
        return head + _layer * 0.00012f;
    }

    /// <summary>Fading writes the alpha into every vertex colour, so the stain fades without a separate material.</summary>
    private static void SetAlpha(Stain s, float a)
    {
        if (MathfM.Abs(a - s.LastAlpha) < 0.02f) return;    // writing 500 colour arrays a frame is the cost we're avoiding
        s.LastAlpha = a;
        // A stain with no built mesh only records the alpha.
        if (s.VertCount <= 0) return;

        // With the 0.02 step, a full fade costs about 50 colour writes per stain.
        var c = new Il2CppStructArray<Color>(s.VertCount);
        var col = new Col(s.Light, s.Light, s.Light, a);
        for (int i = 0; i < s.VertCount; i++) c[i] = col;
        s.Mesh!.colors = c;
    }
}
