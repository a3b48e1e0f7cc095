/*
 * Picks the colour for each blood burst from the surface that was hit. For checks the setting
 * first. It then asks FromCollider for an ImpactProperties surface and falls back to the avatar
 * surface from FromRig. FromSurface turns whichever surface it finds into a colour through Map and
 * caches the result per native surface pointer until ClearCache runs. Any exception along the way
 * yields the configured colour.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;

namespace BetterBlood;

/// <summary>
/// Per-surface blood colour.
///
/// Surface data reaches us two ways, tried in order:
///   1. damage collider -> own / attachedRigidbody / parent ImpactProperties (props, weapons)
///   2. rig Health -> RigManager -> Avatar surface data
/// and otherwise the configured colour is used.
///
/// Not destructive: it never writes to any shared SurfaceData or AvatarData asset, only reads.
/// </summary>
internal static class BloodColors
{
    /// <summary>The configured blood colour.</summary>
    public static Color Default => Settings.ParsedBloodColor();

    /// <summary>
    /// The colour a blood burst triggered at <paramref name="col"/> should use.
    /// The collider's surface wins; the rig's avatar surface is used when the collider has none.
    /// </summary>
    public static Color For(Collider col, Health rigHealth)
    {
        // With body colouring turned off, no surface lookup happens at all.
        if (!Settings.UseBodyBloodColor.Value) return Default;
        try
        {
            SurfaceData sd = FromCollider(col);
            if (sd == null && rigHealth != null) sd = FromRig(rigHealth);
            return sd != null ? FromSurface(sd) : Default;
        }
        catch { return Default; }
    }

    /// <summary>Clears the surface-colour cache (call from OnSceneWasLoaded).</summary>
    public static void ClearCache() => _cache.Clear();

    // ---------------------------------------------------------------

    private static SurfaceData FromCollider(Collider col)
    {
        if (col == null) return null;
        ImpactProperties ip = col.GetComponent<ImpactProperties>();
        if (ip == null && col.attachedRigidbody != null) ip = col.attachedRigidbody.GetComponent<ImpactProperties>();
        // The search order is the collider itself, then its rigidbody's object, then up the parent
        // chain, so the nearest ImpactProperties wins.
        if (ip == null) ip = col.GetComponentInParent<ImpactProperties>();
        if (ip == null) return null;
        SurfaceData sd = null;
        // Each read has its own try, so a throwing surfaceData still lets the cached field be
        // tried; if both fail the result is null and For moves on to the rig.
        try { sd = ip.surfaceData; } catch { }
        if (sd == null) { try { sd = ip._cachedSurfaceData; } catch { } }
        return sd;
    }

    /// <summary>
    /// Follows the health component to its rig and the rig's avatar; any missing link gives null,
    /// and For then uses the configured colour.
    /// </summary>
    private static SurfaceData FromRig(Health h)
    {
        RigManager rig = h._rigManager;
        if (rig == null) return null;
        Il2CppSLZ.VRMK.Avatar avatar = rig._avatar;
        return avatar != null ? avatar.surfaceData : null;
    }

    /// <summary>
    /// Both sets are keyed by the native pointer of the surface asset, so each surface is mapped
    /// once per cache lifetime. ClearCache never empties _logged, so a surface is logged only the
    /// first time it is mapped, even when a later scene maps it again.
    /// </summary>
    private static readonly Dictionary<nint, Color> _cache = new Dictionary<nint, Color>();
    private static readonly HashSet<nint> _logged = new HashSet<nint>();

    /// <summary>Renders surface tint into a usable body colour.</summary>
    private static Color FromSurface(SurfaceData sd)
    {
        nint key = sd.Pointer;
        if (_cache.TryGetValue(key, out Color cached)) return cached;

        Color tint = sd.ParicleColorTint;
        Color mapped = Map(tint);
        _cache[key] = mapped;

        if (_logged.Add(key))
            MelonLogger.Msg($"MadnessBlood: surface '{sd.name}' tint ({tint.r:0.##}, {tint.g:0.##}, {tint.b:0.##}) -> " +
                            $"blood ({mapped.r:0.##}, {mapped.g:0.##}, {mapped.b:0.##})");
        return mapped;
    }

    /// <summary>
    /// Keeps the tint's hue with a value chosen by hue band. Neutral/dark surfaces and
    /// reds/magentas keep the configured colour.
    /// </summary>
    private static Color Map(Color tint)
    {
        if (tint.a <= 0.01f) return Default;

        // Compress tint channels into 0..1 before converting.
        tint = new Color(tint.r / (1f + tint.r), tint.g / (1f + tint.g), tint.b / (1f + tint.b));

        // The x/(1+x) squeeze keeps every non-negative channel below 1: 0 stays 0, 1 becomes 0.5
        // and 3 becomes 0.75. Example: tint (1, 0.5, 0) becomes (0.5, 0.33, 0), which has hue
        // 0.11, saturation 1 and value 0.5.
        Color.RGBToHSV(tint, out float h, out float s, out float v);
        if (s < 0.25f || v < 0.05f) return Default;                 // neutral grey/white/black
        if (h < 0.02f || h > 0.96f) return Default;                 // reds and magentas: stock blood

        // Hues below 0.2 get value 0.75, hues below 0.45 get 0.6 and the rest get 0.5, while
        // saturation is raised by 10% and held between 0.7 and 1. In the running example, hue 0.11
        // gives value 0.75 and saturation 1, so the blood comes out as (0.75, 0.5, 0).
        float val = h < 0.2f ? 0.75f : h < 0.45f ? 0.6f : 0.5f;
        return Color.HSVToRGB(h, Mathf.Clamp(s * 1.1f, 0.7f, 1f), val);
    }
}
