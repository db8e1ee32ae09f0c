using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VellaRa
{
    /// <summary>
    /// Companions are recognised from the game's own data, so the plugin needs no reference to the
    /// companion mod: a creature whose MonsterAI follows a player's game object belongs to that player.
    /// </summary>
    internal static class NeutralGuardCompanionOwner
    {
        internal static Player GetOwner(BaseAI baseAI)
        {
            MonsterAI monsterAI = baseAI as MonsterAI;
            GameObject follow = monsterAI != null ? monsterAI.GetFollowTarget() : null;
            return follow != null ? follow.GetComponent<Player>() : null;
        }

        /// <summary>
        /// True when the target is the companion's own owner. Both owner-target guards decide and
        /// log here, so a creature that follows no player, or no target, gives no decision.
        /// </summary>
        internal static bool IsOwnerTarget(string route, BaseAI baseAI, Character target)
        {
            Player owner = GetOwner(baseAI);
            if (owner == null || target == null) return false;

            bool blocked = target == owner;
            NeutralGuardDiagnostics.LogDecision(route, target, blocked, blocked ? "CompanionOwnerTarget" : "NotCompanionOwner");
            return blocked;
        }
    }

    /// <summary>
    /// Skips a SetTarget that would make a companion attack its own owner. Every overload is
    /// patched, since any of them can hand the AI its target.
    /// </summary>
    [HarmonyPatch]
    internal static class NeutralGuardPocketCompanionSetTargetPatch
    {
        internal static int ResolvedTargetMethodCount()
        {
            return TargetMethods().Count();
        }

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(MonsterAI)).Where(method => method.Name == "SetTarget").Cast<MethodBase>();
        }

        /// <summary>
        /// The target is read by position, so overloads with other parameter names are covered too.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, object[] __args)
        {
            try
            {
                if (!VellaRaPlugin.IsFullDamageProtectionEnabled()) return true;
                Character target = __args.Length > 0 ? __args[0] as Character : null;
                return !NeutralGuardCompanionOwner.IsOwnerTarget("MonsterAI.SetTarget", __instance, target);
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("Pocket Dvergr SetTarget guard failed; the game's SetTarget runs unguarded. " + error);
                return true;
            }
        }
    }

    /// <summary>
    /// Clears a GetTargetCreature result that is the companion's own owner. BaseAI's method and each
    /// subclass override are patched, since an override does not pass through the base method.
    /// </summary>
    [HarmonyPatch]
    internal static class NeutralGuardPocketCompanionGetTargetPatch
    {
        internal static int ResolvedTargetMethodCount()
        {
            return TargetMethods().Count();
        }

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.AllTypes()
                .Where(type => type == typeof(BaseAI) || type.IsSubclassOf(typeof(BaseAI)))
                .Select(type => AccessTools.DeclaredMethod(type, "GetTargetCreature", Type.EmptyTypes))
                .Where(method => method != null)
                .Cast<MethodBase>();
        }

        [HarmonyPostfix]
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            try
            {
                if (!VellaRaPlugin.IsFullDamageProtectionEnabled()) return;
                if (NeutralGuardCompanionOwner.IsOwnerTarget("BaseAI.GetTargetCreature", __instance, __result)) __result = null;
            }
            catch (Exception error)
            {
                VellaRaPlugin.LogGuardErrorOnce("Pocket Dvergr GetTargetCreature guard failed; the game's target is kept. " + error);
            }
        }
    }

    /// <summary>
    /// Installed at runtime on the companion mod's EmergencyRecall.Trigger(Player, string) once its
    /// type has loaded. A "friendly fire" recall is what the player's own blocked hits would set off,
    /// so it is suppressed while full damage protection is on; other reasons still recall. The mod's
    /// parameter names are unknown, so the arguments are read by position.
    /// </summary>
    internal static class NeutralGuardPocketDvergerEmergencyRecallPatch
    {
        internal static bool Prefix(object[] __args)
        {
            if (!VellaRaPlugin.IsFullDamageProtectionEnabled()) return true;

            string reason = __args.Length > 1 ? __args[1] as string : null;
            bool blocked = reason == "friendly fire";
            NeutralGuardDiagnostics.LogDecision("PocketDvergerEmergencyRecall.Trigger", __args[0] as Player, blocked, "RecallReason=" + reason);
            return !blocked;
        }
    }
}
