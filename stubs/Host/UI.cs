// Stand-in for a player's mouse: presses the button or toggle whose label reads a given text.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    internal static class UI
    {
        internal static void Click(string label)
        {
            Selectable target = UnityEngine.Object.FindObjectsOfType<Selectable>().FirstOrDefault(s => s.interactable &&
                s.GetComponentsInChildren<TMP_Text>().Any(t => string.Equals(t.text, label, StringComparison.OrdinalIgnoreCase)));
            if (target is Button button)
                button.onClick.Invoke();
            else if (target is Toggle toggle)
                toggle.isOn = !toggle.isOn;
            else
                Debug.LogWarning("[Host] nothing to click labelled \"" + label + "\"");
        }
    }
}
