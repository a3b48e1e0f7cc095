/*
 * The droplet half of BloodSystem: each frame every live droplet ages, falls, slows by its drag
 * and moves, with one ray cast over its step. A hit on the body it came from lets it fly on; a hit
 * on a static surface or a kinematic body lands it as a stain (riding along on the body); a loose
 * physics prop takes no stain. A droplet dies once it lands or its life runs out.
 */
using System;
using UnityEngine;
using BetterBlood.FastMath;

namespace BetterBlood
{
    internal static partial class BloodSystem
    {
        private static readonly V3 Gravity = new V3(0f, -9.81f, 0f);

        private static void TickDroplets(float dt)
        {
            // Backwards, so the droplet Kill swaps into slot i has already been moved this frame.
            for (int i = _count - 1; i >= 0; i--)
            {
                ref Droplet d = ref _drops[i];
                d.Age += dt;
                if (d.Age >= d.Life) { Kill(i); continue; }

                d.Vel += Gravity * dt;
                d.Vel *= MathfM.Clamp01(1f - d.Drag * dt);
                V3 step = d.Vel * dt;
                float len = step.magnitude;
                if (len < 1e-6f) continue;

                _raycasts++;
                if (Physics.Raycast(d.Pos, step / len, out var hit, len, ~4, QueryTriggerInteraction.Ignore) &&
                    (d.Source == IntPtr.Zero || BodyId(hit.collider) != d.Source))
                {
                    var body = hit.rigidbody;
                    if (body == null) Land(ref d, hit, null);
                    else if (body.isKinematic) Land(ref d, hit, body.transform);
                    // Loose physics props are never stained: the drop just ends there.
                    Kill(i);
                    continue;
                }
                d.Pos += step;
            }
        }
    }
}
