using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Ignores drag events and passes it to another game object
/// usually parent that has a scroll rect
/// </summary>
public class DragEventTransfer : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler {
    /// <summary>
    /// assigned containing object of scrollrect which you want to transfer
    /// drag transfer
    /// </summary>
    public GameObject dragTransferObject;

    /// <summary>
    /// Must sit on the same object. Only one of its axes should be enabled.
    /// </summary>
    private ScrollRect scrollRect;

    /// <summary>
    /// A bit of hacking to restrict event transfer bla bla.
    /// Hard to explain
    /// </summary>
    private enum ScrollDir {
        None,
        Horizontal,
        Vertical
    };

    private ScrollDir scrolldir;
    private ScrollDir parentScrollDir = ScrollDir.None;
    private ScrollDir myScrollDir = ScrollDir.None;

    private void Start() {
        this.scrollRect = GetComponent<ScrollRect>();

        // With both axes on, an error is logged and the horizontal branch below wins.
        if (this.scrollRect.horizontal && this.scrollRect.vertical) {
            Debug.LogError("Scroll rect must only be enabled in one axis only");
        }
        // The parent is taken to scroll on the axis at right angles to this one.
        if (this.scrollRect.horizontal) {
            myScrollDir = ScrollDir.Horizontal;
            parentScrollDir = ScrollDir.Vertical;
        } else if (this.scrollRect.vertical) {
            myScrollDir = ScrollDir.Vertical;
            parentScrollDir = ScrollDir.Horizontal;
        }
    }

    /// <summary>
    /// Deals with initial direction and also transfers begin drag event to another object
    /// </summary>
    /// <param name="eventData">event data</param>
    public void OnBeginDrag(PointerEventData eventData) {
        // Direction is decided again for each gesture.
        this.scrolldir = ScrollDir.None;

        // Begin is forwarded to every handler on dragTransferObject, so the parent starts tracking
        // from the same point. The field must be assigned.
        IBeginDragHandler[] handlers = this.dragTransferObject.GetComponents<IBeginDragHandler>();

        foreach (var handler in handlers) {
            ExecuteEvents.beginDragHandler(handler, eventData);
        }
    }

    /// <summary>
    /// Transfers drag depending on the drag direction.
    /// </summary>
    /// <param name="eventData">event data</param>
    public void OnDrag(PointerEventData eventData) {
        // Direction is locked on the first drag event that moves more than 5 units.
        if (this.scrolldir == ScrollDir.None &&
            eventData.delta.magnitude > 5f) //a bit of drag magnitude before detecting direction
        {
            // Positive when the drag runs mostly along this list's axis. The factor flips the test
            // for vertical, e.g. delta (3,8) on a vertical list gives 5. Ties go to the parent.
            if ((Mathf.Abs(eventData.delta.x) - Mathf.Abs(eventData.delta.y)) * ((this.myScrollDir == ScrollDir.Vertical) ? -1f : 1f) > 0) {
                this.scrolldir = this.myScrollDir;
                this.ActivateScroll(true);

                this.ActivateScroll(true);
            } else {
                // The own axis is switched off, its motion stopped and its drag ended, so only the
                // parent moves for the rest of the gesture. The axis stays off until a later
                // gesture is judged to be along it.
                this.scrolldir = this.parentScrollDir;
                this.ActivateScroll(false);

                this.scrollRect.StopMovement();
                ExecuteEvents.endDragHandler(this.scrollRect, eventData);
            }
        }

        // Only drags meant for the parent are forwarded. Drags along this list's axis are left to
        // its ScrollRect.
        if (this.scrolldir == this.parentScrollDir) {
            IDragHandler[] handlers = this.dragTransferObject.GetComponents<IDragHandler>();

            foreach (var handler in handlers) {
                ExecuteEvents.dragHandler(handler, eventData);
            }
        }
    }

    /// <summary>
    /// Really. It deactivates the scroll rect in the RIGHT directions
    /// </summary>
    /// <param name="isActive">If activation is true.</param>
    public void ActivateScroll(bool isActive) {
        // Only this list's own axis is touched. Any direction that is not Horizontal maps to
        // vertical.
        if (this.myScrollDir == ScrollDir.Horizontal) {
            this.scrollRect.horizontal = isActive;
        } else {
            this.scrollRect.vertical = isActive;
        }
    }

    /// <summary>
    /// End drag transfer event to another gameobject ffs.
    /// </summary>
    /// <param name="eventData">event data ffs.</param>
    public void OnEndDrag(PointerEventData eventData) {
        // The lock is cleared and the end is forwarded, so the parent finishes the gesture it
        // began.
        this.scrolldir = ScrollDir.None;

        IEndDragHandler[] handlers = this.dragTransferObject.GetComponents<IEndDragHandler>();

        foreach (var handler in handlers) {
            ExecuteEvents.endDragHandler(handler, eventData);
        }
    }
}
