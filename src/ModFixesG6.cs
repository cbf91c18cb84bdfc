/*
 * Installs Harmony patches that guard or change methods in other loaded mods. Each target is found
 * by type and member name through reflection, and the patch is skipped when the target is absent
 * or shaped differently. Install runs the installers in turn, each inside Try, and a successful
 * installer adds a tag to ModPatches.Active. The patches are prefixes that skip a method or set
 * its result, finalizers that drop exceptions, and transpilers that rewrite IL patterns and add
 * their hit counts to static counters. State shared across calls includes those counters, the
 * warned set, cached getter delegates emitted as dynamic methods, and per-instance
 * ConditionalWeakTables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using InControl;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Overdrive {
internal static class ModFixesG6 {
    /// <summary>
    /// Does nothing when the ModFixes setting is off. The map collider cache is not wrapped in Try
    /// because it catches errors per target itself. HdcPierceGuard and HdcPierceIgnoreBlock both
    /// patch the same HDC method: one adds a gating prefix and the other a transpiler.
    /// </summary>
    internal static void Install() {
        if (!Settings.ModFixes.Value) return;
        InstallMapColliderCache();
        Try("KoalasWrath", InstallKoalasDeath);
        Try("BscCameraDamage", InstallBscCamera);
        Try("BscExplodeBlock", InstallBscExplodeBlock);
        Try("GecLoadCard", InstallGecLoadCard);
        Try("ZenithSkip", InstallZenith);
        Try("BscBulletProof", InstallBscHitSurface);
        Try("HdcPierceGuard", InstallHdcPierceGuard);
        Try("HdcPierceIgnoreBlock", InstallHdcPierceIgnoreBlock);
        Try("HdcArmorPlates", InstallHdcArmorPlates);
        Try("WwcBleedSync", InstallWwcBleed);
        Try("PceSuperJump", InstallPceSuperJump);
        Try("WwcBulletJump", InstallWwcBulletJump);
        Try("ChargeAimGuard", InstallChargeAimGuard);
        Try("TspAfterDamage", InstallTspAfterDamage);
        Try("TspFullHp", InstallTspFullHp);
        Try("InfinityTimer", InstallInfinityTimer);
        Try("InfinityGauntlet", InstallInfinityGauntlet);
        Try("UiSizeGuard", InstallUiSizeGuard);
        Try("UiFocusGuard", InstallUiFocusGuard);
        Try("FlySwatter", InstallFlySwatter);
        Try("CyberSetFont", InstallCyberSetFont);
        Try("PachyOnDestroy", InstallPachyOnDestroy);
    }

    /// <summary>
    /// Any exception from an installer is logged with its name and message, and the next installer
    /// still runs. Try does not undo patches an installer applied before it threw; InstallWwcBleed
    /// rolls back its own.
    /// </summary>
    private static void Try(string name, Action install) {
        try {
            install();
        } catch (Exception e) {
            Plugin.Log.LogWarning("[ModFixesG6] " + name + " skipped: " + e.Message);
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a message already seen, so each distinct text is logged only
    /// once per process. Messages that embed a method name warn separately for each method.
    /// </summary>
    private static void WarnOnce(string msg) {
        if (warned.Add(msg)) Plugin.Log.LogWarning("[ModFixesG6] " + msg);
    }

    /// <summary>
    /// Points Harmony at a static method of this class by exact name; callers pass nameof so a
    /// rename cannot silently break the lookup.
    /// </summary>
    private static HarmonyMethod H(string name) {
        return new HarmonyMethod(typeof(ModFixesG6), name);
    }

    /// <summary>
    /// Returns null when the type cannot be resolved or the method is not declared on that type
    /// itself, since inherited methods are not searched.
    /// </summary>
    private static MethodInfo Declared(string typeName, string method) {
        Type t = AccessTools.TypeByName(typeName);
        return t == null ? null : AccessTools.DeclaredMethod(t, method);
    }

    /// <summary>
    /// Compiles a Func&lt;object,T&gt; that reads an instance field or, if there is none, an
    /// instance property getter with this name. The dynamic method is created with skipVisibility
    /// true, so private members can be read. It returns null when the owner is null, the member is
    /// missing or static, the declaring type is a struct, or the member's type is not assignable to
    /// T.
    /// </summary>
    private static Func<object, T> InstanceGetter<T>(Type owner, string name) {
        if (owner == null) return null;
        FieldInfo field = AccessTools.Field(owner, name);
        MethodInfo getter = null;
        Type valueType;
        Type declaring;
        // A static field with this name is ignored, and the lookup falls through to a property
        // with the same name.
        if (field != null && !field.IsStatic) {
            valueType = field.FieldType;
            declaring = field.DeclaringType;
        } else {
            field = null;
            PropertyInfo prop = AccessTools.Property(owner, name);
            getter = prop != null ? prop.GetGetMethod(true) : null;
            if (getter == null || getter.IsStatic) return null;
            valueType = getter.ReturnType;
            declaring = getter.DeclaringType;
        }
        // Struct owners are rejected because the emitted IL casts the argument with castclass and
        // then reads through a reference, which does not work on a boxed value type.
        if (declaring == null || declaring.IsValueType || !typeof(T).IsAssignableFrom(valueType)) return null;
        DynamicMethod dm = new DynamicMethod("Overdrive_G6_get_" + name, typeof(T),
            new Type[] { typeof(object) }, typeof(ModFixesG6).Module, true);
        ILGenerator il = dm.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // Throws InvalidCastException at call time if the delegate receives an object of another
        // type.
        il.Emit(OpCodes.Castclass, declaring);
        if (field != null) {
            il.Emit(OpCodes.Ldfld, field);
        } else {
            il.Emit(OpCodes.Callvirt, getter);
        }
        // Boxes only when a value-type member is read into a reference T. For example, an int
        // field read as object gets a box, while an int field read as int returns the raw value.
        if (valueType.IsValueType && !typeof(T).IsValueType) il.Emit(OpCodes.Box, valueType);
        il.Emit(OpCodes.Ret);
        return (Func<object, T>)dm.CreateDelegate(typeof(Func<object, T>));
    }

    /// <summary>
    /// Requires a static field whose type is exactly T; no conversion or boxing is emitted, so a
    /// mismatch yields null.
    /// </summary>
    private static Func<T> StaticGetter<T>(Type owner, string name) {
        FieldInfo field = owner == null ? null : AccessTools.Field(owner, name);
        if (field == null || !field.IsStatic || field.FieldType != typeof(T)) return null;
        DynamicMethod dm = new DynamicMethod("Overdrive_G6_sget_" + name, typeof(T),
            Type.EmptyTypes, typeof(ModFixesG6).Module, true);
        ILGenerator il = dm.GetILGenerator();
        il.Emit(OpCodes.Ldsfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<T>)dm.CreateDelegate(typeof(Func<T>));
    }

    /// <summary>
    /// Copies the labels and exception-block markers of the instruction being replaced onto the new
    /// one. Branches that targeted the old instruction and try/catch boundaries then still land on
    /// the right place.
    /// </summary>
    private static CodeInstruction WithLabelsOf(CodeInstruction fresh, CodeInstruction old) {
        fresh.labels.AddRange(old.labels);
        fresh.blocks.AddRange(old.blocks);
        return fresh;
    }

    /// <summary>
    /// Harmony gives local-variable operands either as a LocalBuilder or as a raw integer of
    /// varying width; anything else yields -1.
    /// </summary>
    private static int OperandLocal(object o) {
        LocalVariableInfo lv = o as LocalVariableInfo;
        if (lv != null) return lv.LocalIndex;
        if (o is byte) return (byte)o;
        if (o is sbyte) return (sbyte)o;
        if (o is short) return (short)o;
        if (o is ushort) return (ushort)o;
        if (o is int) return (int)o;
        return -1;
    }

    /// <summary>
    /// Returns the local index a store instruction writes, or -1 when the instruction is not a
    /// local store.
    /// </summary>
    private static int StlocIndex(CodeInstruction ci) {
        OpCode op = ci.opcode;
        if (op == OpCodes.Stloc_0) return 0;
        if (op == OpCodes.Stloc_1) return 1;
        if (op == OpCodes.Stloc_2) return 2;
        if (op == OpCodes.Stloc_3) return 3;
        if (op == OpCodes.Stloc_S || op == OpCodes.Stloc) return OperandLocal(ci.operand);
        return -1;
    }

    /// <summary>
    /// Mirror of StlocIndex for loads: returns the local index read, or -1.
    /// </summary>
    private static int LdlocIndex(CodeInstruction ci) {
        OpCode op = ci.opcode;
        if (op == OpCodes.Ldloc_0) return 0;
        if (op == OpCodes.Ldloc_1) return 1;
        if (op == OpCodes.Ldloc_2) return 2;
        if (op == OpCodes.Ldloc_3) return 3;
        if (op == OpCodes.Ldloc_S || op == OpCodes.Ldloc) return OperandLocal(ci.operand);
        return -1;
    }

    /// <summary>
    /// Builds a load of the same local a given store writes. Indices 0 to 3 use the short opcodes.
    /// Otherwise the store's operand is reused, with Ldloc_S when the store was Stloc_S and Ldloc
    /// otherwise.
    /// </summary>
    private static CodeInstruction LdlocFor(CodeInstruction store, int index) {
        switch (index) {
            case 0: return new CodeInstruction(OpCodes.Ldloc_0);
            case 1: return new CodeInstruction(OpCodes.Ldloc_1);
            case 2: return new CodeInstruction(OpCodes.Ldloc_2);
            case 3: return new CodeInstruction(OpCodes.Ldloc_3);
            default:
                return new CodeInstruction(store.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, store.operand);
        }
    }

    /// <summary>
    /// Returns null when there is no MapManager, no current map, or the current map has no Map
    /// component; otherwise returns that map's colliders.
    /// </summary>
    public static Collider2D[] MapColliders() {
        MapManager m = MapManager.instance;
        if (m == null || m.currentMap == null) return null;
        Map map = m.currentMap.Map;
        if (map == null) return null;
        return MapCollidersOf(map);
    }

    /// <summary>
    /// The transpiled replacement for GetComponentsInChildren&lt;Collider2D&gt;(). It takes the
    /// same Component off the stack and returns a Collider2D array, so the surrounding IL is
    /// unaffected. The actual lookup is done by MapColliders.Get.
    /// </summary>
    public static Collider2D[] MapCollidersOf(Component map) {
        return Overdrive.MapColliders.Get(map);
    }

    /// <summary>
    /// Running total of swaps across all targets; the installer compares it before and after each
    /// Patch to learn whether that target was rewritten.
    /// </summary>
    private static int colliderSwaps;
    private static readonly HashSet<string> warned = new HashSet<string>();
    /// <summary>
    /// Resolved once when the type initializes and used as the operand of every inserted call.
    /// </summary>
    private static readonly MethodInfo MapCollidersOfMethod =
        AccessTools.Method(typeof(ModFixesG6), nameof(MapCollidersOf));

    /// <summary>
    /// Rows of type full name and method name. A type may appear in several rows with different
    /// methods, and rows whose type or method does not resolve are skipped.
    /// </summary>
    private static readonly string[,] ColliderTargets = {
        { "HDC.Patches.ProjectileHitRPCA_DoHit", "Prefix" },
        { "CardsPlusPlugin.Cards.ProjectileHitPatchRPCA_DoHit", "Prefix" },
        { "WWC.Patches.ProjectileHitPatchRPCA_DoHit", "RunicWardAutoBlock" },
        { "ToggleFriendlyFire.ProjectileHitPatchRPCA_DoHit", "Prefix" },
        { "ToggleFriendlyFire.ProjectileHitPatchHit", "Prefix" },
        { "ModdingUtils.Patches.ProjectileHitPatchRPCA_DoHit", "Postfix" },
        { "ModdingUtils.AIMinion.Patches.ProjectileHitPatchRPCA_DoHit", "Prefix" },
        { "CrimmyCards.Cards.ProjectileHitPatchRPCA_DoHit", "Prefix" },
        { "RSClasses.KaleidoBounce", "FixedUpdate" },
        { "RSClasses.KaleidoBounce", "DoHit" },
        { "RSClasses.MirrorBounce", "FixedUpdate" },
        { "RSClasses.MirrorBounce", "DoHit" },
        { "RSClasses.PrismBounce", "FixedUpdate" },
        { "RSClasses.PrismBounce", "DoHit" }
    };

    /// <summary>
    /// Each target has its own try, so an error on one does not stop the others. Harmony runs the
    /// transpiler during Patch, so the counter can be checked immediately afterwards.
    /// </summary>
    private static void InstallMapColliderCache() {
        int installed = 0;
        for (int i = 0; i < ColliderTargets.GetLength(0); i++) {
            try {
                MethodInfo m = Declared(ColliderTargets[i, 0], ColliderTargets[i, 1]);
                if (m == null) continue;
                int before = colliderSwaps;
                Plugin.Harmony.Patch(m, transpiler: H(nameof(SwapMapColliders)));
                if (colliderSwaps > before) installed++;
            } catch (Exception e) {
                Plugin.Log.LogWarning("[ModFixesG6] MapColliderCache on " + ColliderTargets[i, 0] + " skipped: " + e.Message);
            }
        }
        // The tag records how many targets were rewritten; for example, three rewritten methods
        // give G6.MapColliderCache(3).
        if (installed > 0) ModPatches.Active.Add("G6.MapColliderCache(" + installed + ")");
    }

    /// <summary>
    /// The opcode is not checked: any instruction whose operand is a method named get_Map or a
    /// field named Map counts as loading the map.
    /// </summary>
    private static bool LoadsMap(CodeInstruction ci) {
        MethodInfo g = ci.operand as MethodInfo;
        if (g != null) return g.Name == "get_Map";
        FieldInfo f = ci.operand as FieldInfo;
        return f != null && f.Name == "Map";
    }

    /// <summary>
    /// Finds parameterless calls to Component.GetComponentsInChildren&lt;Collider2D&gt; whose
    /// receiver is pushed by the instruction just before the call and comes from a Map load. Each
    /// such call becomes a static call to MapCollidersOf. The loop starts at 1 because it looks
    /// back one instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapMapColliders(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        int swaps = 0;
        for (int i = 1; i < list.Count; i++) {
            CodeInstruction ci = list[i];
            if (ci.opcode != OpCodes.Callvirt && ci.opcode != OpCodes.Call) continue;
            MethodInfo get = ci.operand as MethodInfo;
            if (get == null || get.Name != "GetComponentsInChildren") continue;
            if (!get.IsGenericMethod || get.DeclaringType != typeof(Component)) continue;
            // Overloads with an includeInactive argument are left alone, because the replacement
            // takes only the component.
            if (get.GetParameters().Length != 0) continue;
            if (get.GetGenericArguments()[0] != typeof(Collider2D)) continue;
            if (!LoadsMap(list[i - 1])) continue;
            // Call rather than Callvirt because the replacement is static, and the replaced call's
            // labels are moved onto it.
            list[i] = WithLabelsOf(new CodeInstruction(OpCodes.Call, MapCollidersOfMethod), ci);
            swaps++;
        }
        // When nothing matches, the method is returned as it was and the counter is not changed,
        // so the installer does not count this target.
        if (swaps == 0) {
            WarnOnce("MapColliderCache: pattern not found in " + (original != null ? original.DeclaringType + "." + original.Name : "?") + ", left unchanged");
            return list;
        }
        colliderSwaps += swaps;
        return list;
    }

    /// <summary>
    /// Per-instance state: Acc holds damage accumulated but not yet dealt, and Timer holds seconds
    /// since the last damage tick.
    /// </summary>
    private sealed class KfcState {
        public float Acc;
        public float Timer;
    }

    /// <summary>
    /// Keyed weakly by the mod's component, so an entry goes away with its component and needs no
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<object, KfcState> kfcStates = new ConditionalWeakTable<object, KfcState>();
    private static Func<object, Player> kfcPlayer;

    /// <summary>
    /// The patch is only applied when both Update and a getter for its player field exist.
    /// </summary>
    private static void InstallKoalasDeath() {
        Type t = AccessTools.TypeByName("KFC.MonoBehaviors.KoalasDeath");
        if (t == null) return;
        MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
        kfcPlayer = InstanceGetter<Player>(t, "player");
        if (update == null || kfcPlayer == null) return;
        Plugin.Harmony.Patch(update, prefix: H(nameof(KoalasDeathUpdate)));
        ModPatches.Active.Add("G6.KoalasWrathOwnerOnly");
    }

    // Owner-only.
    private static bool KoalasDeathUpdate(object __instance) {
        // Replaces the mod's Update on every client, because it always returns false. Only the
        // client whose view IsMine accumulates and deals damage.
        Player p = kfcPlayer(__instance);
        if ((object)p == null) return false;
        CharacterData d = p.data;
        if ((object)d == null || d.view == null || !d.view.IsMine) return false;
        KfcState s = kfcStates.GetValue(__instance, delegate { return new KfcState(); });
        // Resets both counters while the player is dead, not playing or not simulated, so damage
        // built up earlier is never dealt after such a pause.
        if (d.dead || !d.isPlaying || d.playerVel == null || !d.playerVel.simulated) {
            s.Acc = 0f;
            s.Timer = 0f;
            return false;
        }
        float dt = TimeHandler.deltaTime;
        bool blocking = d.block != null && d.block.IsBlocking();
        // Adds 15% of max health per second while not blocking. With maxHealth 100, each 0.25 s
        // adds 100 × 0.15 × 0.25 = 3.75.
        if (!blocking) s.Acc += d.maxHealth * 0.15f * dt;
        s.Timer += dt;
        // While blocking, Acc stops growing but is kept, and Timer keeps running. The held amount
        // is therefore dealt on the first frame without blocking once 0.25 s have passed.
        if (s.Timer >= 0.25f && !blocking && s.Acc > 0f && d.healthHandler != null) {
            float amount = s.Acc;
            s.Acc = 0f;
            s.Timer = 0f;
            // The accumulated amount becomes the magnitude of an upward damage vector.
            d.healthHandler.CallTakeDamage(Vector2.up * amount, Vector2.zero, null, null, true);
        }
        return false;
    }

    // Boosts added by the camera animation, taken off again before Update
    // records originDamage.
    private sealed class FloatBox { public float V; }
    /// <summary>
    /// Per Gun, the camera boost recorded by CamBoostAdded that CamUpdate has not yet subtracted.
    /// </summary>
    private static readonly ConditionalWeakTable<Gun, FloatBox> camBoosts = new ConditionalWeakTable<Gun, FloatBox>();

    /// <summary>
    /// CamUpdate receives originDamage, _gun and hasEnable through Harmony's triple-underscore
    /// injection, so all three fields are checked for existence and type before anything is
    /// patched.
    /// </summary>
    private static void InstallBscCamera() {
        Type t = AccessTools.TypeByName("BossSlothsCards.MonoBehaviours.GetCamera_Mono");
        if (t == null) return;
        MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
        MethodInfo add = AccessTools.DeclaredMethod(t, "RPCA_doCircleAnimation");
        if (update == null || add == null) return;
        FieldInfo origField = AccessTools.Field(t, "originDamage");
        FieldInfo gunField = AccessTools.Field(t, "_gun");
        FieldInfo enableField = AccessTools.Field(t, "hasEnable");
        if (origField == null || origField.FieldType != typeof(float)
            || gunField == null || gunField.FieldType != typeof(Gun)
            || enableField == null || enableField.FieldType != typeof(bool)) {
            return;
        }
        Plugin.Harmony.Patch(add, postfix: H(nameof(CamBoostAdded)));
        Plugin.Harmony.Patch(update, prefix: H(nameof(CamUpdate)));
        ModPatches.Active.Add("G6.BscCameraKeepsDamage");
    }

    /// <summary>
    /// Postfix on RPCA_doCircleAnimation whose parameter names must match the original's. It looks
    /// up the player by ID, then the gun it holds, and adds 45% of _origDamage to that gun's
    /// pending boost. Repeated calls add up; for example, _origDamage 50 records 22.5 each time.
    /// </summary>
    private static void CamBoostAdded(int playerID, float _origDamage) {
        PlayerManager pm = PlayerManager.instance;
        if (pm == null) return;
        Player p = pm.GetPlayerWithID(playerID);
        if (p == null) return;
        Holding h = p.GetComponent<Holding>();
        if (h == null || h.holdable == null) return;
        Gun g = h.holdable.GetComponent<Gun>();
        if (g == null) return;
        FloatBox b = camBoosts.GetValue(g, delegate { return new FloatBox(); });
        b.V += _origDamage * 0.45f;
    }

    /// <summary>
    /// Prefix that lets Update run but first overwrites originDamage whenever hasEnable is false.
    /// It uses the gun's current damage minus any pending boost, then clears the boost. For
    /// example, damage 72.5 with 22.5 pending gives originDamage 50.
    /// </summary>
    private static void CamUpdate(bool ___hasEnable, Gun ____gun, ref float ___originDamage) {
        if (___hasEnable || (object)____gun == null) return;
        float back = 0f;
        FloatBox b;
        if (camBoosts.TryGetValue(____gun, out b) && b.V != 0f) {
            back = b.V;
            b.V = 0f;
        }
        ___originDamage = ____gun.damage - back;
    }

    private static void InstallBscExplodeBlock() {
        MethodInfo m = Declared("BossSlothsCards.MonoBehaviours.ExplosionMap", "RPCA_ExplodeBlock");
        if (m == null) return;
        ParameterInfo[] ps = m.GetParameters();
        // The prefix rebinds the argument as ref int index, so the target must take exactly one
        // int named index.
        if (ps.Length != 1 || ps[0].ParameterType != typeof(int) || ps[0].Name != "index") return;
        Plugin.Harmony.Patch(m, prefix: H(nameof(ExplodeBlockIndex)));
        ModPatches.Active.Add("G6.BscExplodeBlockIndex");
    }

    // Same children, same order, every client, so no RPC content changes.
    private static bool ExplodeCandidate(GameObject go) {
        // A candidate is an active object with a SpriteRenderer whose name does not contain Color,
        // Lines or Grid.
        if (!go.activeInHierarchy || !go.GetComponent<SpriteRenderer>()) return false;
        string n = go.name;
        return !n.Contains("Color") && !n.Contains("Lines") && !n.Contains("Grid");
    }

    /// <summary>
    /// Counts candidates under the first root of the scene at index 1. An in-range index passes
    /// unchanged, an out-of-range index is wrapped modulo the count, and a count of zero skips the
    /// original. With 5 candidates, index 7 becomes 2 and index -3 becomes ((-3 % 5) + 5) % 5 = 2.
    /// </summary>
    private static bool ExplodeBlockIndex(ref int index) {
        try {
            // With fewer than two scenes loaded, or when the scene or its roots are unusable, the
            // original runs with the index untouched.
            if (SceneManager.sceneCount < 2) return true;
            Scene sc = SceneManager.GetSceneAt(1);
            if (!sc.IsValid()) return true;
            GameObject[] roots = sc.GetRootGameObjects();
            if (roots == null || roots.Length == 0) return true;
            // Passing false skips inactive renderers, and ExplodeCandidate also checks
            // activeInHierarchy.
            SpriteRenderer[] srs = roots[0].GetComponentsInChildren<SpriteRenderer>(false);
            if (srs == null) return true;
            int n = 0;
            for (int i = 0; i < srs.Length; i++) {
                if (ExplodeCandidate(srs[i].gameObject)) n++;
            }
            if (index >= 0 && index < n) return true;
            if (n == 0) return false;
            index = ((index % n) + n) % n;
            return true;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Static field of the target class, read through reflection inside the finalizer.
    /// </summary>
    private static FieldInfo gecNoPick;

    private static void InstallGecLoadCard() {
        Type t = AccessTools.TypeByName("GameEnhancementCards.Util.CardController");
        if (t == null) return;
        MethodInfo load = null;
        // Looks at the declared static methods named LoadCard and keeps one with three parameters,
        // customCard of type CustomCard first and manipulation of type bool third. If several
        // match, the last one found wins.
        MethodInfo[] methods = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        for (int i = 0; i < methods.Length; i++) {
            MethodInfo m = methods[i];
            if (m.Name != "LoadCard") continue;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 3 && ps[0].Name == "customCard" && ps[0].ParameterType == typeof(CustomCard)
                && ps[2].Name == "manipulation" && ps[2].ParameterType == typeof(bool)) {
                load = m;
            }
        }
        gecNoPick = AccessTools.Field(t, "NoPickCategories");
        if (load == null || gecNoPick == null || !gecNoPick.IsStatic) return;
        Plugin.Harmony.Patch(load, finalizer: H(nameof(GecLoadCardFinalizer)));
        ModPatches.Active.Add("G6.GecLoadCard");
    }

    /// <summary>
    /// On an exception with manipulation true, sets the card's categories to a fresh array copied
    /// from NoPickCategories. It returns null in every case, so the exception is dropped even when
    /// the reset fails or does not apply.
    /// </summary>
    private static Exception GecLoadCardFinalizer(Exception __exception, CustomCard customCard, bool manipulation) {
        if (__exception == null) return null;
        try {
            if (manipulation && customCard != null && customCard.cardInfo != null) {
                IEnumerable<CardCategory> keep = gecNoPick.GetValue(null) as IEnumerable<CardCategory>;
                if (keep != null) {
                    customCard.cardInfo.categories = new List<CardCategory>(keep).ToArray();
                }
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Getters for ToggleFriendlyFire's static switches, read on every hit instead of through
    /// reflection.
    /// </summary>
    private static Func<bool> zffFriendly;
    private static Func<bool> zffSelf;
    private static Func<bool> zffHitFx;

    private static void InstallZenith() {
        Type t = AccessTools.TypeByName("ToggleFriendlyFire.ToggleFriendlyFire");
        if (t == null) return;
        zffFriendly = StaticGetter<bool>(t, "disableFriendlyFire");
        zffSelf = StaticGetter<bool>(t, "disableSelfDamage");
        zffHitFx = StaticGetter<bool>(t, "disableHitEffects");
        // All three getters must exist; after that, each of the two prefixes is installed
        // independently when its target returns bool.
        if (zffFriendly == null || zffSelf == null || zffHitFx == null) return;
        MethodInfo doHit = Declared("ToggleFriendlyFire.ProjectileHitPatchRPCA_DoHit", "Prefix");
        MethodInfo hit = Declared("ToggleFriendlyFire.ProjectileHitPatchHit", "Prefix");
        if (doHit != null && doHit.ReturnType == typeof(bool)) {
            Plugin.Harmony.Patch(doHit, prefix: H(nameof(ZenithDoHitSkip)));
            ModPatches.Active.Add("G6.ZenithDoHitSkip");
        }
        if (hit != null && hit.ReturnType == typeof(bool)) {
            Plugin.Harmony.Patch(hit, prefix: H(nameof(ZenithHitGuard)));
            ModPatches.Active.Add("G6.ZenithHitGuard");
        }
    }

    /// <summary>
    /// Skips the mod's DoHit prefix and reports true when hit effects are disabled, or when neither
    /// friendly fire nor self damage is disabled. The mod's prefix runs only when hit effects are
    /// on and at least one of the two is disabled.
    /// </summary>
    private static bool ZenithDoHitSkip(ref bool __result) {
        if (zffHitFx() || (!zffFriendly() && !zffSelf())) {
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the mod's Hit prefix only when hit effects are disabled, friendly fire or self damage
    /// is disabled, and the projectile (the first argument) has an owner. Every other case reports
    /// true and skips it.
    /// </summary>
    private static bool ZenithHitGuard(ProjectileHit __0, ref bool __result) {
        if (zffHitFx() && (zffFriendly() || zffSelf()) && (object)__0 != null && (object)__0.ownPlayer != null) {
            return true;
        }
        __result = true;
        return false;
    }

    private static void InstallBscHitSurface() {
        MethodInfo m = Declared("BossSlothsCards.Patches.ProjectileCollisionPatch", "hitSurface");
        if (m == null || m.ReturnType != typeof(bool)) return;
        ParameterInfo[] ps = m.GetParameters();
        // The prefix binds the first argument as ProjectileCollision and also the parameter named
        // projectile, so shorter signatures are rejected.
        if (ps.Length < 3 || ps[0].ParameterType != typeof(ProjectileCollision)) return;
        Plugin.Harmony.Patch(m, prefix: H(nameof(BscHitSurfaceGuard)));
        ModPatches.Active.Add("G6.BscHitSurfaceGuard");
    }

    /// <summary>
    /// Exact, case-sensitive match on cardName; a null card list counts as not having the card.
    /// </summary>
    private static bool HasCardNamed(CharacterData d, string cardName) {
        List<CardInfo> cards = d.currentCards;
        if (cards == null) return false;
        for (int i = 0; i < cards.Count; i++) {
            CardInfo c = cards[i];
            if ((object)c != null && c.cardName == cardName) return true;
        }
        return false;
    }

    /// <summary>
    /// The mod's hitSurface runs only when the shooter of this collision owns the card named
    /// BulletProof bullets. The other object must also carry ProjectileHit and MoveTransform and
    /// have an owner with data. Otherwise it reports true and is skipped.
    /// </summary>
    private static bool BscHitSurfaceGuard(ProjectileCollision __0, GameObject projectile, ref bool __result) {
        ProjectileHit shooter = __0 != null ? __0.GetComponentInParent<ProjectileHit>() : null;
        if (shooter == null || (object)shooter.ownPlayer == null || (object)shooter.ownPlayer.data == null
            || !HasCardNamed(shooter.ownPlayer.data, "BulletProof bullets")) {
            __result = true;
            return false;
        }
        if (projectile == null || projectile.GetComponent<ProjectileHit>() == null
            || projectile.GetComponent<MoveTransform>() == null) {
            __result = true;
            return false;
        }
        ProjectileHit owner = projectile.GetComponentInParent<ProjectileHit>();
        if (owner == null || (object)owner.ownPlayer == null || (object)owner.ownPlayer.data == null) {
            __result = true;
            return false;
        }
        return true;
    }

    private static void InstallHdcPierceGuard() {
        MethodInfo m = Declared("HDC.Patches.BlockPierce", "Prefix");
        if (m == null) return;
        // Chooses the variant that also writes __result when the target prefix returns bool.
        Plugin.Harmony.Patch(m, prefix: H(m.ReturnType == typeof(bool) ? nameof(HdcPierceGuardResult) : nameof(HdcPierceGuard)));
        ModPatches.Active.Add("G6.HdcPierceGuard");
    }

    // A skipped bool prefix reports true, so the game's own method still runs.
    private static bool HdcPierceGuardResult(GameObject projectile, ref bool __result) {
        __result = true;
        // Both variants share the same null checks.
        return HdcPierceGuard(projectile);
    }

    /// <summary>
    /// True only when the projectile has a ProjectileHit whose owner, owner data and stats are all
    /// present; false skips the mod's prefix.
    /// </summary>
    private static bool HdcPierceGuard(GameObject projectile) {
        if (projectile == null) return false;
        ProjectileHit ph = projectile.GetComponent<ProjectileHit>();
        return ph != null && (object)ph.ownPlayer != null && (object)ph.ownPlayer.data != null && (object)ph.ownPlayer.data.stats != null;
    }

    private static int pierceSwaps;

    /// <summary>
    /// Patches the same method that HdcPierceGuard gates; the tag is added only if the transpiler
    /// actually flipped a call.
    /// </summary>
    private static void InstallHdcPierceIgnoreBlock() {
        MethodInfo m = Declared("HDC.Patches.BlockPierce", "Prefix");
        if (m == null) return;
        Plugin.Harmony.Patch(m, transpiler: H(nameof(PierceIgnoreBlock)));
        if (pierceSwaps > 0) ModPatches.Active.Add("G6.HdcPierceIgnoreBlock");
    }

    /// <summary>
    /// Finds calls to a Damagable TakeDamage overload with seven parameters, a Color third and a
    /// bool named ignoreBlock seventh. When the instruction just before such a call pushes literal
    /// 0, it is changed to push 1, so that call ignores block.
    /// </summary>
    private static IEnumerable<CodeInstruction> PierceIgnoreBlock(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        int swaps = 0;
        for (int i = 1; i < list.Count; i++) {
            CodeInstruction ci = list[i];
            if (ci.opcode != OpCodes.Callvirt && ci.opcode != OpCodes.Call) continue;
            MethodInfo m = ci.operand as MethodInfo;
            if (m == null || m.Name != "TakeDamage" || !typeof(Damagable).IsAssignableFrom(m.DeclaringType)) continue;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 7) continue;
            if (ps[2].ParameterType != typeof(Color)) continue;
            if (ps[6].ParameterType != typeof(bool) || ps[6].Name != "ignoreBlock") continue;
            // Only a literal Ldc_I4_0 directly before the call matches; false pushed any other way
            // is left alone.
            if (list[i - 1].opcode != OpCodes.Ldc_I4_0) continue;
            list[i - 1] = WithLabelsOf(new CodeInstruction(OpCodes.Ldc_I4_1), list[i - 1]);
            swaps++;
        }
        if (swaps == 0) {
            WarnOnce("HdcPierceIgnoreBlock: pattern not found, left unchanged");
            return list;
        }
        pierceSwaps += swaps;
        return list;
    }

    private static int armorSwaps;

    private static void InstallHdcArmorPlates() {
        MethodInfo m = Declared("HDC.Patches.ProjectileHitRPCA_DoHit", "Prefix");
        if (m == null) return;
        Plugin.Harmony.Patch(m, transpiler: H(nameof(ArmorPlatesExponent)));
        if (armorSwaps > 0) ModPatches.Active.Add("G6.HdcArmorPlates");
    }

    /// <summary>
    /// Three searches run in order. The first ldfld of an int armorPlates stored straight into a
    /// local gives plateStore. The first ldsfld of ArmorPlates.redPerPlate gives redAt. The first
    /// local load after redAt, before any Mathf.Pow call, gives exponentLoad. That load is then
    /// redirected to the plates local; for example, ldloc.3 becomes a load of local 5 when the
    /// plates were stored in local 5.
    /// </summary>
    private static IEnumerable<CodeInstruction> ArmorPlatesExponent(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        int plateStore = -1;
        for (int i = 0; i + 1 < list.Count; i++) {
            FieldInfo f = list[i].operand as FieldInfo;
            if (list[i].opcode == OpCodes.Ldfld && f != null && f.Name == "armorPlates" && f.FieldType == typeof(int)
                && StlocIndex(list[i + 1]) >= 0) {
                plateStore = i + 1;
                break;
            }
        }
        int redAt = -1;
        for (int i = 0; i < list.Count; i++) {
            FieldInfo f = list[i].operand as FieldInfo;
            if (list[i].opcode == OpCodes.Ldsfld && f != null && f.Name == "redPerPlate"
                && f.DeclaringType != null && f.DeclaringType.Name == "ArmorPlates") {
                redAt = i;
                break;
            }
        }
        int exponentLoad = -1;
        // redAt must come after the plates store, otherwise no exponent search happens and the
        // method stays unchanged.
        if (plateStore >= 0 && redAt > plateStore) {
            for (int i = redAt + 1; i < list.Count; i++) {
                MethodInfo m = list[i].operand as MethodInfo;
                // Reaching Pow with no local load in between means there is no exponent to
                // replace.
                if (m != null && m.DeclaringType == typeof(Mathf) && m.Name == "Pow") break;
                if (LdlocIndex(list[i]) >= 0) { exponentLoad = i; break; }
            }
        }
        int local = plateStore >= 0 ? StlocIndex(list[plateStore]) : -1;
        if (exponentLoad < 0 || local < 0) {
            WarnOnce("HdcArmorPlates: pattern not found, left unchanged");
            return list;
        }
        // If the exponent already reads the plates local, nothing is changed and armorSwaps is not
        // incremented, so the tag is not added.
        if (LdlocIndex(list[exponentLoad]) == local) return list;
        list[exponentLoad] = WithLabelsOf(LdlocFor(list[plateStore], local), list[exponentLoad]);
        armorSwaps++;
        return list;
    }

    private static Func<CharacterStatModifiers, float> wwcBleed;
    private static MethodInfo wwcBleedPostfix;

    /// <summary>
    /// Disables WWC's BleedEffect patch and applies bleed from a postfix on
    /// HealthHandler.RPCA_SendTakeDamage instead. The Bleed value is read by an emitted getter that
    /// calls GetAdditionalData(stats) and loads its Bleed field. The return type must be a
    /// reference type because the field is loaded from the returned object.
    /// </summary>
    private static void InstallWwcBleed() {
        MethodInfo skip = Declared("WWC.Patches.HealthHandler_Patch", "BleedEffect");
        Type extension = AccessTools.TypeByName("WWC.Extensions.CharacterStatModifiersExtension");
        MethodInfo getData = extension == null ? null
            : AccessTools.Method(extension, "GetAdditionalData", new Type[] { typeof(CharacterStatModifiers) });
        MethodInfo sync = AccessTools.Method(typeof(HealthHandler), "RPCA_SendTakeDamage");
        if (skip == null || getData == null || sync == null || getData.ReturnType.IsValueType) return;
        FieldInfo bleedField = AccessTools.Field(getData.ReturnType, "Bleed");
        if (bleedField == null || bleedField.IsStatic || bleedField.FieldType != typeof(float)) return;
        ParameterInfo[] ps = sync.GetParameters();
        // The postfix binds damage, position and playerID by name, so those names are checked
        // first.
        if (ps.Length != 4 || ps[0].Name != "damage" || ps[1].Name != "position" || ps[3].Name != "playerID") return;
        DynamicMethod getter = new DynamicMethod("Overdrive_G6_wwcBleed", typeof(float),
            new Type[] { typeof(CharacterStatModifiers) }, typeof(ModFixesG6).Module, true);
        ILGenerator il = getter.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, getData);
        il.Emit(OpCodes.Ldfld, bleedField);
        il.Emit(OpCodes.Ret);
        wwcBleed = (Func<CharacterStatModifiers, float>)getter.CreateDelegate(typeof(Func<CharacterStatModifiers, float>));
        wwcBleedPostfix = AccessTools.Method(typeof(ModFixesG6), nameof(BleedOnAllClients));
        Plugin.Harmony.Patch(sync, postfix: new HarmonyMethod(wwcBleedPostfix));
        // The postfix goes in first. If disabling BleedEffect then fails, the postfix is removed
        // and the error rethrown, leaving neither patch in place and letting Try log the failure.
        try {
            Plugin.Harmony.Patch(skip, prefix: H(nameof(SkipVoid)));
        } catch {
            Plugin.Harmony.Unpatch(sync, wwcBleedPostfix);
            throw;
        }
        ModPatches.Active.Add("G6.WwcBleedSync");
    }

    /// <summary>
    /// Prefix that always skips the method it is applied to.
    /// </summary>
    private static bool SkipVoid() { return false; }

    /// <summary>
    /// Adds damage over time scaled by the victim's Bleed stat after each RPCA_SendTakeDamage call.
    /// For example, damage (0,10) with Bleed 0.5 gives a vector of (0,5) and a first timing
    /// argument of 2.875 + 0.5/4 = 3.0. The attacker is null when there is no PlayerManager or the
    /// ID is unknown.
    /// </summary>
    private static void BleedOnAllClients(HealthHandler __instance, Vector2 damage, Vector2 position, int playerID, Player ___player) {
        if ((object)___player == null || damage == Vector2.zero) return;
        CharacterData d = ___player.data;
        if ((object)d == null || d.dead || d.playerVel == null || !d.playerVel.simulated || (object)d.stats == null) return;
        float bleed = wwcBleed(d.stats);
        // The negated comparison also rejects NaN, not just zero and negatives.
        if (!(bleed > 0f)) return;
        Player attacker = PlayerManager.instance != null ? PlayerManager.instance.GetPlayerWithID(playerID) : null;
        __instance.TakeDamageOverTime(damage * bleed, position, 2.875f + bleed / 4f, 0.25f, Color.red, null, attacker, true);
    }

    private static Func<object, CharacterData> pceData;

    private static void InstallPceSuperJump() {
        Type t = AccessTools.TypeByName("PCE.MonoBehaviours.SuperJumpEffect");
        MethodInfo update = t == null ? null : AccessTools.DeclaredMethod(t, "OnUpdate");
        pceData = InstanceGetter<CharacterData>(t, "data");
        if (update == null || pceData == null) return;
        Plugin.Harmony.Patch(update, prefix: H(nameof(PceNeedsActions)));
        ModPatches.Active.Add("G6.PceSuperJumpGuard");
    }

    /// <summary>
    /// Skips OnUpdate when the effect's data or its playerActions is null.
    /// </summary>
    private static bool PceNeedsActions(object __instance) {
        CharacterData d = pceData(__instance);
        return (object)d != null && d.playerActions != null;
    }

    private static Func<object, CharacterData> wwcJumpData;

    private static void InstallWwcBulletJump() {
        Type t = AccessTools.TypeByName("WWC.MonoBehaviours.BulletJumpEffect");
        MethodInfo update = t == null ? null : AccessTools.DeclaredMethod(t, "OnUpdate");
        wwcJumpData = InstanceGetter<CharacterData>(t, "data");
        if (update == null || wwcJumpData == null) return;
        Plugin.Harmony.Patch(update, prefix: H(nameof(WwcJumpNeedsActions)));
        ModPatches.Active.Add("G6.WwcBulletJumpGuard");
    }

    /// <summary>
    /// Same guard for the bullet-jump effect: OnUpdate runs only with data and playerActions
    /// present.
    /// </summary>
    private static bool WwcJumpNeedsActions(object __instance) {
        CharacterData d = wwcJumpData(__instance);
        return (object)d != null && d.playerActions != null;
    }

    private static void InstallChargeAimGuard() {
        Type t = AccessTools.TypeByName("GunChargePatch.Patches.GeneralInput_Patch");
        if (t == null) return;
        int done = 0;
        // Each name is patched independently, and the tag records how many of the two matched.
        string[] names = { "AimCorrection", "AimCorrectionIn0G" };
        for (int i = 0; i < names.Length; i++) {
            MethodInfo m = AccessTools.DeclaredMethod(t, names[i]);
            if (m == null) continue;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 2 || ps[1].ParameterType != typeof(CharacterData)) continue;
            Plugin.Harmony.Patch(m, prefix: H(nameof(ChargeAimNeedsActions)));
            done++;
        }
        if (done > 0) ModPatches.Active.Add("G6.ChargeAimGuard(" + done + ")");
    }

    /// <summary>
    /// __1 is the second argument of the patched method, checked at install to be CharacterData.
    /// </summary>
    private static bool ChargeAimNeedsActions(CharacterData __1) {
        return (object)__1 != null && __1.playerActions != null;
    }

    private static void InstallTspAfterDamage() {
        MethodInfo m = Declared("TemporaryStatsPatch.StatsAfterDealingDamagePatchUpdate", "Prefix");
        if (m == null || m.ReturnType != typeof(bool)) return;
        ParameterInfo[] ps = m.GetParameters();
        if (ps.Length != 1 || ps[0].ParameterType != typeof(StatsAfterDealingDamage)) return;
        Plugin.Harmony.Patch(m, prefix: H(nameof(TspAfterDamageUnchanged)));
        ModPatches.Active.Add("G6.TspAfterDamageFast");
    }

    // Only when nothing changes, so every other path runs vanilla.
    private static bool TspAfterDamageUnchanged(StatsAfterDealingDamage __0, ref bool __result) {
        // Works out the state the mod's prefix would set. If isOn already matches, it reports
        // false and skips that prefix; as that prefix's result, false also skips the game's own
        // Update. For example, with sinceDealtDamage 1.2 and duration 2, want is true, so an
        // effect already on is skipped.
        if ((object)__0 == null) return true;
        CharacterData d = __0.data;
        if ((object)d == null || (object)d.stats == null) return true;
        bool want = d.stats.sinceDealtDamage < __0.duration;
        if (__0.isOn != want) return true;
        __result = false;
        return false;
    }

    private static void InstallTspFullHp() {
        MethodInfo m = Declared("TemporaryStatsPatch.StatsWhenFullHPPatchUpdate", "Prefix");
        if (m == null || m.ReturnType != typeof(bool)) return;
        ParameterInfo[] ps = m.GetParameters();
        if (ps.Length != 1 || ps[0].ParameterType != typeof(StatsWhenFullHP)) return;
        Plugin.Harmony.Patch(m, prefix: H(nameof(TspFullHpUnchanged)));
        ModPatches.Active.Add("G6.TspFullHpFast");
    }

    private static bool TspFullHpUnchanged(StatsWhenFullHP __0, ref bool __result) {
        if ((object)__0 == null) return true;
        CharacterData d = __0.data;
        if ((object)d == null) return true;
        // Example: health 80, max 100, threshold 0.9 gives 0.8, so want is false. With maxHealth 0
        // the ratio is NaN or infinity, which compares false or true respectively.
        bool want = d.health / d.maxHealth >= __0.healthThreshold;
        if (want != __0.isOn) return true;
        __result = false;
        return false;
    }

    private static void InstallInfinityTimer() {
        MethodInfo update = Declared("infinityStones.InfinityDeathTimer", "Update");
        // The prefix binds the player field by name, so its presence is checked before patching.
        if (update == null || AccessTools.Field(update.DeclaringType, "player") == null) return;
        Plugin.Harmony.Patch(update, prefix: H(nameof(InfinityTimerOwnerOnly)));
        ModPatches.Active.Add("G6.InfinityTimerOwnerOnly");
    }

    /// <summary>
    /// Update runs only on the client whose view IsMine; a missing player, data or view skips it
    /// entirely.
    /// </summary>
    private static bool InfinityTimerOwnerOnly(Player ___player) {
        if ((object)___player == null || (object)___player.data == null || ___player.data.view == null) return false;
        return ___player.data.view.IsMine;
    }

    private static void InstallInfinityGauntlet() {
        Type t = AccessTools.TypeByName("infinityStones.Cards.InfinityStone");
        Type viz = t == null ? null : t.GetNestedType("GauntletVisualEffect", BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo start = viz == null ? null : AccessTools.DeclaredMethod(viz, "Start");
        if (start == null) return;
        // Only NullReferenceException from Start is dropped; any other exception still propagates.
        Plugin.Harmony.Patch(start, finalizer: H(nameof(SwallowNullRef)));
        ModPatches.Active.Add("G6.InfinityGauntletStart");
    }

    /// <summary>
    /// Typed as UnityEngine.Object so that Unity's overloaded null check recognizes destroyed
    /// objects.
    /// </summary>
    private static Func<object, UnityEngine.Object> uiPanel;
    private static Func<object, UnityEngine.Object> uiResizable;
    private static Func<object, RectTransform> uiRect;

    private static void InstallUiSizeGuard() {
        Type panel = AccessTools.TypeByName("UIManager.UI.Layouts.SetSizeParentOnContent");
        Type layoutPanel = AccessTools.TypeByName("UIManager.UI.Layouts.UILayoutPanel");
        Type resizable = AccessTools.TypeByName("UIManager.UI.Layouts.UILayoutResizable");
        MethodInfo lateUpdate = panel == null ? null : AccessTools.DeclaredMethod(panel, "LateUpdate");
        if (lateUpdate == null || layoutPanel == null || resizable == null) return;
        uiPanel = InstanceGetter<UnityEngine.Object>(panel, "UILayoutPanel");
        uiResizable = InstanceGetter<UnityEngine.Object>(layoutPanel, "ResizableModule");
        uiRect = InstanceGetter<RectTransform>(resizable, "rect");
        if (uiPanel == null || uiResizable == null || uiRect == null) return;
        Plugin.Harmony.Patch(lateUpdate, prefix: H(nameof(UiSizeGuard)));
        ModPatches.Active.Add("G6.UiSizeGuard");
    }

    /// <summary>
    /// Runs LateUpdate only when the panel, its resizable module and the module's rect all exist.
    /// When the module or rect is missing, it instead rebuilds this component's layout immediately
    /// and skips LateUpdate.
    /// </summary>
    private static bool UiSizeGuard(object __instance) {
        UnityEngine.Object panel = uiPanel(__instance);
        // The cast to object tests for a true null reference; the later == null uses Unity's
        // check, which is also true for destroyed objects.
        if ((object)panel == null) return false;
        UnityEngine.Object resize = uiResizable(panel);
        // A destroyed panel whose field still holds a live module is skipped without a rebuild.
        if (panel == null && resize != null) return false;
        if (resize == null || uiRect(resize) == null) {
            Component cp = __instance as Component;
            RectTransform rt = cp != null ? cp.transform as RectTransform : null;
            if (rt != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            return false;
        }
        return true;
    }

    private static void InstallUiFocusGuard() {
        MethodInfo m = Declared("UIManager.UIFocusHandler", "Update");
        if (m == null) return;
        Plugin.Harmony.Patch(m, transpiler: H(nameof(UiFocusTranspiler)));
        if (focusSwaps > 0) ModPatches.Active.Add("G6.UiFocusGuard");
    }

    /// <summary>
    /// True when there is no EventSystem or nothing is selected; otherwise reflects whether the
    /// selection is active in the hierarchy.
    /// </summary>
    public static bool SelectedActiveOrNone() {
        EventSystem es = EventSystem.current;
        if (es == null) return true;
        GameObject sel = es.currentSelectedGameObject;
        return sel == null || sel.activeInHierarchy;
    }

    private static bool IsCallTo(CodeInstruction ci, MethodInfo m) {
        if (m == null) return false;
        if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) return false;
        // Matches Call or Callvirt whose operand is exactly this MethodInfo.
        return ci.operand as MethodInfo == m;
    }

    private static int focusSwaps;

    // Replaces EventSystem.current.currentSelectedGameObject.activeInHierarchy
    // with the null-safe SelectedActiveOrNone.
    private static IEnumerable<CodeInstruction> UiFocusTranspiler(IEnumerable<CodeInstruction> instructions) {
        // Each run of the three getter calls becomes a single call to SelectedActiveOrNone. The
        // chain and the replacement both take nothing off the stack and push one bool.
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        MethodInfo current = AccessTools.PropertyGetter(typeof(EventSystem), nameof(EventSystem.current));
        MethodInfo selected = AccessTools.PropertyGetter(typeof(EventSystem), nameof(EventSystem.currentSelectedGameObject));
        MethodInfo active = AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.activeInHierarchy));
        MethodInfo guard = AccessTools.Method(typeof(ModFixesG6), nameof(SelectedActiveOrNone));
        int swaps = 0;
        for (int i = 0; i + 2 < list.Count; i++) {
            if (!IsCallTo(list[i], current)) continue;
            if (!IsCallTo(list[i + 1], selected) || !IsCallTo(list[i + 2], active)) continue;
            // Matches are skipped when the second or third call carries labels or exception
            // blocks, because removing those instructions would leave branches or handlers without
            // a target.
            if (list[i + 1].labels.Count != 0 || list[i + 2].labels.Count != 0) continue;
            if (list[i + 1].blocks.Count != 0 || list[i + 2].blocks.Count != 0) continue;
            list[i] = WithLabelsOf(new CodeInstruction(OpCodes.Call, guard), list[i]);
            // After removal the loop goes on from the instruction that followed the removed pair.
            list.RemoveRange(i + 1, 2);
            swaps++;
        }
        if (swaps == 0) {
            WarnOnce("UiFocusGuard: pattern not found, left unchanged");
            return list;
        }
        focusSwaps += swaps;
        return list;
    }

    private static void InstallFlySwatter() {
        Type t = AccessTools.TypeByName("WWC.MonoBehaviours.FlySwatter_Mono");
        MethodInfo update = t == null ? null : AccessTools.DeclaredMethod(t, "Update");
        if (update == null) return;
        // The prefix binds data and player by name, so both fields must exist with exactly these
        // types.
        FieldInfo dataField = AccessTools.Field(t, "data");
        FieldInfo playerField = AccessTools.Field(t, "player");
        if (dataField == null || dataField.FieldType != typeof(CharacterData)) return;
        if (playerField == null || playerField.FieldType != typeof(Player)) return;
        Plugin.Harmony.Patch(update, prefix: H(nameof(FlySwatterUpdate)));
        ModPatches.Active.Add("G6.FlySwatter");
    }

    /// <summary>
    /// Falls back to the mod's Update when any required reference is missing; otherwise it always
    /// replaces it. Each opposing player whose view is local gets a downward impulse of 20 × the
    /// swatter owner's mass × (deltaTime × 60). That player must be more than 2 units away, within
    /// 60 degrees of straight up, and visible. With mass 1 and deltaTime 1/60 the impulse is 20
    /// downward.
    /// </summary>
    private static bool FlySwatterUpdate(CharacterData ___data, Player ___player) {
        if ((object)___player == null || (object)___data == null || (object)___player.data == null || ___data.playerVel == null) {
            return true;
        }
        if (___player.data.dead || !___data.playerVel.simulated) return false;
        PlayerManager pm = PlayerManager.instance;
        if (pm == null || pm.players == null) return false;
        PlayerVelocity pVel = ___player.data.playerVel;
        if (pVel == null) return false;
        List<Player> players = pm.players;
        Vector3 pos = ___player.transform.position;
        Vector2 p = pos;
        Vector2 drag = Vector2.down * 20f * pVel.mass * (TimeHandler.deltaTime * 60f);
        for (int i = 0; i < players.Count; i++) {
            Player o = players[i];
            if (o == null || (object)o.data == null || o.data.view == null) continue;
            // Only players whose view IsMine are pushed, so each target receives the impulse only
            // from its own client.
            if (!o.data.view.IsMine || o.teamID == ___player.teamID) continue;
            Vector3 to = o.transform.position;
            if (Vector2.Distance(to, pos) <= 2f) continue;
            // The angle is measured between world up and the direction from this player to the
            // other, so only players above within a 120-degree cone qualify.
            if (Vector2.Angle(Vector2.up, (to - pos).normalized) > 60f) continue;
            if (!pm.CanSeePlayer(p, o).canSee) continue;
            if (o.data.playerVel == null) continue;
            o.data.playerVel.AddForce(drag, ForceMode2D.Impulse);
        }
        return false;
    }

    private static void InstallCyberSetFont() {
        MethodInfo m = Declared("CardsPlusPlugin.Cards.Cyberpunk.CyberCardEffect", "SetFont");
        if (m == null) return;
        // Any exception thrown by SetFont is dropped.
        Plugin.Harmony.Patch(m, finalizer: H(nameof(Swallow)));
        ModPatches.Active.Add("G6.CyberSetFont");
    }

    private static void InstallPachyOnDestroy() {
        MethodInfo m = Declared("HDC.MonoBehaviours.Pachycephalosaurus_Effect", "OnDestroy");
        if (m == null) return;
        // Any exception thrown from OnDestroy is dropped.
        Plugin.Harmony.Patch(m, finalizer: H(nameof(Swallow)));
        ModPatches.Active.Add("G6.PachyOnDestroy");
    }

    /// <summary>
    /// Finalizer that always returns null, so Harmony suppresses whatever exception the patched
    /// method threw.
    /// </summary>
    private static Exception Swallow(Exception __exception) { return null; }

    /// <summary>
    /// Returns other exception types unchanged, so Harmony rethrows them.
    /// </summary>
    private static Exception SwallowNullRef(Exception __exception) {
        return __exception is NullReferenceException ? null : __exception;
    }
}
}
