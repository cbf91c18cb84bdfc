/*
 * Lets another mod's hit-surface prefix run only for bullets whose owner holds the card named
 * CardName. Install finds that prefix by full type name, or by scanning matching assemblies, and
 * hooks it with SkipWhenNotOwned. SkipWhenNotOwned skips the prefix for other owners and makes it
 * report true. Per-owner answers are cached for one frame in the parallel players/answers lists.
 * BulletRaycast.Run clears that cache each frame through NewFrame when the raycast replacement is
 * active, and SkipWhenNotOwned clears it otherwise. IsKnownPrefix lets BulletRaycast tell this
 * hook apart from unknown ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    internal static class BulletProofOwners
    {
        private const string CardName = "BulletProof bullets";

        private static MethodInfo bscPrefix;

        internal static void Install()
        {
            // The exact name is tried first, and the assembly scan runs only when it fails.
            Type type = AccessTools.TypeByName("BossSlothsCards.Patches.ProjectileCollisionPatch") ??
                        FindType("ProjectileCollisionPatch", "hitSurface");
            // When the mod is absent, nothing is patched and bscPrefix stays null, so
            // OwnerIsBulletProof returns false.
            if (type == null) return;
            bscPrefix = AccessTools.Method(type, "hitSurface");
            if (bscPrefix == null) return;
            Plugin.Harmony.Patch(bscPrefix,
                prefix: new HarmonyMethod(typeof(BulletProofOwners), nameof(SkipWhenNotOwned)));
            ModPatches.Active.Add("BulletProofBulletsCheck");
        }

        private static Type FindType(string typeName, string method)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.GetName().Name.StartsWith("BossSloth")) continue;
                Type[] types;
                // A partial load leaves null entries in e.Types, which the t != null test below
                // skips.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type t in types)
                {
                    if (t != null && t.Name == typeName && AccessTools.Method(t, method) != null) return t;
                }
            }
            return null;
        }

        internal static bool IsKnownPrefix(MethodInfo method)
        {
            return bscPrefix != null && method == bscPrefix;
        }

        // Per-frame answers, one per owner.
        private static readonly List<Player> players = new List<Player>(16);
        /// <summary>
        /// answers[i] belongs to players[i]; lookups compare by reference, so each owner is added
        /// at most once per frame.
        /// </summary>
        private static readonly List<bool> answers = new List<bool>(16);
        private static int lastFrame = -1;

        internal static void NewFrame()
        {
            players.Clear();
            answers.Clear();
        }

        // An unknown owner counts as bullet-proof, so the original call is made as before.
        internal static bool OwnerIsBulletProof(ProjectileCollision pc)
        {
            // Without the hooked prefix there is no card check to honour, so no owner counts as
            // bullet-proof.
            if (bscPrefix == null) return false;
            ProjectileHit hit = pc.GetComponentInParent<ProjectileHit>();
            if (!hit) return true;
            Player player = hit.ownPlayer;
            if (!player || player.data == null) return true;
            return HasCard(player);
        }

        private static bool HasCard(Player owner)
        {
            // A cached answer avoids walking the deck again for later bullets of the same owner in
            // this frame.
            for (int i = 0; i < players.Count; i++)
            {
                if (ReferenceEquals(players[i], owner)) return answers[i];
            }
            bool found = false;
            // The match is on the exact card name, and null cards in the deck are skipped.
            List<CardInfo> deck = owner.data.currentCards;
            for (int i = 0; i < deck.Count; i++)
            {
                CardInfo card = deck[i];
                if (card != null && card.cardName == CardName)
                {
                    found = true;
                    break;
                }
            }
            players.Add(owner);
            answers.Add(found);
            return found;
        }

        private static bool SkipWhenNotOwned(ProjectileCollision __0, ref bool __result)
        {
            // A null collision is passed straight through to the hooked prefix.
            if (ReferenceEquals(__0, null)) return true;
            int frame = UnityEngine.Time.frameCount;
            // The first call of each frame records the frame, so at most one reset happens per
            // frame.
            if (frame != lastFrame)
            {
                lastFrame = frame;
                // With the raycast replacement active, it resets the cache at the start of each frame.
                if (!EnginePatches.Active.Contains("FastBulletRaycasts")) NewFrame();
            }
            // Owners with the card, or unknown owners, let the hooked prefix run normally.
            if (OwnerIsBulletProof(__0)) return true;
            // For any other owner the hooked prefix is skipped and reports true.
            __result = true;
            return false;
        }
    }
}
