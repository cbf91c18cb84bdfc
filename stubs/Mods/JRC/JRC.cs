// Stand-in for the JRC card mod: Block Drag (a block dashes the player along its aim) and Time Stop (a block starts a 10 s cooldown, logged every frame).
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace JRC
{
    [BepInPlugin("com.jrc.rounds.cards", "JRC", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class JRC : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<BlockDragCard>();
            CustomCard.BuildCard<TimeStopCard>();
        }
    }
}

public class BlockDragCard : CustomCard
{
    protected override string GetTitle() => "Block Drag";
    public override string GetModName() => "JRC";
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
        player.gameObject.AddComponent<BlockDrag>();
}

public class BlockDrag : MonoBehaviour
{
    public Player player;

    private void Start()
    {
        player = GetComponent<Player>();
        player.data.block.BlockAction += OnBlock;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBlock(BlockTrigger.BlockTriggerType trigger) =>
        player.data.playerVel.AddForce((Vector2)player.data.input.aimDirection * 3000f, ForceMode2D.Impulse);
}

public class TimeStopCard : CustomCard
{
    protected override string GetTitle() => "Time Stop";
    public override string GetModName() => "JRC";
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
        player.gameObject.AddComponent<TimeStop>();
}

public class TimeStop : MonoBehaviour
{
    public float cd;

    private void Start() => GetComponent<Block>().BlockAction += t =>
    {
        if (cd <= 0f)
            cd = 10f;
    };

    private void Update() => OnUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpdate()
    {
        if (cd > 0f)
            cd -= Time.deltaTime;
        Debug.Log("[TimeStop] cooldown " + cd);
    }
}
