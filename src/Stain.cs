/*
 * Holds everything kept for a single stain: scene handles, timing and tint, its geometry in local
 * space, and two sets of growth state. One set is a spreading patch (point, radius, area); the
 * other is an extending run along a down direction (length, width, rate).
 */
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BetterBlood.FastMath;

namespace BetterBlood
{
    internal sealed class Stain
    {
        public GameObject Go;
        public Transform T;
        public MeshRenderer Renderer;
        public Mesh Mesh;
        public StainKind Kind;
        public bool Parented;

        public float Born;
        public float Life;
        public float Scale = 1f;
        public float Stretch = 1f;
        public float Light;
        public float Offset;
        public Col Color;
        public int ColorKey;
        /// <summary>
        /// Starts at -1, outside the 0 to 1 range of an alpha.
        /// </summary>
        public float LastAlpha = -1f;
        public int VertCount;

        public float BuiltLength;
        public float Seed;
        public float DoneAt;
        public V3[] LocalV;
        public V3[] LocalN;
        public V2[] LocalUV;
        public int[] LocalT;

        public V3 Point, Normal;
        public float Radius;
        public float Area;
        public float TargetRadius;
        public float CheckedRadius;
        public float MaxRadius;

        public V3 Down;
        public float Length;
        public float MaxLength;
        public float Width;
        public float Rate;
        public float NextEdgeCheck;

        public bool Done;
    }
}
