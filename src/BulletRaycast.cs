/*
 * Replaces RayCastTrail.Update with Prefix, which returns false so the original method does not
 * run. Run does the work: on the first trail of each frame it clears infoCache and the owner cache
 * and refreshes timeNow. At most every five unscaled seconds it also rechecks which hooks sit on
 * HitSurface. It casts a ray and a circle from lastPos to the current position into shared
 * buffers. Consider filters both result sets against per-collider facts built by Describe and
 * keeps the nearest remaining hit, and Run sends that hit to rayHit.Hit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Replaces RayCastTrail.Update with a version that reuses its hit buffers, caches what it needs
    /// to know about each collider for the current frame, and can answer bullet-vs-bullet
    /// ProjectileCollision.HitSurface calls itself when no unknown hook sits on that method.
    /// </summary>
    internal static class BulletRaycast
    {
        /// <summary>
        /// These are shared by every trail and only ever grow, doubling when a cast fills them.
        /// </summary>
        private static RaycastHit2D[] rayBuffer = new RaycastHit2D[64];
        private static RaycastHit2D[] circleBuffer = new RaycastHit2D[64];

        private const int ColliderIdOffset = 32;

        /// <summary>
        /// The Has flags store Unity's object truth test taken when the entry is built, so the
        /// filter does not repeat it.
        /// </summary>
        private struct ColliderInfo
        {
            public Transform Root;
            public Player Player;
            public bool HasPlayer;
            public ProjectileHitSurface Surface;
            public bool HasSurface;
            public bool InlineBullet;
        }

        /// <summary>
        /// Entries are keyed by collider instance id and are valid only for cacheFrame, and Run
        /// also empties the cache after every hit.
        /// </summary>
        private static readonly Dictionary<int, ColliderInfo> infoCache =
            new Dictionary<int, ColliderInfo>(2048);
        private static int cacheFrame = -1;

        // Cleared the first time the collider id read from the hit struct disagrees with hit.collider.
        private static bool layoutOk = true;

        // Hook owners already reported as blocking the bullet-pair shortcut.
        private static readonly HashSet<string> reportedBlockers = new HashSet<string>();

        /// <summary>
        /// Time.time taken on the frame's first Run, used for the 0.2 second spawn grace in
        /// Consider.
        /// </summary>
        private static float timeNow;

        /// <summary>
        /// Set while Run executes, so a nested Update call reaching Prefix runs the original method
        /// instead.
        /// </summary>
        private static bool busy;

        // Whether ProjectileCollision.HitSurface may be answered directly for bullet-vs-bullet pairs.
        private static bool inlinePairs;

        private static MethodInfo hitSurface;
        /// <summary>
        /// Unscaled time before which RefreshInlineAllowed is not called again.
        /// </summary>
        private static float nextPatchCheck;

        // How many bullet-vs-bullet HitSurface calls the shortcut answered itself.
        internal static long PairsSkipped;

        /// <summary>
        /// dolyPresent is true only when the recognised third prefix is hooked and its helper
        /// delegate was found; dolyLooked makes that lookup happen once, even when it fails.
        /// </summary>
        private static bool dolyPresent;
        private static Func<GameObject, GameObject, bool> dolyIgnore;
        private static bool dolyLooked;

        internal static void Install()
        {
            MethodInfo update = AccessTools.Method(typeof(RayCastTrail), "Update");
            // If another mod rewrites Update's body, replacing the whole method would drop that
            // rewrite, so nothing is installed.
            if (EnginePatches.HasForeignTranspiler(update))
            {
                Plugin.Log.LogInfo("FastBulletRaycasts skipped: another mod rewrites RayCastTrail.Update.");
                return;
            }
            hitSurface = AccessTools.Method(typeof(ProjectileCollision), nameof(ProjectileCollision.HitSurface));
            // Registered at the lowest priority, so other prefixes on Update run before this one.
            Plugin.Harmony.Patch(update,
                prefix: new HarmonyMethod(typeof(BulletRaycast), nameof(Prefix)) { priority = Priority.Last });
            EnginePatches.Active.Add("FastBulletRaycasts");
        }

        // Decides whether the direct ProjectileCollision answer may be used. The shortcut stays off
        // while the setting is off or any hook on HitSurface is not one of the known ones.
        private static void RefreshInlineAllowed()
        {
            // With the setting off or HitSurface not found, the shortcut stays off.
            bool allowed = hitSurface != null && CommandLine.On(Settings.FastBulletPairs);
            if (allowed)
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(hitSurface);
                if (info != null)
                {
                    // A skipped HitSurface call would also skip any transpiler, postfix or
                    // finalizer, so any of them turns the shortcut off.
                    if (info.Transpilers.Count > 0 || info.Postfixes.Count > 0 || info.Finalizers.Count > 0)
                    {
                        allowed = false;
                    }
                    // This is reset on every refresh so it follows the current prefix list.
                    dolyPresent = false;
                    foreach (HarmonyLib.Patch p in info.Prefixes)
                    {
                        // The card check from BulletProofOwners is already applied in Describe,
                        // which leaves owners with the card out of the shortcut.
                        if (BulletProofOwners.IsKnownPrefix(p.PatchMethod)) continue;

                        // A prefix without a declaring type gets an empty name and so counts as
                        // unknown.
                        string owner = p.PatchMethod.DeclaringType != null
                            ? p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name
                            : "";
                        if (owner == "CustomCards.Patches.PiercerHitSurfacePatch.Prefix" ||
                            owner == "SanyaCards.Patches.ProjectileCollisionPatch.hitSurface")
                        {
                            continue;
                        }
                        // This prefix is tolerated only when its helper is available, so Consider
                        // can ask it which pairs that prefix ignores.
                        if (owner == "RoundsDolyMods.Patches.ProjectileCollisionPatches.Prefix" && DolyIgnore() != null)
                        {
                            dolyPresent = true;
                            continue;
                        }
                        allowed = false;
                        // HashSet.Add returns false for a repeat, so each blocking owner is logged
                        // once across refreshes.
                        if (reportedBlockers.Add(owner))
                        {
                            Plugin.Log.LogInfo("Bullet-pair shortcut off: unknown hook on ProjectileCollision.HitSurface: " + owner);
                        }
                    }
                }
            }
            // When HitSurface has no patches at all, info is null and only the setting and method
            // checks decide.
            inlinePairs = allowed;
        }

        // Looked up once: the helper that decides which projectile hits that mod's prefix ignores.
        private static Func<GameObject, GameObject, bool> DolyIgnore()
        {
            if (dolyLooked) return dolyIgnore;
            dolyLooked = true;
            Type helper = AccessTools.TypeByName("RoundsDolyMods.Patches.TrapperProjectileCollisionHelper");
            MethodInfo method = helper != null
                ? AccessTools.Method(helper, "ShouldIgnoreTrapperProjectileHit", new[] { typeof(GameObject), typeof(GameObject) })
                : null;
            // CreateDelegate without a target needs a static method with this signature, and the
            // return type is checked first.
            if (method != null && method.ReturnType == typeof(bool))
            {
                dolyIgnore = (Func<GameObject, GameObject, bool>)Delegate.CreateDelegate(
                    typeof(Func<GameObject, GameObject, bool>), method);
            }
            return dolyIgnore;
        }

        private static bool Prefix(RayCastTrail __instance)
        {
            // The finally block clears busy even if Run throws, so later Update calls are not
            // passed through forever.
            if (busy) return true;
            busy = true;
            try { Run(__instance); }
            finally { busy = false; }
            return false;
        }

        private static void Run(RayCastTrail self)
        {
            int frame = UnityEngine.Time.frameCount;
            // Only the first trail to run in a frame takes this branch.
            if (frame != cacheFrame)
            {
                cacheFrame = frame;
                infoCache.Clear();
                timeNow = UnityEngine.Time.time;
                BulletProofOwners.NewFrame();
                float now = UnityEngine.Time.unscaledTime;
                // Unscaled time keeps the check running when the time scale is zero, for example,
                // 5 seconds of real time between refreshes.
                if (now > nextPatchCheck)
                {
                    nextPatchCheck = now + 5f;
                    RefreshInlineAllowed();
                }
            }

            Transform selfTransform = self.transform;
            Vector3 selfPos = selfTransform.position;
            Vector3 lastPos = self.lastPos;

            Vector2 from = lastPos;
            // The cast runs from the previous position to the current one, and its length is the
            // distance between them.
            Vector2 castVector = selfPos - lastPos;
            float castDistance = Vector3.Distance(selfPos, lastPos);

            int hitCount = Physics2D.RaycastNonAlloc(from, castVector, rayBuffer, castDistance, self.mask);
            // A completely full buffer may have dropped hits, so it is doubled and the cast
            // repeated; for example, 64 hits lead to a 128-slot buffer.
            while (hitCount >= rayBuffer.Length)
            {
                rayBuffer = new RaycastHit2D[rayBuffer.Length * 2];
                hitCount = Physics2D.RaycastNonAlloc(from, castVector, rayBuffer, castDistance, self.mask);
            }

            // The same path is swept with a circle of radius self.size against the player mask.
            int playerHitCount = Physics2D.CircleCastNonAlloc(from, self.size, castVector, circleBuffer, castDistance, self.playerMask);
            while (playerHitCount >= circleBuffer.Length)
            {
                circleBuffer = new RaycastHit2D[circleBuffer.Length * 2];
                playerHitCount = Physics2D.CircleCastNonAlloc(from, self.size, castVector, circleBuffer, castDistance, self.playerMask);
            }

            if (hitCount + playerHitCount > 0)
            {
                // The starting distance is infinite, so the first surviving hit replaces it, and
                // its transform stays null if none survive.
                var best = new RaycastHit2D { distance = float.PositiveInfinity };
                Transform ownRoot = selfTransform.root;
                GameObject ownObject = self.gameObject;
                // The bullet's own heading, read only when an inline pair needs it.
                Vector2 ownFwd = default;
                bool ownFwdKnown = false;

                // Both buffers update the same best, so the result is the nearest hit over both
                // casts.
                Consider(self, rayBuffer, hitCount, selfTransform, ownRoot, ownObject, ref ownFwd, ref ownFwdKnown, ref best);
                Consider(self, circleBuffer, playerHitCount, selfTransform, ownRoot, ownObject, ref ownFwd, ref ownFwdKnown, ref best);

                if (best.transform)
                {
                    self.rayHit.Hit(HitInfo.GetHitInfo(best), false);
                    // The hit may destroy or change colliders, so later trails in this frame
                    // describe them again.
                    infoCache.Clear();
                }
            }
            GridVisualizer gridVisualizer = GridVisualizer.instance;
            if (gridVisualizer)
            {
                gridVisualizer.BulletCall(selfTransform.position);
            }
            // The position is read again after the hit and stored as the start of the next frame's
            // cast.
            self.lastPos = selfTransform.position;
        }

        // Filters one buffer of hits the way RayCastTrail.Update does and keeps the nearest one left.
        private static unsafe void Consider(RayCastTrail self, RaycastHit2D[] hits, int count, Transform ownTransform,
            Transform ownRoot, GameObject ownObject, ref Vector2 ownFwd, ref bool ownFwdKnown, ref RaycastHit2D best)
        {
            for (int i = 0; i < count; i++)
            {
                RaycastHit2D h = hits[i];
                int key;
                if (layoutOk)
                {
                    // The collider's instance id read straight from the hit struct.
                    key = *(int*)((byte*)&h + ColliderIdOffset);
                    // An id of zero means the hit has no collider.
                    if (key == 0) continue;
                }
                else
                {
                    Collider2D raw = h.collider;
                    if (!raw) continue;
                    key = raw.GetInstanceID();
                }
                ColliderInfo info;
                if (!infoCache.TryGetValue(key, out info))
                {
                    // Colliders that are already gone are skipped and not cached.
                    if (!Describe(ref h, out info)) continue;
                    // This checks the id read from the struct against the real collider. On a
                    // mismatch, every later hit uses the slower path, and this entry is stored
                    // under the real id.
                    if (layoutOk && h.collider.GetInstanceID() != key)
                    {
                        layoutOk = false;
                        key = h.collider.GetInstanceID();
                    }
                    infoCache[key] = info;
                }
                // Hits on the bullet's own hierarchy are ignored.
                if (ReferenceEquals(info.Root, ownRoot)) continue;
                // A player whose playerID equals the trail's teamID is ignored for 0.2 seconds
                // after spawn; for example, a bullet spawned at 10.0 skips them at 10.15 but not
                // at 10.25.
                if (info.HasPlayer && info.Player.playerID == self.teamID && self.timeAtSpawn + 0.2f >= timeNow) continue;
                if (self.ignoredRig && self.ignoredRig == h.rigidbody) continue;
                if (info.HasSurface)
                {
                    if (info.InlineBullet)
                    {
                        if (!ownFwdKnown)
                        {
                            ownFwd = ownTransform.forward;
                            ownFwdKnown = true;
                        }
                        // Bullets heading within 45 degrees of each other are passed over without
                        // calling HitSurface, unless the recognised prefix's helper claims this
                        // pair, in which case the real call below decides.
                        if (Vector2.Angle(info.Root.forward, ownFwd) < 45f &&
                            !(dolyPresent && dolyIgnore(info.Surface.gameObject, ownObject)))
                        {
                            PairsSkipped++;
                            continue;
                        }
                    }
                    // A surface that lets the bullet keep going is not a candidate; any other
                    // answer makes this hit eligible to be the nearest.
                    if (info.Surface.HitSurface(HitInfo.GetHitInfo(h), ownObject) == ProjectileHitSurface.HasToStop.CanKeepGoing) continue;
                }
                // With a strict comparison, equal distances keep the earlier hit, which is the ray
                // buffer's hit before the circle's.
                if (h.distance < best.distance) best = h;
            }
        }

        // Reads what the filter needs out of one hit. Returns false when the collider is gone.
        private static bool Describe(ref RaycastHit2D h, out ColliderInfo info)
        {
            info = default;
            Collider2D col = h.collider;
            // A destroyed collider fails Unity's truth test, and the caller then skips the hit.
            if (!col) return false;
            Transform root = h.transform.root;
            info.Root = root;
            Player player = root.GetComponent<Player>();
            info.Player = player;
            info.HasPlayer = (bool)player;
            ProjectileHitSurface surface = col.GetComponent<ProjectileHitSurface>();
            info.Surface = surface;
            info.HasSurface = (bool)surface;
            // Only the exact ProjectileCollision type qualifies, and only while the shortcut is
            // on. The value then holds for the rest of the frame's cache entry, and owners with
            // the card go through the real call.
            if (info.HasSurface && inlinePairs && surface.GetType() == typeof(ProjectileCollision))
            {
                info.InlineBullet = !BulletProofOwners.OwnerIsBulletProof((ProjectileCollision)surface);
            }
            return true;
        }
    }
}
