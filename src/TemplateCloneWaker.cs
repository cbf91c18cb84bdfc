using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// The other half of TemplateSleep: on a clone of a sleeping template, turns back on the
    /// components that were switched off on the template, then removes itself.
    /// </summary>
    internal class TemplateCloneWaker : MonoBehaviour
    {
        private void Awake()
        {
            // Being added to the template itself by TemplateSleep.Process.
            if (TemplateSleep.Arming) return;
            string name = gameObject.name;
            while (name.EndsWith("(Clone)") && !TemplateSleep.Masks.ContainsKey(name)) name = name.Substring(0, name.Length - 7).TrimEnd();
            int mask;
            if (!TemplateSleep.Masks.TryGetValue(name, out mask)) mask = 15; // a clone of something we did not catalogue: wake it all
            // Only components that have a bit in the mask are turned back on. A missing component
            // is skipped.
            if ((mask & (1 << 0)) != 0) { Gun g = GetComponent<Gun>(); if (g != null) g.enabled = true; }
            if ((mask & (1 << 1)) != 0) { Block b = GetComponent<Block>(); if (b != null) b.enabled = true; }
            if ((mask & (1 << 2)) != 0) { CharacterStatModifiers m = GetComponent<CharacterStatModifiers>(); if (m != null) m.enabled = true; }
            if ((mask & (1 << 3)) != 0) { ApplyCardStats a = GetComponent<ApplyCardStats>(); if (a != null) a.enabled = true; }
            // Only needed at the clone's Awake.
            Destroy(this);
        }
    }
}
