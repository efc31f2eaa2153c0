// Stand-in for the Unity engine: the uGUI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro types the plug-in touches.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    /// <summary>A list of listeners called in the order they were added.</summary>
    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> m_listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) { if (call != null) m_listeners.Add(call); }
        public void RemoveListener(Action<T0> call) => m_listeners.Remove(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var l in m_listeners.ToArray()) l(arg0);
        }
    }

    public class UnityEvent
    {
        private readonly List<Action> m_listeners = new List<Action>();

        public void AddListener(Action call) { if (call != null) m_listeners.Add(call); }
        public void RemoveListener(Action call) => m_listeners.Remove(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (var l in m_listeners.ToArray()) l();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    /// <summary>Keeps the selected object; current is the first live, enabled event system.</summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_current;

        public static EventSystem current
        {
            get
            {
                if (s_current != null && s_current.isActiveAndEnabled) return s_current;
                foreach (var o in Object.Live)
                    if (o is EventSystem e && e.isActiveAndEnabled) return e;
                return null;
            }
            set => s_current = value;
        }

        /// <summary>
        /// Nothing in this stub ever sets this property, so it always reads null, unlike Unity,
        /// where EventSystem.SetSelectedGameObject and UI navigation change the selection.
        /// </summary>
        public GameObject currentSelectedGameObject { get; private set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
    }

    /// <summary>A switch; setting isOn tells the listeners, SetIsOnWithoutNotify does not.</summary>
    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }

        private bool m_isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class InputField : Selectable
    {
        private bool m_focused;

        public string text { get; set; } = "";
        public bool isFocused => m_focused;

        /// <summary>
        /// Focus takes effect at once in this stub, so isFocused is true right after this call,
        /// unlike Unity, where InputField only becomes focused on a later frame's update.
        /// </summary>
        public void ActivateInputField() => m_focused = true;
        public void DeactivateInputField() => m_focused = false;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        private bool m_focused;

        public string text { get; set; } = "";
        public bool isFocused => m_focused;

        /// <summary>
        /// As with InputField here, isFocused turns true immediately in this stub, unlike
        /// TextMeshPro, which only focuses the field on a later frame's update.
        /// </summary>
        public void ActivateInputField() => m_focused = true;
        public void DeactivateInputField() => m_focused = false;
    }
}
