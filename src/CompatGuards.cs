/*
 * When the CompatGuards setting is on, Install looks up hooks from other mods and the game by
 * name, patches each one it finds and records it in ModPatches.Active. Any target that is missing
 * is skipped. The finalizers Swallow and ContainBoolPrefix return null, so exceptions thrown by
 * the patched methods stop there. The prefixes UiInputNeedsActions and InputPostfixNeedsActions
 * return false, which skips their target when the player's CharacterData has no playerActions. The
 * generalInputData field is cached once at install and read by the WeaponsManager guard on every
 * call.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Overdrive
{
    // Guards around other mods' hooks: exceptions they throw are contained,
    // and input hooks are skipped while the player has no actions bound.
    internal static class CompatGuards
    {
        private static FieldInfo generalInputData;

        internal static void Install()
        {
            if (!Settings.CompatGuards.Value)
            {
                return;
            }
            // The UI guard gets data through Harmony's ___data injection, and the WeaponsManager
            // guard reads it by reflection, so both are installed only when this field exists.
            generalInputData = AccessTools.Field(typeof(GeneralInput), "data");

            int tabListeners = 0;
            // Every loaded assembly is searched rather than one TypeByName lookup, so each
            // assembly that defines this listener type gets its own patch, and all of them are
            // counted.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type listener;
                // If the type lookup throws for an assembly, that assembly is skipped.
                try
                {
                    listener = assembly.GetType("TabInfo.Utils.TabListener", false);
                }
                catch
                {
                    continue;
                }
                MethodInfo update = listener != null
                    ? AccessTools.Method(listener, "Update") : null;
                if (update == null)
                {
                    continue;
                }
                Plugin.Harmony.Patch(update,
                    finalizer: new HarmonyMethod(typeof(CompatGuards), nameof(Swallow)));
                tabListeners++;
            }
            if (tabListeners > 0)
            {
                // For example, two matching assemblies produce the entry "TabListenerGuard(2)".
                ModPatches.Active.Add("TabListenerGuard(" + tabListeners.ToString() + ")");
            }

            Type weaponsInput = AccessTools.TypeByName(
                "WeaponsManager.Utilities.GeneralInputPatchUpdate");
            MethodInfo weaponsPostfix = weaponsInput != null
                ? AccessTools.Method(weaponsInput, "Postfix") : null;
            if (weaponsPostfix != null && generalInputData != null)
            {
                Plugin.Harmony.Patch(weaponsPostfix,
                    prefix: new HarmonyMethod(typeof(CompatGuards),
                        nameof(InputPostfixNeedsActions)));
                ModPatches.Active.Add("WeaponsManagerInputGuard");
            }

            MethodInfo uiInput = AccessTools.Method(typeof(GeneralInput), "DoUIInput");
            if (generalInputData != null && uiInput != null)
            {
                Plugin.Harmony.Patch(uiInput,
                    prefix: new HarmonyMethod(typeof(CompatGuards),
                        nameof(UiInputNeedsActions)));
                ModPatches.Active.Add("UiInputGuard");
            }

            // Each row holds a type name and a method name. Rows are walked with GetLength(0), so
            // adding a row adds a guard.
            string[,] hitPrefixes = new string[,]
            {
                { "CPCCrafter.Patches.ProjHitPatch", "Prefix" },
                { "CPCCore.Patches.UpwardsKnockbackPatch", "Prefix" },
                { "AALUND13Cards.Classes.Patches.ProjectileHitPatch", "Prefix" },
                { "SeniorProject.MonoBehaviours.ProjectileHitPatchHit", "Prefix" },
            };
            for (int i = 0; i < hitPrefixes.GetLength(0); i++)
            {
                Type patchType = AccessTools.TypeByName(hitPrefixes[i, 0]);
                MethodInfo prefix = patchType != null
                    ? AccessTools.Method(patchType, hitPrefixes[i, 1]) : null;
                if (prefix == null)
                {
                    continue;
                }
                // A finalizer on a bool prefix also receives that prefix's return value, so
                // ContainBoolPrefix can set it. Prefixes of any other return type get Swallow.
                string guard = prefix.ReturnType == typeof(bool)
                    ? nameof(ContainBoolPrefix)
                    : nameof(Swallow);
                Plugin.Harmony.Patch(prefix,
                    finalizer: new HarmonyMethod(typeof(CompatGuards), guard));
                ModPatches.Active.Add("HitPrefixGuard:" + patchType.Name);
            }

            MethodInfo skinEnable = AccessTools.Method(typeof(PlayerSkinParticle), "OnEnable");
            if (skinEnable != null)
            {
                Plugin.Harmony.Patch(skinEnable,
                    finalizer: new HarmonyMethod(typeof(CompatGuards), nameof(Swallow)));
                ModPatches.Active.Add("SkinEnableGuard");
            }
        }

        private static bool UiInputNeedsActions(CharacterData ___data)
        {
            return ___data != null && ___data.playerActions != null;
        }

        /// <summary>
        /// __0 is the first argument of the patched Postfix. Returning false skips that Postfix for
        /// this frame.
        /// </summary>
        private static bool InputPostfixNeedsActions(GeneralInput __0)
        {
            if (__0 == null)
            {
                return false;
            }
            CharacterData data = generalInputData.GetValue(__0) as CharacterData;
            return data != null && data.playerActions != null;
        }

        /// <summary>
        /// Returning null tells Harmony the exception is handled, so nothing propagates out of the
        /// patched method.
        /// </summary>
        private static Exception Swallow(Exception __exception)
        {
            return null;
        }

        // A failed bool prefix lets the original run.
        private static Exception ContainBoolPrefix(Exception __exception, ref bool __result)
        {
            // When the prefix did not throw, __result is left alone and the prefix's own decision
            // stands.
            if (__exception != null)
            {
                __result = true;
            }
            return null;
        }
    }
}
