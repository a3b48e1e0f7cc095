/*
 * Builds the BoneMenu settings tree: a root page with sub-pages for player, pools, wounds, colour
 * and performance. Each control starts at its preference's current value, and its callback writes
 * back through Set or SetChannel. Those helpers only push a save deadline one second ahead;
 * FlushSave does the real MelonPreferences.Save once that deadline has passed, so a burst of
 * slider steps ends in one write. Some callbacks also rebuild materials or clear the colour cache.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace BetterBlood;

/// <summary>
/// In-game settings UI built with BoneMenu. Every control writes back into its
/// MelonPreferences entry; the preferences are saved a second after the last change.
/// </summary>
internal static class BloodMenu
{
    private static readonly Color Red = new(0.85f, 0.12f, 0.12f);
    private static readonly Color Pale = new(1f, 0.75f, 0.75f);

    public static void Create()
    {
        // Every control reads its starting value once, when Create runs, so later changes made
        // elsewhere do not move the controls.
        var root = Page.Root.CreatePage("MadnessBlood", Red, maxEntries: 0, randomColor: true);

        root.CreateBool("Enabled", Red, Settings.Enabled.Value, v => Set(Settings.Enabled, v));
        // After the start value come the step and the range: here 0 to 5 in steps of 0.25.
        root.CreateFloat("Blood Amount", Pale, Settings.BloodAmount.Value, 0.25f, 0f, 5f,
            v => Set(Settings.BloodAmount, v));
        root.CreateFloat("Gush Strength", Pale, Settings.GushStrength.Value, 0.25f, 0.25f, 3f,
            v => Set(Settings.GushStrength, v));
        root.CreateFloat("Bleed Time (s)", Pale, Settings.BleedDuration.Value, 2f, 2f, 60f,
            v => Set(Settings.BleedDuration, v));
        root.CreateBool("Hide BONELAB Blood", Pale, Settings.HideVanillaBlood.Value,
            v => Set(Settings.HideVanillaBlood, v));
        root.CreateBool("Flat Blood (unlit)", new Color(1f, 0.55f, 0.85f), Settings.FlatBlood.Value,
            v =>
            {
                Set(Settings.FlatBlood, v);
                // The rebuild runs after the write, so it happens with the new value already
                // stored.
                BloodSystem.RebuildMaterials();
            });
        root.CreateFloat("Corpse Bleed x", Pale, Settings.DeadBleedMultiplier.Value, 0.5f, 1f, 6f,
            v => Set(Settings.DeadBleedMultiplier, v));

        // Player has its own page with its own amount slider.
        var player = root.CreatePage("Player", Red, maxEntries: 0, randomColor: true);
        player.CreateBool("Player Bleeds", Pale, Settings.PlayerBleeds.Value,
            v => Set(Settings.PlayerBleeds, v));
        player.CreateFloat("Player Blood Amount", Pale, Settings.PlayerBloodScale.Value, 0.1f, 0f, 2f,
            v => Set(Settings.PlayerBloodScale, v));

        var pools = root.CreatePage("Pools & Drips", Red, maxEntries: 0, randomColor: true);
        pools.CreateFloat("Max Pool Size (m)", Pale, Settings.PoolMaxRadius.Value, 0.1f, 0.1f, 1.5f,
            v => Set(Settings.PoolMaxRadius, v));
        pools.CreateFloat("Pool Spread", Pale, Settings.PoolGrowth.Value, 0.25f, 0.25f, 4f,
            v => Set(Settings.PoolGrowth, v));
        pools.CreateFloat("Splat Size", Pale, Settings.SplatSize.Value, 0.25f, 0.25f, 3f,
            v => Set(Settings.SplatSize, v));
        pools.CreateFloat("Wall Drip Chance", Pale, Settings.DripChance.Value, 0.1f, 0f, 1f,
            v => Set(Settings.DripChance, v));
        pools.CreateFloat("Max Drip Length (m)", Pale, Settings.DripMaxLength.Value, 0.1f, 0.1f, 2f,
            v => Set(Settings.DripMaxLength, v));
        pools.CreateBool("Stain Moving Objects", Pale, Settings.StainProps.Value,
            v => Set(Settings.StainProps, v));

        var wounds = root.CreatePage("Wounds", Red, maxEntries: 0, randomColor: true);
        wounds.CreateBool("Arterial Spurts", Pale, Settings.ArterialPulses.Value,
            v => Set(Settings.ArterialPulses, v));
        wounds.CreateBool("Exit Wounds", Pale, Settings.ExitWounds.Value,
            v => Set(Settings.ExitWounds, v));
        wounds.CreateFloat("Reference Damage", Pale, Settings.ReferenceDamage.Value, 0.1f, 0.1f, 10f,
            v => Set(Settings.ReferenceDamage, v));

        var col = root.CreatePage("Colour", Red, maxEntries: 0, randomColor: true);
        col.CreateBool("Use Body Blood Colour", Pale, Settings.UseBodyBloodColor.Value, v =>
        {
            Set(Settings.UseBodyBloodColor, v);
            // Clearing the cache after the switch keeps colours held from before the change from
            // being reused.
            BloodColors.ClearCache();
        });
        // Start values are snapped to the 0.02 slider step so stepping lands on the same grid.
        Color current = Settings.ParsedBloodColor();
        col.CreateFloat("Red", new Color(1f, 0.4f, 0.4f), Round(current.r), 0.02f, 0f, 1f,
            v => SetChannel(0, v));
        col.CreateFloat("Green", new Color(0.4f, 1f, 0.4f), Round(current.g), 0.02f, 0f, 1f,
            v => SetChannel(1, v));
        col.CreateFloat("Blue", new Color(0.5f, 0.6f, 1f), Round(current.b), 0.02f, 0f, 1f,
            v => SetChannel(2, v));
        col.CreateFunction("Reset Colour", Pale, () =>
        {
            // Only the stored string is reset; the R, G and B sliders keep their old positions,
            // hence the log line.
            Settings.BloodColor.Value = Settings.BloodColor.DefaultValue;
            Save();
            BloodColors.ClearCache();
            MelonLogger.Msg("MadnessBlood: blood colour reset (reopen the page to see the sliders update).");
        });

        var perf = root.CreatePage("Performance", Red, maxEntries: 0, randomColor: true);
        // The limits step in 250s from 250 to 8000, so the menu can never set them to zero.
        perf.CreateInt("Max Droplets", Pale, Settings.MaxDroplets.Value, 250, 250, 8000,
            v => Set(Settings.MaxDroplets, v));
        perf.CreateInt("Max Stains", Pale, Settings.MaxStains.Value, 250, 250, 8000,
            v => Set(Settings.MaxStains, v));
        perf.CreateInt("Max Bleeding Wounds", Pale, Settings.MaxWounds.Value, 4, 4, 128,
            v => Set(Settings.MaxWounds, v));
        perf.CreateFunction("Log Performance Stats", Pale, BloodSystem.LogStats);
        perf.CreateFloat("Stain Lifetime (s, 0=forever)", Pale, Settings.StainLifetime.Value, 30f, 0f, 1800f,
            v => Set(Settings.StainLifetime, v));

        root.CreateFunction("Test Spray (where you look)", Red, BloodSystem.TestSpray);
        root.CreateFunction("Clear All Blood", Red, BloodSystem.Clear);

        MelonLogger.Msg("BoneMenu page added: BoneMenu > MadnessBlood.");
    }

    /// <summary>
    /// Generic so one helper serves bool, float and int entries; the value is stored at once, but
    /// the disk write is only scheduled.
    /// </summary>
    private static void Set<T>(MelonPreferences_Entry<T> entry, T value)
    {
        entry.Value = value;
        Save();
    }

    private static void SetChannel(int ch, float v)
    {
        // The stored colour is read again so the other two channels keep their saved values;
        // indexes 0, 1 and 2 are r, g and b.
        Color c = Settings.ParsedBloodColor();
        c[ch] = Mathf.Clamp01(v);
        // Invariant culture keeps a dot as decimal separator on any locale, and 0.### keeps up to
        // three decimals: 0.54, 0.1, 0.1 is stored as 0.54, 0.1, 0.1.
        Settings.BloodColor.Value =
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:0.###}, {1:0.###}, {2:0.###}", c.r, c.g, c.b);
        Save();
        BloodColors.ClearCache();
    }

    /// <summary>
    /// Snaps to the nearest 0.02: 0.537 × 50 = 26.85, rounded to 27, divided by 50 gives 0.54.
    /// </summary>
    private static float Round(float v) => Mathf.Round(v * 50f) / 50f;

    // Writes are held for a second after the last change instead of saving on every
    // slider step.
    private static float _saveAt = -1f;

    /// <summary>
    /// Each call resets the deadline to one second from now, so steady dragging keeps postponing
    /// the write; -1 means nothing is pending.
    /// </summary>
    private static void Save() => _saveAt = Time.realtimeSinceStartup + 1f;

    public static void FlushSave()
    {
        // The write happens only here, so nothing reaches disk unless this is called again after
        // the deadline.
        if (_saveAt < 0f || Time.realtimeSinceStartup < _saveAt) return;
        // The pending mark is cleared before saving, so a save that throws is dropped until the
        // next change schedules another.
        _saveAt = -1f;
        try { MelonPreferences.Save(); }
        catch { }
    }
}
