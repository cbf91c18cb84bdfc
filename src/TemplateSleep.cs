using System.Collections.Generic;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Switches off the Gun, Block, CharacterStatModifiers and ApplyCardStats components on card
    /// templates that sit as live root objects, and puts a TemplateCloneWaker on each so that its
    /// clones turn the same components back on.
    /// </summary>
    internal class TemplateSleep : MonoBehaviour
    {
        /// <summary>
        /// -1 so that the first scan runs.
        /// </summary>
        private int lastCount = -1;
        private float nextScan;

        internal static int Sleeping;
        internal static int Templates;

        private static readonly HashSet<int> done = new HashSet<int>();

        // Which components Process() switched off on each template, keyed by the template's name.
        internal static readonly Dictionary<string, int> Masks = new Dictionary<string, int>();

        // True while Process adds the waker, so the waker's own Awake does nothing on the template.
        internal static bool Arming;

        private void Update()
        {
            if (Overdrive.StartupPatches.Loading) return;
            float t = Time.unscaledTime;
            // Scans happen at most every 3 s, and only when the card count changed. A replacement
            // that keeps the count is not seen.
            if (t < nextScan) return;
            nextScan = t + 3f;
            Dictionary<string, UnboundLib.Utils.Card> cards = UnboundLib.Utils.CardManager.cards;
            if (cards == null || cards.Count == lastCount) return;
            lastCount = cards.Count;
            int before = Sleeping;
            foreach (KeyValuePair<string, UnboundLib.Utils.Card> kv in cards)
            {
                if (kv.Value == null || kv.Value.cardInfo == null) continue;
                Overdrive.Plugin.Safe("TemplateSleep", () => Process(kv.Value.cardInfo.gameObject));
            }
            if (Sleeping != before)
            {
                Overdrive.Plugin.Log.LogInfo("Card templates: " + Templates + " live template objects, " +
                    Sleeping + " idle components switched off (" + (Sleeping - before) + " new).");
            }
        }

        private static void Process(GameObject template)
        {
            // The id is recorded before the checks, so a template rejected once is never looked at
            // again.
            if (template == null || !done.Add(template.GetInstanceID())) return;
            if (!template.scene.IsValid() || !template.activeInHierarchy) return;
            if (template.transform.parent != null) return;  // only root objects
            // Masks are keyed by name, so a second template with the same name is left untouched.
            if (Masks.ContainsKey(template.name)) return;

            int mask = 0;

            Gun gun = template.GetComponent<Gun>();
            Block block = template.GetComponent<Block>();
            CharacterStatModifiers stats = template.GetComponent<CharacterStatModifiers>();
            ApplyCardStats cardStats = template.GetComponent<ApplyCardStats>();

            // Bits are 1 Gun, 2 Block, 4 CharacterStatModifiers and 8 ApplyCardStats. Only
            // components enabled now are recorded, so waking never turns on one that was off.
            if (gun != null && gun.enabled) mask |= 1;
            if (block != null && block.enabled) mask |= 2;
            if (stats != null && stats.enabled) mask |= 4;
            // ApplyCardStats with shootToPick set stays on.
            if (cardStats != null && cardStats.enabled && !cardStats.shootToPick) mask |= 8;

            if (mask == 0) return;
            Masks[template.name] = mask;

            // The waker goes on before anything is disabled, so clones made later carry it. Arming
            // makes its Awake return on the template.
            Arming = true;
            try { template.AddComponent<TemplateCloneWaker>(); }
            finally { Arming = false; }

            if ((mask & 1) != 0) gun.enabled = false;
            if ((mask & 2) != 0) block.enabled = false;
            if ((mask & 4) != 0) stats.enabled = false;
            if ((mask & 8) != 0) cardStats.enabled = false;

            Templates++;
            // For example, mask 13 (Gun, CharacterStatModifiers, ApplyCardStats) adds 3.
            Sleeping += ((mask & 1) != 0 ? 1 : 0) + ((mask & 2) != 0 ? 1 : 0) + ((mask & 4) != 0 ? 1 : 0) + ((mask & 8) != 0 ? 1 : 0);
        }
    }
}
