// Stand-in for the Unity UI library: canvas, graphics, buttons, scroll views and events.
// There is no layout engine or input module; the host clicks buttons and types into fields.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Keeps UI state in plain settable properties. The two event classes run listeners in the
    /// order they were added, over a copy of the list, so a listener that adds or clears listeners
    /// affects only later calls.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Only subtracts anchoredPosition and always returns true, ignoring camera, pivot and
        /// parents, unlike Unity, which projects the point into the rectangle's local space.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = screenPoint - rect.anchoredPosition;
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> m_listeners = new List<Action>();

        public void AddListener(Action listener) => m_listeners.Add(listener);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (Action listener in m_listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> m_listeners = new List<Action<T>>();

        public void AddListener(Action<T> listener) => m_listeners.Add(listener);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T value)
        {
            foreach (Action<T> listener in m_listeners.ToArray())
            {
                listener(value);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public Type type { get; set; }

        public enum Type
        {
            Simple,
            Sliced
        }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : Events.UnityEvent
        {
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value { get; set; }

        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }
    }

    public sealed class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;

        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }
    }

    public sealed class RectMask2D : MonoBehaviour
    {
    }
}
