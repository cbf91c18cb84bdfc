/*
 * Tests the runtime guards Overdrive adds against players who leave, objects that are missing, and
 * null hooks. Each test first reproduces the failure with the guard taken off, then repeats the
 * action with the guard back on. Guards provides the shared steps. Without temporarily removes
 * only Overdrive's patches from the given methods. Log captures BepInEx log output. Lambdas finds
 * the hook methods to unpatch by name. NewPlayer, Tab and Depart create, inspect and remove
 * players the way the game does, and each test ends by calling Depart on the players it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JARL.Armor;
using ModdingUtils.MonoBehaviours;
using ModdingUtils.Utils;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace Overdrive.Tests
{
    /// <summary>Helpers of the guard tests: the game without Overdrive's patches on some methods, its log, its players.</summary>
    internal static class Guards
    {
        /// <summary>Runs the action with Overdrive's patches taken off the targets, then puts them back as they were.</summary>
        internal static void Without(Action action, params MethodBase[] targets)
        {
            // The patch info is captured before unpatching and is what gets restored later.
            // Targets that no one has patched are dropped.
            var saved = targets.Select(t => (t, info: Harmony.GetPatchInfo(t))).Where(s => s.info != null).ToArray();
            foreach (var (t, _) in saved)
                Plugin.Harmony.Unpatch(t, HarmonyPatchType.All, Plugin.ModId);
            try
            {
                action();
            }
            finally
            {
                foreach (var (t, info) in saved)
                {
                    // Each Overdrive patch is put back with its previous priority. This keeps its
                    // order relative to other owners' patches.
                    foreach (Patch p in info.Prefixes.Where(Mine)) Plugin.Harmony.Patch(t, prefix: Again(p));
                    foreach (Patch p in info.Postfixes.Where(Mine)) Plugin.Harmony.Patch(t, postfix: Again(p));
                    foreach (Patch p in info.Transpilers.Where(Mine)) Plugin.Harmony.Patch(t, transpiler: Again(p));
                    foreach (Patch p in info.Finalizers.Where(Mine)) Plugin.Harmony.Patch(t, finalizer: Again(p));
                }
            }
        }

        private static bool Mine(Patch p) => p.owner == Plugin.ModId;
        private static HarmonyMethod Again(Patch p) => new HarmonyMethod(p.PatchMethod, p.priority);

        /// <summary>The log lines written while the action ran.</summary>
        internal static string Log(Action action)
        {
            var lines = new StringWriter();
            // The capture writer is attached under a lock on the listener list and detached in
            // finally, even if the action throws.
            lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Add(lines);
            try
            {
                action();
            }
            finally
            {
                lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Remove(lines);
            }
            return lines.ToString();
        }

        /// <summary>The compiler's methods for the lambdas written in that method of the owner.</summary>
        internal static MethodBase[] Lambdas(Type owner, string method) => owner.GetNestedTypes(BindingFlags.NonPublic).Append(owner)
            .SelectMany(t => t.GetMethods(AccessTools.allDeclared)).Where(m => m.Name.StartsWith("<" + method + ">b__")).ToArray();

        /// <summary>A player made as the game makes one, after its Start.</summary>
        internal static Player NewPlayer()
        {
            InGame.Boot();
            PlayerAssigner assigner = PlayerAssigner.instance;
            // maxPlayers is raised to at least one more than the current count, so CreatePlayer
            // has room for the new player.
            assigner.maxPlayers = Math.Max(assigner.maxPlayers, assigner.players.Count + 1);
            int before = PlayerManager.instance.players.Count;
            assigner.StartCoroutine(assigner.CreatePlayer(null, false));
            // Waits until the manager lists one more player, for at most 10 steps. The extra frame
            // afterwards lets the new player's Start run.
            InGame.RunUntil(() => PlayerManager.instance.players.Count > before, 10);
            InGame.Frames(1);
            return PlayerManager.instance.players.Last();
        }

        /// <summary>What the Tab screen draws in a frame with Tab held.</summary>
        internal static string[] Tab()
        {
            // Tab is pressed for one frame only, and the text drawn in that frame is returned.
            Input.Press(KeyCode.Tab);
            InGame.Frames(1);
            return GUI.LastDrawn;
        }

        /// <summary>The player leaves: off the rosters and destroyed.</summary>
        internal static void Depart(Player player)
        {
            PlayerManager.instance.players.Remove(player);
            PlayerAssigner.instance.players.Remove(player.data);
            // Unity's == treats a destroyed object as null, so a player that is already destroyed
            // is only taken off the lists.
            if (player != null)
                UnityEngine.Object.Destroy(player.gameObject);
            // The frame lets Destroy finish before the next check.
            InGame.Frames(1);
        }
    }

    public class SessionGuardTests
    {
        [Fact]
        public void GuardsAreListedInTheHostRunAndLeftOutWithRuntimeOff()
        {
            string on = HostRun.Start().Line("Active:"), off = HostRun.Start("-overdrive-runtime-off").Line("Active:");
            foreach (string name in new[] { "NullHook:MapShffuler(1)", "NullHook:CalciumCards(1)", "RwfSkinReassignGuard(1)", "ResetDepartedPlayers(1)",
                "FollowDepartedPlayers(2)", "TabholicDepartedPlayer(4)", "JarlArmorDisplayGuard(2)", "JarlArmorCardEligibility(1)",
                "MapTransitionGuard", "SafeMapSlide", "ColorBlinkGuard" })
            {
                Assert.Contains(name, on);
                // Only the label before '(' must be missing when the runtime is off.
                Assert.DoesNotContain(name.Split('(')[0], off);
            }
        }

        [Fact]
        public void NullStartHooksBecomeEmptyRoutines()
        {
            InGame.Boot();
            Action gameStart = () =>
            {
                MapManager.instance.StartCoroutine(GameModeManager.TriggerHook(GameModeHooks.HookGameStart));
                // Five frames let the GameStart hooks finish running.
                InGame.Frames(5);
            };
            string without = Guards.Log(() => Guards.Without(gameStart,
                Guards.Lambdas(typeof(MapShffuler.MapShffuler), "Start").Concat(Guards.Lambdas(typeof(CalciumCards.CalciumCards), "Start")).ToArray()));
            // With the guards off, each mod's Start hook throws once, which gives exactly two such
            // errors.
            Assert.Equal(2, without.Split("Error in game mode hook GameStart: System.NullReferenceException").Length - 1);
            Assert.DoesNotContain("Error in game mode hook", Guards.Log(gameStart));
        }

        [Fact]
        public void RwfReskinSkippedForAPlayerWithoutAHeldWeapon()
        {
            Player player = Guards.NewPlayer();
            try
            {
                // Clearing holdable leaves the player without a held weapon. The unguarded postfix
                // dereferences it while re-skinning.
                player.GetComponent<Holding>().holdable = null;
                Guards.Without(() => Assert.Throws<NullReferenceException>(() => player.AssignPlayerID(player.playerID)),
                    AccessTools.Method(typeof(RWF.Patches.Player_Patch_AssignPlayerID), "Postfix"));
                // With the guard on, the re-skin is skipped, but the id is still assigned.
                player.AssignPlayerID(7);
                Assert.Equal(7, player.playerID);
            }
            finally
            {
                Guards.Depart(player);
            }
        }

        [Fact]
        public void ResetCharactersSkipsADepartedPlayer()
        {
            Player player = Guards.NewPlayer();
            // The player is destroyed but stays on the manager's list, which is the
            // departed-player case.
            UnityEngine.Object.Destroy(player.gameObject);
            InGame.Frames(1);
            try
            {
                // Unguarded, ResetCharacters touches the destroyed player and throws a
                // MissingReferenceException. Guarded, it passes over that player.
                Guards.Without(() => Assert.Throws<MissingReferenceException>(() => PlayerManager.instance.ResetCharacters()),
                    AccessTools.Method(typeof(PlayerManager), "ResetCharacters"));
                PlayerManager.instance.ResetCharacters();
            }
            finally
            {
                Guards.Depart(player);
            }
        }

        [Fact]
        public void BadgesOfADepartedPlayerAreRemoved()
        {
            Player player = Guards.NewPlayer();
            // Each mod adds its badges at game start.
            MapManager.instance.StartCoroutine(GameModeManager.TriggerHook(GameModeHooks.HookGameStart));
            InGame.Frames(5);
            var rwf = UnityEngine.Object.FindObjectsOfType<RWF.UI.FollowPlayer>().Single(b => b.player == player);
            var wwc = UnityEngine.Object.FindObjectsOfType<WWC.UI.FollowPlayer>().Single(b => b.player == player);
            // The WWC badge sits 3 units above the player.
            Assert.Equal(player.transform.position + Vector3.up * 3f, wwc.transform.position);
            Guards.Depart(player);
            string without = Guards.Log(() => Guards.Without(() => InGame.Frames(1),
                AccessTools.Method(typeof(RWF.UI.FollowPlayer), "Update"), AccessTools.Method(typeof(WWC.UI.FollowPlayer), "Update")));
            // Unguarded, each of the two badges' Update calls throws once against the departed
            // player.
            Assert.Equal(2, without.Split("MissingReferenceException").Length - 1);
            Assert.True(rwf != null && wwc != null);
            InGame.Frames(2);
            // Once the guard is back, two frames are enough for both badges to be destroyed, and
            // Unity's == then reports them as null.
            Assert.True(rwf == null && wwc == null);
        }

        [Fact]
        public void TabStatsOfADepartedPlayerShowNothing()
        {
            Player player = Guards.NewPlayer();
            // Titles number players from 1, so playerID 0 gives "Player 1\n".
            string title = "Player " + (player.playerID + 1) + "\n";
            Assert.Contains(title + "Basic stats\nHP: 100/100", Guards.Tab());
            // The player stays listed on the Tab screen after leaving.
            Guards.Depart(player);
            string without = Guards.Log(() => Guards.Without(() => Guards.Tab(),
                AccessTools.GetDeclaredMethods(typeof(Tabholic.Utils.StatWrapper)).Concat(AccessTools.GetDeclaredMethods(typeof(Tabholic.Utils.StatCategoryWrapper))).ToArray()));
            Assert.Contains("NullReferenceException", without);
            // Guarded, the departed player's title is still drawn, even though its stats cannot be
            // read.
            Assert.Contains(title, Guards.Tab());
        }

        [Fact]
        public void ArmorLineHiddenForAPlayerWithoutArmorHandler()
        {
            Player player = Guards.NewPlayer();
            string stats = "Player " + (player.playerID + 1) + "\nBasic stats\nHP: 100/100";
            try
            {
                // Unguarded, the armor tab line looks up a handler the player does not have and
                // throws a KeyNotFoundException.
                string without = Guards.Log(() => Guards.Without(() => Guards.Tab(), Guards.Lambdas(typeof(JARL.TabinfoInterface), "RegisterArmorTabinfoInterface")));
                Assert.Contains("KeyNotFoundException", without);
                Assert.Contains(stats, Guards.Tab());
                Cards.instance.AddCardToPlayer(player, CardManager.GetCardInfoWithName("Armor Plate"));
                // Adding Armor Plate gives the player a handler, and the line then shows 50/50.
                Assert.Contains(stats + "\nArmor\nArmor: 50/50", Guards.Tab());
            }
            finally
            {
                // The handler is removed before departure, so the player does not stay in the
                // shared ArmorFramework.ArmorHandlers table.
                ArmorFramework.ArmorHandlers.Remove(player);
                Guards.Depart(player);
            }
        }

        [Fact]
        public void ArmorDrawCardNeedsAnotherPlayersArmor()
        {
            Player drawer = Guards.NewPlayer(), other = Guards.NewPlayer();
            CardInfo piercing = CardManager.GetCardInfoWithName("Armor Piercing"), plate = CardManager.GetCardInfoWithName("Armor Plate");
            CardChoice choice = CardChoice.instance;
            CardInfo[] pool = choice.cards;
            // The drawer's draft out of these two offers only the cards it may take.
            choice.cards = new[] { piercing, plate };
            string[] Offered()
            {
                // A fixed seed makes each draft repeat the same draws, so differences come only
                // from which cards are allowed.
                UnityEngine.Random.InitState(1);
                choice.StartPick(1, drawer.playerID);
                // Waits until every slot has a spawned card, for at most 300 steps, then reads
                // their names.
                InGame.RunUntil(() => choice.spawnedCards.Count == choice.children.Length, 300);
                string[] names = choice.spawnedCards.Select(c => c.GetComponent<CardInfo>().cardName).ToArray();
                // Closing the pick with no card chosen leaves the drawer's cards unchanged between
                // drafts.
                choice.Pick(null, true);
                InGame.Frames(1);
                return names;
            }
            try
            {
                // Unguarded, the eligibility postfix throws when the drawer has no armor handler.
                Guards.Without(() => Assert.Throws<KeyNotFoundException>(() => Cards.instance.PlayerIsAllowedCard(drawer, piercing)),
                    AccessTools.Method(typeof(JARL.Patches.PlayerIsAllowedCard), "Postfix"));
                // With no other player holding armor, Armor Piercing is never offered, so all five
                // slots are Armor Plate.
                Assert.Equal(Enumerable.Repeat("Armor Plate", 5), Offered());
                Cards.instance.AddCardToPlayer(other, plate);
                Assert.Contains("Armor Piercing", Offered());
                // Only another player's armor counts: the player holding the plate may still not
                // take Armor Piercing.
                Assert.False(Cards.instance.PlayerIsAllowedCard(other, piercing));
            }
            finally
            {
                choice.cards = pool;
                ArmorFramework.ArmorHandlers.Remove(other);
                Guards.Depart(drawer);
                Guards.Depart(other);
            }
        }

        [Fact]
        public void InvisibleBodyIsLoggedAndRepaired()
        {
            Player player = Guards.NewPlayer();
            SpriteMask mask = player.GetComponentInChildren<SpriteMask>();
            ParticleSystem body = player.GetComponentInChildren<ParticleSystem>();
            // This is the mask's layer before any change, and the repair must bring it back to
            // this value.
            int layer = mask.frontSortingLayerID;
            try
            {
                // RWF's re-skin after a new id moves the masks off the body's layer; two stacked colour effects leave it transparent.
                player.AssignPlayerID(player.playerID == 0 ? 1 : 0);
                var fade = player.gameObject.AddComponent<ColorEffect>();
                InGame.Frames(1);
                player.gameObject.AddComponent<ColorEffect>().color = Color.red;
                InGame.Frames(1);
                UnityEngine.Object.Destroy(fade);
                InGame.Frames(1);
                UnityEngine.Object.Destroy(player.GetComponent<ColorEffect>());
                // With the fix off, 150 frames pass without repair, so the moved layer and the
                // transparent body are both still there.
                Settings.FixInvisibleBodies.Value = false;
                InGame.Frames(150);
                Assert.NotEqual(layer, mask.frontSortingLayerID);
                Assert.Equal(0f, body.main.startColor.colorMax.a);
                Settings.FixInvisibleBodies.Value = true;
                // Turning the fix on lets it find and repair the body within 121 frames, and it
                // logs the player's id.
                string log = Guards.Log(() => InGame.Frames(121));
                Assert.Contains("Invisible body on player " + player.playerID, log);
                Assert.Equal(layer, mask.frontSortingLayerID);
                Assert.Equal(1f, body.main.startColor.colorMax.a);
            }
            finally
            {
                // The fix is switched back on even if an assertion fails, so later tests run with
                // it enabled.
                Settings.FixInvisibleBodies.Value = true;
                Guards.Depart(player);
            }
        }
    }
}
