// Stand-in for Unity UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// TextMeshPro (TMPro): the components keep their settings; EventSystem.Click is the pointer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    /// <summary>
    /// Unity defines more trigger types after PointerClick, such as drag, drop and scroll. The five
    /// kept here have the same numbers as in Unity.
    /// </summary>
    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent
        {
            private readonly List<Action<BaseEventData>> listeners = new List<Action<BaseEventData>>();

            public void AddListener(Action<BaseEventData> call) => listeners.Add(call);

            public void Invoke(BaseEventData data)
            {
                foreach (Action<BaseEventData> call in listeners.ToArray()) call(data);
            }
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();
    }

    /// <summary>
    /// Unity's EventSystem is a component reached through EventSystem.current, and its
    /// BaseEventData needs one in its constructor. Here it is a static class, and BaseEventData
    /// takes no argument.
    /// </summary>
    public static class EventSystem
    {
        /// <summary>
        /// The pointer: clicks the first active EventTrigger on a canvas whose label (tags and
        /// brackets left out) equals the given text. False when there is none.
        /// </summary>
        public static bool Click(string label)
        {
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
                foreach (EventTrigger trigger in canvas.GetComponentsInChildren<EventTrigger>())
                {
                    if (!trigger.isActiveAndEnabled) continue;
                    string text = string.Join(" ", trigger.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
                    if (!Same(text, label)) continue;
                    foreach (EventTrigger.Entry entry in trigger.triggers.Where(e => e.eventID == EventTriggerType.PointerClick).ToArray())
                        entry.callback.Invoke(new BaseEventData());
                    return true;
                }
            return false;
        }

        private static bool Same(string text, string label)
        {
            string plain = Regex.Replace(text, "<[^>]*>", "").Trim();
            return string.Equals(plain, label.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(plain.Trim('[', ']', ' '), label.Trim().Trim('[', ']', ' '), StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    /// <summary>
    /// TextMeshPro has many more alignment options than these three.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }

        /// <summary>Plain: a line per newline, 1.25 of the font size each.</summary>
        public float preferredHeight => (text.Count(c => c == '\n') + 1) * fontSize * 1.25f;

        /// <summary>
        /// Unlike TextMeshPro, which rebuilds the text mesh here, this stub does nothing.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }
}
