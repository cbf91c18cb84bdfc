/*
 * Each test uses the local Without helper to take the patches declared by ModFixesG4 (or by the
 * given classes) off target methods, asserts the unpatched behaviour, then asserts the patched
 * behaviour once Without has put them back. Fault calls a method by reflection and returns the
 * exception it threw, so asserts can compare the two cases. Counted attaches a counting postfix
 * under a separate Harmony id and reads the shared static calls field. WithPlayers swaps the
 * PlayerManager's list for fresh players and always restores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AALUND13Cards.Standard.MonoBehaviours.ProjectilesEffects;
using CoolRoundsModLol.RoundsEffects;
using CPCComplex.MonoBehaviours;
using CPCCore.Extensions;
using DamageIndicators;
using HarmonyLib;
using Photon.Pun;
using Redo.MonoBehaviours;
using RootAdvancedCards.GunEffects;
using UnboundLib.Utils;
using UnityEngine;
using VarietyCards.MonoBehaviours;
using WillsWackyManagers.MonoBehaviours;
using WillsWackyManagers.Utils;
using Xunit;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>
    /// ModFixesG4 in the booted game: each mod's fault with the fix's patches taken off its targets, then the
    /// fixed behaviour with them back.
    /// </summary>
    public class ModFixesG4Tests
    {
        [Fact]
        public void DefaultRunListsEveryFix()
        {
            // Reads the run's log line starting with Active: and takes the names after "[mods] ".
            string active = HostRun.Start().Line("Active:");
            // Skips the seven characters of "[mods] ", then splits the rest on ", " into single
            // names.
            string[] mods = active.Substring(active.IndexOf("[mods] ") + 7).Trim().Split(", ");
            // Each name must be a whole entry of the list; a substring of another entry does not
            // count.
            foreach (string fix in new[] { "AALUND13StandardHitGuard", "DamageIndicatorThrottle", "WhynackUppercutGate", "BlockedOwnerGuard",
                "CapitalistHealFix", "CardByNameCache", "GunChargeAimGuard", "CurseConditionNoLog", "WildShotsSyncedRoll",
                "SwapEffectSyncedPick", "SentryGunSyncThrottle", "TrailBulletGuard", "MADExplodeCooldown", "ShotBustOwnerDestroy" })
                Assert.Contains(fix, mods);
        }

        [Fact]
        public void OwnerlessBulletsNoLongerThrowInHitBlockAndTrailHooks()
        {
            InGame.Boot();
            // The bullet's ProjectileHit is never given an owner.
            var bullet = new GameObject("Ownerless", typeof(PhotonView), typeof(ProjectileHit)).GetComponent<ProjectileHit>();
            // The bullet hits a blocking player: its hit RPC hands it to the shield, through the mods' blocked prefixes.
            Player blocker = ModFix.NewPlayer(5000f);
            // The blocker is blocking when the hit RPC arrives, so the hit goes through the
            // blocked prefixes.
            blocker.data.block.TryBlock();
            MethodInfo doHit = AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit));
            MethodInfo hit = AccessTools.Method(typeof(AALUND13Cards.Standard.Patches.ProjectileHitPatch), "Prefix");
            MethodInfo[] blocked = { AccessTools.Method(typeof(AALUND13Cards.Core.Patches.BlockPatch), "BlockedPrefix"),
                AccessTools.Method(typeof(AALUND13Cards.Standard.Patches.BlockPatch), "BlockedPrefix"),
                AccessTools.Method(typeof(RootAdvancedCards.Patches.BlockPatchblocked), "Prefix") };
            // blockedArgs carries the blocker's ViewID and a final true, which route the call to
            // the blocker's shield.
            object[] hitArgs = { bullet, Vector2.zero, Vector2.right, -1 }, blockedArgs = { Vector2.zero, Vector2.zero, Vector2.right, blocker.data.view.ViewID, -1, true };
            // Trail effects: one on a bullet without a view, one not started yet (no local trail) on an ownerless bullet.
            var noView = new GameObject("NoView", typeof(ProjectileHit)).AddComponent<TrailBulletEffect>();
            // No frame passes after AddComponent, so Unity has not yet run this trail's Start.
            var unstarted = bullet.gameObject.AddComponent<TrailBulletEffect>();
            MethodInfo update = AccessTools.Method(typeof(TrailBulletEffect), "Update"), destroy = AccessTools.Method(typeof(TrailBulletEffect), "OnDestroy");
            (MethodBase m, object target, object[] args)[] calls = new (MethodBase, object, object[])[] { (hit, null, hitArgs), (update, noView, null), (update, unstarted, null),
                (destroy, unstarted, null), (doHit, bullet, blockedArgs) }.ToArray();

            // RPCA_DoHit is left patched, since its exception comes from the three blocked
            // prefixes taken off with the others; Distinct stops a target from being collected
            // twice.
            Without(calls.Select(c => c.m).Where(m => m != doHit).Concat(blocked).Distinct(), () => Assert.All(calls, c => Assert.IsType<NullReferenceException>(Fault(c.m, c.target, c.args))));
            // With the patches back none of the five calls throws.
            Assert.All(calls, c => Assert.Null(Fault(c.m, c.target, c.args)));
            // The patched prefix returns true, so the game's own hit code still runs.
            Assert.Equal(true, hit.Invoke(null, hitArgs));
            // The unstarted trail, destroyed above, is left inactive.
            Assert.False(unstarted.active);
            Object.DestroyImmediate(bullet.gameObject);
            Object.DestroyImmediate(noView.gameObject);
            Object.DestroyImmediate(blocker.gameObject);
        }

        [Fact]
        public void HealsAreCoalescedAndPaidOnlyToOtherCapitalists()
        {
            // Two players, ids and teams 0 and 1.
            WithPlayers(2, ps =>
            {
                MethodInfo spawn = AccessTools.Method(typeof(EntryPoint), "SpawnDamageIndicator"), update = AccessTools.Method(typeof(DamageIndicator), "Update");
                // Heals of 10, 5, 3 and 2, 0.1 s apart: one indicator each without the fix, 10 and then the held 10 with it.
                float[] Shown(Player target)
                {
                    // Six frames between heals, given as 0.1 s in the comment above.
                    foreach (float heal in new[] { 10f, 5f, 3f, 2f })
                    {
                        EntryPoint.SpawnDamageIndicator(target, heal, true);
                        InGame.Frames(6);
                    }
                    // Reads the values of every indicator attached to this target's transform.
                    return Object.FindObjectsOfType<DamageIndicator>().Where(d => d.target == target.transform).Select(d => d.value).ToArray();
                }
                // Unpatched, the four heals show four indicators.
                Without(new[] { spawn }, () => Assert.Equal(new[] { 10f, 5f, 3f, 2f }, Shown(ps[0])));
                // Patched, the first heal shows 10 and the next three are held and summed: 5 + 3 +
                // 2 = 10.
                Assert.Equal(new[] { 10f, 10f }, Shown(ps[1]));

                // An indicator whose player is gone: Update throws every frame without the fix; with it, it goes.
                DamageIndicator orphan = new GameObject("Orphan").AddComponent<DamageIndicator>();
                orphan.target = new GameObject("Gone", typeof(CharacterData)).transform;
                // Destroys the target at once, so the indicator refers to a destroyed transform.
                Object.DestroyImmediate(orphan.target.gameObject);
                Without(new[] { update }, () => Assert.NotNull(Fault(update, orphan)));
                Assert.Null(Fault(update, orphan));
                InGame.Frames(1);
                // Patched, Update no longer throws, and after a frame the orphan indicator is
                // gone.
                Assert.True(orphan == null);

                // Capitalists: a heal pays every Capitalist a cut, the healed player's own too; with the fix only the others'.
                MethodInfo pay = AccessTools.Method(typeof(VarietyCards.Patches.HealthHandler_Patch), "Heal");
                foreach (Player p in ps)
                    p.gameObject.AddComponent<Capitalist_Mono>();
                // One frame so both Capitalist_Mono components have started.
                InGame.Frames(1);
                Gun healed = ps[0].data.weaponHandler.gun, other = ps[1].data.weaponHandler.gun;
                (bool, bool) Paid(float health)
                {
                    // Both guns reset to damage 1, so any rise shows a payment.
                    healed.damage = other.damage = 1f;
                    ps[0].data.health = health;
                    ps[0].data.healthHandler.Heal(10f);
                    return (healed.damage > 1f, other.damage > 1f);
                }
                // Unpatched, the healed player's own gun is paid as well.
                Without(new[] { pay }, () => Assert.Equal((true, true), Paid(50f)));
                Assert.Equal((false, true), Paid(50f));
                // Healed at 100 health, neither gun is paid.
                Assert.Equal((false, false), Paid(100f));
            });
        }

        [Fact]
        public void WildShotsAndSwapPickTheSameOnEveryClient()
        {
            WithPlayers(4, ps =>
            {
                // Wild Shots: the same shot rolled 40 times at 50 % is split without the fix; with it, the view decides.
                var wild = ps[0].gameObject.AddComponent<WildShots_Mono>();
                // Each backwards roll adds a child to the shot, so counting children counts
                // backwards rolls.
                wild.bulletMono = new GameObject("Backwards");
                var shot = new GameObject("Shot", typeof(PhotonView), typeof(ProjectileHit));
                MethodInfo roll = AccessTools.Method(typeof(WildShots_Mono), "OnShootProjectileAction");
                int Rolls(int viewID, int times)
                {
                    // The shot's ViewID is the only input that changes between calls.
                    shot.GetComponent<PhotonView>().ViewID = viewID;
                    int before = shot.transform.childCount;
                    for (int i = 0; i < times; i++)
                        wild.OnShootProjectileAction(shot);
                    return shot.transform.childCount - before;
                }
                wild.backwardsChance = 50;
                // Unpatched, 40 rolls at 50% are a mix, neither all forward nor all backwards.
                Without(new[] { roll }, () => Assert.InRange(Rolls(1, 40), 1, 39));
                wild.backwardsChance = 25;
                foreach (int id in new[] { 1, 2, 3, 1001, 1002, 1003 })
                    Assert.Equal(id == 2 || id == 3 || id == 1001 ? 3 : 0, Rolls(id, 3));
                Object.DestroyImmediate(shot);

                // Swap: player 2 blocks and swaps places with an enemy. Unfixed picks vary; fixed ones restart with the counters.
                Player owner = ps[2];
                SwapEffect effect = owner.gameObject.AddComponent<SwapEffect>();
                // Its Start hooks the swap on the owner's block; each block here is off cooldown.
                InGame.Frames(1);
                owner.data.block.cooldown = 0f;
                // Taken only for swap.Method, the target whose patches Without takes off.
                Action<BlockTrigger.BlockTriggerType> swap = effect.GetDoBlockAction(owner, owner.data.block);
                Player Swapped()
                {
                    for (int i = 0; i < ps.Length; i++)
                        ps[i].transform.position = new Vector3(i * 10f, 50f, 0f);
                    owner.data.block.TryBlock();
                    // The player swapped with the owner is the one now on the owner's old spot.
                    return ps.Single(p => p != owner && p.transform.position == new Vector3(20f, 50f, 0f));
                }
                var unfixed = new HashSet<Player>();
                Without(new[] { swap.Method }, () =>
                {
                    for (int i = 0; i < 30; i++)
                        unfixed.Add(Swapped());
                });
                // Unpatched, thirty swaps choose more than one partner.
                Assert.True(unfixed.Count > 1);
                for (int i = 0; i < 3; i++)
                {
                    ((IEnumerator)AccessTools.Method(typeof(ModFixesG4), "ResetSwapCounters").Invoke(null, new object[] { null })).MoveNext();
                    // After each reset the patched swap chooses ps[1] again.
                    Assert.Same(ps[1], Swapped());
                }
            });
        }

        [Fact]
        public void OwnerAndMasterOnlyWorkStaysWithOwnerAndMaster()
        {
            bool offline = PhotonNetwork.OfflineMode;
            WithPlayers(2, ps =>
            {
                // Online and outside a room, this client is not the master.
                PhotonNetwork.OfflineMode = false;
                PhotonNetwork.LeaveRoom();

                // Whynack: a client that is not the master uppercuts the enemy too, unless fixed; offline it still does.
                MethodInfo whynack = AccessTools.Method(typeof(CPCCharacters.Patches.PlayerCollisionPatch), "Prefix");
                ps[0].data.stats.GetAdditionalData().whynackUpper = true;
                // ps[0] moves upward at 100 with whynackUpper, and ps[1] stands one unit to its
                // right.
                ps[0].data.playerVel.velocity = new Vector2(0f, 100f);
                ps[1].transform.position = ps[0].transform.position + Vector3.right;
                float Uppercut()
                {
                    ps[1].data.playerVel.velocity = Vector2.zero;
                    // Invokes the prefix directly on ps[0]'s PlayerCollision, giving ps[1]'s
                    // resulting vertical speed.
                    whynack.Invoke(null, new object[] { ps[0].GetComponent<PlayerCollision>() });
                    return ps[1].data.playerVel.velocity.y;
                }
                Without(new[] { whynack }, () => Assert.True(Uppercut() > 0f));
                // Patched, a non-master client gives no uppercut.
                Assert.Equal(0f, Uppercut());
                PhotonNetwork.OfflineMode = true;
                // In offline mode the patched prefix still uppercuts.
                Assert.True(Uppercut() > 0f);
                PhotonNetwork.OfflineMode = false;

                // MAD: the dead owner asks for its explosion every frame until the fuse has burnt; fixed, once.
                ps[0].data.dead = true;
                // Moves ps[1] far away, at x = -100.
                ps[1].transform.position = Vector3.left * 100f;
                MethodInfo madUpdate = AccessTools.Method(typeof(MutuallyAssuredDestructionEffect), "Update"), explode = AccessTools.Method(typeof(MutuallyAssuredDestructionEffect), "RPC_Explode");
                // Counts RPC_Explode over 40 frames with a fresh MAD effect on the dead owner.
                int Explosions() => Counted(explode, () =>
                {
                    var mad = ps[0].gameObject.AddComponent<MutuallyAssuredDestructionEffect>();
                    InGame.Frames(40);
                    Object.DestroyImmediate(mad);
                });
                // Unpatched, the explosion is asked for more than five times in 40 frames.
                Without(new[] { madUpdate, explode }, () => Assert.True(Explosions() > 5));
                // Patched, it is asked for once.
                Assert.Equal(1, Explosions());

                // Shot Bust on a bullet another client owns: PUN refuses the network destroy (its error) unless fixed; the owner's bursts.
                int errors = 0;
                // Counts error-type log lines that mention network-remove.
                Application.LogCallback onLog = (text, trace, type) => errors += type == LogType.Error && text.Contains("network-remove") ? 1 : 0;
                Application.logMessageReceived += onLog;
                GameObject Bust(bool mine)
                {
                    var bust = new GameObject("Bust", typeof(PhotonView));
                    bust.GetComponent<PhotonView>().IsMine = mine;
                    bust.AddComponent<ShotBustBullet>();
                    // Twenty frames for the ShotBustBullet to act on its view.
                    InGame.Frames(20);
                    return bust;
                }
                Without(new[] { AccessTools.Method(typeof(ShotBustBullet), "LateUpdate") }, () => Object.DestroyImmediate(Bust(false)));
                // Unpatched, the bullet owned by another client logs the network-remove error.
                Assert.True(errors > 0);
                errors = 0;
                // Patched, the other client's bullet logs nothing and has to be destroyed here.
                Object.DestroyImmediate(Bust(false));
                // The owned bullet destroyed itself during its 20 frames, so it compares equal to
                // null.
                Assert.True(Bust(true) == null);
                Application.logMessageReceived -= onLog;
                Assert.Equal(0, errors);
            });
            // Restores offline mode once WithPlayers has restored the players.
            PhotonNetwork.OfflineMode = offline;
        }

        [Fact]
        public void SentrySyncIsThrottledAndWaitsForItsBarrel()
        {
            WithPlayers(0, ps =>
            {
                // No frame passes, so Start has not built the barrel yet.
                var sentry = new GameObject("Sentry", typeof(PhotonView)).AddComponent<SentryGunMono>();
                MethodInfo sync = AccessTools.Method(typeof(SentryGunMono), "SyncDir"), update = AccessTools.Method(typeof(SentryGunMono), "Update");
                // A SyncDir arriving before Start has built the barrel.
                Without(new[] { sync }, () => Assert.IsType<NullReferenceException>(Fault(sync, sentry, 0f, Vector3.zero)));
                // Patched, an early SyncDir no longer throws.
                Assert.Null(Fault(sync, sentry, 0f, Vector3.zero));
                // Ten frames aiming the same way: ten RPCs without the fix, one per 0.1 s with it.
                Without(new[] { sync, update }, () => Assert.Equal(10, Counted(sync, () => InGame.Frames(10))));
                // Patched, ten frames give two SyncDir calls.
                Assert.Equal(2, Counted(sync, () => InGame.Frames(10)));
                Object.DestroyImmediate(sentry.gameObject);
            });
        }

        [Fact]
        public void CardLookupsAreCachedAndCurseChecksDoNotLog()
        {
            InGame.Boot();
            MethodInfo byName = AccessTools.Method(typeof(ModdingUtils.Utils.Cards), "GetCardWithObjectName");
            ModdingUtils.Utils.Cards cards = ModdingUtils.Utils.Cards.instance;
            CardInfo card = CardManager.activeCards[0];
            // CountRun counts only calls whose original body ran, so a lookup answered by the
            // patch counts 0.
            int Scans(string name, CardInfo expected) => Counted(byName, () =>
            {
                for (int i = 0; i < 5; i++)
                    Assert.Same(expected, cards.GetCardWithObjectName(name));
            }, nameof(CountRun));
            // Unpatched, five lookups scan five times.
            Without(new[] { byName }, () => Assert.Equal(5, Scans(card.gameObject.name, card)));
            // Patched, the found card comes back five times with no scan.
            Assert.Equal(0, Scans(card.gameObject.name, card));
            // An unknown name scans once and then returns null from then on.
            Assert.Equal(1, Scans("No such card", null));

            // The curse check logs a line per call; fixed, the same answers without a line.
            MethodInfo condition = AccessTools.Method(typeof(CurseManager), "CanDrawCursesCondition");
            CurseManager curses = CurseManager.instance;
            CardInfo curse = CardManager.GetCardInfoWithName("Wild Shots");
            Player allowed = new GameObject("Allowed", typeof(Player)).GetComponent<Player>(), other = new GameObject("Other", typeof(Player)).GetComponent<Player>();
            // Lets allowed draw curses; other is never allowed.
            curses.PlayerCanDrawCurses(allowed);
            int lines = 0;
            Application.LogCallback onLog = (text, trace, type) => lines += text.Contains("[Curse Manager]") ? 1 : 0;
            Application.logMessageReceived += onLog;
            // The unpatched check logs one line.
            Without(new[] { condition }, () => Assert.True(curses.CanDrawCursesCondition(allowed, curse)));
            Assert.Equal(1, lines);
            // Patched, the answers are allowed with a curse true, other with a curse false, and
            // other with a plain card true.
            Assert.Equal((true, false, true), (curses.CanDrawCursesCondition(allowed, curse), curses.CanDrawCursesCondition(other, curse), curses.CanDrawCursesCondition(other, card)));
            Application.logMessageReceived -= onLog;
            // Still one line: the three patched checks logged none.
            Assert.Equal(1, lines);
            Object.DestroyImmediate(allowed.gameObject);
            Object.DestroyImmediate(other.gameObject);
        }

        [Fact]
        public void ChargeAimCorrectionSkipsPlayersWithoutActions()
        {
            InGame.Boot();
            var minion = new GameObject("Minion");
            // Adding components to an inactive object does not run their Awake, so data has no
            // playerActions.
            minion.SetActive(false);
            var data = minion.AddComponent<CharacterData>();
            var input = minion.AddComponent<GeneralInput>();
            MethodInfo[] aims = { AccessTools.Method(typeof(GunChargePatch.Patches.GeneralInput_Patch), "AimCorrection"),
                AccessTools.Method(typeof(GunChargePatch.Patches.GeneralInput_Patch), "AimCorrectionIn0G") };
            // Without this fix and ModFixesG6's copy of it the aim correction throws; with this one alone it is skipped.
            Without(aims, () => Assert.All(aims, m => Assert.IsType<NullReferenceException>(Fault(m, null, input, data))), typeof(ModFixesG4), typeof(ModFixesG6));
            // With only ModFixesG6's off, ModFixesG4's patch alone skips the aim corrections.
            Without(aims, () => Assert.All(aims, m => Assert.Null(Fault(m, null, input, data))), typeof(ModFixesG6));
            Object.DestroyImmediate(minion);
        }

        // ------------------------------------------------------------------------------------------- helpers

        /// <summary>Runs body with the patches of these classes (by default ModFixesG4) taken off the targets, then puts them back.</summary>
        private static void Without(IEnumerable<MethodBase> targets, Action body, params Type[] owners)
        {
            InGame.Boot();
            // With no owners given, only ModFixesG4's patches are taken.
            owners = owners.Length == 0 ? new[] { typeof(ModFixesG4) } : owners;
            var taken = new List<(MethodBase target, HarmonyLib.Patch patch, HarmonyPatchType kind)>();
            foreach (MethodBase m in targets)
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
                // Collects prefixes, postfixes and transpilers whose patch method is declared by
                // one of the owners, so other mods' patches on the same target stay.
                foreach (var (list, kind) in new[] { (info.Prefixes, HarmonyPatchType.Prefix), (info.Postfixes, HarmonyPatchType.Postfix), (info.Transpilers, HarmonyPatchType.Transpiler) })
                    taken.AddRange(list.Where(p => owners.Contains(p.PatchMethod.DeclaringType)).Select(p => (m, p, kind)));
            }
            foreach (var t in taken)
                Plugin.Harmony.Unpatch(t.target, t.patch.PatchMethod);
            try
            {
                body();
            }
            finally
            {
                foreach (var t in taken)
                {
                    // The original priority is kept, so the order among the target's other patches
                    // is as before.
                    var h = new HarmonyMethod(t.patch.PatchMethod) { priority = t.patch.priority };
                    Plugin.Harmony.Patch(t.target, prefix: t.kind == HarmonyPatchType.Prefix ? h : null,
                        postfix: t.kind == HarmonyPatchType.Postfix ? h : null, transpiler: t.kind == HarmonyPatchType.Transpiler ? h : null);
                }
            }
        }

        /// <summary>The exception the call throws, or null.</summary>
        private static Exception Fault(MethodBase m, object target, params object[] args)
        {
            try
            {
                // MethodBase.Invoke wraps whatever the call throws in TargetInvocationException.
                m.Invoke(target, args);
                return null;
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is the one the method threw; other exceptions, such as a
                // wrong argument list, propagate.
                return e.InnerException;
            }
        }

        /// <summary>
        /// One field shared by both counters and every Counted call.
        /// </summary>
        private static int calls;
        private static void Count() => calls++;
        /// <summary>
        /// __runOriginal is Harmony's flag for whether the original body ran after the prefixes.
        /// </summary>
        private static void CountRun(bool __runOriginal) => calls += __runOriginal ? 1 : 0;

        /// <summary>How often m was called during body (CountRun: how often its own body ran), counted under the tests' own Harmony id.</summary>
        private static int Counted(MethodBase m, Action body, string counter = nameof(Count))
        {
            // A separate Harmony id, so UnpatchAll below removes only the counter and no mod
            // patches.
            var harmony = new Harmony("overdrive.tests.g4");
            calls = 0;
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(ModFixesG4Tests), counter));
            try
            {
                body();
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
            return calls;
        }

        /// <summary>Runs body with n fresh players (ids and teams 0..n-1) as the only ones in the PlayerManager.</summary>
        private static void WithPlayers(int n, Action<Player[]> body)
        {
            InGame.Boot();
            List<Player> saved = PlayerManager.instance.players;
            Player[] ps = Enumerable.Range(0, n).Select(i =>
            {
                // Player i is made at x = i * 10, y = 50.
                GameObject go = Object.Instantiate(PlayerAssigner.instance.playerPrefab, new Vector3(i * 10f, 50f, 0f), Quaternion.identity);
                go.SetActive(true);
                Player p = go.GetComponent<Player>();
                p.playerID = p.teamID = i;
                // Gives each player a new PlayerActions, so input code has actions to read.
                p.data.playerActions = new PlayerActions();
                return p;
            }).ToArray();
            // Replaces the whole list, so the test's players are the only ones the manager knows.
            PlayerManager.instance.players = ps.ToList();
            try
            {
                body(ps);
            }
            finally
            {
                // Restores the saved list and destroys the test's players, even when body throws.
                PlayerManager.instance.players = saved;
                foreach (Player p in ps)
                    Object.DestroyImmediate(p.gameObject);
            }
        }
    }
}
