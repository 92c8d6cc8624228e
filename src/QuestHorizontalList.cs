/*
 * Sizes a scroll container to its list's width, capped at maxWidth, and can swap spacing when
 * exactly two list items are active. Awake caches the container, its first child and that child's
 * layout group, and FixList does nothing until then. OnEnable scrolls the list to its left edge,
 * while ShowWithoutScroll keeps the current offset.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuestHorizontalList : MonoBehaviour
{
    public float maxWidth = 610.0f;

    /// <summary>
    /// Non-positive disables the swap.
    /// </summary>
    public float spaceForTwo = -1;

    protected RectTransform rtScroll;
    protected RectTransform rtList;
    protected HorizontalLayoutGroup hlgList;
    protected float origSpacing;

    private bool ready = false;

    public void Awake()
    {
        rtScroll = GetComponent<RectTransform>();
        rtList = transform.GetChild(0).GetComponent<RectTransform>();
        hlgList = rtList.GetComponent<HorizontalLayoutGroup>();
        origSpacing = hlgList.spacing;
        ready = true;
    }

    public void ShowWithoutScroll()
    {
        // OnEnable resets x to zero during SetActive, so the saved position is put back
        // afterwards. The list is looked up here, as Awake has not run on a list never shown.
        RectTransform list = transform.GetChild(0).GetComponent<RectTransform>();
        Vector2 pos = list.anchoredPosition;
        gameObject.SetActive(true);
        list.anchoredPosition = pos;
    }

    public void OnEnable()
    {
        Vector2 pos = rtList.anchoredPosition;
        pos.x = 0.0f;
        rtList.anchoredPosition = pos;
    }

    public void FixList()
    {
        if (!ready)
        {
            return;
        }

        // Restoring first keeps an earlier two-item spacing from sticking once the count changes.
        hlgList.spacing = origSpacing;

        if (spaceForTwo > 0.0f)
        {
            int count = 0;
            foreach (Transform child in hlgList.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    count += 1;
                }
            }

            if (count == 2)
            {
                hlgList.spacing = spaceForTwo;
            }
        }

        // Rebuilds layout so the width measured below reflects the spacing just set.
        Canvas.ForceUpdateCanvases();

        Vector2 size = rtScroll.sizeDelta;
        // A list 800 wide gives 610; one 400 wide gives 400.
        size.x = Mathf.Min(maxWidth, rtList.rect.width);
        rtScroll.sizeDelta = size;
    }
}
