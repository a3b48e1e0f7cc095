/*
 * Tests droplet behaviour by writing Droplet values straight into BloodSystem's private pool
 * through reflection. It then steps the simulation in fixed 1/60 s ticks and reads back the live
 * count, the droplets and the stain manager's private lists. Drops.Ready must run before
 * Drops.Add: its single tick sizes the pool array that Add indexes into. Each test opens its own
 * Session, so every scenario starts in a fresh game.
 */
using System.Reflection;
using BetterBlood;
using BetterBlood.FastMath;
using UnityEngine;
using Xunit;

namespace MadnessBlood.Tests;

/// <summary>Puts droplets straight into BloodSystem's pool and reads back where they went.</summary>
internal static class Drops
{
    /// <summary>
    /// Covers both static and instance non-public members, so one set of flags serves the _count
    /// field, the private BodyId method and the stain manager's instance fields.
    /// </summary>
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static readonly Type Bs = typeof(BloodSystem);

    /// <summary>Materials ready and one tick, which sizes the pool.</summary>
    public static void Ready()
    {
        Assert.True(BloodMaterials.EnsureReady());
        BloodSystem.Tick(1f / 60f);
    }

    /// <summary>
    /// Writes at index _count with no bounds check, so it relies on Ready having sized the pool.
    /// Every test drop gets the same Life of 4, Light, Drag and colour. A drop with Source 0 is
    /// stopped by the chest in DropsFlyThroughTheBodyTheyLeft, while one tagged with the chest's
    /// body id passes through.
    /// </summary>
    public static void Add(V3 pos, V3 vel, nint source = 0, float radius = 0.004f)
    {
        var drops = Session.Field<Droplet[]>(Bs, "_drops");
        int n = Count;
        drops[n] = new Droplet { Pos = pos, Vel = vel, Radius = radius, Life = 4f, Light = 1f, Drag = 0.35f,
                                 Color = new Col(0.32f, 0.015f, 0.015f, 1f), Source = source };
        // Session.Field only reads, so _count is set here through FieldInfo. The count is raised
        // after the slot is filled, because the tests read only the first _count entries as live.
        Bs.GetField("_count", Any).SetValue(null, n + 1);
    }

    public static int Count => Session.Field<int>(Bs, "_count");
    public static Droplet At(int i) => Session.Field<Droplet[]>(Bs, "_drops")[i];

    public static void Run(float seconds)
    {
        // Rounds the duration to whole 60 Hz ticks: 0.5 s gives 30 ticks and 0.15 s gives 9.
        for (int i = 0; i < (int)MathF.Round(seconds * 60f); i++) BloodSystem.Tick(1f / 60f);
    }

    /// <summary>
    /// Calls BloodSystem's private BodyId, which yields the same kind of id the tests pass to Add
    /// as Source.
    /// </summary>
    public static nint BodyId(Collider c) => (nint)Bs.GetMethod("BodyId", Any).Invoke(null, new object[] { c });

    private static object Stains => Session.Field<object>(Bs, "_stains");
    /// <summary>
    /// Reads a private instance field, by name, from whatever object BloodSystem holds in _stains.
    /// </summary>
    private static T Of<T>(string name) => (T)Stains.GetType().GetField(name, Any).GetValue(Stains);
    public static List<Stain> Active => Of<List<Stain>>("_active");
    public static List<Stain> Pools => Of<List<Stain>>("_pools");
    public static int Baked => Of<StainBatches>("_baked").Count;
}

public class DropletTests
{
    [Fact]
    public void SlowDropsPoolOnTheFloorAndFastOnesSplatOnWalls()
    {
        using var s = new Session();
        Drops.Ready();
        // Four drops sit 0.4 m apart along x (at -0.6, -0.2, 0.2 and 0.6), 0.1 m up and with no
        // velocity. They simply fall onto the floor within the half second.
        for (int i = 0; i < 4; i++) Drops.Add(new V3(-0.6f + i * 0.4f, 0.1f, -1f), V3.zero);
        Drops.Run(0.5f);
        Assert.Equal(0, Drops.Count);
        Assert.NotEmpty(Drops.Pools);
        // Floor pools must sit between 0 and 1 cm above the floor.
        Assert.All(Drops.Pools, p => Assert.InRange(p.T.position.y, 0f, 0.01f));
        Assert.Equal(0, Drops.Baked);

        // Clears the first half's pools, so Assert.Empty(Pools) below sees only what the fast
        // drops made.
        BloodSystem.Clear();
        // At 8 m/s along +z from 1.5 m high, these drops must strike a wall and bake as splats
        // rather than fall and pool.
        for (int i = 0; i < 4; i++) Drops.Add(new V3(-0.6f + i * 0.4f, 1.5f, 4f), new V3(0f, 0f, 8f));
        Drops.Run(0.5f);
        Assert.Equal(0, Drops.Count);
        Assert.True(Drops.Baked > 0, "no splat on the wall");
        Assert.Empty(Drops.Pools);
    }

    [Fact]
    public void DropsFlyThroughTheBodyTheyLeft()
    {
        using var s = new Session();
        Drops.Ready();
        var chest = s.Game.Level.Targets["red"]["chest"];
        nint body = Drops.BodyId(chest);
        Assert.NotEqual(0, body);
        // Both drops share a start and velocity; only the first carries the chest's body id as its
        // source.
        Drops.Add(new V3(-1.5f, 1.2f, 0.5f), new V3(0f, 0f, 6f), source: body);
        Drops.Add(new V3(-1.5f, 1.2f, 0.5f), new V3(0f, 0f, 6f), source: 0);
        Drops.Run(0.15f);
        // After 9 ticks only the tagged drop survives, so the untagged one was consumed at the
        // chest.
        Assert.Equal(1, Drops.Count);
        Assert.Equal(body, Drops.At(0).Source);
        // Having passed through its own body, the drop must lie beyond the chest's far face on z.
        Assert.True(Drops.At(0).Pos.z > chest.bounds.max.z, $"still at z {Drops.At(0).Pos.z}");
    }

    [Fact]
    public void KinematicPropsCarryStainsLooseOnesTakeNone()
    {
        using var s = new Session();
        Drops.Ready();
        Drops.Add(new V3(-1.5f, 0.3f, 1.5f), new V3(0f, 0f, 5f));   // at the crate
        Drops.Run(0.5f);
        // The crate is a loose prop: the drop is consumed but leaves neither a live stain nor a
        // baked splat.
        Assert.Equal(0, Drops.Count);
        Assert.Empty(Drops.Active);
        Assert.Equal(0, Drops.Baked);

        var door = s.Game.Level.Door;
        Drops.Add(new V3(2f, 1.2f, 1.6f), new V3(0f, 0f, 5f));      // at the door, 0.5 m off its centre
        Drops.Run(0.5f);
        var stain = Assert.Single(Drops.Active);
        // A stain on a kinematic prop is parented to it, which is what lets it move with the door.
        Assert.True(stain.Parented);
        Assert.Same(door, stain.T.parent);
        Vector3 before = stain.T.position, local = stain.T.localPosition;
        // After the door turns and 3 s pass, the same stain must still be the only active one. It
        // must have moved over 20 cm and lie within 1 mm of where its old local position now maps
        // on the door.
        s.Do("door 60", "run 3");
        Assert.Same(stain, Assert.Single(Drops.Active));
        Assert.True((stain.T.position - before).magnitude > 0.2f, "stain stayed behind");
        Assert.True((stain.T.position - door.TransformPoint(local)).magnitude < 1e-3f);
    }
}
