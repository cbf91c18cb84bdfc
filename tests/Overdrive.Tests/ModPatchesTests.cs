/*
 * Checks each Overdrive patch against the game running in-process: the same call is made with the
 * patch taken off through Guards.Without, then with it on, and the two results are compared. Count
 * measures whether a patched body actually ran. It adds its own Harmony prefix at the lowest
 * priority, so it reads the skip decision only after every other prefix has made it. Idle builds
 * components on inactive objects so that Unity's loop leaves them alone and the test drives their
 * methods itself. Most tests start with InGame.Boot, destroy what they create, and put shared game
 * state back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CR.MonoBehaviors;
using GearUpCards.MonoBehaviours.Visuals;
using HarmonyLib;
using PlayerTimeScale;
using RoundsWithBots.Pathfinding.Scanning;
using SpellsMod.Cards;
using UnityEngine;
using Xunit;
using Perf = PerformanceImprovements.PerformanceImprovements;

namespace Overdrive.Tests
{
    public class ModPatchesTests
    {
        /// <summary>
        /// Shared by every Count call. Count zeroes it before each action, so only one Count can be
        /// reading it at a time.
        /// </summary>
        private static int calls;
        /// <summary>
        /// Harmony passes __runOriginal as false once an earlier prefix has chosen to skip the
        /// target's body. Only runs where the body will execute are counted.
        /// </summary>
        private static void Tick(bool __runOriginal) => calls += __runOriginal ? 1 : 0;

        /// <summary>How many times the target's body ran while the action did, counted by a last prefix of the test's own.</summary>
        internal static int Count(MethodBase target, Action action)
        {
            var harmony = new Harmony("overdrive.tests.count");
            // Priority.Last makes this prefix run after Overdrive's own prefixes, so a skip they
            // decide is already visible in __runOriginal.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ModPatchesTests), nameof(Tick)) { priority = Priority.Last });
            calls = 0;
            try
            {
                action();
            }
            finally
            {
                // Unpatching by this helper's own id removes only the counting prefix and leaves
                // every other owner's patches in place.
                harmony.UnpatchAll("overdrive.tests.count");
            }
            return calls;
        }

        /// <summary>A stand-in object made inactive first, so the loop never runs its messages.</summary>
        private static T Idle<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            // Deactivating the object before AddComponent keeps Awake and Update from running, so
            // the component's fields stay unset when a test invokes its methods.
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void PatchesAreListedAndDisableLeavesThemOut()
        {
            string on = HostRun.Start().Line("Active:");
            // The disable list uses setting names, and one setting can remove several entries, for
            // example all the Guard: ones.
            string off = HostRun.Start("-overdrive-disable", "CachePerformanceImprovementsSettings,FixKnownBrokenBehaviours,CoalesceBulletScans,"
                + "LazyBotMapScanner,FastPlayerTimeScale,CacheObjectNames,FastAmmoBar").Line("Active:");
            foreach (string name in new[] { "PerfModSettingsCache", "Guard:FireballMono", "Guard:HolyFireMono", "Guard:IceTrailMono", "CoalesceBulletScans(2)",
                "LazyBotMapScanner(2)", "FastPlayerTimeScale+originFix", "CacheObjectNames(1)", "FastAmmoBar", "LightningSpotSearch" })
            {
                Assert.Contains(name, on);
                // Only the label before '(' or '+' must be missing, so "CoalesceBulletScans(2)"
                // checks "CoalesceBulletScans" and "FastPlayerTimeScale+originFix" checks
                // "FastPlayerTimeScale".
                Assert.DoesNotContain(name.Split('(', '+')[0], off);
            }
        }

        [Fact]
        public void PerfModSettingsAreServedFromTheCacheAndKeptInStep()
        {
            InGame.Boot();
            Perf.SetInt("BulletLimit", 3);
            // This writes the stored pref directly and skips SetInt, so the cache still holds 3
            // while the pref holds 7.
            PlayerPrefs.SetInt("PerformanceImprovements_bulletlimit", 7);
            // With the patch off, GetInt reads the pref and gets 7. With it on, the cached 3 comes
            // back, which shows reads never reach the pref.
            Guards.Without(() => Assert.Equal(7, Perf.GetInt("BulletLimit", 0)), AccessTools.Method(typeof(Perf), "GetInt"));
            Assert.Equal(3, Perf.GetInt("BulletLimit", 0));
            // SetInt through the patched path must also update the cache, so the next read gives
            // 5.
            Perf.SetInt("BulletLimit", 5);
            Assert.Equal(5, Perf.GetInt("BulletLimit", 0));
        }

        [Fact]
        public void BrokenBehavioursSkipUpdateOnceTheirPlayerOrTrailIsGone()
        {
            InGame.Boot();
            foreach (Component broken in new Component[] { Idle<FireballMono>(), Idle<HolyFireMono>(), Idle<IceTrailMono>() })
            {
                MethodInfo update = AccessTools.Method(broken.GetType(), "Update");
                // With the guard off, Update fails on its missing references. Reflection wraps
                // that exception in a TargetInvocationException.
                Guards.Without(() => Assert.Throws<TargetInvocationException>(() => update.Invoke(broken, null)), update);
                long skipped = KnownBrokenBehaviours.Skipped;
                update.Invoke(broken, null);
                // With the guard on, the same call is skipped instead, and each skip adds exactly
                // one to the counter.
                Assert.Equal(skipped + 1, KnownBrokenBehaviours.Skipped);
                UnityEngine.Object.Destroy(broken.gameObject);
            }
        }

        [Fact]
        public void BulletScansOfSeveralCardsRunOnceAtTheEndOfTheFrame()
        {
            InGame.Boot();
            MethodInfo[] resets = { AccessTools.Method(typeof(GunChargePatch.Patches.CheckBulletsAfterGettingCards), "SetOnReset"),
                AccessTools.Method(typeof(SimulationChamber.Patches.CheckBulletsAfterGettingCards), "SetOnReset") };
            ProjectileInit init = Idle<ProjectileInit>();
            // Both scans are unpatched, but only the first one is invoked. Its component appears
            // at once, which shows an unpatched scan is not deferred.
            Guards.Without(() => resets[0].Invoke(null, new object[] { null }), resets);
            Assert.NotNull(init.GetComponent<GunChargePatch.ChargeOnReset>());

            int deferred = ProjectileScanCoalescer.Deferred, runs = ProjectileScanCoalescer.Runs;
            // Three cards times two scan methods gives six calls. Each call is deferred, and none
            // of them touches the projectile yet.
            for (int card = 0; card < 3; card++)
                foreach (MethodInfo reset in resets)
                    reset.Invoke(null, new object[] { null });
            Assert.Null(init.GetComponent<SimulationChamber.ReplayOnReset>());
            // The deferred work runs once at the end of the frame. That gives Deferred +6 but Runs
            // +1.
            InGame.Frames(1);
            Assert.NotNull(init.GetComponent<SimulationChamber.ReplayOnReset>());
            Assert.Equal(deferred + 6, ProjectileScanCoalescer.Deferred);
            Assert.Equal(runs + 1, ProjectileScanCoalescer.Runs);
            UnityEngine.Object.Destroy(init.gameObject);
        }

        [Fact]
        public void BotMapIsScannedOnlyWhenABotAsks()
        {
            InGame.Boot();
            MapScanner scanner = UnityEngine.Object.FindObjectOfType<MapScanner>();
            MethodInfo tick = AccessTools.Method(typeof(MapScanner), "FixedUpdate");
            // The coordinates lie off any real map, so their presence in nodes shows that no
            // rescan has replaced the list.
            var mark = new Vector2(-999f, -999f);
            Action marked = () => scanner.nodes = new List<Vector2> { mark };
            marked();
            // Unpatched, every FixedUpdate rescans, so the mark disappears. Patched, the tick
            // leaves nodes alone and the mark stays.
            Guards.Without(() => tick.Invoke(scanner, null), tick);
            Assert.DoesNotContain(mark, scanner.nodes);

            marked();
            tick.Invoke(scanner, null);
            Assert.Contains(mark, scanner.nodes);
            // A bot in battle asks for its path node as it moves, and that scans the map, once a tick.
            Player bot = ModFix.NewPlayer(0f);
            bot.gameObject.AddComponent<PlayerAI>();
            List<Player> players = PlayerManager.instance.players;
            // The players list and battleOngoing are shared game state. The finally block restores
            // both, so later tests see the game as it was before.
            PlayerManager.instance.players = new List<Player> { bot };
            GameManager.instance.battleOngoing = true;
            try
            {
                InGame.Frames(1);
            }
            finally
            {
                GameManager.instance.battleOngoing = false;
                PlayerManager.instance.players = players;
                UnityEngine.Object.DestroyImmediate(bot.gameObject);
            }
            Assert.DoesNotContain(mark, scanner.nodes);
            marked();
            // A direct query made after the bot's frame leaves the nodes as they are, so the mark
            // survives.
            scanner.GetVaildNodeInRange(Vector2.zero, 5f);
            Assert.Contains(mark, scanner.nodes);
        }

        [Fact]
        public void TimeScaleIsOneWithoutEffectsAndCachedForTheFrame()
        {
            InGame.Boot();
            Player player = new GameObject("AtOrigin").AddComponent<Player>();
            MethodInfo get = AccessTools.Method(typeof(PlayerExtension), "GetTimeScale");
            // At the origin, the unpatched GetTimeScale returns 0, while the patched one returns 1
            // when no time effects are present.
            Guards.Without(() => Assert.Equal(0f, player.GetTimeScale()), get);
            Assert.Equal(1f, player.GetTimeScale());

            // A new frame drops the cached value, so the first effect added afterwards is seen.
            InGame.Frames(1);
            player.gameObject.AddComponent<PlayerTimeScale.PlayerTimeScale>().scale = 0.5f;
            Assert.Equal(0.5f, player.GetTimeScale());
            player.gameObject.AddComponent<PlayerTimeScale.PlayerTimeScale>().scale = 4f;
            // A second effect with scale 4 is ignored within the same frame because the value is
            // cached. Unpatched, the product 0.5 × 4 = 2 is computed at once.
            Assert.Equal(0.5f, player.GetTimeScale());
            Guards.Without(() => Assert.Equal(2f, player.GetTimeScale()), get);
            InGame.Frames(1);
            // After the next frame the cache is refilled, and the patched call also reports 2.
            Assert.Equal(2f, player.GetTimeScale());
            UnityEngine.Object.Destroy(player.gameObject);
        }

        [Fact]
        public void BulletLifetimeAdjustmentSkippedWhileEveryPlayerRunsAtNormalTime()
        {
            InGame.Boot();
            RemoveAfterSeconds bullet = Idle<RemoveAfterSeconds>();
            MethodInfo adjust = AccessTools.Method(typeof(GunPatches), nameof(GunPatches.PatchMoveTransformUpdate));
            List<Player> players = PlayerManager.instance.players;
            try
            {
                // With an empty player list, every player counts as running at normal time. One
                // frame lets the patch observe that.
                PlayerManager.instance.players = new List<Player>();
                InGame.Frames(1);
                // Patched, the adjustment body is skipped, so Count sees 0 runs. Unpatched, it
                // runs once.
                Assert.Equal(0, Count(adjust, () => GunPatches.PatchMoveTransformUpdate(bullet)));
                Guards.Without(() => Assert.Equal(1, Count(adjust, () => GunPatches.PatchMoveTransformUpdate(bullet))), adjust);
            }
            finally
            {
                PlayerManager.instance.players = players;
                UnityEngine.Object.Destroy(bullet.gameObject);
            }
        }

        [Fact]
        public void VfxNamesAreReadOnceNotEveryFrame()
        {
            InGame.Boot();
            var bullet = new GameObject("Bullet_Test");
            // The parent is inactive, so only the explicit Update calls below touch the VFX
            // component.
            bullet.SetActive(false);
            BulletVFXScale vfx = new GameObject("Glow").AddComponent<BulletVFXScale>();
            vfx.transform.SetParent(bullet.transform, false);
            MethodInfo update = AccessTools.Method(typeof(BulletVFXScale), "Update");
            MethodInfo name = AccessTools.PropertyGetter(typeof(Component), "name");
            Action frames = () => { for (int i = 0; i < 5; i++) update.Invoke(vfx, null); };
            // Unpatched, each of the 5 updates reads the name, giving 5 reads. Patched, the name
            // is read at most once and reused.
            Guards.Without(() => Assert.Equal(5, Count(name, frames)), update);
            Assert.True(Count(name, frames) <= 1);
            // The scale still comes out as 2, so caching the name does not change the result.
            Assert.Equal(2f, vfx.transform.localScale.x);
            UnityEngine.Object.Destroy(bullet);
        }

        [Fact]
        public void AmmoBarIsCappedAndOnlyItsDifferenceRedrawn()
        {
            InGame.Boot();
            GunAmmo ammo = Idle<GunAmmo>();
            Transform bar = ammo.transform;
            ammo.populate = ammo.gameObject.AddComponent<Populate>();
            ammo.populate.setTargetsActive = true;
            ammo.populate.target = new GameObject("Icon");
            ammo.populate.target.AddComponent<CurveAnimation>();
            ammo.populate.target.transform.SetParent(bar, false);
            // The icon template sits inactive as child 0. Each populated icon becomes a further
            // child of the bar.
            ammo.populate.target.SetActive(false);
            ammo.maxAmmo = 100;
            Guards.Without(ammo.ReDrawTotalBullets, AccessTools.Method(typeof(GunAmmo), nameof(GunAmmo.ReDrawTotalBullets)),
                AccessTools.Method(typeof(GunAmmo), nameof(GunAmmo.SetActiveBullets)));
            // Unpatched, the bar gets one icon per bullet: 100 icons plus the template makes 101
            // children.
            Assert.Equal(101, bar.childCount);

            ammo.ReDrawTotalBullets();
            // Patched, icons are capped at 60: 60 plus the template makes 61 children.
            Assert.Equal(61, bar.childCount);
            Assert.Equal(60, ammo.populate.times);
            long removed = AmmoBar.IconsRemoved;
            ammo.maxAmmo = 10;
            ammo.ReDrawTotalBullets();
            Assert.Equal(11, bar.childCount);
            // Going from 60 to 10 icons removes the difference of 50 instead of rebuilding the
            // whole bar.
            Assert.Equal(removed + 50, AmmoBar.IconsRemoved);
            ammo.currentAmmo = 4;
            ammo.SetActiveBullets(false);
            // With 4 bullets, icons at children 1 to 4 animate in and icons from child 5 on
            // animate out.
            Assert.Equal(CurveAnimationUse.In, bar.GetChild(4).GetComponent<CurveAnimation>().currentState);
            Assert.Equal(CurveAnimationUse.Out, bar.GetChild(5).GetComponent<CurveAnimation>().currentState);
            UnityEngine.Object.Destroy(ammo.gameObject);
        }

        [Fact]
        public void LightningSpotIsProbedWithoutTheArrayAndDecidesTheSame()
        {
            InGame.Boot();
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Map") };
            wall.transform.position = new Vector3(0f, 300f, 0f);
            // The wall is centred at y 300 and is 4 tall, so it covers y 298 to 302.
            wall.AddComponent<BoxCollider2D>().size = new Vector2(4f, 4f);
            // The card's effect hooks itself on the player's block at Start; each block here is off cooldown.
            Player player = ModFix.NewPlayer(0f);
            player.gameObject.AddComponent<LightninglMono>();
            InGame.Frames(1);
            // A zero cooldown lets every TryBlock succeed, and each block calls OnBlock.
            player.data.block.cooldown = 0f;
            MethodInfo onBlock = AccessTools.Method(typeof(LightninglMono), nameof(LightninglMono.OnBlock));
            MethodInfo all = AccessTools.Method(typeof(Physics2D), nameof(Physics2D.OverlapPointAll));
            Func<Vector3, Vector3> strike = aim =>
            {
                player.transform.position = new Vector3(0f, 290f, 0f);
                player.data.input.aimDirection = aim;
                player.data.block.TryBlock();
                return player.transform.position;
            };
            // A strike downward moves the player from 290 to 280, so an upward strike would land
            // at 300, inside the wall. It is refused, and the player stays at 290. Unpatched, the
            // check makes one OverlapPointAll call.
            Guards.Without(() => Assert.Equal(1, Count(all, () => Assert.Equal(290f, strike(Vector3.up).y))), onBlock);
            // Patched, both strikes make the same choices with no OverlapPointAll calls.
            Assert.Equal(0, Count(all, () =>
            {
                Assert.Equal(290f, strike(Vector3.up).y);
                Assert.Equal(280f, strike(Vector3.down).y);
            }));
            UnityEngine.Object.Destroy(wall);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
