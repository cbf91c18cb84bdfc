// Stand-in for the CCC card mod: Bulk Up (each hit taken slows the player, undone at round end) and Place Rewind (a marker to rewind to, cleared at point end).
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace CCC
{
    [BepInPlugin("com.ccc.rounds.cards", "CCC", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class CCCPlugin : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<Cards.BulkUpCard>();
            CustomCard.BuildCard<Cards.PlaceRewindCard>();
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, Cards.BulkUpCard.ResetAllBulkUp);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Cards.PlaceRewindCard.ResetAllRewinds);
        }
    }
}

namespace CCC.Cards
{
    public class BulkUpCard : CustomCard
    {
        protected override string GetTitle() => "Bulk Up";
        public override string GetModName() => "CCC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<BulkUp_Mono>();

        /// <summary>At round end every Bulk Up is undone; found by looking at every object in the scene.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator ResetAllBulkUp(IGameModeHandler gm)
        {
            foreach (GameObject go in FindObjectsOfType<GameObject>())
                foreach (BulkUp_Mono mono in go.GetComponents<BulkUp_Mono>())
                    mono.ResetBulkUp();
            yield break;
        }
    }

    /// <summary>Each hit taken multiplies movement speed and jump by their multipliers.</summary>
    public class BulkUp_Mono : MonoBehaviour
    {
        public int hitsTaken;
        public CharacterData data;
        public float movementSpeedMult = 0.9f, jumpMult = 0.9f;
        private float health;

        private void Start()
        {
            data = GetComponent<CharacterData>();
            health = data.health;
        }

        private void Update()
        {
            if (data.health < health)
            {
                hitsTaken++;
                data.stats.movementSpeed *= movementSpeedMult;
                data.stats.jump *= jumpMult;
            }
            health = data.health;
        }

        /// <summary>Divides the multipliers out, once, whatever the number of hits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBulkUp()
        {
            data.stats.movementSpeed /= movementSpeedMult;
            data.stats.jump /= jumpMult;
            hitsTaken = 0;
        }
    }

    public class PlaceRewindCard : CustomCard
    {
        protected override string GetTitle() => "Place Rewind";
        public override string GetModName() => "CCC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<PlaceRewind_Mono>();

        /// <summary>At point end every rewind marker is cleared; found by looking at every object in the scene.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator ResetAllRewinds(IGameModeHandler gm)
        {
            foreach (GameObject go in FindObjectsOfType<GameObject>())
                foreach (PlaceRewind_Mono mono in go.GetComponents<PlaceRewind_Mono>())
                    mono.ResetRewind();
            yield break;
        }
    }

    /// <summary>The first block marks the spot, the next one rewinds the player to it.</summary>
    public class PlaceRewind_Mono : MonoBehaviour
    {
        public bool placed;
        public Vector3 spot;

        private void Start() => GetComponent<Block>().BlockAction += t =>
        {
            if (placed)
                transform.position = spot;
            else
                spot = transform.position;
            placed = !placed;
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetRewind() => placed = false;
    }
}
