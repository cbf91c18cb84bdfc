/*
 * Applies a set of independent Harmony patches to methods of other loaded mods, so that each
 * patched method skips, replaces or throttles its work when its inputs are incomplete or when its
 * result should match on every client. Each installer looks up its target type and members by
 * name, checks the parameter and field types that its patch bodies bind to, and returns false when
 * any check fails, so nothing is patched for a mod that is absent or shaped differently.
 * Installers store accessors and delegates in static fields before calling Patch, and the patch
 * bodies rely on those fields being set. Runtime state such as heal sums, pause times, swap
 * counters and card maps lives in static collections that are shared by all instances.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;

namespace Overdrive
{
    internal static class ModFixesG4
    {
        // ---------------------------------------------------------------------- install

        internal static void Install()
        {
            // When the ModFixes setting is off, none of the patches in this class are installed.
            if (!Settings.ModFixes.Value) return;

            // Each installer writes only its own static fields, so a fix that fails leaves the
            // other fixes unaffected.
            Try("AALUND13StandardHitGuard", StandardHitGuard);
            Try("DamageIndicatorThrottle", DamageIndicatorThrottle);
            Try("WhynackUppercutGate", WhynackGate);
            Try("BlockedOwnerGuard", BlockedOwnerGuard);
            Try("CapitalistHealFix", CapitalistHeal);
            Try("CardByNameCache", CardByNameCache);
            Try("GunChargeAimGuard", GunChargeAimGuard);
            Try("CurseConditionNoLog", CurseConditionNoLog);
            Try("WildShotsSyncedRoll", WildShotsSyncedRoll);
            Try("SwapEffectSyncedPick", SwapEffectSyncedPick);
            Try("SentryGunSyncThrottle", SentryGunSync);
            Try("TrailBulletGuard", TrailBulletGuard);
            Try("MADExplodeCooldown", MadCooldown);
            Try("ShotBustOwnerDestroy", ShotBustOwnerDestroy);
        }

        /// <summary>
        /// A name is added to ModPatches.Active only when its installer returns true; an exception
        /// from a lookup or from Patch is logged as a warning under that name, and installation
        /// continues with the next fix.
        /// </summary>
        private static void Try(string name, System.Func<bool> install)
        {
            try { if (install()) ModPatches.Active.Add(name); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[{name}] not applied: {ex.Message}"); }
        }

        /// <summary>
        /// Wraps one of this class's own private static methods, looked up by name, as a Harmony
        /// patch method; the default of -1 leaves Harmony's default priority, while callers pass
        /// Priority.First so the guard runs ahead of other prefixes on the same target.
        /// </summary>
        private static HarmonyMethod H(string method, int priority = -1)
        {
            HarmonyMethod h = new HarmonyMethod(typeof(ModFixesG4), method);
            if (priority >= 0) h.priority = priority;
            return h;
        }

        /// <summary>
        /// Three xor-shift and multiply rounds in wrapping uint arithmetic spread small input
        /// differences, such as neighbouring ViewIDs or counters, across all bits. The function
        /// uses only integer operations, so the same input gives the same output on every client.
        /// </summary>
        private static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x85ebca6bU;
            h ^= h >> 13; h *= 0xc2b2ae35U;
            h ^= h >> 16; return h;
        }

        /// <summary>
        /// Builds a dynamic method that casts the object argument to m's declaring type and calls m
        /// with the float argument. This allows fast calls on an instance whose type is only known
        /// through reflection; the final flag lets the call reach non-public members.
        /// </summary>
        private static System.Action<object, float> FloatCall(MethodInfo m)
        {
            DynamicMethod dm = new DynamicMethod("Overdrive_Call_" + m.Name, typeof(void), new System.Type[] { typeof(object), typeof(float) }, typeof(ModFixesG4), true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Castclass throws InvalidCastException when the object is not of m's declaring type,
            // so callers must pass only instances of that type.
            il.Emit(OpCodes.Castclass, m.DeclaringType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(m.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, m);
            // Any return value is popped so that the emitted body matches the void Action
            // signature.
            if (m.ReturnType != typeof(void)) il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            return (System.Action<object, float>)dm.CreateDelegate(typeof(System.Action<object, float>));
        }

        // ------------------------------------------- AALUND13 standard trail hit prefix

        private static bool StandardHitGuard()
        {
            MethodInfo m = ModPatches.Find("AALUND13Cards.Standard.Patches.ProjectileHitPatch", "Prefix");
            if (m == null || m.ReturnType != typeof(bool)) return false;
            ParameterInfo[] p = m.GetParameters();
            // StandardHitPrefix binds the first and fourth arguments by position as __0 and __3,
            // so those two parameter types must match exactly.
            if (p.Length < 4 || p[0].ParameterType != typeof(ProjectileHit) || p[3].ParameterType != typeof(int)) return false;

            // This prefix sits on the other mod's prefix method, not on the game method, so
            // returning false from it skips that mod prefix entirely.
            Plugin.Harmony.Patch(m, prefix: H("StandardHitPrefix", priority: Priority.First));
            return true;
        }

        // ------------------------------------------------------ DamageIndicators throttle

        // Healing indicators are coalesced per target: heal amounts accumulate and at most one
        // indicator is spawned every 0.25s with the summed amount.
        private static bool DamageIndicatorThrottle()
        {
            // The spawn and update patches install independently; the fix counts as applied if
            // either one succeeds.
            MethodInfo spawn = ModPatches.Find("DamageIndicators.EntryPoint", "SpawnDamageIndicator", typeof(Player), typeof(float), typeof(bool));
            MethodInfo update = ModPatches.Find("DamageIndicators.DamageIndicator", "Update");
            bool any = false;
            if (spawn != null)
            {
                Plugin.Harmony.Patch(spawn, prefix: H("SpawnIndicatorPrefix"));
                any = true;
            }
            // The Update prefix receives the private target field through Harmony's ___target
            // injection, so that field must exist before the patch is applied.
            if (update != null && AccessTools.Field(update.DeclaringType, "target") != null)
            {
                Plugin.Harmony.Patch(update, prefix: H("IndicatorUpdatePrefix"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Null targets and amounts from 0 up to but not including 0.5 are dropped. Damage amounts
        /// pass through unchanged, while heals accumulate per target. Example: heals of 5 at
        /// t=1.00, 3 at t=1.10 and 4 at t=1.30 give two indicators. The first shows 5, because
        /// LastSpawn starts at -100. The heal of 3 is held because 0.10 &lt; 0.25. At t=1.30 the
        /// indicator shows 7, because 0.30 ≥ 0.25. A sum held after the last heal is only shown
        /// when the next heal for that target arrives.
        /// </summary>
        private static bool SpawnIndicatorPrefix(Player target, ref float damage, bool healing)
        {
            if (target == null) return false;
            if (damage >= 0f && damage < 0.5f) return false;
            if (!healing) return true;                             // damage indicators stay per call
            int id = target.GetInstanceID();
            HealAcc acc;
            if (!healAcc.TryGetValue(id, out acc))
            {
                // The whole map is cleared once it holds more than 256 targets, which keeps it
                // bounded; any sums still held at that point are discarded.
                if (healAcc.Count > 256) healAcc.Clear();
                acc = new HealAcc();
                healAcc[id] = acc;
            }
            acc.Sum += damage;
            float t = Time.time;
            // If the stored LastSpawn is later than the current time, the window is treated as
            // expired rather than suppressing indicators.
            if (t - acc.LastSpawn < 0.25f && t >= acc.LastSpawn) return false;
            // Because damage is passed by ref, assigning the sum here makes the original method
            // spawn the indicator with the accumulated amount.
            damage = acc.Sum;
            acc.Sum = 0f;
            acc.LastSpawn = t;
            return true;
        }

        /// <summary>
        /// When the indicator's target transform is gone, the indicator object is destroyed and its
        /// Update is skipped; otherwise Update runs normally.
        /// </summary>
        private static bool IndicatorUpdatePrefix(MonoBehaviour __instance, Transform ___target)
        {
            if (___target != null) return true;
            Object.Destroy(__instance.gameObject);
            return false;
        }

        /// <summary>
        /// Keyed by the target Player's instance ID.
        /// </summary>
        private static readonly Dictionary<int, HealAcc> healAcc = new Dictionary<int, HealAcc>();

        private sealed class HealAcc
        {
            public float Sum;
            /// <summary>
            /// Starting at -100 guarantees that the first heal for a target is always outside the
            /// 0.25s window.
            /// </summary>
            public float LastSpawn = -100f;
        }

        // ------------------------------------------- CPCCharacters Whynack getter guard

        // The collision prefix only runs on the master client (or offline), when the upward
        // velocity exceeds 75 and the player's additional data has whynackUpper set.
        private static System.Func<CharacterStatModifiers, object> cpcData;
        /// <summary>
        /// A ref accessor for the bool whynackUpper field on the object that GetAdditionalData
        /// returns, built against that return type at install time.
        /// </summary>
        private static AccessTools.FieldRef<object, bool> whynackUpper;

        private static bool WhynackGate()
        {
            MethodInfo prefix = ModPatches.Find("CPCCharacters.Patches.PlayerCollisionPatch", "Prefix");
            System.Type ext = AccessTools.TypeByName("CPCCore.Extensions.CharacterStatModifiersExtension");
            if (prefix == null || ext == null) return false;
            ParameterInfo[] p = prefix.GetParameters();
            // WhynackPrefix binds the single argument by position as __0, so the target must take
            // exactly one PlayerCollision.
            if (p.Length != 1 || p[0].ParameterType != typeof(PlayerCollision)) return false;

            MethodInfo get = AccessTools.Method(ext, "GetAdditionalData", new System.Type[] { typeof(CharacterStatModifiers) });
            // A reference-type return is required: it lets the method bind to a Func returning
            // object, and it lets the field ref read the field on the object itself rather than on
            // a boxed copy.
            if (get == null || get.ReturnType.IsValueType || AccessTools.Field(get.ReturnType, "whynackUpper") == null) return false;
            whynackUpper = AccessTools.FieldRefAccess<bool>(get.ReturnType, "whynackUpper");
            // If the delegate cannot be bound, a reflection Invoke wrapper is used instead; it
            // gives the same result but runs more slowly.
            try { cpcData = (System.Func<CharacterStatModifiers, object>)System.Delegate.CreateDelegate(typeof(System.Func<CharacterStatModifiers, object>), get); }
            catch { cpcData = s => get.Invoke(null, new object[] { s }); }

            Plugin.Harmony.Patch(prefix, prefix: H("WhynackPrefix"));
            return true;
        }

        /// <summary>
        /// The return value decides whether the other mod's collision prefix runs. Incomplete data
        /// lets it run unchanged. Example: on the master client with velocity.y of 80 and
        /// whynackUpper set, the result is true. A velocity of 60, or any non-master online client,
        /// gives false.
        /// </summary>
        private static bool WhynackPrefix(PlayerCollision __0)
        {
            CharacterData data = __0 != null ? __0.data : null;
            if (data == null || data.playerVel == null || data.stats == null) return true;
            if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) return false;
            // The condition is written as a negated greater-than, so a NaN velocity also skips the
            // prefix.
            if (!(data.playerVel.velocity.y > 75f)) return false;
            object d = cpcData(data.stats);
            return d != null && whynackUpper(d);
        }

        // ------------------------------------------- blocked-projectile owner guard

        // The block prefixes only run when the blocked projectile still has a resolved owner.
        private static bool BlockedOwnerGuard()
        {
            // Using + instead of || means all three targets are tried and patched, even when an
            // earlier one succeeds; the fix counts as applied if at least one was patched.
            return GuardBlocked("AALUND13Cards.Core.Patches.BlockPatch", "BlockedPrefix", "BlockedOwnerWithData")
                + GuardBlocked("AALUND13Cards.Standard.Patches.BlockPatch", "BlockedPrefix", "BlockedOwnerWithData")
                + GuardBlocked("RootAdvancedCards.Patches.BlockPatchblocked", "Prefix", "BlockedOwner") > 0;
        }

        /// <summary>
        /// Returns 1 or 0 so the caller can add up the results. The guard prefixes take a parameter
        /// named projectile, so the target must have a GameObject parameter with exactly that name.
        /// </summary>
        private static int GuardBlocked(string type, string method, string prefix)
        {
            MethodInfo m = ModPatches.Find(type, method);
            if (m == null) return 0;
            bool hasProjectileParam = false;
            foreach (ParameterInfo p in m.GetParameters())
                if (p.Name == "projectile" && p.ParameterType == typeof(GameObject)) hasProjectileParam = true;
            if (!hasProjectileParam) return 0;
            Plugin.Harmony.Patch(m, prefix: H(prefix, priority: Priority.First));
            return 1;
        }

        /// <summary>
        /// Besides a ProjectileHit with an owning player, this guard also requires the owner's data
        /// to be set.
        /// </summary>
        private static bool BlockedOwnerWithData(GameObject projectile)
        {
            if (projectile == null) return false;
            ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
            return hit != null && hit.ownPlayer != null && hit.ownPlayer.data != null;
        }

        private static bool BlockedOwner(GameObject projectile)
        {
            if (projectile == null) return false;
            ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
            return hit != null && hit.ownPlayer != null;
        }

        // ------------------------------------------------ Capitalist heal multiplicity

        // Capitalist owners are collected at most once per frame; on a heal every Capitalist
        // component of every other owner is called directly through a cached delegate.
        private static System.Action<object, float> capitalistHeal;
        private static System.Type capitalistType;
        /// <summary>
        /// capOwners and capComps are parallel lists: capComps[i] holds the Capitalist components
        /// of capOwners[i].
        /// </summary>
        private static readonly List<Player> capOwners = new List<Player>();
        private static readonly List<Component[]> capComps = new List<Component[]>();
        /// <summary>
        /// Holds the frame of the last refresh; -1 ensures the first heal always builds the lists.
        /// </summary>
        private static int capFrame = -1;

        private static bool CapitalistHeal()
        {
            MethodInfo patch = ModPatches.Find("VarietyCards.Patches.HealthHandler_Patch", "Heal");
            capitalistType = AccessTools.TypeByName("VarietyCards.MonoBehaviours.Capitalist_Mono");
            if (patch == null || capitalistType == null) return false;
            ParameterInfo[] p = patch.GetParameters();
            // The replacement prefix binds the two arguments by position as __0 and __1, so the
            // types must match exactly.
            if (p.Length != 2 || p[0].ParameterType != typeof(CharacterData) || p[1].ParameterType != typeof(float)) return false;

            MethodInfo m = AccessTools.Method(capitalistType, "Heal", new System.Type[] { typeof(float) });
            if (m == null) return false;
            // The heal delegate is built once here, so each call in the heal loop avoids
            // reflection.
            capitalistHeal = FloatCall(m);

            Plugin.Harmony.Patch(patch, prefix: H("CapitalistHealPrefix"));
            return true;
        }

        /// <summary>
        /// Rebuilds the owner and component lists at most once per frame. Every heal in the same
        /// frame reuses those lists, including heals that happen after a component is added or
        /// removed during that frame.
        /// </summary>
        private static void RefreshCapitalists()
        {
            int f = Time.frameCount;
            if (f == capFrame) return;
            capFrame = f;
            capOwners.Clear();
            capComps.Clear();
            if (PlayerManager.instance == null) return;
            List<Player> ps = PlayerManager.instance.players;
            for (int i = 0; i < ps.Count; i++)
            {
                Player player = ps[i];
                if (player == null || player.data == null) continue;
                if (player.data.GetComponentInChildren(capitalistType) == null) continue;
                capOwners.Add(player);
                capComps.Add(player.data.GetComponentsInChildren(capitalistType));
            }
        }

        /// <summary>
        /// Once past the null checks, this replaces the other mod's heal patch entirely. A zero
        /// heal, or a recipient already at full health, does nothing. Otherwise every Capitalist
        /// component of every other owner receives Heal with the same amount. Example: A heals 10,
        /// B has two components and C has one. Both of B's components and C's single component each
        /// get Heal(10). If B is the one healed, B is skipped.
        /// </summary>
        private static bool CapitalistHealPrefix(CharacterData __0, float __1)
        {
            if (__0 == null || PlayerManager.instance == null) return true;
            if (__1 == 0f || __0.health == __0.maxHealth) return false;

            RefreshCapitalists();
            Player recipient = __0.player;
            for (int o = 0; o < capOwners.Count; o++)
            {
                if (capOwners[o] == recipient) continue;
                Component[] comps = capComps[o];
                for (int i = 0; i < comps.Length; i++)
                    if (comps[i] != null) capitalistHeal(comps[i], __1);
            }
            return false;
        }

        // ------------------------------------------------ Cards.GetCardWithObjectName cache

        // Name-to-card map built from the active, inactive and hidden card lists. It is rebuilt
        // whenever one of those list objects or its count changes; names not in the map run the
        // original once and its result (or miss) is remembered.
        private static AccessTools.FieldRef<System.Collections.ObjectModel.ObservableCollection<CardInfo>> activeCardsRef;
        private static AccessTools.FieldRef<List<CardInfo>> inactiveCardsRef;
        private static AccessTools.FieldRef<object, List<CardInfo>> hiddenCardsRef;
        /// <summary>
        /// Preallocated for 4096 names so that building the map for a large card pool does not
        /// resize repeatedly.
        /// </summary>
        private static readonly Dictionary<string, CardInfo> cardMap = new Dictionary<string, CardInfo>(4096);
        /// <summary>
        /// Holds names that the original method resolved to null, so later lookups of those names
        /// return null without running it.
        /// </summary>
        private static readonly HashSet<string> cardMisses = new HashSet<string>();
        /// <summary>
        /// Holds snapshots of list identity and count. A replaced list or a changed count triggers
        /// a rebuild; a list that changes its contents while keeping the same count does not.
        /// </summary>
        private static object lastActive;
        private static object lastInactive;
        private static object lastHidden;
        /// <summary>
        /// The counts start at -1, so the first lookup always builds the map.
        /// </summary>
        private static int lastActiveCount = -1;
        private static int lastInactiveCount = -1;
        private static int lastHiddenCount = -1;

        private static bool CardByNameCache()
        {
            System.Type utils = AccessTools.TypeByName("ModdingUtils.Utils.Cards");
            System.Type manager = AccessTools.TypeByName("UnboundLib.Utils.CardManager");
            if (utils == null || manager == null) return false;
            MethodInfo m = AccessTools.Method(utils, "GetCardWithObjectName", new System.Type[] { typeof(string) });
            FieldInfo fActive = AccessTools.Field(manager, "activeCards");
            FieldInfo fInactive = AccessTools.Field(manager, "inactiveCards");
            FieldInfo fHidden = AccessTools.Field(utils, "hiddenCards");
            if (m == null || m.ReturnType != typeof(CardInfo) || fActive == null || fInactive == null || fHidden == null) return false;
            // The active and inactive lists are read as statics on the manager, while the hidden
            // list is read from the instance that the patched method runs on, so the hidden field
            // must be non-static.
            if (!fActive.IsStatic || !fInactive.IsStatic || fHidden.IsStatic) return false;
            if (fActive.FieldType != typeof(System.Collections.ObjectModel.ObservableCollection<CardInfo>)
                || fInactive.FieldType != typeof(List<CardInfo>) || fHidden.FieldType != typeof(List<CardInfo>)) return false;

            activeCardsRef = AccessTools.StaticFieldRefAccess<System.Collections.ObjectModel.ObservableCollection<CardInfo>>(fActive);
            inactiveCardsRef = AccessTools.StaticFieldRefAccess<List<CardInfo>>(fInactive);
            hiddenCardsRef = AccessTools.FieldRefAccess<List<CardInfo>>(utils, "hiddenCards");

            Plugin.Harmony.Patch(m, prefix: H("CardByNamePrefix"), postfix: H("CardByNamePostfix"));
            return true;
        }

        /// <summary>
        /// Returns false when any of the three lists cannot be read, which makes the prefix fall
        /// back to the original method. A rebuild also clears the misses, because newly added cards
        /// may now resolve a name that missed before.
        /// </summary>
        private static bool CardMapCurrent(object cardsInstance)
        {
            System.Collections.ObjectModel.ObservableCollection<CardInfo> active = activeCardsRef();
            List<CardInfo> inactive = inactiveCardsRef();
            List<CardInfo> hidden = cardsInstance != null ? hiddenCardsRef(cardsInstance) : null;
            if (active == null || inactive == null || hidden == null) return false;
            if (ReferenceEquals(active, lastActive) && ReferenceEquals(inactive, lastInactive) && ReferenceEquals(hidden, lastHidden)
                && active.Count == lastActiveCount && inactive.Count == lastInactiveCount && hidden.Count == lastHiddenCount) return true;

            cardMap.Clear();
            cardMisses.Clear();
            for (int i = 0; i < active.Count; i++) AddCard(active[i]);
            for (int i = 0; i < inactive.Count; i++) AddCard(inactive[i]);
            for (int i = 0; i < hidden.Count; i++) AddCard(hidden[i]);
            lastActive = active;
            lastInactive = inactive;
            lastHidden = hidden;
            lastActiveCount = active.Count;
            lastInactiveCount = inactive.Count;
            lastHiddenCount = hidden.Count;
            return true;
        }

        /// <summary>
        /// The first card with a given name wins. Lists are added in the order active, inactive,
        /// hidden, so an active card shadows an inactive or hidden card with the same name.
        /// </summary>
        private static void AddCard(CardInfo c)
        {
            if (c == null) return;
            string n = c.name;
            if (n != null && !cardMap.ContainsKey(n)) cardMap[n] = c;
        }

        /// <summary>
        /// __state tells the postfix whether the original ran for a name that is neither mapped nor
        /// a known miss. Only in that case is the result recorded.
        /// </summary>
        private static bool CardByNamePrefix(object __instance, string name, ref CardInfo __result, out bool __state)
        {
            __state = false;
            if (name == null || !CardMapCurrent(__instance)) return true;
            CardInfo found;
            if (cardMap.TryGetValue(name, out found))
            {
                if (found != null) { __result = found; return false; }
                return true;
            }
            if (cardMisses.Contains(name)) { __result = null; return false; }
            __state = true; // run the original once; remember the result either way
            return true;
        }

        /// <summary>
        /// Non-null results are added to the map and stay there until the next rebuild. Misses stop
        /// being recorded once 4096 are stored, after which unknown names simply run the original
        /// each time.
        /// </summary>
        private static void CardByNamePostfix(string name, CardInfo __result, bool __state)
        {
            if (!__state || name == null) return;
            if (__result == null)
            {
                if (cardMisses.Count < 4096) cardMisses.Add(name);
                return;
            }
            cardMap[name] = __result;
        }

        // --------------------------------------------------- GunCharge cursor guard

        // The aim corrections only run while the character still has its player actions.
        private static bool GunChargeAimGuard()
        {
            int n = 0;
            // The two aim methods are patched separately, and the fix counts as applied if either
            // one is patched.
            foreach (string name in new string[] { "AimCorrection", "AimCorrectionIn0G" })
            {
                MethodInfo m = ModPatches.Find("GunChargePatch.Patches.GeneralInput_Patch", name);
                if (m == null) continue;
                ParameterInfo[] p = m.GetParameters();
                // AimNeedsActions binds the second argument by position as __1, so it must be
                // CharacterData.
                if (p.Length != 2 || p[1].ParameterType != typeof(CharacterData)) continue;
                Plugin.Harmony.Patch(m, prefix: H("AimNeedsActions"));
                n++;
            }
            return n > 0;
        }

        /// <summary>
        /// Returning false skips the aim correction when the character data or its player actions
        /// are missing.
        /// </summary>
        private static bool AimNeedsActions(CharacterData __1)
        {
            return __1 != null && __1.playerActions != null;
        }

        // -------------------------------------------------- Wack curse predicate

        // Replaces the curse draw condition with the same decision read from the manager's
        // fields, without the original's logging.
        private static AccessTools.FieldRef<object, List<CardInfo>> cursesRef;
        private static AccessTools.FieldRef<object, Dictionary<Player, bool>> canDrawCursesRef;
        private static AccessTools.FieldRef<object, bool> cursePickRef;

        private static bool CurseConditionNoLog()
        {
            System.Type cm = AccessTools.TypeByName("WillsWackyManagers.Utils.CurseManager");
            if (cm == null) return false;
            MethodInfo m = AccessTools.Method(cm, "CanDrawCursesCondition", new System.Type[] { typeof(Player), typeof(CardInfo) });
            FieldInfo fCurses = AccessTools.Field(cm, "curses");
            FieldInfo fMap = AccessTools.Field(cm, "canDrawCurses");
            // This is the backing field of the CursePick auto-property, which is read directly
            // here without going through the getter.
            FieldInfo fPick = AccessTools.Field(cm, "<CursePick>k__BackingField");
            // The target must be an instance method, because the prefix reads all three fields
            // through __instance.
            if (m == null || m.IsStatic || m.ReturnType != typeof(bool) || fCurses == null || fMap == null || fPick == null) return false;
            if (fCurses.FieldType != typeof(List<CardInfo>) || fMap.FieldType != typeof(Dictionary<Player, bool>) || fPick.FieldType != typeof(bool)) return false;

            cursesRef = AccessTools.FieldRefAccess<List<CardInfo>>(cm, "curses");
            canDrawCursesRef = AccessTools.FieldRefAccess<Dictionary<Player, bool>>(cm, "canDrawCurses");
            cursePickRef = AccessTools.FieldRefAccess<bool>(cm, "<CursePick>k__BackingField");
            Plugin.Harmony.Patch(m, prefix: H("CurseConditionPrefix"));
            return true;
        }

        /// <summary>
        /// If either list is null, the original runs. The result is true when the card is missing
        /// or destroyed, when the card is not in the curse list, when the player is missing or
        /// destroyed, or while CursePick is set. Otherwise the player's flag in the dictionary
        /// decides the result. Example: for a curse card whose player has no dictionary entry, the
        /// result is false.
        /// </summary>
        private static bool CurseConditionPrefix(object __instance, Player player, CardInfo card, ref bool __result)
        {
            List<CardInfo> curses = cursesRef(__instance);
            Dictionary<Player, bool> map = canDrawCursesRef(__instance);
            if (curses == null || map == null) return true;
            // These bool casts use Unity's object conversion, which is false both for null and for
            // destroyed objects.
            if (!(bool)card || !curses.Contains(card) || !(bool)player || cursePickRef(__instance))
            { __result = true; return false; }
            // a miss in the dictionary evaluates to false
            __result = map.TryGetValue(player, out bool v) && v;
            return false;
        }

        // ------------------------------------------------ WildShots synchronized roll

        // The backwards-bullet roll is derived from the projectile's PhotonView.ViewID, so every
        // client reaches the same result.
        private static AccessTools.FieldRef<object, GameObject> wildBulletMonoRef;
        /// <summary>
        /// An integer percentage that is compared against a roll from 0 to 99.
        /// </summary>
        private static AccessTools.FieldRef<object, int> wildChanceRef;

        private static bool WildShotsSyncedRoll()
        {
            System.Type wp = AccessTools.TypeByName("WillsWackyManagers.MonoBehaviours.WildShots_Mono");
            if (wp == null) return false;
            MethodInfo m = AccessTools.Method(wp, "OnShootProjectileAction", new System.Type[] { typeof(GameObject) });
            FieldInfo fBullet = AccessTools.Field(wp, "bulletMono");
            FieldInfo fChance = AccessTools.Field(wp, "backwardsChance");
            if (m == null || fBullet == null || fChance == null) return false;
            // The field refs are typed as GameObject and int, so the fields must have exactly
            // those types.
            if (fBullet.FieldType != typeof(GameObject) || fChance.FieldType != typeof(int)) return false;

            wildBulletMonoRef = AccessTools.FieldRefAccess<GameObject>(wp, "bulletMono");
            wildChanceRef = AccessTools.FieldRefAccess<int>(wp, "backwardsChance");
            Plugin.Harmony.Patch(m, prefix: H("WildShotsPrefix"));
            return true;
        }

        /// <summary>
        /// The roll multiplies the ViewID with wrapping, xors in a constant, mixes the bits and
        /// takes the result modulo 100. Example: with a backwardsChance of 25, rolls from 0 to 24
        /// spawn the prefab and rolls from 25 to 99 do not. The original always returns false when
        /// a roll is made, so the original's own roll never runs. A projectile without a
        /// PhotonView, or a hit whose ProjectileHit or prefab is missing, falls back to the
        /// original.
        /// </summary>
        private static bool WildShotsPrefix(object __instance, GameObject obj)
        {
            if (obj == null) return true;
            PhotonView pv = obj.GetComponent<PhotonView>();
            if (pv == null) return true;
            if ((int)(Mix((uint)(pv.ViewID * unchecked((int)0x9e3779b1) ^ 0x5753)) % 100U) < wildChanceRef(__instance))
            {
                ProjectileHit pb = obj.GetComponent<ProjectileHit>();
                GameObject prefab = wildBulletMonoRef(__instance);
                if (pb == null || prefab == null) return true;
                Transform t = pb.transform;
                // The prefab is created as a child of the projectile, at the projectile's position
                // and rotation.
                Object.Instantiate(prefab, t.position, t.rotation, t);
            }
            return false;
        }

        // -------------------------------------------- SwapCharactersEffect synced pick

        // The swap target is picked from the enemy players sorted by playerID with a hash of the
        // owner's playerID and a per-owner counter, which is reset on game start and point start.
        private static AccessTools.FieldRef<object, Player> swapPlayerRef;
        /// <summary>
        /// Maps an owner's playerID to the number of swaps that owner has made since the last
        /// reset.
        /// </summary>
        private static readonly Dictionary<int, int> swapCounters = new Dictionary<int, int>();
        /// <summary>
        /// A shared list reused across calls, which avoids allocating a new list for each swap.
        /// </summary>
        private static readonly List<Player> swapCandidates = new List<Player>();
        private static readonly System.Comparison<Player> byPlayerId = (a, b) => a.playerID.CompareTo(b.playerID);

        private static bool SwapEffectSyncedPick()
        {
            System.Type se = AccessTools.TypeByName("CoolRoundsModLol.RoundsEffects.SwapEffect");
            if (se == null) return false;

            // locate the compiler-generated closure class holding the player field and its
            // <GetDoBlockAction> lambda.
            MethodInfo move = null;
            System.Type holder = null;
            foreach (System.Type nested in se.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                FieldInfo fPl = AccessTools.Field(nested, "player");
                if (fPl == null || fPl.FieldType != typeof(Player) || fPl.IsStatic) continue;
                foreach (MethodInfo mm in nested.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (mm.Name.Contains("<GetDoBlockAction>") && mm.ReturnType == typeof(void) && mm.GetParameters().Length == 1)
                    { move = mm; holder = nested; break; }
                if (move != null) break;
            }
            if (move == null) return false;

            swapPlayerRef = AccessTools.FieldRefAccess<Player>(holder, "player");
            // The counters are reset at game start and at point start, so every client starts the
            // swap sequence from zero at the same moment.
            System.Func<IGameModeHandler, System.Collections.IEnumerator> reset = ResetSwapCounters;
            GameModeManager.AddHook(GameModeHooks.HookGameStart, reset);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, reset);
            Plugin.Harmony.Patch(move, prefix: H("SwapPrefix"));
            return true;
        }

        private static System.Collections.IEnumerator ResetSwapCounters(IGameModeHandler gm)
        {
            swapCounters.Clear();
            yield break;
        }

        /// <summary>
        /// The counter is advanced even when there are no enemies. Candidates are sorted by
        /// playerID, so the pick does not depend on the order of PlayerManager's list. Example:
        /// owner 1 on its third swap uses h = 1 × 7919 + 2 = 7921, and Mix(h) modulo the candidate
        /// count selects the index.
        /// </summary>
        private static bool SwapPrefix(object __instance)
        {
            Player owner = swapPlayerRef(__instance);
            if (owner == null || PlayerManager.instance == null) return true;
            List<Player> players = PlayerManager.instance.players;
            swapCandidates.Clear();
            for (int i = players.Count - 1; i >= 0; i--)
            {
                Player p = players[i];
                if (p != null && p.teamID != owner.teamID) swapCandidates.Add(p);
            }
            int n;
            if (!swapCounters.TryGetValue(owner.playerID, out n)) n = 0;
            swapCounters[owner.playerID] = n + 1;
            if (swapCandidates.Count < 1) return false;
            swapCandidates.Sort(byPlayerId);
            uint h = (uint)owner.playerID * 7919U + (uint)n;
            Player other = swapCandidates[(int)(Mix(h) % (uint)swapCandidates.Count)];
            swapCandidates.Clear();
            // Both positions are read before either one is written, so the second assignment uses
            // the other player's original position.
            Vector3 ownerPos = owner.transform.position, otherPos = other.transform.position;
            owner.GetComponentInParent<PlayerCollision>().IgnoreWallForFrames(2);
            other.GetComponentInParent<PlayerCollision>().IgnoreWallForFrames(2);
            other.transform.position = ownerPos;
            owner.transform.position = otherPos;
            // Returning false skips the original swap, so it cannot move the players a second
            // time.
            return false;
        }

        // ------------------------------------------------ SentryGun RPC throttle

        // SyncDir only runs while the sentry's test object exists. Update's PhotonView.RPC calls
        // are routed through ThrottledRpc, which drops a SyncDir resend within 0.1s whose angle
        // differs by no more than 2 degrees from the last one sent through that view.
        private sealed class SentState
        {
            public float Angle;
            /// <summary>
            /// A value of -1 means that nothing has been sent through this view yet.
            /// </summary>
            public float Time = -1f;
        }

        /// <summary>
        /// Entries are keyed weakly on the PhotonView and disappear together with it, so this table
        /// never needs manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<PhotonView, SentState> sentStates =
            new ConditionalWeakTable<PhotonView, SentState>();
        /// <summary>
        /// The creation callback is cached so that GetValue does not allocate a new delegate on
        /// each call.
        /// </summary>
        private static readonly ConditionalWeakTable<PhotonView, SentState>.CreateValueCallback newSentState =
            _ => new SentState();

        private static bool SentryGunSync()
        {
            System.Type sp = AccessTools.TypeByName("CPCComplex.MonoBehaviours.SentryGunMono");
            if (sp == null) return false;
            bool any = false;

            MethodInfo sync = AccessTools.Method(sp, "SyncDir", new System.Type[] { typeof(float), typeof(Vector3) });
            // SyncDirPrefix binds ___test, so the field must exist and must be a GameObject.
            if (sync != null && AccessTools.Field(sp, "test") != null
                && AccessTools.Field(sp, "test").FieldType == typeof(GameObject))
            {
                Plugin.Harmony.Patch(sync, prefix: H("SyncDirPrefix"));
                any = true;
            }

            MethodInfo update = AccessTools.Method(sp, "Update");
            // Update is left unpatched when EnginePatches reports that another transpiler is
            // already present on it.
            if (update != null && !EnginePatches.HasForeignTranspiler(update))
            {
                Plugin.Harmony.Patch(update, transpiler: H("SentryUpdateTranspiler"));
                // The transpiler runs during Patch, so sentryRpcRewrites is already up to date
                // here; Update counts only if at least one RPC call was rewritten.
                any = any || sentryRpcRewrites > 0;
            }
            return any;
        }

        private static bool SyncDirPrefix(GameObject ___test)
        {
            return ___test != null;
        }

        /// <summary>
        /// A running total of rewritten RPC calls across all transpiler runs.
        /// </summary>
        private static int sentryRpcRewrites;

        /// <summary>
        /// Each instance call to PhotonView.RPC(string, RpcTarget, object[]) becomes a static call
        /// to ThrottledRpc. The receiver is already first on the stack, so the argument layout
        /// stays the same. Calls to other RPC overloads are left unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> SentryUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo throttled = AccessTools.Method(typeof(ModFixesG4), nameof(ThrottledRpc));
            foreach (CodeInstruction instr in instructions)
            {
                MethodInfo target = instr.operand as MethodInfo;
                if (instr.opcode == OpCodes.Callvirt || instr.opcode == OpCodes.Call)
                if (target != null && target.DeclaringType == typeof(PhotonView) && target.Name == "RPC"
                    && !target.IsStatic)
                {
                    ParameterInfo[] p = target.GetParameters();
                    if (p.Length == 3 && p[0].ParameterType == typeof(string)
                        && p[1].ParameterType == typeof(RpcTarget) && p[2].ParameterType == typeof(object[]))
                    {
                        var call = new CodeInstruction(OpCodes.Call, throttled);
                        // The labels and exception blocks are copied so that jumps and try regions
                        // that pointed at the replaced call now point at the new one.
                        call.labels.AddRange(instr.labels);
                        call.blocks.AddRange(instr.blocks);
                        sentryRpcRewrites++;
                        yield return call;
                        continue;
                    }
                }
                yield return instr;
            }
        }

        /// <summary>
        /// RPCs other than SyncDir, and calls without a float first parameter, are forwarded
        /// unchanged. Example: after 30° is sent at t=10.00, a call with 31.5° at t=10.05 is
        /// dropped, while 33° at t=10.05 or 31° at t=10.12 is sent. DeltaAngle handles wraparound,
        /// so 359° and 1° count as 2° apart. A dropped call does not update the state, so both the
        /// window and the angle threshold are measured from the last call that was actually sent.
        /// </summary>
        public static void ThrottledRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            if ((object)view == null || methodName != "SyncDir" || parameters == null || parameters.Length < 1
                || !(parameters[0] is float))
            { view.RPC(methodName, target, parameters); return; }

            float angle = (float)parameters[0];
            SentState last = sentStates.GetValue(view, newSentState);
            // Unscaled time keeps the 0.1s window fixed when the game's time scale changes.
            float now = Time.unscaledTime;
            if (last.Time >= 0f && now >= last.Time && now - last.Time < 0.1f
                && Mathf.Abs(Mathf.DeltaAngle(last.Angle, angle)) <= 2f) return;

            last.Angle = angle;
            last.Time = now;
            view.RPC(methodName, target, parameters);
        }

        // -------------------------------------------------- TrailBullet guard

        private static bool TrailBulletGuard()
        {
            System.Type tp = AccessTools.TypeByName("AALUND13Cards.Standard.MonoBehaviours.ProjectilesEffects.TrailBulletEffect");
            if (tp == null) return false;
            // The two prefixes bind these five fields through ___ injection, so all of them must
            // exist.
            if (AccessTools.Field(tp, "view") == null || AccessTools.Field(tp, "bullet") == null
                || AccessTools.Field(tp, "active") == null || AccessTools.Field(tp, "trailView") == null
                || AccessTools.Field(tp, "trailObject") == null) return false;

            bool any = false;
            MethodInfo u = AccessTools.Method(tp, "Update");
            if (u != null)
            {
                Plugin.Harmony.Patch(u, prefix: H("TrailUpdatePrefix"));
                any = true;
            }
            MethodInfo d = AccessTools.Method(tp, "OnDestroy");
            if (d != null)
            {
                Plugin.Harmony.Patch(d, prefix: H("TrailDestroyPrefix"));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Without a view, Update is skipped, and non-owning clients run Update unchanged. On the
        /// owning client, an active trail needs its trailView, while an inactive one needs a bullet
        /// with an owning player.
        /// </summary>
        private static bool TrailUpdatePrefix(PhotonView ___view, ProjectileHit ___bullet, bool ___active,
            PhotonView ___trailView)
        {
            if (___view == null) return false;
            if (!___view.IsMine) return true;
            return ___active
                ? ___trailView != null
                : ___bullet != null && ___bullet.ownPlayer != null;
        }

        /// <summary>
        /// OnDestroy runs only when the object it will use exists: trailView for an active trail,
        /// trailObject otherwise.
        /// </summary>
        private static bool TrailDestroyPrefix(bool ___active, PhotonView ___trailView, GameObject ___trailObject)
        {
            return ___active ? ___trailView != null : ___trailObject != null;
        }

        // ------------------------------------------------ MADExplodeCooldown

        // After RPC_Explode on the owning client, Update is skipped for 0.5s for that instance.
        private static bool MadCooldown()
        {
            System.Type mp = AccessTools.TypeByName("Redo.MonoBehaviours.MutuallyAssuredDestructionEffect");
            if (mp == null) return false;
            MethodInfo u = AccessTools.Method(mp, "Update");
            MethodInfo e = AccessTools.Method(mp, "RPC_Explode", new System.Type[] { typeof(int) });
            if (u == null || e == null) return false;

            // The postfix on RPC_Explode records the pause, and the prefix on Update enforces it.
            Plugin.Harmony.Patch(e, postfix: H("MadExplodePostfix"));
            Plugin.Harmony.Patch(u, prefix: H("MadUpdatePrefix"));
            return true;
        }

        /// <summary>
        /// Returns immediately when no pauses are recorded. Update is skipped while the current
        /// time is before the recorded end and that end is at most 1s away. Otherwise the entry is
        /// removed and Update runs. Example: an explosion at t=12.0 records 12.5, so Update is
        /// skipped at 12.3 and runs again at 12.5.
        /// </summary>
        private static bool MadUpdatePrefix(MonoBehaviour __instance)
        {
            if (madPausedUntil.Count == 0) return true;
            int id = __instance.GetInstanceID();
            float until;
            if (!madPausedUntil.TryGetValue(id, out until)) return true;
            float now = Time.time;
            if (now < until && until - now <= 1f) return false;
            madPausedUntil.Remove(id);
            return true;
        }

        /// <summary>
        /// Pauses are recorded only online, and only on the client that owns the view. The map is
        /// cleared once it holds more than 64 entries.
        /// </summary>
        private static void MadExplodePostfix(MonoBehaviour __instance)
        {
            if (PhotonNetwork.OfflineMode || __instance == null) return;
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view == null || !view.IsMine) return;
            if (madPausedUntil.Count > 64) madPausedUntil.Clear();
            madPausedUntil[__instance.GetInstanceID()] = Time.time + 0.5f;
        }

        /// <summary>
        /// Maps an effect instance's ID to the Time.time at which its pause ends.
        /// </summary>
        private static readonly Dictionary<int, float> madPausedUntil = new Dictionary<int, float>();

        // ------------------------------------------------- ShotBustBullet owner guard

        // LateUpdate only runs where the bullet's PhotonView is missing or owned locally.
        private static bool ShotBustOwnerDestroy()
        {
            MethodInfo m = ModPatches.Find("RootAdvancedCards.GunEffects.ShotBustBullet", "LateUpdate");
            if (m == null) return false;
            Plugin.Harmony.Patch(m, prefix: H("ShotBustLatePrefix"));
            return true;
        }

        /// <summary>
        /// Returns true when the bullet has no PhotonView or the view is owned locally; copies
        /// owned by other clients skip LateUpdate.
        /// </summary>
        private static bool ShotBustLatePrefix(MonoBehaviour __instance)
        {
            PhotonView view = __instance.GetComponent<PhotonView>();
            return view == null || view.IsMine;
        }

        // ------------------------------------------------ standard hit prefix body

        private static bool StandardHitPrefix(ProjectileHit __0, int __3, ref bool __result)
        {
            // the original prefix runs only when the owner, its data and the view are resolved
            if (__3 != -1 && __0 != null && __0.ownPlayer != null
                && __0.ownPlayer.data != null && PhotonNetwork.GetPhotonView(__3) != null)
                return true;
            // Otherwise the other mod's prefix is skipped, and its bool result is set to true so
            // that the game method it guards still runs. An __3 of -1 counts as no view.
            __result = true;
            return false;
        }
    }
}
