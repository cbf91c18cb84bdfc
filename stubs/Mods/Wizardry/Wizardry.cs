// Stand-in for the Wizardry card mod: Mana Well (holding block charges mana), read from the player's input after each input update.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace Wizardry
{
    [BepInPlugin("com.wizardry.rounds", "Wizardry", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class WizardryPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.wizardry.rounds").Patch(AccessTools.Method(typeof(GeneralInput), "Update"),
            postfix: new HarmonyMethod(typeof(Patches.GeneralInputPatchUpdate), nameof(Patches.GeneralInputPatchUpdate.Postfix)));

        private void Start() => CustomCard.BuildCard<ManaWellCard>();
    }

    public class ManaWellCard : CustomCard
    {
        protected override string GetTitle() => "Mana Well";
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
        public override string GetModName() => "Wizardry";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<Mana>();
    }

    public class Mana : MonoBehaviour
    {
        public float mana;
    }
}

namespace Wizardry.Patches
{
    public class GeneralInputPatchUpdate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(GeneralInput __instance)
        {
            bool charging = __instance.data.playerActions.Block.IsPressed;
            Mana mana = __instance.GetComponent<Mana>();
            if (charging && mana != null)
                mana.mana += Time.deltaTime;
        }
    }
}
