// Stand-in for the PCE card mod: Super Jump, a jump charged by holding the jump key.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace PCE
{
    [BepInPlugin("com.pce.rounds", "PCE", "1.0.0")]
    public class PCEPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<SuperJump>();
    }

    public class SuperJump : CustomCard
    {
        protected override string GetTitle() => "Super Jump";
        public override string GetModName() => "PCE";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.SuperJumpEffect>();
    }
}

namespace PCE.MonoBehaviours
{
    /// <summary>Holding jump charges for up to a second; letting go jumps up to twice as high.</summary>
    public class SuperJumpEffect : MonoBehaviour
    {
        public CharacterData data;
        private float charge;

        private void Awake() => data = GetComponentInParent<CharacterData>();
        private void Update() => OnUpdate();

        /// <summary>Reads the player's keys, which a player without input actions (an AI minion) lacks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            if (data.playerActions.Jump.IsPressed)
            {
                charge = Mathf.Min(1f, charge + TimeHandler.deltaTime);
                return;
            }
            if (charge > 0f)
                data.jump.Jump(true, 1f + charge);
            charge = 0f;
        }
    }
}
