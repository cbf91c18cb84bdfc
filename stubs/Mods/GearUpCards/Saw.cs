// Stand-in for the GearUpCards card mod's Saw: a blade around the holder that cuts and pushes the other players every frame.
using System.Runtime.CompilerServices;
using UnboundLib.Cards;
using UnityEngine;

namespace GearUpCards.Cards
{
    public class SawCard : CustomCard
    {
        protected override string GetTitle() => "Saw";
        public override string GetModName() => "GearUp";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.SawMono>();
    }
}

namespace GearUpCards.MonoBehaviours
{
    public class SawMono : MonoBehaviour
    {
        public float range = 4f, damagePerSecond = 30f, push = 20f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => Patches.Saw_Patch.Update_Override(this);
    }
}

namespace GearUpCards.Patches
{
    public class Saw_Patch
    {
        /// <summary>The saw's frame, on every client: each other living player in range is cut and pushed away through the networked calls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update_Override(MonoBehaviours.SawMono saw)
        {
            Player owner = saw.GetComponent<Player>();
            foreach (Player p in PlayerManager.instance.players)
            {
                Vector2 away = p.transform.position - saw.transform.position;
                if (p == owner || p.data.dead || away.magnitude > saw.range)
                    continue;
                p.data.healthHandler.CallTakeDamage(away.normalized * saw.damagePerSecond * TimeHandler.deltaTime, p.transform.position, saw.gameObject, owner, true);
                p.data.healthHandler.CallTakeForce(away.normalized * saw.push, ForceMode2D.Impulse, false, false, 0f);
            }
        }
    }
}
