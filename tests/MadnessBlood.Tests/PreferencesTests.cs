/*
 * Checks how settings load and save. A stored value is used at start, and a value of the wrong
 * type falls back to its default. Menu changes reach the cfg one second after the last change, and
 * editing TestKey moves the test spray to the new key.
 */
using BetterBlood;
using Xunit;

namespace MadnessBlood.Tests;

public class PreferencesTests
{
    [Fact]
    public void StoredValuesUsedAtStartBadTypesFallBack()
    {
        using var s = new Session(cfg: "[MadnessBlood]\nBloodAmount = 2.5\nGushStrength = \"lots\"\n");
        Assert.Equal(2.5f, Settings.BloodAmount.Value);
        Assert.Equal(1f, Settings.GushStrength.Value);
    }

    [Fact]
    public void MenuChangeSavedOneSecondAfterTheLast()
    {
        using var s = new Session();
        string Saved() => File.Exists(s.Cfg) ? File.ReadAllText(s.Cfg) : "";
        s.Do("menu MadnessBlood/Blood Amount +", "run 0.5", "menu MadnessBlood/Blood Amount +", "run 0.9");
        Assert.Equal(1.5f, Settings.BloodAmount.Value);
        Assert.DoesNotContain("BloodAmount", Saved());   // 1.4 s after the first change: postponed
        // 0.5 + 0.9 + 0.2 = 1.6 s, which is 1.1 s after the second change, so the value is now
        // saved.
        s.Do("run 0.2");
        Assert.Contains("BloodAmount = 1.5", Saved());
    }

    [Fact]
    public void EditedTestKeyReArmsTheSpray()
    {
        using var s = new Session();
        s.Do("edit TestKey \"K\"", "run 0.02");
        Assert.Contains("test spray.", s.Do("key K"));
        Assert.DoesNotContain("test spray.", s.Do("key B"));
        s.Do("edit TestKey \"\"", "run 0.02");
        Assert.DoesNotContain("test spray.", s.Do("key K"));
    }
}
