// Stand-in for the EGC card mod: Something, a death aura around its holder while it is low on health.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace EGC
{
    [BepInPlugin("com.egc.rounds", "EGC", "1.0.0")]
    public class EGC : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Something>();
    }

    public class Something : CustomCard
    {
        protected override string GetTitle() => "Something";
        public override string GetModName() => "EGC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.SomethingMono>();
    }
}

namespace EGC.MonoBehaviours
{
    /// <summary>While its holder is below a third of its health, a death aura surrounds it.</summary>
    public class SomethingMono : MonoBehaviour
    {
        public bool isDeathAuraComplete;

        private void Update()
        {
            CharacterData data = GetComponent<CharacterData>();
            isDying(data.health < data.maxHealth / 3f);
        }

        /// <summary>True raises the death aura (each call another), false takes the auras away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void isDying(bool enable)
        {
            if (enable)
                new GameObject("DeathAura").transform.SetParent(transform, false);
            else
                for (int i = 0; i < transform.childCount; i++)
                    if (transform.GetChild(i).name == "DeathAura")
                        Destroy(transform.GetChild(i).gameObject);
            isDeathAuraComplete = enable;
        }
    }
}
