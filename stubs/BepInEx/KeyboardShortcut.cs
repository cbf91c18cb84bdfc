// Stand-in for BepInEx's key combination setting (BepInEx.Configuration.KeyboardShortcut).
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : default(KeyCode);
        public KeyCode[] Modifiers => allKeys != null ? allKeys.Skip(1).ToArray() : new KeyCode[0];

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            return main != default(KeyCode) && Input.GetKeyDown(main) && Modifiers.All(Input.GetKey);
        }

        public override string ToString() => string.Join(" + ", allKeys ?? new[] { default(KeyCode) });

        /// <summary>Reads the text written by ToString, e.g. "F9 + LeftControl".</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
