// Stand-in for the PlayerTimeScale mod: per-player time scale components, and the bullets' lifetime stretched by their shooter's scale.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace PlayerTimeScale
{
    [BepInPlugin("com.playertimescale.rounds", "PlayerTimeScale", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.playertimescale.rounds").Patch(AccessTools.Method(typeof(RemoveAfterSeconds), "Update"),
            prefix: new HarmonyMethod(typeof(GunPatches), nameof(GunPatches.PatchMoveTransformUpdate)));

        private void Start() => CustomCard.BuildCard<SlowMotion>();
    }

    /// <summary>Slow Motion: the player's time runs at half speed.</summary>
    public class SlowMotion : CustomCard
    {
        protected override string GetTitle() => "Slow Motion";
        public override string GetModName() => "PlayerTimeScale";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<PlayerTimeScale>().scale = 0.5f;
    }

    public class PlayerTimeScale : MonoBehaviour
    {
        public float scale = 1f;
        public float Scale => scale;
    }

    public static class PlayerExtension
    {
        /// <summary>The product of the player's time scales (0 to 10); with none, the length of its normalized position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetTimeScale(this Player player)
        {
            Component[] scales = player.GetComponentsInChildren(typeof(PlayerTimeScale));
            if (scales.Length == 0)
                return player.gameObject.transform.position.normalized.magnitude;
            float scale = 1f;
            foreach (Component c in scales)
                scale *= ((PlayerTimeScale)c).Scale;
            return Mathf.Clamp(scale, 0f, 10f);
        }
    }

    public class GunPatches
    {
        /// <summary>A bullet lives as long in its shooter's time as in real time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PatchMoveTransformUpdate(RemoveAfterSeconds __instance)
        {
            ProjectileHit hit = __instance.GetComponent<ProjectileHit>();
            if (hit != null && hit.ownPlayer != null)
                __instance.seconds += Time.deltaTime * (1f - hit.ownPlayer.GetTimeScale());
        }
    }
}
