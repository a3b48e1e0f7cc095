/*
 * Declares the mod's MelonPreferences entries and creates them all under one category in Init.
 * Every entry field stays null until Init runs, so Init must come before any Value is read.
 * SplatMesh reads DoubleSidedStains while it builds triangles. ParsedBloodColor turns the
 * free-text colour setting into a Color and falls back to a fixed colour on any bad input.
 */
using MelonLoader;
using UnityEngine;

namespace BetterBlood;

internal static class Settings
{
    /// <summary>
    /// Gameplay entries set how much blood a wound makes, how long it bleeds and how stains spread.
    /// Each one is null until Init assigns it.
    /// </summary>
    public static MelonPreferences_Entry<bool> Enabled;
    public static MelonPreferences_Entry<float> BloodAmount;
    public static MelonPreferences_Entry<float> GushStrength;
    public static MelonPreferences_Entry<float> ReferenceDamage;
    public static MelonPreferences_Entry<float> BleedDuration;
    public static MelonPreferences_Entry<float> DeadBleedMultiplier;
    public static MelonPreferences_Entry<bool> ArterialPulses;
    public static MelonPreferences_Entry<bool> ExitWounds;
    public static MelonPreferences_Entry<bool> PlayerBleeds;
    public static MelonPreferences_Entry<float> PlayerBloodScale;
    public static MelonPreferences_Entry<float> SplatSize;
    public static MelonPreferences_Entry<float> PoolMaxRadius;
    public static MelonPreferences_Entry<float> PoolGrowth;
    public static MelonPreferences_Entry<float> DripChance;
    public static MelonPreferences_Entry<float> DripMaxLength;
    public static MelonPreferences_Entry<bool> StainProps;

    /// <summary>
    /// Appearance entries. BloodColor is free text and is meant to be read through ParsedBloodColor
    /// rather than used raw.
    /// </summary>
    public static MelonPreferences_Entry<string> BloodColor;
    public static MelonPreferences_Entry<bool> UseBodyBloodColor;
    public static MelonPreferences_Entry<bool> FlatBlood;
    public static MelonPreferences_Entry<bool> HideVanillaBlood;
    public static MelonPreferences_Entry<bool> ApproximateLighting;
    public static MelonPreferences_Entry<float> MinBrightness;

    /// <summary>
    /// Budget and stain entries. SplatMesh.Tri reads DoubleSidedStains for every triangle it adds,
    /// so a change only affects meshes built after it. While it is on, those meshes have twice the
    /// index count.
    /// </summary>
    public static MelonPreferences_Entry<int> MaxDroplets;
    public static MelonPreferences_Entry<int> MaxStains;
    public static MelonPreferences_Entry<int> MaxWounds;
    public static MelonPreferences_Entry<float> StainLifetime;
    public static MelonPreferences_Entry<bool> DoubleSidedStains;

    /// <summary>
    /// Material and diagnostic entries. They hold names as plain text, and nothing here checks
    /// them.
    /// </summary>
    public static MelonPreferences_Entry<string> DropletMaterial;
    public static MelonPreferences_Entry<string> StainMaterial;
    public static MelonPreferences_Entry<string> ShaderOverride;
    public static MelonPreferences_Entry<bool> DumpMaterials;
    public static MelonPreferences_Entry<bool> DebugLogging;
    public static MelonPreferences_Entry<string> TestKey;

