/*
 * Stand-in for the game's own types that the mod names, in the namespaces its using lines name.
 * The damage methods are real methods (not inlined, so Harmony can patch them) that lower the
 * component's health; their parameters are named as the mod's patches bind them. An
 * ImpactProperties spawns its surface's impact effect (the game's blood spray) and bullet decal
 * at each attack that reaches its collider, as objects with a renderer.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Slicing = 3, Stabbing = 4, Fire = 5, Ice = 6, Electric = 7, Explosive = 8 }

    /// <summary>What a surface spawns: an object of this name, drawn with this material.</summary>
    public sealed class Spawnable
    {
        public string name;
        public Material material;
    }
}

namespace Il2CppSLZ.Data
{
    public sealed class SurfaceData : ScriptableObject
    {
        public Color ParicleColorTint;
        public Spawnable impactEffectSpawnable;
        public Spawnable bulletDecalSpawnable;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public sealed class Attack : Il2CppObjectBase
    {
        public float damage;
        public Vector3 origin;
        public Vector3 normal;
        public Vector3 direction;
        public Collider collider;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.VRMK
{
    public sealed class Avatar : MonoBehaviour
    {
        public SurfaceData surfaceData;
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour
    {
        public VRMK.Avatar _avatar;
    }

    public class Health : MonoBehaviour
    {
        public float curr_Health = 100f;
        public RigManager _rigManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnReceivedDamage(Attack attack, Interaction.PlayerDamageReceiver.BodyPart part) => curr_Health -= attack.damage;
    }

    public sealed class Player_Health : Health
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnReceivedDamage(Attack attack, Interaction.PlayerDamageReceiver.BodyPart part) => curr_Health -= attack.damage;
    }

    public sealed class ImpactProperties : MonoBehaviour
    {
        public SurfaceData surfaceData;
        public SurfaceData _cachedSurfaceData;

        /// <summary>An attack reached this collider: the surface's impact effect and bullet decal appear at the hit.</summary>
        public void ReceiveAttack(Attack attack)
        {
            var sd = surfaceData ?? _cachedSurfaceData;
            if (sd == null) return;
            SpawnEffect(sd.impactEffectSpawnable, attack.origin, attack.normal);
            SpawnEffect(sd.bulletDecalSpawnable, attack.origin, attack.normal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEffect(Spawnable spawnable, Vector3 position, Vector3 normal)
        {
            if (spawnable == null) return;
            var go = new GameObject(spawnable.name);
            go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(-normal, Vector3.up));
            var mesh = new Mesh { name = spawnable.name };
            mesh.vertices = new[] { new Vector3(-0.05f, -0.05f, 0), new Vector3(0.05f, -0.05f, 0), new Vector3(-0.05f, 0.05f, 0), new Vector3(0.05f, 0.05f, 0) };
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = spawnable.material;
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    /// <summary>Sits on a player (or other Health) collider and hands attacks to its Health with the part hit.</summary>
    public sealed class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head = 0, Chest = 1, Spine = 2, ArmLeft = 3, ArmRight = 4, Hand = 5, Legs = 6 }

        public BodyPart bodyPart;
        public Health health;

        public void ReceiveAttack(Attack attack) => health.OnReceivedDamage(attack, bodyPart);
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class PuppetMaster : MonoBehaviour { }

    public sealed class SubBehaviourHealth : MonoBehaviour
    {
        public bool isOrganic = true;
        public float cur_hp = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(Attack attack) => cur_hp -= attack.damage;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public sealed class Enemy_Health : MonoBehaviour
    {
        public float cur_Health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivedDamage(Attack attack, EnemyDamageReceiver.BodyPart part) => cur_Health -= attack.damage;
    }

    /// <summary>Sits on an enemy collider and hands attacks to its Enemy_Health with the part hit.</summary>
    public sealed class EnemyDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head = 0, Chest = 1, Arm = 2, Leg = 3 }

        public BodyPart bodyPart;
        public Enemy_Health health;

        public void ReceiveAttack(Attack attack) => health.OnReceivedDamage(attack, bodyPart);
    }
}
