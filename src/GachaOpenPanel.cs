/*
 * Runs the pack-opening screen in three steps. Show records the source and takes over the screen.
 * Open has GachaManager fill the two prize cards and plays the reveal. Claim hides the screen and
 * hands the prizes back to the gallery. The source string passes through to
 * GachaManager.GachaOpened and its analytics.
 */
using System.Collections.Generic;
using UnityEngine;
using fentetro.analytics;

public class GachaOpenPanel : MonoBehaviour
{
    protected static GachaOpenPanel instance;
    public static GachaOpenPanel Instance => instance;

    protected GameObject OpenButton;
    protected GameObject ClaimButton;

    protected Animator Chest;
    protected Animator CardTransform;

    protected AlbumCard PrizeCard1;
    protected AlbumCard PrizeCard2;

    protected string source = string.Empty;

    public void Awake()
    {
        instance = this;
        OpenButton = GameUtils.DeepChild(gameObject, "OpenButton");
        ClaimButton = GameUtils.DeepChild(gameObject, "ClaimButton");
        Chest = GameUtils.DeepChild<Animator>(gameObject, "Chest");
        CardTransform = GameUtils.DeepChild<Animator>(gameObject, "CardTransform");
        PrizeCard1 = GameUtils.DeepChild<AlbumCard>(gameObject, "PrizeCard1");
        PrizeCard2 = GameUtils.DeepChild<AlbumCard>(gameObject, "PrizeCard2");

        PrizeCard1.DisableZoom();
        PrizeCard2.DisableZoom();

        // Starts active so Instance is set for the notification path; hidden until Show.
        gameObject.SetActive(false);
    }

    public void Show(string source = "")
    {
        this.source = source;

        if ("gallery" == source)
            WBTOOL.YuansHTPanel.Instance.SetYuans(true);

        Slimer.Instance.DisableMainUI();
        gameObject.SetActive(true);
        OpenButton.SetActive(true);
        ClaimButton.SetActive(false);
    }

    public void Open()
    {
        // Sampled before opening, so the opening that empties the album can be reported below.
        bool colorsLeft = CreateData.Instance.AnythingLeftInAlbum();

        // GachaOpened gives its first card the favoured prize; swapping the arguments puts that
        // card on either side with equal chance.
        if (Random.value <.5f)
        {
            GachaManager.Instance.GachaOpened(PrizeCard1, PrizeCard2, source);
        }
        else
        {
            GachaManager.Instance.GachaOpened(PrizeCard2, PrizeCard1, source);
        }
        // The first pack ever opened ends onboarding.
        if (GachaManager.Instance.openedGachas == 1)
        {
            Slimer.Instance.OnBoardComplete();
        }

        if (colorsLeft && !CreateData.Instance.AnythingLeftInAlbum())
        {
            Slimer.AnalyticsEvent("UnlockedAlbum", new Dictionary<string, object>());
        }

        Chest.SetTrigger("ChestOpen");
        CardTransform.SetTrigger("CardReveal");

        OpenButton.SetActive(false);
        ClaimButton.SetActive(true);
    }

    public void Claim()
    {
        gameObject.SetActive(false);

        CreateElement elementToExpand = null;

        if (PrizeCard1.Element != null)
        {
            PrizeCard1.Element.IsNew = true;
            elementToExpand = PrizeCard1.Element;
        }
        if (PrizeCard2.Element != null)
        {
            PrizeCard2.Element.IsNew = true;
            // A proto or child on the second card wins over the first card's element; otherwise
            // the first card's element is kept. A color on card one and a proto on card two
            // scrolls to the proto.
            if (elementToExpand == null || PrizeCard2.Element.Type == CreateElement.ElemType.proto || PrizeCard2.Element.Type == CreateElement.ElemType.child)
            {
                elementToExpand = PrizeCard2.Element;
            }
        }
        if (elementToExpand != null)
        {
            SlimeGallery.Instance.ScrollToAlbumCard(elementToExpand);
        }

        int coins = PrizeCard1.Coins + PrizeCard2.Coins;
        Slimer.Instance.ShowSlimeSelection();

        // The combined coins of both cards fly from the claim button only when above zero.
        if (coins > 0)
            CoinCollector.Instance.Fly(ClaimButton, coins);

        // Reopening the info panel refreshes its badge, coin offer and onboarding hint.
        GachaInfoPanel.Instance.Show();
    }
}
