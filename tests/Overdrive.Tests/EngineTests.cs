/*
 * Exercises Overdrive's engine-level patches inside the game booted in process: the log guard that
 * folds repeated lines, the exception firewall's backoff for failing components, fast bullet
 * raycasts, the bullet-pair shortcut, the card-holder gate on a mod's hit check, per-frame map
 * collider caching and multithreaded physics. Each test hooks game or mod methods through its own
 * Harmony instance with Count or recording methods. It then spawns players, walls and bullets,
 * advances frames through InGame, and checks counters, the captured log or the hooks' records.
 * Dispose undoes all of this, so tests must register what they create in made and patch only
 * through Own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>The log guard, the exception firewall and the bullet and physics patches, in the game booted in process.</summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// A separate Harmony id lets Dispose remove exactly this class's patches and leave
        /// Overdrive's own in place.
        /// </summary>
        private static readonly Harmony Own = new Harmony("overdrive.tests.engine");
        /// <summary>
        /// Objects a test creates; Dispose destroys them.
        /// </summary>
        private readonly List<Object> made = new List<Object>();
        /// <summary>
        /// Collects everything BepInEx logs while a test runs; it is read through Log.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Shared by every Count hook, so a test resets it just before the part it measures.
        /// </summary>
        private static int calls;
        /// <summary>
        /// Each counted call's instance and frame, so a test can pick out one component's calls and
        /// the gaps between them.
        /// </summary>
        private static readonly List<(object on, int frame)> runs = new List<(object, int)>();

        public EngineTests()
        {
            InGame.Boot();
            // Listeners is one list for the whole process, so adding, removing and reading all
            // happen under its lock.
            lock (BepInEx.Logging.Logger.Listeners)
                BepInEx.Logging.Logger.Listeners.Add(log);
        }

        public void Dispose()
        {
            lock (BepInEx.Logging.Logger.Listeners)
                BepInEx.Logging.Logger.Listeners.Remove(log);
            // This class's patches are removed first, so the frame below runs with Overdrive's
            // patches only.
            Own.UnpatchAll(Own.Id);
            // Bullets fired by a test are not in made, so any ProjectileHit still in the scene is
            // destroyed too. Components are destroyed together with their GameObject.
            foreach (Object o in made.Concat(Object.FindObjectsOfType<ProjectileHit>()).Where(o => o != null))
                Object.Destroy(o is Component c ? c.gameObject : o);
            // Object.Destroy takes effect at the end of a frame, so one frame runs before the next
            // test starts.
            InGame.Frames(1);
        }

        private string Log
        {
            get { lock (BepInEx.Logging.Logger.Listeners) return log.ToString(); }
        }

        /// <summary>A player as the game spawns one, with its own id and team.</summary>
        private Player NewPlayer(int id, float x, float y)
        {
            GameObject go = Object.Instantiate(PlayerAssigner.instance.playerPrefab, new Vector3(x, y, 0f), Quaternion.identity);
            go.SetActive(true);
            made.Add(go);
            Player p = go.GetComponent<Player>();
            // Tests pass distinct ids, so each player is on its own team.
            p.AssignPlayerID(id);
            p.teamID = id;
            return p;
        }

        /// <summary>Fires one volley of n bullets toward dir, as a bot does.</summary>
        private static List<ProjectileHit> Fire(Player p, Vector3 dir, int n)
        {
            Gun gun = p.data.weaponHandler.gun;
            gun.transform.rotation = Quaternion.LookRotation(dir);
            gun.numberOfProjectiles = n;
            // The new bullets are found by comparing the scene's ProjectileHit set before and
            // after the attack.
            ProjectileHit[] before = Object.FindObjectsOfType<ProjectileHit>();
            gun.Attack(0f, true);
            return Object.FindObjectsOfType<ProjectileHit>().Except(before).ToList();
        }

        /// <summary>Counts the calls that reach the method's body.</summary>
        private static void Count(object __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix has chosen to skip the body; such
            // calls are not counted.
            if (!__runOriginal)
                return;
            calls++;
            runs.Add((__instance, Time.frameCount));
        }

        /// <summary>
        /// The priority sets where Count sits among other prefixes. Priority.Last puts it after
        /// them, so it sees whether they skipped the body.
        /// </summary>
        private static void Patch(Type type, string method, int priority = Priority.Normal) =>
            Own.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(EngineTests), nameof(Count)) { priority = priority });

        [Fact]
        public void LogGuardFoldsRepeatsAndNamesTheirCountOnTheNextLine()
        {
            var lines = new List<(string text, string trace)>();
            // Unity's log callback sees what actually reaches the log, after the guard has folded
            // lines or stripped traces.
            Application.LogCallback tap = (text, trace, type) => lines.Add((text, trace));
            Application.logMessageReceived += tap;
            // Of the eight warnings (0..6 here, 7 below), which differ only in their number, four
            // reach the log. The count of the four held back rides on the line with repeat 7.
            for (int i = 0; i < 7; i++)
                Debug.LogWarning("engine test repeat " + i);
            Debug.LogError("engine test error");
            // A bullet into a wall: its hit sound is unassigned.
            calls = 0;
            // Count as a prefix on PlayAtPosition shows the hit sound call is reached once, while
            // no "soundEvent is null" line may be logged.
            Patch(typeof(Sonigon.SoundManager), "PlayAtPosition");
            Wall(6f, 100f);
            Fire(NewPlayer(23, 0f, 100f), Vector3.right, 1);
            InGame.Frames(20);
            // Waits just over ten seconds, so the last repeat comes well after the others and
            // carries the count of the lines held back.
            Thread.Sleep(10100);
            Debug.LogWarning("engine test repeat 7");
            Application.logMessageReceived -= tap;

            Assert.Equal(4, lines.Count(l => l.text.StartsWith("engine test repeat")));
            Assert.EndsWith("engine test repeat 7\n[Overdrive] the line above repeated 4 more times and was not written.", lines.Last().text);
            // Folded warnings lose their stack trace; the error keeps its own.
            Assert.All(lines.Where(l => l.text.StartsWith("engine test repeat")), l => Assert.Equal("", l.trace));
            Assert.NotEqual("", lines.Single(l => l.text == "engine test error").trace);
            Assert.Equal(1, calls);
            Assert.DoesNotContain(lines, l => l.text.Contains("soundEvent is null"));
            Assert.False(UnityEngine.CrashReportHandler.CrashReportHandler.enableCaptureExceptions);
        }

        private GameObject Wall(float x, float y)
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Map") };
            made.Add(wall);
            wall.transform.position = new Vector3(x, y, 0f);
            wall.AddComponent<BoxCollider2D>().size = Vector2.one;
            return wall;
        }

        [Fact]
        public void FirewallCatchesAFailingModComponentAndRetriesItLessAndLessOften()
        {
            // SkipFailingModComponentsUpToFrames = 30; the setting is read once, at the firewall's install.
            FieldInfo maxSkip = AccessTools.Field(typeof(ExceptionFirewall), "maxSkip");
            object configured = maxSkip.GetValue(null);
            maxSkip.SetValue(null, 30);
            // Priority.Last puts Count after other prefixes, so retries that a prefix skips are
            // not counted and runs holds only real attempts.
            Patch(typeof(CR.MonoBehaviors.FireballMono), "Update", Priority.Last);
            Patch(typeof(RayCastTrail), "Update");
            // The CR card's fireball follows its player; the player is then gone.
            var fire = new GameObject("Fireball").AddComponent<CR.MonoBehaviors.FireballMono>();
            made.Add(fire.gameObject);
            Player gone = NewPlayer(27, 0f, 140f);
            fire.player = gone;
            Object.Destroy(gone.gameObject);
            // The game's own: a bullet trail without its RayHit, stuck in a wall, fails on every hit.
            var trail = new GameObject("Trail").AddComponent<RayCastTrail>();
            made.Add(trail);
            trail.transform.position = trail.lastPos = Wall(0f, 150f).transform.position;
            // Overdrive's own guard for a gone player is off here, as for a mod component it has no guard for.
            ModFix.Without(() =>
            {
                // Runs up to 300 frames, until both components have failed often enough to be
                // reported.
                Assert.True(InGame.RunUntil(() => Log.Contains("FireballMono.Update() threw") && Log.Contains("RayCastTrail.Update() threw"), 300));
                // The mod component's message mentions retrying every few frames. The message for
                // the game's RayCastTrail below ends without it, which the trailing newline pins.
                Assert.Contains("CR.MonoBehaviors.FireballMono.Update() threw 15+ exceptions within 10 seconds (MissingReferenceException: The object of type 'Player' " +
                    "has been destroyed but you are still trying to access it.). Overdrive now catches them at the source so they no longer flood the log, " +
                    "and retries a component that keeps failing only every few frames.", Log);
                Assert.Contains("RayCastTrail.Update() threw 15+ exceptions within 10 seconds (NullReferenceException: Object reference not set to an instance " +
                    "of an object.). Overdrive now catches them at the source so they no longer flood the log.\n", Log.Replace("\r", ""));

                // From here, only the 120 frames below are measured.
                runs.Clear();
                long swallowed = ExceptionFirewall.TotalSwallowed;
                InGame.Frames(120);
                int[] frames = runs.Where(r => r.on == fire).Select(r => r.frame).ToArray();
                int[] gaps = frames.Skip(1).Zip(frames, (a, b) => a - b).ToArray();
                // RayCastTrail is attempted on every frame; it gets no backoff.
                Assert.Equal(120, runs.Count(r => r.on == trail));
                // Every attempt of both components throws and is swallowed: 120 for the trail plus
                // one per FireballMono attempt.
                Assert.True(ExceptionFirewall.TotalSwallowed - swallowed >= 120 + frames.Length);
                // Gaps between FireballMono attempts never shrink and end at 31 frames: 30 skipped
                // frames plus the frame it runs on.
                Assert.True(gaps.Length >= 3 && gaps.Zip(gaps.Skip(1), (a, b) => a <= b).All(up => up) && gaps.Last() == 31);
            }, AccessTools.Method(typeof(CR.MonoBehaviors.FireballMono), "Update"));

            // With a live player again, the component stops failing. After 40 frames it is back to
            // running on every frame, 10 calls in 10 frames.
            fire.player = NewPlayer(28, 0f, 140f);
            InGame.Frames(40);
            runs.Clear();
            InGame.Frames(10);
            Assert.Equal(10, runs.Count(r => r.on == fire));
            // Sets the skip limit back to the configured value read at install.
            maxSkip.SetValue(null, configured);
            Object.Destroy(trail.gameObject);
            // Waits up to 7300 frames for the firewall's summary line, which must count the calls
            // not attempted and name FireballMono.
            Assert.True(InGame.RunUntil(() => Log.Contains("doomed calls not attempted (") && Log.Contains("FireballMono: "), 7300));
            Assert.Contains("[Info   : Overdrive] Exception firewall: ", Log);
        }

        [Fact]
        public void HudShowsTheLiveBulletCount()
        {
            Fire(NewPlayer(20, 0f, 60f), Vector3.right, 3);
            // The HUD is on only for these 20 frames, so its last drawn text holds the bullet
            // count.
            Settings.HudEnabled.Value = true;
            InGame.Frames(20);
            Settings.HudEnabled.Value = false;
            // Counted after the frames, to match what the HUD drew on its last one.
            int live = Object.FindObjectsOfType<ProjectileHit>().Length;
            Assert.True(live >= 3);
            Assert.Contains("bullets " + live + "   GC", string.Join("\n", GUI.LastDrawn));
        }

        /// <summary>
        /// The reverse patch below replaces this body with RayCastTrail.Update as it is without
        /// patches. NoInlining keeps callers from inlining the throwing body first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OriginalUpdate(RayCastTrail instance) => throw new NotImplementedException();

        private static readonly List<string> hits = new List<string>();

        /// <summary>
        /// Records bullet, collider and hit point to four decimals, so the unpatched and patched
        /// runs compare as plain strings.
        /// </summary>
        private static void RecordHit(ProjectileHit __instance, HitInfo hit) =>
            hits.Add(__instance.name + " " + hit.collider.name + " " + hit.point.x.ToString("F4") + "," + hit.point.y.ToString("F4"));

        [Fact]
        public void FastRaycastsHitWhatTheGameHits()
        {
            var update = AccessTools.Method(typeof(RayCastTrail), "Update");
            Own.CreateReversePatcher(update, new HarmonyMethod(typeof(EngineTests), nameof(OriginalUpdate))).Patch();
            Own.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)), new HarmonyMethod(typeof(EngineTests), nameof(RecordHit)));
            // Shooter at (0, 80), target 10 units to its right, and walls at (0, 90) and (9, 86).
            Player shooter = NewPlayer(21, 0f, 80f), target = NewPlayer(22, 10f, 80f);
            Wall(0f, 90f);
            Wall(9f, 86f);
            List<ProjectileHit> volley = Fire(shooter, Vector3.right, 2);
            // The target's bullet is moved to (5, 83) to sit on path four. The volley's second
            // bullet is moved to (4, 86), on path five.
            Fire(target, Vector3.left, 1)[0].transform.position = new Vector3(5f, 83f, 0f);
            volley[1].transform.position = new Vector3(4f, 86f, 0f);
            RayCastTrail trail = volley[0].GetComponent<RayCastTrail>();
            // Paths: to the target, into a wall, back through its own player, into the oncoming bullet, past its volley twin into a wall.
            var paths = new[] { (0.5f, 80f, 12f, 80f), (0f, 80.5f, 0f, 92f), (-0.5f, 80f, -12f, 80f), (0f, 83f, 12f, 83f), (0f, 86f, 12f, 86f) };
            var results = new List<string>[2];
            // Run 0 calls the unpatched copy and run 1 the patched Update. A "|" after each path
            // keeps the hits lined up path by path.
            for (int run = 0; run < 2; run++)
            {
                hits.Clear();
                foreach (var (x0, y0, x1, y1) in paths)
                {
                    trail.lastPos = new Vector3(x0, y0, 0f);
                    trail.transform.position = new Vector3(x1, y1, 0f);
                    if (run == 0)
                        OriginalUpdate(trail);
                    else
                        update.Invoke(trail, null);
                    hits.Add("|");
                }
                results[run] = hits.ToList();
            }
            Assert.Contains("FastBulletRaycasts", EnginePatches.Active);
            // Four hits in all over the five paths, and the patched run must record exactly the
            // same list.
            Assert.Equal(4, results[0].Count(h => h != "|"));
            Assert.Equal(results[0], results[1]);
        }

        private static IEnumerable<CodeInstruction> AsIs(IEnumerable<CodeInstruction> code) => code;

        [Fact]
        public void FastRaycastsStepBackWhenAnotherModRewritesTheUpdate()
        {
            // An identity transpiler is enough to count as another mod rewriting Update.
            Own.Patch(AccessTools.Method(typeof(RayCastTrail), "Update"), transpiler: new HarmonyMethod(typeof(EngineTests), nameof(AsIs)));
            // Installing again finds the foreign transpiler and logs the skip. The name already in
            // Active from boot is not added twice.
            BulletRaycast.Install();
            Assert.Contains("FastBulletRaycasts skipped: another mod rewrites RayCastTrail.Update.", Log);
            Assert.Single(EnginePatches.Active, "FastBulletRaycasts");
        }

        [Fact]
        public void VolleyTwinsSkipHitSurfaceUntilAnUnknownHookSitsOnIt()
        {
            Player shooter = NewPlayer(23, 0f, 100f);
            long skipped = BulletRaycast.PairsSkipped;
            // Two bullets of one volley: their meeting is handled by the pair shortcut, which
            // raises PairsSkipped.
            Fire(shooter, Vector3.right, 2);
            InGame.Frames(2);
            Assert.True(BulletRaycast.PairsSkipped > skipped);

            // Once a hook the shortcut does not know sits on HitSurface, the shortcut must stand
            // down. The hook then runs (calls > 0) and PairsSkipped stays put.
            Patch(typeof(ProjectileCollision), nameof(ProjectileCollision.HitSurface));
            InGame.Frames(310);
            calls = 0;
            skipped = BulletRaycast.PairsSkipped;
            Fire(shooter, Vector3.right, 2);
            InGame.Frames(2);
            Assert.Contains("Bullet-pair shortcut off: unknown hook on ProjectileCollision.HitSurface: Overdrive.Tests.EngineTests.Count", Log);
            Assert.True(calls > 0);
            Assert.Equal(skipped, BulletRaycast.PairsSkipped);

            // With the hook removed and another 310 frames run, the shortcut is back in use.
            Own.UnpatchAll(Own.Id);
            InGame.Frames(310);
            Fire(shooter, Vector3.right, 2);
            InGame.Frames(2);
            Assert.True(BulletRaycast.PairsSkipped > skipped);
        }

        [Fact]
        public void BulletProofPrefixRunsOnlyForBulletsOfCardHolders()
        {
            // Counts calls that reach the body of the mod's own hitSurface patch method.
            // Priority.Last places Count after any prefix that skips it.
            Patch(typeof(BossSlothsCards.Patches.ProjectileCollisionPatch), "hitSurface", Priority.Last);
            Player a = NewPlayer(24, 0f, 120f), b = NewPlayer(25, 20f, 120f);
            var outcome = new List<bool>();
            // The first pass runs without the card; the second runs after a has been given it.
            foreach (bool holder in new[] { false, true })
            {
                if (holder)
                    a.data.currentCards.Add(UnboundLib.Utils.CardManager.GetCardInfoWithName("BulletProof bullets"));
                InGame.Frames(1);
                calls = 0;
                ProjectileHit mine = Fire(a, Vector3.right, 1)[0], theirs = Fire(b, Vector3.left, 1)[0];
                // Their bullet meets mine head on, as a trail reports it.
                Assert.Equal(ProjectileHitSurface.HasToStop.HasToStop,
                    mine.GetComponentInChildren<ProjectileCollision>().HitSurface(new HitInfo(), theirs.gameObject));
                InGame.Frames(1);
                // Per pass: whether the mod's check ran, and whether a's bullet survived the
                // frame. Without the card neither happens; with it both do.
                outcome.Add(calls > 0);
                outcome.Add(mine != null);
            }
            Assert.Equal(new[] { false, false, true, true }, outcome);
            Assert.Contains("BulletProofBulletsCheck", ModPatches.Active);
        }

        private static readonly List<(int frame, Collider2D[] array)> gathered = new List<(int, Collider2D[])>();
        private static void Gathered(Collider2D[] __result) => gathered.Add((Time.frameCount, __result));

        [Fact]
        public void MapCollidersAreGatheredOncePerFrame()
        {
            // A real map is loaded and its transition awaited, so MapColliders has colliders to
            // gather.
            MapManager.instance.LoadNextLevel();
            Assert.True(InGame.RunUntil(() => !MapTransition.isTransitioning, 600));
            Own.Patch(AccessTools.Method(typeof(MapColliders), nameof(MapColliders.Get)), postfix: new HarmonyMethod(typeof(EngineTests), nameof(Gathered)));
            gathered.Clear();
            Player p = NewPlayer(26, 0f, -5f);
            Fire(p, Vector3.down, 3);
            InGame.Frames(20);
            Fire(p, Vector3.down, 3);
            InGame.Frames(20);
            Assert.Contains("CacheMapColliders(1)", EnginePatches.Active);
            var frames = gathered.GroupBy(g => g.frame).ToList();
            // At least two frames have three or more Get calls, one for each bullet of a
            // three-bullet volley.
            Assert.True(frames.Count(f => f.Count() >= 3) >= 2);
            // Within a frame every call returns the same array. Across frames each array is
            // distinct, so one array is built per frame.
            Assert.All(frames, f => Assert.Single(f.Select(g => g.array).Distinct()));
            Assert.Equal(frames.Count, gathered.Select(g => g.array).Distinct().Count());
            // The last array holds exactly the current map's colliders, in hierarchy order.
            Assert.Equal(MapManager.instance.currentMap.Map.GetComponentsInChildren<Collider2D>(), gathered.Last().array);
        }

        [Fact]
        public void PhysicsGoesMultithreadedOnFourProcessors()
        {
            var enable = AccessTools.Method(typeof(EnginePatches), "EnableMultithreadedPhysics");
            int cores = SystemInfo.processorCount;
            // jobOptions is cleared and processorCount set, so the private
            // EnableMultithreadedPhysics can be run at two core counts.
            Physics2D.jobOptions = default;
            SystemInfo.processorCount = 2;
            enable.Invoke(null, null);
            // With two processors, physics stays single-threaded.
            Assert.False(Physics2D.jobOptions.useMultithreading);
            SystemInfo.processorCount = 4;
            enable.Invoke(null, null);
            // The real count is set back before the assertion below.
            SystemInfo.processorCount = cores;
            Assert.True(Physics2D.jobOptions.useMultithreading && Physics2D.jobOptions.useConsistencySorting);
            Assert.Contains("MultithreadedPhysics", EnginePatches.Active);
        }
    }
}
