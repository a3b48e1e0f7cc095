/*
 * Drives the blood simulation each frame and turns weapon hits into spray, lasting wounds and
 * surface stains. OnHit snaps the hit onto the collider, filters repeated and tiny hits, fires
 * tendrils and bursts, and registers wounds. Tick then advances wounds, which start jets and
 * oozes, along with jets, droplets, strand links, ceiling drips and stains, and finally hands the
 * droplet pool to the renderer. Spawning reads shared ambient state (color, body source, strand id
 * and sequence), so every emitter sets those fields right before it calls Spawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelonLoader;
using UnityEngine;
using BetterBlood.FastMath;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BetterBlood
{
    internal static partial class BloodSystem
    {
        /// <summary>
        /// Droplet pool: live droplets occupy indices below _count. The array stays empty until
        /// EnsureRenderer sizes it to the budget, and Spawn ignores calls until then.
        /// </summary>
        private static Droplet[] _drops = new Droplet[0];
        private static int _count;
        private static DropletRenderer _renderer;

        private static readonly List<Wound> _wounds = new List<Wound>();
        private static readonly StainManager _stains = new StainManager();
        /// <summary>
        /// Ambient spawn state that Make copies into every new droplet. Emitters overwrite it just
        /// before spawning, because stale values would tint later droplets or attach them to the
        /// wrong body.
        /// </summary>
        private static Col _spawnColor = new Col(0.32f, 0.015f, 0.015f, 1f);
        private static IntPtr _spawnSource;
        /// <summary>
        /// Maps a collider pointer to the body pointer BodyId resolved for it. IntPtr.Zero is
        /// cached too, so colliders without a body are not looked up again.
        /// </summary>
        private static readonly Dictionary<IntPtr, IntPtr> _bodyOf =
            new Dictionary<IntPtr, IntPtr>();
        /// <summary>
        /// Resolves a collider to its nearest parent RigManager, then its PuppetMaster, then its
        /// attached rigidbody, and otherwise IntPtr.Zero. An exception during the lookup also
        /// yields zero, and that result is cached like any other.
        /// </summary>
        private static IntPtr BodyId(Collider c)
        {
            if (c == null) return IntPtr.Zero;
            IntPtr cp = c.Pointer;
            if (_bodyOf.TryGetValue(cp, out IntPtr cached)) return cached;
            IntPtr r = IntPtr.Zero;
            try
            {
                var rig = c.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>();
                if (rig != null) r = rig.Pointer;
                else
                {
                    var pm = c.GetComponentInParent<Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster>();
                    if (pm != null) r = pm.Pointer;
                    else if (c.attachedRigidbody != null) r = c.attachedRigidbody.Pointer;
                }
            }
            catch { }
            // The whole cache is dropped once it passes 8192 entries rather than evicting single
            // entries, so the lookups that follow pay the GetComponentInParent cost again.
            if (_bodyOf.Count > 8192) _bodyOf.Clear();
            _bodyOf[cp] = r;
            return r;
        }

        private static readonly List<Jet> _jets = new List<Jet>();

        /// <summary>
        /// Strand id 0 means "no strand": droplets spawned while _spawnStrand is 0 are never sorted
        /// or linked. _spawnSeq is the position within the current strand.
        /// </summary>
        private static int _strandIds;
        private static int _spawnStrand;
        private static int _spawnSeq;
        // strand-sorted indices of the live droplets (rebuilt each frame)
        private static long[] _sKeys = new long[0];
        /// <summary>
        /// _sOrder[k] is the droplet index at sorted position k, and _sLink[k] says whether
        /// position k is linked to k+1. Only the first _sCount entries are valid.
        /// </summary>
        private static int[] _sOrder = new int[0];
        private static bool[] _sLink = new bool[0];
        private static int _sCount;

        /// <summary>
        /// Emission points of recent hits with their times, used by IsDuplicate.
        /// </summary>
        private static readonly List<(float, V3)> _recent = new List<(float, V3)>();

        /// <summary>
        /// Stain callback that spawns a flow droplet of the given color at a point. The droplet
        /// falls at 0.1 m/s, its radius is clamped to 2.5–6 mm and it lives for one second.
        /// </summary>
        private static readonly Action<V3, float, Col> _edgeDrop =
            (p, r, c) => SpawnColored(c, p, V3.down * 0.1f, MathfM.Clamp(r, 0.0025f, 0.006f), 1f, false, true,
                LightSampler.Sample(p, V3.up, BloodMaterials.DropletIsLit));
        /// <summary>
        /// Stain callback that feeds a pool at the given point and normal with a fixed scale of
        /// 1.5.
        /// </summary>
        private static readonly Action<V3, V3, Col> _floorReached =
            (p, n, c) => _stains.Feed(p, n, 1.5f, LightSampler.Sample(p, n, BloodMaterials.StainIsLit), c);

        /// <summary>
        /// Clears the body source so these droplets belong to no body. Strand state is left as it
        /// is, so callers rely on _spawnStrand already being 0.
        /// </summary>
        private static void SpawnColored(Col c, V3 p, V3 v, float r, float life, bool mist, bool flow, float light)
        {
            _spawnColor = c; _spawnSource = IntPtr.Zero;
            Spawn(p, v, r, life, mist, flow, light);
        }

        /// <summary>
        /// Zeroes _count without touching the array contents, empties every emitter list and cache,
        /// then draws the empty pool once, since Tick may not draw again before the next hit.
        /// </summary>
        public static void Clear()
        {
            _count = 0;
            _wounds.Clear(); _jets.Clear(); _sCount = 0; _recent.Clear(); _bodyOf.Clear(); _ceiling.Clear();
            _stains.Clear();
            if (_renderer != null && _renderer.Alive) _renderer.Draw(_drops, 0, _sOrder, _sLink, 0, _eyePos);
        }

        public static void Tick(float dt)
        {
            if (!BloodMaterials.Ready) return;
            if (dt <= 0f) return;
            // A 200 ms hitch is simulated as a single 50 ms step, so one long frame advances
            // everything by at most 50 ms.
            dt = MathfM.Min(dt, 0.05f);          // hitch guard
            // CheckMaterials may rebuild materials and fail, so Ready is checked again before
            // anything runs or draws.
            try { CheckMaterials(); } catch (Exception ex) { Warn("materials", ex); }
            if (!BloodMaterials.Ready) return;

            _sw.Restart(); _raycasts = 0; _eyePos = Eye();
            // Each stage has its own try, so one failing stage still lets the rest and the
            // renderer run. The order matters: emitters spawn first, droplets move, then the
            // strand pass sorts the survivors so the renderer receives an order that matches the
            // current array.
            try { TickWounds(dt); } catch (Exception ex) { Warn("wounds", ex); }
            try { TickJets(dt); } catch (Exception ex) { Warn("jets", ex); }
            try { TickDroplets(dt); } catch (Exception ex) { Warn("droplets", ex); }
            // A partial sort could point at stale indices, so a failure zeroes _sCount and the
            // renderer draws no links this frame.
            try { StrandPass(dt); } catch (Exception ex) { Warn("strands", ex); _sCount = 0; }
            try { TickCeiling(); } catch (Exception ex) { Warn("ceiling", ex); }
            try { _stains.Tick(dt, _edgeDrop, _floorReached); } catch (Exception ex) { Warn("stains", ex); }
            try
            {
                EnsureRenderer();
                _renderer.Draw(_drops, _count, _sOrder, _sLink, _sCount, _eyePos);
            }
            catch (Exception ex) { Warn("render", ex); }
            _sw.Stop();
            double ms = _sw.Elapsed.TotalMilliseconds;
            _msSum += ms;
            if (ms > _msMax) _msMax = ms;
            _frames++;
            _raySum += _raycasts;
            // Logs at most every 10 s of real time, then resets the counters so each report covers
            // only its own window.
            if (Settings.DebugLogging.Value && Time.realtimeSinceStartup > _nextStatLog)
            {
                _nextStatLog = Time.realtimeSinceStartup + 10f;
                MelonLogger.Msg(Stats());
                ResetStats();
            }
        }

        public static string Stats()
        {
            // The floor of 1 avoids dividing by zero right after a reset. For example, 12 ms
            // summed over 6 frames reports 2.000 ms/frame.
            int n = MathfM.Max(1, _frames);
            return "MadnessBlood perf: " + (_msSum / n).ToString("0.000") + " ms/frame avg, " + _msMax.ToString("0.00") +
                   " ms worst | droplets " + _count + ", raycasts/frame " + ((float)_raySum / n).ToString("0.#") +
                   ", wounds " + _wounds.Count + ", jets " + _jets.Count + " | " + _stains.Describe();
        }

        public static void LogStats() { MelonLogger.Msg(Stats()); ResetStats(); }

        private static void ResetStats() { _msSum = _msMax = 0; _frames = 0; _raySum = 0; }

        // A blood material can lose its shader when a level unloads. Checked once a second;
        // on a miss every blood material is rebuilt, not just the droplets.
        private static float _nextMatCheck;

        private static void CheckMaterials()
        {
            // Throttled to one health check per real-time second.
            if (Time.realtimeSinceStartup < _nextMatCheck) return;
            _nextMatCheck = Time.realtimeSinceStartup + 1f;
            if (BloodMaterials.Healthy()) return;
            MelonLogger.Warning("MadnessBlood: a blood material lost its shader (level unloaded?) - rebuilding.");
            RebuildMaterials();
        }

        public static void RebuildMaterials()
        {
            // If EnsureReady fails, the renderer and stains keep their old materials, and Tick
            // stays idle because Ready is false.
            BloodMaterials.Invalidate();
            if (!BloodMaterials.EnsureReady()) return;
            _renderer?.SetMaterial(BloodMaterials.DropletMat);
            _stains.RefreshMaterials();
        }

        private static float _lastWarn;
        private static void Warn(string what, Exception e)
        {
            // All stages share one 5 s window, so a warning from any stage inside that window is
            // dropped, not queued.
            if (Time.realtimeSinceStartup - _lastWarn < 5f) return;
            _lastWarn = Time.realtimeSinceStartup;
            MelonLogger.Warning("MadnessBlood: " + what + " update failed: " + e.Message);
        }

        private static void EnsureRenderer()
        {
            // The budget is clamped to 50–8000 droplets, and the pool, sort arrays and renderer
            // are all sized to it.
            int budget = MathfM.Clamp(Settings.MaxDroplets.Value, 50, 8000);
            if (_drops.Length != budget)
            {
                // Array.Resize keeps the leading droplets and the sort arrays are rebuilt empty.
                // For example, with 900 live droplets and a new budget of 500, the first 500
                // survive.
                Array.Resize(ref _drops, budget);
                _sKeys = new long[budget]; _sOrder = new int[budget]; _sLink = new bool[budget]; _sCount = 0;
                _count = MathfM.Min(_count, budget);
                // The renderer was built for the old budget, so it is destroyed and recreated
                // below.
                _renderer?.Destroy();
                _renderer = null;
            }

            // The renderer is also recreated when it reports not Alive. Otherwise the current
            // material is reapplied on every call, which picks up rebuilt materials.
            if (_renderer == null || !_renderer.Alive)
                _renderer = new DropletRenderer(budget, BloodMaterials.DropletMat);
            else
                _renderer.SetMaterial(BloodMaterials.DropletMat);
        }

        // --------------------------------------------------------------- hits
        public static void OnHit(BloodHit hit)
        {
            // Gate order: disabled, fire, player bleeding off, and materials unavailable all leave
            // before any work is done.
            if (!Settings.Enabled.Value) return;
            if (hit.Type == Il2CppSLZ.Marrow.Data.AttackType.Fire) return;
            if (hit.Player && !Settings.PlayerBleeds.Value) return;
            if (!BloodMaterials.EnsureReady()) return;
            BloodMaterials.DumpIfNeeded();
            EnsureRenderer();

            float refDmg = MathfM.Max(0.001f, Settings.ReferenceDamage.Value);
            // With a reference damage of 10, hits below 0.3 damage leave nothing.
            if (hit.Damage < refDmg * 0.03f) return; // ignore chip damage

            // Fallback chain: the hit direction comes from Direction, else -Normal; the normal
            // comes from Normal, else -hitDir. If both are zero, forward and backward are used.
            V3 hitDir = hit.Direction.sqrMagnitude > 0.0001f ? hit.Direction.normalized : -hit.Normal;
            V3 n = hit.Normal.sqrMagnitude > 0.0001f ? hit.Normal.normalized : -hitDir;
            if (hitDir.sqrMagnitude < 0.0001f) hitDir = V3.forward;
            if (n.sqrMagnitude < 0.0001f) n = -hitDir;

            // snap the emitter onto the collider surface
            hit.Point = SnapToSurface(hit.Collider, hit.Point, hitDir, ref n);

            // dedupe overlapping emission sources (capsule mode reports a few points per swing)
            if (IsDuplicate(hit.Point)) return;
            // Damage 25 against a reference of 10 gives 2.5. A stab makes that 1.375, and a head
            // hit then raises it to 1.925.
            float dmgFactor = MathfM.Clamp(hit.Damage / refDmg, 0.3f, 4f);
            if (hit.Type == Il2CppSLZ.Marrow.Data.AttackType.Stabbing) dmgFactor *= 0.55f;
            if (hit.Head) dmgFactor *= 1.4f;
            if (hit.Player) dmgFactor *= Settings.PlayerBloodScale.Value;
            // The clamp keeps the factor at least 0.165 otherwise, so only a small
            // PlayerBloodScale can get it this low.
            if (dmgFactor <= 0.01f) return;

            if (Settings.DebugLogging.Value)
                MelonLogger.Msg($"MadnessBlood hit: dmg={hit.Damage:0.###} type={hit.Type} head={hit.Head} " +
                    $"player={hit.Player} collider='{(hit.Collider != null ? hit.Collider.name : "-")}' intensity={dmgFactor:0.##}");

            float amount = Settings.BloodAmount.Value;
            float gush = Settings.GushStrength.Value;
            float hitLight = LightSampler.Sample(hit.Point, n, BloodMaterials.DropletIsLit);
            // Zero alpha means the hit carried no color, so the default blood color is used.
            _spawnColor = hit.Color.a > 0f ? hit.Color : BloodColors.Default;
            // The body source is stored on every droplet and wound spawned by this hit.
            _spawnSource = BodyId(hit.Collider);

            // --- tendrils + foreground fan (skipped for head hits on the player)
            if (!hit.Player || !hit.Head)
            {
                // The spray leans back along the surface normal against the hit direction. Ice and
                // electric hits lean forward with the hit instead.
                V3 back = (n + -hitDir * 0.6f).normalized;
                if (hit.Type == Il2CppSLZ.Marrow.Data.AttackType.Ice ||
                    hit.Type == Il2CppSLZ.Marrow.Data.AttackType.Electric)
                    back = (n + hitDir * 0.9f).normalized;

                // Tendril count grows with the square root of damage. A factor of 2.5 at amount 1
                // gives 3.48, so 3 or 4 strands. The emitters start 1 cm off the surface.
                Tendrils(hit.Point + n * 0.01f, back, 28f,
                    Count(2.2f * MathfM.Sqrt(dmgFactor) * amount), 7,
                    1.0f * gush, 2.8f * gush, 0.0016f, 0.0042f, hitLight);
                Burst(hit.Point + n * 0.01f, back, 32f, Count(3.0f * dmgFactor * amount),
                    0.9f * gush, 2.6f * gush, 0.0018f, 0.0042f, hitLight, false);
                // The fine mist fan is emitted only for non-player hits.
                if (!hit.Player)
                    Burst(hit.Point + n * 0.01f, back, 50f, Count(10f * dmgFactor * amount),
                        1.4f * gush, 3.5f * gush, 0.0007f, 0.0013f, hitLight, true);
            }

            // --- exit wound (piercing hits through the collider)
            if (hit.Type == Il2CppSLZ.Marrow.Data.AttackType.Piercing && Settings.ExitWounds.Value &&
                hit.Collider != null && !hit.Player && TryExit(hit.Collider, hit.Point, hitDir, out var exitP, out var exitN))
            {
                // The exit spray mostly follows the hit direction, tilted 20% toward the exit
                // normal.
                V3 fwd = (hitDir * 0.8f + exitN * 0.2f).normalized;
                Tendrils(exitP + exitN * 0.01f, fwd, 18f,
                    Count(4f * MathfM.Sqrt(dmgFactor) * amount), 9, 2.4f * gush, 5.8f * gush, 0.0014f, 0.0042f, hitLight);
                Burst(exitP + exitN * 0.01f, fwd, 20f, Count(6f * dmgFactor * amount),
                    2.2f * gush, 5.5f * gush, 0.0015f, 0.0040f, hitLight, false);
                Burst(exitP + exitN * 0.01f, fwd, 30f, Count(16f * dmgFactor * amount),
                    3f * gush, 7f * gush, 0.0006f, 0.0012f, hitLight, true);
                // The exit wound is anchored to the same collider at 80% of the entry intensity.
                AddWound(hit.Collider.transform, exitP, exitN, dmgFactor * 0.8f, hit.Alive, false);
            }

            // --- wound source for sustained bleeding
            if (!hit.Player || !hit.Head)
                AddWound(hit.Collider != null ? hit.Collider.transform : null, hit.Point, n, dmgFactor, hit.Alive, hit.Player);
        }

        private static V3 SnapToSurface(Collider c, V3 p, V3 dir, ref V3 n)
        {
            // Without a collider the reported point is kept as it is.
            if (c == null) return p;
            try
            {
                var mc = c.TryCast<MeshCollider>();
                // Non-mesh and convex mesh colliders use ClosestPoint first; concave mesh
                // colliders go straight to the raycasts.
                if (mc == null || mc.convex)
                {
                    // the reported point may lie off the collider - only snap when it is close
                    V3 cpt = c.ClosestPoint(p);
                    V3 sep = p - cpt; float d2 = sep.sqrMagnitude;
                    // A point within 0.5 m (d2 < 0.25) snaps to the closest surface point. The
                    // normal is replaced by the separation direction when the two agree poorly
                    // (dot < 0.2). Points farther away are returned unchanged.
                    if (d2 > 1e-6f) { if (d2 < 0.25f) { var sn = sep / MathfM.Sqrt(d2); if (V3.Dot(sn, n) < 0.2f) n = sn; return cpt; } return p; }
                    // d2 ~ 0 -> hit is on/inside the surface -> fall through to raycast
                }

                // Raycasts start outside the bounds: far is at least 0.3 m, or 2.2 times the
                // extents' length, and the ray reaches 5% past the start distance.
                var b = c.bounds;
                float far = MathfM.Max(0.3f, ((V3)b.extents).magnitude * 2.2f);
                Ray r;
                if (dir.sqrMagnitude > 1e-4f)
                {
                    // First ray: along the hit direction, ending at the reported point.
                    r = new Ray(p - dir * far, dir);
                    if (c.Raycast(r, out var rh, far * 1.05f)) { n = rh.normal; return rh.point; }
                }
                // Second ray: inward from outside the point, along the line from the bounds
                // center. When the point sits at the center, the current normal gives the
                // direction.
                V3 d = p - (V3)b.center;
                d = d.sqrMagnitude > 1e-6f ? d.normalized : n;
                r = new Ray(p + d * far, -d);
                if (c.Raycast(r, out var rh2, far * 1.05f)) { n = rh2.normal; return rh2.point; }
            }
            catch { }
            // Both rays missing, or any exception, keeps the reported point and normal.
            return p;
        }

        /// <summary>Debug: sprays a volley onto free space in front of the player.</summary>
        public static void TestSpray()
        {
            if (!BloodMaterials.EnsureReady()) return;
            EnsureRenderer();
            Camera cam = Camera.main;
            // Falls back to the first active camera when Camera.main is null.
            if (cam == null)
                foreach (var c in Camera.allCameras)
                    if (c != null && c.isActiveAndEnabled) { cam = c; break; }
            if (cam == null) { MelonLogger.Warning("MadnessBlood: no camera found for the test spray."); return; }

            Transform ct = cam.transform;
            V3 fwd = ct.forward;
            float dist = 1.2f;
            // Mask ~4 skips layer 2 and triggers are ignored. The spray stops 1.2 m short of a
            // wall, clamped to 0.5–3 m: a wall at 2 m gives 0.8 m. With no hit the default of 1.2
            // m is kept.
            if (Physics.Raycast(ct.position, fwd, out var wall, 12f, ~4, QueryTriggerInteraction.Ignore))
                dist = MathfM.Clamp(wall.distance - 1.2f, 0.5f, 3f);
            V3 at = (V3)ct.position + fwd * dist;
            float testLight = LightSampler.Sample(at, -fwd, BloodMaterials.DropletIsLit);
            // The test spray uses the default color and no body source.
            _spawnColor = BloodColors.Default; _spawnSource = IntPtr.Zero;

            float gush = Settings.GushStrength.Value, a = Settings.BloodAmount.Value;
            Tendrils(at, fwd, 18f, Count(7f * a), 9, 2.4f * gush, 5.8f * gush, 0.0014f, 0.0045f, testLight);
            Burst(at, fwd, 20f, Count(12f * a), 2.2f * gush, 5.5f * gush, 0.0015f, 0.0045f, testLight, false);
            Burst(at, fwd, 30f, Count(30f * a), 3f * gush, 7f * gush, 0.0006f, 0.0012f, testLight, true);

            float until = Time.time + 6f;
            // The wound counts as alive for 6 s, then bleeds on with the dead-duration multiplier.
            AddWound(null, at, V3.Lerp(-fwd, V3.up, 0.3f).normalized, 2.5f, () => Time.time < until, false);

            MelonLogger.Msg("MadnessBlood: test spray.");
        }

        private static bool TryExit(Collider col, V3 entry, V3 dir, out V3 p, out V3 n)
        {
            p = n = V3.zero;
            try
            {
                // The ray starts 0.9 m past the entry and looks back along the hit direction,
                // finding the far face of the same collider.
                var ray = new Ray(entry + dir * 0.9f, -dir);
                // The hit must lie more than 2 cm ahead of the entry, so thin colliders whose back
                // face is the entry point produce no exit.
                if (col.Raycast(ray, out var rh, 0.9f) && (0.9f - rh.distance) > 0.02f)
                {
                    p = rh.point; n = rh.normal; return true;
                }
            }
            catch { }
            return false;
        }

        private static bool IsDuplicate(V3 p)
        {
            float now = Time.time;
            // Only hits from the last 0.06 s count.
            _recent.RemoveAll(r => now - r.Item1 > 0.06f);
            foreach (var r in _recent)
                if ((r.Item2 - p).sqrMagnitude < 0.0016f) return true;
            // Duplicates are not recorded, so the window runs from the first accepted point.
            _recent.Add((now, p));
            return false;
        }

        // ---------------------------------------------------------- wounds & jets
        private static void AddWound(Transform anchor, V3 p, V3 n, float intensity, Func<bool> alive, bool player)
        {
            int cap = MathfM.Max(1, Settings.MaxWounds.Value);
            while (_wounds.Count >= cap) _wounds.RemoveAt(0);

            // Duration scales from 0.6× to 1.4× of BleedDuration over intensities 0 to 3.
            // Intensity 1.5 gives 1.0×.
            var w = new Wound
            {
                Anchor = anchor, Pos = p, Normal = n, Intensity = intensity,
                Duration = Settings.BleedDuration.Value *
                           MathfM.Lerp(0.6f, 1.4f, MathfM.Clamp01(intensity / 3f)),
                Alive = alive ?? (() => true),
                Player = player,
                Color = _spawnColor, Source = _spawnSource,
                NextPulse = Rng.Range(0.25f, 0.5f), NextFlow = Rng.Range(0.05f, 0.2f),
                Light = LightSampler.Sample(p, n, BloodMaterials.DropletIsLit), NextLight = 1f
            };
            // Anchored wounds store a local pose so they follow the moving collider each tick.
            if (anchor != null)
            {
                w.Anchored = true;
                w.LocalPos = anchor.InverseTransformPoint(p);
                w.LocalNormal = anchor.InverseTransformDirection(n);
            }
            _wounds.Add(w);
        }

        private static void TickWounds(float dt)
        {
            float amount = Settings.BloodAmount.Value, gush = Settings.GushStrength.Value;
            // Backward iteration keeps RemoveAt from skipping wounds.
            for (int i = _wounds.Count - 1; i >= 0; i--)
            {
                var w = _wounds[i];
                w.Age += dt;
                // Ooze and jets spawned below inherit this wound's color and body.
                _spawnColor = w.Color; _spawnSource = w.Source;    // wound streams stay their color

                if (w.Anchored)
                {
                    // A destroyed or inactive anchor ends the wound at once.
                    if (w.Anchor == null || !w.Anchor.gameObject.activeInHierarchy) { _wounds.RemoveAt(i); continue; }
                    w.Pos = w.Anchor.TransformPoint(w.LocalPos);
                    w.Normal = w.Anchor.TransformDirection(w.LocalNormal).normalized;
                }

                bool alive = true;
                // An exception counts as alive. WasDead is sticky: once dead, a wound never counts
                // as alive again.
                try { alive = w.Alive(); } catch { }
                if (!alive) w.WasDead = true;

                float duration = w.WasDead ? w.Duration * Settings.DeadBleedMultiplier.Value : w.Duration;
                // A removed wound also ends its jets in TickJets.
                if (w.Age > duration) { _wounds.RemoveAt(i); continue; }

                // Pressure falls from 1 to 0 over the wound's life. At half the duration it is
                // 0.5^0.7 ≈ 0.62.
                float pressure = MathfM.Pow(1f - w.Age / duration, 0.7f);

                w.NextLight -= dt;
                if (w.NextLight <= 0f)        // re-sample the light once a second
                {
                    w.NextLight = 1f;
                    w.Light = LightSampler.Sample(w.Pos, w.Normal, BloodMaterials.DropletIsLit);
                }

                // artery pulses
                if (!w.WasDead && !w.Player && Settings.ArterialPulses.Value &&
                    w.Intensity >= 1.1f && w.Age < w.Duration * 0.55f)
                {
                    // Pulses run only during the first 55% of the base Duration, not the
                    // dead-extended one.
                    w.NextPulse -= dt;
                    if (w.NextPulse <= 0f)
                    {
                        // Pulses fire every 0.5–0.75 s. The first one comes after 0.25–0.5 s, from
                        // the wound's initial NextPulse.
                        w.NextPulse = Rng.Range(0.5f, 0.75f);
                        // Strength combines pressure with intensity clamped to 0.6–1.6, and sets
                        // the jet's peak speed between 1.3 and 2.5 times gush.
                        float strength = pressure * MathfM.Clamp(w.Intensity / 2f, 0.6f, 1.6f);
                        StartJet(w, Rng.Range(0.16f, 0.26f) * MathfM.Clamp(amount, 0.5f, 2f),
                            (1.3f + 1.2f * strength) * gush, 0.0022f, 0.0038f, false);
                    }
                }

                // steady ooze, interval randomized around its mean
                w.NextFlow -= dt;
                if (w.NextFlow <= 0f)
                {
                    // Intensity 2 at full pressure gives f = 0.9, so a mean interval of 0.45 +
                    // (0.07 − 0.45) × 0.9 ≈ 0.108 s at amount 1. Higher amounts shorten it
                    // further.
                    float f = MathfM.Clamp01(w.Intensity * 0.45f * pressure);
                    w.NextFlow = MathfM.Lerp(0.45f, 0.07f, f) / MathfM.Max(0.1f, amount) * Rng.Range(0.7f, 1.3f);
                    // Dead wounds ooze about 30% less often.
                    if (w.WasDead) w.NextFlow *= 1.3f;
                    Ooze(w);
                }
            }
        }

        // slow bleeding from a wound: feeds a pool on the floor right below, sometimes starts
        // a dribble, otherwise sheds a single droplet along the wound normal
        private static void Ooze(Wound w)
        {
            // floor right below? - feed the pool there directly
            if (Physics.Raycast(w.Pos + V3.up * 0.04f, Vector3.down, out var floor, 0.16f, ~4, QueryTriggerInteraction.Ignore) &&
                floor.rigidbody == null && floor.normal.y > 0.6f)
            {
                // The ray runs from 4 cm above the wound to 12 cm below it. Only static, fairly
                // flat floors (normal.y > 0.6) are fed directly, without spawning droplets.
                _stains.Feed(floor.point, floor.normal, Rng.Range(0.6f, 1.2f),
                    LightSampler.Sample(floor.point, floor.normal, BloodMaterials.StainIsLit), w.Color);
                return;
            }

            // occasional longer dribble
            if ((w.Dribble == null || w.Dribble.Done) && Rng.value < (w.WasDead ? 0.25f : 0.4f))
            {
                // Only one dribble runs per wound at a time. StartJet returns null at the jet cap,
                // so a later ooze tries again.
                w.Dribble = StartJet(w, Rng.Range(0.35f, 1.1f), Rng.Range(0.12f, 0.35f), 0.0018f, 0.0028f, true);
                return;
            }

            // Otherwise a single slow flow droplet is shed along the normal with a little random
            // scatter.
            V3 vel = w.Normal * Rng.Range(0.05f, 0.25f) + Rng.insideUnitSphere * 0.05f;
            Spawn(w.Pos + w.Normal * 0.012f, vel, Rng.Range(0.0022f, 0.0038f), 4f, false, true, w.Light);
        }

        // -------------------------------------------------------------- tendrils
        /// <summary>Whole-unit count, stochastically rounded so small gusts average out.</summary>
        private static int Count(float f)
        {
            // 2.3 gives 2, or 3 with 30% probability, so repeated calls average 2.3.
            int n = MathfM.FloorToInt(f);
            if (Rng.value < f - n) n++;
            return n;
        }

        // every strand is a chain of blobs flung as one burst that slow down and get thinner
        // toward the tail
        private static void Tendrils(V3 pos, V3 dir, float spreadDeg, int strands, int nodes,
            float minSpeed, float maxSpeed, float minR, float maxR, float light)
        {
            for (int s = 0; s < strands; s++)
            {
                V3 d0 = RandomInCone(dir, spreadDeg);
                float v0 = Rng.Range(minSpeed, maxSpeed);
                float taper = Rng.Range(0.35f, 0.6f);               // tail speed fraction
                // Int Range excludes its upper bound, so a strand has nodes−2 to nodes+2 blobs,
                // and never fewer than 3.
                int n = MathfM.Max(3, nodes + Rng.Range(-2, 3));
                int id = NewStrand();
                // The wobble is weighted by t², so the head keeps d0 and only the tail bends.
                V3 wobble = Rng.insideUnitSphere * 0.25f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    // Speed falls from v0 at the head to taper×v0 at the tail, so the chain
                    // stretches as it flies.
                    float v = v0 * MathfM.Lerp(1f, taper, t);
                    // the tail end bends off sideways
                    V3 d = (d0 + wobble * (t * t)).normalized;
                    float r = MathfM.Lerp(maxR, minR, t) * Rng.Range(0.85f, 1.15f);
                    _spawnStrand = id; _spawnSeq = i;
                    // The head (i = 0) starts farthest out, 4 mm per node ahead of the tail, with
                    // sequence 0 and the largest radius.
                    Spawn(pos + d * (0.004f * (n - i)), d * v, r, 4f, false, false, light);
                }
            }
            // Resetting the strand id keeps later spawns from joining this chain.
            _spawnStrand = 0;
        }

        /// <summary>
        /// Wraps to 1 rather than 0, because 0 means "no strand".
        /// </summary>
        private static int NewStrand() { _strandIds++; if (_strandIds > 2_000_000) _strandIds = 1; return _strandIds; }

        // --------------------------------------------------------------- jets
        private static Jet StartJet(Wound w, float duration, float peak, float rMin, float rMax, bool flow)
        {
            // Returns null at 48 jets, so callers must tolerate a missing jet.
            if (_jets.Count >= 48) return null; // cap on simultaneous jets
            var j = new Jet
            {
                Wound = w, Source = w != null ? w.Source : _spawnSource, Pos = w.Pos, Dir = w.Normal,
                Duration = duration, Peak = peak,
                Interval = flow ? 0.028f : 0.011f, // ~36 drops/s for a flow, ~90 for a pulse
                RMin = rMin, RMax = rMax, Flow = flow,
                Strand = NewStrand(), Color = w.Color, Light = w.Light,
                Wobble = Rng.value * 100f
            };
            _jets.Add(j);
            return j;
        }

        private static void TickJets(float dt)
        {
            for (int i = _jets.Count - 1; i >= 0; i--)
            {
                var j = _jets[i];
                // Done is raised when the jet is removed, which frees the wound's dribble slot in
                // Ooze.
                j.Age += dt;
                // A jet also ends when its wound is no longer in the list (evicted, expired, or
                // anchor lost).
                if (j.Age > j.Duration || (j.Wound != null && !_wounds.Contains(j.Wound)))
                {
                    j.Done = true; _jets.RemoveAt(i); continue;
                }
                // Jets track their wound's moving position, normal and light.
                if (j.Wound != null) { j.Pos = j.Wound.Pos; j.Dir = j.Wound.Normal; j.Light = j.Wound.Light; }

                float p = j.Age / j.Duration;
                // A flow is constant. A pulse swells and fades as sin(π·1.15p)^0.6, reaching zero
                // at about 87% of its duration and staying at zero after that.
                float env = j.Flow ? 1f : MathfM.Pow(MathfM.Max(0f, MathfM.Sin(MathfM.PI * MathfM.Clamp01(p * 1.15f))), 0.6f);
                // Wobble offsets the Perlin sampling so simultaneous jets jitter differently.
                float t = j.Age * 9f + j.Wobble;
                V3 jitter = new V3(MathfM.PerlinNoise(t, 0) - 0.5f, MathfM.PerlinNoise(0, t) - 0.5f,
                    MathfM.PerlinNoise(t, t) - 0.5f) * (j.Flow ? 0.6f : 0.25f);
                // Pulses tilt slightly upward and jitter less; flows wander more.
                V3 dir = (j.Dir + (j.Flow ? V3.zero : V3.up * 0.12f) + jitter).normalized;

                j.Acc += dt;
                // The accumulator emits one drop per interval. A 50 ms frame at an 11 ms interval
                // emits 4 drops and carries 6 ms to the next frame.
                while (j.Acc >= j.Interval)
                {
                    j.Acc -= j.Interval;
                    // A speed floor of 0.05 keeps drops moving even where the envelope is zero.
                    float speed = MathfM.Max(0.05f, j.Peak * env);
                    float radius = MathfM.Lerp(j.RMin, j.RMax, env) * Rng.Range(0.9f, 1.1f);
                    _spawnColor = j.Color; _spawnSource = j.Source;
                    _spawnStrand = j.Strand; _spawnSeq = j.Seq++;
                    Spawn(j.Pos + dir * 0.01f, dir * speed, radius, 4f, false, j.Flow, j.Light);
                }
                _spawnStrand = 0;
            }
        }

        // ------------------------------------------------------ cohesion pass
        // Strand chains: consecutive blobs of a strand that stay close are linked for drawing
        // and pulled toward a shared velocity; where the chain breaks, the rest of the strand
        // continues under a new strand id.
        private static void StrandPass(float dt)
        {
            int n = 0;
            for (int i = 0; i < _count; i++)
                if (_drops[i].Strand != 0) { _sKeys[n] = ((long)_drops[i].Strand << 24) | (uint)(_drops[i].Seq & 0xFFFFFF); _sOrder[n] = i; n++; }
            if (n > 1) Array.Sort(_sKeys, _sOrder, 0, n);   // strand-major, emission order within a strand
            _sCount = n;
            int cur = -1, curId = 0;
            // At 60 fps, pull ≈ 0.021, so each linked pair trades about 2% of its relative
            // velocity. The equal and opposite change keeps the pair's summed velocity.
            float pull = MathfM.Min(1f, 2.5f * dt) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                _sLink[i] = false;
                int di = _sOrder[i];
                int strand = (int)(_sKeys[i] >> 24);
                // Drops of a strand that already broke this pass take the replacement id.
                if (strand == cur) _drops[di].Strand = curId;  // behind a break: new id
                // The last sorted entry has no successor; its link flag was cleared above.
                if (i == n - 1) break;
                int dj = _sOrder[i + 1];
                if ((int)(_sKeys[i + 1] >> 24) != strand) continue;
                ref var a = ref _drops[di]; ref var b = ref _drops[dj];
                // Seqs must differ by exactly 1, so a gap left by a killed or replaced drop breaks
                // the chain.
                bool consecutive = (_sKeys[i + 1] & 0xFFFFFF) - (_sKeys[i] & 0xFFFFFF) == 1;
                // Two 3 mm drops link within 0.06 + 0.006 × 8 = 0.108 m.
                float dist = 0.06f + (a.Radius + b.Radius) * 8f;
                if (consecutive && (a.Pos - b.Pos).sqrMagnitude < dist * dist)
                {
                    _sLink[i] = true;
                    var dv = (b.Vel - a.Vel) * pull;
                    a.Vel += dv; b.Vel -= dv;
                    continue;
                }
                // On a break, the rest of this strand gets a fresh id, so the renderer never links
                // across the gap in later frames.
                cur = strand; curId = NewStrand();
            }
        }

        /// <summary>Camera position, handed to the renderer each frame.</summary>
        private static V3 _eyePos;
        private static Camera _eyeCam;
        private static float _eyeCheck;

        private static V3 Eye()
        {
            // A missing Camera.main is looked up again at most once per real-time second; until
            // then the eye is at the origin.
            if (_eyeCam == null && Time.realtimeSinceStartup > _eyeCheck)
            {
                _eyeCheck = Time.realtimeSinceStartup + 1f;
                _eyeCam = Camera.main;
            }
            return _eyeCam != null ? (V3)_eyeCam.transform.position : V3.zero;
        }

        // ------------------------------------------------- short-lived fan

        private static void Burst(V3 pos, V3 dir, float spreadDeg, int count,
            float minSpeed, float maxSpeed, float minR, float maxR, float light, bool mist)
        {
            for (int i = 0; i < count; i++)
            {
                V3 d = RandomInCone(dir, spreadDeg);
                float speed = Rng.Range(minSpeed, maxSpeed);
                // Faster drops tend to be smaller: 70% of the blend comes from speed rank and 30%
                // is random.
                float r = MathfM.Lerp(maxR, minR, MathfM.InverseLerp(minSpeed, maxSpeed, speed) * 0.7f + Rng.value * 0.3f);
                // Mist lives 0.4–0.9 s; other drops get 4 s. Start points scatter within 8 mm.
                Spawn(pos + Rng.insideUnitSphere * 0.008f, d * speed, r,
                    mist ? Rng.Range(0.4f, 0.9f) : 4f, mist, false, light);
            }
        }

        // ---------------------------------------------------------- spawning

        private static int _raycasts, _raySum, _frames;
        private static double _msSum, _msMax;
        private static readonly Stopwatch _sw = new Stopwatch();

        // blood on ceilings drips down again: queued drips (time, point, drips left, light, color)
        private static readonly List<(float, V3, int, float, Col)> _ceiling = new List<(float, V3, int, float, Col)>();
        public static void TickCeiling()
        {
            float now = Time.time;
            for (int i = _ceiling.Count - 1; i >= 0; i--)
            {
                var c = _ceiling[i];
                // Each entry in the ceiling queue is (due time, point, drips left, light, color).
                if (now < c.Item1) continue;
                // Each drip starts at rest as a flow droplet and falls under whatever physics
                // TickDroplets applies.
                SpawnColored(c.Item5, c.Item2, V3.zero, Rng.Range(0.0025f, 0.0035f), 4f, false, true, c.Item4);
                // An entry with drips left is rescheduled 0.7–2.5 s later; the last drip removes
                // it.
                if (c.Item3 <= 1) _ceiling.RemoveAt(i);
                else _ceiling[i] = (now + Rng.Range(0.7f, 2.5f), c.Item2, c.Item3 - 1, c.Item4, c.Item5);
            }
        }

        // splat size grows with the droplet's radius and its impact speed
        private static float SplatRadius(in Droplet d, float speed)
        {
            // A 4 mm drop at 5 m/s with SplatSize 1 gives 0.004 × 2.6 × 1.5 = 0.0156, within the
            // clamp of 4–90 mm.
            return MathfM.Clamp(d.Radius * 2.6f * (1f + speed * 0.1f) * Settings.SplatSize.Value, 0.004f, 0.09f);
        }

        private static void Land(ref Droplet d, RaycastHit hit, Transform movingParent)
        {
            var n = (V3)hit.normal;
            var p = (V3)hit.point;
            float speed = d.Vel.magnitude;
            float land = LightSampler.Sample(p, n, BloodMaterials.StainIsLit);

            // On a moving body the drop only splats, as a child of that body; it never pools or
            // drips.
            if (movingParent != null)
            {
                // moving body: stain as a child so it rides along
                if (!Settings.StainProps.Value || d.Mist) return;
                _stains.Splat(p, n, Tangent(d.Vel, n), SplatRadius(in d, speed), Stretch(d.Vel, n), speed, movingParent, land, d.Color);
                return;
            }

            // Mist is fully absorbed except for its specks (about 22% of mist drops), which leave
            // half-size marks of at least 3 mm.
            if (d.Mist)
            {
                // mist leaves no pool; only the occasional speck marks the surface
                if (d.Speck)
                    _stains.Splat(p, n, Tangent(d.Vel, n), MathfM.Max(0.003f, SplatRadius(in d, speed) * 0.5f), Stretch(d.Vel, n), speed, null, land, d.Color);
                return;
            }

            // --- loose droplets: big drops count for more when they feed a pool
            float blobScale = MathfM.Clamp(MathfM.Pow(d.Radius / 0.004f, 3f), 0.2f, 6f);
            if (n.y > 0.6f)                      // floor (or gentle slope)
            {
                // Slow drops and flow drops pool. Only flow drops can exceed 3 m/s here, and those
                // also splat.
                if (d.Flow || speed < 2.2f)
                {
                    _stains.Feed(p, n, blobScale, land, d.Color);
                    if (speed > 3f)              // fast impacts also leave a splat
                        _stains.Splat(p, n, Tangent(d.Vel, n), SplatRadius(in d, speed) * 0.8f, Stretch(d.Vel, n), speed, null, land, d.Color);
                }
                else
                {
                    _stains.Splat(p, n, Tangent(d.Vel, n), SplatRadius(in d, speed), Stretch(d.Vel, n), speed, null, land, d.Color);
                    // Fast loose drops splat and, 35% of the time, feed half a pool.
                    if (Rng.value < 0.35f) _stains.Feed(p, n, blobScale * 0.5f, land, d.Color); // broken droplets pool under their splat
                }
            }
            else
            {
                // walls: decal, and big drops may run down as a drip; ceilings drip again later
                float r = SplatRadius(in d, speed);
                _stains.Splat(p, n, Tangent(d.Vel, n), r, Stretch(d.Vel, n), speed, null, land, d.Color);
                // Walls have normal.y between −0.5 and 0.6. Steeper downward faces count as
                // ceilings.
                if (n.y >= -0.5f)
                {
                    // A drip needs a splat wider than 11 mm. Its chance is DripChance scaled by
                    // volume, reaching full chance at blobScale 1.5.
                    float grow = Settings.DripChance.Value * MathfM.Clamp01(blobScale / 1.5f);
                    if (r > 0.011f && Rng.value < grow)
                    {
                        V3 down = V3.ProjectOnPlane(V3.down, n).normalized;
                        float width = MathfM.Clamp(r * 0.45f, 0.006f, 0.026f);
                        // Drip length is 20–100% of DripMaxLength, reduced for small blobs (down
                        // to 30%).
                        float len = Settings.DripMaxLength.Value * Rng.Range(0.2f, 1f) * MathfM.Clamp(blobScale / 2f, 0.3f, 1f);
                        _stains.Drip(p + down * (r * 0.35f), n, width, len, land, d.Color);
                    }
                }
                else if (blobScale > 0.7f && Rng.value < 0.6f)
                {
                    // Ceilings queue 1–3 later drips (int Range excludes 4), starting 0.4–1.6 s
                    // out and 6 mm below the surface.
                    _ceiling.Add((Time.time + Rng.Range(0.4f, 1.6f), p + n * 0.006f, Rng.Range(1, 4), land, d.Color));
                }
            }
        }
        private static void Spawn(V3 pos, V3 vel, float radius, float life, bool mist, bool flow, float light)
        {
            if (_drops.Length == 0) return;
            // When the pool is full, a random live droplet is overwritten instead of dropping the
            // new one.
            if (_count >= _drops.Length)
            {
                int i = Rng.Range(0, _count);
                _drops[i] = Make(pos, vel, radius, life, mist, flow, light);
                return;
            }
            _drops[_count++] = Make(pos, vel, radius, life, mist, flow, light);
        }

        /// <summary>
        /// Mist has eight times the drag and never joins a strand. Color, source, strand and
        /// sequence come from the ambient spawn state.
        /// </summary>
        private static Droplet Make(V3 pos, V3 vel, float radius, float life, bool mist, bool flow, float light) =>
            new Droplet
            {
                Pos = pos, Vel = vel, Radius = radius, Life = life, Light = light,
                Drag = mist ? 2.8f : 0.35f,
                Mist = mist, Speck = mist && Rng.value < 0.22f,
                Flow = flow,
                Color = _spawnColor, Source = _spawnSource,
                Strand = mist ? 0 : _spawnStrand, Seq = _spawnSeq
            };

        /// <summary>
        /// Swap-remove: the last droplet fills the slot, so array order is not stable; StrandPass
        /// re-sorts each frame.
        /// </summary>
        private static void Kill(int i) { _drops[i] = _drops[--_count]; }

        private static float _nextStatLog;

        // --------------------------------------------------------------- math helpers

        private static float Stretch(V3 vel, V3 n)
        {
            // Below 0.3 m/s a splat stays round.
            float speed = vel.magnitude;
            if (speed < 0.3f) return 1f;
            // Facing is the cosine between the impact direction and the normal. Head-on gives
            // stretch 1; a hit at 30° to the surface gives facing 0.5 and stretch 2. The result is
            // capped at 4.5.
            float facing = MathfM.Abs(V3.Dot(vel / speed, n));
            return MathfM.Clamp(1f / MathfM.Max(facing, 0.22f), 1f, 4.5f);
        }

        private static V3 Tangent(V3 vel, V3 n)
        {
            V3 t = V3.ProjectOnPlane(vel, n);
            // When the velocity lies along the normal, a random in-plane direction is used.
            return t.sqrMagnitude > 0.0001f ? t.normalized : V3.ProjectOnPlane(Rng.onUnitSphere, n).normalized;
        }

        /// <summary>Random direction inside a cone around `dir` with half-angle `deg`.</summary>
        private static V3 RandomInCone(V3 dir, float deg)
        {
            V3 a = dir.sqrMagnitude > 1e-8f ? dir.normalized : V3.forward;
            // u and v complete an orthonormal basis around the axis. Up is swapped for right near
            // vertical to avoid a degenerate cross product.
            V3 u = V3.Cross(a, MathfM.Abs(a.y) < 0.95f ? V3.up : V3.right).normalized;
            V3 v = V3.Cross(a, u);
            float phi = Rng.Range(0f, 6.2831855f);
            // Offsets are picked uniformly over a disk of radius tan(deg) one unit along the axis.
            // For 28° that radius is about 0.53; the square root spreads the samples evenly over
            // the disk's area.
            float rad = MathfM.Tan(deg * 0.017453292f) * MathfM.Sqrt(Rng.value);
            return (a + u * (MathfM.Cos(phi) * rad) + v * (MathfM.Sin(phi) * rad)).normalized;
        }
    }
}
