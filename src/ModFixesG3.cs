/*
 * Installs Harmony prefixes, transpilers and finalizers onto methods of other loaded plugins, but
 * only when the ModFixes setting is on. Each installer finds its targets by reflection and checks
 * names, signatures, field types and sometimes the IL body before patching, then returns how many
 * methods it patched. Install wraps each installer so a throw only logs a warning, and nonzero
 * counts are recorded in ModPatches.Active. Installers store the fields, delegates and types they
 * found in static fields, and the patch callbacks read those later, so a callback only works after
 * its installer has filled that state.
 */
using BepInEx;
using HarmonyLib;
using InControl;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Sonigon;
using TMPro;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Overdrive
{
    /// <summary>
    /// Holds no instances; every cached reflection handle and every per-player cache is a static
    /// field shared by the installers and the patch callbacks they register.
    /// </summary>
    internal static class ModFixesG3
    {
        /// <summary>
        /// Runs each installer once, in the listed order; they are independent of each other, so
        /// the order only affects the order of entries in ModPatches.Active.
        /// </summary>
        internal static void Install()
        {
            // With the setting off, nothing is patched and nothing is added to ModPatches.Active.
            if (!Settings.ModFixes.Value)
            {
                return;
            }

            // Each installer is wrapped separately, so one that throws does not stop the ones
            // after it.
            Fix("ShieldHeroOwnerDamage", ShieldHeroOwnerDamage);
            Fix("PickTimerSinglePick", PickTimerSinglePick);
            Fix("FfcInstantKillOwnerOnly", FfcInstantKillOwnerOnly);
            Fix("FfcHitPrefixNoOwner", FfcHitPrefixNoOwner);
            Fix("DeckCustomizationFastRarity", DeckCustomizationFastRarity);
            Fix("DeckCustomizationThemeName", DeckCustomizationThemeName);
            Fix("ZeroGAimCompensation", ZeroGAimCompensation);
            Fix("TabInfoCardBarTrim", TabInfoCardBarTrim);
            Fix("TabInfoFrameRemoval", TabInfoFrameRemoval);
            Fix("CpcDamageGunReuse", CpcDamageGunReuse);
            Fix("CpcBlockMoverGate", CpcBlockMoverGate);
            Fix("TctcStatusChips", TctcStatusChips);
            Fix("TctcReentrySpawn", TctcReentrySpawn);
            Fix("ArcanaFoolPicker", ArcanaFoolPicker);
            Fix("ArcanaActionRegistry", ArcanaActionRegistry);
            Fix("CccTypedReset", CccTypedReset);
        }

        /// <summary>
        /// A count of 1 records the bare name and a count above 1 appends it, e.g. 2 becomes
        /// "TabInfoFrameRemoval(2)"; zero means no target was found or none matched, and records
        /// nothing. If an installer throws after some Patch calls, those patches stay applied but
        /// are not listed.
        /// </summary>
        private static void Fix(string name, Func<int> install)
        {
            try
            {
                int patched = install();

                if (patched > 0)
                {
                    ModPatches.Active.Add(patched > 1 ? name + "(" + patched.ToString() + ")" : name);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ModFixes] " + name + " skipped: " + ex.Message);
            }
        }

        // Every loaded type with this full name; assemblies that fail to resolve are skipped.
        private static List<Type> TypesNamed(string fullName)
        {
            List<Type> found = new List<Type>();
            // Several assemblies can define a type with the same full name, so the list can hold
            // more than one entry and callers patch each of them.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try
                {
                    // GetType can throw for assemblies whose types cannot be resolved; such an
                    // assembly is skipped instead of ending the search.
                    t = assembly.GetType(fullName, false);
                }
                catch
                {
                    continue;
                }
                if (t != null)
                {
                    found.Add(t);
                }
            }
            return found;
        }

        /// <summary>
        /// Scans the IL as opcode/operand pairs and returns true on the first operand that is a
        /// MethodInfo accepted by match. Constructor operands are ConstructorInfo and never match.
        /// Installers use this to patch a method only when its body really contains the call that
        /// their transpiler rewrites.
        /// </summary>
        private static bool BodyCalls(MethodBase m, Func<MethodInfo, bool> match)
        {
            foreach (KeyValuePair<OpCode, object> inst in PatchProcessor.ReadMethodBody(m))
            {
                MethodInfo call = inst.Value as MethodInfo;
                if (call != null && match(call))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The name must be a static method declared on this class; callers pass nameof so a rename
        /// cannot leave it pointing at nothing.
        /// </summary>
        private static HarmonyMethod H(string method)
        {
            return new HarmonyMethod(typeof(ModFixesG3), method);
        }

        // ---------------------------------------------------------------- Shield hero

        private static int ShieldHeroOwnerDamage()
        {
            // Returns the number of Chill or Explode methods patched across all loaded copies of
            // the two types, 0 to 2 when each name resolves once.
            int patched = 0;
            foreach (string name in new string[] { "ShieldClassNamespace.MonoBehaviours.BlizzardStorm_Mono", "ShieldClassNamespace.MonoBehaviours.FireballExplosion_Mono" })
            {
                foreach (Type t in TypesNamed(name))
                {
                    // The type name's suffix chooses the method: the BlizzardStorm_Mono type is
                    // patched in Chill and the FireballExplosion_Mono type in Explode.
                    MethodInfo m = AccessTools.DeclaredMethod(t, name.EndsWith("BlizzardStorm_Mono") ? "Chill" : "Explode");
                    // A method for which EnginePatches.HasForeignTranspiler reports true is left
                    // alone, as is one whose body calls neither target, so the transpiler never
                    // runs over IL it would not change.
                    if (m == null || EnginePatches.HasForeignTranspiler(m)) continue;
                    if (!BodyCalls(m, call => IsCallTakeDamage(call) || IsCallTakeForce(call))) continue;
                    Plugin.Harmony.Patch(m, transpiler: H(nameof(GateShieldHeroDamage)));
                    patched++;
                }
            }
            return patched;
        }

        private static bool IsCallTakeDamage(MethodInfo m)
        {
            // Matches the five-argument CallTakeDamage on Damagable or any subtype; the five
            // arguments line up with the five values OwnerCallTakeDamage takes between the target
            // and the extra component.
            return m.Name == "CallTakeDamage" && typeof(Damagable).IsAssignableFrom(m.DeclaringType) && m.GetParameters().Length == 5;
        }

        private static bool IsCallTakeForce(MethodInfo m)
        {
            // Unlike IsCallTakeDamage, the declaring type must be exactly HealthHandler, matching
            // the target parameter type of OwnerCallTakeForce.
            return m.Name == "CallTakeForce" && m.DeclaringType == typeof(HealthHandler) && m.GetParameters().Length == 5;
        }

        // Routes each damage/force call through an owner check, passing the MonoBehaviour as the extra argument.
        private static IEnumerable<CodeInstruction> GateShieldHeroDamage(IEnumerable<CodeInstruction> instructions)
        {
            // The IL stack at a matched call holds the target and its five arguments. Emitting
            // ldarg_0 before a static call adds the patched instance as a seventh argument, which
            // is exactly the signature of the two Owner helpers.
            MethodInfo damage = AccessTools.Method(typeof(ModFixesG3), nameof(OwnerCallTakeDamage));
            MethodInfo force = AccessTools.Method(typeof(ModFixesG3), nameof(OwnerCallTakeForce));
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo called = instruction.operand as MethodInfo;
                bool isCall = instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call;
                MethodInfo replacement = null;
                if (isCall && called != null)
                {
                    if (IsCallTakeDamage(called))
                    {
                        replacement = damage;
                    }
                    else if (IsCallTakeForce(called))
                    {
                        replacement = force;
                    }
                }
                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }
                CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels move to the inserted ldarg_0, so a branch that targeted the call still
                // lands before the extra argument is pushed. Exception-block markers stay with the
                // call itself.
                self.labels.AddRange(instruction.labels);
                CodeInstruction call = new CodeInstruction(OpCodes.Call, replacement);
                call.blocks.AddRange(instruction.blocks);
                yield return self;
                // Both call and callvirt sites become a static call; the helper then calls the
                // original method on the target, so virtual dispatch still happens inside it.
                yield return call;
            }
        }

        /// <summary>
        /// A SpawnedAttack on the component decides ownership. Without one, ownership falls back to
        /// the damaging player's PhotonView, and a missing player, data or view counts as mine, so
        /// the hit is still applied when ownership cannot be determined.
        /// </summary>
        private static bool AttackIsMine(Component self, Player damagingPlayer)
        {
            SpawnedAttack attack = self != null ? self.GetComponent<SpawnedAttack>() : null;
            if (attack != null)
            {
                return attack.IsMine();
            }
            return damagingPlayer == null || damagingPlayer.data == null || damagingPlayer.data.view == null || damagingPlayer.data.view.IsMine;
        }

        /// <summary>
        /// Only HealthHandler targets are filtered; damage to any other Damagable always goes
        /// through. On a client where the attack is not its own, a player hit is dropped there and
        /// the original call never happens.
        /// </summary>
        public static void OwnerCallTakeDamage(Damagable target, Vector2 damage, Vector2 position, GameObject damagingWeapon, Player damagingPlayer, bool lethal, Component self)
        {
            if (target is HealthHandler && !AttackIsMine(self, damagingPlayer))
            {
                return;
            }
            target.CallTakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal);
        }

        /// <summary>
        /// The fallback owner is the SpawnedAttack's spawner. With no SpawnedAttack on the
        /// component, the player passed on is null, so AttackIsMine returns true and the force is
        /// applied.
        /// </summary>
        public static void OwnerCallTakeForce(HealthHandler target, Vector2 force, ForceMode2D forceMode, bool forceIgnoreMass, bool ignoreBlock, float setFlying, Component self)
        {
            SpawnedAttack attack = self != null ? self.GetComponent<SpawnedAttack>() : null;
            if (!AttackIsMine(self, attack != null ? attack.spawner : null))
            {
                return;
            }
            target.CallTakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);
        }

        // ---------------------------------------------------------------- PickTimer

        private static readonly System.Random ptRandom = new System.Random();
        /// <summary>
        /// Three static fields of the PickTimer types, always read and written with a null target.
        /// </summary>
        private static FieldInfo ptEnabled, ptTime, ptTimerCr;
        /// <summary>
        /// The plugin's own Timer(float) coroutine; PickTimerRoutine starts it for the on-screen
        /// countdown and does its own waiting.
        /// </summary>
        private static MethodInfo ptTimer;
        /// <summary>
        /// Incremented by every started PickTimerRoutine; a waiting routine compares its own number
        /// with this one to learn that a newer pick took over.
        /// </summary>
        private static int ptPicks;

        /// <summary>
        /// Nothing is patched unless both types, all three fields with the exact types bool, int
        /// and Coroutine, and both methods resolve; the result is then always 1.
        /// </summary>
        private static int PickTimerSinglePick()
        {
            Type plugin = AccessTools.TypeByName("PickTimer.PickTimer");
            Type controller = AccessTools.TypeByName("PickTimer.Util.PickTimerController");
            if (plugin == null || controller == null) return 0;
            ptEnabled = AccessTools.Field(plugin, "PickTimerEnabled");
            ptTime = AccessTools.Field(plugin, "PickTimerTime");
            ptTimerCr = AccessTools.Field(controller, "TimerCr");
            ptTimer = AccessTools.Method(controller, "Timer", new Type[] { typeof(float) });
            MethodInfo start = AccessTools.Method(controller, "StartPickTimer", new Type[] { typeof(CardChoice) });
            if (ptEnabled == null || ptTime == null || ptTimerCr == null || ptTimer == null || start == null) return 0;
            if (ptEnabled.FieldType != typeof(bool) || ptTime.FieldType != typeof(int) || ptTimerCr.FieldType != typeof(Coroutine)) return 0;
            Plugin.Harmony.Patch(start, prefix: new HarmonyMethod(typeof(ModFixesG3), nameof(StartPickTimerPrefix)));
            return 1;
        }

        /// <summary>
        /// Replaces StartPickTimer outright: the enumerator it hands back is PickTimerRoutine, and
        /// returning false keeps the original body from running.
        /// </summary>
        private static bool StartPickTimerPrefix(CardChoice __0, ref IEnumerator __result)
        {
            __result = PickTimerRoutine(__0);
            return false;
        }

        /// <summary>
        /// As an iterator, nothing here runs until the returned enumerator is first advanced.
        /// Example: pick 3 starts with a time of 15, stops the plugin's previous countdown
        /// coroutine, starts a new one and waits 15 real seconds; if pick 4 began meanwhile,
        /// ptPicks is 4, and routine 3 ends without touching the CardChoice.
        /// </summary>
        private static IEnumerator PickTimerRoutine(CardChoice instance)
        {
            // Each pick is counted, so the wait of an earlier pick knows it was superseded.
            int pick = ++ptPicks;
            // The counter is already raised before this check, so even when the timer is disabled,
            // older routines that are still waiting stop without picking.
            if (!(bool)ptEnabled.GetValue(null)) yield break;

            MonoBehaviour unbound = Unbound.Instance;
            Coroutine previous = ptTimerCr.GetValue(null) as Coroutine;
            if (previous != null)
            {
                // Only one countdown runs on Unbound.Instance at a time; the new coroutine handle
                // is stored back into TimerCr so the next pick can stop it.
                unbound.StopCoroutine(previous);
            }

            // The int setting is cast to float because reflection invocation needs an argument of
            // exactly Timer's parameter type.
            int time = (int)ptTime.GetValue(null);
            ptTimerCr.SetValue(null, unbound.StartCoroutine((IEnumerator)ptTimer.Invoke(null, new object[] { (float)time })));
            // Real-time seconds ignore Time.timeScale, so a slowed or paused game does not stretch
            // the pick time.
            yield return new WaitForSecondsRealtime(time);

            // The CardChoice may have been destroyed, or a later pick started, during the wait.
            if (instance == null || pick != ptPicks)
            {
                yield break;
            }

            // The random card comes from ptRandom, which is not shared between clients; this is
            // unimportant because only the authority client picks.
            List<GameObject> spawned = instance.spawnedCards;
            // Only one client picks on timeout.
            if (instance.pickrID != -1 && spawned != null && spawned.Count > 0 && IsPickAuthority(instance))
            {
                GameObject card = spawned[ptRandom.Next(0, spawned.Count)];
                if (card != null)
                {
                    instance.Pick(card);
                }
            }
            // Reached after every completed wait that was not superseded, whether or not a card
            // was picked.
            instance.pickrID = -1;
        }

        // The client owning the picking player with the smallest id; the master client when none is found.
        private static bool IsPickAuthority(CardChoice cc)
        {
            // Offline there is only this client, so it always decides.
            if (PhotonNetwork.OfflineMode)
            {
                return true;
            }

            PlayerManager pm = PlayerManager.instance;
            Player decider = null;
            if (pm != null && pm.players != null)
            {
                // In team mode pickrID is compared with teamID, otherwise with playerID. Example:
                // team 1 holds players 5 and 2, so player 2 is chosen and only the client owning
                // player 2's view decides.
                bool team = cc.pickerType == PickerType.Team;
                for (int i = 0; i < pm.players.Count; i++)
                {
                    Player p = pm.players[i];
                    if (p == null ||
                        !(team ? p.teamID == cc.pickrID : p.playerID == cc.pickrID))
                    {
                        continue;
                    }
                    if (decider == null || p.playerID < decider.playerID)
                    {
                        decider = p;
                    }
                }
            }

            // With no matching player or no view, the master client decides, so some client still
            // picks.
            if (decider == null || decider.data == null || decider.data.view == null)
            {
                return PhotonNetwork.IsMasterClient;
            }
            return decider.data.view.IsMine;
        }

        // ---------------------------------------------------------------- FFC

        private static int FfcInstantKillOwnerOnly()
        {
            // Patches every loaded copy of InstantKillHitEffect whose DoHitEffect(HitInfo) returns
            // HasToReturn; copies with another signature are skipped.
            int patched = 0;
            foreach (Type t in TypesNamed("Ported_FFC.Monobehaviors.InstantKillHitEffect"))
            {
                MethodInfo hit = AccessTools.DeclaredMethod(t, "DoHitEffect", new Type[] { typeof(HitInfo) });
                if (hit == null || hit.ReturnType != typeof(HasToReturn)) continue;
                Plugin.Harmony.Patch(hit, prefix: H(nameof(InstantKillPrefix)));
                patched++;
            }
            return patched;
        }

        // Only the client controlling the projectile runs the instant kill.
        private static bool InstantKillPrefix(RayHitEffect __instance, ref HasToReturn __result)
        {
            // The effect itself runs when no ProjectileHit is found among the parents or the
            // projectile has control; only the other clients skip it.
            ProjectileHit projectile = __instance != null ? __instance.GetComponentInParent<ProjectileHit>() : null;
            if (projectile == null || projectile.hasControl)
            {
                return true;
            }
            // When skipped, the original never runs and the caller receives canContinue.
            __result = HasToReturn.canContinue;
            return false;
        }

        /// <summary>
        /// This patches a Harmony prefix of another plugin, not a game method, and it only does so
        /// when that prefix returns bool and takes a ProjectileHit as its first parameter.
        /// </summary>
        private static int FfcHitPrefixNoOwner()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("Ported_FFC.Patches.ProjectileHitPatchHit"))
            {
                MethodInfo prefix = AccessTools.DeclaredMethod(t, "Prefix");
                if (prefix == null || prefix.ReturnType != typeof(bool)) continue;
                ParameterInfo[] parameters = prefix.GetParameters();
                if (parameters.Length < 1 || parameters[0].ParameterType != typeof(ProjectileHit)) continue;
                Plugin.Harmony.Patch(prefix, prefix: H(nameof(FfcHitPrefixGuard)));
                patched++;
            }
            return patched;
        }

        // A projectile without an owner lets the original hit run unchanged.
        private static bool FfcHitPrefixGuard(ProjectileHit __0, ref bool __result)
        {
            // ReferenceEquals sidesteps Unity's overloaded ==, so only a true null owner triggers
            // this; a destroyed owner object still counts as present and the FFC prefix runs.
            // Setting the result to true makes that prefix report true, which lets the game's hit
            // method run.
            if (!ReferenceEquals(__0, null) && ReferenceEquals(__0.ownPlayer, null))
            {
                __result = true;
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------------- ArcanaCards

        private static FieldInfo arcanaFooled;
        /// <summary>
        /// SpawnFoolBlackout(GameObject), run locally on the spawned card.
        /// </summary>
        private static MethodInfo arcanaBlackout;
        /// <summary>
        /// UnboundLib's NetworkingManager.RPC_Others, used to send the blackout to every other
        /// client.
        /// </summary>
        private static MethodInfo arcanaRpcOthers;
        /// <summary>
        /// The UniqueCardChoicePatch type, passed to RPC_Others as the type that declares the RPC
        /// method.
        /// </summary>
        private static Type arcanaChoicePatch;

        private static Assembly ArcanaAssembly()
        {
            // The plugin type is found by its short name; the other Arcana types are then looked
            // up by name in that plugin's assembly only.
            Type plugin = AccessTools.TypeByName("ArcanaCardsPlugin");
            return plugin == null ? null : plugin.Assembly;
        }

        /// <summary>
        /// Everything the prefix later calls through reflection is checked here first, including
        /// RPC_SpawnFoolBlackout(int), which is only ever named as a string in the RPC call. Any
        /// missing piece means nothing is patched and 0 is returned.
        /// </summary>
        private static int ArcanaFoolPicker()
        {
            Assembly arcana = ArcanaAssembly();
            if (arcana == null) return 0;
            Type choice = arcana.GetType("UniqueCardChoicePatch", false);
            Type handler = arcana.GetType("FoolHandler", false);
            if (choice == null || handler == null) return 0;

            MethodInfo original = AccessTools.DeclaredMethod(choice, "SpawnUniqueCard_Patch");
            arcanaBlackout = AccessTools.DeclaredMethod(choice, "SpawnFoolBlackout",
                new Type[] { typeof(GameObject) });
            arcanaFooled = AccessTools.Field(handler, "fooledPlayers");
            if (original == null || arcanaBlackout == null ||
                arcanaFooled == null || !arcanaFooled.IsStatic ||
                !typeof(System.Collections.IDictionary).IsAssignableFrom(arcanaFooled.FieldType))
            {
                return 0;
            }
            if (AccessTools.DeclaredMethod(choice, "RPC_SpawnFoolBlackout",
                new Type[] { typeof(int) }) == null)
            {
                return 0;
            }
            Type networking = AccessTools.TypeByName("UnboundLib.Networking.NetworkingManager");
            arcanaRpcOthers = networking == null
                ? null
                : AccessTools.Method(networking, "RPC_Others",
                    new Type[] { typeof(Type), typeof(string), typeof(object[]) });
            if (arcanaRpcOthers == null) return 0;

            ParameterInfo[] parameters = original.GetParameters();
            // The prefix binds the first three parameters by position as ref GameObject, int and
            // PickerType, so the target must begin with exactly these.
            if (parameters.Length < 3 ||
                parameters[0].ParameterType != typeof(GameObject).MakeByRefType() ||
                parameters[1].ParameterType != typeof(int) ||
                parameters[2].ParameterType != typeof(PickerType))
            {
                return 0;
            }

            arcanaChoicePatch = choice;
            Plugin.Harmony.Patch(original, prefix: new HarmonyMethod(typeof(ModFixesG3),
                nameof(ArcanaSpawnUniquePrefix)));
            return 1;
        }

        /// <summary>
        /// Always returns false, so the original SpawnUniqueCard_Patch body never runs; the card
        /// reference is read but never replaced.
        /// </summary>
        private static bool ArcanaSpawnUniquePrefix(ref GameObject __0, int __1,
            PickerType __2)
        {
            PlayerManager manager = PlayerManager.instance;
            Player player = null;
            if (manager != null)
            {
                // For a team pick, the first player in GetPlayersInTeam stands for the whole team
                // in the fooled check.
                if (__2 == PickerType.Team)
                {
                    Player[] team = manager.GetPlayersInTeam(__1);
                    if (team != null && team.Length > 0)
                    {
                        player = team[0];
                    }
                }
                else
                {
                    player = manager.GetPlayerWithID(__1);
                }
            }
            if (player == null || __0 == null)
            {
                return false;
            }

            System.Collections.IDictionary fooled =
                arcanaFooled.GetValue(null) as System.Collections.IDictionary;
            // Only a player present as a key in fooledPlayers gets the blackout; every other pick
            // ends here with no effect.
            if (fooled == null || !fooled.Contains(player))
            {
                return false;
            }

            arcanaBlackout.Invoke(null, new object[] { __0 });
            // Other clients receive the card's PhotonView ViewID instead of the object, so
            // RPC_SpawnFoolBlackout can look up the same card on their side.
            object[] args = new object[] { __0.GetComponent<PhotonView>().ViewID };
            arcanaRpcOthers.Invoke(null, new object[]
                { arcanaChoicePatch, "RPC_SpawnFoolBlackout", args });
            return false;
        }

        /// <summary>
        /// Static registries of the Arcana plugin, read afresh on every call so a reassigned
        /// dictionary is followed.
        /// </summary>
        private static FieldInfo arcanaRevive;
        private static FieldInfo arcanaTrueDeath;
        private static FieldInfo arcanaDamage;

        /// <summary>
        /// Two independent parts: the revive part patches up to four methods once both fields are
        /// static Dictionary&lt;Player, Action&gt;, and the damage part patches one more. The
        /// result is their sum, e.g. 5 when all targets resolve.
        /// </summary>
        private static int ArcanaActionRegistry()
        {
            Assembly arcana = ArcanaAssembly();
            if (arcana == null) return 0;
            int installed = 0;

            Type revive = arcana.GetType("RevivePatch", false);
            if (revive != null)
            {
                FieldInfo reviveFi = AccessTools.Field(revive, "registeredReviveActions");
                FieldInfo trueFi = AccessTools.Field(revive, "registeredTrueDeathActions");
                if (reviveFi != null && reviveFi.IsStatic &&
                    reviveFi.FieldType == typeof(Dictionary<Player, Action>) &&
                    trueFi != null && trueFi.IsStatic &&
                    trueFi.FieldType == typeof(Dictionary<Player, Action>))
                {
                    arcanaRevive = reviveFi;
                    arcanaTrueDeath = trueFi;
                    installed += PatchRegistry(revive, "RegisterReviveAction", typeof(Action),
                        "RegisterRevive");
                    installed += PatchRegistry(revive, "DeregisterReviveAction", typeof(Action),
                        "DeregisterRevive");
                    installed += PatchRegistry(revive, "RegisterTrueDeathAction",
                        typeof(Action), "RegisterTrueDeath");
                    installed += PatchRegistry(revive, "DeregisterTrueDeathAction",
                        typeof(Action), "DeregisterTrueDeath");
                }
            }
            Type take = arcana.GetType("TakeDamagePatch", false);
            if (take != null)
            {
                FieldInfo damageFi = AccessTools.Field(take, "registeredDamageActions");
                if (damageFi != null && damageFi.IsStatic &&
                    damageFi.FieldType == typeof(Dictionary<Player, Action<Vector2, Player>>))
                {
                    arcanaDamage = damageFi;
                    installed += PatchRegistry(take, "RegisterTakeDamageAction",
                        typeof(Action<Vector2, Player>), "RegisterDamage");
                }
            }
            return installed;
        }

        /// <summary>
        /// Needs a static method named name taking (Player, actionType), and patches it with the
        /// prefix of this class named by prefix; returns 1 for a patched method, otherwise 0.
        /// </summary>
        private static int PatchRegistry(Type t, string name, Type actionType,
            string prefix)
        {
            MethodInfo original = AccessTools.DeclaredMethod(t, name,
                new Type[] { typeof(Player), actionType });
            if (original == null || !original.IsStatic) return 0;
            Plugin.Harmony.Patch(original,
                prefix: H(prefix));
            return 1;
        }

        // One entry per player; further actions are combined into its delegate.
        private static void Register<T>(Dictionary<Player, T> dict, Player player, T action)
            where T : class
        {
            T existing;
            if (dict.TryGetValue(player, out existing))
            {
                dict[player] = Delegate.Combine(existing as Delegate,
                    action as Delegate) as T;
            }
            else
            {
                dict.Add(player, action);
            }
        }

        // Removes the action from the player's delegate and drops the entry once it is empty.
        private static void Deregister<T>(Dictionary<Player, T> dict, Player player, T action)
            where T : class
        {
            T existing;
            if (!dict.TryGetValue(player, out existing)) return;
            T remaining = Delegate.Remove(existing as Delegate, action as Delegate) as T;
            if (remaining == null)
            {
                dict.Remove(player);
            }
            else
            {
                dict[player] = remaining;
            }
        }

        /// <summary>
        /// Each of these prefixes returns false, so the Arcana plugin's own registration body never
        /// runs and its dictionary is changed only here.
        /// </summary>
        private static bool RegisterRevive(Player __0, Action __1)
        {
            Register((Dictionary<Player, Action>)arcanaRevive.GetValue(null), __0, __1);
            return false;
        }
        private static bool DeregisterRevive(Player __0, Action __1)
        {
            Deregister((Dictionary<Player, Action>)arcanaRevive.GetValue(null), __0, __1);
            return false;
        }
        private static bool RegisterTrueDeath(Player __0, Action __1)
        {
            Register((Dictionary<Player, Action>)arcanaTrueDeath.GetValue(null), __0, __1);
            return false;
        }
        private static bool DeregisterTrueDeath(Player __0, Action __1)
        {
            Deregister((Dictionary<Player, Action>)arcanaTrueDeath.GetValue(null), __0, __1);
            return false;
        }
        private static bool RegisterDamage(Player __0, Action<Vector2, Player> __1)
        {
            Register((Dictionary<Player, Action<Vector2, Player>>)
                arcanaDamage.GetValue(null), __0, __1);
            return false;
        }

        // ---------------------------------------------- DeckCustomization
        //
        //   weight(c) = rarity * theme * mod * GetCardRarityModifier(c)

        private static Func<CardInfo.Rarity, float> dcRarity;
        /// <summary>
        /// All four delegates are bound to static methods of the first suitable RarityUtils type
        /// and are called directly instead of through reflection.
        /// </summary>
        private static Func<CardThemeColor.CardThemeColorType, float> dcTheme;
        private static Func<string, float> dcMod;
        private static Func<CardInfo, float> dcCardModifier;
        /// <summary>
        /// The card pool dictionary the category cache was built from, compared by reference.
        /// </summary>
        private static object dcSource;
        // Card -> category cache, rebuilt when the card pool instance or its count changes.
        private static readonly Dictionary<CardInfo, string> dcCategory =
            new Dictionary<CardInfo, string>();
        // Themes already reported as missing, so each is logged once.
        private static readonly HashSet<CardThemeColor.CardThemeColorType> dcMissingThemes =
            new HashSet<CardThemeColor.CardThemeColorType>();
        /// <summary>
        /// -1 marks the cache as never built, so the first call always rebuilds it.
        /// </summary>
        private static int dcSourceCount = -1;

        /// <summary>
        /// Only the first loaded RarityUtils type with all four float overloads and a usable
        /// GetCardRarityModifier call is patched; the result is 0 or 1.
        /// </summary>
        private static int DeckCustomizationFastRarity()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("DeckCustomization.RarityUtils"))
            {
                MethodInfo rel = AccessTools.DeclaredMethod(t, "GetRelativeRarity",
                    new Type[] { typeof(CardInfo) });
                MethodInfo byRarity = AccessTools.DeclaredMethod(t, "GetRelativeRarity",
                    new Type[] { typeof(CardInfo.Rarity) });
                MethodInfo byTheme = AccessTools.DeclaredMethod(t, "GetRelativeRarity",
                    new Type[] { typeof(CardThemeColor.CardThemeColorType) });
                MethodInfo byMod = AccessTools.DeclaredMethod(t, "GetRelativeRarity",
                    new Type[] { typeof(string) });
                if (rel == null || byRarity == null || byTheme == null || byMod == null)
                {
                    continue;
                }
                if (rel.ReturnType != typeof(float) || byRarity.ReturnType != typeof(float) ||
                    byTheme.ReturnType != typeof(float) || byMod.ReturnType != typeof(float))
                {
                    continue;
                }

                // The body's static float(CardInfo) helper, found by IL.
                MethodInfo cardMod = null;
                foreach (KeyValuePair<OpCode, object> inst in PatchProcessor.ReadMethodBody(rel))
                {
                    MethodInfo call = inst.Value as MethodInfo;
                    // If the body calls several matching helpers, the last one in IL order is the
                    // one kept.
                    if (call != null && call.IsStatic && call.Name == "GetCardRarityModifier" &&
                        call.ReturnType == typeof(float) && call.GetParameters().Length == 1 &&
                        call.GetParameters()[0].ParameterType == typeof(CardInfo))
                    {
                        cardMod = call;
                    }
                }
                // Once one type is patched, later copies are skipped so the shared delegates
                // cannot be rebound to a different type.
                if (cardMod == null || patched > 0)
                {
                    continue;
                }
                // CreateDelegate with no target object succeeds only for static methods; an
                // instance method throws here, and the wrapper in Install logs it and patches
                // nothing.
                dcRarity = (Func<CardInfo.Rarity, float>)Delegate.CreateDelegate(
                    typeof(Func<CardInfo.Rarity, float>), byRarity);
                dcTheme = (Func<CardThemeColor.CardThemeColorType, float>)Delegate.CreateDelegate(
                    typeof(Func<CardThemeColor.CardThemeColorType, float>), byTheme);
                dcMod = (Func<string, float>)Delegate.CreateDelegate(
                    typeof(Func<string, float>), byMod);
                dcCardModifier = (Func<CardInfo, float>)Delegate.CreateDelegate(
                    typeof(Func<CardInfo, float>), cardMod);
                Plugin.Harmony.Patch(rel, prefix: new HarmonyMethod(
                    typeof(ModFixesG3), nameof(RelativeRarityPrefix)));
                patched = 1;
            }
            return patched;
        }

        /// <summary>
        /// Rebuilds only when CardManager.cards is a different dictionary or its Count has changed;
        /// otherwise the existing card-to-category map is reused on every rarity query.
        /// </summary>
        private static void RefreshCategories()
        {
            Dictionary<string, Card> pool = CardManager.cards;
            // With no pool, the cache is emptied and reset to the never-built state, so every card
            // gets a category weight of 1.
            if (pool == null)
            {
                dcCategory.Clear();
                dcSource = null;
                dcSourceCount = -1;
                return;
            }
            if (ReferenceEquals(pool, dcSource) && pool.Count == dcSourceCount)
            {
                return;
            }
            dcCategory.Clear();
            foreach (Card card in pool.Values)
            {
                if (card == null)
                {
                    continue;
                }
                CardInfo info = card.cardInfo;
                if (info == null || dcCategory.ContainsKey(info))
                {
                    continue; // duplicate cards keep the first category
                }
                dcCategory.Add(info, card.category);
            }
            dcSource = pool;
            dcSourceCount = pool.Count;
        }

        private static bool RelativeRarityPrefix(CardInfo __0, ref float __result)
        {
            // A null card is passed to the original GetRelativeRarity untouched.
            if (__0 == null)
            {
                return true;
            }
            RefreshCategories();
            float mod = 1f;
            string category;
            // A card with no category in the cache keeps a category weight of 1.
            if (dcCategory.TryGetValue(__0, out category))
            {
                mod = dcMod(category);
            }
            // A theme missing from the table gets the default weight instead of an exception.
            float theme;
            try
            {
                theme = dcTheme(__0.colorTheme);
            }
            catch (KeyNotFoundException)
            {
                theme = 0.5f;
                if (dcMissingThemes.Add(__0.colorTheme))
                {
                    Plugin.Log.LogWarning("[DeckCustomization] theme " + __0.colorTheme.ToString() +
                        " (id=" + ((int)__0.colorTheme).ToString() + ") has no configured rarity; using its default theme weight 0.5 for card '" + __0.cardName + "'.");
                }
            }
            // Example: rarity 0.4, theme 0.5, category 1 and card modifier 2 give 0.4. Returning
            // false skips the original calculation.
            __result = dcRarity(__0.rarity) * theme * mod * dcCardModifier(__0);
            return false;
        }

        /// <summary>
        /// Patches GetThemeAsString on every loaded RarityUtils copy that returns string.
        /// </summary>
        private static int DeckCustomizationThemeName()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("DeckCustomization.RarityUtils"))
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, "GetThemeAsString",
                    new Type[] { typeof(CardThemeColor.CardThemeColorType) });
                if (m == null || m.ReturnType != typeof(string))
                {
                    continue;
                }
                Plugin.Harmony.Patch(m, finalizer: new HarmonyMethod(
                    typeof(ModFixesG3), nameof(ThemeNameFinalizer)));
                patched++;
            }
            return patched;
        }

        // On an exception the theme's enum name is returned instead.
        private static Exception ThemeNameFinalizer(Exception __exception,
            CardThemeColor.CardThemeColorType __0, ref string __result)
        {
            // Returning null from a finalizer means no exception is thrown, so with no exception
            // the original result is left as is.
            if (__exception == null)
            {
                return null;
            }
            // An enum value with no defined name gives its number as text.
            __result = __0.ToString();
            return null;
        }

        // ========================================================== ZeroGBulletPatch

        private static AccessTools.FieldRef<GeneralInput, CharacterData> giData;

        /// <summary>
        /// Shared state for the CPC and TCTC sections further down: the simulated gun type, the
        /// stats-data accessors, the TCTC element accessors and the per-player gun cache.
        /// </summary>
        private static Type cpcSimGunType;
        private static Func<CharacterStatModifiers, object> cpcGetData;
        private static AccessTools.FieldRef<object, bool> cpcBlockMover;
        private static AccessTools.FieldRef<object, float> tctcActiveFor;
        private static AccessTools.FieldRef<object, GameObject> tctcUi;
        private static readonly Dictionary<Player, Component> cpcDamageGuns =
            new Dictionary<Player, Component>();

        /// <summary>
        /// Patches the other plugin's Postfix method itself, when it takes exactly one
        /// GeneralInput, so the prefix can decide whether that Postfix runs at all.
        /// </summary>
        private static int ZeroGAimCompensation()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("ZeroGBulletPatch.GeneralInputArcTrajectoryCompensationPatch"))
            {
                MethodInfo post = AccessTools.DeclaredMethod(t, "Postfix");
                if (post == null) continue;
                ParameterInfo[] parameters = post.GetParameters();
                if (parameters.Length != 1 || parameters[0].ParameterType != typeof(GeneralInput)) continue;

                if (giData == null)
                {
                    // Created once and reused for every later matching type, since it reads the
                    // same GeneralInput field.
                    giData = AccessTools.FieldRefAccess<GeneralInput, CharacterData>("data");
                }
                Plugin.Harmony.Patch(post, prefix: new HarmonyMethod(
                    typeof(ModFixesG3), nameof(ZeroGPostfixGate)));
                patched++;
            }
            return patched;
        }

        // Runs the Postfix only for a locally controlled, playing character with a set aim.
        private static bool ZeroGPostfixGate(GeneralInput __0)
        {
            // A null input is not checked and the Postfix runs as usual.
            if (__0 == null)
            {
                return true;
            }
            if (__0.controlledElseWhere || GameManager.lockInput || __0.stunnedInput)
            {
                return false;
            }
            CharacterData clientData = giData(__0);
            if (clientData == null || !clientData.isPlaying || clientData.playerActions == null)
            {
                return false;
            }
            // A zero aim direction skips the Postfix even when all other checks pass.
            return __0.aimDirection != Vector3.zero;
        }

        // ================================================================ TabInfo

        // Keyed by frame type: the Prefix only knows the element as `object`.
        private static readonly Dictionary<Type, AccessTools.FieldRef<object, Player>>
            cardBarFramePlayer = new Dictionary<Type, AccessTools.FieldRef<object, Player>>();

        /// <summary>
        /// Each patched PlayerCardBar type registers an accessor for its frame type's Player field,
        /// which CardBarTrimPrefix needs to read the player.
        /// </summary>
        private static int TabInfoCardBarTrim()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("TabInfo.Utils.PlayerCardBar"))
            {
                MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
                FieldInfo frame = AccessTools.Field(t, "playerFrame");
                FieldInfo buttons = AccessTools.Field(t, "cardButtons");
                if (update == null || frame == null || buttons == null) continue;
                if (!typeof(System.Collections.IDictionary).IsAssignableFrom(buttons.FieldType)) continue;

                FieldInfo owner = AccessTools.Field(frame.FieldType, "player");
                if (owner == null || owner.FieldType != typeof(Player)) continue;
                // Keyed by the field's declared type; the prefix looks up the runtime type of the
                // frame object, so an instance of a subclass finds no accessor and is not trimmed.
                cardBarFramePlayer[frame.FieldType] = AccessTools.FieldRefAccess<Player>(frame.FieldType, "player");

                Plugin.Harmony.Patch(update, prefix: new HarmonyMethod(
                    typeof(ModFixesG3), nameof(CardBarTrimPrefix)));
                patched++;
            }
            return patched;
        }

        // Drops card bar widgets beyond the player's current card count.
        private static void CardBarTrimPrefix(object ___cardButtons, object ___playerFrame)
        {
            // The triple-underscore parameters are the instance's fields, injected by Harmony. The
            // prefix returns void, so Update always runs after it.
            System.Collections.IDictionary buttons = ___cardButtons as System.Collections.IDictionary;
            if (buttons == null || ___playerFrame == null) return;

            AccessTools.FieldRef<object, Player> getPlayer;
            if (!cardBarFramePlayer.TryGetValue(___playerFrame.GetType(), out getPlayer))
                return;
            Player player = getPlayer(___playerFrame);
            if (player == null || player.data == null || player.data.currentCards == null)
                return;

            int cards = player.data.currentCards.Count;
            int bars = buttons.Count;
            if (bars <= cards) return;
            // Keys are taken to be the int indices 0 to Count-1. Example: 5 widgets and 3 cards
            // remove keys 4 and then 3, leaving 0 to 2; counting down keeps the remaining keys
            // contiguous.
            for (int i = bars - 1; i >= cards; i--)
            {
                object bar = i; // int key
                Component widget = buttons[bar] as Component;
                // The widget's GameObject is destroyed as well as the dictionary entry being
                // removed, so no orphan object stays on screen.
                if (widget != null) UnityEngine.Object.Destroy(widget.gameObject);
                buttons.Remove(bar);
            }
        }

        /// <summary>
        /// Adds the same finalizer to the Update of every loaded TabFrame and TeamFrame type and
        /// counts each one patched.
        /// </summary>
        private static int TabInfoFrameRemoval()
        {
            int patched = 0;
            foreach (string name in new string[] { "TabInfo.Utils.TabFrame", "TabInfo.Utils.TeamFrame" })
            {
                foreach (Type t in TypesNamed(name))
                {
                    MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
                    if (update == null) continue;
                    Plugin.Harmony.Patch(update, finalizer: H(nameof(SwallowCollectionModified)));
                    patched++;
                }
            }
            return patched;
        }

        /// <summary>
        /// Every InvalidOperationException is suppressed, which includes the one thrown when a
        /// collection is changed while being enumerated; other exceptions are rethrown and a null
        /// passes through as null.
        /// </summary>
        private static Exception SwallowCollectionModified(Exception __exception)
        {
            if (!(__exception is InvalidOperationException))
            {
                return __exception;
            }
            return null;
        }

        // ================================================================ CPC

        private static int CpcDamageGunReuse()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("CPCCore.Patches.HealtHandlerPatchRPCASendTakeDamage"))
            {
                MethodInfo simGun = AccessTools.DeclaredMethod(t, "SimGun");
                // Requires a static SimGun whose first parameter is the Player, because the
                // transpiler loads argument 0 as that player.
                if (simGun == null || !simGun.IsStatic || EnginePatches.HasForeignTranspiler(simGun)) continue;
                ParameterInfo[] parameters = simGun.GetParameters();
                if (parameters.Length < 1 || parameters[0].ParameterType != typeof(Player)) continue;

                Type gunType = null;
                foreach (KeyValuePair<OpCode, object> inst in PatchProcessor.ReadMethodBody(simGun))
                {
                    MethodInfo call = inst.Value as MethodInfo;
                    if (call != null && call.Name == "AddComponent" && call.IsGenericMethod &&
                        call.DeclaringType == typeof(GameObject))
                    {
                        Type component = call.GetGenericArguments()[0];
                        // The gun type is recognised by name and by deriving from Gun; if the body
                        // adds several such components, the last one is used.
                        if (component.Name == "SimulatedGun" && typeof(Gun).IsAssignableFrom(component))
                        {
                            gunType = component;
                        }
                    }
                }
                if (gunType == null) continue;
                // The single cached gun type must agree across all patched copies, so a copy that
                // creates a different SimulatedGun type is skipped.
                if (cpcSimGunType != null && cpcSimGunType != gunType) continue;

                cpcSimGunType = gunType;
                Plugin.Harmony.Patch(simGun, transpiler: H(nameof(ReuseDamageGun)));
                patched++;
            }
            return patched;
        }

        // Replaces `new GameObject(name).AddComponent<SimulatedGun>()` with CachedDamageGun(name, player).
        private static IEnumerable<CodeInstruction> ReuseDamageGun(IEnumerable<CodeInstruction> instructions)
        {
            // Before: the name string is on the stack, then newobj GameObject(string) and a call
            // to AddComponent<SimulatedGun>(). After: the name, ldarg_0, a call to
            // CachedDamageGun(name, player) and a nop where AddComponent was, so the stack ends
            // holding one gun just as before.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo cached = AccessTools.Method(typeof(ModFixesG3), nameof(CachedDamageGun));
            for (int i = 0; i < code.Count; i++)
            {
                ConstructorInfo ctor = code[i].operand as ConstructorInfo;
                if (code[i].opcode != OpCodes.Newobj || ctor == null || ctor.DeclaringType != typeof(GameObject)) continue;
                ParameterInfo[] parameters = ctor.GetParameters();
                if (parameters.Length != 1 || parameters[0].ParameterType != typeof(string)) continue;

                int next = i + 1;
                // Nops between the constructor and the AddComponent call are allowed and left in
                // place.
                while (next < code.Count && code[next].opcode == OpCodes.Nop)
                {
                    next++;
                }
                if (next >= code.Count)
                {
                    break;
                }
                MethodInfo add = code[next].operand as MethodInfo;
                if (code[next].opcode != OpCodes.Callvirt && code[next].opcode != OpCodes.Call) continue;
                if (add == null || add.Name != "AddComponent" || !add.IsGenericMethod ||
                    add.GetGenericArguments()[0] != cpcSimGunType) continue;

                CodeInstruction loadPlayer = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and blocks of the constructor move to the new first instruction, so jumps
                // into this sequence still load the player.
                loadPlayer.labels.AddRange(code[i].labels);
                loadPlayer.blocks.AddRange(code[i].blocks);
                CodeInstruction call = new CodeInstruction(OpCodes.Call, cached);
                CodeInstruction nop = new CodeInstruction(OpCodes.Nop);
                // The nop keeps the AddComponent call's labels, so branches that targeted it still
                // have a target.
                nop.labels.AddRange(code[next].labels);
                nop.blocks.AddRange(code[next].blocks);
                // Order matters: replacing slot i and then inserting before it shifts the
                // AddComponent call from next to next+1, which is the slot the nop overwrites.
                code[i] = call;
                code.Insert(i, loadPlayer);
                code[next + 1] = nop;
                // Only the first matching construction in the method is rewritten.
                break;
            }
            return code;
        }

        // One simulated gun per player, reused while it still exists.
        public static Component CachedDamageGun(string name, Player player)
        {
            Component gun;
            // Unity's == treats a destroyed gun as null, so a gun destroyed elsewhere is replaced
            // with a new one.
            if (!ReferenceEquals(player, null) && cpcDamageGuns.TryGetValue(player, out gun) && gun != null)
            {
                return gun;
            }
            // A null player gets a new gun on every call and is never cached.
            gun = new GameObject(name).AddComponent(cpcSimGunType);
            if (!ReferenceEquals(player, null))
            {
                // Above 32 entries, entries whose player or gun has been destroyed are dropped
                // before the new one is added; live entries are kept, so the cache can still grow
                // past 32.
                if (cpcDamageGuns.Count > 32)
                {
                    List<Player> stale = new List<Player>();
                    foreach (KeyValuePair<Player, Component> entry in cpcDamageGuns)
                    {
                        if (entry.Key == null || entry.Value == null)
                        {
                            stale.Add(entry.Key);
                        }
                    }
                    foreach (Player p in stale)
                    {
                        cpcDamageGuns.Remove(p);
                    }
                }
                cpcDamageGuns[player] = gun;
            }
            return gun;
        }

        private static int CpcBlockMoverGate()
        {
            Type extension = AccessTools.TypeByName("CPCCore.Extensions.CharacterStatModifiersExtension");
            if (extension == null) return 0;
            MethodInfo getData = AccessTools.Method(extension, "GetAdditionalData", new Type[] { typeof(CharacterStatModifiers) });
            // A value-type return is rejected because a delegate returning object can only bind to
            // a method whose return type is a reference type.
            if (getData == null || getData.ReturnType.IsValueType) return 0;
            FieldInfo blockMover = AccessTools.Field(getData.ReturnType, "blockMover");
            if (blockMover == null || blockMover.FieldType != typeof(bool)) return 0;

            int patched = 0;
            foreach (Type t in TypesNamed("CPCCore.Patches.ProjectileHitPatchRPCA_DoHit"))
            {
                // Only the patch type in the same assembly as the extension is used, so the
                // accessor and the Postfix come from the same copy of the plugin.
                if (t.Assembly != extension.Assembly) continue;
                MethodInfo post = AccessTools.DeclaredMethod(t, "Postfix");
                if (post == null) continue;
                ParameterInfo[] parameters = post.GetParameters();
                if (parameters.Length < 1 || parameters[0].ParameterType != typeof(ProjectileHit)) continue;

                // The accessors are built once, from the first matching type.
                if (cpcGetData == null)
                {
                    cpcGetData = (Func<CharacterStatModifiers, object>)Delegate.CreateDelegate(
                        typeof(Func<CharacterStatModifiers, object>), getData);
                    cpcBlockMover = AccessTools.FieldRefAccess<bool>(getData.ReturnType, "blockMover");
                }
                Plugin.Harmony.Patch(post, prefix: H(nameof(BlockMoverOnly)));
                patched++;
            }
            return patched;
        }

        // The Postfix runs only when the projectile's owner has blockMover set.
        private static bool BlockMoverOnly(ProjectileHit __0)
        {
            // A null projectile is not checked and the Postfix runs.
            if (__0 == null)
            {
                return true;
            }
            Player owner = __0.ownPlayer;
            // A projectile whose owner, owner data or stats are missing never runs the Postfix.
            if (owner == null || owner.data == null || owner.data.stats == null)
            {
                return false;
            }
            object data = cpcGetData(owner.data.stats);
            return data != null && cpcBlockMover(data);
        }

        // ---------------------------------------------------- TCTC ui chips

        private static int TctcStatusChips()
        {
            // Only the first type with the inner Element class and all seven fields of the
            // expected types is patched, and the shared element accessors come from it.
            int patched = 0;
            foreach (Type c in TypesNamed("TCTC.MonoBehaviors.UIhandelermono"))
            {
                MethodInfo update = AccessTools.DeclaredMethod(c, "Update");
                Type element = AccessTools.Inner(c, "Element");
                if (update == null || element == null) continue;
                FieldInfo elements = AccessTools.Field(c, "elements");
                FieldInfo active = AccessTools.Field(c, "active");
                FieldInfo due = AccessTools.Field(c, "updatetimer");
                FieldInfo waited = AccessTools.Field(c, "waited");
                FieldInfo canvas = AccessTools.Field(c, "mCanvas");
                FieldInfo remaining = AccessTools.Field(element, "activefor");
                FieldInfo ui = AccessTools.Field(element, "UI");
                if (elements == null || !typeof(System.Collections.IList).IsAssignableFrom(elements.FieldType) ||
                    active == null || active.FieldType != typeof(bool) ||
                    due == null || due.FieldType != typeof(float) ||
                    waited == null || waited.FieldType != typeof(float) ||
                    canvas == null || canvas.FieldType != typeof(GameObject) ||
                    remaining == null || remaining.FieldType != typeof(float) ||
                    ui == null || ui.FieldType != typeof(GameObject) ||
                    patched > 0) continue;
                // Ref accessors let TctcUiUpdate both read and lower an element's remaining time
                // in place.
                tctcActiveFor = AccessTools.FieldRefAccess<float>(element, "activefor");
                tctcUi = AccessTools.FieldRefAccess<GameObject>(element, "UI");

                Plugin.Harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(ModFixesG3), nameof(TctcUiUpdate)));
                patched = 1;
            }
            return patched;
        }

        // Replaces Update: expires chips, removes them from the list and lays out the rest.
        private static bool TctcUiUpdate(bool ___active, object ___elements,
            ref float ___updatetimer, ref float ___waited, GameObject ___mCanvas)
        {
            // Returning false on every path means the original Update never runs; this method does
            // all its work.
            if (!___active)
            {
                ___mCanvas.SetActive(false);
                return false;
            }
            ___mCanvas.SetActive(true);
            // The timer counts down to the next layout pass while waited collects the time since
            // the last one, which is then taken off every chip at once.
            ___updatetimer -= Time.deltaTime;
            ___waited += Time.deltaTime;
            if (___updatetimer > 0f)
            {
                return false;
            }

            System.Collections.IList items = (System.Collections.IList)___elements;
            // Walking backwards lets RemoveAt remove expired chips without skipping the next
            // element.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                object element = items[i];
                // The subtraction writes the element's activefor through the ref accessor, and the
                // new value decides expiry: 0.5 seconds left minus 0.6 waited expires the chip.
                if ((tctcActiveFor(element) -= ___waited) <= 0f)
                {
                    UnityEngine.Object.Destroy(tctcUi(element));
                    items.RemoveAt(i);
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                GameObject ui = tctcUi(items[i]);
                if (ui == null) continue;
                RectTransform rect = ui.GetComponent<RectTransform>();
                if (rect == null) continue;
                int n = i + 1;
                // Chips alternate around the centre: indices 0 to 4 give n of 1 to 5 and x of 0,
                // 120, -120, 240 and -240.
                int x = n / 2 * 120 * ((n & 1) == 1 ? -1 : 1);
                rect.anchoredPosition = new Vector2(x, -21f);
            }
            // The next layout pass is 0.2 seconds later, and waited starts counting again from
            // zero.
            ___updatetimer = 0.2f;
            ___waited = 0f;
            return false;
        }

        // ---------------------------------------------- TCTC reentry spawn

        private static int TctcReentrySpawn()
        {
            int patched = 0;
            foreach (Type t in TypesNamed("TCTC.MonoBehaviors.Reentrymono"))
            {
                MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
                // Skipped when EnginePatches.HasForeignTranspiler reports true or the body never
                // indexes a List<GameObject>.
                if (update == null || EnginePatches.HasForeignTranspiler(update)) continue;
                if (!BodyCalls(update, IsGameObjectListGetItem)) continue;
                Plugin.Harmony.Patch(update, transpiler: H(nameof(ReentrySpawnTranspiler)));
                patched++;
            }
            return patched;
        }

        private static bool IsGameObjectListGetItem(MethodInfo m)
        {
            return m.Name == "get_Item" && m.DeclaringType == typeof(List<GameObject>);
        }

        private static IEnumerable<CodeInstruction> ReentrySpawnTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The helper takes the same (list, index) stack values and returns a GameObject, just
            // like the indexer it stands in for, so the rest of the IL is unchanged. Every such
            // indexer call in Update is replaced.
            MethodInfo helper = AccessTools.Method(typeof(ModFixesG3), nameof(ReentryPickSpawn));
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo called = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                    called != null && IsGameObjectListGetItem(called))
                {
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, helper);
                    call.labels.AddRange(instruction.labels);
                    call.blocks.AddRange(instruction.blocks);
                    yield return call;
                    continue;
                }
                yield return instruction;
            }
        }

        // An empty list falls back to a random spawn point in the scene.
        public static GameObject ReentryPickSpawn(List<GameObject> list, int index)
        {
            if (list.Count > 0)
            {
                // A non-empty list behaves exactly as the indexer, including its exception for an
                // index out of range.
                return list[index];
            }
            // FindObjectsOfType returns only active SpawnPoint objects.
            SpawnPoint[] points = UnityEngine.Object.FindObjectsOfType<SpawnPoint>();
            if (points.Length == 0)
            {
                // With no spawn point either, the original indexer runs on the empty list and
                // throws as it would have without the patch.
                return list[index];
            }
            // The int overload of Random.Range excludes its upper bound, so every spawn point from
            // 0 to Length-1 can be chosen.
            return points[UnityEngine.Random.Range(0, points.Length)].gameObject;
        }

        // ---------------------------------------------------------- CCC

        private static int CccTypedReset()
        {
            // Two independent parts, one for BulkUp and one for PlaceRewind, so the result is 0, 1
            // or 2.
            int patched = 0;

            Type bulkCard = AccessTools.TypeByName("CCC.Cards.BulkUpCard");
            Type bulkMono = AccessTools.TypeByName("CCC.Cards.BulkUp_Mono");
            if (bulkCard != null && bulkMono != null && bulkCard.Assembly == bulkMono.Assembly)
            {
                MethodInfo reset = AccessTools.DeclaredMethod(bulkCard, "ResetAllBulkUp");
                MethodInfo typed = AccessTools.DeclaredMethod(bulkMono, "ResetBulkUp", Type.EmptyTypes);
                // The component check is needed because ResetAllOfType finds instances with
                // FindObjectsOfType, which only works for Unity object types.
                if (reset != null && typed != null && reset.ReturnType == typeof(IEnumerator) &&
                    typeof(UnityEngine.Component).IsAssignableFrom(bulkMono))
                {
                    cccBulkUp = bulkMono;
                    cccBulkUpReset = typed;
                    Plugin.Harmony.Patch(reset, prefix: new HarmonyMethod(
                        typeof(ModFixesG3), nameof(ResetAllBulkUpPrefix)));
                    patched++;
                }
            }

            Type rewindCard = AccessTools.TypeByName("CCC.Cards.PlaceRewindCard");
            Type rewindMono = AccessTools.TypeByName("CCC.Cards.PlaceRewind_Mono");
            if (rewindCard != null && rewindMono != null && rewindCard.Assembly == rewindMono.Assembly)
            {
                MethodInfo reset = AccessTools.DeclaredMethod(rewindCard, "ResetAllRewinds");
                MethodInfo typed = AccessTools.DeclaredMethod(rewindMono, "ResetRewind", Type.EmptyTypes);
                if (reset != null && typed != null && reset.ReturnType == typeof(IEnumerator) &&
                    typeof(UnityEngine.Component).IsAssignableFrom(rewindMono))
                {
                    cccRewind = rewindMono;
                    cccRewindReset = typed;
                    Plugin.Harmony.Patch(reset, prefix: new HarmonyMethod(
                        typeof(ModFixesG3), nameof(ResetAllRewindsPrefix)));
                    patched++;
                }
            }
            return patched;
        }

        /// <summary>
        /// Set by CccTypedReset before its patches are applied; the prefixes read them on every
        /// call.
        /// </summary>
        private static Type cccBulkUp;
        private static Type cccRewind;
        private static MethodInfo cccBulkUpReset;
        private static MethodInfo cccRewindReset;

        /// <summary>
        /// Returning false skips the original ResetAllBulkUp, and the caller receives the
        /// enumerator from ResetAllOfType instead.
        /// </summary>
        private static bool ResetAllBulkUpPrefix(ref IEnumerator __result)
        {
            __result = ResetAllOfType(cccBulkUp, cccBulkUpReset);
            return false;
        }

        private static bool ResetAllRewindsPrefix(ref IEnumerator __result)
        {
            __result = ResetAllOfType(cccRewind, cccRewindReset);
            return false;
        }

        /// <summary>
        /// Because this is an iterator, the search and the reset calls happen on the first
        /// MoveNext, not when the prefix returns. FindObjectsOfType skips inactive objects, so only
        /// active components are reset, and each one gets the parameterless reset method.
        /// </summary>
        private static IEnumerator ResetAllOfType(Type type, MethodInfo reset)
        {
            UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(type);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    reset.Invoke(all[i], null);
                }
            }
            yield break;
        }
    }
}
