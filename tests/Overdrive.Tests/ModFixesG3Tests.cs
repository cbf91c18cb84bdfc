/*
 * Each test builds players or objects through the ModFix, InGame and Guards helpers and looks up
 * target methods with M. It runs an action once inside ModFix.Without on those targets and asserts
 * the unpatched outcome, then repeats the action and asserts the patched outcome. Several tests
 * change shared game state (the PlayerManager player list, PickTimerTime, CardChoice.instance,
 * FoolHandler and RevivePatch dictionaries) and put it back in finally blocks. The CCC test adds a
 * Harmony prefix on Object.FindObjectsOfType(Type) that records each searched type in the static
 * scanned list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CCC.Cards;
using CPCCore.Extensions;
using CPCCore.Patches;
using HarmonyLib;
using PickTimer.Util;
using Ported_FFC.Monobehaviors;
using ShieldClassNamespace.MonoBehaviours;
using TabInfo.Utils;
using TCTC.MonoBehaviors;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>ModFixesG3 in the booted game: each mod's fault without the fix's patches, then the fixed behaviour.</summary>
    public class ModFixesG3Tests : IDisposable
    {
        /// <summary>
        /// xUnit creates a fresh instance for each test and disposes it afterwards, so
        /// ModFix.CleanUp runs once after every test, whether it passed or failed.
        /// </summary>
        public void Dispose() => ModFix.CleanUp();

        /// <summary>
        /// The lookup is by name only, with no parameter types, so it gives the single method of
        /// that name on t.
        /// </summary>
        private static MethodInfo M(Type t, string name) => AccessTools.Method(t, name);

        [Fact]
        public void ShieldHeroHitsOnlyFromTheAttacksOwner()
        {
            // mine: false makes the owner another client's player; only the target is left at the
            // default.
            Player owner = ModFix.NewPlayer(2000f, mine: false), target = ModFix.NewPlayer(2002f);
            // With Frost Shield each block of the owner's calls a storm and a fireball on the spot; each block here is off cooldown.
            CharacterData d = owner.data;
            // Calls the card's OnAddCard directly with the owner's own components, so the Frost
            // Shield effects are attached without going through a pick.
            CardManager.GetCardInfoWithName("Frost Shield").GetComponent<UnboundLib.Cards.CustomCard>()
                .OnAddCard(owner, d.weaponHandler.gun, null, d, d.healthHandler, null, d.block, d.stats);
            d.block.cooldown = 0f;
            // The frame after TryBlock lets the storm and fireball spawned by the block act on the
            // target.
            Action block = () => { d.block.TryBlock(); InGame.Frames(1); };
            // With Chill and Explode unpatched, the other client's attacks hit here: health drops
            // from 100 to 70, 30 in total, and the target is pushed.
            ModFix.Without(block, M(typeof(BlizzardStorm_Mono), "Chill"), M(typeof(FireballExplosion_Mono), "Explode"));
            Assert.Equal(70f, target.data.health);
            Assert.NotEqual(Vector2.zero, target.data.playerVel.velocity);

            // Puts the target back to full health and at rest, so the patched block is judged from
            // the same start.
            target.data.health = 100f;
            target.data.playerVel.velocity = Vector2.zero;
            // The same block with the patches on: the owner's view is not this client's, so
            // neither attack changes the target's health or velocity.
            block();
            Assert.Equal(100f, target.data.health);
            Assert.Equal(Vector2.zero, target.data.playerVel.velocity);
        }

        [Fact]
        public void PickTimerPicksOnlyOnThePickAuthority()
        {
            Player picker = ModFix.NewPlayer(2005f, mine: false);
            // Id 99 is the one Picked gives cc.pickrID, so the timer's picker lookup lands on this
            // other client's player.
            picker.playerID = 99;
            // Lets the player be found by id; the finally block removes it again.
            PlayerManager.instance.players.Add(picker);
            CardChoice main = CardChoice.instance;
            // The new CardChoice serves only as the argument for StartPickTimer; the saved
            // singleton is put back straight after so the game's own choice stays the instance.
            var cc = ModFix.Made(new GameObject("TimerChoice")).AddComponent<CardChoice>();
            CardChoice.instance = main;
            int time = PickTimer.PickTimer.PickTimerTime;
            // A time of 0 lets the timer run out within the three frames Picked waits; the old
            // value is restored in finally.
            PickTimer.PickTimer.PickTimerTime = 0;
            // Online, the picking player (id 99) is another client's.
            bool Picked()
            {
                // A destroyed Unity object compares equal to null, so card == null on return means
                // the timer picked (and destroyed) this offer.
                GameObject card = ModFix.Made(new GameObject("Offer"));
                cc.spawnedCards.Add(card);
                cc.pickrID = 99;
                Unbound.Instance.StartCoroutine(PickTimerController.StartPickTimer(cc));
                InGame.Frames(3);
                // Empties the list so each call of Picked starts with only its own new card.
                cc.spawnedCards.Clear();
                return card == null;
            }
            try
            {
                // Unpatched, the timer picks the card even though the picker belongs to another
                // client.
                ModFix.Without(() => Assert.True(Picked()), M(typeof(PickTimerController), "StartPickTimer"));
                // The coroutine started by the unpatched run, kept to show that the patched run
                // stores a different one.
                Coroutine first = PickTimerController.TimerCr;
                Assert.False(Picked());
                // The patched run leaves the offer in place and ends with pickrID set to -1.
                Assert.Equal(-1, cc.pickrID);
                Assert.NotSame(first, PickTimerController.TimerCr);
                // The picker is this client's now. Half a second into a pick the next pick starts: the first one's wait leaves it alone.
                picker.data.view.IsMine = true;
                // One second, so at 30 frames per half second the first timer is due about 60
                // frames after its start.
                PickTimer.PickTimer.PickTimerTime = 1;
                cc.pickrID = 99;
                cc.pickerType = PickerType.Player;
                Unbound.Instance.StartCoroutine(PickTimerController.StartPickTimer(cc));
                // Half the first pick's second has passed when the second pick begins below.
                InGame.Frames(30);
                GameObject offer = ModFix.Made(new GameObject("Offer"));
                cc.spawnedCards.Add(offer);
                Unbound.Instance.StartCoroutine(PickTimerController.StartPickTimer(cc));
                InGame.Frames(40);
                // Seventy frames after the first start its second is over, yet the offer and
                // picker are untouched: only the restarted timer may pick.
                Assert.True(offer != null && cc.pickrID == 99);
                InGame.Frames(30);
                // Seventy frames after the second start its own second has run out and the offer
                // is picked.
                Assert.True(offer == null);
                cc.spawnedCards.Clear();
            }
            finally
            {
                // Undoes the player registration and timer time even when an assertion above
                // fails.
                PlayerManager.instance.players.Remove(picker);
                PickTimer.PickTimer.PickTimerTime = time;
            }
        }

        [Fact]
        public void FfcKillsOnlyWithControlAndSparesOwnerlessBullets()
        {
            Player target = ModFix.NewPlayer(2010f);
            GameObject bullet = ModFix.Made(new GameObject("Bullet", typeof(ProjectileHit)));
            // hasControl false marks a bullet this client does not control; its ProjectileHit is
            // also given no owner.
            bullet.GetComponent<ProjectileHit>().hasControl = false;
            var kill = bullet.AddComponent<InstantKillHitEffect>();
            var hit = new HitInfo { transform = target.transform };
            // Health 40, below the default 100 used elsewhere, so only a kill sets dead and a
            // plain hit does not.
            target.data.health = 40f;
            Func<bool> prefix = () => Ported_FFC.Patches.ProjectileHitPatchHit.Prefix(bullet.GetComponent<ProjectileHit>(), hit);
            // Unpatched, DoHitEffect kills the target from a bullet without control, and the FFC
            // prefix throws NullReferenceException on the ownerless bullet.
            ModFix.Without(() =>
            {
                kill.DoHitEffect(hit);
                Assert.IsType<NullReferenceException>(ModFix.Fault(() => prefix()));
            }, M(typeof(InstantKillHitEffect), "DoHitEffect"), M(typeof(Ported_FFC.Patches.ProjectileHitPatchHit), "Prefix"));
            Assert.True(target.data.dead);

            // Revives the target at 40 health so the patched call is judged from the same state.
            target.data.dead = false;
            target.data.health = 40f;
            // Patched, the effect returns canContinue, leaves the target alive, and the prefix
            // returns true, so the game's own hit code still runs.
            Assert.Equal(HasToReturn.canContinue, kill.DoHitEffect(hit));
            Assert.False(target.data.dead);
            Assert.True(prefix());
        }

        [Fact]
        public void DeckCustomizationWeighsUnknownThemesInsteadOfThrowing()
        {
            // The draft's draws weigh Mana Well, a card of a theme newer than the mod's tables, and switch its theme by name.
            HostRun run = HostRun.Start("-overdrive-draft-test", "-overdrive-draft-quit");
            Assert.StartsWith("status=ok\n", run.Read("Overdrive", "draft-test.txt"));
            // Assert.Single over the log lines requires the warning exactly once, not once per
            // draw.
            Assert.Single(run.Output.Split('\n'), l => l.Contains(
                "[DeckCustomization] theme MagicPink (id=8) has no configured rarity; using its default theme weight 0.5 for card 'Mana Well'."));
            // The theme is now a key in the saved config, with true as its value.
            Assert.Contains("MagicPink = true", run.Read("config", "pykess.rounds.plugins.deckcustomization.cfg"));
        }

        [Fact]
        public void ZeroGCompensatesOnlyASetAim()
        {
            Player p = ModFix.NewPlayer(2020f);
            GeneralInput input = p.data.input;
            // isPlaying is set and the aim zeroed, giving the postfix a player in play who has no
            // aim.
            p.data.isPlaying = true;
            input.aimDirection = Vector3.zero;
            // Unpatched, the compensation turns a zero aim into NaN components.
            ModFix.Without(() => ZeroGBulletPatch.GeneralInputArcTrajectoryCompensationPatch.Postfix(input), M(typeof(ZeroGBulletPatch.GeneralInputArcTrajectoryCompensationPatch), "Postfix"));
            Assert.True(float.IsNaN(input.aimDirection.x));

            input.aimDirection = Vector3.zero;
            ZeroGBulletPatch.GeneralInputArcTrajectoryCompensationPatch.Postfix(input);
            // Patched, a zero aim is left at zero.
            Assert.Equal(Vector3.zero, input.aimDirection);
            input.aimDirection = Vector3.right;
            ZeroGBulletPatch.GeneralInputArcTrajectoryCompensationPatch.Postfix(input);
            // A set aim to the right is still compensated, gaining an upward component.
            Assert.True(input.aimDirection.y > 0f);
        }

        [Fact]
        public void TabInfoTrimsStaleButtonsAndSurvivesRemovedFrames()
        {
            MethodInfo barUpdate = M(typeof(PlayerCardBar), "Update"), teamUpdate = M(typeof(TeamFrame), "Update"), tabUpdate = M(typeof(TabFrame), "Update");
            // Joined players get a frame in their team's frame, with a button per card.
            Player first = Guards.NewPlayer(), second = Guards.NewPlayer();
            // Gives the second player five cards, so its bar is built with five buttons.
            second.data.currentCards.AddRange(CardManager.cards.Values.Take(5).Select(c => c.cardInfo));
            InGame.Frames(1);
            // Single fails if TabInfo made no bar or more than one bar for the second player.
            PlayerCardBar bar = Object.FindObjectsOfType<PlayerCardBar>().Single(b => b.playerFrame.player == second);
            // The fifth button, kept so the patched trim can be shown to destroy it.
            CardBarButton last = bar.cardButtons[4];
            // Removes the last two cards, leaving three of five.
            second.data.currentCards.RemoveRange(3, 2);
            // With the bar's Update unpatched, a frame passes and all five buttons stay.
            ModFix.Without(() => InGame.Frames(1), barUpdate);
            Assert.Equal(5, bar.cardButtons.Count);
            InGame.Frames(1);
            Assert.Equal(3, bar.cardButtons.Count);
            // Patched, the bar drops to three buttons and the stale fifth one is destroyed, so it
            // compares equal to null.
            Assert.True(last == null);

            // A player leaves: its frame and its emptied team's frame are dropped while their lists are gone through.
            string without = Guards.Log(() => ModFix.Without(() => { Guards.Depart(first); InGame.Frames(2); }, teamUpdate, tabUpdate));
            // Splitting on the name yields one more piece than occurrences, so this requires
            // exactly two InvalidOperationExceptions logged, one per unpatched Update.
            Assert.Equal(2, without.Split("InvalidOperationException").Length - 1);
            // With the patches on, the second player's departure logs no exception, and no frame
            // is left without a player or team frame without player frames.
            string with = Guards.Log(() => { Guards.Depart(second); InGame.Frames(2); });
            Assert.DoesNotContain("Exception", with);
            Assert.DoesNotContain(Object.FindObjectsOfType<PlayerFrame>(), f => f.player == null);
            Assert.DoesNotContain(Object.FindObjectsOfType<TeamFrame>(), t => t.playerFrames.Count == 0);
        }

        [Fact]
        public void CpcReusesOneDamageGunAndMovesBlocksOnlyForBlockMovers()
        {
            Player p = ModFix.NewPlayer(2040f), shooter = ModFix.NewPlayer(2036f);
            // The chained assignment sets both playerID and teamID to 1.
            p.playerID = p.teamID = 1;
            int Guns() => Object.FindObjectsOfType<CPCCore.SimulatedGun>().Length;
            // The gun count before any SimGun call, as a baseline.
            int before = Guns();
            // The shooter's bullet blocked by p, on the game's way: Block Mover pushes the blocker.
            Vector2 Pushed()
            {
                p.data.playerVel.velocity = Vector2.zero;
                ModFix.ShootAtBlocking(shooter, p);
                return p.data.playerVel.velocity;
            }
            // Unpatched, each SimGun call adds a gun, and a shooter without Block Mover still
            // pushes the blocker.
            ModFix.Without(() =>
            {
                HealtHandlerPatchRPCASendTakeDamage.SimGun(p, Vector2.left * 10f);
                HealtHandlerPatchRPCASendTakeDamage.SimGun(p, Vector2.left * 10f);
                Assert.NotEqual(Vector2.zero, Pushed());
            }, M(typeof(HealtHandlerPatchRPCASendTakeDamage), "SimGun"), M(typeof(ProjectileHitPatchRPCA_DoHit), "Postfix"));
            // Two unpatched calls gave two new guns.
            Assert.Equal(before + 2, Guns());

            HealtHandlerPatchRPCASendTakeDamage.SimGun(p, Vector2.left * 10f);
            HealtHandlerPatchRPCASendTakeDamage.SimGun(p, Vector2.left * 10f);
            // Two patched calls add only one gun in total, before + 2 becoming before + 3, so
            // later calls reuse it.
            Assert.Equal(before + 3, Guns());
            // Patched, a shooter without Block Mover no longer pushes the blocker.
            Assert.Equal(Vector2.zero, Pushed());
            shooter.data.stats.GetAdditionalData().blockMover = true;
            // With blockMover set on the shooter the push comes back, along +x.
            Assert.True(Pushed().x > 0f);
            // Destroys every SimulatedGun, including the ones made here, so later tests start
            // without them.
            foreach (CPCCore.SimulatedGun gun in Object.FindObjectsOfType<CPCCore.SimulatedGun>())
                Object.DestroyImmediate(gun.gameObject);
        }

        [Fact]
        public void TctcDropsEveryExpiredChipAndReentersWithoutSpawnList()
        {
            Player p = ModFix.NewPlayer(2060f);
            var ui = p.gameObject.AddComponent<UIhandelermono>();
            var reentry = p.gameObject.AddComponent<Reentrymono>();
            // Two chips that run out almost at once around a long-lived third, so a single Update
            // has to drop two entries from the same list.
            ui.Add("A", 0.001f);
            ui.Add("B", 0.001f);
            ui.Add("C", 5f);
            MethodInfo uiUpdate = M(typeof(UIhandelermono), "Update"), reentryUpdate = M(typeof(Reentrymono), "Update");
            // Places the player where Reentrymono's Update acts on it; at this point there is no
            // SpawnPoint to send it to.
            p.transform.position = new Vector3(2060f, -50f, 0f);
            ModFix.Without(() =>
            {
                uiUpdate.Invoke(ui, null);
                // Without spawn points the unpatched Update indexes an empty list and throws
                // ArgumentOutOfRangeException.
                Assert.IsType<ArgumentOutOfRangeException>(ModFix.Fault(() => reentryUpdate.Invoke(reentry, null)));
            }, uiUpdate, reentryUpdate);
            // B moved into A's place and was not counted down.
            Assert.Equal(2, ui.elements.Count);

            uiUpdate.Invoke(ui, null);
            // Patched, the next Update also drops B, leaving only C.
            Assert.Single(ui.elements);
            Assert.Equal(new Vector2(0f, -21f), ui.elements[0].UI.GetComponent<RectTransform>().anchoredPosition);
            // Adds one spawn point so the patched reentry has a place to send the player.
            ModFix.Made(new GameObject("Spawn", typeof(SpawnPoint))).transform.position = new Vector3(2060f, 520f, 0f);
            reentryUpdate.Invoke(reentry, null);
            // Patched, the player is moved onto a spawn point's position.
            Assert.Contains(p.transform.position, Object.FindObjectsOfType<SpawnPoint>().Select(s => s.transform.position));
        }

        [Fact]
        public void ArcanaBlacksOutOnceAndKeepsEveryAction()
        {
            Player p = ModFix.NewPlayer(2070f);
            // Ids 77 and team 78 are the values passed to SpawnUniqueCard_Patch below, as player
            // and as team picker.
            p.playerID = 77;
            p.teamID = 78;
            PlayerManager.instance.players.Add(p);
            // Marks the player as fooled, so offers made to it get blackout covers.
            FoolHandler.fooledPlayers[p] = true;
            GameObject card = ModFix.Made(new GameObject("Offer", typeof(Photon.Pun.PhotonView)));
            // Counts only the direct children of the card named FoolBlackout.
            int Covers() => card.transform.Cast<Transform>().Count(t => t.name == "FoolBlackout");
            // Counts calls of NetworkingManager.RPC_Others during the rest of the test.
            Func<int> others = ModFix.Count(M(typeof(NetworkingManager), "RPC_Others"));
            // Two distinct actions, so their order in the invocation list can be checked.
            Action a = () => p.data.health++, b = () => p.data.health--;
            try
            {
                ModFix.Without(() =>
                {
                    UniqueCardChoicePatch.SpawnUniqueCard_Patch(ref card, 77, PickerType.Player);
                    RevivePatch.RegisterReviveAction(p, a);
                    // Unpatched, a second action for the same player throws ArgumentException.
                    Assert.IsType<ArgumentException>(ModFix.Fault(() => RevivePatch.RegisterReviveAction(p, b)));
                }, M(typeof(UniqueCardChoicePatch), "SpawnUniqueCard_Patch"), M(typeof(RevivePatch), "RegisterReviveAction"));
                // The one unpatched spawn left two covers on the card.
                Assert.Equal(2, Covers());

                UniqueCardChoicePatch.SpawnUniqueCard_Patch(ref card, 77, PickerType.Player);
                UniqueCardChoicePatch.SpawnUniqueCard_Patch(ref card, 78, PickerType.Team);
                // The two patched spawns, by player 77 and by team 78, raise the cover count from
                // 2 to 4.
                Assert.Equal(4, Covers());
                Assert.Equal(2, others());
                RevivePatch.RegisterReviveAction(p, b);
                // Patched, both actions are kept in one multicast delegate, a then b.
                Assert.Equal(new Delegate[] { a, b }, RevivePatch.registeredReviveActions[p].GetInvocationList());
                RevivePatch.DeregisterReviveAction(p, a);
                // Removing a leaves b alone as the stored delegate.
                Assert.Same(b, RevivePatch.registeredReviveActions[p]);
                RevivePatch.DeregisterReviveAction(p, b);
                // Removing the last action also removes the player's key.
                Assert.False(RevivePatch.registeredReviveActions.ContainsKey(p));
            }
            finally
            {
                // Removes the test's entries from the shared lists and dictionaries even if an
                // assertion fails.
                PlayerManager.instance.players.Remove(p);
                FoolHandler.fooledPlayers.Remove(p);
                RevivePatch.registeredReviveActions.Remove(p);
            }
        }

        private static readonly List<Type> scanned = new List<Type>();
        /// <summary>
        /// Used as a Harmony prefix: its parameter is named type, like FindObjectsOfType's own, so
        /// it receives the searched type; returning void lets the original run.
        /// </summary>
        private static void Scanned(Type type) => scanned.Add(type);

        [Fact]
        public void CccResetsEachMonoOnceFoundByItsType()
        {
            Player p = ModFix.NewPlayer(2080f);
            p.gameObject.AddComponent<BulkUp_Mono>().data = p.data;
            var rewind = p.gameObject.AddComponent<PlaceRewind_Mono>();
            // Every call of FindObjectsOfType(Type) now records its type in scanned.
            new Harmony("overdrive.tests.modfixes").Patch(AccessTools.Method(typeof(Object), "FindObjectsOfType", new[] { typeof(Type) }),
                prefix: new HarmonyMethod(typeof(ModFixesG3Tests), nameof(Scanned)));
            Func<int> bulk = ModFix.Count(M(typeof(BulkUp_Mono), "ResetBulkUp")), rewound = ModFix.Count(M(typeof(PlaceRewind_Mono), "ResetRewind"));
            // Clears the record, marks the rewind as placed, then runs both reset coroutines to
            // completion on this thread with a null argument.
            void Reset()
            {
                scanned.Clear();
                rewind.placed = true;
                foreach (IEnumerator e in new[] { BulkUpCard.ResetAllBulkUp(null), PlaceRewindCard.ResetAllRewinds(null) })
                    while (e.MoveNext()) { }
            }
            ModFix.Without(Reset, M(typeof(BulkUpCard), "ResetAllBulkUp"), M(typeof(PlaceRewindCard), "ResetAllRewinds"));
            // Unpatched, both resets search by GameObject, once each, yet still clear placed.
            Assert.Equal(new[] { typeof(GameObject), typeof(GameObject) }, scanned);
            Assert.False(rewind.placed);

            Reset();
            // Patched, each reset searches once by its own mono type and still clears placed.
            Assert.Equal(new[] { typeof(BulkUp_Mono), typeof(PlaceRewind_Mono) }, scanned);
            Assert.False(rewind.placed);
            // Both runs are counted and the player has one mono of each type, so 2 means one reset
            // per mono per run.
            Assert.Equal(2, bulk());
            Assert.Equal(2, rewound());
        }
    }
}
