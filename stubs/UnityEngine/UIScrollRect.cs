// Stand-in for Unity's engine UI: ScrollRect. When the content is a direct child of the viewport
// (or of the ScrollRect itself), the normalized position (0..1 per axis, 1 = top) is worked out
// from the content's anchored position and size as Unity places them, and setting it or dragging
// moves the content; otherwise it is a stored value. A drag moves the content by the finger's
// travel, kept inside the scroll range; there is no inertia or elasticity. onValueChanged is
// raised in LateUpdate when the position changed, as in Unity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity;

        [SerializeField] Vector2 m_Stored = new Vector2(0f, 1f);
        Vector2 m_Prev;
        bool m_Dragging;

        RectTransform View { get { return viewport != null ? viewport : transform as RectTransform; } }

        bool Placed { get { return content != null && View != null && content.parent == View; } }

        // Content's lower-left corner and size in the view's space, placed from its anchors as Unity
        // does.
        void ContentBounds(out Vector2 min, out Vector2 size)
        {
            Rect pr = View.rect;
            var anchor = new Vector2(Mathf.Lerp(content.anchorMin.x, content.anchorMax.x, content.pivot.x),
                                 Mathf.Lerp(content.anchorMin.y, content.anchorMax.y, content.pivot.y));
            Vector2 pivotPos = pr.min + Vector2.Scale(pr.size, anchor) + content.anchoredPosition;
            Rect r = content.rect;
            Vector2 scale = content.localScale;
            min = pivotPos + Vector2.Scale(r.min, scale);
            size = Vector2.Scale(r.size, scale);
        }

        float GetAxis(int axis)
        {
            if (!Placed) return m_Stored[axis];
            ContentBounds(out Vector2 cmin, out Vector2 csize);
            Rect v = View.rect;
            float hidden = csize[axis] - v.size[axis];
            if (hidden <= 0f) return v.min[axis] > cmin[axis] ? 1f : 0f;
            return (v.min[axis] - cmin[axis]) / hidden;
        }

        void SetAxis(int axis, float value)
        {
            if (!Placed) { m_Stored[axis] = value; return; }
            ContentBounds(out Vector2 cmin, out Vector2 csize);
            Rect v = View.rect;
            float hidden = csize[axis] - v.size[axis];
            Vector2 pos = content.anchoredPosition;
            pos[axis] += v.min[axis] - value * hidden - cmin[axis];
            content.anchoredPosition = pos;
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(GetAxis(0), GetAxis(1)); }
            set { SetAxis(0, value.x); SetAxis(1, value.y); }
        }

        public float horizontalNormalizedPosition { get { return GetAxis(0); } set { SetAxis(0, value); } }

        public void StopMovement() { velocity = Vector2.zero; }

        void OnEnable() { m_Prev = normalizedPosition; }

        void LateUpdate()
        {
            Vector2 now = normalizedPosition;
            if (now == m_Prev) return;
            m_Prev = now;
            onValueChanged.Invoke(now);
        }

        // Moves the content along the enabled axes that have something to scroll.
        void MoveBy(Vector2 delta)
        {
            if (!Placed) return;
            ContentBounds(out Vector2 cmin, out Vector2 csize);
            Vector2 view = View.rect.size;
            bool[] on = { horizontal, vertical };
            for (int axis = 0; axis < 2; axis++)
            {
                if (!on[axis] || csize[axis] <= view[axis]) continue;
                Vector2 pos = content.anchoredPosition;
                pos[axis] += delta[axis];
                content.anchoredPosition = pos;
                if (movementType != MovementType.Unrestricted) SetAxis(axis, Mathf.Clamp01(GetAxis(axis)));
            }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive()) return;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || !IsActive()) return;
            MoveBy(eventData.delta);
        }

        public virtual void OnEndDrag(PointerEventData eventData) { m_Dragging = false; }
    }
}
