/*
 * Card-mod fix tests in the booted game. ModFix is their toolkit. Without lifts the plugin's own
 * Harmony patches (owner Plugin.ModId) off target methods for the length of a body and re-applies
 * them. Count and Logs observe calls and Unity log lines, and Fault captures an exception.
 * NewPlayer, Made and CleanUp spawn objects that are destroyed after each test. Every
 * ModFixesG2Tests test follows one pattern: it asserts the mod's faulty behaviour inside Without,
 * then repeats the call with the plugin's patches in place and asserts the fixed behaviour. xUnit
 * disposes each test's instance, so everything passed to Made is gone before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JacksCards.Cards;
using JokeCards.Cards;
using Nekomancer_Commission.Cards;
using OPCardsMod.MonoBehaviours;
using UnityEngine;
using WWMO.MonoBehaviours;
using Xunit;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>The card-mod fix tests' tools: the mod's fault is shown with the plugin's patches taken off its target.</summary>
    internal static class ModFix
    {
        /// <summary>
        /// Static and shared by all callers, including other test classes that use NewPlayer; only
        /// CleanUp empties it.
        /// </summary>
        private static readonly List<Object> made = new List<Object>();
        /// <summary>
        /// A key being present means the counting postfix is already installed on that method, so
        /// Count patches each method at most once.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> calls = new Dictionary<MethodBase, int>();

        /// <summary>Runs body with the plugin's own patches off the targets, then puts them back.</summary>
        public static void Without(Action body, params MethodBase[] targets)
        {
            var taken = new List<(MethodBase target, Patch patch, int kind)>();
            foreach (MethodBase m in targets)
            {
                Patches info = Harmony.GetPatchInfo(m);
                // The array index becomes kind: 0 prefix, 1 postfix, 2 transpiler, 3 finalizer.
                // When restoring, kind picks the matching positional slot of Harmony.Patch.
                Patch[][] kinds = { info.Prefixes.ToArray(), info.Postfixes.ToArray(), info.Transpilers.ToArray(), info.Finalizers.ToArray() };
                for (int k = 0; k < kinds.Length; k++)
                    taken.AddRange(kinds[k].Where(p => p.owner == Plugin.ModId).Select(p => (m, p, k)));
                // Unpatching with the plugin's id removes only its own patches; other owners'
                // patches on the same target stay in place.
                Plugin.Harmony.Unpatch(m, HarmonyPatchType.All, Plugin.ModId);
            }
            // Fails the test when none of the targets carried a plugin patch, so a Without over a
            // method the plugin never touches cannot pass silently.
            Assert.NotEmpty(taken);
            try
            {
                body();
            }
            finally
            {
                // Restored in finally, so a failing assertion inside body still leaves the plugin
                // patched for the tests that follow; only the patch method and its priority are
                // carried back.
                foreach (var (target, patch, kind) in taken)
                {
                    var h = new HarmonyMethod(patch.PatchMethod, patch.priority);
                    Plugin.Harmony.Patch(target, kind == 0 ? h : null, kind == 1 ? h : null, kind == 2 ? h : null, kind == 3 ? h : null);
                }
            }
        }

        /// <summary>How often m is called from now on, counted by the tests' own Harmony patch.</summary>
        public static Func<int> Count(MethodBase m)
        {
            // The postfix is installed once per method under a test-only Harmony id; later calls
            // for the same method only reset its counter to 0.
            if (!calls.ContainsKey(m))
                new Harmony("overdrive.tests.modfixes").Patch(m, postfix: new HarmonyMethod(typeof(ModFix), nameof(Counted)));
            calls[m] = 0;
            // The returned function reads the live count. For example, it returns 0 right after
            // Count and 1 after one call.
            return () => calls[m];
        }

        /// <summary>
        /// Harmony injects __originalMethod as the patched method, which is the same key Count
        /// stored.
        /// </summary>
        private static void Counted(MethodBase __originalMethod) => calls[__originalMethod]++;

        /// <summary>The lines Unity logs while body runs.</summary>
        public static List<string> Logs(Action body)
        {
            var lines = new List<string>();
            // Only the message text is kept; the stack trace and log type are dropped.
            Application.LogCallback log = (text, trace, type) => lines.Add(text);
            Application.logMessageReceived += log;
            try
            {
                body();
            }
            finally
            {
                // Unsubscribing in finally stops this handler from collecting other tests' lines,
                // even when body throws.
                Application.logMessageReceived -= log;
            }
            return lines;
        }

        /// <summary>The exception body throws, or null.</summary>
        public static Exception Fault(Action body)
        {
            try
            {
                body();
                return null;
            }
            catch (TargetInvocationException e)
            {
                return e.InnerException;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>A player of the booted game far above the arena; mine or another client's. Gone at CleanUp.</summary>
        public static Player NewPlayer(float x, bool mine = true)
        {
            InGame.Boot();
            // y = 500 keeps the player above the arena, and each test passes its own x (1000,
            // 1010, 1020, …), so players stay apart.
            GameObject go = Object.Instantiate(PlayerAssigner.instance.playerPrefab, new Vector3(x, 500f, 0f), Quaternion.identity);
            go.SetActive(true);
            Player p = go.GetComponent<Player>();
            // Gives the player a set of input actions; tests that need the no-actions case set
            // this back to null.
            p.data.playerActions = new PlayerActions();
            p.data.view.IsMine = mine;
            return Made(p);
        }

        /// <summary>The shooter fires at the blocker as it raises its shield; frames run until the bullet has hit.</summary>
        public static void ShootAtBlocking(Player shooter, Player blocker)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            gun.transform.rotation = Quaternion.LookRotation(blocker.transform.position - gun.transform.position);
            blocker.data.block.sinceBlock = blocker.data.block.cooldown;
            blocker.data.block.TryBlock();
            gun.Attack(0f, true);
            InGame.Frames(10);
        }

        /// <summary>
        /// For a component, its whole GameObject is recorded, so CleanUp removes the object and all
        /// its components together.
        /// </summary>
        public static T Made<T>(T o) where T : Object
        {
            made.Add(o is Component c ? c.gameObject : o);
            return o;
        }

        public static void CleanUp()
        {
            // DestroyImmediate removes the objects now rather than at frame end, so the next test
            // never meets them.
            foreach (Object o in made)
                Object.DestroyImmediate(o);
            made.Clear();
        }
    }

    /// <summary>ModFixesG2 in the booted game: each mod's fault without the fix's patches, then the fixed behaviour.</summary>
    public class ModFixesG2Tests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test on that test's own instance.
        /// </summary>
        public void Dispose() => ModFix.CleanUp();

        [Fact]
        public void DefaultRunListsEveryG2AndG3Fix()
        {
            string active = HostRun.Start().Line("Active:");
            // The mods list follows "[mods] ", and +7 skips that marker. Entries are split on
            // comma and space, so "A, B(2)" gives A and B(2). A count in parentheses is part of
            // the expected name.
            string[] mods = active.Substring(active.IndexOf("[mods] ") + 7).Trim().Split(", ");
            foreach (string fix in new[] { "PlayerJumpPatchFix", "HurryUpOwnerPick", "InputPostfixGuard:Wizardry", "InputPostfixGuard:JokeCards",
                "BlockDragOwnerOnly", "JrcTimeStopNoLog", "MathsBlockOwnerOnly", "SpeedEffectIdle", "MagneticRoundsFast", "WwmoPlayerInWater",
                "WwmoWaterNoLinecasts", "DevNullMirrorFix", "TomboyRepeatHit", "GluttonySingleSub", "ShieldHeroOwnerDamage(2)", "PickTimerSinglePick",
                "FfcInstantKillOwnerOnly", "FfcHitPrefixNoOwner", "DeckCustomizationFastRarity", "DeckCustomizationThemeName", "ZeroGAimCompensation",
                "TabInfoCardBarTrim", "TabInfoFrameRemoval(2)", "CpcDamageGunReuse", "CpcBlockMoverGate", "TctcStatusChips", "TctcReentrySpawn",
                "ArcanaFoolPicker", "ArcanaActionRegistry(5)", "CccTypedReset(2)" })
                Assert.Contains(fix, mods);
        }

        [Fact]
        public void StandstillJumpTurnsNoParticleAlongAZeroVelocity()
        {
            Player p = ModFix.NewPlayer(1000f);
            var part = new GameObject("JumpPart").AddComponent<ParticleSystem>();
            part.transform.SetParent(p.transform);
            p.data.jump.jumpPart = new[] { part };
            p.data.sinceJump = 1f;
            // With the prefix off, the standstill jump makes Unity log the zero look-rotation
            // warning. Patched, the same jump logs nothing, uses one jump (1 to 0) and still gives
            // upward velocity.
            ModFix.Without(() => Assert.Contains("Look rotation viewing vector is zero", ModFix.Logs(() => p.data.jump.Jump(false, 1f))),
                AccessTools.Method(typeof(PlayerJumpPatch.PlayerJumpPatchJump), "Prefix"));

            p.data.sinceJump = 1f;
            p.data.currentJumps = 1;
            p.data.playerVel.velocity = Vector2.zero;
            // JumpLookZero keeps counting across the whole run, so only its rise by exactly one is
            // checked.
            long zero = ModFixesG2.JumpLookZero;
            Assert.Empty(ModFix.Logs(() => p.data.jump.Jump(false, 1f)));
            Assert.Equal(zero + 1, ModFixesG2.JumpLookZero);
            Assert.Equal(0, p.data.currentJumps);
            Assert.True(p.data.playerVel.velocity.y > 0f);
        }

        [Fact]
        public void HurryUpFlipsTheOfferOnlyWhereThePickerIsOwned()
        {
            Player p = ModFix.NewPlayer(1010f), picker = ModFix.NewPlayer(1015f, mine: false);
            var effect = p.gameObject.AddComponent<HurryUpCard.LetsGoVisualAndFlipEffect>();
            GameObject card = ModFix.Made(new GameObject("Offered"));
            CardChoice cc = CardChoice.instance;
            int was = cc.pickrID;
            // Online, the picking player is another client's.
            picker.playerID = cc.pickrID = 99;
            PlayerManager.instance.players.Add(picker);
            cc.spawnedCards.Add(card);
            try
            {
                // Unpatched, Selected turns the offered card to face away (forward.z below 0) even
                // though the picker isn't local. Patched, the card keeps facing forward, while
                // triggered and a 5-second timer are still set.
                ModFix.Without(effect.Selected, AccessTools.Method(effect.GetType(), "Selected"));
                Assert.True(card.transform.forward.z < 0f);
                // Rotation and triggered are reset so the patched call starts from the same state
                // as the unpatched one.
                card.transform.rotation = Quaternion.identity;
                effect.triggered = false;
                effect.Selected();
                Assert.True(card.transform.forward.z > 0f);
                Assert.True(effect.triggered);
                Assert.Equal(5f, effect.timer);
            }
            finally
            {
                cc.spawnedCards.Remove(card);
                PlayerManager.instance.players.Remove(picker);
                cc.pickrID = was;
            }
        }

        [Fact]
        public void InputPostfixesSkipInputsWithoutActions()
        {
            Player p = ModFix.NewPlayer(1020f);
            GeneralInput input = p.data.input;
            // With no actions, each mod's input postfix throws NullReferenceException when
            // unpatched; patched, both return without throwing.
            p.data.playerActions = null;
            Action[] postfixes = { () => Wizardry.Patches.GeneralInputPatchUpdate.Postfix(input), () => JokeCards.Cards.GeneralInputPatchUpdate.Postfix(input) };
            ModFix.Without(() => Assert.All(postfixes, f => Assert.IsType<NullReferenceException>(ModFix.Fault(f))),
                AccessTools.Method(typeof(Wizardry.Patches.GeneralInputPatchUpdate), "Postfix"), AccessTools.Method(typeof(JokeCards.Cards.GeneralInputPatchUpdate), "Postfix"));
            Assert.All(postfixes, f => f());

            p.data.playerActions = new PlayerActions();
            // With actions restored and Block held, the Wizardry postfix still does its work and
            // adds mana.
            p.data.playerActions.Block.IsPressed = true;
            var mana = p.gameObject.AddComponent<Wizardry.Mana>();
            postfixes[0]();
            Assert.True(mana.mana > 0f);
        }

        [Fact]
        public void BlockEffectsRunOnlyForTheOwnersBlock()
        {
            Player p = ModFix.NewPlayer(1030f, mine: false);
            p.gameObject.AddComponent<BlockDrag>();
            p.gameObject.AddComponent<MathsBlock>();
            // Their Start hooks them on the player's block; each block here is off cooldown.
            InGame.Frames(1);
            // A zero cooldown lets both TryBlock calls succeed back to back.
            p.data.block.cooldown = 0f;
            p.data.input.aimDirection = Vector3.right;
            p.data.health = 50f;
            int Lines() => p.transform.Cast<Transform>().Count(t => t.name == "Line_Render(Clone)");
            // Unpatched on a player that isn't mine, both mods act on the block: velocity is
            // pushed along the aim (+x), health goes from 50 to 60, and one line is drawn.
            ModFix.Without(p.data.block.TryBlock, AccessTools.Method(typeof(BlockDrag), "OnBlock"), AccessTools.Method(typeof(MathsBlock), "OnBlock"));
            Assert.True(p.data.playerVel.velocity.x > 0f);
            Assert.Equal(60f, p.data.health);
            Assert.Equal(1, Lines());

            // Velocity is zeroed first, so the check below shows the patched block adds no push;
            // health also stays 60.
            p.data.playerVel.velocity = Vector2.zero;
            p.data.block.TryBlock();
            Assert.Equal(Vector2.zero, p.data.playerVel.velocity);
            Assert.Equal(60f, p.data.health);
            // The other client sees only the line, for a second.
            Assert.Equal(2, Lines());
            InGame.Frames(70);
            Assert.Equal(0, Lines());
        }

        [Fact]
        public void IdleEffectsDoNoPerFrameWork()
        {
            Player p = ModFix.NewPlayer(1040f);
            var stop = p.gameObject.AddComponent<TimeStop>();
            var speed = p.gameObject.AddComponent<SpeedEffect>();
            stop.cd = 1f;
            // cd = 1 is the idle case. Unpatched, TimeStop's OnUpdate logs a [TimeStop] line, and
            // SpeedEffect drives duration below zero.
            ModFix.Without(() =>
            {
                Assert.Contains(ModFix.Logs(stop.OnUpdate), l => l.StartsWith("[TimeStop]"));
                speed.OnUpdate();
            }, AccessTools.Method(typeof(TimeStop), "OnUpdate"), AccessTools.Method(typeof(SpeedEffect), "OnUpdate"));
            Assert.True(speed.duration < 0f);

            // Patched, OnUpdate logs nothing but still counts cd down, and SpeedEffect leaves
            // duration exactly where it was.
            float cd = stop.cd, idle = speed.duration;
            Assert.Empty(ModFix.Logs(stop.OnUpdate));
            Assert.True(stop.cd < cd);
            speed.OnUpdate();
            Assert.Equal(idle, speed.duration);
        }

        /// <summary>
        /// Counts Object.FindObjectsOfType calls asked for SpawnedAttack; the prefix below adds one
        /// only for that type.
        /// </summary>
        private static int attackScans;
        private static void ScanOf(Type type) => attackScans += type == typeof(SpawnedAttack) ? 1 : 0;

        [Fact]
        public void MagneticRoundsScanTheAttacksOncePerFrameAndPushTheSame()
        {
            Player p = ModFix.NewPlayer(1050f);
            p.gameObject.AddComponent<MagneticRoundsEffect>();
            p.gameObject.AddComponent<MagneticRoundsEffect>();
            ModFix.Made(new GameObject("Attack", typeof(SpawnedAttack))).transform.position = new Vector3(1060f, 500f, 0f);
            var body = ModFix.Made(new GameObject("Crate", typeof(CircleCollider2D), typeof(Rigidbody2D))).GetComponent<Rigidbody2D>();
            new Harmony("overdrive.tests.modfixes").Patch(AccessTools.Method(typeof(Object), "FindObjectsOfType", new[] { typeof(Type) }),
                prefix: new HarmonyMethod(typeof(ModFixesG2Tests), nameof(ScanOf)));
            Vector2 Push()
            {
                // The crate is reset 2 units right of the attack at 1060 with zero velocity before
                // each frame, so both runs start from the same geometry and are pushed along +x.
                body.position = new Vector2(1062f, 500f);
                body.velocity = Vector2.zero;
                attackScans = 0;
                InGame.Frames(1);
                return body.velocity;
            }
            Vector2 pushed = Vector2.zero;
            // Two effects on one player: unpatched, one frame gives 2 scans, one per effect.
            // Patched, the pair share 1 scan and the crate gets exactly the same push.
            ModFix.Without(() => pushed = Push(), AccessTools.Method(typeof(MagneticRoundsEffect), "FixedUpdate"));
            Assert.Equal(2, attackScans);
            Assert.True(pushed.x > 0f);

            Assert.Equal(pushed, Push());
            Assert.Equal(1, attackScans);
        }

        [Fact]
        public void PlayerInWaterCountsDownAndSparesMinions()
        {
            Player p = ModFix.NewPlayer(1070f);
            // With no actions, the unpatched OnFixedUpdate throws NullReferenceException.
            p.data.playerActions = null;
            var water = p.gameObject.AddComponent<PlayerInWater_Mono>();
            water.player = p;
            ModFix.Without(() => Assert.IsType<NullReferenceException>(ModFix.Fault(water.OnFixedUpdate)), AccessTools.Method(typeof(PlayerInWater_Mono), "OnFixedUpdate"));

            // With both flags true and no water around, two patched updates bring both down to
            // false; a held jump then resets sinceJump to 0.
            water.hadWater = new[] { true, true };
            water.OnFixedUpdate();
            water.OnFixedUpdate();
            Assert.Equal(new[] { false, false }, water.hadWater);
            p.data.playerActions = new PlayerActions();
            p.data.playerActions.Jump.IsPressed = true;
            p.data.sinceJump = 1f;
            water.OnFixedUpdate();
            Assert.Equal(0f, p.data.sinceJump);
            InGame.Frames(1);
            // One frame later, the component has been destroyed; Unity's overloaded == makes a
            // destroyed component compare equal to null.
            Assert.True(water == null);
        }

        [Fact]
        public void WaterFindsEachColliderOnceWithoutLinecasts()
        {
            Player p = ModFix.NewPlayer(1080f);
            var water = ModFix.Made(new GameObject("Water", typeof(SpriteRenderer))).AddComponent<WaterMono>();
            water.transform.position = p.transform.position;
            // A 6-by-3 water sprite centred on the player covers it.
            water.transform.localScale = new Vector3(6f, 3f, 1f);
            Func<int> handled = ModFix.Count(AccessTools.Method(typeof(WaterMono), "HandleCollision"));
            int slow = 0;
            // Unpatched, one FixedUpdate handles the player's colliders more than once and fills
            // hits. Patched, HandleCollision runs exactly once, hits stays empty, and the player
            // gains PlayerInWater_Mono.
            ModFix.Without(() => { water.FixedUpdate(); slow = handled(); }, AccessTools.Method(typeof(WaterMono), "FixedUpdate"));
            Assert.True(slow > 1);
            Assert.NotEmpty(water.hits);

            // Count resets the counter to 0 and reuses the postfix that is already installed.
            handled = ModFix.Count(AccessTools.Method(typeof(WaterMono), "HandleCollision"));
            water.FixedUpdate();
            Assert.Equal(1, handled());
            Assert.Empty(water.hits);
            Assert.NotNull(p.GetComponent<PlayerInWater_Mono>());
        }

        [Fact]
        public void MirrorLeavesTheCollisionToTheGame()
        {
            Player p = ModFix.NewPlayer(1090f);
            p.gameObject.AddComponent<DevNullCardPack.Mirrored>();
            p.data.playerVel.velocity = new Vector2(5f, 0f);
            MethodInfo prefix = AccessTools.Method(typeof(DevNullCardPack.Patches.PlayerCollisionPatchFixedUpdate), "Prefix");
            PlayerCollision collision = p.GetComponent<PlayerCollision>();
            // Starting at +5 in x, the unpatched prefix returns false, which makes Harmony skip
            // the game's collision, and flips x to -5 itself. Patched, it returns true and leaves
            // velocity alone.
            ModFix.Without(() => Assert.False(DevNullCardPack.Patches.PlayerCollisionPatchFixedUpdate.Prefix(collision)), prefix);
            Assert.Equal(-5f, p.data.playerVel.velocity.x);

            Assert.True(DevNullCardPack.Patches.PlayerCollisionPatchFixedUpdate.Prefix(collision));
            Assert.Equal(-5f, p.data.playerVel.velocity.x);
        }

        [Fact]
        public void TomboyKnocksBackOnlyOnTheFirstHit()
        {
            Player owner = ModFix.NewPlayer(1100f), target = ModFix.NewPlayer(1110f);
            owner.data.currentCards.Add(UnboundLib.Utils.CardManager.GetCardInfoWithName("Tomboy"));
            var bullet = ModFix.Made(new GameObject("Bullet")).AddComponent<ProjectileHit>();
            bullet.ownPlayer = owner;
            bullet.transform.rotation = Quaternion.LookRotation(Vector3.right);
            var hit = new HitInfo { transform = target.transform };
            // The target already being in playersHit makes this hit a repeat. Unpatched, the
            // prefix still knocks the target back. Patched, it leaves velocity at zero until
            // playersHit is cleared and a first hit follows.
            bullet.playersHit.Add(target.data.healthHandler);
            ModFix.Without(() => Tomboy.ProjectileHitPatchHit.Prefix(bullet, hit), AccessTools.Method(typeof(Tomboy.ProjectileHitPatchHit), "Prefix"));
            Assert.NotEqual(Vector2.zero, target.data.playerVel.velocity);

            target.data.playerVel.velocity = Vector2.zero;
            Assert.True(Tomboy.ProjectileHitPatchHit.Prefix(bullet, hit));
            Assert.Equal(Vector2.zero, target.data.playerVel.velocity);
            bullet.playersHit.Clear();
            Tomboy.ProjectileHitPatchHit.Prefix(bullet, hit);
            Assert.NotEqual(Vector2.zero, target.data.playerVel.velocity);
        }

        [Fact]
        public void GluttonySubscribesOnce()
        {
            Player p = ModFix.NewPlayer(1120f);
            var consume = p.gameObject.AddComponent<ZomC_Cards.MonoBehaviours.ConsumeMono>();
            consume.player = p;
            // With the consumer ready, three unpatched frames leave three handlers on BlockAction.
            // After clearing it, three patched frames leave one.
            consume.ready = true;
            Block block = p.data.block;
            ModFix.Without(() => InGame.Frames(3), AccessTools.Method(consume.GetType(), "Update"));
            Assert.Equal(3, block.BlockAction.GetInvocationList().Length);

            block.BlockAction = null;
            InGame.Frames(3);
            Assert.Single(block.BlockAction.GetInvocationList());
        }
    }
}
