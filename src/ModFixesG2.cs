/*
 * Applies Harmony prefixes to methods of other installed mods, finding their types, fields and
 * methods by name through reflection, so that each prefix replaces or gates that method's logic.
 * Install passes each installer to Try, which adds the fix name to ModPatches.Active only when the
 * installer returns true and logs a warning if it throws. An installer returns false without
 * patching when the target type or member is missing or has a different shape. Several installers
 * store delegates from EmitGetter, EmitSetter or EmitCall in static fields that their prefix calls
 * later, so a prefix depends on its own installer having succeeded.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnboundLib;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using InControl;
using Object = UnityEngine.Object;

namespace Overdrive
{
    // Second group of patches for methods of other installed mods.
    internal static class ModFixesG2
    {
        /// <summary>
        /// Counts replacement jumps whose captured velocity was too close to zero for a look
        /// rotation, so the identity rotation was used instead.
        /// </summary>
        internal static long JumpLookZero;
        /// <summary>
        /// Reads BlockDrag's player field; set by InstallBlockDrag and called by BlockDragOnBlock.
        /// </summary>
        private static Func<object, Player> blockDragPlayer;
        /// <summary>
        /// The Main.instance field and Main.Assets property, used only by MathsLinePrefab to reach
        /// the asset bundle.
        /// </summary>
        private static FieldInfo nekoMainInstance;
        private static PropertyInfo nekoMainAssets;
        private static GameObject mathsLinePrefab;
        /// <summary>
        /// Set before the prefab lookup is attempted, so a failed or null lookup is not retried on
        /// later blocks.
        /// </summary>
        private static bool mathsLineTried;
        /// <summary>
        /// Reads SpeedEffect's modifiersActive property through its getter method, because
        /// EmitGetter accepts only fields and methods.
        /// </summary>
        private static Func<object, bool> modifiersActive;
        private static Func<object, Player> cardEffectPlayer;
        private static Func<object, Player> inWaterPlayer;
        /// <summary>
        /// Call WaterMono.HandleCollision and store into its hits field; set by InstallWaterMono.
        /// </summary>
        private static Action<object, Collider2D> waterHandleCollision;
        private static Action<object, RaycastHit2D[]> waterSetHits;
        /// <summary>
        /// The mod's OnBlock(Player, Block) method, invoked once per ConsumeMono instance to obtain
        /// its block handler.
        /// </summary>
        private static MethodInfo consumeOnBlock;

        internal static void Install()
        {
            // With the setting off, nothing is patched and ModPatches.Active gets none of these
            // names.
            if (!Settings.ModFixes.Value) return;
            // Each installer runs on its own, so one that throws or returns false does not stop
            // the ones after it.
            Try("PlayerJumpPatchFix", InstallPlayerJump);
            Try("HurryUpOwnerPick", InstallHurryUp);
            Try("InputPostfixGuard:Wizardry", () => InstallInputGuard("Wizardry.Patches.GeneralInputPatchUpdate"));
            Try("InputPostfixGuard:JokeCards", () => InstallInputGuard("JokeCards.Cards.GeneralInputPatchUpdate"));
            Try("BlockDragOwnerOnly", InstallBlockDrag);
            Try("JrcTimeStopNoLog", InstallTimeStop);
            Try("MathsBlockOwnerOnly", InstallMathsBlock);
            Try("SpeedEffectIdle", InstallSpeedEffect);
            Try("MagneticRoundsFast", InstallMagneticRounds);
            Try("WwmoPlayerInWater", InstallPlayerInWater);
            Try("WwmoWaterNoLinecasts", InstallWaterMono);
            Try("DevNullMirrorFix", InstallDevNullMirror);
            Try("TomboyRepeatHit", InstallTomboy);
            Try("GluttonySingleSub", InstallConsumeMono);
        }

        private static void Try(string name, Func<bool> install)
        {
            // A false return is silent; only an exception is logged, and then only its message.
            try { if (install()) ModPatches.Active.Add(name); }
            catch (Exception ex) { Plugin.Log.LogWarning("[ModFixesG2] " + name + " skipped: " + ex.Message); }
        }

        private static HarmonyMethod Hm(string name)
        {
            // The string must match one of the private static prefix methods declared below.
            return new HarmonyMethod(typeof(ModFixesG2), name);
        }

        /// <summary>
        /// Builds a typed, non-reflective reader for an instance field or a parameterless instance
        /// method. It returns null for a null member, a static member, a type that is not exactly
        /// T, a method with parameters, or any other member kind such as a PropertyInfo, so callers
        /// pass a property's getter method instead.
        /// </summary>
        private static Func<object, T> EmitGetter<T>(MemberInfo member)
        {
            if (member == null) return null;
            FieldInfo f = member as FieldInfo;
            MethodInfo m = member as MethodInfo;
            if (f != null) { if (f.IsStatic || f.FieldType != typeof(T)) return null; }
            if (m != null) { if (m.IsStatic || m.ReturnType != typeof(T) || m.GetParameters().Length != 0) return null; }
            if (f == null && m == null) return null;
            // The dynamic method is attached to this class with visibility checks skipped, which
            // lets it read private members of another mod's types.
            DynamicMethod dm = new DynamicMethod("OverdriveG2_get_" + member.Name, typeof(T),
                new Type[] { typeof(object) }, typeof(ModFixesG2), true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Throws InvalidCastException when the object passed in is not of the member's
            // declaring type.
            il.Emit(OpCodes.Castclass, member.DeclaringType);
            if (f != null) il.Emit(OpCodes.Ldfld, f);
            else il.Emit(OpCodes.Callvirt, m);
            il.Emit(OpCodes.Ret);
            return (Func<object, T>)dm.CreateDelegate(typeof(Func<object, T>));
        }

        /// <summary>
        /// Builds a typed writer for an instance field, with the same exact-type and non-static
        /// checks as EmitGetter.
        /// </summary>
        private static Action<object, T> EmitSetter<T>(FieldInfo f)
        {
            if (f == null || f.IsStatic || f.FieldType != typeof(T)) return null;
            DynamicMethod dm = new DynamicMethod("OverdriveG2_set_" + f.Name, typeof(void),
                new Type[] { typeof(object), typeof(T) }, typeof(ModFixesG2), true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, f.DeclaringType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, f);
            il.Emit(OpCodes.Ret);
            return (Action<object, T>)dm.CreateDelegate(typeof(Action<object, T>));
        }

        /// <summary>
        /// Wraps a one-parameter instance method as an Action; the parameter type must equal T
        /// exactly, and any return type is accepted.
        /// </summary>
        private static Action<object, T> EmitCall<T>(MethodInfo m)
        {
            if (m == null || m.IsStatic) return null;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 1 || ps[0].ParameterType != typeof(T)) return null;
            DynamicMethod dm = new DynamicMethod("OverdriveG2_call_" + m.Name, typeof(void),
                new Type[] { typeof(object), typeof(T) }, typeof(ModFixesG2), true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, m.DeclaringType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, m);
            // A non-void result is dropped so the stack is empty at Ret, as the void signature
            // requires.
            if (m.ReturnType != typeof(void)) il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            return (Action<object, T>)dm.CreateDelegate(typeof(Action<object, T>));
        }

        /// <summary>
        /// Offline play, or a player without data or a photon view, counts as owned, so the gated
        /// original still runs in those cases.
        /// </summary>
        private static bool IsOwner(Player p)
        {
            if (PhotonNetwork.OfflineMode) return true;
            if (p == null || p.data == null || p.data.view == null) return true;
            return p.data.view.IsMine;
        }

        // === PlayerJumpPatch: replacement jump with a guarded look rotation ===

        private static bool InstallPlayerJump()
        {
            // The target is the other mod's prefix rather than PlayerJump itself. Its signature
            // (PlayerJump, bool, float) returning bool is checked so the positional __0, __1 and
            // __2 below bind correctly.
            MethodInfo prefix = ModPatches.Find("PlayerJumpPatch.PlayerJumpPatchJump", "Prefix");
            if (prefix == null || prefix.ReturnType != typeof(bool)) return false;
            ParameterInfo[] ps = prefix.GetParameters();
            if (ps.Length != 3 || ps[0].ParameterType != typeof(PlayerJump)
                || ps[1].ParameterType != typeof(bool) || ps[2].ParameterType != typeof(float)) return false;
            // Priority.First puts this prefix ahead of any other prefixes on the same method.
            Plugin.Harmony.Patch(prefix, prefix: new HarmonyMethod(typeof(ModFixesG2), "PlayerJumpPrefix") { priority = Priority.First });
            return true;
        }

        /// <summary>
        /// Replaces the other mod's jump prefix. Setting __result to false and returning false
        /// skips that prefix and makes it report false. The body performs the jump itself, with a
        /// guarded particle rotation.
        /// </summary>
        private static bool PlayerJumpPrefix(PlayerJump __0, bool __1, float __2, ref bool __result)
        {
            __result = false;
            PlayerJump __instance = __0;
            CharacterData data = __instance.data;
            CharacterStatModifiers stats = __instance.stats;
            // Unless __1 is true, a jump within 0.1 s of the previous one is refused.
            if (!__1 && data.sinceJump < 0.1f) return false;
            // Without __1, a jump also needs a remaining jump, or a wall grab within the last 0.1
            // s.
            if (!__1 && data.currentJumps <= 0 && data.sinceWallGrab > 0.1f) return false;
            Vector3 dir = Vector3.up;
            Vector3 jumpPos = data.groundPos;
            __instance.JumpAction?.Invoke();
            bool wallJumped = false;
            if (data.sinceWallGrab < 0.1f && !data.isGrounded)
            {
                dir = Vector2.up * 0.8f + (Vector2)data.wallNormal * 0.4f;
                jumpPos = data.wallPos;
                data.currentJumps = data.jumps;
                wallJumped = true;
            }
            else if (!data.isGrounded)
            {
                // A plain air jump puts the particles at the player instead of the last ground
                // point.
                jumpPos = __instance.transform.position;
            }
            PlayerVelocity vel = data.playerVel;
            Vector2 velocity = vel.velocity;
            // Downward speed is zeroed before the impulse, so the jump is not weakened by falling;
            // upward speed is kept.
            if (velocity.y < 0f) vel.velocity = new Vector2(velocity.x, 0f);
            data.sinceGrounded = 0f; data.sinceJump = 0f; data.isGrounded = false;
            data.isWallGrab = false; data.currentJumps--;
            float mass = vel.mass;
            // Impulse = dir × __2 × 0.01 × jump stat × mass × (1 − slow) × upForce; for example, a
            // slow of 0.25 leaves 75% of the force.
            vel.AddForce(dir * __2 * 0.01f * data.stats.jump * mass * (1f - stats.GetSlow()) * __instance.upForce, ForceMode2D.Impulse);
            // The sideways push scales with the horizontal speed captured before the jump, and
            // wall jumps get none.
            if (!wallJumped)
                vel.AddForce(Vector2.right * __2 * __instance.sideForce * 0.01f * data.stats.jump * mass * (1f - stats.GetSlow()) * velocity.x, ForceMode2D.Impulse);
            if (__instance.jumpPart.Length > 0)
            {
                // Uses the velocity copy taken before the vertical speed was zeroed, so the
                // particles face the pre-jump motion.
                Vector3 lk = new Vector3(velocity.x, velocity.y, 0f);
                Quaternion rot;
                // A near-zero vector would give LookRotation a zero viewing direction, so identity
                // is used and counted instead.
                if (lk.sqrMagnitude < 1e-10f) { rot = Quaternion.identity; JumpLookZero++; }
                else rot = Quaternion.LookRotation(lk);
                for (int i = 0; i < __instance.jumpPart.Length; i++)
                {
                    // Particles are placed at the jump point with z fixed at 5.
                    __instance.jumpPart[i].transform.position = new Vector3(jumpPos.x, jumpPos.y, 5f) - dir * 0f;
                    __instance.jumpPart[i].transform.rotation = rot;
                    __instance.jumpPart[i].Play();
                }
            }
            return false;
        }

        // === HurryUpCard: only the picker's owner runs Selected; others just start the timer ===

        private static bool InstallHurryUp()
        {
            // The '+' names a nested type inside HurryUpCard.
            Type t = AccessTools.TypeByName("JokeCards.Cards.HurryUpCard+LetsGoVisualAndFlipEffect");
            if (t == null) return false;
            MethodInfo selected = AccessTools.DeclaredMethod(t, "Selected");
            // The three fields are checked so that Harmony can inject ___triggered, ___timer and
            // ___factor into the prefix.
            if (selected == null || AccessTools.Field(t, "triggered") == null ||
                AccessTools.Field(t, "timer") == null || AccessTools.Field(t, "factor") == null) return false;
            Plugin.Harmony.Patch(selected, prefix: Hm("HurryUpSelected"));
            return true;
        }

        /// <summary>
        /// Offline, or with no CardChoice or PlayerManager yet, the original Selected runs.
        /// Otherwise, only the client that owns the picking player's view runs it, falling back to
        /// the master client when the picker has no view. Every other client skips Selected and
        /// only starts the 5 s timer with factor 1, and only once, so a repeat call does not
        /// restart it.
        /// </summary>
        private static bool HurryUpSelected(ref bool ___triggered, ref float ___timer, ref float ___factor)
        {
            if (PhotonNetwork.OfflineMode) return true;
            CardChoice cc = CardChoice.instance;
            if (cc == null || PlayerManager.instance == null) return true;
            Player picker = PlayerManager.instance.GetPlayerWithID(cc.pickrID);
            bool ownerLocks = picker != null && picker.data != null && picker.data.view != null
                ? picker.data.view.IsMine : PhotonNetwork.IsMasterClient;
            if (ownerLocks) return true;
            if (!___triggered) { ___triggered = true; ___timer = 5f; ___factor = 1f; }
            return false;
        }

        // === Input postfixes: skip until the player's actions exist ===

        private static bool InstallInputGuard(string typeName)
        {
            // Patches the other mod's Postfix method, whose first parameter must be the
            // GeneralInput.
            MethodInfo post = ModPatches.Find(typeName, "Postfix");
            if (post == null) return false;
            ParameterInfo[] ps = post.GetParameters();
            if (ps.Length < 1 || ps[0].ParameterType != typeof(GeneralInput)) return false;
            Plugin.Harmony.Patch(post, prefix: Hm("InputPostfixNeedsActions"));
            return true;
        }

        /// <summary>
        /// Returning false skips the other mod's postfix. It runs only when the input has character
        /// data with playerActions, and the data is fetched through GetComponent when the field is
        /// empty. ReferenceEquals checks plain null, while data != null also treats a destroyed
        /// component as null.
        /// </summary>
        private static bool InputPostfixNeedsActions(GeneralInput __0)
        {
            if (object.ReferenceEquals(__0, null)) return false;
            CharacterData data = __0.data;
            if (object.ReferenceEquals(data, null)) data = __0.GetComponent<CharacterData>();
            return data != null && !object.ReferenceEquals(data.playerActions, null);
        }

        // === BlockDrag: OnBlock owner-only ===

        private static Assembly JrcAssembly()
        {
            // Finds the JRC assembly through one known type, and BlockDrag and TimeStop are then
            // looked up in it by their unqualified names.
            Type t = AccessTools.TypeByName("JRC.JRC");
            return t != null ? t.Assembly : null;
        }

        private static bool InstallBlockDrag()
        {
            Assembly jrc = JrcAssembly();
            // With throwOnError false, a missing type yields null and the fix is skipped.
            Type t = jrc != null ? jrc.GetType("BlockDrag", false) : null;
            if (t == null) return false;
            MethodInfo onBlock = AccessTools.DeclaredMethod(t, "OnBlock");
            blockDragPlayer = EmitGetter<Player>(AccessTools.Field(t, "player"));
            if (onBlock == null || blockDragPlayer == null) return false;
            Plugin.Harmony.Patch(onBlock, prefix: Hm("BlockDragOnBlock"));
            return true;
        }

        private static bool BlockDragOnBlock(object __instance)
        {
            // OnBlock runs only on the client that owns the BlockDrag's player.
            return IsOwner(blockDragPlayer(__instance));
        }

        // === TimeStop: OnUpdate only counts down the cooldown ===

        private static bool InstallTimeStop()
        {
            Assembly jrc = JrcAssembly();
            Type t = jrc != null ? jrc.GetType("TimeStop", false) : null;
            if (t == null) return false;
            FieldInfo cd = AccessTools.Field(t, "cd");
            MethodInfo onUpdate = AccessTools.DeclaredMethod(t, "OnUpdate");
            if (onUpdate == null || cd == null || cd.FieldType != typeof(float)) return false;
            Plugin.Harmony.Patch(onUpdate, prefix: Hm("TimeStopOnUpdate"));
            return true;
        }

        /// <summary>
        /// Replaces OnUpdate entirely so that it only counts the cooldown down. The value can end
        /// slightly below zero (0.01 − 0.016 = −0.006) and then stops changing.
        /// </summary>
        private static bool TimeStopOnUpdate(ref float ___cd)
        {
            if (___cd > 0f) ___cd -= Time.deltaTime;
            return false;
        }

        // === MathsBlock: OnBlock owner-only ===

        private static bool InstallMathsBlock()
        {
            Type card = AccessTools.TypeByName("Nekomancer_Commission.Cards.MathsBlock");
            Type main = AccessTools.TypeByName("Nekomancer_Commission.Main");
            if (card == null || main == null) return false;
            FieldInfo player = AccessTools.Field(card, "player");
            MethodInfo onBlock = AccessTools.DeclaredMethod(card, "OnBlock");
            nekoMainInstance = AccessTools.Field(main, "instance");
            nekoMainAssets = AccessTools.Property(main, "Assets");
            if (onBlock == null || player == null || player.FieldType != typeof(Player)
                || nekoMainInstance == null || nekoMainAssets == null) return false;
            Plugin.Harmony.Patch(onBlock, prefix: Hm("MathsBlockOnBlock"));
            return true;
        }

        /// <summary>
        /// Loads the mod's Line_Render prefab once through Main.instance.Assets.LoadAsset(string,
        /// Type). The result is cached, including a null result, and a lookup failure is logged
        /// only at debug level.
        /// </summary>
        private static GameObject MathsLinePrefab()
        {
            if (mathsLineTried) return mathsLinePrefab;
            mathsLineTried = true;
            try
            {
                object main = nekoMainInstance.GetValue(null);
                object assets = main != null ? nekoMainAssets.GetValue(main, null) : null;
                MethodInfo load = assets != null ? assets.GetType().GetMethod("LoadAsset", new Type[] { typeof(string), typeof(Type) }) : null;
                if (load != null)
                    mathsLinePrefab = load.Invoke(assets, new object[] { "Line_Render", typeof(GameObject) }) as GameObject;
            }
            catch (Exception ex) { Plugin.Log.LogDebug("[ModFixesG2] Line_Render lookup failed: " + ex.Message); }
            return mathsLinePrefab;
        }

        /// <summary>
        /// With a null player or an owned one, the original OnBlock runs. Other clients skip it and
        /// only show the line prefab on the player, destroyed after 1 s.
        /// </summary>
        private static bool MathsBlockOnBlock(Player ___player)
        {
            if (___player == null || IsOwner(___player)) return true;
            GameObject prefab = MathsLinePrefab();
            if (prefab != null) Object.Destroy(Object.Instantiate(prefab, ___player.transform), 1f);
            return false;
        }

        // === SpeedEffect: no sim-side timer tick while idle ===

        private static bool InstallSpeedEffect()
        {
            Type t = AccessTools.TypeByName("OPCardsMod.MonoBehaviours.SpeedEffect");
            if (t == null) return false;
            FieldInfo duration = AccessTools.Field(t, "duration");
            MethodInfo onUpdate = AccessTools.DeclaredMethod(t, "OnUpdate");
            modifiersActive = EmitGetter<bool>(AccessTools.PropertyGetter(t, "modifiersActive"));
            if (onUpdate == null || duration == null || duration.FieldType != typeof(float) || modifiersActive == null) return false;
            Plugin.Harmony.Patch(onUpdate, prefix: Hm("SpeedOnUpdate"));
            return true;
        }

        private static bool SpeedOnUpdate(object __instance, float ___duration)
        {
            // Skips the original only when duration is at most 0 and no modifiers are active. A
            // NaN duration fails the <= test, so the original runs.
            return !(___duration <= 0f) || modifiersActive(__instance);
        }

        // === MagneticRoundsEffect: cached attack scan + reused overlap buffer ===

        private static SpawnedAttack[] attacks = new SpawnedAttack[0];
        /// <summary>
        /// Frame of the last FindObjectsOfType scan, shared by all instances, so the scene is
        /// searched at most once per rendered frame even across several physics steps.
        /// </summary>
        private static int attacksFrame = -1;
        private const int OverlapCap = 256;
        /// <summary>
        /// Shared overlap buffer reused by every magnet query; 256 results is treated as a possible
        /// overflow.
        /// </summary>
        private static readonly Collider2D[] overlapBuffer = new Collider2D[OverlapCap];
        /// <summary>
        /// Empty array stored into WaterMono.hits each tick in place of linecast results.
        /// </summary>
        private static readonly RaycastHit2D[] NoHits = new RaycastHit2D[0];

        private static bool InstallMagneticRounds()
        {
            Type t = AccessTools.TypeByName("JacksCards.Cards.MagneticRoundsEffect");
            if (t == null) return false;
            MethodInfo fixedUpdate = AccessTools.DeclaredMethod(t, "FixedUpdate");
            FieldInfo factor = AccessTools.Field(t, "magnetizeFactor");
            FieldInfo radius = AccessTools.Field(t, "radius");
            cardEffectPlayer = EmitGetter<Player>(AccessTools.PropertyGetter(t, "player"));
            if (fixedUpdate == null || factor == null || radius == null
                || factor.FieldType != typeof(float) || radius.FieldType != typeof(float)
                || cardEffectPlayer == null) return false;
            Plugin.Harmony.Patch(fixedUpdate, prefix: Hm("MagneticFixedUpdate"));
            return true;
        }

        /// <summary>
        /// Replaces FixedUpdate, and the original runs only while the effect has no player. For
        /// each spawned attack, every rigidbody within radius has its velocity changed along the
        /// body-to-attack direction by magnetizeFactor times (radius − dist) / radius. For example,
        /// with radius 5 and dist 1 the falloff is 0.8.
        /// </summary>
        private static bool MagneticFixedUpdate(object __instance, float ___magnetizeFactor, float ___radius)
        {
            Player player = cardEffectPlayer(__instance);
            if (object.ReferenceEquals(player, null)) return true;
            int frame = Time.frameCount;
            if (frame != attacksFrame)
            {
                attacks = Object.FindObjectsOfType<SpawnedAttack>();
                attacksFrame = frame;
            }
            SpawnedAttack[] atts = attacks;
            float radius = ___radius;
            float magnetizeFactor = ___magnetizeFactor;
            for (int i = 0; i < atts.Length; i++)
            {
                SpawnedAttack att = atts[i];
                // Attacks cached earlier in the frame may already be destroyed, and Unity's null
                // check skips them.
                if (att == null) continue;
                Vector2 point = att.transform.position;
                Collider2D[] cols = overlapBuffer;
                int count = Physics2D.OverlapCircleNonAlloc(point, radius, cols);
                // A full buffer may mean more colliders were left out, so the query is repeated
                // with OverlapCircleAll to get them all.
                if (count >= cols.Length)
                {
                    cols = Physics2D.OverlapCircleAll(point, radius); // overflow: exact vanilla semantics
                    count = cols.Length;
                }
                for (int j = 0; j < count; j++)
                {
                    Collider2D col = cols[j];
                    if (!col) continue;
                    Rigidbody2D body = col.gameObject.GetComponent<Rigidbody2D>();
                    if (!body) continue;
                    float dist = Vector2.Distance(point, body.position);
                    float magnetFactor = (radius - dist) / radius;
                    body.velocity -= (point - body.position).normalized * magnetizeFactor * magnetFactor;
                }
                // Clears only the slots used, so the shared buffer holds no collider references
                // between calls; the allocated fallback array is left alone.
                if (cols == overlapBuffer) Array.Clear(overlapBuffer, 0, count);
            }
            return false;
        }

        // === WizardryWellMod PlayerInWater_Mono: two-step water countdown, then removal ===

        private static bool InstallPlayerInWater()
        {
            Type t = AccessTools.TypeByName("WWMO.MonoBehaviours.PlayerInWater_Mono");
            if (t == null) return false;
            MethodInfo onFixed = AccessTools.DeclaredMethod(t, "OnFixedUpdate");
            FieldInfo hadWater = AccessTools.Field(t, "hadWater");
            inWaterPlayer = EmitGetter<Player>(AccessTools.Field(t, "player"));
            if (onFixed == null || hadWater == null || hadWater.FieldType != typeof(bool[]) || inWaterPlayer == null) return false;
            Plugin.Harmony.Patch(onFixed, prefix: Hm("InWaterFixedUpdate"));
            return true;
        }

        /// <summary>
        /// Replaces OnFixedUpdate: with a missing or destroyed player it does nothing, and with a
        /// hadWater array shorter than 2 the original runs. Otherwise it clears hadWater[0] first,
        /// then hadWater[1], and removes the component once both are false. For example, [true,
        /// true] becomes [false, true], then [false, false], and the component is destroyed on the
        /// next tick. A held jump button then triggers Jump(false, 1f).
        /// </summary>
        private static bool InWaterFixedUpdate(object __instance, bool[] ___hadWater)
        {
            Player player = inWaterPlayer(__instance);
            if (!player) return false;
            if (___hadWater == null || ___hadWater.Length < 2) return true;
            if (!___hadWater[0] && ___hadWater[0] == ___hadWater[1])
                Object.Destroy((Object)__instance);
            else if (___hadWater[0]) ___hadWater[0] = false;
            else ___hadWater[1] = false;
            PlayerActions actions = player.data.playerActions;
            if (actions != null && actions.Jump.IsPressed)
                player.data.jump.Jump(false, 1f);
            return false;
        }

        // === WizardryWellMod WaterMono: no linecasts ===

        private static bool InstallWaterMono()
        {
            Type t = AccessTools.TypeByName("WWMO.MonoBehaviours.WaterMono");
            if (t == null) return false;
            MethodInfo fixedUpdate = AccessTools.DeclaredMethod(t, "FixedUpdate");
            waterHandleCollision = EmitCall<Collider2D>(AccessTools.DeclaredMethod(t, "HandleCollision", new Type[] { typeof(Collider2D) }));
            waterSetHits = EmitSetter<RaycastHit2D[]>(AccessTools.Field(t, "hits"));
            if (fixedUpdate == null || waterHandleCollision == null || waterSetHits == null) return false;
            Plugin.Harmony.Patch(fixedUpdate, prefix: Hm("WaterFixedUpdate"));
            return true;
        }

        /// <summary>
        /// Replaces FixedUpdate, and it does nothing while the object has no Renderer. Linecasts
        /// are not used: hits is set to the empty array, and every collider in a box sized by the
        /// RectTransform's lossyScale and turned to the transform's up direction is passed to
        /// HandleCollision.
        /// </summary>
        private static bool WaterFixedUpdate(MonoBehaviour __instance)
        {
            GameObject go = __instance.gameObject;
            if (!go.GetComponent<Renderer>()) return false;
            waterSetHits(__instance, NoHits);
            RectTransform rt = go.GetComponent<RectTransform>();
            // A RectTransform is added if absent so the box size can be read from it.
            if (rt == null) rt = go.AddComponent<RectTransform>();
            Transform tr = __instance.transform;
            Collider2D[] cols = Physics2D.OverlapBoxAll(tr.position, rt.lossyScale,
                Vector2.SignedAngle(Vector2.up, tr.up.normalized));
            for (int i = 0; i < cols.Length; i++)
                waterHandleCollision(__instance, cols[i]);
            return false;
        }

        // === DevNullMirror: skip the mod's collision prefix and let vanilla run ===

        private static bool InstallDevNullMirror()
        {
            MethodInfo fixedUpdate = ModPatches.Find("DevNullCardPack.Patches.PlayerCollisionPatchFixedUpdate", "Prefix");
            if (fixedUpdate == null || fixedUpdate.ReturnType != typeof(bool)) return false;
            // The movement prefix only has to exist; it is left unpatched.
            if (ModPatches.Find("DevNullCardPack.Patches.PlayerMovementPatchMove", "Prefix") == null) return false;
            Plugin.Harmony.Patch(fixedUpdate, prefix: Hm("DevNullNoInPlaceFlip"));
            return true;
        }

        private static bool DevNullNoInPlaceFlip(ref bool __result)
        {
            // Skips the mod's collision prefix and makes it report true, so it no longer blocks
            // the vanilla method.
            __result = true;
            return false;
        }

        // === Tomboy: already-hit players skip the mod's hit prefix ===

        private static bool InstallTomboy()
        {
            MethodInfo hit = ModPatches.Find("Nekomancer_Commission.Cards.Tomboy+ProjectileHitPatchHit", "Prefix");
            if (hit == null || hit.ReturnType != typeof(bool)) return false;
            ParameterInfo[] ps = hit.GetParameters();
            if (ps.Length < 2 || ps[0].ParameterType != typeof(ProjectileHit) || ps[1].ParameterType != typeof(HitInfo)) return false;
            Plugin.Harmony.Patch(hit, prefix: Hm("TomboyRepeatHit"));
            return true;
        }

        /// <summary>
        /// If the struck object's HealthHandler is already in this projectile's playersHit, the
        /// mod's hit prefix is skipped and reports true. In every other case, including null
        /// arguments or a missing transform, the mod's prefix runs normally.
        /// </summary>
        private static bool TomboyRepeatHit(ProjectileHit __0, HitInfo __1, ref bool __result)
        {
            if (object.ReferenceEquals(__0, null) || __1 == null || !__1.transform) return true;
            HealthHandler hp = __1.transform.GetComponent<HealthHandler>();
            if (hp && __0.playersHit != null && __0.playersHit.Contains(hp))
            {
                __result = true;
                return false;
            }
            return true;
        }

        // === ConsumeGluttonyMod: single block-listener subscription ===

        private sealed class ConsumeState
        {
            public Delegate LastSeen;
            public Delegate Mine;
        }

        /// <summary>
        /// Keyed weakly by component instance, so entries do not keep destroyed components alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ConsumeState> consumeStates = new ConditionalWeakTable<object, ConsumeState>();
        /// <summary>
        /// One shared callback, so GetValue does not need a new delegate on each call.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ConsumeState>.CreateValueCallback newConsumeState = delegate(object k)
        {
            return new ConsumeState();
        };

        private static bool InstallConsumeMono()
        {
            Type t = AccessTools.TypeByName("ZomC_Cards.MonoBehaviours.ConsumeMono");
            if (t == null) return false;
            MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
            consumeOnBlock = AccessTools.DeclaredMethod(t, "OnBlock", new Type[] { typeof(Player), typeof(Block) });
            FieldInfo ready = AccessTools.Field(t, "ready");
            FieldInfo player = AccessTools.Field(t, "player");
            if (update == null || consumeOnBlock == null || consumeOnBlock.ReturnType != typeof(Action<BlockTrigger.BlockTriggerType>)
                || ready == null || ready.FieldType != typeof(bool) || player == null || player.FieldType != typeof(Player)) return false;
            // If this plugin already owns a patch on Update, nothing is added, so the prefix is
            // never applied twice.
            if (HarmonyLib.Harmony.GetPatchInfo(update) != null
                && HarmonyLib.Harmony.GetPatchInfo(update).Owners.Contains(Plugin.ModId)) return false; // already fixed
            Plugin.Harmony.Patch(update, prefix: Hm("ConsumeUpdate"));
            return true;
        }

        /// <summary>
        /// Replaces Update so that the mod's block handler is subscribed exactly once. Until ready
        /// it does nothing; without a player, data or block the original runs.
        /// </summary>
        private static bool ConsumeUpdate(object __instance, bool ___ready, Player ___player)
        {
            if (!___ready) return false;
            if (object.ReferenceEquals(___player, null) || ___player.data == null || ___player.data.block == null) return true;
            Block block = ___player.data.block;
            ConsumeState st = consumeStates.GetValue(__instance, newConsumeState);
            Action<BlockTrigger.BlockTriggerType> current = block.BlockAction;
            // Delegates are immutable, so any subscribe or unsubscribe on BlockAction produces a
            // new reference; the same reference means nothing changed since the last check.
            if (st.Mine != null && object.ReferenceEquals(current, st.LastSeen)) return false;
            if (st.Mine == null) st.Mine = (Delegate)consumeOnBlock.Invoke(__instance, new object[] { ___player, block });
            bool present = false;
            if (current != null)
            {
                Delegate[] list = current.GetInvocationList();
                for (int i = 0; i < list.Length; i++)
                    if (object.Equals(list[i], st.Mine)) { present = true; break; }
            }
            // Re-adds the handler only when it is absent, for example after BlockAction was reset
            // to null, so repeated Update calls never stack duplicates.
            if (!present) block.BlockAction += (Action<BlockTrigger.BlockTriggerType>)st.Mine;
            st.LastSeen = block.BlockAction;
            return false;
        }
    }
}
