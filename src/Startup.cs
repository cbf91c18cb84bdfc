/*
 * Tracks startup by watching the card count each frame. Once the count has held steady for more
 * than six seconds, with a main menu present and no frame over 0.75 s, it ends loading, flushes
 * config writes and logs totals. A Harmony prefix stops every ConfigFile save and only records the
 * file as dirty. The monitor's Update then writes those files through Tick after loading, and
 * through Flush when loading ends or the game quits. Card preview setup is patched to leave a
 * placeholder and a component that runs the real setup once the card becomes active. EnableCard is
 * patched to insert each card into a name-sorted activeCards collection by binary search, keeping
 * a list of names beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib.Utils;
using UnityEngine;

#nullable disable

namespace Overdrive
{
    /// <summary>
    /// Watches the pack load and reports when every card is in. The monitor waits for the
    /// card count to stop changing while the main menu exists.
    /// </summary>
    internal class StartupMonitor : MonoBehaviour
    {
        /// <summary>
        /// Starting at -1 means the first frame always counts as a change, even with zero cards, so
        /// the stability clock starts there.
        /// </summary>
        private int lastCount = -1;
        private int lastMarked = -1;
        /// <summary>
        /// The time the stability clock last restarted. It becomes the reported load time, so the
        /// six-second wait is not counted in it.
        /// </summary>
        private float stableSince;
        private float nextReport = 30f; // long loads stay visible in the log without flooding it
        private bool firstFrameMarked;
        /// <summary>
        /// Limits profiler marks to at most one per second, and only when the count has moved since
        /// the last mark.
        /// </summary>
        private float nextMark;

        private void Update()
        {
            // After loading ends, Update only drives the periodic config flush.
            if (!StartupPatches.Loading)
            {
                ConfigBatcher.Tick();
                return;
            }
            float now = Time.realtimeSinceStartup;
            int count = CardManager.cards != null ? CardManager.cards.Count : 0;
            if (StartupProfiler.Enabled)
            {
                if (!firstFrameMarked)
                {
                    firstFrameMarked = true;
                    StartupProfiler.Mark("first frame (all plugin Awake done), " + count + " cards");
                }
                if (count != lastMarked && now >= nextMark)
                {
                    nextMark = now + 1f;
                    lastMarked = count;
                    StartupProfiler.Mark(count + " cards" +
                        (MainMenuHandler.instance != null ? ", main menu exists" : "") +
                        ", frame took " + (Time.unscaledDeltaTime * 1000f).ToString("F0") + " ms");
                }
            }
            // Any count change, any frame slower than 0.75 s, or no main menu restarts the clock.
            // Example: 500 cards at t=40 s and unchanged through t=46.1 s gives 6.1 > 6, so
            // loading ends and 40 s is reported.
            if (count != lastCount || Time.unscaledDeltaTime > 0.75f || MainMenuHandler.instance == null)
            {
                lastCount = count;
                stableSince = now;
            }
            // First report at 30 s, then every 30 s while loading continues.
            if (now > nextReport)
            {
                nextReport = now + 30f;
                Plugin.Log.LogInfo("Still loading the pack: " + count + " cards registered after " + now.ToString("F0") + " s.");
            }
            if (now - stableSince > 6f)
            {
                // Clearing Loading first makes this block run only once; later frames go to the
                // Tick branch.
                StartupPatches.Loading = false;
                FastCardBuild.Uninstall();
                Plugin.Log.LogInfo("Fast card build: " + FastCardBuild.Built + " cards; bundle cache: " + BundleCache.Hits + " loaded from cache, " + BundleCache.Stored + " stored");
                StartupPatches.LoadedAfterSeconds = stableSince;
                // The flush runs before the summary so Written includes the final writes.
                ConfigBatcher.Flush();
                StartupProfiler.Write(stableSince);
                Plugin.Log.LogMessage("Pack finished loading " + stableSince.ToString("F0") + " s after launch: " + count + " cards. " +
                    "Deferred config writes: " + ConfigBatcher.Deferred + " (written once: " + ConfigBatcher.Written + " files). " +
                    "Card previews deferred: " + LazyCardMenus.Deferred + ". " +
                    "Fast card inserts: " + FastCardRegistry.FastInserts + ", full sorts: " + FastCardRegistry.FullSorts + ".");
            }
        }

        private void OnApplicationQuit()
        {
            // Harmless if the quitting handler also flushes, because the second call finds the set
            // empty and returns.
            ConfigBatcher.Flush();
        }
    }

    /// <summary>
    /// BepInEx rewrites a whole settings file every time any value changes. This batches those
    /// writes into one write per dirty file, done from the main thread (saves may arrive from
    /// other threads).
    /// </summary>
    internal static class ConfigBatcher
    {
        /// <summary>
        /// A set, so many saves of one file collapse into one pending write. It is locked on every
        /// add and drain because saves may come from other threads.
        /// </summary>
        private static readonly HashSet<ConfigFile> dirty = new HashSet<ConfigFile>();
        /// <summary>
        /// Lets the real saves made inside Flush pass through the prefix instead of being queued
        /// again.
        /// </summary>
        private static bool flushing;
        private static float nextFlush;
        internal static int Deferred;
        internal static int Written;

        internal static void Install()
        {
            MethodInfo save = AccessTools.Method(typeof(ConfigFile), "Save");
            Plugin.Harmony.Patch(save, prefix: new HarmonyMethod(typeof(ConfigBatcher), nameof(SavePrefix)));
            Application.quitting += Flush;
            StartupPatches.Active.Add("BatchConfigSaves");
        }

        /// <summary>
        /// Returning false skips the original Save. Example: twenty saves of one file add 20 to
        /// Deferred but leave one entry, which later adds 1 to Written.
        /// </summary>
        private static bool SavePrefix(ConfigFile __instance)
        {
            if (flushing)
            {
                return true;
            }
            lock (dirty)
            {
                dirty.Add(__instance);
                Deferred++;
            }
            return false;
        }

        /// <summary>Called each frame; writes all pending files at most every half second.</summary>
        internal static void Tick()
        {
            // Unlocked fast check; Flush checks again under the lock.
            if (dirty.Count == 0)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (now < nextFlush)
            {
                return;
            }
            // The next flush time is set before writing, so a slow write still waits half a second
            // before the next pass.
            nextFlush = now + 0.5f;
            Flush();
        }

        internal static void Flush()
        {
            ConfigFile[] files;
            lock (dirty)
            {
                if (dirty.Count == 0)
                {
                    return;
                }
                // Copy and clear under the lock, so the actual writes happen outside it.
                files = dirty.ToArray();
                dirty.Clear();
            }
            flushing = true;
            try
            {
                foreach (ConfigFile file in files)
                {
                    // Each file has its own try, so one failed save does not stop the rest. A
                    // failed file is not queued again.
                    try
                    {
                        file.Save();
                        Written++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Config save failed for " + file.ConfigFilePath + ": " + e.Message);
                    }
                }
            }
            finally
            {
                // Resets in finally so later saves are deferred again even after an unexpected
                // exception.
                flushing = false;
            }
        }
    }

    /// <summary>
    /// Builds a card's on-screen preview when the card is actually shown, instead of while it
    /// is being registered. An empty placeholder is left in its place until then.
    /// </summary>
    internal static class LazyCardMenus
    {
        /// <summary>
        /// True while a deferred preview runs the real setup, so the prefix lets that call through.
        /// </summary>
        internal static bool Building;
        internal static int Deferred;
        internal static int Built;

        /// <summary>
        /// Returns quietly when the type or a static SetupCardVisuals(CardInfo, GameObject) is not
        /// found, so absent mods are skipped.
        /// </summary>
        internal static void Patch(string typeName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                return;
            }
            MethodInfo setup = AccessTools.Method(type, "SetupCardVisuals", new[] { typeof(CardInfo), typeof(GameObject) });
            if (setup == null || !setup.IsStatic)
            {
                return;
            }
            // Priority.First puts this prefix ahead of other prefixes on the same method.
            Plugin.Harmony.Patch(setup, prefix: new HarmonyMethod(typeof(LazyCardMenus), nameof(Prefix)) { priority = Priority.First });
            StartupPatches.Active.Add("LazyCardMenus:" + type.Name);
        }

        private static bool Prefix(CardInfo cardInfo, GameObject parent, MethodBase __originalMethod)
        {
            // Null arguments are passed to the original untouched.
            if (Building || cardInfo == null || parent == null)
            {
                return true;
            }
            // The placeholder is a RectTransform child whose scale is later copied to the built
            // preview.
            GameObject holder = new GameObject("OverdriveLazyCard", typeof(RectTransform));
            holder.transform.SetParent(parent.transform, false);
            // The patched static method is stored and invoked later by reflection with a null
            // instance.
            parent.AddComponent<LazyCardVisual>().Init(cardInfo, (MethodInfo)__originalMethod, holder);
            Deferred++;
            return false;
        }
    }

    /// <summary>
    /// Stands in for a card preview until the preview is first needed, which is when its
    /// object becomes active.
    /// </summary>
    internal class LazyCardVisual : MonoBehaviour
    {
        private CardInfo card;
        private MethodInfo setup;
        private GameObject placeholder;
        private bool armed;  // only cards created while the placeholder is hidden arm themselves
        private bool wanted; // the preview is needed; it is built in the next Update
        private bool built;

        internal void Init(CardInfo c, MethodInfo m, GameObject ph)
        {
            card = c;
            setup = m;
            placeholder = ph;
            // AddComponent on an active object runs OnEnable before Init, while armed is still
            // false. So Init decides arming from the current state, and a card already shown
            // wants its preview now.
            armed = !gameObject.activeInHierarchy;
            wanted = !armed;
        }

        private void OnDisable()
        {
            // Before Init, card is still null, so an early disable does not arm the component.
            if (card != null)
            {
                armed = true; // back to waiting after a deactivation
            }
            wanted = false;
        }

        private void OnEnable()
        {
            // Only marks the preview as wanted; the build waits for the next Update.
            if (armed && !built)
            {
                wanted = true;
            }
        }

        private void Update()
        {
            if (!wanted || built)
            {
                return;
            }
            // Set before building, so a setup that throws is not retried every frame.
            built = true;
            // Keep the placeholder's scale for the built preview.
            Vector3 finalScale = Vector3.one;
            if (placeholder != null)
            {
                finalScale = placeholder.transform.localScale;
                // DestroyImmediate removes the placeholder from the children at once, before setup
                // adds its own objects.
                UnityEngine.Object.DestroyImmediate(placeholder);
            }
            LazyCardMenus.Building = true;
            try
            {
                setup.Invoke(null, new object[] { card, gameObject });
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target, so the inner message is logged
                // when present.
                Plugin.Log.LogWarning("Card preview for '" + (card != null ? card.cardName : "?") + "' failed: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                LazyCardMenus.Building = false;
            }
            LazyCardMenus.Built++;
            // Copies the scale onto the third child only when the scale differs from one and that
            // child exists.
            if (finalScale != Vector3.one && transform.childCount > 2)
            {
                transform.GetChild(2).localScale = finalScale;
            }
            // Replay the intro animations of the new preview, fading out again if the card
            // is darkened.
            try
            {
                Transform darken = transform.Find("Darken/Darken");
                bool faded = darken != null && darken.gameObject.activeSelf;
                foreach (CurveAnimation curve in GetComponentsInChildren<CurveAnimation>())
                {
                    // Inactive animations are skipped, so hidden parts are not animated.
                    if (!curve.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    curve.PlayIn();
                    if (faded)
                    {
                        curve.PlayOut();
                    }
                }
            }
            catch
            {
            }
            // The component removes itself after one build, so later enables and disables do
            // nothing.
            Destroy(this);
        }
    }

    /// <summary>
    /// Keeps CardManager.activeCards in sorted order while cards are enabled by inserting each
    /// card at its place instead of re-sorting the whole collection. The collection is sorted
    /// in full again only when something else reorders it.
    /// </summary>
    internal static class FastCardRegistry
    {
        /// <summary>
        /// Object names of known, in the same order, so a binary search never has to touch the
        /// cards.
        /// </summary>
        private static readonly List<string> names = new List<string>(4096);
        private static readonly Comparer<string> NameOrder = Comparer<string>.Default;
        /// <summary>
        /// The collection this class built and sorted; only this instance is trusted for binary
        /// inserts.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<CardInfo> known;
        /// <summary>
        /// True during this class's own inserts, so Watch ignores the events they raise.
        /// </summary>
        private static bool mine;
        private static bool dirty;
        private static bool failed;
        /// <summary>
        /// Bound once to CardManager.CardsChanged and attached to each new sorted collection, since
        /// a fresh collection has no handlers.
        /// </summary>
        private static System.Collections.Specialized.NotifyCollectionChangedEventHandler cardsChanged;

        internal static int FastInserts;
        internal static int FullSorts;

        internal static void Install()
        {
            MethodInfo changed = AccessTools.Method(typeof(CardManager), "CardsChanged");
            MethodInfo enable = AccessTools.Method(typeof(CardManager), "EnableCard", new[] { typeof(CardInfo), typeof(bool) });
            if (changed == null || enable == null)
            {
                return;
            }
            // CreateDelegate for a static method throws if CardsChanged does not match the handler
            // signature.
            cardsChanged = (System.Collections.Specialized.NotifyCollectionChangedEventHandler)Delegate.CreateDelegate(
                typeof(System.Collections.Specialized.NotifyCollectionChangedEventHandler), changed);
            Plugin.Harmony.Patch(enable, prefix: new HarmonyMethod(typeof(FastCardRegistry), nameof(EnableCardPrefix)));
            StartupPatches.Active.Add("FastCardRegistry");
        }

        /// <summary>
        /// Returning false replaces EnableCard entirely; saved also stores true in the card's
        /// config entry.
        /// </summary>
        private static bool EnableCardPrefix(CardInfo cardInfo, bool saved)
        {
            if (failed || cardInfo == null)
            {
                return true;
            }
            try
            {
                var active = CardManager.activeCards;
                if (active == null)
                {
                    return true;
                }
                bool present = false;
                // Linear search by reference keeps a card from being inserted twice.
                for (int i = 0, n = active.Count; i < n; i++)
                {
                    if (active[i] == cardInfo)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    Insert(active, cardInfo);
                }
                CardManager.inactiveCards.Remove(cardInfo);
                string name = cardInfo.gameObject.name;
                // CardManager.cards is keyed by the card object's name.
                if (CardManager.cards.TryGetValue(name, out Card card))
                {
                    card.enabled = true;
                    if (saved)
                    {
                        card.config.Value = true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                // Once set, every later call goes back to the original EnableCard.
                failed = true;
                Plugin.Log.LogWarning("FastCardRegistry disabled itself (UnboundLib internals differ from what it expects): " + e.Message);
                return true;
            }
        }

        private static void Insert(System.Collections.ObjectModel.ObservableCollection<CardInfo> active, CardInfo card)
        {
            // A full sort happens on the first call, after activeCards was replaced elsewhere,
            // after a change Watch could not mirror, or when the counts disagree.
            if (!ReferenceEquals(active, known) || dirty || names.Count != active.Count)
            {
                // Collection not tracked yet or reordered elsewhere: sort it once and track the result.
                active.Add(card);
                // OrderBy without a comparer uses Comparer<string>.Default, the same order as
                // NameOrder, and is stable. This keeps later binary inserts consistent.
                var sorted = new System.Collections.ObjectModel.ObservableCollection<CardInfo>(active.OrderBy(i => i.gameObject.name));
                sorted.CollectionChanged += cardsChanged;
                sorted.CollectionChanged += Watch;
                CardManager.activeCards = sorted;
                known = sorted;
                dirty = false;
                names.Clear();
                for (int i = 0; i < sorted.Count; i++)
                {
                    names.Add(sorted[i].gameObject.name);
                }
                FullSorts++;
                return;
            }
            string name = card.gameObject.name;
            // Upper-bound search puts a name after any equal names. Example: ["A","C","C","E"]
            // with "C" gives mid=2 ("C"<="C") so lo=3, then mid=3 ("E">"C") so hi=3, and the card
            // goes at 3.
            int lo = 0, hi = names.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (NameOrder.Compare(names[mid], name) <= 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            mine = true;
            try
            {
                // Names are updated first, so both lists agree when the insert raises its event.
                names.Insert(lo, name);
                active.Insert(lo, card);
            }
            finally
            {
                mine = false;
            }
            FastInserts++;
        }

        private static void Watch(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (mine)
            {
                return;
            }
            // Events from collections that are no longer tracked are ignored.
            if (!ReferenceEquals(sender, known))
            {
                return;
            }
            // Only single-item removals with a valid index are mirrored in the names list. Any
            // other change marks the list dirty, forcing a full sort on the next insert.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove
                && e.OldStartingIndex >= 0 && e.OldStartingIndex < names.Count && e.OldItems != null && e.OldItems.Count == 1)
            {
                names.RemoveAt(e.OldStartingIndex);
                return;
            }
            dirty = true;
        }
    }
}
