// Stand-in for the UIManager menu library: panels that size a parent to their content, and the handler that keeps a menu item selected.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UIManager
{
    /// <summary>When the selected item goes inactive, the menu's first item is selected again.</summary>
    public class UIFocusHandler : MonoBehaviour
    {
        public GameObject firstSelected;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!EventSystem.current.currentSelectedGameObject.activeInHierarchy)
                EventSystem.current.SetSelectedGameObject(firstSelected);
        }
    }
}

namespace UIManager.UI.Layouts
{
    public class UILayoutResizable : MonoBehaviour
    {
        public RectTransform rect;
        private void Awake() => rect = transform as RectTransform;
    }

    /// <summary>A panel; its resizable module comes once the panel is built.</summary>
    public class UILayoutPanel : MonoBehaviour
    {
        public UILayoutResizable ResizableModule;
    }

    /// <summary>Each frame sizes its own rect to its panel's content.</summary>
    public class SetSizeParentOnContent : MonoBehaviour
    {
        public UILayoutPanel UILayoutPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() => ((RectTransform)transform).sizeDelta = UILayoutPanel.ResizableModule.rect.sizeDelta;
    }
}
