// Engine stand-in for Unity's UI system (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): plain holders whose events fire when their value is set.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's UI and event types with no rendering, layout or input. Controls are plain
    /// holders, and their events fire only when code sets a value, never from a pointer or
    /// keyboard.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public enum UnityEventCallState { Off, RuntimeOnly }

    // Persistent listeners are the scene's wiring; scenes are not written, so there are none.
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() { return 0; }
        public Object GetPersistentTarget(int index) { throw new ArgumentOutOfRangeException("index"); }
        public UnityEventCallState GetPersistentListenerState(int index) { throw new ArgumentOutOfRangeException("index"); }
        public void SetPersistentListenerState(int index, UnityEventCallState state) { throw new ArgumentOutOfRangeException("index"); }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        /// <summary>
        /// Does nothing here because nothing is drawn, whereas Unity marks the graphic for a
        /// rebuild.
        /// </summary>
        public void SetAllDirty() { }
    }

    public class Text : Graphic
    {
        readonly TextGenerator generator = new TextGenerator();
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        // No renderer: the text is laid out on one line, each character half the font size wide.
        public TextGenerator cachedTextGenerator { get { generator.Layout(text, fontSize); return generator; } }
        public float pixelsPerUnit { get { Canvas c = GetComponentInParent<Canvas>(); return c != null ? c.scaleFactor : 1f; } }
    }

    public class Image : Graphic { }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// No pointer handling calls this event here, whereas in Unity a click on an interactable
        /// button invokes it.
        /// </summary>
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;
        public bool isOn { get { return on; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(on);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        float min, max = 1f, current;
        bool whole;
        public float minValue { get { return min; } set { if (min == value) return; min = value; Set(current); } }
        public float maxValue { get { return max; } set { if (max == value) return; max = value; Set(current); } }
        public bool wholeNumbers { get { return whole; } set { if (whole == value) return; whole = value; Set(current); } }
        public float value { get { return current; } set { Set(value); } }
        void Set(float input)
        {
            float v = Mathf.Clamp(input, min, max);
            if (whole) v = Mathf.Round(v);
            if (current == v) return;
            current = v;
            onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public Graphic placeholder;
        // Set by the host's part while it "types" into the field.
        public bool isFocused { get; set; }
        string current = "";
        public string text
        {
            get { return current; }
            set
            {
                string v = value ?? "";
                if (current == v) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public float size { get; set; } = 0.2f;
    }
}

namespace UnityEngine
{
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int height; public float topY; }

    public class TextGenerator
    {
        public IList<UICharInfo> characters { get; } = new List<UICharInfo>();
        public IList<UILineInfo> lines { get; } = new List<UILineInfo>();
        public int characterCount { get { return characters.Count; } }
        public int lineCount { get { return lines.Count; } }

        internal void Layout(string text, int size)
        {
            characters.Clear();
            lines.Clear();
            if (string.IsNullOrEmpty(text)) return;
            for (int i = 0; i < text.Length; i++) characters.Add(new UICharInfo { cursorPos = new Vector2(i * size / 2f, 0f), charWidth = size / 2f });
            lines.Add(new UILineInfo { height = size, topY = 0f });
        }
    }
}
