using System.Reflection;
using BetterBlood.Patches;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace MadnessBlood.Tests;

public class VanillaBloodTests
{
    /// <summary>Live objects whose name starts with the prefix.</summary>
    private static int Objects(string prefix) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g != null && g.name.StartsWith(prefix));

    [Fact]
    public void GameBloodHiddenOnlyAtNpcHitsWhileOn()
    {
        using var s = new Session();
        s.Do("hit red chest 2", "hit blue chest 2");
        Assert.Equal(2, Objects("BulletHole"));
        Assert.Equal(0, Objects("Impact_"));

        s.Do("hit player chest 2");
        Assert.Equal(1, Objects("Impact_Avatar_Slime"));

        s.Do("run 1", "menu MadnessBlood/Hide BONELAB Blood off", "hit red chest 2");
        Assert.Equal(1, Objects("Impact_Blood"));
        Assert.Equal(4, Objects("BulletHole"));
    }

    [Fact]
    public void SceneChangeForgetsHitRecords()
    {
        using var s = new Session();
        ImpactProperties Surface() => s.Game.Level.Targets["red"]["chest"].GetComponentInParent<ImpactProperties>();
        var point = new Vector3(-1.5f, 1.2f, 0.87f);
        VanillaBlood.Record(point);
        Surface().SpawnEffect(Surface().surfaceData.impactEffectSpawnable, point, Vector3.back);
        Assert.Equal(0, Objects("Impact_Blood"));

        // The host's own level load without a loading screen (as at start): `scene` plays 1.5 s of
        // loading, longer than a record lasts anyway, so it could not show a record surviving.
        typeof(Host.Game).GetMethod("LoadScene", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(s.Game, new object[] { "Lab", 0 });
        Surface().SpawnEffect(Surface().surfaceData.impactEffectSpawnable, point, Vector3.back);
        Assert.Equal(1, Objects("Impact_Blood"));
    }
}
