/*
 * Harmony postfixes on four damage methods send every hit to HitBridge.Send, which turns the
 * Attack into a BloodHit for BloodSystem.OnHit. Each patch passes a closure that reads its health
 * component's current value, so the blood system can check later whether the target is still
 * alive. Each patch also says whether the victim is a player and whether the head was hit. Send
 * finds the wound position, refines head detection from the collider name and picks a colour. It
 * catches any exception it raises, so failures are logged instead of thrown.
 */
namespace BetterBlood.Patches;

using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

/// <summary>
/// Turns an <c>Attack</c> from a damage postfix into a <see cref="BloodHit"/> and hands it to the blood system.
/// </summary>
internal static class HitBridge
{
    /// <summary>
    /// Realtime of the last logged warning, used for the five-second throttle.
    /// </summary>
    private static float _lastError;

    /// <summary>
    /// alive is stored on the hit, not called here, so it reports health at whatever moment the
    /// blood system checks it.
    /// </summary>
    public static void Send(Attack attack, Func<bool> alive, bool player, bool head, Health? rigHealth = null)
    {
        try
        {
            Collider? collider = null;
            // If reading the collider throws, it stays null and the hit goes on from the origin
            // alone.
            try { collider = attack.collider; } catch { }

            // the attack's reported origin is used as the wound position
            var point = attack.origin;
            if (point == Vector3.zero && collider != null)
            {
                // a zero origin falls back to the centre of the hit collider
                point = collider.bounds.center;
            }
            // With neither an origin nor a collider, the hit is dropped.
            if (point == Vector3.zero) return;

            // Only non-player hits are passed to VanillaBlood.Record.
            if (!player) VanillaBlood.Record(point);

            // A head flag the caller already set is kept; the name check runs only when the flag
            // is false.
            if (!head && collider != null)
            {
                // NPC channels don't type their zone, but the collider name does ("Head", "Head_Trigger").
                var n = collider.name.ToLowerInvariant();
                head = n.Contains("head") || n.Contains("skull");
            }

            // The colour comes from the collider and, where the caller passed one, the health
            // component.
            BloodSystem.OnHit(new BloodHit
            {
                Point = point,
                Normal = attack.normal,   // zero for most NPC hits — the system derives it
                Direction = attack.direction,
                Damage = attack.damage,
                Type = attack.attackType,
                Collider = collider,
                Alive = alive,
                Player = player,
                Head = head,
                Color = BloodColors.For(collider, rigHealth),
            });
        }
        catch (Exception e)
        {
            // warn at most once every 5 seconds
            if (Time.realtimeSinceStartup - _lastError > 5f)
            {
                _lastError = Time.realtimeSinceStartup;
                MelonLogger.Warning("MadnessBlood: hit handling failed: " + e.Message);
            }
        }
    }
}

/// <summary>Organic NPC parts report damage through <c>SubBehaviourHealth.TakeDamage</c>.</summary>
[HarmonyPatch(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage))]
internal static class NpcDamagePatch
{
    private static void Postfix(SubBehaviourHealth __instance, Attack attack)
    {
        if (__instance is null) return;
        // If reading isOrganic throws, the hit is still sent.
        try { if (!__instance.isOrganic) return; } catch { }
        // NPC hits always arrive with head false, so Send decides from the collider name.
        HitBridge.Send(attack, () => __instance.cur_hp > 0f, player: false, head: false);
    }
}

[HarmonyPatch(typeof(Health), nameof(Health.OnReceivedDamage))]
internal static class HealthDamagePatch
{
    private static void Postfix(Health __instance, Attack attack, PlayerDamageReceiver.BodyPart part)
    {
        if (__instance == null) return;
        // This patch sees every Health, so TryCast decides player status from the runtime type.
        bool player = __instance.TryCast<Player_Health>() != null;
        HitBridge.Send(attack, () => __instance.curr_Health > 0f, player, part.ToString().Contains("Head"), __instance);
    }
}

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.OnReceivedDamage))]
internal static class PlayerDamagePatch
{
    private static void Postfix(Player_Health __instance, Attack attack, PlayerDamageReceiver.BodyPart part)
    {
        if (__instance == null) return;
        HitBridge.Send(attack, () => __instance.curr_Health > 0f, player: true, part.ToString().Contains("Head"), __instance);
    }
}

[HarmonyPatch(typeof(Enemy_Health), nameof(Enemy_Health.OnReceivedDamage))]
internal static class EnemyDamagePatch
{
    private static void Postfix(Enemy_Health __instance, Attack attack,
        Il2CppSLZ.Bonelab.EnemyDamageReceiver.BodyPart part)
    {
        if (__instance == null) return;
        // rigHealth is null, so colour selection gets only the collider.
        HitBridge.Send(attack, () => __instance.cur_Health > 0f, player: false,
            head: part.ToString().Contains("Head"), rigHealth: null);
    }
}
