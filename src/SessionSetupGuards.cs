/*
 * Installs Harmony patches, switched on by one setting, that let other mods cope with players who
 * were destroyed or dropped from PlayerManager's roster. Install runs each guard through Try,
 * which records how many patches the guard applied in ModPatches.Active and turns any exception
 * into a logged warning, so one failing guard does not stop the others. Each guard finds its
 * target types and members by name and patches nothing when a needed member is missing or has an
 * unexpected signature. Static fields filled while installing are read later by the prefixes,
 * which skip the original code or give it a neutral result.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Overdrive
{
    // Keeps several mods from failing when a player that left the roster, or UI tied to it,
    // is still reached after characters are destroyed and reloaded: null start hooks, RWF's
    // player-ID postfix, RWF/WWC follow badges, Tabholic's stat display, and JARL's armor
    // display and armor card eligibility.
    internal static class SessionSetupGuards
    {
        /// <summary>
        /// Dictionary read from JARL's static ArmorHandlers field, keyed by player. Both JARL
        /// guards assign it, and HasArmorHandler and ArmorCardEligibilityPrefix read it.
        /// </summary>
        private static IDictionary armorHandlers;
        /// <summary>
        /// Set only when WWC's badge stores its player in a property backing field;
        /// WwcFollowPlayerPrefix reads the player through it.
        /// </summary>
        private static FieldInfo wwcFollowPlayer;
        private static CardCategory armorDrawCategory;
        /// <summary>
        /// Getter of the handler's ActiveArmors property and the int Count getter found for its
        /// return type; HasActiveArmor invokes both.
        /// </summary>
        private static MethodInfo activeArmorGetter, activeArmorCountGetter;
        /// <summary>
        /// One stateless instance is handed to every hook that returned null; MoveNext always
        /// returns false and it holds no state.
        /// </summary>
        private static readonly IEnumerator emptyHook = new EmptyHook();
        /// <summary>
        /// Resolved once when the class loads; when it is null, ResetDepartedPlayers patches
        /// nothing and the transpiler has nothing to match.
        /// </summary>
        private static readonly MethodInfo fullReset = AccessTools.Method(typeof(Player), nameof(Player.FullReset));

        internal static void Install()
        {
            // With the setting off, no guard is installed and ModPatches.Active gets no entries
            // from this class.
            if (!Settings.CompatGuards.Value) return;
            Try("NullHook:MapShffuler", () => NullStartHooks("MapShffuler.MapShffuler"));
            Try("NullHook:CalciumCards", () => NullStartHooks("CalciumCards.CalciumCards"));
            Try("RwfSkinReassignGuard", SkinReassignGuard);
            Try("ResetDepartedPlayers", ResetDepartedPlayers);
            Try("FollowDepartedPlayers", FollowDepartedPlayers);
            Try("TabholicDepartedPlayer", TabholicDepartedPlayer);
            Try("JarlArmorDisplayGuard", JarlArmorDisplayGuard);
            Try("JarlArmorCardEligibility", JarlArmorCardEligibility);
        }

        /// <summary>
        /// A guard returning 0 adds nothing to the list; a positive count is appended to the name,
        /// for example three patched hooks give "NullHook:MapShffuler(3)".
        /// </summary>
        private static void Try(string name, Func<int> install)
        {
            try
            {
                int applied = install();
                if (applied > 0) ModPatches.Active.Add(name + "(" + applied + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[" + name + "] not applied: " + e.Message);
            }
        }

        /// <summary>
        /// Points Harmony at a static method of this class by name, so every patch method passed
        /// here must keep the name given through nameof.
        /// </summary>
        private static HarmonyMethod H(string name)
        {
            return new HarmonyMethod(typeof(SessionSetupGuards), name);
        }

        // Patches every game-mode Start hook lambda of the given plugin so a null result becomes an empty iterator.
        private static int NullStartHooks(string pluginName)
        {
            // A missing plugin type means the mod is not loaded, and the guard reports 0.
            Type plugin = AccessTools.TypeByName(pluginName);
            if (plugin == null) return 0;

            int applied = 0;
            foreach (Type type in plugin.Assembly.GetTypes())
            {
                // Only types that are the plugin class itself or nested in it at any depth are
                // searched.
                if (!Inside(type, plugin)) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Keeps methods whose names start with "<Start>b__" and that return
                    // IEnumerator; other members of the nested types are ignored.
                    if (!method.Name.StartsWith("<Start>b__", StringComparison.Ordinal) || method.ReturnType != typeof(IEnumerator)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    // The parameter type is compared by its full name string rather than by a Type
                    // reference.
                    if (parameters.Length != 1 || parameters[0].ParameterType.FullName != "UnboundLib.GameModes.IGameModeHandler") continue;
                    Plugin.Harmony.Patch(method, postfix: H(nameof(NullHookResult)));
                    applied++;
                }
            }

            return applied;
        }

        /// <summary>
        /// Walks the DeclaringType chain outward, so a type nested two levels inside parent also
        /// counts; parent itself counts too.
        /// </summary>
        private static bool Inside(Type type, Type parent)
        {
            for (Type current = type; current != null; current = current.DeclaringType)
            {
                if (current == parent) return true;
            }
            return false;
        }

        // Returns a no-op iterator from a Start hook that returned null.
        private static void NullHookResult(ref IEnumerator __result) { if (__result == null) __result = emptyHook; }
        /// <summary>
        /// Current is always null, MoveNext ends at once and Reset does nothing, so a caller
        /// iterating it finishes immediately.
        /// </summary>
        private sealed class EmptyHook : IEnumerator { public object Current => null; public bool MoveNext() => false; public void Reset() { } }

        // Skips RWF's player-ID postfix unless the player's sprite layer still has a skin handler,
        // an owning player and a holding with a held object.
        private static int SkinReassignGuard()
        {
            Type patchType = AccessTools.TypeByName("RWF.Patches.Player_Patch_AssignPlayerID");
            MethodInfo target = patchType == null ? null : AccessTools.DeclaredMethod(patchType, "Postfix");
            if (target == null) return 0;
            Plugin.Harmony.Patch(target, prefix: H(nameof(SkinReassignPrefix)));
            return 1;
        }

        /// <summary>
        /// Harmony passes the patched postfix's first argument as __0. Returning false skips RWF's
        /// postfix and returning true lets it run.
        /// </summary>
        private static bool SkinReassignPrefix(Player __0)
        {
            // With no player there is nothing to reassign, so the postfix is skipped.
            if (__0 == null) return false;
            // The true argument also searches inactive children.
            SetPlayerSpriteLayer sprite = __0.GetComponentInChildren<SetPlayerSpriteLayer>(true);
            // With no sprite layer found, the postfix runs as usual; only a sprite layer that is
            // present but incomplete blocks it.
            if (sprite == null) return true;
            Holding holding = sprite.GetComponentInParent<Holding>();
            // All four parts are needed: a skin handler on the sprite object, and an owning
            // Player, a Holding and a held object above it in the hierarchy.
            bool knownPlayerSpriteSink = sprite.GetComponent<PlayerSkinHandler>() != null
                && sprite.GetComponentInParent<Player>() != null && holding != null && holding.holdable != null;
            return knownPlayerSpriteSink;
        }

        // Routes ResetCharacters' FullReset calls through a null check so destroyed players are skipped.
        private static int ResetDepartedPlayers()
        {
            // The original instructions are scanned first so the transpiler is added only when
            // ResetCharacters really calls FullReset.
            MethodInfo source = AccessTools.Method(typeof(PlayerManager), "ResetCharacters");
            if (source == null || fullReset == null) return 0;
            bool reachesFullReset = false;
            foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(source))
            {
                if (instruction.Calls(fullReset)) reachesFullReset = true;
            }

            if (!reachesFullReset) return 0;
            Plugin.Harmony.Patch(source, transpiler: H(nameof(ResetCharactersTranspiler)));
            return 1;
        }

        /// <summary>
        /// Each call to FullReset becomes a static call to ResetExistingPlayer. The player
        /// reference already on the stack becomes that method's only argument, so the stack stays
        /// balanced and no other instruction changes.
        /// </summary>
        private static IEnumerable<CodeInstruction> ResetCharactersTranspiler(IEnumerable<CodeInstruction> codes)
        {
            MethodInfo safeReset = AccessTools.Method(typeof(SessionSetupGuards), nameof(ResetExistingPlayer));
            foreach (CodeInstruction instruction in codes)
            {
                if (instruction.Calls(fullReset))
                {
                    // Call is required because the replacement is static. A callvirt on a static
                    // method would not be valid IL.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeReset;
                }

                // The same instruction objects are yielded, so labels and exception blocks
                // attached to a replaced call stay in place.
                yield return instruction;
            }
        }

        private static void ResetExistingPlayer(Player player)
        {
            // Unity's overloaded null check also treats a destroyed player as null, so the reset
            // is skipped for it as well.
            if (player != null) player.FullReset();
        }

        // RWF's and WWC's FollowPlayer badges keep following a destroyed player. WWC keeps the
        // player in a property backing field instead of a plain field.
        private static int FollowDepartedPlayers()
        {
            // Counts the badge types patched, at most two.
            int applied = 0;
            foreach (string typeName in new[] {
                "RWF.UI.FollowPlayer",
                "WWC.UI.FollowPlayer"
            })
            {
                Type followType = AccessTools.TypeByName(typeName);
                MethodInfo follow = followType == null ? null : AccessTools.DeclaredMethod(followType, "Update");
                FieldInfo field = followType == null ? null : AccessTools.Field(followType, "player");
                // Without an Update method there is nothing to guard, whatever field the type has.
                if (follow == null) continue;

                // A plain field named player lets Harmony pass its value straight into
                // FollowPlayerPrefix as ___player.
                if (field != null && field.FieldType == typeof(Player))
                {
                    Plugin.Harmony.Patch(follow, prefix: H(nameof(FollowPlayerPrefix)));
                }
                else
                {
                    FieldInfo backingField = AccessTools.Field(followType, "<player>k__BackingField");
                    // The backing-field route is accepted only for the WWC type, because one
                    // static field holds a single backing field.
                    if (typeName != "WWC.UI.FollowPlayer" || backingField == null || backingField.FieldType != typeof(Player)) continue;
                    wwcFollowPlayer = backingField;
                    Plugin.Harmony.Patch(follow, prefix: H(nameof(WwcFollowPlayerPrefix)));
                }

                applied++;
            }

            return applied;
        }

        // A null or destroyed player removes the badge and skips its Update.
        private static bool FollowPlayerPrefix(Component __instance, Player ___player)
        {
            // Unity's null check treats a destroyed player as null, so only live players let
            // Update run.
            if (___player != null) return true;
            // Only the badge component is destroyed, not its GameObject. Returning false keeps
            // this frame's Update from running.
            if (__instance != null) UnityEngine.Object.Destroy(__instance);
            return false;
        }

        private static bool WwcFollowPlayerPrefix(Component __instance)
        {
            // Reads the player reflectively through the stored backing field. A null instance
            // gives a null player, so the prefix skips Update.
            return FollowPlayerPrefix(__instance, __instance == null ? null : wwcFollowPlayer.GetValue(__instance) as Player);
        }

        // Tabholic's stat CanDisplay and Display may get a player that is no longer in the
        // roster; such a player shows nothing.
        private static int TabholicDepartedPlayer()
        {
            int applied = 0;
            foreach (string typeName in new[] {
                "Tabholic.Utils.StatWrapper",
                "Tabholic.Utils.StatCategoryWrapper"
            })
            {
                Type wrapperType = AccessTools.TypeByName(typeName);
                // Only the overload taking a single Player is patched, and it must return bool.
                MethodInfo canDisplay = wrapperType == null ? null : AccessTools.DeclaredMethod(wrapperType, "CanDisplay", new[] { typeof(Player) });
                if (canDisplay == null || canDisplay.ReturnType != typeof(bool)) continue;
                Plugin.Harmony.Patch(canDisplay, prefix: H(nameof(StatConditionPrefix)));
                applied++;

                MethodInfo display = AccessTools.DeclaredMethod(wrapperType, "Display", new[] { typeof(Player) });
                // Display is patched only after CanDisplay was, because the continue before it
                // skips types without a matching CanDisplay; each wrapper type adds up to two
                // patches.
                if (display == null || display.ReturnType != typeof(string)) continue;
                Plugin.Harmony.Patch(display, prefix: H(nameof(StatDisplayPrefix)));
                applied++;
            }

            return applied;
        }

        // A live player with data that PlayerManager still lists.
        private static bool IsRosterPlayer(Player player)
        {
            // Besides destroyed or null players, a player whose data is null is also treated as
            // not in the roster.
            if (player == null || player.data == null) return false;
            PlayerManager manager = PlayerManager.instance;
            return manager != null && manager.players != null && manager.players.Contains(player);
        }

        private static bool StatConditionPrefix(Player __0, ref bool __result)
        {
            // Roster players run the original; any other player gets false and the original is
            // skipped.
            if (IsRosterPlayer(__0)) return true;
            __result = false;
            return false;
        }

        private static bool StatDisplayPrefix(Player __0, ref string __result)
        {
            if (IsRosterPlayer(__0)) return true;
            // An empty string lets the display show nothing for that player instead of running the
            // original.
            __result = string.Empty;
            return false;
        }

        // JARL's armor tab info condition and display lambdas only run for players that still
        // have a live armor handler in JARL's registry.
        private static int JarlArmorDisplayGuard()
        {
            Type framework = AccessTools.TypeByName("JARL.Armor.ArmorFramework");
            Type display = AccessTools.TypeByName("JARL.TabinfoInterface");
            FieldInfo handlers = framework == null ? null : AccessTools.Field(framework, "ArmorHandlers");
            // The dictionary reference is read once here and used for later lookups; when the
            // field or dictionary is missing, armorHandlers stays null and HasArmorHandler returns
            // false.
            armorHandlers = handlers == null ? null : handlers.GetValue(null) as IDictionary;
            if (display == null || armorHandlers == null) return 0;

            int applied = 0;
            foreach (Type type in display.Assembly.GetTypes())
            {
                if (!Inside(type, display)) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Searches methods whose names start with "<RegisterArmorTabinfoInterface>b__"
                    // in TabinfoInterface or its nested types.
                    if (!method.Name.StartsWith("<RegisterArmorTabinfoInterface>b__", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Player)) continue;
                    // A bool return marks a condition and a string return marks a display text;
                    // any other return type is left unpatched.
                    string guard = method.ReturnType == typeof(bool) ? nameof(ArmorConditionPrefix)
                        : method.ReturnType == typeof(string) ? nameof(ArmorDisplayPrefix) : null;
                    if (guard == null) continue;
                    Plugin.Harmony.Patch(method, prefix: H(guard));
                    applied++;
                }
            }

            return applied;
        }

        private static bool HasArmorHandler(Player player)
        {
            // Casting the value to UnityEngine.Object uses Unity's null check, so a destroyed
            // handler, or a value that is not a Unity object, counts as no handler.
            return player != null && armorHandlers != null && armorHandlers.Contains(player) && armorHandlers[player] as UnityEngine.Object != null;
        }

        private static bool ArmorConditionPrefix(Player __0, ref bool __result)
        {
            if (HasArmorHandler(__0)) return true;
            __result = false;
            return false;
        }

        private static bool ArmorDisplayPrefix(Player __0, ref string __result)
        {
            if (HasArmorHandler(__0)) return true;
            __result = string.Empty;
            return false;
        }

        // Replaces JARL's card restriction: a card that is only drawn while a player has armor
        // stays allowed only when another live player with a handler has an active armor.
        private static int JarlArmorCardEligibility()
        {
            Type restriction = AccessTools.TypeByName("JARL.Patches.PlayerIsAllowedCard");
            Type framework = AccessTools.TypeByName("JARL.Armor.ArmorFramework");
            Type handler = AccessTools.TypeByName("JARL.Armor.ArmorHandler");
            MethodInfo eligibility = restriction == null ? null : AccessTools.DeclaredMethod(restriction, "Postfix");
            FieldInfo category = restriction == null ? null : AccessTools.Field(restriction, "DrawWhenPlayerHaveArmorCategory");
            FieldInfo handlers = framework == null ? null : AccessTools.Field(framework, "ArmorHandlers");
            MethodInfo activeArmors = handler == null ? null : AccessTools.PropertyGetter(handler, "ActiveArmors");
            // The original Postfix must return void and have a static CardCategory field;
            // otherwise nothing is patched.
            if (eligibility == null || category == null || category.FieldType != typeof(CardCategory) || activeArmors == null || handlers == null || eligibility.ReturnType != typeof(void)) return 0;
            ParameterInfo[] parameters = eligibility.GetParameters();
            // Four parameters are required, but only the first three types are checked: Player,
            // CardInfo and a by-ref bool.
            if (parameters.Length != 4 || parameters[0].ParameterType != typeof(Player)
                || parameters[1].ParameterType != typeof(CardInfo) || parameters[2].ParameterType != typeof(bool).MakeByRefType()) return 0;

            armorDrawCategory = category.GetValue(null) as CardCategory;
            armorHandlers = handlers.GetValue(null) as IDictionary;
            if (armorDrawCategory == null || armorHandlers == null) return 0;
            // Count is looked up on the concrete return type first and then on each interface it
            // implements, stopping at the first interface that has one.
            MethodInfo countGetter = AccessTools.PropertyGetter(activeArmors.ReturnType, "Count");
            if (countGetter == null)
            {
                foreach (Type contract in activeArmors.ReturnType.GetInterfaces())
                {
                    countGetter = AccessTools.PropertyGetter(contract, "Count");
                    if (countGetter != null) break;
                }
            }
            if (countGetter == null || countGetter.ReturnType != typeof(int)) return 0;

            activeArmorGetter = activeArmors;
            activeArmorCountGetter = countGetter;
            // The prefix always returns false, so JARL's own Postfix never runs once this is
            // installed and the prefix alone decides the by-ref result.
            Plugin.Harmony.Patch(eligibility, prefix: H(nameof(ArmorCardEligibilityPrefix)));
            return 1;
        }

        private static bool ArmorCardEligibilityPrefix(Player __0, CardInfo __1, ref bool __2)
        {
            // When the card is already disallowed, or has no card or categories, the result is
            // left as it is.
            if (!__2 || __1 == null || __1.categories == null) return false;

            bool hasArmorCategory = false;
            foreach (CardCategory category in __1.categories)
            {
                if (category == armorDrawCategory) { hasArmorCategory = true; break; }
            }
            // Cards without JARL's armor draw category keep whatever result they had.
            if (!hasArmorCategory) return false;

            PlayerManager manager = PlayerManager.instance;
            if (manager != null && manager.players != null)
            {
                foreach (Player player in manager.players)
                {
                    // The drawing player is skipped, as are null players and players without a
                    // live handler.
                    if (player == null || player == __0 || !HasArmorHandler(player)) continue;

                    // One other player with at least one active armor keeps the card allowed. For
                    // example, if the drawer is A, B's handler has two active armors and C has no
                    // handler, the method returns here with the result still true.
                    if (HasActiveArmor(armorHandlers[player])) return false;
                }
            }

            // Reached when no other player has an active armor, for example when B's ActiveArmors
            // is empty, so the armor card is disallowed.
            __2 = false;
            return false;
        }

        private static bool HasActiveArmor(object handler)
        {
            // A null collection counts as no active armor.
            object activeArmors = activeArmorGetter.Invoke(handler, null);
            // Collections implementing ICollection are counted directly; only other types fall
            // back to the reflected Count getter found at install.
            if (activeArmors is ICollection concrete) return concrete.Count > 0;
            return activeArmors != null && (int)activeArmorCountGetter.Invoke(activeArmors, null) > 0;
        }
    }
}
