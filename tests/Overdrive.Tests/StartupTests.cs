/*
 * Checks the startup patch group in two ways: by the counters and lines in the shared default
 * run's log, and in-process after InGame.Boot by inspecting menus, card lists and Harmony patches.
 * Each fact first confirms from the log that a patch did work, then checks its effect on the
 * loaded game. In-process tests change shown menus or create objects and undo that before they
 * end. The bundle cache test uses its own root, since it needs two starts over the same files.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using Xunit;
using static Overdrive.Tests.StartTests;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>The startup group on the stand-in game's load: the lines of a default run, and the loaded game in-process.</summary>
    public class StartupTests
    {
        private static string Output => Default.Value.Output;

        [Fact]
        public void ConfigSavesWhileLoadingAreWrittenOncePerFile()
        {
            int deferred = Number(Output, "Deferred config writes: "), written = Number(Output, "(written once: ");
            // Fewer writes than deferred saves means at least one file's saves were merged into a
            // single write, yet the value still has to reach the file.
            Assert.InRange(written, 1, deferred - 1);
            Assert.Contains("Dummy = true", Default.Value.Read("config", "com.willis.rounds.unbound.cards.cfg"));
        }

        [Fact]
        public void CardPreviewsAreBuiltWhenTheirMenuIsShown()
        {
            Assert.Contains("LazyCardMenus:ToggleCardsMenuHandler", Output);
            Assert.Contains("LazyCardMenus:CardSpawnMenuHandler", Output);
            Assert.True(Number(Output, "Card previews deferred: ") > 0);

            InGame.Boot();
            // The last entry of the toggle menu has no preview until the menu is shown.
            Transform menu = ToggleCardsMenuHandler.cardMenu.transform, entry = menu.GetChild(menu.childCount - 1);
            Assert.Null(entry.Find("Preview"));
            int built = LazyCardMenus.Built;
            // Showing the menu for two frames must build previews, raising the counter and putting
            // the preview at child index 2 of the entry.
            menu.gameObject.SetActive(true);
            InGame.Frames(2);
            menu.gameObject.SetActive(false);
            Assert.True(LazyCardMenus.Built > built);
            Assert.Equal("Preview", entry.GetChild(2).name);
            // A card added while its menu is shown gets its preview at once.
            menu.gameObject.SetActive(true);
            var shown = new GameObject("Shown", typeof(RectTransform));
            shown.transform.SetParent(menu, false);
            ToggleCardsMenuHandler.SetupCardVisuals(CardManager.cards.Values.First().cardInfo, shown);
            InGame.Frames(2);
            // The name is read before cleanup, so the menu is hidden and the added object removed
            // before the assertion can fail.
            string preview = shown.transform.childCount > 2 ? shown.transform.GetChild(2).name : null;
            menu.gameObject.SetActive(false);
            Object.DestroyImmediate(shown);
            Assert.Equal("Preview", preview);
        }

        [Fact]
        public void EnabledCardsStaySortedWithBinaryInserts()
        {
            Assert.True(Number(Output, "Fast card inserts: ") > 0);
            InGame.Boot();
            // Binary inserts must leave the enabled cards in the same order as sorting them by
            // object name.
            Assert.Equal(CardManager.activeCards.OrderBy(c => c.gameObject.name), CardManager.activeCards);
        }

        [Fact]
        public void CardsBuiltWhileLoadingSkipTheThrowawayVisualUntilLoaded()
        {
            Assert.True(Number(Output, "Fast card build: ") > 0);
            InGame.Boot();
            MethodBase instantiate = AccessTools.Method(typeof(Object), nameof(Object.Instantiate), new[] { typeof(Object), typeof(Vector3), typeof(Quaternion) });
            // After loading, no FastCardBuild prefix may remain on this Instantiate overload;
            // GetPatchInfo gives null when the method has no patches, hence the empty fallback.
            Assert.DoesNotContain(Harmony.GetPatchInfo(instantiate)?.Prefixes ?? Enumerable.Empty<Patch>(), p => p.PatchMethod.DeclaringType == typeof(FastCardBuild));
        }

        [Fact]
        public void SourceCardIsTheOneTheGameFinds()
        {
            InGame.Boot();
            MethodInfo original = AccessTools.Method(typeof(CardChoice), nameof(CardChoice.GetSourceCard));
            Assert.Contains(Harmony.GetPatchInfo(original).Prefixes, p => p.PatchMethod.DeclaringType == typeof(FastSourceCard));
            // The reverse patch copies the game's unpatched GetSourceCard into GameSourceCard, so
            // each card is compared between the game's own lookup and the patched one.
            Harmony.ReversePatch(original, new HarmonyMethod(typeof(StartupTests), nameof(GameSourceCard)));
            CardChoice choice = CardChoice.instance;
            Assert.NotEmpty(choice.cards);
            Assert.All(choice.cards, c => Assert.Same(GameSourceCard(choice, c), choice.GetSourceCard(c)));
        }

        /// <summary>
        /// Its body is replaced by the reverse patch, so this null is never returned once the test
        /// has set it up.
        /// </summary>
        private static CardInfo GameSourceCard(CardChoice instance, CardInfo info) => null;

        [Fact]
        public void BundleIsStoredOnTheFirstStartAndLoadedFromTheCacheOnTheSecond()
        {
            string root = HostRun.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // With the cache on, two starts share the same root: the first must store one .lz4
            // bundle and the second must load it instead of storing again.
            File.WriteAllText(Path.Combine(root, "config", "overdrive.rounds.performance.cfg"), "[8. Startup]\nBundleCache_Experimental = true\n");
            Assert.Contains("bundle cache: 0 loaded from cache, 1 stored", HostRun.StartIn(root).Output);
            Assert.Single(Directory.GetFiles(Path.Combine(root, "cache", "overdrive-bundles"), "*.lz4"));
            Assert.Contains("bundle cache: 1 loaded from cache, 0 stored", HostRun.StartIn(root).Output);
        }

        [Fact]
        public void CardTemplatesSleepAndTheirCopiesWake()
        {
            // The pattern requires both counts to be nonzero.
            Assert.Matches(@"Card templates: [1-9]\d* live template objects, [1-9]\d* idle components switched off", Output);
            InGame.Boot();
            // Takes a card whose mask has the lowest bit set, the bit this test ties to the Gun
            // component: the template keeps it off while a fresh copy gets it on.
            CardInfo template = CardManager.cards.Values.First(c => TemplateSleep.Masks.TryGetValue(c.cardInfo.name, out int m) && (m & 1) != 0).cardInfo;
            GameObject copy = Object.Instantiate(template.gameObject);
            Assert.False(template.GetComponent<Gun>().enabled);
            Assert.True(copy.GetComponent<Gun>().enabled);
            Object.Destroy(copy);
        }
    }
}
