/*
 * Builds and runs a tabbed slime gallery. Awake clones one template scroll grid into one tab per
 * Group and hides the gallery panels. Start fills the User, Quest and Premade tabs from saved .slm
 * files plus a bundled text list, and fills the Album tab from CreateData card lists. Each slime
 * becomes a SlimeUIElement kept in a flat list and in name and uuid lookup tables, which the
 * count, unlock and purchase methods read later. Thumbnails go into a shared cache, either on
 * demand or one per frame from a coroutine. Tab changes, scroll animations and the locked,
 * available and buy popups are driven by UI callbacks and ad results.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;

public class SlimeGallery : MonoBehaviour {

    /// <summary>
    /// ChangeGroup passes a Group's integer value to TabScroller as a screen index, and
    /// ChangeGroup(int) casts it back. Reordering these values therefore changes which screen each
    /// group maps to. Toggle names are parsed by value name in GetGroupFromToggleName.
    /// </summary>
    public enum Group {User, Album, Quest, Premade};

    /// <summary>
    /// Set in Awake. A second instance logs an error but still overwrites this, so the last one to
    /// wake wins.
    /// </summary>
    public static SlimeGallery Instance;

    /// <summary>
    /// Used as the row prototype of the Album tab's FastScroller in CreateAlbum.
    /// </summary>
    public GameObject albumRowPrefab;
    public GameObject albumHeaderPrefab;           // Album categories
    public GameObject gallerySlimeHeaderPrefab;    // slime categories
    /// <summary>
    /// CreateButton and ListQuestButton are hidden in Awake and handed to AddStaticItem in
    /// CreateSlimeList, which then activates the object it returns.
    /// </summary>
    private GameObject ListQuestButton;
    private GameObject SelectionHeader;
    private GameObject SlimeSelectPanel;
    private GameObject CreateButton;
    private GameObject SlimeLockedPanel;
    private GameObject SlimeAvailablePanel;
    private GameObject SlimeAwardedPanel;
    private HorizontalScrollSnap TabScroller;
    /// <summary>
    /// Recomputed by CreateSlimeList. It is true only when at least one .slm file parses and is
    /// neither a friend slime nor an ad slime.
    /// </summary>
    public bool HasLocalUserSlimes { get; private set; }

    private Slimer slimer;
    private Economics economics;

    /// <summary>
    /// Remembered so that Show reopens the last tab, and so that the ScrollToEdge coroutine stops
    /// once the tab changes.
    /// </summary>
    private Group activeGroup = Group.User;
    private Dictionary<Group, Transform> Tabs;

    /// <summary>
    /// Gets each album CreateElement added by AddAlbumCategory, in display order.
    /// </summary>
    private List<CreateElement> cards = new List<CreateElement>();

    /// <summary>
    /// Keys are the lowercased display labels after the localized renaming in CreateSlimeList, so
    /// lookups must use that form. A repeated label overwrites the earlier header.
    /// </summary>
    private Dictionary<string, GameObject> categories;        // map category name to gallery item with category header
    /// <summary>
    /// Only elements with a non-empty uuid are indexed here. Both tables keep the last element
    /// registered under a given key.
    /// </summary>
    private Dictionary<string, SlimeUIElement> uuidToSlimeDict;
    private Dictionary<string, SlimeUIElement> nameToSlimeDict;
    /// <summary>
    /// Holds every element created, including editor-only internal slimes that are never placed in
    /// a grid, so the totals and counts below include them.
    /// </summary>
    private List<SlimeUIElement> slimeListElems;               // For UpdateSlimeUIElements()
    /// <summary>
    /// Thumbnail cache keyed by slime name. A failed load stores null, so that name is not retried.
    /// </summary>
    private Dictionary<string, Texture2D> slimeImages;

    void Awake () {
        if (Instance != null) {
            Debug.LogError ("Muliple SlimeGallery instances detected");
        }
        Instance = this;

        SlimeSelectPanel = GameUtils.FindInCanvas("SlimeSelectPanel").gameObject;
        SlimeSelectPanel.SetActive(false);

        ListQuestButton = GameUtils.FindInCanvas("ListQuestButton").gameObject;
        ListQuestButton.SetActive (false);
        CreateButton = GameUtils.FindInCanvas("CreateButton").gameObject;
        CreateButton.SetActive (false);

        SlimeLockedPanel = GameUtils.FindInCanvas("SlimeLockedPanel").gameObject;
        SlimeLockedPanel.SetActive(false);
        SlimeAvailablePanel = GameUtils.FindInCanvas("SlimeAvailablePanel").gameObject;
        SlimeAvailablePanel.SetActive(false);
        SlimeAwardedPanel = GameUtils.FindInCanvas("SlimeAwardedPanel").gameObject;
        SlimeAwardedPanel.SetActive(false);

        HasLocalUserSlimes = false;

        // Looked up before the template is destroyed, since Start calls Init on it once the tabs
        // are filled.
        TabScroller = GameUtils.DeepChild<HorizontalScrollSnap>( SlimeSelectPanel, "TabScroller" );

        // Copies of the scrollview for each group
        Tabs = new Dictionary<Group, Transform>();
        Transform slimeGridContainer = GameUtils.DeepChild (SlimeSelectPanel, "GridContainer").transform;
        // The template is deactivated before cloning, so each clone starts inactive until
        // ChangeGroup activates it.
        slimeGridContainer.gameObject.SetActive (false);
        foreach (Group g in (Group[])Enum.GetValues(typeof(Group))) {
            // Clones go under the template's parent in enum order, one per Group value, so the tab
            // screens follow the enum order.
            Tabs[g] = Transform.Instantiate ( slimeGridContainer, slimeGridContainer.parent );
            Tabs [g].name = "Tab." + g.ToString ();
        }
  
        slimeImages = new Dictionary<string, Texture2D>();

        // Detaching first takes the template out of the tab siblings right away, whatever the
        // timing of SafeDestroy. Only the per-group clones remain.
        slimeGridContainer.SetParent (null);
        GameUtils.SafeDestroy (slimeGridContainer.gameObject);
    }

    // Use this for initialization
    void Start () {
        // The timer logs how long list building, album building and the whole Start take.
        UnityTimer timer = UnityTimer.Start();
        slimer    = Slimer.Instance;
        economics = Economics.Instance;

        // The slime list is built before the album, and TabScroller.Init runs only after every tab
        // has content. ChangeGroup(User) then moves the scroller to the first tab.
        CreateSlimeList();

        Debug.Log( "........ SlimeGallery.Start(CreateSlimeList): " + timer.Duration );
        CreateAlbum();
        Debug.Log( "........ SlimeGallery.Start(CreateAlbum): " + timer.Duration );

        TabScroller.Init ();
        ChangeGroup (Group.User);
        Debug.Log( "........ SlimeGallery.Start: " + timer.Total );
    }

    public void Show() {
        SlimeSelectPanel.SetActive (true);
        // In case the user buys a premade slime in the gallery.
        UpdateSlimeUIElements ();
        Slimer.AnalyticsEvent( "GalleryShow", new Dictionary<string, object>() );
        GachaInfoPanel.Instance.Show();
        // Restores the last active tab and resets every tab's scroll velocity.
        ChangeGroup(activeGroup);
    }

    public void Hide() {
        // Only hides the panel. activeGroup is kept for the next Show.
        SlimeSelectPanel.SetActive (false);
        GachaInfoPanel.Instance.Hide();
    }

    #region Album

    public void CreateAlbum() {
        // The album grid is cleared and given the album row prototype before the three categories
        // are appended under their headers.
        FastScroller fastScroller = GameUtils.DeepChild( Tabs [Group.Album], "SlimeGrid" ).GetComponent<FastScroller>();
        fastScroller.scrollItemProto = albumRowPrefab;
        fastScroller.Clear();

        AddAlbumCategory (fastScroller, "软泥材料类型", CreateData.Instance.protos);
        AddAlbumCategory (fastScroller, "装饰品", CreateData.Instance.decos);
        AddAlbumCategory (fastScroller, "软泥颜色", CreateData.Instance.protoColors);
    }

    // Utility function for CreateAlbum()
    protected void AddAlbumCategory <T>(FastScroller fs, string text, List<T> elements)
    {
        // Each category begins with a header item carrying the given text.
        GameObject category = fs.AddStaticItem(albumHeaderPrefab);
        GameUtils.DeepChild<Text>(category, "HeaderText").text = text;

        // CardRowData: passed to CardRowView, which iterates over cardElements
        CardRowData cardRowData = null;
        // n counts the cards placed so far, and a new three-card row starts whenever n is a
        // multiple of three. Elements named "None" are skipped without advancing n. For example,
        // seven other elements give rows of 3, 3 and 1.
        int n = 0 ; 
        foreach (T element in elements) {
            // Elements are expected to be CreateElement instances. For any other type the cast
            // yields null and item.name would throw.
            CreateElement item = element as CreateElement;
            if (item.name == "None") continue;
            if ( n % 3 == 0 ) {
                cardRowData = new CardRowData ();
                fs.AddDynamicItem( cardRowData );
            }
            n ++;

            cardRowData.AddCard( item );
            cards.Add (item);
        }
    }

    public void ScrollToAlbumCard( CreateElement card ) {
        // Runs as a coroutine so it can wait for layout before measuring the card's position.
        StartCoroutine(ScrollToAlbumCardCR( card ));
    }

    public IEnumerator ScrollToAlbumCardCR( CreateElement card ) {
        // The tab switches even when the card is null or has no album row. In that case no
        // scrolling follows.
        ChangeGroup (Group.Album);
        if (card != null && card.albumRow != null) {
            yield return new WaitForSeconds (0.5f);
            yield return null; // To update brush colors
            yield return null; // To update brush colors

            Transform albumPanel = Tabs[Group.Album];

            FastScroller fs = GameUtils.DeepChild( albumPanel, "SlimeGrid" ).GetComponent<FastScroller>();
            RectTransform rt = fs.GetComponent<RectTransform> ();
            ScrollRect sr = albumPanel.GetComponent<ScrollRect> ();

            // Target y is taken from the row holding the card, not from the card itself, and it is
            // negated to become the content's anchored position.
            float elementY = fs.GetItemPosition (card.albumRow).y;

            // Clearing the inertia keeps the ScrollRect from fighting the animated move.
            sr.velocity = Vector2.zero;
            Vector2 endAnchorPos = rt.anchoredPosition;
            endAnchorPos.y = -elementY;

            // Scale the speed to the distance to move
            float time = Mathf.Clamp( (Vector2.Distance (rt.anchoredPosition, endAnchorPos) / rt.rect.height) * 0.6f, 0.4f, 0.6f );
            // Duration is 0.6 times the distance divided by the content height, clamped to 0.4–0.6
            // s. For a content height of 1500, a 300 unit move gives 0.12, clamped to 0.4 s; a
            // 3000 unit move gives 1.2, clamped to 0.6 s.
            StartCoroutine (slimer.MoveRectTransformToAnchoredPos (rt, endAnchorPos, time, sr, EaseFunc.SineEaseOut));
        }
    }

    #endregion

    #region Slime Gallery

    // Called Once on Start
    public void CreateSlimeList() {
        // All lookup tables are rebuilt from scratch, and every grid except the album is cleared,
        // because the album is filled separately by CreateAlbum.
        slimeListElems = new List<SlimeUIElement>();
        categories = new Dictionary<string, GameObject>();
        uuidToSlimeDict = new Dictionary<string, SlimeUIElement>();
        nameToSlimeDict = new Dictionary<string, SlimeUIElement>();

        foreach (Group group in Tabs.Keys) {
            if (group != Group.Album) {
                GameUtils.DeepChild( Tabs[group], "SlimeGrid" ).GetComponent<FastScroller>().Clear();
            }
        }

        //Lists containing file names
        List<string> localSlimes = new List<string>(60);
        // Each entry is a string. A leading "!" marks a category header of the form "label;icon",
        // a trailing "&" marks an editor-only entry, and any other entry is a slime. The order of
        // localSlimes becomes the display order: user slimes, friend gifts, ad slimes, the bundled
        // list, then hidden development slimes.
        List<string> friendlySlimes = new List<string>(60);
        List<string> adSlimes = new List<string>(60);
        List<string> internalSlimes = new List<string>(60);
        
        //Adding header for local user slimes
        localSlimes.Add("!My Slimes;categoryUserIcon");
        //Adding all local slimes
        string[] slimePaths = Directory.GetFiles( SlimeStorage.GetPersistentFilePath(), "*.slm" );
        HasLocalUserSlimes = false;
        // Directory.GetFiles returns files in no guaranteed order, so user slimes appear in
        // whatever order the file system gives. Files that ParseName rejects are left out
        // entirely.
        foreach (var slimePath in slimePaths) {
            string uuidUserAndMaybeSku = Path.GetFileNameWithoutExtension( slimePath );

            Byte[] uuidyBytes;
            string humanName;
            bool isFriend, isAd;
            string creatorName, sku;
            if (SlimeUIElement.ParseName(uuidUserAndMaybeSku, out uuidyBytes, out humanName, out isFriend, out isAd, out creatorName, out sku)) {
                if (isFriend) {
                    friendlySlimes.Add (uuidUserAndMaybeSku);
                } else if (isAd) {
                    adSlimes.Add (uuidUserAndMaybeSku);
                } else {
                    HasLocalUserSlimes = true;
                    localSlimes.Add (uuidUserAndMaybeSku);
                }
            }
        }
        //Show the latest caught slime first
        adSlimes.Reverse();

        // Adding friend section if there are any friend slimes
        if ( friendlySlimes.Count > 0 ) {
            localSlimes.Add("!Gifts from Friends;categoryGiftIcon");
            localSlimes.AddRange(friendlySlimes);
        }
        
        localSlimes.Add("!Lu-Lu's Slimes;categoryQuestIcon");
        localSlimes.AddRange(adSlimes);

        Group currentTab = Group.Premade;
        FastScroller currentGrid = null;

        // Each non-empty line of SlimeList.txt is a "#" comment, a "!" header, or a
        // "name;cost;sku" slime entry.
        string allText = GameUtils.ReadFromFile(Path.Combine(Application.streamingAssetsPath, "SlimeList.txt")).text;
        var allSlimes = allText.Split (new[]{"\r\n", "\n"}, System.StringSplitOptions.RemoveEmptyEntries);

        // Developer/Magical slimes
        foreach (var nameAndMaybeCost in allSlimes) {
            // Internal entries get "&" appended, so the loop below treats them as editor-only.
            if (!SlimeStorage.IsSlimeInternal( nameAndMaybeCost )) {
                localSlimes.Add (nameAndMaybeCost);
            } else {
                internalSlimes.Add (nameAndMaybeCost + "&");
            }
        }
        // Adding internal slimes if there are any
        if ( internalSlimes.Count > 0 ) {
            // The hidden header also ends in "&". Outside the editor it is skipped, and its slimes
            // are kept out of every grid but still registered in the lookups.
            localSlimes.Add("!Hidden - Development;categoryUserIcon&");
            localSlimes.AddRange(internalSlimes);
        }

        // slimeCount is the next slot within a two-slot row, with 0 meaning a new row is needed.
        // skuOn and yuckyElement describe the category currently being read and are reset at each
        // header.
        int slimeCount = 0;
        GallerySlimeRowData slimeRowData = null;
        bool yuckyElement = false;
        bool yuckyOn = ProductTester.Instance.Test( ProdTestType.ShowYucky ) == 1;
        bool skuOn = false;

        // Slimes
        List<string> slimeNames = new List<string>(localSlimes.Count); 
        // localSlimes always begins with the "My Slimes" header, so currentGrid is set before the
        // first slime entry is reached.
        foreach ( string s2 in localSlimes ) {
            // Copied because the foreach variable cannot be reassigned when "&" is stripped.
            string s = s2;
            if (s.Trim().StartsWith("#")) continue; // comment

            //---------------------------------------------------------
            // Create category headers

            if (s.Trim().StartsWith("!")) { // category label
                // These flags are reset before the "&" check, so a skipped editor-only header
                // still clears them.
                skuOn = false;
                yuckyElement = false;
                if (s.EndsWith("&")) {
                    s = s.Replace("&", string.Empty);
                    if (!UnityEngine.Application.isEditor) continue;
                }
                string[] tokens = s.Trim().Replace("!", string.Empty).Split(';');
                string labelName = tokens[0].Trim();

                // With the yucky test off, the header is skipped here and its slimes are skipped
                // by the yuckyElement check further down.
                if (labelName == "Yucky") {
                    yuckyElement = true;
                    if( !yuckyOn ) continue;
                }

                // This flag only controls the leading button row below. The header itself is added
                // for every category that reaches the grid lookup.
                bool addStaticItem = true;

                // "My Slimes" and the friend gifts header select the User tab, the quest header
                // selects Quest, and any other label selects Premade.
                if (labelName == "My Slimes") {
                    currentTab = Group.User;
                } else if (labelName == "Gifts from Friends") {
                    currentTab = Group.User;
                    addStaticItem = false;  // The category label is added to the My Slimes list already
                } else if ( labelName == "Lu-Lu's Slimes" ) {
                    currentTab = Group.Quest;
                } else {
                    currentTab = Group.Premade;
                }

                currentGrid = GameUtils.DeepChild( Tabs[currentTab], "SlimeGrid" ).GetComponent<FastScroller>();
                // Add the category tag regardless it's in the gallery or not. We need this for potentially purchased premade slime from slime select panel.
                GameObject staticItem = currentGrid.AddStaticItem(gallerySlimeHeaderPrefab);
                staticItem.SetActive (true);

                // Known labels are swapped for localized display text; any other label is shown as
                // written. The Magical and Yucky categories also turn on skuOn for their slimes.
                if (labelName == "My Slimes") {
                    labelName = "我的软泥";
                } else if (labelName == "Lu-Lu's Slimes") {
                    labelName = "露露的软泥";
                }
                else if (labelName == "Classic") {
                    labelName = "经典款";
                } else if ( labelName == "Magical") {
                    labelName = "稀有款";
                    skuOn = true;
                }
                else if (labelName == "Yucky") {
                    labelName = "猎奇软泥";
                    skuOn = true;
                }
                Debug.Log("11111111111111111111111111111111111"+ labelName);
                    staticItem.GetComponentInChildren<Text>(true).text = labelName;


                // An optional second token names a texture under Resources/UI/ that becomes the
                // header icon.
                if (tokens.Length > 1) {
                    Texture2D icon = Resources.Load<Texture2D> ("UI/" + tokens [1].Trim ());
                    GameUtils.FindDeepChild (staticItem, "Icon").GetComponent<RawImage> ().texture = icon;
                }
                // Resetting the count makes the first slime after a header start a new row. The
                // header is then stored under its lowercased display label, so a file label
                // Special becomes the key special.
                slimeCount = 0;

                // map the stripped name to the suffix to add to the slimes
                categories[labelName.ToLower()] = staticItem;

                if (!addStaticItem) continue;

                // For User and Quest headers, the tab gets a button item plus a row whose first
                // slot is EmptyElement, leaving slimeCount at 1. The next slime then fills the
                // second slot of that row. Premade headers get neither.
                switch(currentTab) {
                    case Group.User:
                        currentGrid.AddStaticItem(CreateButton).SetActive(true);
                        slimeRowData = new GallerySlimeRowData();
                        currentGrid.AddDynamicItem(slimeRowData);
                        slimeRowData.elements.Add(SlimeUIElement.EmptyElement); // "Create" button
                        ++slimeCount;
                        break;
                    case Group.Quest:
                        currentGrid.AddStaticItem(ListQuestButton).SetActive(true);
                        slimeRowData = new GallerySlimeRowData();
                        currentGrid.AddDynamicItem(slimeRowData);
                        slimeRowData.elements.Add(SlimeUIElement.EmptyElement); // "Lu-Lu Awards" button
                        ++slimeCount;
                        break;
                }

                continue;
            }

            // If we got here, it's a slime.

            // Skip yucky elements when the toggle is off
            if (yuckyElement == true && !yuckyOn) continue;

            //---------------------------------------------------------
            // Create slime elements

            string colorExistSuffix = string.Empty; 
            // In the editor, internal slimes show a "[ name ]" suffix. Outside the editor they are
            // not placed in a grid, although the element is still created and registered.
            bool addToGroup = true;

            // Internal slimes are only shown in the editor.
            if (s.EndsWith("&")) {
                // Replace removes every "&" in the entry, not only the trailing one.
                s = s.Replace("&", string.Empty);
                if (UnityEngine.Application.isEditor) {
                    colorExistSuffix = "[ " + s + " ]";
                } else {
                    addToGroup = false;
                }
            }

            // For the entry "Foo.slm;250;abc", name is Foo, cost is 250 and event_sku is "abc".
            // User slime entries have no ";" fields, so their cost is 0 and their sku is empty.
            string[] elements = s.Split(';');
            string name = Path.GetFileNameWithoutExtension(elements[0].Trim());
            int cost = 0;   // Cost in credits to unlock
            // Cost is parsed only while currency is active, and int.Parse throws on a non-numeric
            // field.
            if (economics.IsCurrencyActive && elements.Length >= 2) {
                cost = int.Parse(elements[1].Trim());
            }
            string event_sku = elements.Length <= 2 ? string.Empty : elements[2];

            // A file in persistent storage under this name marks a custom color.
            bool colorExists = File.Exists(SlimeStorage.GetPersistentFname(name));   // We have a custom color

            SlimeUIElement slimeElement = new SlimeUIElement(name, cost, colorExistSuffix, event_sku, colorExists, skuOn);

            if (addToGroup) {
                // Rows hold two slots, and slimeCount cycles 0, 1, 0. Premade slimes A, B and C
                // give rows [A, B] and [C]. Under a User header the rows are [Create, s1], then
                // [s2, s3].
                if (slimeCount == 0) {
                    slimeRowData = new GallerySlimeRowData();
                    currentGrid.AddDynamicItem(slimeRowData);
                }
                slimeRowData.elements.Add(slimeElement);  // GallerySlimeRowData

                slimeCount = (slimeCount + 1) % 2;

                // Only names placed in a grid are queued for thumbnail preloading.
                slimeNames.Add(name);
            }

            // Registered whether or not the slime is placed in a grid.
            slimeListElems.Add(slimeElement);     // For update in UpdateSlimeLockStates()

            nameToSlimeDict[name] = slimeElement;

            string uuid = slimeElement.uuid;
            // Slimes without a uuid can be found by name only.
            if( uuid != string.Empty ) {
                uuidToSlimeDict[uuid] = slimeElement;
            }
        }

        // Thumbnails load in the background, one per frame, after the list is built.
        StartCoroutine(LoadSlimeImages(slimeNames));

        Resources.UnloadUnusedAssets();    // Force the loading of thumbnails
    }


    public Texture2D GetSlimeImage(string name) {
        // On a cache miss, the persistent icon is preferred and the bundled asset icon is the
        // fallback.
        if (!slimeImages.ContainsKey(name)) {
            string imageFilePath = SlimeStorage.GetPersistentIconFname (name);
            if (!File.Exists (imageFilePath)) {
                imageFilePath = SlimeStorage.GetAssetIconFname (name);
            }

            WWW request = GameUtils.ReadFromFile(imageFilePath);

            // On failure null is cached, so callers must handle a null texture. A warning is
            // logged only for slimes that are not internal.
            if (!string.IsNullOrEmpty (request.error)) {
                // If we're interested in this missing slime, then print an error, else this is a user slime or some such, so ignore it.
                if (!SlimeStorage.IsSlimeInternal (name)) {
                    UnityEngine.Debug.LogWarning ("Error loading icon file - " + imageFilePath + ": " + request.error);
                }
                slimeImages [name] = null;
            } else {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D t2d = new Texture2D (2, 2);
                t2d.LoadImage (request.bytes);
                slimeImages [name] = t2d;
            }
        }
        return slimeImages [name];
    }

    IEnumerator LoadSlimeImages(List<string> slimeNames) {
        foreach (string name in slimeNames) {
            // Names already loaded by an on-demand GetSlimeImage call are skipped without spending
            // a frame. Otherwise the coroutine yields after each load to spread the work across
            // frames.
            if (!slimeImages.ContainsKey(name)) {
                GetSlimeImage(name);
                yield return null;
            }
        }   
    }

    // User clicked to change a slime:
    // - That slime IS unlocked, it's already downloaded and cached;
    // - That slime is NOT unlocked.
    public void OnBeforeChangeSlime( SlimeUIElement slime ) {
        // The main UI is disabled and the busy panel shown before any ad, so the user cannot act
        // while the change is pending.
        slimer.needGiftTipCheck = true;
        slimer.DisableMainUI();
        slimer.BusyPanelShow(false);

        // The slime change happens in this callback: after a shown ad, or at once when
        // ShowIfAvailable reports that no ad was shown.
        System.Action onWatched = () => {
            slimer.OnChangeSlime (slime, "gallery", true);
        };

        if( !AdManager.Instance.ShowIfAvailable (AdFlow.Change, onWatched, null, null)) {
            onWatched.Invoke();
        }
    }

    // Show remote UX if they clicked a slime, and
    // Show credits / ad button based on credits and country.
    public void OnLockedSlimeClick(SlimeUIElement slime) {
        // Holding left control in the editor changes the slime directly, skipping the locked
        // popup.
        if (GameUtils.isEditorLeftControl) {
            slimer.OnChangeSlime(slime, "gallery", true);
        } else {

            GameUtils.FindDeepChild (SlimeLockedPanel, "PriceText").GetComponent<Text>().text = Economics.FormatCredit (slime.Cost);
            // The slider shows the share of the price already owned. For example, 150 credits
            // toward a cost of 600 gives 0.25, and any amount at or above the cost fills it.
            GameUtils.FindDeepChild (SlimeLockedPanel, "CreditSlider").GetComponent<Slider>().value = Mathf.Clamp01( (float)economics.Credits / slime.Cost );

            SlimeLockedPanel.SetActive(true);
            GameUtils.FindDeepChild(SlimeLockedPanel, "CanisterHolder").GetComponent<CanisterHolder>().Set(slime);

            Button awardButton = GameUtils.FindDeepChild(SlimeLockedPanel, "AwardButton").GetComponent<Button>();
            // Clearing first keeps repeated opens from piling up handlers bound to earlier slimes.
            awardButton.onClick.RemoveAllListeners();
            // Ad availability decides whether the award button shows, and which of the two
            // descriptions is visible.
            bool isAdEnabled = AdManager.Instance.IsAvailable (AdFlow.BuySlime);
            awardButton.gameObject.SetActive (isAdEnabled);
            GameUtils.FindDeepChild (SlimeLockedPanel, "Description").SetActive (!isAdEnabled);
            GameUtils.FindDeepChild (SlimeLockedPanel, "DescriptionAward").SetActive (isAdEnabled);
            if (isAdEnabled) {
                awardButton.onClick.AddListener (() => OnAwardedVideoBuyClick (slime));
            }
        }
    }

    //Show purchase confirmation UI for available element
    public void OnAvailableSlimeClick (SlimeUIElement slime) {
        if (GameUtils.isEditorLeftControl) {
            slimer.OnChangeSlime (slime, "gallery", true);
        } else {
            GameUtils.FindDeepChild (SlimeAvailablePanel, "CanisterHolder").GetComponent<CanisterHolder> ().Set (slime);

            GameUtils.FindDeepChild (SlimeAvailablePanel, "PriceText").GetComponent<Text> ().text = Economics.FormatCredit (slime.Cost);
            SlimeAvailablePanel.SetActive (true);

            Button button = GameUtils.FindDeepChild (SlimeAvailablePanel, "BuyButton").GetComponent<Button> ();
            // The buy handler is rebound on every open so it always targets the slime last
            // clicked.
            button.onClick.RemoveAllListeners ();
            button.onClick.AddListener (() => OnBuySlime (slime));
        }
    }

    //Buy premade slime from gallery pop up
    public void OnBuySlime(SlimeUIElement slime) {
        // The purchase goes through only if the current credits cover this slime. Otherwise the
        // click does nothing.
        if (slime.IsAvailable (economics.Credits)) {
            slime.Purchase (false);
            // The cost is passed as a negative payment, so a 300 credit slime calls
            // AddCredits(-300).
            BuySlime (slime, -slime.Cost);
            AudioManager.Instance.Play ("BuyDIYElement");
        }
    }

    public void OnBuySlimeAD( SlimeUIElement slime ) {
        // A purchase paid for by a watched ad passes a payment of 0, which leaves credits
        // untouched.
        slime.Purchase(false);
        BuySlime(slime, 0);
        AudioManager.Instance.Play("BuyDIYElement");
    }

    private void BuySlime(SlimeUIElement slime, int payment) {
        slime.Purchase(false);
        // A zero payment skips the credit change entirely.
        if ( payment != 0 ) {
            economics.AddCredits(payment, "buySlime", true);
        }

        slimer.ShowSlimeSelection ();   //Show purchase confirmation screen
        // Both popups are closed whichever path led to the purchase.
        SlimeAvailablePanel.SetActive(false);
        SlimeLockedPanel.SetActive(false);
        string eventName = "BuySlime";

        Dictionary<string, object> eventParameters = new Dictionary<string, object>();
        eventParameters.Add("slime", slime.name);
        eventParameters.Add("cost", slime.Cost);
        // Credits are read after the deduction, so the event records the balance left after
        // buying.
        eventParameters.Add("credits", economics.Credits);
        Slimer.AnalyticsEvent(eventName, eventParameters);
    }

    public SlimeUIElement SlimeNameToElement( string slimename ) {
        // An unknown name falls back to the default slime, so the recursion goes at most one level
        // deep.
        if ( nameToSlimeDict.ContainsKey( slimename ) ) {
            return nameToSlimeDict[ slimename ];
        }

        if ( slimename != Slimer.DEFAULT_SLIME_NAME ) {
            Debug.LogError( "Unable to change slime: " + slimename );
            return SlimeNameToElement( Slimer.DEFAULT_SLIME_NAME );
        }
        else {
            // Only a missing default slime throws, since nothing is left to fall back to.
            throw new ArgumentException("Unable to load default slime: " + Slimer.DEFAULT_SLIME_NAME );
        }
    }

    public void OnAwardedVideoBuyClick(SlimeUIElement slime) {
        System.Action onSuccess = () => {
            //nothing to do. The panel disappear 
        };

        //Fail
        System.Action onFailed = () => {
            //nothing to do. The panel disappear 
        };

        System.Action onCancel = () => {
            //nothing to do. The panel disappear 
        };

        // When no ad is shown the busy panel is hidden right away. When one is shown, the empty
        // callbacks here do nothing further.
        slimer.BusyPanelShow(false);
        if( !AdManager.Instance.ShowIfAvailable (AdFlow.BuySlime, onSuccess, onFailed, onCancel) ) {
            slimer.BusyPanelHide();
        }
    }

    public Group GetGroupFromToggleName( string togglename ) {
        // Takes the text between the first and second "-" of the toggle name, so "Tab-Quest" gives
        // Group.Quest. A name without "-" throws IndexOutOfRangeException, and an unmatched name
        // throws from Enum.Parse, which is case-sensitive here.
        return (Group) Enum.Parse(typeof(Group), togglename.Split('-')[1] );
    }

    public void OnChangeSelectionTab(Toggle t) {
        // Toggles also fire when switched off, so only the newly selected toggle is handled.
        if ( t.isOn ) {
            Group g = GetGroupFromToggleName( t.name );
            // Tapping the tab that is already active scrolls its list to the edge.
            if ( activeGroup == g ) {
                ScrollToEdge();
            }
            ChangeGroup(g);
            string eventName = "GalleryTab";

            Dictionary<string, object> eventParameters = new Dictionary<string, object>();
            eventParameters.Add("group", g.ToString() );
            Slimer.AnalyticsEvent(eventName, eventParameters);
        }
    }

    // Update the highlight bar position when content scrolls manually
    public void OnTabScrollChange( Vector2 v ) {
        // v.x is the scroller's normalized horizontal position, which drives the highlight bar
        // directly.
        GalleryBar.Instance.SetHighlightPos( v.x );
    }

    // Change the markers and UI title. Tabs are prefabs.
    public void ChangeGroup(int index) {
        ChangeGroup( (Group)index, false ); // Called by UI events, so don't move the content
    }

    // Change the markers and UI title. Tabs are prefabs.
    public void ChangeGroup(Group g) {
        ChangeGroup( g, true ); // Called programmatically, so move the content
    }

    private void ChangeGroup(Group g, bool changeContentScroller) {
        // Updated first so that a running ScrollToEdge coroutine for another group stops on its
        // next frame.
        activeGroup = g;

        if ( changeContentScroller ) {
            TabScroller.ChangeScreen( (int)g );
        }

        // Every tab is activated, not just the selected one, and each tab's inertia is cleared.
        foreach ( Group g2 in (Group[])Enum.GetValues(typeof(Group)) ) {
            Tabs[g2].gameObject.SetActive (true);
            Tabs [g2].GetComponent<ScrollRect> ().velocity = Vector2.zero; // Stop rubber banding
        }

        GalleryBar.Instance.ChangeGroup( g );
    }


    // =======================================================================================================
    public void UpdateSlimeUIElements() {
        // Refreshes every grid, including the album.
        foreach ( Group group in Tabs.Keys ) {
            GameUtils.DeepChild( Tabs[group], "SlimeGrid" ).GetComponent<FastScroller>().Refresh();
        }
    }

    public int GetTotalGalleryCost() {
        // Sums the cost of every registered element, user and hidden ones included. For example,
        // costs 0, 250 and 500 give 750.
        int totalCost = 0;
        foreach (SlimeUIElement slime in slimeListElems) {
            totalCost += slime.Cost;
        }
        return totalCost;
    }

    public bool IsGalleryActive() {
        return SlimeSelectPanel.activeInHierarchy;
    }

    public bool SlimeUuidExists(string uuid) {
        // Null or empty is rejected before the lookup, because a Dictionary throws on a null key.
        if (string.IsNullOrEmpty (uuid)) {
            return false;
        }
        return uuidToSlimeDict.ContainsKey (uuid);
    }

    public void UnlockAllGallerySlimes() {
        // Calls Purchase(false) on every registered element, hidden editor-only ones included.
        foreach (SlimeUIElement slime in slimeListElems) {
            slime.Purchase(false);
        }
    }

    public SlimeUIElement GetSlimeUIFromUuid(string uuid) {
        // Throws KeyNotFoundException for an unknown uuid; SlimeUuidExists can be checked first.
        return uuidToSlimeDict[uuid];
    }

    public int GetUserSlimeCount() {
        int result = 0;
        foreach (SlimeUIElement slime in slimeListElems) {
            // User slimes are recognized only by the "__user_" name prefix.
            if (slime.name.StartsWith ("__user_")) {
                ++result;
            }
        }
        return result;
    }

    public int GetAvailablePremadeSlimeCount() {
        int result = 0;
        // Counts non-user elements that cost more than zero and are already purchased. Free slimes
        // are never counted.
        foreach (SlimeUIElement slime in slimeListElems) {
            if (!slime.name.StartsWith ("__user_")) {      // not a user slime
                if (slime.Cost > 0) {                       // not a free slime
                    if (slime.IsPurchased) {                // purchased already
                        ++result;
                    }
                }
            }
        }
        return result;
    }

    public void ScrollToEdge() {
        StartCoroutine( ScrollToEdge( activeGroup ) );
    }

    IEnumerator ScrollToEdge(Group group) {
        ScrollRect sr = Tabs[group].GetComponent<ScrollRect>();

        Vector2 startPos = sr.normalizedPosition;
        Vector2 endPos = startPos;
        endPos.y = 1; // scroll top
        // Holding left control in the editor targets the bottom instead of the top.
        if ( GameUtils.isEditorLeftControl ) {
            endPos.y = 0; // scroll bottom
        }
        // Duration is 0.25 s times the vertical distance, capped at 0.25 s. Starting from y 0.4
        // toward the top gives 0.15 s. When the list is already at the target, the duration is 0,
        // so the loop is skipped and the position just snaps.
        float duration = Mathf.Min( 0.25f, 0.25f * Mathf.Abs(startPos.y - endPos.y) );

        float startTime = Time.time;
        // The animation stops early if another tab becomes active, but the final snap below still
        // applies to this group.
        while(duration > 0 && Time.time-startTime < duration && activeGroup == group) {
            sr.normalizedPosition = Vector2.Lerp(startPos, endPos, (Time.time-startTime)/ duration);
            sr.StopMovement(); // stop drag & dynamics, requires content to be modified "inside of" the code
            yield return null;
        }
        sr.normalizedPosition = endPos;
        sr.StopMovement(); // stop drag & dynamics, requires content to be modified "inside of" the code
    }


    // UI for categories is limited to only empty slime, buy and no category
    public void OnChangeCategory( string category ) {
    }

    #endregion
}
