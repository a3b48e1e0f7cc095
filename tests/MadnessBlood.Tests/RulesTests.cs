/*
 * Checks that BetterBlood's FastMath types follow Unity's rules: Rng.Range excludes its max,
 * near-zero vectors normalise to zero, and Perlin noise stays within 0..1 yet varies. V3 and Col
 * must convert to Vector3 and Color and back without loss. It also checks that blood colour comes
 * from the settings text or from the body that was hit.
 */
using BetterBlood;
using BetterBlood.FastMath;
using UnityEngine;
using Xunit;

namespace MadnessBlood.Tests;

public class RulesTests
{
    [Fact]
    public void FastMathKeepsUnityRules()
    {
        var seen = new HashSet<int>();
        // With 2000 draws, missing one of three values is practically impossible, so an absent
        // value points to a wrong range.
        for (int i = 0; i < 2000; i++) seen.Add(Rng.Range(0, 3));
        Assert.Equal(new[] { 0, 1, 2 }, seen.OrderBy(x => x));   // max excluded, every other value reached

        // A vector this short must normalise to zero rather than be divided by its tiny length.
        Assert.Equal(0f, new V3(1e-6f, -1e-6f, 0f).normalized.sqrMagnitude);
        var n = new V3(3f, 0f, 4f).normalized;
        // (3, 0, 4) has length 5, so it normalises to (0.6, 0, 0.8).
        Assert.Equal((0.6f, 0.8f), (MathF.Round(n.x, 5), MathF.Round(n.z, 5)));

        var noise = Enumerable.Range(0, 400).Select(i => MathfM.PerlinNoise(i * 0.37f + 0.13f, i * 0.21f + 0.29f)).ToList();
        Assert.All(noise, v => Assert.InRange(v, 0f, 1f));
        Assert.True(noise.Max() - noise.Min() > 0.3f, $"noise barely varies: {noise.Min()}..{noise.Max()}");

        Vector3 u = new V3(1.5f, -2f, 3.25f);
        V3 back = u;
        Assert.Equal((1.5f, -2f, 3.25f), (u.x, u.y, u.z));
        Assert.Equal((1.5f, -2f, 3.25f), (back.x, back.y, back.z));
        Color c = new Col(0.1f, 0.2f, 0.3f, 0.4f);
        Col cb = c;
        Assert.Equal((0.1f, 0.2f, 0.3f, 0.4f), (c.r, c.g, c.b, c.a));
        Assert.Equal((0.1f, 0.2f, 0.3f, 0.4f), (cb.r, cb.g, cb.b, cb.a));
    }

    /// <summary>
    /// Rounds to four places, so small float error from parsing or conversion does not break tuple
    /// equality.
    /// </summary>
    private static (float, float, float) Rgb(Color c) => (MathF.Round(c.r, 4), MathF.Round(c.g, 4), MathF.Round(c.b, 4));

    [Fact]
    public void BloodColourFromTextAndBody()
    {
        using var s = new Session();
        var fallback = (0.32f, 0.015f, 0.015f);
        foreach (var (text, want) in new[]
        {
            ("0.5, 0.1, 0.2", (0.5f, 0.1f, 0.2f)),
            ("2, 0.5, -1, 9", (1f, 0.5f, 0f)),   // clamped, extra part ignored
            ("0.5, 0.1", fallback),
            ("red, 0, 0", fallback),
        })
        {
            // Fewer than three parts, or a part that is not a number, gives the default (0.32,
            // 0.015, 0.015).
            Settings.BloodColor.Value = text;
            Assert.Equal(want, Rgb(Settings.ParsedBloodColor()));
        }

        Settings.BloodColor.Value = "0.5, 0.1, 0.2";
        var red = s.Game.Level.Targets["red"]["chest"];
        var blue = s.Game.Level.Targets["blue"]["chest"];
        // The blue body has a colour of its own, which wins over the text while UseBodyBloodColor
        // is on. Red yields the configured text.
        var b = BloodColors.For(blue, null);
        Assert.True(b.b > b.r && b.b > 0.3f, $"blue body bleeds {b}");
        Assert.Equal((0.5f, 0.1f, 0.2f), Rgb(BloodColors.For(red, null)));

        // With body colour off, both bodies take the configured text.
        Settings.UseBodyBloodColor.Value = false;
        Assert.Equal((0.5f, 0.1f, 0.2f), Rgb(BloodColors.For(blue, null)));
        Assert.Equal((0.5f, 0.1f, 0.2f), Rgb(BloodColors.For(red, null)));
    }
}
