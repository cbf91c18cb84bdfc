/*
 * Applies run-time Harmony patches to methods of other loaded mods, which it finds by full type
 * name across every loaded assembly. Install passes each installer to Fix, which records the fix
 * name in ModPatches.Active when the installer reports success. Prefixes and postfixes gate or
 * replace a method. Each transpiler redirects exactly one matched call to a static method here and
 * sets a static flag that its installer reads as soon as Patch returns. Shared static state
 * includes per-bullet hit sets, pending Megalith damage batches, a MapsExt selection flag and
 * Stock Battle reflection handles.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using TMPro;

namespace Overdrive
{
    /// <summary>
    /// Run-time fixes for a batch of third-party card and game-mode mods. Each fix looks up the
    /// mod's types by name and is only applied when they are found.
    /// </summary>
    internal static class ModFixesG5
    {
        /// <summary>
        /// Messages already logged by WarnOnce. A transpiler that meets the same unexpected code
        /// again, for example on a second matching type, logs it only the first time.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Nothing is patched while the ModFixes setting is off. Each fix goes through Fix on its
        /// own, so one that finds nothing or throws does not stop the ones after it.
        /// </summary>
        internal static void Install()
        {
            if (!Settings.ModFixes.Value) return;
            Fix("DestroyMeGuard", InstallDestroyMeGuard);
            Fix("PhysicsObjectCollisionGuard", InstallPhysicsObjectGuard);
            Fix("GearUpSawLocal", InstallGearUpSaw);
            Fix("ZomcDoubleVision", InstallDoubleVision);
            Fix("ZomcSinUpdate", InstallSinUpdate);
            Fix("ZomcLustHit", InstallLustHit);
            Fix("EgcSomethingOnce", InstallSomething);
            Fix("LotteryRpcGate", InstallLotteryGate);
            Fix("LotteryKillOwnerOnly", InstallLotteryKills);
            Fix("GreenPlayerRpcOnce", InstallGreenPlayer);
            Fix("RSClassesVoidseerInput", InstallVoidseerInput);
            Fix("RSClassesSwordHitOnce", InstallSwordHitOnce);
            Fix("RSClassesBounceDuplicates", InstallBounceDuplicates);
            Fix("MapsExtCardScale", InstallMapsExtCardScale);
            // This fix and the next both call ResolveStockBattle, which overwrites the shared
            // Stock Battle reflection fields for each matching type.
            Fix("StockBattleTie", InstallStockBattleTie);
            Fix("StockBattleMinionDeaths", InstallStockBattleDeaths);
            Fix("MegalithDamageBatch", InstallMegalith);
            Fix("RootCoreDamageCap", InstallRootCoreCap);
        }

        /// <summary>
        /// The installer returns whether it patched anything. Only a true result adds the name to
        /// ModPatches.Active. An exception is logged with its message and swallowed so the
        /// remaining fixes still run.
        /// </summary>
        private static void Fix(string name, Func<bool> install)
        {
            try { if (install()) ModPatches.Active.Add(name); }
            catch (Exception e) { Plugin.Log.LogWarning("[ModFixesG5] " + name + " not applied: " + e.Message); }
        }

        private static List<Type> FindTypes(string fullName)
        {
            // Holds every distinct type with this full name across the loaded assemblies. The list
            // is empty when the mod is absent, so installers loop zero times and return false.
            var found = new List<Type>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                // An assembly whose GetType throws is skipped rather than aborting the search.
                try { t = a.GetType(fullName, false); } catch { continue; }
                if (t != null && !found.Contains(t)) found.Add(t);
            }
            return found;
        }

        /// <summary>
        /// DeclaredMethod looks only at members declared on each type itself, not on its base
        /// classes. Types without the method add nothing.
        /// </summary>
        private static List<MethodInfo> FindMethods(string typeName, string methodName)
        {
            var found = new List<MethodInfo>();
            foreach (Type t in FindTypes(typeName))
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, methodName);
                if (m != null) found.Add(m);
            }
            return found;
        }

        /// <summary>
        /// Wraps a static method of this class, named as a string, as a Harmony patch with default
        /// priority.
        /// </summary>
        private static HarmonyMethod H(string name) { return new HarmonyMethod(typeof(ModFixesG5), name); }

        /// <summary>
        /// Records, per bullet, the transforms it has already hit. The table holds its keys weakly,
        /// so a bullet's set lives no longer than the bullet object.
        /// </summary>
        private static readonly ConditionalWeakTable<RayHit, HashSet<Transform>> swordHits =
            new ConditionalWeakTable<RayHit, HashSet<Transform>>();
        /// <summary>
        /// GetValue uses this to create an empty set the first time a bullet is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<RayHit, HashSet<Transform>>.CreateValueCallback
            newHitSet = (RayHit k) => new HashSet<Transform>();

        /// <summary>
        /// Returns the indices of call and callvirt instructions whose operand is a MethodInfo that
        /// passes match. Constructor calls never match because their operand is not a MethodInfo.
        /// Every transpiler here requires exactly one index.
        /// </summary>
        private static List<int> FindCalls(List<CodeInstruction> code, Func<MethodInfo, bool> match)
        {
            var found = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                OpCode op = code[i].opcode;
                if (op != OpCodes.Call && op != OpCodes.Callvirt) continue;
                var m = code[i].operand as MethodInfo;
                if (m != null && match(m)) found.Add(i);
            }
            return found;
        }

        /// <summary>
        /// As a prefix, returning false makes Harmony skip the original method body entirely.
        /// </summary>
        private static bool SkipOriginal()
        {
            return false;
        }

        // ---- DestroyMe: skip it once the projectile is already gone ----

        private static bool InstallDestroyMeGuard()
        {
            MethodInfo destroyMe = AccessTools.DeclaredMethod(typeof(ProjectileHit), "DestroyMe");
            if (destroyMe == null) return false;
            Plugin.Harmony.Patch(destroyMe,
                prefix: new HarmonyMethod(typeof(ModFixesG5), "DestroyMeAlive") { priority = Priority.First });
            return true;
        }

        private static bool DestroyMeAlive(ProjectileHit __instance)
        {
            // Unity's overloaded comparison treats a destroyed component as null. DestroyMe is
            // therefore skipped once the projectile has already been destroyed.
            return __instance != null;
        }

        // ---- NetworkPhysicsObject: skip collisions once its view is gone ----

        private static bool InstallPhysicsObjectGuard()
        {
            MethodInfo collision = AccessTools.DeclaredMethod(typeof(NetworkPhysicsObject), "OnCollisionEnter2D");
            if (collision == null) return false;
            Plugin.Harmony.Patch(collision,
                prefix: new HarmonyMethod(typeof(ModFixesG5), "PhysicsObjectHasView") { priority = Priority.First });
            return true;
        }

        private static bool PhysicsObjectHasView(NetworkPhysicsObject __instance)
        {
            // The collision handler runs only while photonView is present. Returning false skips
            // it otherwise.
            return __instance.photonView != null;
        }

        // ---- GearUp Saw Update_Override: damage and force are applied locally instead of
        //      through the networked calls ----

        private static bool sawPatched;

        private static bool InstallGearUpSaw()
        {
            bool any = false;
            foreach (MethodInfo m in FindMethods("GearUpCards.Patches.Saw_Patch", "Update_Override"))
            {
                // The transpiler runs synchronously inside Patch. Resetting the flag first means
                // any |= picks up only whether this method was actually rewritten.
                sawPatched = false;
                Plugin.Harmony.Patch(m, transpiler: H("SawTranspiler"));
                any |= sawPatched;
            }
            return any;
        }

        private static IEnumerable<CodeInstruction> SawTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // This TakeForce overload takes the same five argument kinds as CallTakeForce.
            // Swapping the operand therefore leaves the evaluation stack unchanged.
            MethodInfo takeForce = AccessTools.Method(typeof(HealthHandler), "TakeForce", new[] {
                typeof(Vector2), typeof(ForceMode2D), typeof(bool), typeof(bool), typeof(float) });
            MethodInfo target = AccessTools.Method(typeof(ModFixesG5), "SawLocalDamage");
            List<int> damageCalls = FindCalls(code, m => m.Name == "CallTakeDamage"
                && typeof(Damagable).IsAssignableFrom(m.DeclaringType) && m.GetParameters().Length == 5);
            List<int> forceCalls = FindCalls(code, m => m.Name == "CallTakeForce"
                && m.DeclaringType == typeof(HealthHandler) && m.GetParameters().Length == 5);
            // Any count other than one means the code differs from what this rewrite expects. The
            // method is returned as is, and sawPatched stays false, so the fix is not recorded.
            if (damageCalls.Count != 1 || forceCalls.Count != 1 || takeForce == null || target == null)
            {
                WarnOnce("[ModFixesG5] GearUp Saw: unexpected code (" + damageCalls.Count + "/" + forceCalls.Count
                    + "), left unchanged");
                return code;
            }
            // The instance call becomes a static call. The receiver already on the stack becomes
            // SawLocalDamage's first parameter, and the five original arguments follow it.
            code[damageCalls[0]].opcode = OpCodes.Call;
            code[damageCalls[0]].operand = target;
            // Only the operand changes here. The opcode is kept because TakeForce is an instance
            // method on the same HealthHandler receiver.
            code[forceCalls[0]].operand = takeForce;
            sawPatched = true;
            return code;
        }

        /// <summary>
        /// Receives the Damagable the networked call was made on and applies the damage through the
        /// local TakeDamage instead. A null target does nothing.
        /// </summary>
        private static void SawLocalDamage(Damagable target, Vector2 damage, Vector2 position,
            GameObject damagingWeapon, Player damagingPlayer, bool lethal)
        {
            if (target != null) target.TakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal);
        }

        // ---- ZomC joke sin cards ----
        // DoubleViEffect.Start: seeds its random from the projectile's view so every copy agrees,
        // restores the fired gun's projectile size afterwards and destroys the extra gun.

        private static bool InstallDoubleVision()
        {
            bool any = false;
            // Every Start found gets both patches, so any becomes true as soon as one is found.
            foreach (MethodInfo m in FindMethods("ZomC_Cards.MonoBehaviours.DoubleViEffect", "Start"))
            {
                Plugin.Harmony.Patch(m, prefix: H("DoubleViPrefix"), postfix: H("DoubleViPostfix"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Returns false, which skips Start, unless the effect is parented to a projectile whose
        /// owner holds a Gun. __state stays NaN on those paths, and the postfix, which Harmony
        /// still runs, uses that as a signal to do nothing. Otherwise the gun's projectileSize is
        /// saved. When the projectile has a view, random is replaced with one seeded by its ViewID,
        /// so every client draws the same sequence.
        /// </summary>
        private static bool DoubleViPrefix(MonoBehaviour __instance, ref System.Random ___random, out float __state)
        {
            __state = float.NaN;
            Transform parent = __instance.transform.parent;
            if (parent == null) return false;
            ProjectileHit origin = parent.GetComponent<ProjectileHit>();
            if (origin == null || origin.ownPlayer == null) return false;
            var holding = origin.ownPlayer.GetComponent<Holding>();
            var gun = holding != null && holding.holdable != null ? holding.holdable.GetComponent<Gun>() : null;
            if (gun == null) return false;
            __state = gun.projectileSize;
            if (origin.view != null) ___random = new System.Random(origin.view.ViewID);
            return true;
        }

        /// <summary>
        /// Writes the size saved by the prefix back to the effect's gun field and destroys the
        /// newGun component, which removes only that component and not its GameObject.
        /// </summary>
        private static void DoubleViPostfix(float __state, Gun ___gun, Gun ___newGun)
        {
            if (float.IsNaN(__state)) return;
            if (___gun != null) ___gun.projectileSize = __state;
            if (___newGun != null) UnityEngine.Object.Destroy(___newGun);
        }

        /// <summary>
        /// Both Update methods are replaced by SkipOriginal, so their per-frame bodies never run.
        /// </summary>
        private static bool InstallSinUpdate()
        {
            bool any = false;
            foreach (string name in new[] { "ZomC_Cards.MonoBehaviours.FireMono",
                "ZomC_Cards.MonoBehaviours.LustMono" })
            {
                foreach (MethodInfo m in FindMethods(name, "Update"))
                {
                    Plugin.Harmony.Patch(m, prefix: H("SkipOriginal"));
                    any = true;
                }
            }
            return any;
        }

        private static bool InstallLustHit()
        {
            bool any = false;
            foreach (MethodInfo m in FindMethods("ZomC_Cards.MonoBehaviours.LustMono", "DoHitEffect"))
            {
                // DoHitEffect is fully replaced: LustHit sets the result and always skips the
                // original.
                Plugin.Harmony.Patch(m, prefix: H("LustHit"));
                any = true;
            }
            return any;
        }

        // The silence roll is seeded from the projectile's and the target's view ids, so every
        // peer that runs the hit comes to the same result.
        private static bool LustHit(MonoBehaviour __instance, HitInfo hit, ref HasToReturn __result)
        {
            // The result is set before any early return, so every path that skips the original
            // still reports hasToReturnNow.
            __result = HasToReturn.hasToReturnNow;
            if (hit == null || hit.transform == null) return false;
            var silence = hit.transform.GetComponent<SilenceHandler>();
            if (silence == null) return false;
            // The fallback seed is 17 when the projectile has no view. Multiplication binds before
            // XOR. For example, projectile view 3 and target view 5 give 3*397 = 1191, then 1191 ^
            // 5 = 1186.
            int seed = 17;
            ProjectileHit projectile = __instance.GetComponentInParent<ProjectileHit>();
            if (projectile != null && projectile.view != null) seed = projectile.view.ViewID;
            PhotonView targetView = hit.transform.GetComponent<PhotonView>();
            if (targetView != null) seed = seed * 397 ^ targetView.ViewID;
            // Next(100) yields 0 to 99, so the condition holds for 51 of the 100 values.
            if (new System.Random(seed).Next(100) <= 50) silence.RPCA_AddSilence(2f);
            return false;
        }

        // ---- EGC Something: the death aura runs only once ----

        private static bool InstallSomething()
        {
            // The prefix and postfix together let isDying(true) run only once until isDying(false)
            // resets the flag.
            bool any = false;
            foreach (MethodInfo m in FindMethods("EGC.MonoBehaviours.SomethingMono", "isDying"))
            {
                Plugin.Harmony.Patch(m, prefix: H("SomethingDyingPrefix"), postfix: H("SomethingDyingPostfix"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The first isDying(true) finds the flag false and runs. Later isDying(true) calls are
        /// skipped while the flag is true. isDying(false) always runs.
        /// </summary>
        private static bool SomethingDyingPrefix(bool enable, bool ___isDeathAuraComplete)
        {
            return !(enable && ___isDeathAuraComplete);
        }

        /// <summary>
        /// The postfix runs even when the prefix skipped the original, and it stores the last
        /// enable value as the completion flag.
        /// </summary>
        private static void SomethingDyingPostfix(bool enable, ref bool ___isDeathAuraComplete)
        {
            ___isDeathAuraComplete = enable;
        }

        // ---- SeniorProject Lottery ----
        // Update runs online only once the lottery has started and one of its timers has passed.

        private static bool InstallLotteryGate()
        {
            bool any = false;
            foreach (MethodInfo m in FindMethods("SeniorProject.MonoBehaviours.LotteryPointAndCard", "Update"))
            {
                Plugin.Harmony.Patch(m, prefix: H("LotteryUpdateGate"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Offline, Update always runs. Online, it runs only when start is 1 and the local clock
        /// has passed endKs, or when enableR is 1 and the clock has passed endElse.
        /// </summary>
        private static bool LotteryUpdateGate(int ___start, int ___enableR, DateTime ___endKs, DateTime ___endElse)
        {
            if (PhotonNetwork.OfflineMode) return true;
            if (___start != 1) return false;
            DateTime now = DateTime.Now;
            return now > ___endKs || (___enableR == 1 && now > ___endElse);
        }

        // killSelf/killAbs/killAll run online only on the owner's machine.

        private static bool InstallLotteryKills()
        {
            bool any = false;
            foreach (string name in new[] { "killSelf", "killAbs", "killAll" })
            {
                foreach (MethodInfo m in FindMethods("SeniorProject.MonoBehaviours.LotteryPointAndCard", name))
                {
                    Plugin.Harmony.Patch(m, prefix: H("LotteryOwnerOnly"));
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Offline, the kill methods always run. Online, they run only when the lottery's player
        /// has a view that IsMine. Any missing link in that chain skips the method.
        /// </summary>
        private static bool LotteryOwnerOnly(Player ___player)
        {
            if (PhotonNetwork.OfflineMode) return true;
            return ___player != null && ___player.data != null && ___player.data.view != null
                && ___player.data.view.IsMine;
        }

        // ---- Green ----
        // GreenPlayer.Update sends its RPC again every frame; it is skipped once the player it
        // names already carries GreenEffect.

        private static Type greenEffectType;
        private static bool greenPatched;

        private static bool InstallGreenPlayer()
        {
            bool any = false;
            foreach (Type t in FindTypes("SeniorProject.MonoBehaviours.GreenPlayer"))
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, "Update");
                // GreenEffect is looked up in the same assembly as GreenPlayer. Both the type and
                // Update must exist before the transpiler is applied.
                Type effect = t.Assembly.GetType("SeniorProject.MonoBehaviours.GreenEffect", false);
                if (m == null || effect == null) continue;
                // This is a single static shared by every GreenPlayer type found, so the last one
                // found sets it.
                greenEffectType = effect;
                greenPatched = false;
                Plugin.Harmony.Patch(m, transpiler: H("GreenTranspiler"));
                any |= greenPatched;
            }
            return any;
        }

        /// <summary>
        /// Requires exactly one three-parameter NetworkingManager.RPC call. It becomes a static
        /// call to GreenRpc, whose parameters are Type, string and object[], so the stack is
        /// unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> GreenTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo rpc = AccessTools.Method(typeof(ModFixesG5), "GreenRpc");
            List<int> rpcCalls = FindCalls(code, m => m.Name == "RPC"
                && m.DeclaringType == typeof(UnboundLib.Networking.NetworkingManager) && m.GetParameters().Length == 3);
            if (rpcCalls.Count != 1 || rpc == null)
            {
                WarnOnce("[ModFixesG5] GreenPlayer: unexpected code (" + rpcCalls.Count + "), left unchanged");
                return code;
            }
            code[rpcCalls[0]].opcode = OpCodes.Call;
            code[rpcCalls[0]].operand = rpc;
            greenPatched = true;
            return code;
        }

        // The RPC's single argument is the target's owner actor number.
        private static void GreenRpc(Type targetType, string methodName, object[] data)
        {
            // Checks the first player whose view owner actor number equals the argument. If that
            // player already has GreenEffect, no RPC is sent. For example, with data {5}, a player
            // whose OwnerActorNr is 5 and who carries GreenEffect stops the call.
            if (greenEffectType != null && data != null && data.Length == 1 && data[0] is int actorNr
                && PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p == null || p.data == null || p.data.view == null
                        || p.data.view.OwnerActorNr != actorNr) continue;
                    if (p.GetComponent(greenEffectType) != null) return;
                    // Only the first matching player is checked.
                    break;
                }
            }
            // Malformed data, no matching player, or a match without GreenEffect all fall through
            // to the original RPC.
            UnboundLib.Networking.NetworkingManager.RPC(targetType, methodName, data);
        }

        // ---- RSClasses ----
        // The GeneralInput.Update postfix is skipped for characters without player actions.

        private static bool InstallVoidseerInput()
        {
            // The prefix goes on RSClasses' own postfix method, so __0 below is that postfix's
            // first parameter.
            var methods = FindMethods("RSClasses.Utilities.GeneralInputPatchUpdate", "Postfix");
            if (methods.Count == 0) return false;
            // The accessor for GeneralInput's data field is built once, before any patched call
            // can use it.
            generalInputData = AccessTools.FieldRefAccess<GeneralInput, CharacterData>("data");
            foreach (MethodInfo m in methods) Plugin.Harmony.Patch(m, prefix: H("VoidseerNeedsActions"));
            return true;
        }

        private static AccessTools.FieldRef<GeneralInput, CharacterData> generalInputData;

        /// <summary>
        /// Returns false, which skips the RSClasses postfix, when the input is null or its
        /// CharacterData has no playerActions. GetComponent is the fallback when the field is
        /// empty.
        /// </summary>
        private static bool VoidseerNeedsActions(GeneralInput __0)
        {
            if (__0 == null) return false;
            CharacterData data = generalInputData(__0);
            if (data == null) data = __0.GetComponent<CharacterData>();
            return data != null && data.playerActions != null;
        }

        // SwordSlash.FixedUpdate: one Hit per transform per bullet.

        private static bool swordPatched;

        private static bool InstallSwordHitOnce()
        {
            bool any = false;
            foreach (MethodInfo m in FindMethods("RSClasses.SwordSlash", "FixedUpdate"))
            {
                // Same per-method reset-then-read pattern as the saw fix.
                swordPatched = false;
                Plugin.Harmony.Patch(m, transpiler: H("SwordTranspiler"));
                any |= swordPatched;
            }
            return any;
        }

        private static IEnumerable<CodeInstruction> SwordTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo target = AccessTools.Method(typeof(ModFixesG5), "SwordHitOnce");
            // Matches Hit(HitInfo, bool) declared on RayHit or a subclass. Any other Hit overload
            // is ignored.
            List<int> hitCalls = FindCalls(code, m => m.Name == "Hit" && typeof(RayHit).IsAssignableFrom(m.DeclaringType)
                && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(HitInfo)
                && m.GetParameters()[1].ParameterType == typeof(bool));
            if (hitCalls.Count != 1 || target == null)
            {
                WarnOnce("[ModFixesG5] RSClasses SwordSlash: unexpected code (" + hitCalls.Count + "), left unchanged");
                return code;
            }
            // The static replacement receives the bullet that was the call's receiver as its first
            // argument.
            code[hitCalls[0]].opcode = OpCodes.Call;
            code[hitCalls[0]].operand = target;
            swordPatched = true;
            return code;
        }

        /// <summary>
        /// HashSet.Add returns false when this bullet already hit the transform, and that repeat
        /// hit is dropped. A null hit or transform skips the check and goes straight to Hit.
        /// </summary>
        private static void SwordHitOnce(RayHit bullet, HitInfo hit, bool forceCall)
        {
            if (bullet != null && hit != null && hit.transform != null
                && !swordHits.GetValue(bullet, newHitSet).Add(hit.transform)) return;
            bullet.Hit(hit, forceCall);
        }

        // Kaleido/Mirror/Prism Bounce.Start: a bounce whose key is already registered on the
        // parent's ChildRPC is a duplicate and destroys itself.

        private static bool InstallBounceDuplicates()
        {
            bool any = false;
            // Each row pairs a bounce type name with the prefix method here that passes its
            // registry key.
            string[,] bounces = {
                { "RSClasses.KaleidoBounce", "KaleidoStart" },
                { "RSClasses.MirrorBounce", "MirrorStart" },
                { "RSClasses.PrismBounce", "PrismStart" } };
            for (int i = 0; i < bounces.GetLength(0); i++)
            {
                foreach (MethodInfo m in FindMethods(bounces[i, 0], "Start"))
                {
                    Plugin.Harmony.Patch(m, prefix: H(bounces[i, 1]));
                    any = true;
                }
            }
            return any;
        }

        private static bool KaleidoStart(MonoBehaviour __instance) { return FirstBounce(__instance, "KaleidoBounce"); }

        private static bool MirrorStart(MonoBehaviour __instance) { return FirstBounce(__instance, "MirrorBounce"); }

        private static bool PrismStart(MonoBehaviour __instance) { return FirstBounce(__instance, "PrismBounce"); }

        private static bool FirstBounce(MonoBehaviour self, string key)
        {
            // The ChildRPC is looked for on the object and its parents. With no ChildRPC, no
            // dictionary, or an unregistered key, Start runs normally.
            var childRpc = self.GetComponentInParent<ChildRPC>();
            if (childRpc == null || childRpc.childRPCsVector2Vector2IntInt == null
                || !childRpc.childRPCsVector2Vector2IntInt.ContainsKey(key)) return true;
            // Unity destroys the component at the end of the frame, and the skipped Start does not
            // register it.
            UnityEngine.Object.Destroy(self);
            return false;
        }

        // ---- MapsExt: its CardVisuals.ChangeSelected postfix only runs when the selection
        //      actually changes ----

        private static bool cardSelectionChanged;

        private static bool InstallMapsExtCardScale()
        {
            var patches = FindMethods("MapsExt.CardVisuals_ChangeSelected_Patch", "Postfix");
            MethodInfo original = AccessTools.DeclaredMethod(typeof(CardVisuals), "ChangeSelected", new[] { typeof(bool) });
            // Both MapsExt's postfix and CardVisuals.ChangeSelected(bool) must exist.
            if (patches.Count == 0 || original == null) return false;
            // Priority.First and Priority.Last bracket the other patches on ChangeSelected. The
            // flag is therefore already set while MapsExt's postfix runs, and restored afterwards.
            Plugin.Harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(ModFixesG5), "CardSelectMark") { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(ModFixesG5), "CardSelectRestore") { priority = Priority.Last });
            foreach (MethodInfo m in patches)
                Plugin.Harmony.Patch(m, prefix: H("MapsExtScaleGuard"));
            return true;
        }

        /// <summary>
        /// The previous flag value goes into __state so a nested ChangeSelected call restores it.
        /// The flag is true only when the card has a particle system and isSelected, read before
        /// the original runs, differs from the requested state.
        /// </summary>
        private static void CardSelectMark(bool setSelected, bool ___isSelected,
            GeneralParticleSystem ___part, out bool __state)
        {
            __state = cardSelectionChanged;
            cardSelectionChanged = ___part != null && ___isSelected != setSelected;
        }

        private static void CardSelectRestore(bool __state) { cardSelectionChanged = __state; }

        /// <summary>
        /// __0 is the ScaleShake passed to MapsExt's postfix. The postfix runs only on a real
        /// selection change and while MainCam and its camera exist.
        /// </summary>
        private static bool MapsExtScaleGuard(ScaleShake __0)
        {
            return cardSelectionChanged && __0 != null && MainCam.instance != null
                && MainCam.instance.cam != null;
        }

        // ---- Stock Battle: a timed round that runs out with teams tied is decided here ----

        private static FieldInfo sbLivesField, sbTimedField, sbInstanceField, sbDeathsField,
            sbPointsField, sbRoundsField;
        private static MethodInfo sbTimerGetter;
        private static Type rwfGameModeType;

        /// <summary>
        /// Fills the shared static fields from this game-mode type and from Main in the same
        /// assembly. Success requires the lives, timed and deaths fields. The instance field may
        /// stay null.
        /// </summary>
        private static bool ResolveStockBattle(Type t)
        {
            Type main = t.Assembly.GetType("Simple_Gamemodes.Main", false);
            if (main == null) return false;
            sbLivesField = AccessTools.Field(main, "StockBattle_Lives");
            sbTimedField = AccessTools.Field(main, "StockBattle_Timed");
            sbInstanceField = AccessTools.Field(t, "instance");
            sbDeathsField = AccessTools.Field(t, "deathsThisBattle");
            return sbLivesField != null && sbTimedField != null && sbDeathsField != null;
        }

        private static bool InstallStockBattleTie()
        {
            bool any = false;
            foreach (Type t in FindTypes("Simple_Gamemodes.Gamemodes.GM_Stock_Battle"))
            {
                if (!ResolveStockBattle(t)) continue;
                MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
                sbPointsField = AccessTools.Field(t, "teamPoints");
                sbRoundsField = AccessTools.Field(t, "teamRounds");
                sbTimerGetter = AccessTools.PropertyGetter(t, "Timer");
                // RWFGameMode is found by walking base types by simple name. It is the RPC target
                // type used when a tie is decided.
                rwfGameModeType = null;
                for (Type b = t.BaseType; b != null; b = b.BaseType)
                    if (b.Name == "RWFGameMode") { rwfGameModeType = b; break; }
                // The Timer getter is optional. Without it the timer text is simply left as is.
                if (update == null || sbPointsField == null || sbRoundsField == null || rwfGameModeType == null) continue;
                Plugin.Harmony.Patch(update, prefix: H("StockUpdate"));
                any = true;
            }
            return any;
        }

        // ---- Stock Battle: every player gets an entry in the per-battle death tally before
        //      scores, winners and respawns read it ----

        private static bool InstallStockBattleDeaths()
        {
            bool any = false;
            foreach (Type t in FindTypes("Simple_Gamemodes.Gamemodes.GM_Stock_Battle"))
            {
                if (!ResolveStockBattle(t)) continue;
                foreach (string name in new[] { "UpdateScores", "CheckForWinner" })
                {
                    MethodInfo m = AccessTools.DeclaredMethod(t, name);
                    if (m == null) continue;
                    // Both methods get the same prefix, which fills missing death entries before
                    // they read the tally.
                    Plugin.Harmony.Patch(m, prefix: H("StockEnsureDeaths"));
                    any = true;
                }
                MethodInfo respawn = AccessTools.DeclaredMethod(t, "RPC_DoRespawn");
                // The respawn prefix reaches the tally through the static instance field, so it is
                // applied only when that field exists.
                if (respawn != null && sbInstanceField != null)
                {
                    Plugin.Harmony.Patch(respawn, prefix: H("StockEnsureDeathsRespawn"));
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Adds a zero entry for each current player's id that is missing and leaves existing
        /// counts untouched. A null dictionary or missing PlayerManager does nothing.
        /// </summary>
        private static void EnsureDeaths(System.Collections.Generic.Dictionary<int, int> deaths)
        {
            if (deaths == null || PlayerManager.instance == null) return;
            foreach (Player p in PlayerManager.instance.players)
                if (p != null && !deaths.ContainsKey(p.playerID)) deaths[p.playerID] = 0;
        }

        private static void StockEnsureDeaths(System.Collections.Generic.Dictionary<int, int> ___deathsThisBattle)
        {
            EnsureDeaths(___deathsThisBattle);
        }

        /// <summary>
        /// playerID is bound by name to RPC_DoRespawn's parameter. That id gets an entry even when
        /// it belongs to no current player.
        /// </summary>
        private static void StockEnsureDeathsRespawn(int playerID)
        {
            var instance = sbInstanceField.GetValue(null);
            if (instance == null) return;
            var deaths = sbDeathsField.GetValue(instance) as System.Collections.Generic.Dictionary<int, int>;
            if (deaths == null) return;
            EnsureDeaths(deaths);
            if (!deaths.ContainsKey(playerID)) deaths[playerID] = 0;
        }

        /// <summary>
        /// Reads a static ConfigEntry&lt;int&gt; field and returns 0 when the field is missing or
        /// holds another type.
        /// </summary>
        private static int IntSetting(FieldInfo f)
        {
            var entry = f != null ? f.GetValue(null) as BepInEx.Configuration.ConfigEntry<int> : null;
            return entry != null ? entry.Value : 0;
        }

        /// <summary>
        /// Returning true lets the original Update run. This prefix takes over only when a timed
        /// round is in progress with no time left, teams are allowed, and two or more teams tie on
        /// players with lives left. For example, with 3 lives, team 0 deaths {3,1} and team 1
        /// deaths {0,3} each have 1 alive. Standings are then 0+2 = 2 and 3+0 = 3, so team 1 wins.
        /// </summary>
        private static bool StockUpdate(MonoBehaviour __instance, ref float ___TimeLeftInRound, ref bool ___inRound,
            System.Collections.Generic.Dictionary<int, int> ___deathsThisBattle)
        {
            if (!___inRound || ___TimeLeftInRound > 0f) return true;
            if (IntSetting(sbTimedField) == 0 || ___deathsThisBattle == null || PlayerManager.instance == null)
                return true;
            // The round is timed and time ran out with the battle still open.
            EnsureDeaths(___deathsThisBattle);
            var handler = UnboundLib.GameModes.GameModeManager.CurrentHandler;
            if (handler == null || !handler.AllowTeams) return true;
            int lives = IntSetting(sbLivesField);
            // Players with lives left, per team.
            var players = PlayerManager.instance.players;
            var aliveByTeam = new System.Collections.Generic.Dictionary<int, int>();
            foreach (Player p in players)
            {
                if (p == null) continue;
                // TryGetValue leaves count at 0 for a team not seen yet. The deaths lookup below
                // does the same for a missing player.
                int count; aliveByTeam.TryGetValue(p.teamID, out count);
                int used; ___deathsThisBattle.TryGetValue(p.playerID, out used);
                if (lives - used > 0) count++;
                aliveByTeam[p.teamID] = count;
            }
            // Reached only when every player entry was null.
            if (aliveByTeam.Count == 0) return true;
            // A single leading team is left to the game mode itself.
            int best = int.MinValue, leaders = 0;
            foreach (int count in aliveByTeam.Values)
            {
                // leaders counts the teams sharing the highest alive count.
                if (count > best) { best = count; leaders = 1; }
                else if (count == best) leaders++;
            }
            if (leaders == 1) return true;
            // Among the tied teams, the ones with the most lives left win the round.
            var standings = new System.Collections.Generic.Dictionary<int, int>();
            foreach (Player p in players)
            {
                // Only teams that are tied at the top count. Their players' remaining lives, lives
                // minus deaths, are summed per team.
                if (p == null || aliveByTeam[p.teamID] != best) continue;
                int standing; standings.TryGetValue(p.teamID, out standing);
                int used; ___deathsThisBattle.TryGetValue(p.playerID, out used);
                standings[p.teamID] = standing + lives - used;
            }
            int bestStanding = int.MinValue;
            foreach (int standing in standings.Values)
                if (standing > bestStanding) bestStanding = standing;
            // Several teams can share the best standing, and all of them are passed as winners.
            var winners = new System.Collections.Generic.List<int>();
            foreach (var kv in standings)
                if (kv.Value == bestStanding) winners.Add(kv.Key);
            // Errors from invoking the Timer getter are ignored, so they cannot stop the round
            // from ending.
            try
            {
                var timerObj = sbTimerGetter != null
                    ? sbTimerGetter.Invoke(__instance, null) as UnityEngine.GameObject : null;
                var timerText = timerObj != null ? timerObj.GetComponent<TextMeshProUGUI>() : null;
                if (timerText != null) timerText.text = "";
            }
            catch { }
            // The master client ends the round with the winners and the current points and rounds.
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
                UnboundLib.Networking.NetworkingManager.RPC(rwfGameModeType, "RPCA_NextRound",
                    new object[] { winners.ToArray(), sbPointsField.GetValue(__instance),
                        sbRoundsField.GetValue(__instance) });
            // Every client marks the round over locally, so on later frames the first check hands
            // Update back to the original. Only the master client sends the RPC.
            ___inRound = false;
            ___TimeLeftInRound = ___TimeLeftInRound - UnityEngine.Time.deltaTime;
            return false;
        }

        // ---- Supcom2: Megalith damage is batched per target and attacker ----

        private static bool InstallMegalith()
        {
            var methods = FindMethods("Supcom2Cards.MonoBehaviours.MegalithEffect", "FixedUpdate");
            // The HealthHandler data accessor is built before any transpiler runs, because
            // MegalithDamage's blocking check depends on it.
            if (methods.Count == 0) return false;
            megalithHealthData = AccessTools.FieldRefAccess<HealthHandler, CharacterData>("data");
            bool any = false;
            foreach (MethodInfo m in methods)
            {
                megalithPatched = false;
                Plugin.Harmony.Patch(m, transpiler: H("MegalithTranspiler"));
                any |= megalithPatched;
            }
            return any;
        }

        private static bool megalithPatched;

        /// <summary>
        /// Requires exactly one five-parameter CallTakeDamage on a Damagable type and turns it into
        /// a static call to MegalithDamage.
        /// </summary>
        private static IEnumerable<CodeInstruction> MegalithTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo target = AccessTools.Method(typeof(ModFixesG5), "MegalithDamage");
            List<int> damageCalls = FindCalls(code, m => m.Name == "CallTakeDamage"
                && typeof(Damagable).IsAssignableFrom(m.DeclaringType) && m.GetParameters().Length == 5);
            if (damageCalls.Count != 1 || target == null)
            {
                WarnOnce("[ModFixesG5] Megalith: unexpected code (" + damageCalls.Count + "), left unchanged");
                return code;
            }
            code[damageCalls[0]].opcode = OpCodes.Call;
            code[damageCalls[0]].operand = target;
            megalithPatched = true;
            return code;
        }

        /// <summary>
        /// One accumulating batch per target and attacker pair. Since is the time of the first hit
        /// in the current batch, and a zero Damage marks the entry as idle.
        /// </summary>
        private sealed class PendingDamage
        {
            public Damagable Target;
            public Player Attacker;
            public Vector2 Damage;
            public Vector2 Position;
            public GameObject Weapon;
            public bool Lethal;
            public float Since;
        }

        /// <summary>
        /// Measured in Time.time seconds.
        /// </summary>
        private const float DamageBatchInterval = 0.1f;

        /// <summary>
        /// Entries stay in the list after being dealt, with zero damage. They are removed only once
        /// their target is null.
        /// </summary>
        private static readonly List<PendingDamage> pendingDamage = new List<PendingDamage>();
        private static AccessTools.FieldRef<HealthHandler, CharacterData> megalithHealthData;

        /// <summary>
        /// True only for a HealthHandler whose CharacterData has a block that IsBlocking.
        /// </summary>
        private static bool IsBlocking(Damagable target)
        {
            var health = target as HealthHandler;
            if (health == null || megalithHealthData == null) return false;
            CharacterData data = megalithHealthData(health);
            return data != null && data.block != null && data.block.IsBlocking();
        }

        /// <summary>
        /// Each redirected call adds its hit, then sweeps the whole list. Batches are therefore
        /// dealt only while calls keep arriving. For example, hits of (0,5) on one pair at 0.00,
        /// 0.05 and 0.12 build up to (0,15), and that total is dealt once at the 0.12 call.
        /// </summary>
        private static void MegalithDamage(Damagable target, Vector2 damage, Vector2 position,
            GameObject damagingWeapon, Player damagingPlayer, bool lethal)
        {
            float now = Time.time;
            // Hits on a blocking target are dropped; the rest add up per target and attacker.
            if (target != null && damage != Vector2.zero && !IsBlocking(target))
            {
                PendingDamage pending = null;
                for (int i = 0; i < pendingDamage.Count; i++)
                {
                    PendingDamage p = pendingDamage[i];
                    if (p.Target == target && p.Attacker == damagingPlayer) { pending = p; break; }
                }
                if (pending == null)
                {
                    pending = new PendingDamage { Target = target, Attacker = damagingPlayer };
                    pendingDamage.Add(pending);
                }
                // Since restarts only when a new batch begins. Position, weapon and lethal take
                // the values of the latest hit.
                if (pending.Damage == Vector2.zero) pending.Since = now;
                pending.Damage += damage;
                pending.Position = position;
                pending.Weapon = damagingWeapon;
                pending.Lethal = lethal;
            }
            // Batches older than a second are dropped; the others are dealt once the interval
            // has passed.
            for (int i = pendingDamage.Count - 1; i >= 0; i--)
            {
                // Keeps the index valid if the list has shrunk since the loop started.
                if (i >= pendingDamage.Count) continue;
                PendingDamage p = pendingDamage[i];
                if (p.Target == null) { pendingDamage.RemoveAt(i); continue; }
                if (p.Damage == Vector2.zero) continue;
                float age = now - p.Since;
                if (age > 1f) { p.Damage = Vector2.zero; continue; }
                if (age < DamageBatchInterval) continue;
                Vector2 amount = p.Damage;
                p.Damage = Vector2.zero;
                // Damage is dealt through CallTakeDamage, the call the transpiler replaced, with
                // the summed amount and the latest hit's details.
                p.Target.CallTakeDamage(amount, p.Position, p.Weapon, p.Attacker, p.Lethal);
            }
        }

        // ---- RootCore: a damage cap of zero or less deals no damage ----

        private static bool InstallRootCoreCap()
        {
            bool any = false;
            foreach (MethodInfo m in FindMethods("RootCore.Patches.HealthHandlerPatchDoDamage", "clampMagnatued"))
            {
                Plugin.Harmony.Patch(m, postfix: H("DamageCapClamp"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// When max is zero or less, the clamp's result becomes (0,0) whatever it computed.
        /// Otherwise the result is left untouched.
        /// </summary>
        private static void DamageCapClamp(float max, ref Vector2 __result)
        {
            if (max <= 0f) __result = Vector2.zero;
        }

        private static void WarnOnce(string message)
        {
            // HashSet.Add returns false for a message already seen, so each distinct message is
            // logged once.
            if (warned.Add(message)) Plugin.Log.LogWarning(message);
        }
    }
}
