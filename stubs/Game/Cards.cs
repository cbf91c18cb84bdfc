// Stand-in for the game's card classes: CardInfo, its stats and visuals, and CardChoice (the pick phase).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class CardCategory : ScriptableObject { }

public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
}

public class CardInfoStat
{
    public bool positive;
    public string stat, amount;
}

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }

    public string cardName = "";
    public string cardDestription = "";
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public CardCategory[] categories = new CardCategory[0];
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public GameObject cardBase;
    public bool allowMultiple = true;
    public CardInfo sourceCard;

    /// <summary>Builds the card's face: its CardBase child with the visuals and the name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (transform.Find("CardBase") != null)
            return;
        var face = new GameObject("CardBase", typeof(RectTransform));
        face.transform.SetParent(transform, false);
        face.AddComponent<CardVisuals>();
        face.AddComponent<CardInfoDisplayer>().nameText.text = cardName;
    }
}

public class CardInfoDisplayer : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    private void Awake()
    {
        if (nameText != null)
            return;
        var text = new GameObject("Text_Name", typeof(RectTransform));
        text.transform.SetParent(transform, false);
        nameText = text.AddComponent<TextMeshProUGUI>();
    }
}

public class GeneralParticleSystem : MonoBehaviour
{
    public bool playing;
    /// <summary>
    /// Play and Stop only set the playing flag in this stub; no particles are spawned or shown,
    /// unlike the game's particle system, which plays its particles.
    /// </summary>
    public void Play() => playing = true;
    public void Stop() => playing = false;
}

public class CardVisuals : MonoBehaviour
{
    public bool isSelected;
    public GeneralParticleSystem part;
    public ScaleShake shake;

    private void Awake()
    {
        part = gameObject.AddComponent<GeneralParticleSystem>();
        shake = gameObject.AddComponent<ScaleShake>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeSelected(bool setSelected)
    {
        isSelected = setSelected;
        if (setSelected)
            part.Play();
        else
            part.Stop();
    }
}

public class ApplyCardStats : MonoBehaviour
{
    public bool shootToPick;
    /// <summary>
    /// Only movement speed, jump and health multipliers (plus any Gun on the card) are applied in
    /// this stub, unlike the game's ApplyCardStats, which carries and applies many more of a card's
    /// stats.
    /// </summary>
    public float movementSpeed = 1f, jump = 1f, health = 1f;

    /// <summary>Adds the card to the player and applies its multipliers.</summary>
    public void Pick(int pickerID, bool forcePick = false, PickerType pickerType = PickerType.Player)
    {
        Player player = PlayerManager.instance.GetPlayerWithID(pickerID);
        if (player == null)
            return;
        CardInfo card = GetComponent<CardInfo>();
        player.data.currentCards.Add(card.sourceCard != null ? card.sourceCard : CardChoice.instance.GetSourceCard(card) ?? card);
        player.data.stats.movementSpeed *= movementSpeed;
        player.data.stats.jump *= jump;
        player.data.maxHealth *= health;
        player.data.health = player.data.maxHealth;
        GetComponent<Gun>()?.ApplyTo(player.data.weaponHandler.gun);
    }
}

public enum PickerType { Team, Player }

public enum CurveAnimationUse { In, Out }

public class CurveAnimation : MonoBehaviour
{
    public CurveAnimationUse currentState = CurveAnimationUse.Out;
    /// <summary>
    /// PlayIn and PlayOut only record the state in this stub; nothing is animated, unlike the
    /// game's CurveAnimation, which moves the object along its curves.
    /// </summary>
    public void PlayIn() => currentState = CurveAnimationUse.In;
    public void PlayOut() => currentState = CurveAnimationUse.Out;
}

/// <summary>The pick phase: shows cards drawn from the active ones and hands the picked one to the picker.</summary>
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    public List<GameObject> spawnedCards = new List<GameObject>();
    public Transform[] children = new Transform[0];
    public int pickrID = -1, picks, cardsToSpawn = 5;
    public PickerType pickerType;
    public bool isPlaying;
    private bool picking;
    public bool IsPicking => picking;

    private void Awake()
    {
        instance = this;
        children = Enumerable.Range(0, cardsToSpawn).Select(i =>
        {
            var slot = new GameObject("CardSlot" + i);
            slot.transform.SetParent(transform, false);
            slot.transform.localPosition = new Vector3((i - 2) * 8f, 0f, 0f);
            return slot.transform;
        }).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CardInfo GetSourceCard(CardInfo info)
    {
        for (int i = 0; i < cards.Length; i++)
            if (cards[i].gameObject.name + "(Clone)" == info.gameObject.name || cards[i].cardName == info.cardName)
                return cards[i];
        return null;
    }

    /// <summary>Starts a pick for the player (or team) with that id; picks runs the pick phase that many times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPick(int picksToSet, int pickerIDToSet)
    {
        picks = picksToSet;
        StartCoroutine(DoPick(1, pickerIDToSet, PickerType.Player));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoPick(int picksToSet, int picketIDToSet, PickerType pType = PickerType.Player)
    {
        pickerType = pType;
        pickrID = picketIDToSet;
        isPlaying = true;
        picking = true;
        yield return ReplaceCards(null, false);
        while (picking)
            yield return null;
        isPlaying = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ReplaceCards(GameObject pickedCard = null, bool clear = false)
    {
        foreach (GameObject old in spawnedCards)
            if (old != null && old != pickedCard)
                Destroy(old);
        spawnedCards.Clear();
        if (clear)
            yield break;
        CardInfo[] offer = cards.Where(c => c != null).ToArray();
        for (int i = 0; i < children.Length && offer.Length > 0; i++)
        {
            CardInfo source = DrawCard(offer);
            GameObject spawned = Spawn(source.gameObject, children[i].position, children[i].rotation);
            spawned.GetComponent<CardInfo>().sourceCard = source;
            spawnedCards.Add(spawned);
            yield return new WaitForSecondsRealtime(0.1f);
        }
    }

    /// <summary>One card of the offer, at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private CardInfo DrawCard(CardInfo[] offer) => offer[UnityEngine.Random.Range(0, offer.Length)];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject Spawn(GameObject objToSpawn, Vector3 pos, Quaternion rot) => Instantiate(objToSpawn, pos, rot);

    /// <summary>The picker takes this card: it is applied to the player and the other cards go.</summary>
    public void Pick(GameObject pickedCard = null, bool clear = false)
    {
        if (pickedCard != null)
            pickedCard.GetComponent<ApplyCardStats>()?.Pick(pickrID, false, pickerType);
        StartCoroutine(ReplaceCards(pickedCard, true));
        if (pickedCard != null)
            Destroy(pickedCard);
        picking = false;
    }
}