    /// <summary>
    /// Creates the category and every entry. MelonPreferences keeps a value already saved under an
    /// entry's identifier, so these defaults only apply when none is stored. The first string
    /// argument is that identifier, so renaming it starts a fresh entry at its default.
    /// </summary>
    public static void Init()
    {
        // All entries share this one category, and stored values are grouped under its identifier.
        var c = MelonPreferences.CreateCategory("MadnessBlood", "MadnessBlood");
        Enabled = c.CreateEntry("Enabled", true, "Enabled");
        BloodAmount = c.CreateEntry("BloodAmount", 1f, "Blood amount",
            description: "Overall multiplier on how many droplets every wound produces. 0.5 = half, 2 = double.");
        GushStrength = c.CreateEntry("GushStrength", 1f, "Gush strength",
            description: "Multiplier on how fast blood sprays out of wounds (how far it flies).");
        ReferenceDamage = c.CreateEntry("ReferenceDamage", 1f, "Reference damage",
            description: "Damage value that counts as a 'normal' hit. " +
                         "Lower it if small guns barely bleed, raise it if everything gushes.");
        BleedDuration = c.CreateEntry("BleedDuration", 14f, "Bleed duration (s)",
            description: "How long a wound keeps bleeding on a living body.");
        DeadBleedMultiplier = c.CreateEntry("DeadBleedMultiplier", 2.5f, "Dead bleed multiplier",
            description: "Corpses keep oozing this many times longer, so pools form under them.");
        ArterialPulses = c.CreateEntry("ArterialPulses", true, "Arterial pulses",
            description: "Heavy wounds on living bodies spurt in time with a heartbeat.");
        ExitWounds = c.CreateEntry("ExitWounds", true, "Exit wounds",
            description: "Bullets blow a spray out of the far side of the body onto whatever is behind it.");
        PlayerBleeds = c.CreateEntry("PlayerBleeds", true, "Player bleeds",
            description: "Spawn blood when you get hurt (never from your head, to keep your view clear).");
        PlayerBloodScale = c.CreateEntry("PlayerBloodScale", 0.4f, "Player blood scale",
            description: "Blood amount multiplier for wounds on your own body.");
        SplatSize = c.CreateEntry("SplatSize", 1f, "Splat size",
            description: "Multiplier on splatter stain size.");
        PoolMaxRadius = c.CreateEntry("PoolMaxRadius", 0.5f, "Max pool radius (m)",
            description: "Largest a single pool can spread.");
        PoolGrowth = c.CreateEntry("PoolGrowth", 1f, "Pool growth",
            description: "How much each drop that lands in a pool makes it spread.");
        DripChance = c.CreateEntry("DripChance", 0.55f, "Wall drip chance",
            description: "Chance (0-1) that a decent-sized splat on a wall starts running down it.");
        DripMaxLength = c.CreateEntry("DripMaxLength", 0.7f, "Max drip length (m)",
            description: "Longest a drip can run down a wall.");
        StainProps = c.CreateEntry("StainProps", true, "Stain moving props",
            description: "Allow stains to stick to kinematic/moving objects (doors, elevators). " +
                         "Loose physics props are never stained.");

        // Kept as text so it can be edited by hand. The default matches the fallback in
        // ParsedBloodColor, so broken text and an untouched setting give the same colour.
        BloodColor = c.CreateEntry("BloodColor", "0.32, 0.015, 0.015", "Blood colour (r, g, b)",
            description: "Base blood colour, 0-1 per channel.");
        HideVanillaBlood = c.CreateEntry("HideVanillaBlood", true, "Hide BONELAB blood",
            description: "Hide the game's own blood spray and splatter decals while MadnessBlood is on " +
                         "(bullet holes on bodies and hit sounds are kept).");
        FlatBlood = c.CreateEntry("FlatBlood", true, "Flat blood",
            description: "Just for fun: draw all blood as solid, unlit colour - no lighting, shine or shading.");
        UseBodyBloodColor = c.CreateEntry("UseBodyBloodColor", true, "Use body blood colour",
            description: "Tint blood from the NPC's / avatar's surface type (blue-blooded avatars bleed blue). " +
                         "Normal red bodies use BloodColor.");
        ApproximateLighting = c.CreateEntry("ApproximateLighting", true, "Approximate lighting",
            description: "Darken blood in dark areas using the level's light probes " +
                         "(only used with unlit shaders).");
        MinBrightness = c.CreateEntry("MinBrightness", 0.18f, "Min brightness",
            description: "Darkest that blood is allowed to get from lighting.");

        MaxDroplets = c.CreateEntry("MaxDroplets", 700, "Max droplets", description: "Airborne droplets simulated at once.");
        MaxStains = c.CreateEntry("MaxStains", 8000, "Max stains",
            description: "Splats, pools and drips kept at once; past this the oldest are removed. " +
                         "Tiny mist specks have their own budget of the same size.");
        MaxWounds = c.CreateEntry("MaxWounds", 32, "Max bleeding wounds", description: "Wounds bleeding at once; the oldest stop first.");
        DoubleSidedStains = c.CreateEntry("DoubleSidedStains", false, "Double-sided stains",
            description: "Only turn on if stains are invisible on some surfaces. Doubles stain triangle cost.");
        StainLifetime = c.CreateEntry("StainLifetime", 0f, "Stain lifetime (s)",
            description: "Seconds before a stain dries up and disappears. 0 = never.");

        // Field names and stored identifiers differ here: DropletMaterial is saved as
        // DropletMaterialName and StainMaterial as StainMaterialName. That matters when editing
        // the preferences file by hand.
        DropletMaterial = c.CreateEntry("DropletMaterialName", "", "Droplet material name",
            description: "Force a specific in-game material (exact name, see UserData/MadnessBlood/materials.txt). Empty = automatic.");
        StainMaterial = c.CreateEntry("StainMaterialName", "", "Stain material name",
            description: "Force a specific in-game material for stains. Empty = automatic.");
        ShaderOverride = c.CreateEntry("ShaderOverride", "", "Shader override",
            description: "Force a shader by name for both droplets and stains. Empty = automatic.");
        DumpMaterials = c.CreateEntry("DumpMaterials", true, "Dump materials",
            description: "Write the shaders/materials found in each level to UserData/MadnessBlood/materials.txt.");
        DebugLogging = c.CreateEntry("DebugLogging", false, "Debug logging", description: "Log every hit with its damage values.");
        // The key is stored as a name string and is not checked here.
        TestKey = c.CreateEntry("TestKey", "B", "Test key",
            description: "Desktop key that sprays a test wound where the camera is looking. Empty = disabled.");
    }

    /// <summary>Parses the configured blood colour, falling back to the default colour.</summary>
    public static Color ParsedBloodColor()
    {
        // Every failure inside the try lands in the catch instead of reaching the caller. That
        // covers fewer than three comma parts (index out of range), a part that is not a number,
        // and a null string.
        try
        {
            // Splits on commas only. Spaces are trimmed from each part, and parts after the third
            // are ignored, so "0.5, 0.1, 0.1, 9" still parses.
            var p = BloodColor.Value.Split(',');
            // Invariant culture keeps the decimal separator a dot whatever the system locale. Each
            // channel is clamped to 0-1, so "2, 0.5, -1" gives (1, 0.5, 0). Alpha is always 1.
            return new Color(
                Mathf.Clamp01(float.Parse(p[0].Trim(), System.Globalization.CultureInfo.InvariantCulture)),
                Mathf.Clamp01(float.Parse(p[1].Trim(), System.Globalization.CultureInfo.InvariantCulture)),
                Mathf.Clamp01(float.Parse(p[2].Trim(), System.Globalization.CultureInfo.InvariantCulture)),
                1f);
        }
        catch
        {
            // Same numbers as the BloodColor default, so a broken setting looks exactly like an
            // unchanged one.
            return new Color(0.32f, 0.015f, 0.015f, 1f);
        }
    }
}
