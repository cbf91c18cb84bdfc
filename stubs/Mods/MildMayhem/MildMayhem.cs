// Stand-in for the MildMayhem card mod: its game helper listing the players, and the Shockwave card that uses it every frame.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace MildMayhem
{
    [BepInPlugin("com.mildmayhem.rounds", "MildMayhem", "1.0.0")]
    public class MildMayhem : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Shockwave>();
    }

    public static class GameApi
    {
        /// <summary>The players in play, searched for among all objects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Player[] Players() => Object.FindObjectsOfType<Player>();
    }

    public class Shockwave : CustomCard
    {
        protected override string GetTitle() => "Shockwave";
        public override string GetModName() => "MildMayhem";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<ShockwaveMono>();
    }

    /// <summary>While the holder blocks, other players within 5 units are pushed away.</summary>
    public class ShockwaveMono : MonoBehaviour
    {
        private void Update()
        {
            Player self = GetComponent<Player>();
            if (!self.data.block.IsBlocking())
                return;
            foreach (Player other in GameApi.Players())
                if (other != self && Vector3.Distance(other.transform.position, transform.position) < 5f)
                    other.data.playerVel.AddForce((other.transform.position - transform.position).normalized * 1000f, ForceMode2D.Force);
        }
    }
}
