/*
 * Lets a click on the scrollbar track jump the list to that height. The click point is converted
 * into the track's local space, and its fraction from bottom (0) to top (1) is written to both the
 * scroll view and the bar. Clicks do nothing until Initialize has supplied both.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VisualItemSpawner.UI
{
    [RequireComponent(typeof(Scrollbar))]
    public sealed class ScrollbarTrack : MonoBehaviour, IPointerClickHandler
    {
        private Scrollbar m_bar;
        private ScrollRect m_scroll;

        public void Initialize(Scrollbar bar, ScrollRect scroll)
        {
            m_bar = bar;
            m_scroll = scroll;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (m_scroll == null || m_bar == null)
            {
                return;
            }

            RectTransform track = transform as RectTransform;
            if (track == null)
            {
                return;
            }

            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                track, eventData.position, eventData.pressEventCamera, out local))
            {
                return;
            }

            float height = track.rect.height;
            // Skips a collapsed track rather than divide by a near-zero height.
            if (height <= 0.01f)
            {
                return;
            }

            // e.g. a click 75 units above the bottom of a 300-unit track gives 0.25.
            float normalized = Mathf.Clamp01((local.y - track.rect.yMin) / height);
            m_scroll.verticalNormalizedPosition = normalized;
            m_bar.value = normalized;
        }
    }
}
