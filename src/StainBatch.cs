/*
 * Merges baked stain geometry into shared dynamic meshes, keyed by colour and an 8-unit spatial
 * cell, and retires stains by age or by count. Add copies a segment into the open batch for its
 * key and queues it as a stain or a speck; EvictOldest, TrimSpecks and the ageing in Tick call
 * Kill, which turns the segment's triangles into degenerate ones and flags the batch. Tick
 * throttles both the ageing and the GPU work, compacting flagged batches before their upload. Each
 * BakedStain points back to its batch, and compaction rewrites its V0 and I0 offsets.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BetterBlood.FastMath;

namespace BetterBlood
{
    // Baked stains are written as runs of vertices into shared dynamic meshes, one per colour and
    // spatial cell. Per-vertex colour carries the tint and the fade, so any number of stains in a
    // batch share a single draw call. Batch objects are placed at the world origin, so the
    // vertices are stored in world space.
    internal sealed class StainBatch
    {
        public GameObject Go;
        public Mesh Mesh;
        public MeshRenderer Renderer;
        public Col Color;

        /// <summary>
        /// Parallel vertex arrays sized by capacity, not by use; only the first Verts entries (and
        /// the first Idx indices) are valid.
        /// </summary>
        public Il2CppStructArray<Vector3> V;
        public Il2CppStructArray<Vector3> N;
        public Il2CppStructArray<Vector2> UV;
        public Il2CppStructArray<Color> C;
        public Il2CppStructArray<int> I;

        public int Verts;
        public int Idx;
        // Vertices belonging to segments that are still alive.
        public int LiveVerts;
        /// <summary>
        /// Bounds of the vertices written since the last compaction; Kill does not shrink them,
        /// only Compact recomputes them.
        /// </summary>
        public V3 Min;
        public V3 Max;
        public bool Dirty;
        public bool NeedsCompact;
        /// <summary>
        /// Earliest Time.time at which Tick may upload this batch again.
        /// </summary>
        public float NextUpload;

        /// <summary>
        /// Segments in append order, so their V0 and I0 offsets rise along the list; Compact relies
        /// on this.
        /// </summary>
        public readonly List<BakedStain> Segs = new();
    }

    internal sealed class StainBatches
    {
        // Keeps each batch's vertex count under the 16-bit index limit.
        public const int MaxBatchVerts = 24000;
        const float CellSize = 8f;
        const MeshUpdateFlags Fast =
            MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds |
            MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers;

        /// <summary>
        /// Count and SpeckCount are live totals; Add raises them and Kill lowers them.
        /// </summary>
        public int Count { get; private set; }
        public int SpeckCount { get; private set; }
        public int BatchCount => _all.Count;

        public void Clear()
        {
            foreach (var b in _all)
            {
                if (b.Go != null) Object.Destroy(b.Go);
                if (b.Mesh != null) Object.Destroy(b.Mesh);
            }
            _all.Clear();
            _open.Clear();
            _fifo.Clear();
            _specks.Clear();
            Count = 0;
            SpeckCount = 0;
        }

        // Appends segment geometry (world space) plus its baked tint and returns false when the
        // segment is empty or bigger than one batch. New segments go into the open batch whose
        // colour and cell match the first vertex, so spatially clustered splats end up in a shared
        // mesh while scattered stains split into separate batches.
        public bool Add(
            List<V3> v, List<V3> n,
            List<V2> uv, List<int> t,
            Col color, int colorKey, float light, bool speck, Transform root)
        {
            int vn = v.Count, IN = t.Count;
            if (vn == 0 || vn > MaxBatchVerts) return false;

            V3 a = v[0];
            // The cell comes from the first vertex only, so a segment that spans cells still lands
            // whole in one batch.
            int cx = MathfM.FloorToInt(a.x / CellSize), cy = MathfM.FloorToInt(a.y / CellSize), cz = MathfM.FloorToInt(a.z / CellSize);
            // Packs 18 bits of colour key and 14 bits per cell axis into one long; negative cells
            // wrap by the mask, for example a = (-3, 10, 17) gives cx = -1 → 16383, cy = 1, cz =
            // 2.
            long key = ((long)(colorKey & 0x3FFFF) << 42) | ((long)(cx & 0x3FFF) << 28) | ((long)(cy & 0x3FFF) << 14) | (long)(cz & 0x3FFF);
            // A full or destroyed batch is swapped for a new one under the same key; the old one
            // stays in _all and keeps drawing its stains.
            if (!_open.TryGetValue(key, out var b) || b.Go == null || b.Verts + vn > MaxBatchVerts)
            {
                b = NewBatch(color, root);
                _open[key] = b;
            }

            // Grows the arrays before any write, since the copies below index up to Verts + vn and
            // Idx + IN.
            Ensure(b, b.Verts + vn, b.Idx + IN);
            var s = new BakedStain
            {
                Batch = b, V0 = b.Verts, VN = vn, I0 = b.Idx, IN = IN,
                Born = Time.time, Light = light, Speck = speck
            };
            var tint = new Color(light, light, light, 1f);
            int o = b.Verts;
            // Seed the running bounds from the batch's existing ones, or from the first new vertex
            // when the batch holds no live vertices.
            V3 mn = b.LiveVerts == 0 ? a : b.Min, mx = b.LiveVerts == 0 ? a : b.Max;
            for (int i = 0; i < vn; i++)
            {
                V3 p = v[i];
                b.V[o + i] = p;
                b.N[o + i] = n[i];
                b.UV[o + i] = uv[i];
                b.C[o + i] = tint;
                if (p.x < mn.x) mn.x = p.x;
                if (p.y < mn.y) mn.y = p.y;
                if (p.z < mn.z) mn.z = p.z;
                if (p.x > mx.x) mx.x = p.x;
                if (p.y > mx.y) mx.y = p.y;
                if (p.z > mx.z) mx.z = p.z;
            }
            // Incoming triangle indices are relative to the segment, so each is offset by the
            // segment's first vertex slot.
            for (int i = 0; i < IN; i++) b.I[b.Idx + i] = t[i] + o;
            b.Min = mn;
            b.Max = mx;
            b.Verts += vn;
            b.Idx += IN;
            b.LiveVerts += vn;
            b.Segs.Add(s);
            b.Dirty = true;

            // Stains and specks age in separate queues, so TrimSpecks can cap specks without
            // evicting stains.
            if (speck) { _specks.Enqueue(s); SpeckCount++; }
            else { _fifo.Enqueue(s); Count++; }
            return true;
        }

        // False when nothing is left to evict.
        public bool EvictOldest() => Evict(_fifo);

        public void TrimSpecks(int max)
        {
            // Stops early when the queue holds nothing live, so it cannot spin while SpeckCount is
            // still above max.
            while (SpeckCount > max && Evict(_specks)) { }
        }

        bool Evict(Queue<BakedStain> q)
        {
            while (q.Count > 0)
            {
                var s = q.Dequeue();
                // Segments already dead are dropped from the queue without counting as an
                // eviction.
                if (s.Dead) continue;
                Kill(s);
                return true;
            }
            return false;
        }

        // Fade and mesh upkeep. Age checks are throttled (no per-frame queue walks); the GPU
        // upload has its own floor so a fight full of hits cannot cost a mesh upload per hit.
        public void Tick(float lifetime)
        {
            float now = Time.time;
            if (now >= _nextAgeCheck)
            {
                _nextAgeCheck = now + 0.5f;
                // A lifetime of zero or less turns off age-based fading and expiry.
                if (lifetime > 0f)
                {
                    Age(_fifo, now, lifetime);
                    Age(_specks, now, lifetime);
                }
            }

            // Walks backwards so RemoveAt does not skip the next batch; batches whose GameObject
            // was destroyed elsewhere are dropped here with their mesh.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var b = _all[i];
                if (b.Go == null) { if (b.Mesh != null) Object.Destroy(b.Mesh); _all.RemoveAt(i); continue; }
                if (!b.Dirty || now < b.NextUpload) continue;
                b.NextUpload = now + 0.1f;
                // Compaction runs just before an upload, so its array rewrite is paid at most once
                // per upload window.
                if (b.NeedsCompact) Compact(b);
                Upload(b);
            }
        }

        void Age(Queue<BakedStain> q, float now, float lifetime)
        {
            // Queues are filled in Born order, so the front holds the oldest; expiry stops at the
            // first live segment still inside its lifetime.
            while (q.Count > 0 && (q.Peek().Dead || now - q.Peek().Born > lifetime))
            {
                var s = q.Dequeue();
                if (!s.Dead) Kill(s);
            }
            foreach (var s in q)
            {
                float left = lifetime - (now - s.Born);
                // Later segments are younger and have even more time left, so the fade scan can
                // stop here.
                if (left > 4f) break;
                if (s.Dead) continue;
                // Fades over the last 4 seconds; for example lifetime 30, Born 0, now 28 gives
                // left 2 and alpha 0.5.
                float alpha = MathfM.Clamp01(left / 4f);
                // Changes under 0.1 are skipped so a segment's colours are not rewritten on every
                // check.
                if (MathfM.Abs(alpha - s.Alpha) < 0.1f) continue;
                s.Alpha = alpha;
                var tint = new Color(s.Light, s.Light, s.Light, alpha);
                var b = s.Batch;
                for (int i = 0; i < s.VN; i++) b.C[s.V0 + i] = tint;
                // Alpha only changes the vertex colour channel, so the next 0.1 s upload carries
                // the fade; no per-frame renderer or material work.
                b.Dirty = true;
            }
        }

        // Swaps the current stain material onto the existing batch meshes in place instead of
        // rebaking them.
        public void RefreshMaterials()
        {
            foreach (var b in _all)
            {
                if (b.Renderer == null) continue;
                // Falls back to the shared stain material when no material exists for this colour.
                var m = BloodMaterials.StainFor(b.Color) ?? BloodMaterials.StainMat;
                if (m != null) b.Renderer.sharedMaterial = m;
            }
        }

        public string Describe() =>
            $"{Count} stored + {SpeckCount} specks in {_all.Count} batches";

        // ---------- internals ----------

        void Kill(BakedStain s)
        {
            s.Dead = true;
            if (s.Speck) SpeckCount--; else Count--;
            var b = s.Batch;
            b.LiveVerts -= s.VN;
            // Keeps the index count and layout unchanged, so no other segment's offsets move until
            // Compact.
            for (int i = 0; i < s.IN; i++) b.I[s.I0 + i] = s.V0; // collapse to a degenerate tri
            b.Dirty = true;
            // Dead runs are only dropped by a compaction; do it once more than a quarter of the
            // batch is dead, or once nothing alive remains.
            if (b.LiveVerts == 0 || b.Verts - b.LiveVerts > b.Verts / 4) b.NeedsCompact = true;
        }

        static void Ensure(StainBatch b, int verts, int idx)
        {
            if (b.V == null || b.V.Length < verts)
            {
                // Starts at 1024 vertices and doubles, so a need of 2500 gives 4096; the vertex
                // capacity is capped at MaxBatchVerts, which Add never exceeds.
                int cap = b.V == null ? 1024 : b.V.Length;
                while (cap < verts) cap *= 2;
                cap = MathfM.Min(cap, MaxBatchVerts);
                var v = new Il2CppStructArray<Vector3>(cap);
                var n = new Il2CppStructArray<Vector3>(cap);
                var uv = new Il2CppStructArray<Vector2>(cap);
                var c = new Il2CppStructArray<Color>(cap);
                // Only the used prefix is copied; slots past Verts are uninitialised.
                for (int i = 0; i < b.Verts; i++) { v[i] = b.V[i]; n[i] = b.N[i]; uv[i] = b.UV[i]; c[i] = b.C[i]; }
                b.V = v; b.N = n; b.UV = uv; b.C = c;
            }
            if (b.I == null || b.I.Length < idx)
            {
                // Index capacity starts at 3072 and doubles with no cap.
                int cap = b.I == null ? 3072 : b.I.Length;
                while (cap < idx) cap *= 2;
                var t = new Il2CppStructArray<int>(cap);
                for (int i = 0; i < b.Idx; i++) t[i] = b.I[i];
                b.I = t;
            }
        }

        // Drops runs belonging to dead segments, shifts the rest down and recomputes the bounds.
        static void Compact(StainBatch b)
        {
            b.NeedsCompact = false;
            int w = 0, wi = 0;
            bool first = true;
            V3 mn = V3.zero, mx = V3.zero;
            for (int k = 0; k < b.Segs.Count; k++)
            {
                var s = b.Segs[k];
                if (s.Dead) continue;
                // The write cursor never passes a live segment's start, because segments are in
                // ascending order, so the forward copy never overwrites data still to be read.
                int dv = s.V0 - w;
                // A segment already at its target position is left where it is, but still counts
                // toward the bounds.
                if (dv != 0 || s.I0 != wi)
                {
                    for (int i = 0; i < s.VN; i++)
                    {
                        b.V[w + i] = b.V[s.V0 + i];
                        b.N[w + i] = b.N[s.V0 + i];
                        b.UV[w + i] = b.UV[s.V0 + i];
                        b.C[w + i] = b.C[s.V0 + i];
                    }
                    // Indices are shifted down by the same distance the vertices moved.
                    for (int i = 0; i < s.IN; i++) b.I[wi + i] = b.I[s.I0 + i] - dv;
                    s.V0 = w;
                    s.I0 = wi;
                }
                for (int i = 0; i < s.VN; i++)
                {
                    V3 q = b.V[w + i];
                    if (first) { mn = q; mx = q; first = false; }
                    if (q.x < mn.x) mn.x = q.x; if (q.y < mn.y) mn.y = q.y; if (q.z < mn.z) mn.z = q.z;
                    if (q.x > mx.x) mx.x = q.x; if (q.y > mx.y) mx.y = q.y; if (q.z > mx.z) mx.z = q.z;
                }
                w += s.VN;
                wi += s.IN;
            }
            b.Segs.RemoveAll(s => s.Dead);
            b.Verts = w;
            b.Idx = wi;
            // Everything left after compaction is live; with no live segments the bounds fall back
            // to zero and the counts to 0.
            b.LiveVerts = w;
            b.Min = mn;
            b.Max = mx;
        }

        static void Upload(StainBatch b)
        {
            b.Dirty = false;
            // Dead segments leave degenerate indices behind, so Idx can be non-zero while
            // LiveVerts is 0.
            if (b.Idx == 0 || b.LiveVerts == 0)
            {
                // Empty batch: clear the mesh outright and drop it off the render path. It stays
                // registered and can be filled again by a later Add.
                b.Mesh.Clear();
                b.Renderer.enabled = false;
                return;
            }
            // Clear(true) keeps the vertex layout, so the Set calls below refill the existing
            // buffers.
            b.Mesh.Clear(true);
            b.Mesh.SetVertices(b.V, 0, b.Verts, Fast);
            b.Mesh.SetNormals(b.N, 0, b.Verts, Fast);
            b.Mesh.SetUVs(0, b.UV, 0, b.Verts, Fast);
            b.Mesh.SetColors(b.C, 0, b.Verts, Fast);
            // Bounds are not computed here; they are set by hand below because the Fast flags skip
            // that step.
            b.Mesh.SetTriangles(b.I, 0, b.Idx, 0, false, 0);
            // Computed bounds, padded a touch. The batch GameObject sits at the world origin so the
            // vertices already are world space.
            V3 pad = new(0.05f, 0.05f, 0.05f);
            Bounds wb = new();
            wb.SetMinMax(b.Min - pad, b.Max + pad);
            b.Mesh.bounds = wb;
            b.Renderer.enabled = true;
        }

        StainBatch NewBatch(Col color, Transform root)
        {
            var b = new StainBatch { Color = color };
            b.Go = new GameObject("BloodStainBatch");
            // worldPositionStays false keeps local values; the world values are then set
            // explicitly below.
            b.Go.transform.SetParent(root, false);
            // Placed at the world origin so the world-space vertices need no transform.
            b.Go.transform.position = V3.zero;
            b.Go.transform.rotation = Quaternion.identity;
            b.Go.transform.localScale = V3.one;
            b.Mesh = new Mesh { name = "BloodStainBatch" };
            b.Mesh.MarkDynamic();
            b.Go.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
            b.Renderer = b.Go.AddComponent<MeshRenderer>();
            // Same material choice as RefreshMaterials.
            b.Renderer.sharedMaterial = BloodMaterials.StainFor(color) ?? BloodMaterials.StainMat;
            b.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            b.Renderer.receiveShadows = true;
            b.Renderer.enabled = false; // nothing uploaded yet
            _all.Add(b);
            return b;
        }

        // (cell, colour) -> the batch currently being filled at that spot.
        readonly Dictionary<long, StainBatch> _open = new();
        readonly List<StainBatch> _all = new();
        readonly Queue<BakedStain> _fifo = new();
        readonly Queue<BakedStain> _specks = new();
        float _nextAgeCheck;
    }
}
