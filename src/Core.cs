/*
 * MelonLoader entry point for the mod. On startup it loads settings, parses the test-spray key and
 * parses it again whenever that preference changes, then installs each Harmony patch class on its
 * own, counting and logging failures. Once all mods have loaded it builds the menu, but only if a
 * loaded assembly is named BoneLib. Each frame it saves menu changes, then, if the mod is enabled,
 * checks the test key and advances BloodSystem; on each new scene it resets blood state in three
 * systems.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace BetterBlood;

public class Core : MelonMod
{
    private KeyCode _testKey;
    /// <summary>
    /// Set once Input throws, after which the test key is no longer polled.
    /// </summary>
    private bool _inputBroken;
    private bool _menu;

    public override void OnInitializeMelon()
    {
        Settings.Init();
        ParseKey();
        Settings.TestKey.OnEntryValueChanged.Subscribe((_, __) => ParseKey());

        // Hand-rolled instead of PatchAll: one broken hook should not stop the rest from installing.
        int ok = 0, failed = 0;
        foreach (Type t in typeof(Core).Assembly.GetTypes())
        {
            // Only types that carry a class-level HarmonyPatch attribute are patched.
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try { HarmonyInstance.CreateClassProcessor(t).Patch(); ok++; }
            catch (Exception ex)
            {
                failed++;
                // The inner exception's message is logged when there is one, otherwise the outer
                // one.
                MelonLogger.Warning($"MadnessBlood: hook {t.Name} failed to install: " +
                    $"{ex.InnerException?.Message ?? ex.Message}");
            }
        }

        MelonLogger.Msg($"Hooks installed: {ok}" + (failed > 0 ? $", {failed} failed (see above)." : "."));
        MelonLogger.Msg($"MadnessBlood {Mod.Version} loaded. Settings: UserData/MelonPreferences.cfg [MadnessBlood]." +
            (_testKey != KeyCode.None ? $" Press {_testKey} on the desktop keyboard for a test spray." : ""));
    }

    // The menu code lives in separate non-inlined methods, so this method never needs
    // BoneLib's types to be compiled and still runs when BoneLib is not installed.
    public override void OnLateInitializeMelon()
    {
        bool hasBoneLib = false;
        // BoneLib is detected by assembly name only.
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == "BoneLib") { hasBoneLib = true; break; }

        if (!hasBoneLib)
        {
            MelonLogger.Msg("BoneLib not found - no in-game menu; edit UserData/MelonPreferences.cfg instead.");
            return;
        }

        try
        {
            CreateMenu();
            _menu = true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("BoneMenu setup failed: " + ex.Message);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FlushMenuSave() => BloodMenu.FlushSave();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CreateMenu() => BloodMenu.Create();

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        BloodSystem.Clear();
        BloodMaterials.OnSceneChanged();
        BetterBlood.Patches.VanillaBlood.OnSceneChanged();
    }

    public override void OnUpdate()
    {
        // Runs before the Enabled check, so menu changes are saved even while the mod is disabled.
        if (_menu) FlushMenuSave(); // Deferred preference save.
        if (!Settings.Enabled.Value) return;

        if (_testKey != KeyCode.None && !_inputBroken)
        {
            try { if (Input.GetKeyDown(_testKey)) BloodSystem.TestSpray(); }
            catch { _inputBroken = true; }
        }
        BloodSystem.Tick(Time.deltaTime);
    }

    public override void OnDeinitializeMelon() => HarmonyInstance.UnpatchSelf();

    private void ParseKey()
    {
        string s = Settings.TestKey.Value?.Trim();
        // Matching is case-insensitive; an empty, blank or unknown name gives KeyCode.None, which
        // turns the test spray off.
        _testKey = !string.IsNullOrEmpty(s) && Enum.TryParse(s, true, out KeyCode k) ? k : KeyCode.None;
    }
}
