// Stand-in for the TCTC card mod: Re-entry (a player fallen out of the arena comes back at a spawn point) and its status chips on the player's HUD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace TCTC
{
    /// <summary>
    /// The card adds both behaviours to its holder. Falling below y -40 moves the player to a
    /// random spawn point collected at Start and adds a three-second chip to the HUD. The HUD
    /// counts each chip down by frame time, destroys it at zero and centres the rest 120 units
    /// apart.
    /// </summary>
    [BepInPlugin("com.tctc.rounds.cards", "TCTC", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class TCTCPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<ReentryCard>();
    }

    public class ReentryCard : CustomCard
    {
        protected override string GetTitle() => "Re-entry";
        public override string GetModName() => "TCTC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.AddComponent<MonoBehaviors.UIhandelermono>();
            player.gameObject.AddComponent<MonoBehaviors.Reentrymono>();
        }
    }
}

namespace TCTC.MonoBehaviors
{
    public class UIhandelermono : MonoBehaviour
    {
        public class Element
        {
            public float activefor;
            public GameObject UI;
        }

        public List<Element> elements = new List<Element>();
        public bool active;
        public float updatetimer;
        public float waited;
        public GameObject mCanvas;

        private void Awake()
        {
            mCanvas = new GameObject("TCTC Canvas", typeof(RectTransform));
            mCanvas.transform.SetParent(transform, false);
        }

        public void Add(string status, float time)
        {
            var ui = new GameObject(status, typeof(RectTransform));
            ui.transform.SetParent(mCanvas.transform, false);
            elements.Add(new Element { activefor = time, UI = ui });
            active = true;
        }

        /// <summary>Counts each chip down, drops the expired ones and lays the rest out in a row.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            mCanvas.SetActive(active);
            if (!active)
                return;
            waited = Time.deltaTime;
            for (int i = 0; i < elements.Count; i++)
            {
                Element element = elements[i];
                element.activefor -= waited;
                if (element.activefor <= 0f)
                {
                    Destroy(element.UI);
                    elements.RemoveAt(i);
                    continue;
                }
                element.UI.GetComponent<RectTransform>().anchoredPosition = new Vector2(i * 120f - (elements.Count - 1) * 60f, -21f);
            }
        }
    }

    public class Reentrymono : MonoBehaviour
    {
        public List<GameObject> spawns = new List<GameObject>();

        private void Start()
        {
            foreach (SpawnPoint point in FindObjectsOfType<SpawnPoint>())
                spawns.Add(point.gameObject);
        }

        /// <summary>Below the arena the player re-enters at a random spawn point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (transform.position.y > -40f)
                return;
            transform.position = spawns[Random.Range(0, spawns.Count)].transform.position;
            GetComponent<UIhandelermono>()?.Add("Re-entry", 3f);
        }
    }
}
