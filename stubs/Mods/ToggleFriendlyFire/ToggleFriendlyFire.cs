// Stand-in for the ToggleFriendlyFire mod: settings that spare teammates and the shooter, applied by prefixes on a bullet's hit and its hit RPC.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ToggleFriendlyFire
{
    [BepInPlugin("com.toggle.friendlyfire", "ToggleFriendlyFire", "1.0.0")]
    public class ToggleFriendlyFire : BaseUnityPlugin
    {
        // Set from the mod's options menu; all off by default.
        public static bool disableFriendlyFire, disableSelfDamage, disableHitEffects;

        private void Awake()
        {
            var harmony = new Harmony("com.toggle.friendlyfire");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit)), prefix: new HarmonyMethod(typeof(ProjectileHitPatchRPCA_DoHit), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)), prefix: new HarmonyMethod(typeof(ProjectileHitPatchHit), "Prefix"));
        }
    }

    public class ProjectileHitPatchRPCA_DoHit
    {
        /// <summary>No damage to a teammate or to the shooter when the settings say so; a hit that struck the map is left to the game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, int viewID, int colliderID)
        {
            foreach (Collider2D c in MapManager.instance.currentMap.Map.GetComponentsInChildren<Collider2D>())
                if (c.GetInstanceID() == colliderID)
                    return true;
            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            if (target == null)
                return true;
            if (target == __instance.ownPlayer)
                return !ToggleFriendlyFire.disableSelfDamage;
            return target.teamID != __instance.ownPlayer.teamID || !ToggleFriendlyFire.disableFriendlyFire;
        }
    }

    public class ProjectileHitPatchHit
    {
        /// <summary>With hit effects off, a bullet passes through the players it may not hurt, with no effect at all; the map always counts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, HitInfo hit)
        {
            if (Array.IndexOf(MapManager.instance.currentMap.Map.GetComponentsInChildren<Collider2D>(), hit.collider) >= 0)
                return true;
            Player target = hit.transform != null ? hit.transform.GetComponentInParent<Player>() : null;
            if (target == null)
                return true;
            bool self = target == __instance.ownPlayer, team = target.teamID == __instance.ownPlayer.teamID;
            return !(ToggleFriendlyFire.disableHitEffects && (self ? ToggleFriendlyFire.disableSelfDamage : team && ToggleFriendlyFire.disableFriendlyFire));
        }
    }
}
