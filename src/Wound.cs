/*
 * Plain data holders for bleeding: a Wound keeps one body part's bleed state, and a Jet is one
 * droplet stream with its emission timing and size range. The two classes link both ways through
 * Jet.Wound and Wound.Dribble. Neither class has logic of its own.
 */
using UnityEngine;
using BetterBlood.FastMath;

namespace BetterBlood;

// A body part that is still actively losing blood.
internal sealed class Wound
{
    public Transform Anchor;
    public V3 LocalPos, LocalNormal;   // spurt origin
    public V3 Pos, Normal;
    public float Intensity;            // 0..1
    public float Age, Duration;
    public float NextPulse, NextFlow;
    public float Light = 1f;
    public float NextLight;
    public System.Func<bool> Alive;
    public bool Player;
    public bool WasDead;
    public bool Anchored;
    public Col Color;
    public nint Source;
    public Jet Dribble;
}

// A stream of droplets fired from a wound.
internal sealed class Jet
{
    public Wound Wound;
    public V3 Pos, Dir;
    public float Age, Duration;
    public float Peak, Interval, Acc;  // emission
    public float RMin, RMax;           // size jitter per droplet
    public bool Flow, Done;
    public int Strand, Seq;
    public Col Color;
    public nint Source;
    public float Light;
    public float Wobble;
}
