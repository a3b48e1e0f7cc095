/*
 * Hides the game's own blood where the mod has drawn its own. HitBridge records the point of every
 * non-player hit it handles; a prefix on the game's spawn of a surface's impact effect (its blood
 * spray and splatter) skips that effect while the mod is on, HideVanillaBlood is set and the effect
 * spawns where a hit was recorded a moment ago. Bullet-hole decals, sounds and effects away from
 * recorded hits are left alone. A scene change forgets the records.
 */
namespace BetterBlood.Patches;

using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

internal static class VanillaBlood
{
    /// <summary>How long (game seconds) and how near (metres) an effect counts as the recorded hit's.</summary>
    private const float Window = 0.25f, Reach = 0.15f;

    private static readonly List<(float, Vector3)> _recent = new();

    public static void Record(Vector3 point)
    {
        float now = Time.time;
        _recent.RemoveAll(r => now - r.Item1 > Window);
        _recent.Add((now, point));
    }

    public static void OnSceneChanged() => _recent.Clear();

    public static bool NearRecentHit(Vector3 p)
    {
        float now = Time.time;
        foreach (var r in _recent)
            if (now - r.Item1 <= Window && (r.Item2 - p).sqrMagnitude < Reach * Reach) return true;
        return false;
    }
}

[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.SpawnEffect))]
internal static class VanillaBloodPatch
{
    private static bool Prefix(ImpactProperties __instance, Spawnable spawnable, Vector3 position)
    {
        try
        {
            if (!Settings.Enabled.Value || !Settings.HideVanillaBlood.Value || spawnable == null) return true;
            var sd = __instance.surfaceData ?? __instance._cachedSurfaceData;
            // Only the blood effect is hidden; the bullet decal is another spawnable of the surface.
            if (sd == null || spawnable != sd.impactEffectSpawnable) return true;
            return !VanillaBlood.NearRecentHit(position);
        }
        catch { return true; }
    }
}
