/*
 * Turns Unity's interpolated light probe into one brightness multiplier for droplet color. Sample
 * returns 1 early when lighting is off or sampling has failed. Otherwise it checks a 64-slot cache
 * keyed by grid cell and face, and only on a miss or an entry older than 1 s does it call
 * SampleNow, which evaluates the probe toward the surface normal. Any exception there sets
 * _broken, which disables sampling from then on.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BetterBlood.FastMath;
namespace BetterBlood
{
    internal static class LightSampler
    {
        private static Il2CppStructArray<Vector3> _dirs;
        private static Il2CppStructArray<Color> _results;
        private static bool _broken;

        // SH evaluations are costly, so results are cached for 1 s, keyed by position
        // (0.5 m grid) and face. Droplets stand still on a wall for seconds, and a dripping
        // trail only pays on the head.
        private static readonly Entry[] _cache = new Entry[64];
        private struct Entry { public long Key; public float Value; public float Time; }

        /// Brightness factor for the blood tint, taken as a clamped slice of what the light
        /// probe gives at that spot. Returns 1 when lighting is handled by the shader or off.
        public static float Sample(V3 pos, V3 normal, bool shaderIsLit)
        {
            if (shaderIsLit || Settings.FlatBlood.Value || !Settings.ApproximateLighting.Value || _broken) return 1f;

            long key = CacheKey(pos, normal);
            // The multiply spreads the key's bits into the high end, and the shift by 58 keeps 6
            // of them, giving a slot from 0 to 63; keys that share a slot simply overwrite each
            // other.
            int slot = (int)((ulong)(key * unchecked((long)0x9E3779B97F4A7C15)) >> 58); // top 6 bits
            float now = Time.time;
            ref Entry e = ref _cache[slot];
            if (e.Key == key && now - e.Time < 1f) return e.Value;

            float light = SampleNow(pos, normal);
            e.Key = key; e.Value = light; e.Time = now;
            return light;
        }

        /// <summary>
        /// p.x = 1.3 gives cell 2, while -0.2 gives -1, masked to 65535, so cells repeat every
        /// 32768 m along each axis.
        /// </summary>
        private static long CacheKey(V3 p, V3 n)
        {
            // 0.5 m position grid, 16 bits per axis.
            long xi = MathfM.FloorToInt(p.x * 2f) & 0xFFFF;
            long yi = MathfM.FloorToInt(p.y * 2f) & 0xFFFF;
            long zi = MathfM.FloorToInt(p.z * 2f) & 0xFFFF;
            // Face: +y up, -y down, else which horizontal axis dominates.
            float ax = MathfM.Abs(n.x), ay = MathfM.Abs(n.y), az = MathfM.Abs(n.z);
            // A normal of (0.2, -0.9, 0.1) picks face 1; ties favour y, then x.
            long face = ay >= ax && ay >= az ? (n.y >= 0f ? 0 : 1) : (ax >= az ? (n.x >= 0f ? 2 : 3) : (n.z >= 0f ? 4 : 5));
            // x fills bits 40..55, y bits 24..39, z bits 8..23, and face + 1 the low byte.
            return (xi << 40) | (yi << 24) | (zi << 8) | (face + 1);
        }

        private static float SampleNow(V3 pos, V3 normal)
        {
            try
            {
                // The one-element buffers are allocated once and reused on every call.
                _dirs ??= new Il2CppStructArray<Vector3>(1);
                _results ??= new Il2CppStructArray<Color>(1);
                LightProbes.GetInterpolatedProbe(pos, null, out SphericalHarmonicsL2 sh);
                float probeEnergy = MathfM.Abs(sh[0, 0]) + MathfM.Abs(sh[1, 0]) + MathfM.Abs(sh[2, 0]);
                if (probeEnergy < 0.00001f) return 1f; // probe returned zero: no light data here, leave the tint alone
                V3 n0 = normal.sqrMagnitude > 0.01f ? normal.normalized : V3.up;
                _dirs[0] = n0;
                sh.Evaluate(_dirs, _results);
                Col c = _results[0];
                // Luma weights reduce the color to a brightness, which is boosted by 1.4 and
                // clamped: grey 0.5 gives 0.7, and anything above about 0.71 clamps to 1.
                return MathfM.Clamp((c.r * 0.3f + c.g * 0.59f + c.b * 0.11f) * 1.4f, Settings.MinBrightness.Value, 1f);
            }
            catch { _broken = true; return 1f; }
        }
    }
}
