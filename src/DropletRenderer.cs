/*
 * Builds two dynamic meshes each frame from the droplet array. Draw writes four vertices per drop
 * into preallocated buffers, uploads only the used prefix, then passes the same bounds to
 * DrawRibbons, which walks the caller's order and link arrays to emit strips for linked chains.
 * UVs and quad indices are fixed at construction, so each frame only positions and colors change.
 * Tint applies the same fade and light scaling to both meshes. _lastCount and _lastRibbonIdx
 * record whether anything was drawn, so an empty frame clears the meshes once instead of every
 * frame.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BetterBlood.FastMath;
namespace BetterBlood
{
    // One mesh, one draw call for all droplets alive this frame; strands get a second mesh.
    // Quads are camera-facing and stretch with velocity so fast drops look like streaks
    // instead of beads.
    //
    // UV and droplet index buffers are built once. Each frame only the used range of the
    // streams is uploaded, flagged to skip validation and bounds recompute.
    internal sealed class DropletRenderer
    {
        private const int VertsPer = 4;
        private const int IdxPer = 6;
        // Skip index validation, bone bounds reset and bounds recompute; bounds are set by hand.
        private const MeshUpdateFlags Fast = MeshUpdateFlags.DontValidateIndices
            | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds;

        /// <summary>
        /// Caps both meshes: Draw handles at most _max drops and at most _max ordered entries,
        /// which keeps every write inside the buffers sized from it.
        /// </summary>
        private readonly int _max;
        private readonly GameObject _go;
        private readonly GameObject _ribbonGo;
        private readonly MeshRenderer _renderer;
        private readonly MeshRenderer _ribbonRenderer;
        private readonly Mesh _mesh;
        private readonly Mesh _ribbon;
        private readonly Il2CppStructArray<Vector3> _verts;
        private readonly Il2CppStructArray<Vector3> _rVerts;
        private readonly Il2CppStructArray<Color> _colors;
        private readonly Il2CppStructArray<Color> _rColors;
        private readonly Il2CppStructArray<int> _rIdx;
        private readonly Il2CppStructArray<int> _idx;
        private readonly Il2CppStructArray<Vector2> _uv;
        private readonly Il2CppStructArray<Vector2> _rUv;
        private int _lastCount;
        private int _lastRibbonIdx;

        public DropletRenderer(int max, Material mat)
        {
            _max = max;
            _go = new GameObject("MadnessBlood_Droplets");
            Object.DontDestroyOnLoad(_go);
            _go.hideFlags = HideFlags.DontSave;

            _mesh = new Mesh { name = "MadnessBlood_DropletMesh" };
            _mesh.MarkDynamic();
            int v = max * VertsPer;
            _verts = new Il2CppStructArray<Vector3>(v);
            _colors = new Il2CppStructArray<Color>(v);
            _uv = new Il2CppStructArray<Vector2>(v);
            _idx = new Il2CppStructArray<int>(max * IdxPer);
            // Each drop owns vertices 4d..4d+3 (tail-left, tail-right, head-left, head-right as
            // Draw fills them) and indices 6d..6d+5, so drop 2 uses vertices 8..11. U runs across
            // the width and V runs from tail to head.
            for (int d = 0; d < max; d++)
            {
                int vb = d * VertsPer;
                _uv[vb] = new Vector2(0, 0); _uv[vb+1] = new Vector2(1, 0);
                _uv[vb+2] = new Vector2(0, 1); _uv[vb+3] = new Vector2(1, 1);
                int ib = d * IdxPer;
                _idx[ib] = vb; _idx[ib+1] = vb+2; _idx[ib+2] = vb+3;
                _idx[ib+3] = vb; _idx[ib+4] = vb+3; _idx[ib+5] = vb+1;
            }

            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = Setup(_go, mat);

            _ribbonGo = new GameObject("MadnessBlood_Strands");
            Object.DontDestroyOnLoad(_ribbonGo);
            _ribbonGo.hideFlags = HideFlags.DontSave;
            _ribbon = new Mesh { name = "MadnessBlood_StrandMesh" };
            _ribbon.MarkDynamic();
            // One vertex pair per drop means 2*max vertices, and six indices per joined pair stay
            // within 6*max even if every ordered drop is in one chain.
            _rVerts = new Il2CppStructArray<Vector3>(max * 2);
            _rColors = new Il2CppStructArray<Color>(max * 2);
            _rIdx = new Il2CppStructArray<int>(max * 6);
            _rUv = new Il2CppStructArray<Vector2>(max * 2);
            // Ribbon UVs never change: u is 0 on the left edge and 1 on the right, and v stays at
            // 0.5 along the strand.
            for (int d = 0; d < max; d++) { _rUv[d*2] = new Vector2(0, 0.5f); _rUv[d*2+1] = new Vector2(1, 0.5f); }
            _ribbonGo.AddComponent<MeshFilter>().sharedMesh = _ribbon;
            _ribbonRenderer = Setup(_ribbonGo, mat);
        }

        private static MeshRenderer Setup(GameObject go, Material mat)
        {
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Renderers start hidden and are enabled only after their mesh has been filled.
            r.enabled = false;
            return r;
        }
        public bool Alive => _go != null && _ribbonGo != null;
        public void SetMaterial(Material mat)
        {
            if (_renderer.sharedMaterial != mat) _renderer.sharedMaterial = mat;
            if (_ribbonRenderer.sharedMaterial != mat) _ribbonRenderer.sharedMaterial = mat;
        }

        public void Draw(Droplet[] drops, int count, int[] order, bool[] linkNext, int orderCount, V3 eye)
        {
            // An empty frame clears the meshes only on the change from drawn to empty; later empty
            // frames return without touching Unity.
            if (count == 0)
            {
                if (_lastCount != 0 || _lastRibbonIdx != 0)
                {
                    _renderer.enabled = false;
                    _lastCount = 0;
                    ClearRibbon();
                }
                return;
            }
            V3 boundsMin = new V3(float.MaxValue, float.MaxValue, float.MaxValue);
            V3 boundsMax = -boundsMin;
            int n = MathfM.Min(count, _max);
            for (int i = 0; i < n; i++)
            {
                ref Droplet d = ref drops[i];
                // Speeds up to 0.05 fall back to straight down so a resting drop keeps a stable
                // orientation. The tail grows by 0.018 per unit of speed up to 0.12, so speed 5
                // gives Radius + 0.09 and speed 10 is capped at Radius + 0.12.
                V3 v = d.Vel; float s = v.magnitude;
                V3 dir = s > 0.05f ? v / s : V3.down;
                float w = d.Radius, stretch = d.Radius + MathfM.Min(s * 0.018f, 0.12f);
                // Side is perpendicular to both the heading and the view ray, scaled to half-width
                // Radius; when the view ray is parallel to the heading the cross product vanishes
                // and world up is used instead, or world right for a near-vertical heading.
                V3 side = V3.Cross(dir, eye - d.Pos);
                float k = side.sqrMagnitude;
                side = k > 1e-10f ? side * (w / MathfM.Sqrt(k))
                    : V3.Cross(dir, MathfM.Abs(dir.y) < 0.9f ? V3.up : V3.right).normalized * w;
                V3 head = d.Pos + dir * d.Radius, tail = d.Pos - dir * stretch;
                int vi = i * VertsPer;
                _verts[vi+0] = tail - side; _verts[vi+1] = tail + side;
                _verts[vi+2] = head - side; _verts[vi+3] = head + side;
                Col c = Tint(ref d);
                for (int j = 0; j < VertsPer; j++) _colors[vi + j] = c;
                boundsMin = V3.Min(boundsMin, V3.Min(head, tail));
                boundsMax = V3.Max(boundsMax, V3.Max(head, tail));
            }
            _lastCount = n;
            // +0.1 margin around the quad ends so the drops are never culled early.
            var bounds = new Bounds();
            bounds.SetMinMax(boundsMin - V3.one * 0.1f, boundsMax + V3.one * 0.1f);
            int quadVerts = n * VertsPer;
            // Clear(true) keeps the vertex layout, and vertices go in before triangles so the
            // indices refer to a filled buffer.
            _mesh.Clear(true);
            _mesh.SetVertices(_verts, 0, quadVerts, Fast);
            _mesh.SetUVs(0, _uv, 0, quadVerts, Fast);
            _mesh.SetColors(_colors, 0, quadVerts, Fast);
            _mesh.SetTriangles(_idx, 0, n * IdxPer, 0, false, 0);
            _mesh.bounds = bounds;
            _renderer.enabled = true;
            // The ribbon count is capped on its own because order can list a different number of
            // entries than count.
            DrawRibbons(drops, order, linkNext, MathfM.Min(orderCount, _max), eye, bounds);
        }

        // A linked chain is drawn as ONE polyline: one vertex pair per drop, the tangent taken
        // from the neighbouring drops, so the strand follows the flown path without joints.
        private void DrawRibbons(Droplet[] drops, int[] order, bool[] link, int n, V3 eye, Bounds bounds)
        {
            // Each outer pass takes one chain: i advances while link[i] joins entry i to i+1, so
            // link = [true, true, false] gives the chain 0..2. A chain of one drop is skipped
            // because it has no segment.
            int rc = 0, ri = 0; // ribbon vert count / ribbon index count
            for (int i = 0; i < n;)
            {
                int start = i;
                while (i < n - 1 && link[i]) i++;
                int end = i; i++;
                if (end - start < 1) continue;
                for (int k = start; k <= end; k++)
                {
                    ref Droplet d = ref drops[order[k]];
                    // Interior drops take the difference between their neighbours; at either end
                    // prev or next falls back to the drop itself, giving a one-sided difference.
                    V3 prevPos = drops[order[k > start ? k - 1 : k]].Pos;
                    V3 nextPos = drops[order[k < end ? k + 1 : k]].Pos;
                    V3 tan = nextPos - prevPos;  // tail..nose = the drop's heading
                    if (tan.sqrMagnitude < 1e-10f)
                        tan = d.Vel.sqrMagnitude > 1e-6f ? d.Vel : V3.down;
                    V3 side = V3.Cross(tan, eye - d.Pos);
                    if (side.sqrMagnitude < 1e-10f) side = V3.Cross(tan, V3.up);
                    side = side.normalized;
                    // Ends narrow to 0.9 Radius and interior points widen to 1.25 Radius, so the
                    // strand tapers.
                    float width = d.Radius * (k == start || k == end ? 0.9f : 1.25f);
                    Col c = Tint(ref d);
                    _rVerts[rc] = d.Pos - side * width;     _rVerts[rc + 1] = d.Pos + side * width;
                    _rColors[rc] = c;                       _rColors[rc + 1] = c;
                    // Every drop except the last adds two triangles joining its pair (o, o+1) to
                    // the next pair (o+2, o+3); a chain of 3 drops gives 6 vertices and 12
                    // indices.
                    if (k < end)
                    {
                        int o = rc;
                        _rIdx[ri++] = o;     _rIdx[ri++] = o + 3; _rIdx[ri++] = o + 1;
                        _rIdx[ri++] = o;     _rIdx[ri++] = o + 2; _rIdx[ri++] = o + 3;
                    }
                    rc += 2;
                }
            }
            if (ri == 0)
            {
                if (_lastRibbonIdx != 0) ClearRibbon();
                _ribbonRenderer.enabled = false;
                return;
            }
            _lastRibbonIdx = ri;
            _ribbon.Clear(true);
            _ribbon.SetVertices(_rVerts, 0, rc, Fast);
            _ribbon.SetUVs(0, _rUv, 0, rc, Fast);
            _ribbon.SetColors(_rColors, 0, rc, Fast);
            _ribbon.SetTriangles(_rIdx, 0, ri, 0, false, 0);
            // The ribbon reuses the quad bounds instead of computing its own.
            _ribbon.bounds = bounds;
            _ribbonRenderer.enabled = true;
        }

        private void ClearRibbon()
        {
            _lastRibbonIdx = 0;
            _ribbon.Clear(true);
            _ribbonRenderer.enabled = false;
        }

        /// <summary>
        /// Alpha rises linearly over the first 0.03 of Age and falls over the last 0.25 before
        /// Life: Age 0.015 gives 0.5, and with 0.1 left it gives 0.4. The Light factor scales RGB
        /// only.
        /// </summary>
        private static Col Tint(ref Droplet d)
        {
            float a = d.Age < 0.03f ? d.Age / 0.03f : 1f;
            if (d.Life - d.Age < 0.25f) a *= MathfM.Clamp01((d.Life - d.Age) / 0.25f);
            return new Col(d.Color.r * d.Light, d.Color.g * d.Light, d.Color.b * d.Light, a);
        }

        /// <summary>
        /// Destroying the GameObjects also removes their renderers; Alive then reports false
        /// through Unity's null check.
        /// </summary>
        public void Destroy()
        {
            if (_go != null) Object.Destroy(_go);
            if (_ribbonGo != null) Object.Destroy(_ribbonGo);
        }
    }
}
