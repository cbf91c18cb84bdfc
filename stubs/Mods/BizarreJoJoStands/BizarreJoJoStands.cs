// Stand-in for the BizarreJoJoStands card mod: Stand cards, and a HUD that searches every object for the stands each frame.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace BizarreJoJoStands
{
    [BepInPlugin("com.bizarrejojostands.rounds", "BizarreJoJoStands", "1.0.0")]
    public class BizarreJoJoStands : BaseUnityPlugin
    {
        private void Awake()
        {
            var hud = new GameObject("StandHud");
            DontDestroyOnLoad(hud);
            hud.AddComponent<StandHud>();
        }

        private void Start() => CustomCard.BuildCard<StandCard>();
    }

    public class StandCard : CustomCard
    {
        protected override string GetTitle() => "Stand";
        public override string GetModName() => "JoJo";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<Stand>();
    }

    public class Stand : MonoBehaviour { }

    /// <summary>Shows one marker per stand in play.</summary>
    public class StandHud : MonoBehaviour
    {
        public Stand[] stands = new Stand[0];

        private void Update() => Rescan();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rescan() => stands = FindObjectsOfType<Stand>();
    }
}
