// Stand-in for the libraries the game ships beside Unity: uGUI (UnityEngine.UI, EventSystems, Events), TMPro, InControl and Sonigon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg) { foreach (var c in calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        private static EventSystem currentSystem;
        private GameObject selected;
        public static EventSystem current { get => currentSystem; set => currentSystem = value; }
        public GameObject currentSelectedGameObject { get => selected; }
        /// <summary>
        /// Only the field is set. Unity also sends deselect and select events to the old and new
        /// objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject go) => selected = go;
        private void OnEnable() { if (currentSystem == null) currentSystem = this; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool on;
        public bool isOn
        {
            get => on;
            set { if (on != value) { on = value; onValueChanged.Invoke(value); } }
        }
    }

    public class LayoutGroup : Behaviour { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class HorizontalLayoutGroup : LayoutGroup { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty body, so nothing is laid out. Unity recalculates the sizes and positions of the
        /// layout under the given root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, Left = 513, Right = 516 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace InControl
{
    public class OneAxisInputControl
    {
        protected readonly List<UnityEngine.KeyCode> bindings = new List<UnityEngine.KeyCode>();
        private bool isPressed, wasPressed;
        /// <summary>Held: set by the device, or one of the bound keys is down.</summary>
        public bool IsPressed { get => isPressed || bindings.Exists(UnityEngine.Input.GetKey); set => isPressed = value; }
        public bool WasPressed { get => wasPressed || bindings.Exists(UnityEngine.Input.GetKeyDown); set => wasPressed = value; }
        public float Value { get; set; }
    }

    public class PlayerAction : OneAxisInputControl
    {
        public string Name { get; }
        public PlayerAction(string name, PlayerActionSet owner) { Name = name; owner?.Actions.Add(this); }
        public void AddDefaultBinding(UnityEngine.KeyCode key) => bindings.Add(key);
    }

    public class TwoAxisInputControl
    {
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class PlayerTwoAxisAction : TwoAxisInputControl { }

    public class PlayerActionSet
    {
        public readonly List<PlayerAction> Actions = new List<PlayerAction>();
        public InputDevice Device { get; set; }
    }

    public class InputDevice
    {
        public string Name { get; set; } = "Keyboard";
    }
}

namespace Sonigon
{
    public class SoundEvent : UnityEngine.Object { }

    public class SoundManager : UnityEngine.MonoBehaviour
    {
        public static SoundManager Instance { get; set; }
        private void Awake() => Instance = this;

        /// <summary>Plays a sound event on its owner (there is no audio here); an unassigned event is warned about while debug warnings are on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(SoundEvent soundEvent, UnityEngine.Transform owner)
        {
            if (soundEvent == null && Internal.SoundManagerDataSetting.GetDebugWarnings())
                UnityEngine.Debug.LogWarning("Sonigon.SoundManager.Play() soundEvent is null");
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAtPosition(SoundEvent soundEvent, UnityEngine.Transform owner, UnityEngine.Vector3 position) => Play(soundEvent, owner);
    }
}

namespace Sonigon.Internal
{
    public class SoundManagerDataSetting
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetDebugWarnings() => true;
    }
}
