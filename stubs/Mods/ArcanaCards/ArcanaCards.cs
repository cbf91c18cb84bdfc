// Stand-in for the ArcanaCards card mod: The Fool (the other players' next offers are blacked out) and The Sun (revive, true-death and damage actions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

[BepInPlugin("com.arcana.rounds.cards", "ArcanaCards", "1.0.0")]
[BepInDependency("com.willis.rounds.unbound")]
public class ArcanaCardsPlugin : BaseUnityPlugin
{
    private void Awake() => new Harmony("com.arcana.rounds.cards").Patch(AccessTools.Method(typeof(CardChoice), "Spawn"),
        postfix: new HarmonyMethod(typeof(UniqueCardChoicePatch), nameof(UniqueCardChoicePatch.SpawnUniqueCard_Patch)));

    private void Start()
    {
        CustomCard.BuildCard<TheFoolCard>();
        CustomCard.BuildCard<TheSunCard>();
    }
}

public class TheFoolCard : CustomCard
{
    protected override string GetTitle() => "The Fool";
    public override string GetModName() => "Arcana";
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        foreach (Player other in PlayerManager.instance.players.Where(p => p != player))
            FoolHandler.fooledPlayers[other] = true;
    }
}

public class TheSunCard : CustomCard
{
    protected override string GetTitle() => "The Sun";
    public override string GetModName() => "Arcana";
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        RevivePatch.RegisterReviveAction(player, () => health.Heal(data.maxHealth));
        RevivePatch.RegisterTrueDeathAction(player, () => data.currentCards.Clear());
        TakeDamagePatch.RegisterTakeDamageAction(player, (damage, attacker) => health.Heal(damage.magnitude / 10f));
    }
}

public class FoolHandler
{
    public static Dictionary<Player, bool> fooledPlayers = new Dictionary<Player, bool>();
}

public class UniqueCardChoicePatch
{
    /// <summary>Each card offered to a fooled picker is blacked out, here and on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnUniqueCard_Patch(ref GameObject __result, int ___pickrID, PickerType ___pickerType)
    {
        Player player = PlayerManager.instance.GetPlayerWithID(___pickrID);
        if (player == null || !FoolHandler.fooledPlayers.ContainsKey(player))
            return;
        SpawnFoolBlackout(__result);
        NetworkingManager.RPC(typeof(UniqueCardChoicePatch), nameof(RPC_SpawnFoolBlackout), __result.GetComponent<PhotonView>().ViewID);
    }

    public static void SpawnFoolBlackout(GameObject card)
    {
        var cover = new GameObject("FoolBlackout", typeof(RectTransform));
        cover.transform.SetParent(card.transform, false);
    }

    public static void RPC_SpawnFoolBlackout(int viewID) => SpawnFoolBlackout(PhotonNetwork.GetPhotonView(viewID).gameObject);
}

public class RevivePatch
{
    public static Dictionary<Player, Action> registeredReviveActions = new Dictionary<Player, Action>();
    public static Dictionary<Player, Action> registeredTrueDeathActions = new Dictionary<Player, Action>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterReviveAction(Player player, Action action) => registeredReviveActions.Add(player, action);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeregisterReviveAction(Player player, Action action) => registeredReviveActions.Remove(player);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterTrueDeathAction(Player player, Action action) => registeredTrueDeathActions.Add(player, action);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeregisterTrueDeathAction(Player player, Action action) => registeredTrueDeathActions.Remove(player);
}

public class TakeDamagePatch
{
    public static Dictionary<Player, Action<Vector2, Player>> registeredDamageActions = new Dictionary<Player, Action<Vector2, Player>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterTakeDamageAction(Player player, Action<Vector2, Player> action) => registeredDamageActions.Add(player, action);
}
