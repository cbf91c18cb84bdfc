/*
 * Checks Overdrive's changes to game and mod code: card layout on wide screens, a kill counter's
 * placement, minion handling, a stat reset, input hooks for players without actions, hit prefixes
 * of ownerless bullets, and several scans that now run once or are throttled. Most tests first
 * call the affected method inside Guards.Without, which switches Overdrive's guard off for the
 * listed methods, to pin the behaviour without it. They then call it again with the guard on and
 * check the new result. Players come from Guards.NewPlayer and leave through Guards.Depart in
 * finally, where shared lists, settings and the screen resolution are also put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BizarreJoJoStands;
using CCC.Cards;
using DrawNCards;
using HarmonyLib;
using MildMayhem;
using ModdingUtils.AIMinion;
using ModdingUtils.AIMinion.Extensions;
using Simple_Gamemodes.Monos;
using TabInfo.Utils;
using TTGC.Cards;
using UnityEngine;
using WeaponsManager.Utilities;
using Xunit;

namespace Overdrive.Tests
{
    public class GameplayFixesTests
    {
        /// <summary>
        /// Drives a coroutine to the end at once and steps into nested IEnumerators. Any other
        /// yielded value, such as a wait, is passed over without waiting.
        /// </summary>
        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner)
                    Run(inner);
        }

        [Fact]
        public void FixesAreListedInTheHostRun()
        {
            // The host run's "Active:" console line lists every change that installed.
            string active = HostRun.Start().Line("Active:");
            foreach (string name in new[] { "WideScreenCards", "KillCounterFix", "FloatingNinjaFix", "MinionFix", "BulkUpReset", "TabListenerGuard(1)",
                "WeaponsManagerInputGuard", "UiInputGuard", "HitPrefixGuard:ProjHitPatch", "HitPrefixGuard:UpwardsKnockbackPatch",
                "HitPrefixGuard:ProjectileHitPatch", "HitPrefixGuard:ProjectileHitPatchHit", "SkinEnableGuard", "WebCardArtOnce", "StandHudScanCache",
                "MildMayhemPlayers" })
                Assert.Contains(name, active);
        }

        [Fact]
        public void CardPositionsStayInTheCentredAreaOfAWideScreen()
        {
            InGame.Boot();
            int width = Screen.width, height = Screen.height;
            // At 3440×1440, the 1.7778 aspect setting gives a centred area about 1440 × 1.7778 ≈
            // 2560 pixels wide. That leaves (3440 − 2560) / 2 = 440 pixels at each side.
            Screen.SetResolution(3440, 1440, Screen.fullScreenMode);
            try
            {
                Camera cam = MainCam.instance.cam;
                Action layOut = () => AccessTools.Method(typeof(DrawNCards.DrawNCards), "LayOut").Invoke(null, null);
                // Taken with the guard on, so left is the world point at the left edge of the
                // centred area.
                Vector3 left = new Vector3(0f, 0.5f, 0f).WorldPoint();
                // Guard off: the first card lies in the 440-pixel margin, viewport x 0 maps to
                // screen pixel 0, and left sits 440/3440 of the way across the full screen.
                Guards.Without(() =>
                {
                    layOut();
                    Assert.True(cam.WorldToScreenPoint(CardChoice.instance.children[0].position).x < 440f);
                    Assert.Equal(0f, cam.WorldToScreenPoint(new Vector3(0f, 0.5f, 0f).WorldPoint()).x, 0);
                    Assert.Equal(440f / 3440f, left.ScreenPoint().x, 3);
                }, AccessTools.Method(typeof(WorldToScreenExtensions), "WorldPoint"), AccessTools.Method(typeof(WorldToScreenExtensions), "ScreenPoint"));
                // Guard on: left maps to pixel 440 and back to viewport x 0, at a z of −5.
                Assert.Equal(440f, cam.WorldToScreenPoint(left).x, 0);
                Assert.Equal(0f, left.ScreenPoint().x, 3);
                Assert.Equal(-5f, left.z);
                layOut();
                // Every card slot lies inside the centred area, between 440 and 3440 − 440 = 3000
                // pixels.
                Assert.All(CardChoice.instance.children, slot => Assert.InRange(cam.WorldToScreenPoint(slot.position).x, 440f, 3000f));
                // The options toggle turns the limit off while the game runs: the full width is used again.
                Settings.CardLayoutAspect.Value = 0f;
                Assert.Equal(0f, cam.WorldToScreenPoint(new Vector3(0f, 0.5f, 0f).WorldPoint()).x, 0);
            }
            finally
            {
                // Puts the setting and the resolution back, so later tests see the normal screen.
                Settings.CardLayoutAspect.Value = 1.7778f;
                Screen.SetResolution(width, height, Screen.fullScreenMode);
            }
        }

        [Fact]
        public void KillCounterSitsAboveItsPlayer()
        {
            Player player = Guards.NewPlayer();
            try
            {
                Timed_Kills counter = player.gameObject.AddComponent<Timed_Kills>();
                // Guard off: the counter is a root canvas drawn as a screen overlay.
                Guards.Without(() =>
                {
                    Assert.Null(counter.Kills.transform.parent);
                    Assert.Equal(RenderMode.ScreenSpaceOverlay, counter.Kills.GetComponent<Canvas>().renderMode);
                }, AccessTools.PropertyGetter(typeof(Timed_Kills), "Kills"), AccessTools.Method(typeof(Timed_Kills), "UpdateScore"));
                // Guard on: the counter is parented to the player as a world-space canvas at
                // sorting order 11, one unit above the health bar's crown position.
                GameObject kills = counter.Kills;
                Assert.Same(player.transform, kills.transform.parent);
                Assert.Equal(RenderMode.WorldSpace, kills.GetComponent<Canvas>().renderMode);
                Assert.Equal(11, kills.GetComponent<Canvas>().sortingOrder);
                Assert.True(Vector3.Distance(player.transform.Find("WobbleObjects/Healthbar/Canvas/CrownPos").position + Vector3.up, kills.transform.position) < 0.001f);
            }
            finally
            {
                Guards.Depart(player);
            }
        }

        [Fact]
        public void FloatingNinjaDoesNotShootWhileTransparent()
        {
            Player ninja = Guards.NewPlayer();
            try
            {
                ninja.data.GetAdditionalData().isAIMinion = true;
                Gun gun = ninja.data.weaponHandler.gun;
                // An AI minion carrying the transparent effect fires with the guard off, but not
                // with it on until the effect is gone.
                var effect = ninja.gameObject.AddComponent<FloatingNinjaCard.TransparentEffect>();
                Guards.Without(() => Assert.True(gun.Attack(0f, true)), AccessTools.Method(typeof(Gun), nameof(Gun.Attack)));
                Assert.False(gun.Attack(0f, true));
                // DestroyImmediate removes the effect at once, so the next Attack already sees it
                // gone.
                UnityEngine.Object.DestroyImmediate(effect);
                Assert.True(gun.Attack(0f, true));
            }
            finally
            {
                Guards.Depart(ninja);
            }
        }

        [Fact]
        public void MinionsListedOnceWithFreeIdsStatsOnlyForMinionsAndLeftoversSwept()
        {
            Player owner = Guards.NewPlayer(), human = Guards.NewPlayer(), minion = Guards.NewPlayer();
            List<Player> players = PlayerManager.instance.players;
            List<CharacterData> assigned = PlayerAssigner.instance.players;
            try
            {
                // The minion belongs to owner, and ids 0, 1 and 2 keep every playerID distinct.
                minion.data.GetAdditionalData().isAIMinion = true;
                owner.data.GetAdditionalData().minions.Add(minion);
                owner.playerID = 0;
                human.playerID = 1;
                minion.playerID = 2;
                Type handler = typeof(AIMinionHandler);

                PlayerManager.instance.players = new List<Player> { owner, minion };
                // Guard off: AddAIsToPlayerManager appends the minion even though it is already
                // listed.
                Guards.Without(() => Run(AIMinionHandler.AddAIsToPlayerManager()), AccessTools.Method(handler, "AddAIsToPlayerManager"));
                Assert.Equal(new[] { owner, minion, minion }, PlayerManager.instance.players);
                // Guard on: duplicates collapse and the list becomes owner then minion, even when
                // the minion comes first.
                PlayerManager.instance.players = new List<Player> { minion, owner, minion };
                Run(AIMinionHandler.AddAIsToPlayerManager());
                Assert.Equal(new[] { owner, minion }, PlayerManager.instance.players);

                PlayerManager.instance.players = new List<Player> { owner };
                // The human already has id 1, which the unguarded next minion id repeats.
                PlayerAssigner.instance.players = new List<CharacterData> { owner.data, human.data };
                Guards.Without(() => Assert.Equal(1, AIMinionHandler.GetNextMinionID()), AccessTools.Method(handler, "GetNextMinionID"));
                int first = AIMinionHandler.GetNextMinionID(), second = AIMinionHandler.GetNextMinionID();
                // Guarded ids pass over 1 and grow with each call.
                Assert.True(first > 1 && second > first);

                PlayerManager.instance.players = new List<Player> { owner, human };
                int actor = human.data.view.ControllerActorNr;
                // Guard off: stats land on the human, who is no minion, leaving maxHealth at 50.
                // After a reset to 100, the guarded call leaves it untouched.
                Guards.Without(() => Run(AIMinionHandler.ApplyStatsWhenReady(1, actor)), AccessTools.Method(handler, "ApplyStatsWhenReady"));
                Assert.Equal(50f, human.data.maxHealth);
                human.data.maxHealth = 100f;
                Run(AIMinionHandler.ApplyStatsWhenReady(1, actor));
                Assert.Equal(100f, human.data.maxHealth);

                PlayerManager.instance.players = new List<Player> { owner, minion };
                // The minion leaves the list at once. Its object stays active until it is switched
                // off within 400 frames.
                Run(AIMinionHandler.RemoveAIsFromPlayerManager());
                Assert.Equal(new[] { owner }, PlayerManager.instance.players);
                Assert.True(minion.gameObject.activeSelf);
                Assert.True(InGame.RunUntil(() => !minion.gameObject.activeSelf, 400));
            }
            finally
            {
                // The real player lists are put back even when an assertion fails.
                PlayerManager.instance.players = players;
                PlayerAssigner.instance.players = assigned;
                foreach (Player p in new[] { owner, human, minion })
                    Guards.Depart(p);
            }
        }

        [Fact]
        public void BulkUpResetUndoesEveryHit()
        {
            Player player = Guards.NewPlayer();
            try
            {
                BulkUp_Mono bulkUp = player.gameObject.AddComponent<BulkUp_Mono>();
                InGame.Frames(1);
                // Three hits of 10 health each, with one frame after each so BulkUp_Mono sees
                // every drop.
                Action threeHits = () =>
                {
                    for (int i = 0; i < 3; i++)
                    {
                        player.data.health -= 10f;
                        InGame.Frames(1);
                    }
                };
                threeHits();
                // Guard off: the reset leaves movement speed away from its base of 1.
                Guards.Without(bulkUp.ResetBulkUp, AccessTools.Method(typeof(BulkUp_Mono), "ResetBulkUp"));
                Assert.NotEqual(1f, player.data.stats.movementSpeed, 3);
                // Stats are set back to 1 by hand, so the guarded reset starts from the same base.
                player.data.stats.movementSpeed = player.data.stats.jump = 1f;
                threeHits();
                bulkUp.ResetBulkUp();
                // Guard on: all three hits are undone and the hit counter is cleared.
                Assert.Equal(1f, player.data.stats.movementSpeed, 4);
                Assert.Equal(1f, player.data.stats.jump, 4);
                Assert.Equal(0, bulkUp.hitsTaken);
            }
            finally
            {
                Guards.Depart(player);
            }
        }

        [Fact]
        public void InputHooksAreSkippedForAPlayerWithoutActions()
        {
            Player minion = Guards.NewPlayer();
            List<Player> players = PlayerManager.instance.players;
            try
            {
                // With no PlayerActions and as the only listed player, this player is met by every
                // hook below.
                minion.data.playerActions = null;
                PlayerManager.instance.players = new List<Player> { minion };
                TabListener tab = UnityEngine.Object.FindObjectOfType<TabListener>();
                MethodInfo tabUpdate = AccessTools.Method(typeof(TabListener), "Update");
                MethodInfo weapons = AccessTools.Method(typeof(GeneralInputPatchUpdate), nameof(GeneralInputPatchUpdate.Postfix));
                MethodInfo ui = AccessTools.Method(typeof(GeneralInput), nameof(GeneralInput.DoUIInput));
                // Guard off: all three hooks throw. Invoke wraps the tab listener's exception in
                // TargetInvocationException.
                Guards.Without(() =>
                {
                    Assert.Throws<TargetInvocationException>(() => tabUpdate.Invoke(tab, null));
                    Assert.Throws<NullReferenceException>(() => GeneralInputPatchUpdate.Postfix(minion.data.input));
                    Assert.Throws<NullReferenceException>(() => minion.data.input.DoUIInput());
                }, tabUpdate, weapons, ui);
                // Guard on: the same three calls return normally.
                tabUpdate.Invoke(tab, null);
                GeneralInputPatchUpdate.Postfix(minion.data.input);
                minion.data.input.DoUIInput();
            }
            finally
            {
                PlayerManager.instance.players = players;
                Guards.Depart(minion);
            }
        }

        [Fact]
        public void HitPrefixesOfOwnerlessBulletsNoLongerAbortTheHit()
        {
            InGame.Boot();
            var go = new GameObject("Ownerless");
            // The object is inactive, so the new component's Awake does not run, and the bullet
            // has no owner.
            go.SetActive(false);
            ProjectileHit bullet = go.AddComponent<ProjectileHit>();
            foreach (MethodInfo prefix in new[] { typeof(CPCCrafter.Patches.ProjHitPatch), typeof(CPCCore.Patches.UpwardsKnockbackPatch),
                typeof(AALUND13Cards.Classes.Patches.ProjectileHitPatch), typeof(SeniorProject.MonoBehaviours.ProjectileHitPatchHit) }.Select(t => t.GetMethod("Prefix")))
            {
                // Each prefix gets a blank HitInfo for HitInfo parameters and the bullet for the
                // rest.
                object[] args = prefix.GetParameters().Select(p => p.ParameterType == typeof(HitInfo) ? new HitInfo() : (object)bullet).ToArray();
                Guards.Without(() => Assert.Throws<TargetInvocationException>(() => prefix.Invoke(null, args)), prefix);
                object result = prefix.Invoke(null, args);
                // Guarded prefixes that return bool must return true, so the hit goes on. Void
                // prefixes must only not throw.
                Assert.True(prefix.ReturnType != typeof(bool) || (bool)result);
            }
            // The full Hit on the ownerless bullet must run through without throwing.
            bullet.Hit(new HitInfo());
            UnityEngine.Object.Destroy(go);
        }

        [Fact]
        public void SkinParticleEnableNoLongerThrows()
        {
            InGame.Boot();
            var go = new GameObject("SkinParticle");
            go.SetActive(false);
            PlayerSkinParticle particle = go.AddComponent<PlayerSkinParticle>();
            MethodInfo onEnable = AccessTools.Method(typeof(PlayerSkinParticle), "OnEnable");
            // Turns on the PerformanceImprovements option under which the unguarded OnEnable
            // throws; finally turns it off again.
            PerformanceImprovements.PerformanceImprovements.SetBool("DisablePlayerParticles", true);
            try
            {
                Guards.Without(() => Assert.Throws<TargetInvocationException>(() => onEnable.Invoke(particle, null)), onEnable);
                onEnable.Invoke(particle, null);
            }
            finally
            {
                PerformanceImprovements.PerformanceImprovements.SetBool("DisablePlayerParticles", false);
                UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void WebCardArtIsLaidOutOnceThenSwitchedOff()
        {
            InGame.Boot();
            var go = new GameObject("Art", typeof(RectTransform));
            go.SetActive(false);
            WebCardArt art = go.AddComponent<WebCardArt>();
            var rect = (RectTransform)go.transform;
            MethodInfo update = AccessTools.Method(typeof(WebCardArt), "Update");
            // Guard off: Update leaves the component enabled.
            Guards.Without(() => update.Invoke(art, null), update);
            Assert.True(art.enabled);
            // Once the size is non-zero, one guarded update lays the art out (sizeDelta zero,
            // anchorMax one) and switches the component off.
            rect.sizeDelta = new Vector2(5f, 5f);
            update.Invoke(art, null);
            Assert.False(art.enabled);
            Assert.Equal(Vector2.zero, rect.sizeDelta);
            Assert.Equal(Vector2.one, rect.anchorMax);
            UnityEngine.Object.Destroy(go);
        }

        [Fact]
        public void StandHudSearchesAtMostOnceASecond()
        {
            InGame.Boot();
            StandHud hud = UnityEngine.Object.FindObjectOfType<StandHud>();
            // The first rescan starts the interval. A stand made right after is not found by the
            // second rescan, which comes within the same second.
            hud.Rescan();
            Stand stand = new GameObject("Stand").AddComponent<Stand>();
            hud.Rescan();
            Assert.DoesNotContain(stand, hud.stands);
            // Guard off: the scan runs at once and finds the new stand.
            Guards.Without(hud.Rescan, AccessTools.Method(typeof(StandHud), "Rescan"));
            Assert.Contains(stand, hud.stands);
            UnityEngine.Object.Destroy(stand.gameObject);
        }

        [Fact]
        public void MildMayhemPlayersAreOneArrayPerFrame()
        {
            InGame.Boot();
            // Guard off: each call builds a new array.
            Guards.Without(() => Assert.NotSame(GameApi.Players(), GameApi.Players()), AccessTools.Method(typeof(GameApi), "Players"));
            Player[] players = GameApi.Players();
            // Guard on: calls within a frame share one array, holding the non-null players that
            // are active in the hierarchy.
            Assert.Same(players, GameApi.Players());
            Assert.Equal(PlayerManager.instance.players.Where(p => p != null && p.gameObject.activeInHierarchy), players);
        }
    }
}
