// Stand-in for the UI Extensions package's HorizontalScrollSnap: pages are the children of the
// ScrollRect's content; going to a page sets the ScrollRect's horizontal position to that page and
// reports it. No animation.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(ScrollRect))]
    public class HorizontalScrollSnap : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        [Serializable] public class SelectionChangeStartEvent : UnityEvent { }
        [Serializable] public class SelectionPageChangedEvent : UnityEvent<int> { }
        [Serializable] public class SelectionChangeEndEvent : UnityEvent<int> { }

        public int StartingScreen;
        public SelectionChangeStartEvent OnSelectionChangeStartEvent = new SelectionChangeStartEvent();
        public SelectionPageChangedEvent OnSelectionPageChangedEvent = new SelectionPageChangedEvent();
        public SelectionChangeEndEvent OnSelectionChangeEndEvent = new SelectionChangeEndEvent();

        int m_Page = -1;
        public int CurrentPage { get { return Mathf.Max(m_Page, 0); } }

        ScrollRect Scroll { get { return GetComponent<ScrollRect>(); } }

        public int ScreenCount
        {
            get
            {
                var s = Scroll;
                Transform content = s != null && s.content != null ? s.content : (transform.childCount > 0 ? transform.GetChild(0) : null);
                return content != null ? content.childCount : 0;
            }
        }

        // Shows the starting screen once the pages are in place.
        public void Init()
        {
            m_Page = -1;
            GoToScreen(StartingScreen);
        }

        public void GoToScreen(int screenIndex)
        {
            int count = ScreenCount;
            if (count == 0) return;
            screenIndex = Mathf.Clamp(screenIndex, 0, count - 1);
            var s = Scroll;
            if (s != null) s.horizontalNormalizedPosition = count > 1 ? (float)screenIndex / (count - 1) : 0f;
            if (screenIndex == m_Page) return;
            OnSelectionChangeStartEvent.Invoke();
            m_Page = screenIndex;
            OnSelectionPageChangedEvent.Invoke(screenIndex);
            OnSelectionChangeEndEvent.Invoke(screenIndex);
        }

        public void ChangeScreen(int screenIndex) { GoToScreen(screenIndex); }

        public void OnBeginDrag(PointerEventData eventData) { }
        public void OnDrag(PointerEventData eventData) { }

        // A drag ends on the page nearest the position it reached.
        public void OnEndDrag(PointerEventData eventData)
        {
            int count = ScreenCount;
            var s = Scroll;
            if (count == 0 || s == null) return;
            GoToScreen(Mathf.RoundToInt(s.horizontalNormalizedPosition * (count - 1)));
        }
    }
}
