/*
 * Fills one gallery row of two slime items from a GallerySlimeRowData. The item objects are
 * created from the prefab on the first SetData call. Hide and SetData switch the row's CanvasGroup
 * off and on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GallerySlimeRowData {
    public List<SlimeUIElement> elements;
    public GallerySlimeRowData () {
        elements = new List<SlimeUIElement>();
    }
}

public class GallerySlimeRow : MonoBehaviour, IScrollItem {

    public GameObject GallerySlimeItem;

    private List<GallerySlimeItem> buttons;

    public void Init()
    {
        gameObject.SetActive(true);
        buttons = new List<GallerySlimeItem>();
        // Two slots per row, matching the elements SetData reads by index.
        for (int i = 0; i < 2; i++)
        {
            GameObject item = Instantiate<GameObject>(GallerySlimeItem, transform);
            buttons.Add(item.GetComponent<GallerySlimeItem>());
            item.SetActive(true);
        }
    }

    public void Hide()
    {
        GameUtils.Enable(GetComponent<CanvasGroup>(), false);
    }

    public void SetData(object data)
    {
        GallerySlimeRowData rowData = data as GallerySlimeRowData;
        if (buttons == null)
        {
            Init();
        }
        GameUtils.Enable(GetComponent<CanvasGroup>(), true);

        for (int i = 0; i < buttons.Count; i++)
        {
            // A slot is hidden when the row has fewer elements than slots or holds EmptyElement at
            // that index; a row with one element fills the first item and hides the second.
            if (rowData.elements.Count <= i || rowData.elements[i].Equals(SlimeUIElement.EmptyElement))
            {
                buttons[i].Hide();
                continue;
            }
            buttons[i].CopyParams(rowData.elements[i]);
        }
    }
}
