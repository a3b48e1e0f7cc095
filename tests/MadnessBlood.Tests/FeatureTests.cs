// One test per feature of the mod, driven through the example host as a user would.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using BetterBlood;
using Xunit;

namespace MadnessBlood.Tests;

public class FeatureTests
{
    /// <summary>
    /// Menu path that empties droplets, wounds and stains at once. Tests put it before a step so
    /// the counts that follow belong to that step alone.
    /// </summary>
    private const string Clear = "menu MadnessBlood/Clear All Blood";

    /// <summary>
    /// Private BloodSystem statics read by reflection: the live droplet count, the wound list and
    /// the stain manager's count.
    /// </summary>
    private static int Drops => Session.Field<int>(typeof(BloodSystem), "_count");
    private static List<Wound> Wounds => Session.Field<List<Wound>>(typeof(BloodSystem), "_wounds");
    private static int Stains => Session.Field<StainManager>(typeof(BloodSystem), "_stains").Count;

    /// <summary>The first droplet's colour as `look` prints it.</summary>
    private static float[] DropletColour(string look)
    {
        // Takes the first three RGBA components printed after the droplet object's name. The
        // pattern accepts only unsigned decimals, and a failed match fails the test with the whole
        // look output.
        var m = Regex.Match(look, @"MadnessBlood_Droplets .*colour RGBA\(([\d.]+), ([\d.]+), ([\d.]+)");
        Assert.True(m.Success, "no droplets on screen:\n" + look);
        // Parsed with the invariant culture, so the decimal point reads the same under any machine
        // locale.
        return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Runs the built host as its own process (a fresh game) in a temp folder and returns its output.</summary>
    private static string RunHost(string stdin, params string[] args)
    {
        // A fresh temp folder per run keeps what the child process writes away from other runs.
        // The finally block deletes it even when an assertion throws.
        string dir = Directory.CreateTempSubdirectory("madnessblood-host-").FullName;
        try
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // The whole script is written and stdin closed before stdout is read to the end.
            // Reading before WaitForExit keeps the child from blocking on a full output pipe.
            p.StandardInput.Write(stdin);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            // Fails the test if the host has not exited within 60 s.
            Assert.True(p.WaitForExit(60_000));
            return output;
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void StartUp_InstallsHooks_NamesTestKey_CreatesSettings()
    {
        using var s = new Session();
        // Five is the same hook count that Unload_RemovesAllHooks checks against Harmony.
        Assert.Contains("Hooks installed: 5.", s.Output);
        Assert.Contains("Press B on the desktop keyboard", s.Output);
        // The config file is read only after Quit.
        s.Quit();
        string cfg = File.ReadAllText(s.Cfg);
        Assert.Contains("[MadnessBlood]", cfg);
        Assert.Contains("TestKey = \"B\"", cfg);
        Assert.Contains("MaxWounds = 32", cfg);
    }

    [Fact]
    public void Menu_PageTreeWithBoneLib_NoticeWithout()
    {
        using (var s = new Session())
        {
            string tree = s.Do("menu");
            foreach (var page in new[] { "MadnessBlood/", "  Player/", "  Pools & Drips/", "  Wounds/", "  Colour/", "  Performance/" })
                Assert.Contains(page + "\n", tree.Replace("\r", ""));
        }

        // Runs as a separate process because Session always builds its Game with boneLib: true.
        string output = RunHost("quit\n", "--no-bonelib");
        Assert.Contains("BoneLib not found", output);
        Assert.DoesNotContain("BoneMenu page added", output);
        Assert.Contains("Hooks installed: 5.", output);
    }

    [Fact]
    public void NpcHits_Bleed_ButNotChipFireOrNonOrganic()
    {
        using var s = new Session();
        // Organic SubBehaviourHealth, Enemy_Health and plain Health each bleed.
        foreach (var who in new[] { "red", "blue", "guard" })
        {
            // Clear before each target, so each check sees only that target's own hit.
            s.Do(Clear, $"hit {who} chest 2");
            Assert.True(Drops > 0, who);
            Assert.NotEmpty(Wounds);
        }
        // Stains appear only once drops have had time to land.
        s.Do("run 1");
        Assert.True(Stains > 0);

        // A 0.01 damage chip, a fire hit and a hit on the non-organic bot must each leave no
        // drops, wounds or stains, even after half a second.
        foreach (var hit in new[] { "hit red chest 0.01", "hit red chest 2 fire", "hit bot chest 2" })
        {
            s.Do(Clear, hit, "run 0.5");
            Assert.True(Drops == 0, hit);
            Assert.Empty(Wounds);
            Assert.Equal(0, Stains);
        }
    }

    [Fact]
    public void PlayerHits_NotFromHead_ScaledAndSwitchable()
    {
        using var s = new Session();
        // Head hits on the player never bleed.
        s.Do("hit player head 2");
        Assert.Equal(0, Drops);
        Assert.Empty(Wounds);

        s.Do("hit player chest 2");
        Assert.True(Drops > 0);

        s.Do(Clear, "menu MadnessBlood/Player/Player Bleeds off", "hit player chest 2");
        Assert.Equal(0, Drops);
        Assert.Empty(Wounds);

        // Back on, but PlayerBloodScale stepped down to 0.
        s.Do(Clear, "menu MadnessBlood/Player/Player Bleeds on");
        // Four presses of the minus control bring the scale to 0. A zero scale must block drops
        // and wounds as fully as the switch does.
        for (int i = 0; i < 4; i++) s.Do("menu MadnessBlood/Player/Player Blood Amount -");
        s.Do("hit player chest 2");
        Assert.Equal(0, Drops);
        Assert.Empty(Wounds);
    }

    [Fact]
    public void ExitWounds_SprayOutOfTheBack_OntoTheDoor()
    {
        using var s = new Session();
        s.Do("hit blue chest 2");
        // With exit wounds on, one hit on blue opens two wounds, and spray from the exit reaches
        // the door behind.
        Assert.Equal(2, Wounds.Count);
        Assert.Contains("BloodStain on Door", s.Do("run 1", "look"));

        s.Do(Clear, "menu MadnessBlood/Wounds/Exit Wounds off", "hit blue chest 2");
        // With exit wounds off, the same hit opens one wound and nothing reaches the door.
        Assert.Single(Wounds);
        Assert.DoesNotContain("BloodStain on Door", s.Do("run 1", "look"));
    }

    [Fact]
    public void Wounds_CorpsesBleedLonger_CappedByMaxWounds()
    {
        using var s = new Session();
        // 200 damage kills red, making it a corpse; the guard takes 2 and stays alive.
        s.Do("hit red chest 200", "hit guard chest 2");
        Assert.Contains(Wounds, w => w.Anchor.root.name == "NPC_Guard");
        // The living guard's arterial pulses fade to zero without NaN drops.
        s.Do("run 3");
        // Only the first _count entries are live, so the rest of the array is skipped.
        var drops = Session.Field<Droplet[]>(typeof(BloodSystem), "_drops").Take(Drops);
        Assert.All(drops, d => Assert.True(float.IsFinite(d.Pos.x) && float.IsFinite(d.Radius)));
        // Past BleedDuration x 1.4 (14 s x 1.4): the living guard's wounds are over, the corpse's are not.
        s.Do("run 18");
        Assert.NotEmpty(Wounds);
        Assert.All(Wounds, w => Assert.Equal("NPC_Red", w.Anchor.root.name));

        // After the short run, nine hits (three targets by three parts) try to open wounds, but
        // MaxWounds allows only 4.
        s.Do(Clear, "edit MaxWounds 4", "run 0.05");
        foreach (var who in new[] { "red", "blue", "guard" })
            foreach (var part in new[] { "head", "arm", "leg" })
                s.Do($"hit {who} {part} 2");
        Assert.Equal(4, Wounds.Count);
    }

    [Fact]
    public void Stains_WithinMaxStainsAndSpeckBudget_ExpireAfterStainLifetime()
    {
        using var s = new Session();
        s.Do("edit MaxStains 40", "run 0.05", "hit red chest 4", "hit blue chest 4", "hit guard chest 4", "run 3");
        // Live stains are never evicted for a baked splat, so the newest baked one may ride one over.
        Assert.InRange(Stains, 1, 41);
        // Describe also reports a speck count, which must stay within the budget of 40.
        var specks = Regex.Match(Session.Field<StainManager>(typeof(BloodSystem), "_stains").Describe(), @"(\d+) specks");
        Assert.InRange(int.Parse(specks.Groups[1].Value), 1, 40);

        // Stains exist 1 s after the hit. Another 11 s makes 12 s, past the 5 s StainLifetime, so
        // none may remain.
        s.Do(Clear, "edit StainLifetime 5", "edit BleedDuration 1", "run 0.05", "hit red chest 2", "run 1");
        Assert.True(Stains > 0);
        s.Do("run 11");
        Assert.Equal(0, Stains);
    }

    [Fact]
    public void Colour_FromAvatarSurface_OrConfiguredText()
    {
        using var s = new Session();
        // The hand has no surface of its own: the avatar's green slime colours it.
        var c = DropletColour(s.Do("hit player hand 2", "run 0.05", "look"));
        // Green above red shows the avatar's surface colour was used.
        Assert.True(c[1] > c[0], $"not greenish: {string.Join(", ", c)}");

        // With body colour off, the configured blue text must come through unchanged.
        s.Do(Clear, "edit BloodColor \"0.1, 0.1, 0.9\"", "menu MadnessBlood/Colour/Use Body Blood Colour off", "run 0.05");
        c = DropletColour(s.Do("hit blue chest 2", "run 0.05", "look"));
        Assert.Equal(new[] { 0.1f, 0.1f, 0.9f }, c);
    }

    [Fact]
    public void Materials_RankedShaders_Override_Dump_RebuildWhenShaderLost()
    {
        // FlatBlood is set off in the starting config file rather than through the menu.
        using var s = new Session(cfg: "[MadnessBlood]\nFlatBlood = false\n");
        string dump = Path.Combine(s.Dir, "UserData", "MadnessBlood", "materials.txt");
        // The log names the shader chosen for each material; materials.txt under
        // UserData/MadnessBlood is the dump checked next.
        Assert.Contains("droplets -> 'Sprites/Default' (lit=False), stains -> 'Universal Render Pipeline/Particles/Unlit' (lit=False).",
            s.Do("hit red chest 2", "run 0.5"));
        Assert.Contains("stains: shader 'Universal Render Pipeline/Particles/Unlit'", File.ReadAllText(dump));

        // Loading Lab unloads the shaders; the mod reports this and leaves its materials not
        // ready.
        Assert.Contains("lost its shader", s.Do("scene Lab"));
        Assert.False(BloodMaterials.Ready);

        // ShaderOverride forces droplets and stains onto one shader once the next hit rebuilds the
        // materials.
        string log = s.Do("edit ShaderOverride \"Universal Render Pipeline/Unlit\"", "run 0.05", "hit red chest 2");
        Assert.Contains("droplets -> 'Universal Render Pipeline/Unlit' (lit=False), stains -> 'Universal Render Pipeline/Unlit' (lit=False).", log);
        Assert.Contains("droplets: shader 'Universal Render Pipeline/Unlit'", File.ReadAllText(dump));
        Assert.Contains("stains: shader 'Universal Render Pipeline/Unlit'", File.ReadAllText(dump));
    }

    [Fact]
    public void Lighting_DarkensUnlitBlood_NotBelowMinBrightness()
    {
        using var s = new Session(cfg: "[MadnessBlood]\nFlatBlood = false\nBloodColor = \"0.5, 0.5, 0.5\"\n");
        var c = DropletColour(s.Do("hit red chest 2", "run 0.05", "look"));
        // With a grey of 0.5, red must be darkened below 0.49 but not under 0.18 × 0.5 = 0.09,
        // less 0.001 tolerance.
        Assert.InRange(c[0], 0.18f * 0.5f - 0.001f, 0.49f);

        // Raising MinBrightness to 0.95 lifts the floor to 0.95 × 0.5 = 0.475.
        s.Do(Clear, "edit MinBrightness 0.95", "run 1.1");
        c = DropletColour(s.Do("hit red chest 2", "run 0.05", "look"));
        Assert.InRange(c[0], 0.95f * 0.5f - 0.001f, 0.5f);

        // Flat blood skips lighting, so the colour must match the configured text exactly.
        s.Do(Clear, "menu MadnessBlood/Flat Blood (unlit) on");
        c = DropletColour(s.Do("hit red chest 2", "run 0.05", "look"));
        Assert.Equal(new[] { 0.5f, 0.5f, 0.5f }, c);
    }

    [Fact]
    public void TestSpray_FromKeyAndMenu_InAFreshGame()
    {
        // Each in a fresh game: the first blood of the run.
        string key = RunHost("key B\nlook\nquit\n");
        // Each path must print the spray message and leave droplets on screen.
        Assert.Contains("test spray.", key);
        Assert.Contains("MadnessBlood_Droplets", key);

        string menu = RunHost("menu MadnessBlood/Test Spray (where you look)\nrun 0.02\nlook\nquit\n");
        Assert.Contains("test spray.", menu);
        Assert.Contains("MadnessBlood_Droplets", menu);
    }

    [Fact]
    public void MenuControls_WriteSettings_SavedASecondLater()
    {
        using var s = new Session();
        s.Do("menu MadnessBlood/Colour/Red +");
        // Red + takes red from 0.32 to 0.34. The setting changes at once, while the file is
        // written only after the 1.1 s run.
        Assert.Equal("0.34, 0.015, 0.015", Settings.BloodColor.Value);
        s.Do("run 1.1");
        Assert.Contains("BloodColor = \"0.34, 0.015, 0.015\"", File.ReadAllText(s.Cfg));

        s.Do("menu MadnessBlood/Colour/Reset Colour", "run 0.5");
        Assert.Equal("0.32, 0.015, 0.015", Settings.BloodColor.Value);
        // The reset is 0.5 s old, so the file still holds 0.34. The 0.6 s that follow make 1.1 s,
        // and the reset is saved.
        Assert.Contains("0.34, 0.015, 0.015", File.ReadAllText(s.Cfg));
        s.Do("run 0.6");
        Assert.Contains("BloodColor = \"0.32, 0.015, 0.015\"", File.ReadAllText(s.Cfg));

        Assert.Contains("MadnessBlood perf:", s.Do("menu MadnessBlood/Performance/Log Performance Stats"));

        s.Do("hit red chest 2", "run 1");
        Assert.True(Drops > 0 && Stains > 0);
        // Clear acts at once: no run is needed before the counts read zero.
        s.Do(Clear);
        Assert.Equal(0, Drops);
        Assert.Equal(0, Stains);
        Assert.Empty(Wounds);
        Assert.DoesNotContain("MadnessBlood_Droplets", s.Do("run 0.05", "look"));
    }

    [Fact]
    public void SceneChange_ClearsBlood_RebuildsMaterialsOnNextHit()
    {
        using var s = new Session();
        s.Do("hit red chest 2", "run 1");
        Assert.True(BloodMaterials.Ready);

        // The scene change empties drops, wounds and stains and marks materials not ready; the
        // next hit rebuilds them.
        string look = s.Do("scene Lab", "run 1", "look");
        Assert.Equal(0, Drops);
        Assert.Empty(Wounds);
        Assert.DoesNotContain("BloodStain", look);
        Assert.DoesNotContain("MadnessBlood_Droplets", look);
        Assert.False(BloodMaterials.Ready);

        s.Do("hit red chest 2");
        Assert.True(BloodMaterials.Ready);
        Assert.True(Drops > 0);
    }

    [Fact]
    public void DebugLogging_LinePerHit_PerfEveryTenSeconds()
    {
        using var s = new Session();
        // Per-hit debug lines are off until DebugLogging is set.
        Assert.DoesNotContain("MadnessBlood hit:", s.Do("hit red chest 2"));
        s.Do(Clear, "edit DebugLogging true", "run 0.05");
        Assert.Contains("MadnessBlood hit: dmg=2", s.Do("hit red chest 2"));
        // An 11 s run covers one ten-second perf report.
        Assert.Contains("MadnessBlood perf:", s.Do("run 11"));
    }

    [Fact]
    public void EnabledOff_NoBloodNoTicking_MenuStillSaved()
    {
        using var s = new Session();
        // Turning Enabled off after blood exists must freeze the count: no new drops are added and
        // none are ticked away.
        s.Do("hit red chest 2", "run 0.1", "menu MadnessBlood/Enabled off");
        int before = Drops;
        Assert.True(before > 0);
        s.Do("hit blue chest 2", "run 1");
        Assert.Equal(before, Drops);
        // A further 0.1 s after the 1 s run lets the delayed save write Enabled = false.
        s.Do("run 0.1");
        Assert.Matches(@"(?m)^Enabled = false", File.ReadAllText(s.Cfg));
    }

    [Fact]
    public void Unload_RemovesAllHooks()
    {
        // Counts the patched methods whose Harmony patch info lists MadnessBlood as an owner.
        static int Patched() => HarmonyLib.Harmony.GetAllPatchedMethods()
            .Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Contains("MadnessBlood") == true);

        using var s = new Session();
        Assert.Equal(5, Patched());
        s.Quit();
        // After Quit the mod reports no remaining patches, and Harmony agrees.
        Assert.Contains("Methods still patched by MadnessBlood: 0.", s.Output);
        Assert.Equal(0, Patched());
    }
}
