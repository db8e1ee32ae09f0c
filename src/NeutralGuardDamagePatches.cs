using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VellaRa
{
    /// <summary>
    /// Writes the EnableDebugLogs decision lines. Each route and target gets at most one line every
    /// 3 seconds, because a creature in a lingering AOE is checked many times a second.
    /// </summary>
    internal static class NeutralGuardDiagnostics
    {
        private const float RepeatSeconds = 3f;
        private readonly static Dictionary<string, float> LastLogged = new Dictionary<string, float>();

        internal static void LogDecision(string route, Character target, bool blocked, string reason)
        {
            if (VellaRaPlugin.EnableDebugLogs == null || !VellaRaPlugin.EnableDebugLogs.Value || VellaRaPlugin.ModLog == null) return;

            // A missing target, such as a recall for no player, still gets its own line.
            string key = route + "|" + (target != null ? target.GetInstanceID() : 0);
            float now = Time.realtimeSinceStartup;
            float last;
            if (LastLogged.TryGetValue(key, out last) && now - last < RepeatSeconds) return;
            LastLogged[key] = now;
            VellaRaPlugin.ModLog.LogInfo((blocked ? "Blocked " : "Allowed ") + route + " on " + (target != null ? target.name : "no target") + " (" + reason + ").");
        }

        /// <summary>
        /// Decides through NeutralGuardRules.ShouldProtect and logs the decision, so every damage
        /// route decides and logs alike.
        /// </summary>
        internal static bool ShouldProtectAndLog(string route, Character owner, Character target)
        {
            string reason;
            bool blocked = NeutralGuardRules.ShouldProtect(owner, target, out reason);
            LogDecision(route, target, blocked, reason);
            return blocked;
        }
    }

    /// <summary>
    /// Drops a protected creature from a player's Aoe. Chain attacks hit through Aoe too, so this
    /// one postfix covers both.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "ShouldHit")]
    internal static class NeutralGuardAoeShouldHitPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Aoe __instance, Collider collider, ref bool __result)
        {
            try
            {
                if (!__result || !VellaRaPlugin.ProtectAoeAndChain.Value) return;
                Character target = collider.gameObject.GetComponent<Character>();
                if (target == null) return;

                if (NeutralGuardDiagnostics.ShouldProtectAndLog("Aoe.ShouldHit", OwnerFieldAccessor.GetAoeOwner(__instance), target)) __result = false;
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("Aoe.ShouldHit guard failed; the game decides the hit alone. " + error);
            }
        }
    }

    /// <summary>
    /// Marks which projectile is exploding, so IsValidTarget can tell an explosion from a direct
    /// hit. The finalizer restores the previous scope even when DoAOE throws.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "DoAOE")]
    internal static class NeutralGuardProjectileDoAoePatch
    {
        internal static Projectile Exploding;

        [HarmonyPrefix]
        private static void Prefix(Projectile __instance, out Projectile __state)
        {
            __state = Exploding;
            Exploding = __instance;
        }

        [HarmonyFinalizer]
        private static void Finalizer(Projectile __state)
        {
            Exploding = __state;
        }
    }

    /// <summary>
    /// Refuses protected creatures only inside the projectile's own explosion; a direct hit is left
    /// to the game.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
    internal static class NeutralGuardProjectileIsValidTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
        {
            try
            {
                if (!__result || NeutralGuardProjectileDoAoePatch.Exploding != __instance || !VellaRaPlugin.ProtectProjectileExplosions.Value) return;
                Character target = destr as Character;
                if (target == null) return;

                if (NeutralGuardDiagnostics.ShouldProtectAndLog("Projectile.IsValidTarget", OwnerFieldAccessor.GetProjectileOwner(__instance), target)) __result = false;
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("Projectile.IsValidTarget guard failed; the game decides the target alone. " + error);
            }
        }
    }

    /// <summary>
    /// Both damage routes are guarded: Damage where a hit starts and RPC_Damage where the creature's
    /// owner applies it, so a hit that arrives over the network is dropped as well.
    /// </summary>
    [HarmonyPatch]
    internal static class NeutralGuardCharacterDamagePatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "Damage");
            yield return AccessTools.Method(typeof(Character), "RPC_Damage");
        }

        [HarmonyPrefix]
        private static bool Prefix(Character __instance, HitData hit, MethodBase __originalMethod)
        {
            try
            {
                if (!VellaRaPlugin.IsFullDamageProtectionEnabled()) return true;
                return !NeutralGuardDiagnostics.ShouldProtectAndLog("Character." + __originalMethod.Name, hit.GetAttacker(), __instance);
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("Character damage guard failed; the damage is applied as usual. " + error);
                return true;
            }
        }
    }

    /// <summary>
    /// Keeps a protected creature from being alerted or turned on its attacker by a hit.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    internal static class NeutralGuardMonsterAIOnDamagedPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, Character attacker)
        {
            try
            {
                if (!VellaRaPlugin.IsFullDamageProtectionEnabled()) return true;
                return !NeutralGuardDiagnostics.ShouldProtectAndLog("MonsterAI.OnDamaged", attacker, __instance.gameObject.GetComponent<Character>());
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("MonsterAI.OnDamaged guard failed; the creature reacts as usual. " + error);
                return true;
            }
        }
    }
}
