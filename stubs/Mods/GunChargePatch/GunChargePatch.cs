// Stand-in for the GunChargePatch mod: charged shots, with a charge handler set on every bullet after each card a player gets.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace GunChargePatch
{
    [BepInPlugin("com.gunchargepatch.rounds", "GunChargePatch", "1.0.0")]
    public class GunChargePatch : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.gunchargepatch.rounds");
            harmony.Patch(AccessTools.Method(typeof(ApplyCardStats), nameof(ApplyCardStats.Pick)),
                postfix: new HarmonyMethod(typeof(Patches.CheckBulletsAfterGettingCards), nameof(Patches.CheckBulletsAfterGettingCards.Postfix)));
            foreach (string aim in new[] { nameof(Patches.GeneralInput_Patch.AimCorrection), nameof(Patches.GeneralInput_Patch.AimCorrectionIn0G) })
                harmony.Patch(AccessTools.Method(typeof(GeneralInput), "Update"), postfix: new HarmonyMethod(typeof(Patches.GeneralInput_Patch), aim));
        }

        private void Start() => CustomCard.BuildCard<ChargedShot>();
    }

    public class ChargedShot : CustomCard
    {
        protected override string GetTitle() => "Charged Shot";
        public override string GetModName() => "GunCharge";
    }

    /// <summary>A bullet's charge, cleared when the bullet is reset.</summary>
    public class ChargeOnReset : MonoBehaviour
    {
        public float charge;
    }
}

namespace GunChargePatch.Patches
{
    public class CheckBulletsAfterGettingCards
    {
        public static void Postfix(ApplyCardStats __instance) => SetOnReset(__instance);

        /// <summary>Sets the charge handler on every bullet initializer in memory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetOnReset(ApplyCardStats card)
        {
            foreach (ProjectileInit init in Resources.FindObjectsOfTypeAll<ProjectileInit>())
                if (init.GetComponent<ChargeOnReset>() == null)
                    init.gameObject.AddComponent<ChargeOnReset>();
        }
    }

    /// <summary>While a shot charges, the aim follows the gun.</summary>
    public class GeneralInput_Patch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AimCorrection(GeneralInput __instance, CharacterData ___data)
        {
            if (___data.playerActions.Fire.IsPressed)
                __instance.aimDirection = ___data.weaponHandler.gun.transform.forward;
        }

        /// <summary>Without gravity the charge also holds the move direction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AimCorrectionIn0G(GeneralInput __instance, CharacterData ___data)
        {
            if (___data.playerActions.Fire.IsPressed && ___data.GetComponent<Gravity>()?.gravityForce == 0f)
                __instance.direction = Vector3.zero;
        }
    }
}
