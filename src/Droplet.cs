/*
 * Plain data for the blood simulation: a Droplet is one airborne drop in BloodSystem's pool, and
 * a BloodHit is one damage event as HitBridge hands it to BloodSystem.OnHit.
 */
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using BetterBlood.FastMath;

namespace BetterBlood;

// One airborne drop. Drag slows it each frame; Source is the body it left, which it flies through.
internal struct Droplet
{
    public V3 Pos, Vel;
    public float Radius;
    public float Life, Age;
    public float Light;
    public float Drag;
    public bool Mist, Speck, Flow;
    public Col Color;
    public nint Source;
    public int Strand, Seq;   // strand id (0 = none) and position within it
}

// One hit as a damage patch reports it. Alive reports the victim's health when it is called.
internal struct BloodHit
{
    public V3 Point, Normal, Direction;
    public float Damage;
    public AttackType Type;
    public Collider Collider;
    public System.Func<bool> Alive;
    public bool Player, Head;
    public Color Color;
}
