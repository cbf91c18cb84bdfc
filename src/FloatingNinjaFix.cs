/*
 * When the FixFloatingNinja setting is on, Install finds the effect type and patches its OnEnable
 * with the postfix Register. It also puts BlockAttack as a prefix on Gun.Attack. Register stores
 * the effect type and adds the effect's player to the static unarmed set. On each shot,
 * BlockAttack checks that set and frees the player once the effect component is gone. Both patches
 * are applied only if both targets are found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    // Players carrying Floating Ninja's transparent effect are tracked, and
    // their gun's Attack is skipped and reports no shot until the effect
    // component is gone from the player.
    internal static class FloatingNinjaFix
    {
        private static readonly HashSet<Player> unarmed = new HashSet<Player>();
        private static Type effectType;

        internal static void Install()
        {
            if (!Settings.FixFloatingNinja.Value)
            {
                return;
            }
            // The "+" is the reflection separator for a nested type inside its outer class.
            Type effect = AccessTools.TypeByName(
                "TTGC.Cards.FloatingNinjaCard+TransparentEffect");
            if (effect == null)
            {
                // As a fallback, the nested type is looked up through the outer card type, with
                // public or non-public visibility.
                Type card = AccessTools.TypeByName("TTGC.Cards.FloatingNinjaCard");
                if (card != null)
                {
                    effect = card.GetNestedType("TransparentEffect",
                        BindingFlags.NonPublic | BindingFlags.Public);
                }
            }
            MethodInfo register = effect != null
                ? AccessTools.Method(effect, "OnEnable") : null;
            MethodInfo attack = AccessTools.Method(typeof(Gun), nameof(Gun.Attack));
            if (register == null || attack == null)
            {
                return;
            }
            Plugin.Harmony.Patch(register,
                postfix: new HarmonyMethod(typeof(FloatingNinjaFix), nameof(Register)));
            // Priority.First puts this prefix ahead of other prefixes on Attack.
            Plugin.Harmony.Patch(attack,
                prefix: new HarmonyMethod(typeof(FloatingNinjaFix), nameof(BlockAttack))
                    { priority = Priority.First });
            ModPatches.Active.Add("FloatingNinjaFix");
        }

        // The effect's OnEnable records its type and the player it sits on.
        private static void Register(MonoBehaviour __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Each registration overwrites effectType, so BlockAttack checks for the type that
            // registered most recently.
            effectType = __instance.GetType();
            // The Player must be on the same GameObject as the effect; otherwise nothing is
            // tracked.
            Player player = __instance.GetComponent<Player>();
            if (player == null)
            {
                return;
            }
            // With MinionFix installed, only minions are tracked.
            if (MinionFix.Installed && !MinionFix.IsMinion(player))
            {
                return;
            }
            // Destroyed Unity objects compare equal to null, so entries for destroyed players are
            // purged here. Add ignores a player already in the set.
            unarmed.RemoveWhere(x => x == null);
            unarmed.Add(player);
        }

        private static bool BlockAttack(Gun __instance, ref bool __result)
        {
            // With nobody tracked, every shot goes through without any lookup.
            if (unarmed.Count == 0 || __instance == null)
            {
                return true;
            }
            Player player = __instance.player;
            if (player == null || !unarmed.Contains(player))
            {
                return true;
            }
            // Once the effect component is gone, the player is dropped from the set and this shot
            // proceeds normally.
            if (effectType != null && player.GetComponent(effectType) == null)
            {
                unarmed.Remove(player);
                return true;
            }
            // Setting __result to false reports that no shot was fired, and returning false skips
            // Attack.
            __result = false;
            return false;
        }
    }
}
