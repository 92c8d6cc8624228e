using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Vertical list on a ScrollRect's content (this object). Static items are objects made once;
/// dynamic items are data, drawn by pooled copies of scrollItemProto, and only rows near the visible
/// window get one. Items stack top down, each as tall as its RectTransform.
/// </summary>
public class FastScroller : MonoBehaviour {

    public GameObject scrollItemProto;

    protected class Entry {
        public GameObject item;    // the static object, or the row now showing data
        public object data;
        public float y, height;
    }

    protected List<Entry> entries = new List<Entry>();
    protected List<GameObject> pool = new List<GameObject>();
    protected float contentHeight = 0;

    public void Clear() {
        List<Transform> children = new List<Transform>();
        foreach (Transform child in transform) {
            children.Add(child);
        }
        foreach (Transform child in children) {
            // Detached first so the old rows stop counting as children before the deferred destroy.
            child.SetParent(null);
            Destroy(child.gameObject);
        }
        entries.Clear();
        pool.Clear();
        contentHeight = 0;
        SetContentHeight();
    }

    public GameObject AddStaticItem(GameObject proto) {
        GameObject item = Instantiate(proto, transform);
        item.SetActive(true);
        Entry e = Add(null, HeightOf(item));
        e.item = item;
        Place(item, e.y);
        return item;
    }

    public void AddDynamicItem(object data) {
        Add(data, HeightOf(scrollItemProto));
    }

    /// <summary>
    /// Shows the data again on every row that has some, e.g. after purchases changed lock states.
    /// </summary>
    public void Refresh() {
        foreach (Entry e in entries) {
            if (e.data != null && e.item != null) {
                e.item.GetComponent<IScrollItem>().SetData(e.data);
            }
        }
    }

    /// <summary>
    /// Position of the item holding data, relative to the top of the content (y goes down, so it is
    /// 0 or less). Zero when the data is not in the list.
    /// </summary>
    public Vector2 GetItemPosition(object data) {
        foreach (Entry e in entries) {
            if (e.data != null && ReferenceEquals(e.data, data)) {
                return new Vector2(0, -e.y);
            }
        }
        return Vector2.zero;
    }

    public void LateUpdate() {
        RectTransform content = transform as RectTransform;
        ScrollRect sr = GetComponentInParent<ScrollRect>();
        RectTransform view = sr != null ? sr.transform as RectTransform : null;
        float viewHeight = view != null ? view.rect.height : 0;
        float top = (content != null ? content.anchoredPosition.y : 0) - viewHeight;
        float bottom = top + viewHeight * 3;

        // Rows leaving the window go back to the pool first, so the rows entering reuse them.
        foreach (Entry e in entries) {
            if (e.data != null && e.item != null && !IsInWindow(e, viewHeight, top, bottom)) {
                e.item.GetComponent<IScrollItem>().Hide();
                pool.Add(e.item);
                e.item = null;
            }
        }
        foreach (Entry e in entries) {
            if (e.data != null && e.item == null && IsInWindow(e, viewHeight, top, bottom)) {
                e.item = TakeRow();
                Place(e.item, e.y);
                e.item.GetComponent<IScrollItem>().SetData(e.data);
            }
        }
    }

    protected bool IsInWindow(Entry e, float viewHeight, float top, float bottom) {
        // Without a known view size every row is shown.
        return viewHeight <= 0 || (e.y + e.height >= top && e.y <= bottom);
    }

    protected GameObject TakeRow() {
        if (pool.Count > 0) {
            GameObject row = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            return row;
        }
        GameObject item = Instantiate(scrollItemProto, transform);
        item.SetActive(true);
        return item;
    }

    protected Entry Add(object data, float height) {
        Entry e = new Entry { data = data, y = contentHeight, height = height };
        entries.Add(e);
        contentHeight += height;
        SetContentHeight();
        return e;
    }

    protected void SetContentHeight() {
        RectTransform rt = transform as RectTransform;
        if (rt != null) {
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, contentHeight);
        }
    }

    protected static float HeightOf(GameObject go) {
        RectTransform rt = go.transform as RectTransform;
        return rt != null ? rt.rect.height : 0;
    }

    protected static void Place(GameObject item, float y) {
        RectTransform rt = item.transform as RectTransform;
        if (rt != null) {
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
        } else {
            item.transform.localPosition = new Vector3(item.transform.localPosition.x, -y, 0);
        }
    }
}
