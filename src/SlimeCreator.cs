/*
 * Runs the slime creation flow as a state machine over the State enum. A run goes from proto
 * selection and stirring, through color and decoration (child) stages, to label entry, and can be
 * cancelled or finished along the way. Each stir stage is a coroutine that changes the shared
 * Slimer's physics, lighting, audio and materials while the player's finger is active, then
 * restores the saved values in a finally block and moves to the next state. Awake finds and hides
 * the panels, Start clones the element buttons and the expanded grids, and OnCreateAfterAd resets
 * the UI and recipe for a new run. Element taps pass HandleElementClick's quest, timed and
 * purchase locks, and Update refreshes the timed-lock badges and countdowns every frame.
 */
using Lean;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tastybits.NativeGallery;
using UnityEngine;
using UnityEngine.UI;
using MIVEDEX;
using Firebase.RemoteConfig;

/// <summary>
/// Uses GetComponent for Slimer, MeshRenderer and Renderer on its own GameObject, so those
/// components must sit beside it. The static instance is set in Awake and read through Instance.
/// </summary>
public class SlimeCreator : MonoBehaviour {
	public const int MAX_DECOS = 2;
	/// <summary>
	/// Seconds each stir stage waits after StirSlider.Finish before changing state. Leaving the run
	/// or holding left shift in the editor cuts the wait short.
	/// </summary>
	public const float SLIDER_DELAY = 0.8f;
	private const string CREATE_DONE_KEY = "CreateDone";
	private const string CREATE_START_KEY = "CreateStart";
	/// <summary>
	/// When true, Start builds the canister buttons and a finished decoration stage opens canister
	/// selection before label entry.
	/// </summary>
	public static readonly bool DEBUG_CANISTER_SELECT = false;
	/// <summary>
	/// Inactive means no run is in progress, and IsActive tests exactly that. Every stage coroutine
	/// polls IsActive and breaks out when a cancel or finish sets Inactive.
	/// </summary>
	protected enum State {
		Inactive,
		ProtoSelect,
		ProtoStir,
		GreenSelect,
		ColorSelect,
		ColorStir,
		ChildrenSelect,
		ChildrenStir,
		CanisterSelect,
		LabelSelect
	}
	protected State state = State.Inactive;
	protected Slimer slimer;
	protected GameObject canvas;
	protected GameObject MainPanel;
	protected GameObject CreateLabelPanel;
	protected GameObject ElementUnavailablePanel;
	protected GameObject ElementDisabledPanel;
	protected GameObject QuestLockPanel;
	protected GameObject ExpandCreateSelectionPanel;
	protected GameObject PurchaseAvailablePanel;
	protected GameObject PurchaseUnavailablePanel;
	protected GameObject PurchaseDonePanel;
	protected GameObject CreateCanisterPanel;
	protected GameObject GreenScreenOnboardPanel;
	private CreateElementDeco selectedDecoElement = null;
	private CreateElementDecoColor selectedDecoColor = null;
	protected string createProto;
	protected Color createColor;
	protected string createChild;
	protected Text ProtoNewTimerText;
	protected SliderEaser StirSlider;
	/// <summary>
	/// Seconds since the last state change. Update advances it, SetState resets it, and it is sent
	/// as "time" in the CreateStateChange analytics event.
	/// </summary>
	protected float timer = 0;
	protected bool createChildOverrideSound = false;
	protected Texture2D slimeIcon;
	// panels
	private GameObject CreateProtoPanel;
	private GameObject CreateColorPanel;
	private GameObject CreateChildrenPanel;
	private GameObject stateScroller;
	private ParticleSystem colorParticles;
	protected GameObject ActionsPanel;
	protected Animator ActionPanel1;
	protected Animator ActionPanel2;
	protected Animator CurrentActionPanel;
	protected SlimeRecipeData recipeData;
	protected string recipeDecoName;
	protected string recipeDecoColor;
	protected string recipeDecoColorReal;
	/// <summary>
	/// One cloned grid per element type, built by InitExpandedSelection. SetExpandedSelection shows
	/// only the grid that matches the current select state.
	/// </summary>
	private Dictionary<CreateElement.ElemType, GameObject> createScrolls;
	/// <summary>
	/// Filled by PopulateButtons so the CreateElement overloads of OnCreateProto/Color/Children can
	/// find the button for an element. An element that never got a button makes the dictionary
	/// indexer throw KeyNotFoundException.
	/// </summary>
	private Dictionary<CreateElement, CreateElementButton> elementsToButtons; 
	private Vector3 expandedSelectionInnerPanelInitialPosition;
	/// <summary>
	/// Read by ScrollToElement, which clears it only after finding an active button for that
	/// element. If no button matches, the target is kept for a later call.
	/// </summary>
	protected CreateElement scrollTo = null;
	protected Transform[] closeButtons;
	private AudioClip audioSilence;
	/// <summary>
	/// Records for time-locked elements, appended by InitCreateElementDatas and refreshed every
	/// frame by UpdateNewElementData.
	/// </summary>
	public List<UnavailableElementData> UnavailableElements;
	private UnavailableElementData CurrentUnavailableElement;
	protected static SlimeCreator instance;
	public CreateElement ScrollTo {
		set {
			scrollTo = value;
		}
	}

	/// <summary>
	/// Remote-config multiplier read in OnCreateAfterAd, which keeps the current value as the
	/// default. It scales the color stir (10 × factor seconds) and the child creation frame count
	/// (300 × factor).
	/// </summary>
	private float StirDurationFactor = 1f;

	public static SlimeCreator Instance {
		get {
			return SlimeCreator.instance;
		}
	}

	public bool IsActive {
		get {
			return state != State.Inactive;
		}
	}

	public void OnInit() {
		// Copies the old "NewProtoIsUsed" flag into the key GetNewIsUsedKey builds for proto with
		// lockMinutes 1, which is "NewProtoIsUsed01".
		PlayerPrefs.SetInt(GetNewIsUsedKey(CreateElement.ElemType.proto, 1), PlayerPrefs.GetInt("NewProtoIsUsed", 0));
	}

	public void OnInitApp() {
		// Only the proto list is given timed locks here. The proto buttons must already have been
		// cloned by Start, because the template button has been destroyed by this point.
		Transform protoScrollTran = GameUtils.FindDeepChild(GameUtils.FindDeepChild(MainPanel, "ProtosScrollRect"), "ProtoButtons").transform;

		InitCreateElementDatas(protoScrollTran, CreateElement.ElemType.proto);
	}

	//state=create
	public void Awake() {
		// Every panel is found and then hidden, so the scene starts with all creator UI closed
		// until OnCreateAfterAd opens it.
		SlimeCreator.instance = this;
		this.slimer = base.GetComponent<Slimer>();
		this.canvas = GameObject.Find("Canvas");

		this.MainPanel = GameUtils.FindInCanvas("CreatePanel").gameObject;
		this.MainPanel.SetActive(false);
		this.CreateLabelPanel = GameUtils.FindDeepChild(this.MainPanel, "CreateLabelPanel");

		this.ElementUnavailablePanel = GameUtils.FindInCanvas("ElementUnavailablePanel").gameObject;
		this.ElementUnavailablePanel.SetActive(false);
		this.ElementDisabledPanel = GameUtils.FindInCanvas("ElementDisabledPanel").gameObject;
		this.ElementDisabledPanel.SetActive(false);
		this.QuestLockPanel = GameUtils.FindInCanvas("QuestLockPanel").gameObject;
		this.QuestLockPanel.SetActive(false);
		this.ExpandCreateSelectionPanel = GameUtils.FindInCanvas("ExpandCreateSelectionPanel").gameObject;
		this.ExpandCreateSelectionPanel.SetActive(false);
		// The saved spot is where the show animation ends and where the hide animation puts the
		// panel back. The panel slides in from one panel height below it.
		expandedSelectionInnerPanelInitialPosition = GameUtils.DeepChild(this.ExpandCreateSelectionPanel.transform, "InnerPanel").localPosition;

		this.PurchaseAvailablePanel = GameUtils.DeepChild(this.MainPanel, "PurchaseAvailablePanel");
		this.PurchaseAvailablePanel.SetActive(false);
		this.PurchaseUnavailablePanel = GameUtils.DeepChild(this.MainPanel, "PurchaseUnavailablePanel");
		this.PurchaseUnavailablePanel.SetActive(false);
		this.PurchaseDonePanel = GameUtils.DeepChild(this.MainPanel, "PurchaseDonePanel");
		this.PurchaseDonePanel.SetActive(false);
		this.CreateCanisterPanel = GameUtils.DeepChild(this.MainPanel, "CreateCanisterPanel");
		this.CreateCanisterPanel.SetActive(false);
		this.CreateProtoPanel = GameUtils.DeepChild(this.MainPanel, "CreateProtoPanel");
		this.CreateColorPanel = GameUtils.DeepChild(this.MainPanel, "CreateColorPanel");
		this.CreateChildrenPanel = GameUtils.DeepChild(this.MainPanel, "CreateChildrenPanel");
		this.colorParticles = GameUtils.DeepChild<ParticleSystem>(slimer.transform, "ColorParticles");
		this.colorParticles.gameObject.SetActive(false);
		this.closeButtons = this.MainPanel.transform.FindChildrenWithName("CreateCloseButton", true);
		this.ProtoNewTimerText = GameUtils.FindDeepChild(this.ElementUnavailablePanel, "ProtoNewTimer").GetComponent<Text>();
		// The slider gets its SliderEaser at runtime. The stage coroutines drive it through Reset,
		// Set, Pop and Finish.
		this.StirSlider = GameUtils.FindDeepChild(this.MainPanel, "StirSlider").AddComponent<SliderEaser>().Init();

		this.GreenScreenOnboardPanel = GameUtils.FindInCanvas("GreenScreenOnboardPanel").gameObject;
		this.GreenScreenOnboardPanel.SetActive(false);
		this.ActionsPanel = GameUtils.DeepChild(this.MainPanel, "ActionsPanel");
		this.ActionPanel1 = GameUtils.DeepChild<Animator>(this.MainPanel, "ActionPanel1");
		// The second action banner is a clone of the first. EnterAction alternates between the
		// two, so a new ingredient banner can play its Enter trigger while the previous one plays
		// Exit.
		this.ActionPanel2 = Instantiate(this.ActionPanel1);
		this.ActionPanel2.transform.SetParent(this.ActionsPanel.transform, false);
		this.elementsToButtons = new Dictionary<CreateElement, CreateElementButton>();
		this.UnavailableElements = new List<UnavailableElementData>();
		// The state field already starts as Inactive, so SetState returns early here. The explicit
		// HideAllIngredients call is what actually hides the ingredient particles.
		this.SetState(State.Inactive);
		this.HideAllIngredients();
	}

	public void Start() {
		UnityTimer t = UnityTimer.Start();

		// Slimer calls OnCreateFinalize through this registration. That method returns false when
		// no run is active and otherwise ends the run.
		this.slimer.RegisterActivityFinalization(OnCreateFinalize);
		// This silent clip replaces the slime start/stop sounds while an ingredient plays its own
		// audio.
		this.audioSilence = Resources.Load<AudioClip>("Audio/silence");

		if(SlimeCreator.DEBUG_CANISTER_SELECT) {
			DebugPanel.ShowDevAlert("SlimeCreator.DEBUG_CANISTER");
			this.PopulateCanisterButtons();
		}
		// Made here, so that OnInitApp, a frame later with the templates gone, finds the proto buttons
		// to give their timed locks.
		this.PopulateButtons<CreateElementProto>("CreateProtoButtonBase", CreateData.Instance.protos);
		this.PopulateButtons<CreateElementColor>("CreateProtoColorButtonBase", CreateData.Instance.protoColors);
		this.PopulateButtons<CreateElementDeco>("CreateDecoButtonBase", CreateData.Instance.decos);
		this.PopulateButtons<CreateElementDecoColor>("CreateDecoColorButtonBase", CreateData.Instance.decoColors);
		this.DuplicateDecoPreviews();
		InitExpandedSelection();
		Debug.Log("........ SlimeCreator.Start: " + t.Total);
	}

	protected void EnterAction(string actionText, Sprite actionIcon = null) {
		this.ActionsPanel.SetActive(true);
		// Alternates the banners. The first call picks ActionPanel1 because CurrentActionPanel is
		// null, then ActionPanel2, then ActionPanel1 again, and so on.
		this.CurrentActionPanel = (this.CurrentActionPanel != this.ActionPanel1) ? this.ActionPanel1 : this.ActionPanel2;
		Text ActionText = GameUtils.DeepChild<Text>(this.CurrentActionPanel.gameObject, "ActionText");
		Image ActionIcon = GameUtils.DeepChild<Image>(this.CurrentActionPanel.gameObject, "ActionIcon");
		// A null text is shown as empty. The icon is hidden when no sprite is given.
		if(actionText == null) {
			actionText = string.Empty;
		}
		Debug.LogError(actionText);
		ActionText.text = actionText;
		if(actionIcon != null) {
			ActionIcon.gameObject.SetActive(true);
			ActionIcon.sprite = actionIcon;
		}else {
			ActionIcon.gameObject.SetActive(false);
		}
		this.CurrentActionPanel.SetTrigger("Enter");
	}

	protected void ExitAction() {
		// Before any EnterAction there is no current banner, so nothing is triggered.
		if(this.CurrentActionPanel != null) {
			this.CurrentActionPanel.SetTrigger("Exit");
		}
	}

	protected void HideAllIngredients() {
		// The ingredient particle systems live under the "IngParticles" child. The proto stir
		// activates them one by one, so they are all turned off again here.
		foreach(Transform tran in transform.Find("IngParticles")) {
			tran.gameObject.SetActive(false);
		}
	}

	private void InitExpandedSelection() {
		// The GridContainer is only a template. It is cloned once per type and stays hidden
		// itself. Decoration colors get no grid.
		createScrolls = new Dictionary<CreateElement.ElemType, GameObject>();
		GameObject baseContainer = GameUtils.DeepChild(ExpandCreateSelectionPanel, "GridContainer");
		baseContainer.gameObject.SetActive(false);
		AddSelectionCategory(CreateElement.ElemType.proto, baseContainer, CreateData.Instance.protos);
		AddSelectionCategory(CreateElement.ElemType.color, baseContainer, CreateData.Instance.protoColors);
		AddSelectionCategory(CreateElement.ElemType.child, baseContainer, CreateData.Instance.decos);
	}

	/// <summary>
	/// Lays the elements out in rows of three cards and skips the "None" entry. For example, seven
	/// other elements make rows at counts 0, 3 and 6, holding 3, 3 and 1 cards. Each element is
	/// cast to CreateElement.
	/// </summary>
	private void AddSelectionCategory<T>(CreateElement.ElemType type, GameObject baseContainer, List<T> elements) {
		GameObject scrollpanel = Instantiate<GameObject>(baseContainer, baseContainer.transform.parent);
		scrollpanel.name = "Type." + type;
		createScrolls[type] = scrollpanel;

		FastScroller scroller = scrollpanel.GetComponentInChildren<FastScroller>(true);
		scroller.Clear();

		CardRowData row = null;
		int ii = 0;
		foreach(T elem in elements) {
			CreateElement ce = elem as CreateElement;
			if(ce.name == "None") {
				continue;
			}

			// Because ii starts at 0, the first element always creates a row before AddCard uses
			// it.
			if(ii % 3 == 0) {
				row = new CreateCardRowData();
				scroller.AddDynamicItem(row);
			}
			ii++;

			row.AddCard(ce);
		}
	}

	public void OnExpandSelection() {
		StartCoroutine(ExpandedSelectionShow());
		// Analytics records which select state the player was in when they opened the full grid.
		string eventName = "CreateExpandSelection";
		Dictionary<string, object> parms = new Dictionary<string, object>() {
			{ "state", this.state.ToString() }
		};
		Slimer.AnalyticsEvent(eventName, parms);
	}

	public void OnExpandSelectionHide() {
		StartCoroutine(ExpandedSelectionHide());
	}

	private IEnumerator ExpandedSelectionShow() {
		Transform child = GameUtils.DeepChild(ExpandCreateSelectionPanel.transform, "InnerPanel");
		CanvasGroup cg = ExpandCreateSelectionPanel.GetComponent<CanvasGroup>();
		CanvasGroup childCg = child.GetComponent<CanvasGroup>();

		// Both groups start fully transparent for one frame so the scroll content can lay out
		// unseen.
		ExpandCreateSelectionPanel.SetActive(true);
		cg.alpha = 0;
		childCg.alpha = 0;
		yield return null;//show a frame for the scroll to update
		childCg.alpha = 1;
		// Input is blocked during the slide and turned back on only when the slide ends, so a card
		// cannot be tapped mid-motion.
		childCg.blocksRaycasts = false;

		Vector3 targetPos = expandedSelectionInnerPanelInitialPosition;
		Vector3 startPos = targetPos - new Vector3(0, ExpandCreateSelectionPanel.GetComponent<RectTransform>().rect.height, 0);

		float duration = 0.5f;
		float startTime = Time.time;
		float now = startTime;
		// The do-while runs at least one frame. Over 0.5 seconds it eases InnerPanel up from one
		// panel height below its resting spot and fades in the outer group.
		do {
			now = Time.time;
			float val = Easings.Apply(0, 1, now - startTime, duration, EaseFunc.SineEaseInOut);
			child.localPosition = Vector3.Lerp(startPos, targetPos, val);
			cg.alpha = val;
			yield return null;
		} while(now < startTime + duration);
		child.GetComponent<CanvasGroup>().blocksRaycasts = true;

		// Once the grid covers the screen, the slime stops rendering, the frame rate is raised to
		// 60, and the stage's own scroller is hidden. ExpandedSelectionHide and
		// ExpandedSelectionHideFinalize undo all three.
		slimer.DisableSlimeGraphics();
		Application.targetFrameRate = 60;
		if(stateScroller != null) {
			stateScroller.SetActive(false);
		}
	}

	private IEnumerator ExpandedSelectionHide() {
		// The slime and the 30 fps target are restored before the slide-out starts, so the slime
		// is already visible behind the fading panel.
		slimer.EnableSlimeGraphics();
		Application.targetFrameRate = 30;
		if(stateScroller != null) {
			stateScroller.GetComponent<QuestHorizontalList>().ShowWithoutScroll();
		}

		Transform child = GameUtils.DeepChild(ExpandCreateSelectionPanel.transform, "InnerPanel");
		CanvasGroup cg = ExpandCreateSelectionPanel.GetComponent<CanvasGroup>();
		CanvasGroup childCg = child.GetComponent<CanvasGroup>();

		childCg.blocksRaycasts = false;

		Vector3 startPos = expandedSelectionInnerPanelInitialPosition;
		Vector3 targetPos = startPos - new Vector3(0, ExpandCreateSelectionPanel.GetComponent<RectTransform>().rect.height, 0);

		float duration = 0.2f;
		float startTime = Time.time;
		float now = startTime;
		do {
			now = Time.time;
			float val = Easings.Apply(0, 1, now - startTime, duration, EaseFunc.SineEaseInOut);
			child.localPosition = Vector3.Lerp(startPos, targetPos, val);
			cg.alpha = 1 - val;
			yield return null;
		} while(now < startTime + duration);
		child.GetComponent<CanvasGroup>().blocksRaycasts = true;
		// Puts InnerPanel back at its saved spot after the 0.2-second slide down, ready for the
		// next show.
		child.localPosition = startPos;


		ExpandCreateSelectionPanel.SetActive(false);
	}

	/// <summary>
	/// Instant version of the hide, used when a grid card picks an element. It skips the slide and
	/// fade.
	/// </summary>
	private void ExpandedSelectionHideFinalize() {
		ExpandCreateSelectionPanel.SetActive(false);

		slimer.EnableSlimeGraphics();

		if(stateScroller != null) {
			stateScroller.GetComponent<QuestHorizontalList>().ShowWithoutScroll();
		}
		Application.targetFrameRate = 30;
	}

	//state=create ==
	public void OnCreateAfterAd() {
		// Starts a new run and resets everything a previous run may have left behind: the recipe,
		// the selections, the label, the panels and the dialogs.
		StirDurationFactor = FirebaseHelper.GetFloat("StirDurationFactorCreate", StirDurationFactor);

		//populate recipe
		this.recipeData = new SlimeRecipeData();

		//activate ui
		this.slimer.DisableMainUI();
		Economics.Instance.InfoPanelShow(Economics.EconomicsMode >= Economics.Mode.Gacha, false, false, true);

		// Entering ProtoSelect also activates the proto scroller and the proto expanded grid
		// through SetExpandedSelection.
		this.SetState(State.ProtoSelect);
		this.slimer.displayLabel = string.Empty; Debug.Log("displayLabel");
		this.createProto = String.Empty;
		this.createColor = new Color(0, 0, 0, 0);
		this.createChild = String.Empty;
		this.MainPanel.SetActive(true);
		this.MainPanel.GetComponent<CanvasGroup>().interactable = true;
		this.slimer.Bowl.SetActive(true);
		this.slimer.EnableSlimeGraphics();
		this.slimer.ChangeSlime(Slimer.DEFAULT_SLIME_NAME);
		Application.targetFrameRate = 30;
		this.CreateProtoPanel.SetActive(true);// panel
		this.CreateColorPanel.SetActive(false);
		this.CreateChildrenPanel.SetActive(false);
		GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenColorPanel").SetActive(false);
		GameUtils.FindDeepChild(this.MainPanel, "CreateLabelPanel").SetActive(false);
		GameUtils.FindDeepChild(this.CreateLabelPanel, "CreateLabelOkButton").SetActive(false);
		GameUtils.FindDeepChild(this.CreateLabelPanel, "CreateLabelSkipButton").SetActive(true);
		GameUtils.FindDeepChild(this.MainPanel, "CreateDonePanel").SetActive(false);
		ExpandCreateSelectionPanel.SetActive(false);
		GameUtils.FindDeepChild(this.MainPanel, "LabelInput").GetComponent<InputField>().text = string.Empty;
		GameUtils.FindDeepChild(this.MainPanel, "DisplayText").GetComponent<Text>().text = string.Empty;
		foreach(Transform tran in GameUtils.DeepChild(this.MainPanel.transform, "Dialogs")) {
			tran.gameObject.SetActive(false);
		}
		// Close buttons only appear once onboarding has moved past the GreenScreen step, so the
		// player cannot leave the first creation.
		bool onboarded = Slimer.Instance.GetOnboardState() > Slimer.OnboardState.GreenScreen;

		foreach(Transform closeButton in this.closeButtons) {
			closeButton.gameObject.SetActive(onboarded);
		}

		// Badges and locks are rebuilt from the current quest, album, purchase and credit state
		// each time a run starts. resetIndicators clears any purchase effects left from before.
		NewElementsInit();
		InitLockedByQuest();
		InitLockedByAlbum();
		InitPurchase(true);
		InitStirPanel(false);
		transform.position = new Vector3(0, 0, 40);
		slimer.SetViewMode(Slimer.SlimeViewMode.CircleBowl);
		Slimer.AnalyticsEvent(CREATE_START_KEY, new Dictionary<string, object>() {
			{ "credits", Economics.Instance.Credits }
		});
		this.StartCoroutine(slimer.DelayedHideBusyPanelCR());
		// Runs one frame later, after the newly shown proto panel has laid out, so it can scroll
		// to a requested element.
		StartCoroutine(ScrollToElement());
		AppTimer.Instance.Start(TimerSection.createTime);
	}

	private IEnumerator ScrollToElement() {
		// Waits one frame so the buttons in a panel that just became active have their layout
		// positions.
		yield return null;
		if(scrollTo == null) {
			yield break;
		}

		CreateElementButton targetButton = null;
		// Only active buttons are searched, so a target in a hidden panel is not found here.
		foreach(CreateElementButton button in MainPanel.GetComponentsInChildren<CreateElementButton>(false)) {
			if(button.createElement == scrollTo) {
				targetButton = button;
				break;
			}
		}

		if(targetButton != null) {
			scrollTo = null;
			RectTransform buttonRect = targetButton.GetComponent<RectTransform>();
			RectTransform panelRect = targetButton.transform.parent.GetComponent<RectTransform>();
			ScrollRect scroller = panelRect.parent.GetComponent<ScrollRect>();

			float buttonPos = buttonRect.anchoredPosition.x;
			Debug.Log(targetButton.name + " - " + buttonPos);
			// The purchase effect is turned on as a highlight even when the list is too short to
			// scroll.
			GameObject fxObj = GameUtils.DeepChild(targetButton.gameObject, "PurchaseDoneFX");
			fxObj.SetActive(true);
			scroller.velocity = Vector2.zero;
			float containerWidth = scroller.GetComponent<RectTransform>().rect.width;
			// Centres the button in the viewport and clamps so the content never scrolls past
			// either end. Example: viewport 800, button 200 wide at x 1000, content 2000 wide. The
			// offset is 300, the target is −1000 + 300 = −700, and that lies inside [−1200, 0].
			float buttonOffset = (containerWidth - buttonRect.rect.width) / 2;
			if(containerWidth > panelRect.sizeDelta.x) {
				yield break; // dont do the scroll - all items fit on screen
			}
			Vector2 targetAnchor = panelRect.anchoredPosition;
			buttonPos = -buttonPos + buttonOffset;
			buttonPos = Mathf.Clamp(buttonPos, -panelRect.sizeDelta.x + containerWidth, 0);
			targetAnchor.x = buttonPos;
			float dist = Vector2.Distance(panelRect.anchoredPosition, targetAnchor);
			// Animation time grows with the distance as a fraction of the content width. A
			// 700-unit move in 2000-wide content takes 0.35 seconds.
			float animTime = dist / panelRect.rect.width * 1f;
			StartCoroutine(slimer.MoveRectTransformToAnchoredPos(panelRect, targetAnchor, animTime, scroller, EaseFunc.SineEaseOut));
		}
	}

	//proto ==
	public void OnFingerUp() {
		// In any stir state, lifting the finger brings the stir hint back.
		switch(this.state) {
			case State.ProtoStir:
			case State.ColorStir:
			case State.ChildrenStir:
				FingerPanel.Instance.StirSample(4);
				break;
		}
	}

	public void OnCreateProtoNoOverride(string slimename) {
		throw new ArgumentException("Unsupported: OnCreateProtoNoOverride");
	}

	public void OnCreateProto(CreateElement ce) {
		// Path used by the expanded grid. It runs the normal button handler, then closes the grid
		// instantly.
		OnCreateProto(elementsToButtons[ce]);
		ExpandedSelectionHideFinalize();
	}

	public void OnCreateProto(CreateElementButton button) {
		// The ad request comes before the lock checks, so it also happens when the click is
		// rejected.
		MIVEDEX.AdManager.Instance.OpenAd("game_win");

		CreateElementProto cep = button.Proto;
		if(!HandleElementClick(button)) {
			return;
		}

		// Entering ProtoStir before the coroutine starts means a second proto tap in the same
		// frame no longer matches the ProtoSelect flow.
		this.SetState(State.ProtoStir);

		this.recipeData.proto = cep.name;

		StartCoroutine(CreateProtoWithAnimation(cep));
	}

	/// <summary>
	/// Saves every Slimer and material setting it will change. It then switches to the first
	/// ingredient's start slime look and, as finger-driven stirring moves through the ingredient
	/// actions, blends from those start values back to the saved ones. The finally block restores
	/// everything, even when a cancel ends the run midway, and then moves on to ColorSelect or the
	/// green screen flow.
	/// </summary>
	private IEnumerator CreateProtoWithAnimation(CreateElementProto cep) {
		this.CreateProtoPanel.SetActive(false);
		// wait a frame so the preview is updated
		yield return null;

		this.slimer.ChangeSlime(cep.name);
		this.slimer.StopSlimeMovement();
		if(cep.name != "__greenscreen") {
			this.slimer.ChangeSlimeColor(cep.color);
		}
		this.createProto = cep.name;
		MeshRenderer rend = GetComponent<MeshRenderer>();
		Material defaultMat = rend.material;
		float orgSlimeMoveConstraint = slimer.relativeMovementConstraint;
		bool orgIsFixedDuringSwipe = slimer.isFixedDuringSwipe;
		float orgPhysicsSpeed = slimer.physicsSpeed;
		float orgFingerPressStrength = slimer.fingerPressStrength;
		float orgRefractionLevel = slimer.refractionLevel;
		float orgPitch = slimer.audioSlimeMove.pitch;
		float begPitch = slimer.audioSlimeMove.pitch * 0.8f;
		float orgTightnessFactor = slimer.tightnessFactor;
		float orgVelocityDecay = slimer.velocityDecay;
		Color orgAmbientLight = slimer.ambientLightColor;
		Quaternion orgLightRotation = slimer.DirectionalLight.transform.rotation;
		float orgLightIntensity = slimer.DirectionalLight.intensity;
		AudioSource orgAudioSlimeMove = slimer.audioSlimeMove;
		AudioClip orgAudioSlimeMoveStartClip = slimer.audioSlimeStart.clip;
		AudioClip orgAudioSlimeMoveStopClip = slimer.audioSlimeStop.clip;
		float orgBumpScale = defaultMat.GetFloat("_BumpScale");
		Vector3 pos1 = Vector3.zero;
		Renderer renderer = GetComponent<Renderer>();
		// A renderer with more than one material leaves before the try block, so neither the
		// cleanup nor the stage change in finally runs.
		if(renderer.materials.Length > 1) {
			Debug.LogWarning("Expected material count is 1");
			yield break;
		}

		Material[] orgMaterials = renderer.materials;

		try {
			List<IngredientAction> ias = cep.ingredientActions;
			CreateData cdata = CreateData.Instance;
			// Uses the StartSlimeName of the first ingredient and falls back to "__ing_glue_clear"
			// when it is empty. The proto must have at least one ingredient action.
			string beginSlimeName = cdata.allIngredients[ias[0].ingredient].StartSlimeName;
			if(string.IsNullOrEmpty(beginSlimeName)) {
				beginSlimeName = "__ing_glue_clear";
			}
			SlimeData beginSlimeData = SlimeStorage.GetSlimeData(beginSlimeName);
			bool anyOverlay = ias.Any(x => CreateData.Instance.allIngredients[x.ingredient].overlayMaterial != null);
			// The new material array holds three kinds of slot. Slot 0 is a copy of the slime
			// material with ZWrite off and render queue 2100. Slot 1 is the start slime material
			// at queue 2900. A last empty slot is added only when some ingredient has an overlay
			// material, which will use queue 2910. The queue values set the drawing order: base,
			// then start look, then overlay.
			Material[] matsWithoutOverlay = new Material[renderer.materials.Length + (anyOverlay ? 2 : 1)];
			for(int ii = 0; ii < renderer.materials.Length; ii++) {
				matsWithoutOverlay[ii] = Instantiate(orgMaterials[ii]);
				matsWithoutOverlay[ii].SetFloat("_ZWrite", 0);
				matsWithoutOverlay[ii].renderQueue = 2100;
			}

			Material beginMat = beginSlimeData.slimeMat1.GetMaterial();
			beginMat.renderQueue = 2900;
			matsWithoutOverlay[orgMaterials.Length] = beginMat;
			renderer.materials = matsWithoutOverlay;
			float orgAlpha = beginMat.color.a;

			// The bump scale starts at zero and rises back to the original value as stirring
			// progresses.
			float orgBumpValue = orgBumpScale*0;
			defaultMat.SetFloat("_BumpScale", orgBumpValue);

			slimer.audioSlimeMove.pitch = begPitch;// fork

			// do the camera animation simultaniously from here.
			Vector3 pos0 = pos1 + new Vector3(0, 0, 4.75f);

			float beginRelativeMovementConstraint = beginSlimeData.relativeMovementConstraint;
			// Movement constraint blends from the start slime's value toward the original, but
			// never above 0.06.
			float targetRelativeMovementConstraint = Mathf.Min(orgSlimeMoveConstraint, 0.06f);
			slimer.relativeMovementConstraint = beginRelativeMovementConstraint;
			slimer.isFixedDuringSwipe = false;
			slimer.physicsSpeed = 1f;
			float beginRefractionLevel = beginSlimeData.refractionLevel;
			float beginVelocityDecay = beginSlimeData.velocityDecay;
			Color beginAmbientLight = beginSlimeData.ambientLightColor.ToColor();
			slimer.refractionLevel = beginRefractionLevel;
			slimer.tightnessFactor = 1;
			Quaternion beginLightRotation = beginSlimeData.lightData.lightLocalRotation.ToQuaternion();
			float beginLightIntensity = beginSlimeData.lightData.lightIntensity;

			slimer.audioSlimeStart.clip = this.audioSilence;
			slimer.audioSlimeStop.clip = this.audioSilence;
			slimer.DirectionalLight.transform.rotation = beginLightRotation;
			slimer.DirectionalLight.intensity = beginLightIntensity;
			slimer.velocityDecay = beginVelocityDecay;
			slimer.ambientLightColor = beginAmbientLight;

			// These lerps at t = 0 simply apply the start values, so the first frame already shows
			// the start look.
			slimer.refractionLevel = Mathf.Lerp(beginRefractionLevel, orgRefractionLevel, 0);
			transform.position = Vector3.Lerp(pos0, pos1, 0);
			slimer.audioSlimeMove.pitch = Mathf.Lerp(begPitch, orgPitch, 0);
			slimer.fingerPressStrength = Mathf.Lerp(0, orgFingerPressStrength, 0);
			defaultMat.SetFloat("_BumpScale", Mathf.Lerp(orgBumpValue, orgBumpScale, 0));


			// Up to two frames pass before the stir begins. A cancel in the meantime skips the
			// waits.
			if(this.IsActive) {
				yield return null;
			}

			if(this.IsActive) {
				yield return null;
			}

			InitStirPanel(true, "TextProto");
			StirSlider.Reset(cep.ingredientActions.Count - 1); // subtract the number of stir sections since it's one less then num of ingredients
			float timer = 0;
			float durationFactor = FirebaseHelper.GetFloat("StirDurationFactorIngredient", 1f);
			// Total stir time is the sum of the ingredient times scaled by a remote factor.
			// Progress x compares it to time stirred with the finger down, so idle time does not
			// advance the blends.
			float duration = cep.ingredientActions.Sum(x => x.time)*durationFactor;
			int ifinish = 0;
			// A value of −1 means no trigger ingredient has been reached yet. Each trigger
			// ingredient records the elapsed stir time at which it starts. From then on, the start
			// material fades out over the rest of the stir.
			float transitionTime = -1;

			foreach(IngredientAction ia in cep.ingredientActions) {
				CreateIngredient ing = CreateData.Instance.allIngredients[ia.ingredient];
				float targetDuration = ia.time*durationFactor;
				if(ia.trigger) {
					transitionTime = timer;
				}

				this.EnterAction(ing.actionText, ing.icon);

				AudioSource targetSound;
				// An ingredient with its own sound swaps it in at volume zero and silences the
				// start/stop clips. An ingredient without one puts the original move sound and
				// clips back.
				if(ing.audio == null) {
					targetSound = orgAudioSlimeMove;
					slimer.audioSlimeStart.clip = orgAudioSlimeMoveStartClip;
					slimer.audioSlimeStop.clip = orgAudioSlimeMoveStopClip;
				} else {
					targetSound = ing.audio;
					slimer.audioSlimeStart.clip = this.audioSilence;
					slimer.audioSlimeStop.clip = this.audioSilence;
				}
				if(targetSound != slimer.audioSlimeMove) {
					slimer.audioSlimeMove.Stop();
					slimer.audioSlimeMove = targetSound;
					slimer.audioSlimeMove.volume = 0;
				}

				ParticleSystem ingParticles = ing.particles;
				if(ingParticles != null) {
					ingParticles.gameObject.SetActive(true);
					ingParticles.Stop();
				}

				// Shows the stir hint for each new ingredient unless a finger is already on the
				// slime.
				if(!slimer.IsFingerTouching) {
					FingerPanel.Instance.StirSample(3);
				}

				Material overlayMat = ing.overlayMaterial;
				float ogOverlayAlpha = 1f;
				float ogOverlayScale = 1f;

				if(overlayMat != null) {
					ogOverlayAlpha = overlayMat.color.a;
					ogOverlayScale = overlayMat.mainTextureScale.x;
					// A copy of the overlay is used so fading it does not change the shared asset.
					// The copy is placed in the last material slot.
					overlayMat = Instantiate(overlayMat);
					overlayMat.renderQueue = 2910;
					matsWithoutOverlay[matsWithoutOverlay.Length - 1] = overlayMat;
					renderer.materials = matsWithoutOverlay;
				}

				float itemTimer = 0;
				float alphaTimer = 0;
				// itemTimer and timer advance only while a finger is active. alphaTimer always
				// advances, so the overlay still fades in over its first 0.2 seconds. Holding left
				// shift in the editor adds 5 seconds per frame to the ingredient.
				while(itemTimer < targetDuration) {
					if(!this.IsActive) {
						break;
					}
					alphaTimer += Time.deltaTime;
					if(slimer.IsFingerActive) {
						itemTimer += Time.deltaTime;
						timer += Time.deltaTime;
					}
					SlimeCreator.UpdateParticles(ingParticles);
					float x = timer/duration;
					if(GameUtils.isEditorLeftShift) {
						itemTimer += 5;
					}

					slimer.velocityDecay = Mathf.Lerp(beginVelocityDecay, orgVelocityDecay, x);
					slimer.ambientLightColor = Color.Lerp(beginAmbientLight, orgAmbientLight, x);
					slimer.relativeMovementConstraint = Mathf.Lerp(beginRelativeMovementConstraint, targetRelativeMovementConstraint, x);
					transform.position = Vector3.Lerp(pos0, pos1, x);
					slimer.fingerPressStrength = Mathf.Lerp(0, orgFingerPressStrength, x);
					defaultMat.SetFloat("_BumpScale", Mathf.Lerp(orgBumpValue, orgBumpScale, x));
					slimer.DirectionalLight.transform.rotation = Quaternion.Slerp(beginLightRotation, orgLightRotation, x);
					slimer.DirectionalLight.intensity = Mathf.Lerp(beginLightIntensity, orgLightIntensity, x);

					float refractionValue;
					float splashSize;
					// Smear ingredients push refraction toward 0.45 over the first 20% of their
					// time and drag physics speed toward 0.05. Other ingredients follow overall
					// progress.
					if(ing.overlaySmearEffect) {
						refractionValue = Mathf.Lerp(0.0f, 0.45f, itemTimer / (targetDuration * 0.2f));
						splashSize = 0.05f;
					} else {
						refractionValue = Mathf.Lerp(beginRefractionLevel, orgRefractionLevel, x);
						splashSize = 1;
					}

					// Each frame covers 10% of the remaining gap in refraction and 3% in physics
					// speed, which smooths jumps between ingredients.
					slimer.refractionLevel = Mathf.Lerp(slimer.refractionLevel, refractionValue, 0.1f);
					slimer.physicsSpeed = Mathf.Lerp(slimer.physicsSpeed, splashSize, 0.03f);

					// Slider position is completed ingredients plus the fraction of the current
					// one, over the ingredient count. The second of three ingredients, half done,
					// gives (0.5 + 1) / 3 = 0.5.
					float val = (itemTimer / targetDuration + ifinish) / ias.Count;
					this.StirSlider.Set(val);

					// Example: ingredient times 2, 3 and 5 (total 10) with a trigger on the second
					// gives a transition start of 2. At timer 6 the value is 4 / 8 = 0.5, so the
					// start material is at half its alpha.
					float overlayTransition = (transitionTime >= 0) ?
							((timer - transitionTime) / (duration - transitionTime)) :
							0f;

					Color c = beginMat.color;
					c.a = Mathf.Lerp(orgAlpha, 0f, overlayTransition);
					beginMat.color = c;

					// overlay
					if(overlayMat != null) {
						float pct = itemTimer/targetDuration;
						c = overlayMat.color;
						// The overlay alpha starts from a value that fades in over 0.2 seconds and
						// eases quadratically to zero across the ingredient. Its texture scale
						// shrinks to 90%, and the offset keeps it centred: a scale of 0.9 gives a
						// shift of 0.05.
						c.a = Easings.Apply(Mathf.Lerp(0, ogOverlayAlpha, alphaTimer/0.2f), 0, itemTimer, targetDuration, EaseFunc.QuadraticEaseIn);
						overlayMat.color = c;
						overlayMat.SetFloat("_BumpScale", Mathf.Lerp(1, 0, pct));
						float scale = Mathf.Lerp(ogOverlayScale, ogOverlayScale*0.9f, pct);
						overlayMat.mainTextureScale = new Vector2(scale, scale);
						float shift = (1-scale)*0.5f;
						overlayMat.mainTextureOffset = new Vector2(shift, shift);
					}

					yield return null;
				}
				if(overlayMat != null) {
					// Empties the overlay slot so the next ingredient starts without the previous
					// overlay.
					matsWithoutOverlay[matsWithoutOverlay.Length-1] = null;
					renderer.materials = matsWithoutOverlay;
				}
				// With the remote "TapPerIngredient" flag on (the default), fingers are disabled
				// after each ingredient, so the player has to touch again to continue.
				if(FirebaseHelper.GetBool("TapPerIngredient", true)) {
					slimer.DisableFingers();
				}
				if(ingParticles != null && ingParticles.isEmitting) {
					ingParticles.Stop();
				}
				this.ExitAction();
				if(this.IsActive) {
					StirSlider.Pop();
				}
				ifinish++;
			}
			FingerPanel.Instance.Hide();
			// The completed slider is shown for SLIDER_DELAY seconds before the stage changes,
			// unless the run has ended.
			if(this.IsActive) {
				StirSlider.Finish();
				float delay = 0;
				while(delay < SLIDER_DELAY) {
					if(!this.IsActive || GameUtils.isEditorLeftShift) {
						break;
					}
					yield return null;
					delay += Time.deltaTime;
				}
			}

			this.ActionsPanel.SetActive(false);
		} finally {
			//cleanup
			renderer.materials = orgMaterials;
			slimer.relativeMovementConstraint = orgSlimeMoveConstraint;
			slimer.isFixedDuringSwipe = orgIsFixedDuringSwipe;
			slimer.physicsSpeed = orgPhysicsSpeed;
			slimer.refractionLevel = orgRefractionLevel;
			slimer.velocityDecay = orgVelocityDecay;
			slimer.ambientLightColor = orgAmbientLight;
			slimer.tightnessFactor = orgTightnessFactor;
			slimer.fingerPressStrength = orgFingerPressStrength;
			if(slimer.audioSlimeMove != orgAudioSlimeMove) {
				slimer.audioSlimeMove.Stop();
				slimer.audioSlimeMove = orgAudioSlimeMove;
			}
			slimer.audioSlimeMove.pitch = orgPitch;
			slimer.audioSlimeStop.clip = orgAudioSlimeMoveStopClip;
			slimer.audioSlimeStart.clip = orgAudioSlimeMoveStartClip;
			slimer.ResetAudioStart();
			slimer.ResetAudioStop();
			transform.position = pos1;
			slimer.DirectionalLight.transform.rotation = orgLightRotation;
			slimer.DirectionalLight.intensity = orgLightIntensity;
			defaultMat.SetFloat("_BumpScale", orgBumpScale);
			InitStirPanel(false);

			slimer.DisableFingers();

			// The "__greenscreen" proto leads into photo selection instead of color selection.
			// Either way the state changes only if the run is still active.
			if(cep.name != "__greenscreen") {
				if(this.IsActive) {
					this.SetState(State.ColorSelect);
					this.CreateColorPanel.SetActive(true);
					this.StartCoroutine(ScrollToElement());
				}
			} else {
				if(this.IsActive) {
					this.OnCreateGreenscreen();
				}
			}
		}
	}

	/// <summary>
	/// Ingredient or color particles follow the finger. They snap to it when emission starts, then
	/// move 30% of the way toward it each frame, and stop when the finger lifts. A null system is
	/// ignored.
	/// </summary>
	public static void UpdateParticles(ParticleSystem pts) {
		if(pts == null) {
			return;
		}

		Slimer slimer = Slimer.Instance;
		if(slimer.IsFingerActive) {
			if(!pts.isEmitting) {
				pts.transform.SetPosXY(slimer.LatestFingerPos);
				pts.Play();
			} else {
				pts.transform.SetPosXY(Vector3.Lerp(pts.transform.position, slimer.LatestFingerPos, 0.3f));
			}
		} else {
			if(pts.isEmitting) {
				pts.Stop();
			}
		}
	}

	//greenscreen
	private void OnCreateGreenscreen() {
		// The onboarding panel appears only the first time. OnGreenscreenLoad sets the pref, so
		// later runs open the picker directly.
		if(PlayerPrefs.GetInt("GreenScreen", 0) == 0) {
			GreenScreenOnboardPanel.SetActive(true);
		}else {
			OnGreenscreenLoad();
		}
	}


	public void OnGreenscreenLoad() {
		PlayerPrefs.SetInt("GreenScreen", 1);
		SetState(State.GreenSelect);
		GreenScreenOnboardPanel.SetActive(false);

		// Mobile builds use the native gallery. Other platforms use a file dialog. Only images are
		// requested, not video.
		if(Application.isMobilePlatform) {
			LoadMobileImage(false);
		} else {
			LoadDebugImage(false);
		}
	}

	public void OnGreenscreenCancel() {
		// Closes the onboarding prompt and hands control back to Slimer.OnCreateStart.
		GreenScreenOnboardPanel.SetActive(false);
		slimer.OnCreateStart();
	}

	private void LoadMobileImage(bool isVideo) {
		NativeGalleryController ngc = NativeGalleryController.instance;
		if(ngc == null) {
			return;
		}

		ngc.isVideoAllowed = isVideo;

		NativeGalleryController.OpenGallery(
				delegate (Texture2D tex, WWW videoWWW, ExifOrientation orientation) {
					// No texture (the picker closed without a pick) ends the creation.
					SetGreenscreen(tex);
					return;
				});
	}

	private void LoadDebugImage(bool isVideo) {
		string imagePath = DebugFileDialog.OpenDialog(isVideo ? DebugFileDialog.OpenDialogType.Video : DebugFileDialog.OpenDialogType.Image);
		// An empty path means the dialog was closed, and the null texture cancels the run.
		if(imagePath == string.Empty) {
			SetGreenscreen(null);
			return;
		}

		WWW www = new WWW("file://" + imagePath);
		WWWUtil.Wait(www,
				delegate (WWW w, bool www_ok) {
					Debug.Log("Finished loading: " + w.url + ", size=" + w.bytesDownloaded + ", ok=" + www_ok);
					if(www_ok) {
						if(w.texture != null) {
							SetGreenscreen(www.texture);
						} else {
							SetGreenscreen(null);
						}
					} else {
						SetGreenscreen(null);
					}
				});
	}

	private void SetGreenscreen(Texture2D texture) {

		// No picture cancels the whole creation through OnCreateCancelConfirm.
		if(texture == null) {
			OnCreateCancelConfirm();
			return;
		}

		MeshRenderer rend = GetComponent<MeshRenderer>();


		// The picture is cropped and scaled to the slime texture's size, so its pixel array lines
		// up index for index with slimer.reusablePixels and defaultHSVs.
		texture = TextureScaler.CropAndScale(texture, rend.material.mainTexture.width, rend.material.mainTexture.height);
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.name = "__user";

		Color[] reusablePixes = slimer.reusablePixels;
		Color[] texPixels = texture.GetPixels();
		float[][] defaultHSVs = slimer.defaultHSVs;
		float defaultTextureHue = slimer.defaultTextureHue;
		for(int ii = 0; ii < texPixels.Length; ii++) {
			float hue, sat, val;
			Color.RGBToHSV(texPixels[ii], out hue, out sat, out val);
			hue = (defaultHSVs[ii][0] - defaultTextureHue + hue) % 1;
			// Each pixel becomes the average of the slime's own pixel and the picture pixel, alpha
			// included. For example, (0.2, 0.4, 0.6) and (1, 0, 0) give (0.6, 0.2, 0.3).
			texPixels[ii] = (reusablePixes[ii] + 1f * texPixels[ii]) / 2f;
		}
		texture.SetPixels(texPixels);
		texture.Apply();
		rend.material.mainTexture = texture;
		// Opens the decoration panel directly, skipping the color stage. The state stays
		// GreenSelect.
		CreateChildrenPanel.SetActive(true);
	}

	//color == 
	public void OnCreateColor(CreateElement ce) {
		OnCreateColor(elementsToButtons[ce]);
		ExpandedSelectionHideFinalize();
	}

	public void OnCreateColor(CreateElementButton button) {
		// The ad request and the recipe color are both set before the lock checks, so they also
		// happen for a rejected tap.
		MIVEDEX.AdManager.Instance.OpenAd("game_fail");

		this.recipeData.color = button.Color.name;

		if(!HandleElementClick(button)) {
			return;
		}

		// "None" keeps the current slime color and skips the color stir.
		if(button.Color.name == "None") {
			StartCoroutine(CreateColorNoneCR());
		}else {
			createColor = button.Color.color;
			SetState(State.ColorStir);
			// The base 10 seconds are scaled by the remote factor and split into two stir halves
			// inside the coroutine.
			this.StartCoroutine(CreateColorWithAnimation(this.createColor, 10*StirDurationFactor)); // 10 secs
		}
	}

	private IEnumerator CreateColorNoneCR() {
		this.CreateColorPanel.SetActive(false);
		// Takes the slime's current override color as the chosen color and moves straight to
		// ChildrenSelect. The half-second wait after that has no further effect here.
		createColor = slimer.textureOverrideColor;
		SetState(State.ChildrenSelect);
		float endTime = Time.time + 0.5f;
		while(Time.time < endTime) {
			if(!IsActive || GameUtils.isEditorLeftShift) {
				break;
			}
			yield return null;
		}
	}

	/// <summary>
	/// Runs three phases. First, a colored spot drops in and shrinks for about one second. Second,
	/// a finger-driven stir tightens and strengthens the spot. Third, the new colors are applied
	/// and the spot fades out. The finally block restores the physics settings and particles.
	/// </summary>
	private IEnumerator CreateColorWithAnimation(Color newColor, float duration) {
		float rmc = slimer.relativeMovementConstraint;
		float ps = slimer.physicsSpeed;
		bool ifds = slimer.isFixedDuringSwipe;
		// Store stuff for cleanup
		ParticleSystem pts = this.colorParticles;
		try {
			this.CreateColorPanel.SetActive(false);
			Renderer rend = GetComponent<Renderer>();
			Texture2D tx = (Texture2D) rend.material.mainTexture;
			// ChangeSlimeColor writes the new colors into the texture. They are read back, and the
			// old pixels are restored right away, so the slime keeps its old look until the first
			// stir half ends and pixelsAfter is written.
			Color[] pixelsBefore = tx.GetPixels();
			this.slimer.ChangeSlimeColor(newColor);
			Color[] pixelsAfter = tx.GetPixels();
			tx.SetPixels(pixelsBefore);
			tx.Apply();
			if(this.IsActive) {
				yield return null;
			}

			if(rend.materials.Length > 1) {
				Debug.LogWarning("Expected material count is 1");
				yield break;
			}

			// Adds the spot material in a new last slot. The loop leaves ii at that index.
			Material[] newm = new Material[rend.materials.Length+1];
			int ii=0;
			for(; ii < rend.materials.Length; ii++) {
				newm[ii] = rend.materials[ii];
			}
			slimer.relativeMovementConstraint = 0.06f;
			slimer.isFixedDuringSwipe = false;
			slimer.physicsSpeed = Mathf.Max(ps,0.38f);

			float MAX_ALPHA = 0.6f;
			Material colormat = Instantiate(Resources.Load<Material>("Materials/Spot"));
			float[] newHSV = GameUtils.GetColorHSV(newColor);
			// The spot is more saturated and has stretched brightness. For example, s = 0.5
			// becomes 0.85, and v = 0.6 becomes (0.6 − 0.2) × 2 = 0.8.
			Color spotColor = Color.HSVToRGB(newHSV[0], newHSV[1]*1.7f, (newHSV[2]-0.2f)*2);
			colormat.color = spotColor;
			colormat.SetFloat("_AlphaFactor", MAX_ALPHA);
			newm[ii] = colormat;

			rend.materials = newm;
			pts.gameObject.SetActive(true);
			ParticleSystem.MainModule main = pts.main;
			Color c = spotColor;
			c.a = 0.4f;
			main.startColor = c;
			pts.Stop();
			float PART_DURATION = duration/2f;
			float timeLapse = 0;
			// Pushes the centre vertex and plays the drip sound at the slime's position as the
			// spot lands.
			slimer.vecData[slimer.vi(slimer.xmid, slimer.ymid)].velocity += new Vector3(0, 0, 0.2f);
			GameUtils.SetWorldPosVals(slimer.audioDrip.transform, transform.position.x, transform.position.y);
			slimer.audioDrip.Play();
			while(timeLapse < 1f) {
				if(!this.IsActive) {
					break;
				}
				// update scale
				float macroScale = Mathf.Lerp(20f, 4f, Mathf.Pow(timeLapse / 1f, 0.04f));
				colormat.mainTextureScale = new Vector2(macroScale, macroScale);
				float shift = (1-macroScale)*0.5f;
				colormat.mainTextureOffset = new Vector2(shift, shift);
				UpdateParticles(pts);
				yield return null;
				timeLapse += Time.deltaTime;
				if(GameUtils.isEditorLeftShift) {
					timeLapse += 5;
				}
			}
			InitStirPanel(true, "TextColor");
			StirSlider.Reset();
			FingerPanel.Instance.StirSample(3);
			float total = 0;
			timeLapse = 0;
			// Without a finger, this half advances at 5% speed. With a 10-second duration (5 s per
			// half), one idle second adds only 0.05 s.
			while(timeLapse < PART_DURATION) {
				if(!this.IsActive) {
					break;
				}
				if(slimer.IsFingerActive) {
					total += Time.deltaTime;
					timeLapse += Time.deltaTime;
				} else {
					total += Time.deltaTime*0.05f;
					timeLapse += Time.deltaTime*0.05f;
				}
				if(GameUtils.isEditorLeftShift) {
					timeLapse += 5;
				}
				float specificVal = timeLapse / PART_DURATION;
				float microScale = Mathf.Lerp(4f, 0.6f, GameUtils.EaseSigmoid(specificVal, 3, -1f));
				colormat.mainTextureScale = new Vector2(microScale, microScale);
				float microShift = (1-microScale)*0.5f;
				colormat.mainTextureOffset = new Vector2(microShift, microShift);
				// Spot opacity stays at 0.6 until 75% of this half, then rises to 0.95 by its end.
				// With a 5-second half, that rise runs from 3.75 s to 5 s.
				float blendVal = Mathf.Clamp01(((timeLapse -PART_DURATION*0.75f)/ (PART_DURATION*0.25f)));
				colormat.SetFloat("_AlphaFactor", Mathf.Lerp(MAX_ALPHA, 0.95f, blendVal));
				UpdateParticles(pts);
				// total counts both stir halves against the full duration, so each half fills
				// about half the slider. The drop phase before them is not counted.
				StirSlider.Set(total / duration);
				yield return null;
			}
			tx.SetPixels(pixelsAfter);
			tx.Apply();
			pts.Stop();
			timeLapse = 0;
			// In this half, progress comes only from finger time. There is no slow idle advance.
			while(timeLapse < PART_DURATION) {
				if(!this.IsActive) {
					break;
				}
				if(slimer.IsFingerActive) {
					total += Time.deltaTime;
					timeLapse += Time.deltaTime;
				}
				if(GameUtils.isEditorLeftShift) {
					timeLapse += 5;
				}
				float blendVal = (timeLapse / PART_DURATION);
				float alphaVal = Mathf.Lerp(0.95f, 0f, GameUtils.EaseSigmoid(blendVal, 8f, 0.3f));
				colormat.SetFloat("_AlphaFactor", alphaVal);
				StirSlider.Set(total / duration);
				yield return null;
			}
			// Removes the spot by copying back every material except the last slot.
			newm = new Material[rend.materials.Length-1];
			ii=0;
			for(; ii < newm.Length; ii++) {
				newm[ii] = rend.materials[ii];
			}
			rend.materials = newm;
			FingerPanel.Instance.Hide();
			if(this.IsActive) {
				StirSlider.Finish();
			}
			float delay = 0;
			while(delay < SLIDER_DELAY) {
				if(!this.IsActive || GameUtils.isEditorLeftShift) {
					break;
				}
				yield return null;
				delay += Time.deltaTime;
			}
		} finally {
			// cleanup the jazz
			pts.Stop();
			pts.gameObject.SetActive(false);
			slimer.relativeMovementConstraint = rmc;
			slimer.isFixedDuringSwipe = ifds;
			slimer.physicsSpeed = ps;
			InitStirPanel(false);
			// Moves on to decoration selection only if the run is still active. The physics values
			// are restored in either case.
			if(this.IsActive) {
				this.SetState(State.ChildrenSelect);
			}
			slimer.DisableFingers();
		}
	}

	/// <summary>
	/// Moves physics speed 40% of the way toward the decoration's value, clamped between 60% of the
	/// current speed and the current speed, so it can only slow down. Current 1 with a decoration
	/// at 0.2 gives 0.68. A decoration at 2 would give 1.4, which is clamped to 1.
	/// </summary>
	internal static void ChangePhysicsSpeedByChild(Slimer slimer, SlimeData decoData) {
		slimer.physicsSpeed = Mathf.Clamp(
				Mathf.Lerp(slimer.physicsSpeed, decoData.physicsSpeed, 0.4f), 
				slimer.physicsSpeed * 0.6f, 
				slimer.physicsSpeed);
	}

	/// <summary>
	/// Returns whether the tapped element may be used. In every economics mode except Gacha, it
	/// checks quest locks, then timed locks, then purchase, and the quest and purchase checks open
	/// their panel on failure. A timed element that passes has its first use recorded. Gacha mode
	/// skips all checks. Any accepted element has its "new" badge cleared for good.
	/// </summary>
	private bool HandleElementClick(CreateElementButton button) {
		CreateElement ce = button.createElement;
		if(Economics.EconomicsMode != Economics.Mode.Gacha) {
			if(ce.IsLockedByQuest) {
				ShowQuestLock(ce, ce.Type == CreateElement.ElemType.proto);
				return false;
			}
			if(ce.lockMinutes > 0 && !GetUnavailableElement(ce)) {
				return false;
			}
			if(!ce.IsPurchased) {
				ShowPurchaseLock(ce);
				return false;
			}
			if(ce.lockMinutes > 0) {
				SetUnavailableElement(ce);
			}
		}
		NewElementHide(button);
		return true;
	}

	//children
	public void OnCreateChildren(CreateElement ce) {
		// Grid path for decorations. It runs the button handler and closes the grid instantly.
		OnCreateChildren(elementsToButtons[ce]);
		ExpandedSelectionHideFinalize();
	}

	public void OnCreateChildren(CreateElementButton button) {
		MIVEDEX.AdManager.Instance.OpenAd("extra_fail");

		// The selected decoration is stored before the lock checks, so a rejected tap still
		// replaces it.
		this.selectedDecoElement = button.Deco;
		if(!HandleElementClick(button)) {
			return;
		}

		GameObject panel = GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenColorPanel");
		StartCoroutine(ScrollToElement());

		// reset child color data
		this.selectedDecoColor = null;

		this.createChild = this.selectedDecoElement.name;
		// A decoration labelled "None" means no child. The color step and stir are skipped, and
		// OnCreateChildColorDone runs with an empty name.
		if(this.selectedDecoElement.buttonLabel == "None") {
			this.createChild = string.Empty;
		}
		this.createChildOverrideSound = this.selectedDecoElement.childOverrideSound;
		if(this.createChild == string.Empty) {
			OnCreateChildColorDone();
			return;
		}

		// load the child slime data temporarily
		SlimeStorage.GetSlimeData(this.createChild).ApplyChildrenTemp(this.slimer);
		if(this.slimer.CurDeco.childMaterials == null || this.slimer.CurDeco.childMaterials.Length == 0) {
			// if the child slime doesn't have a personal material then skip the color panel
			OnCreateChildColorDone();
			return;
		}
		GameUtils.FindDeepChild(panel, "ChildColorScollRect").SetActive(!this.selectedDecoElement.childSingleColor);
		GameUtils.FindDeepChild(panel, "TitleChoose").SetActive(!this.selectedDecoElement.childSingleColor);
		GameUtils.FindDeepChild(panel, "TitleNoChoose").SetActive(this.selectedDecoElement.childSingleColor);

		// create the scroll list of preview options
		GameObject preview = GameUtils.FindDeepChild(panel, "Preview");
		CreateElementButton defaultDecoColorButton = GameUtils.FindDeepChild(panel, "CreateDecoColorButton-Default").GetComponent<CreateElementButton>();
		// Fills up to three preview color slots from the child materials. Missing slots get a
		// clear color and no texture, which hides their preview images. Auto-color decorations
		// show white.
		for(int ii = 0; ii < 3; ii++) {
			Color defaultColor = Color.clear;
			Texture defaultTex = null;
			if(this.slimer.CurDeco.childMaterials.Length > ii) {
				Material defaultMaterial = this.slimer.CurDeco.childMaterials[ii];
				defaultColor = defaultMaterial.color;
				defaultTex = defaultMaterial.mainTexture;
				defaultColor.a = 1;
				if(this.selectedDecoElement.childAutoColor) {
					defaultColor = Color.white;
				}
			}
			defaultDecoColorButton.DecoColor.colors[ii] = defaultColor;
			Color c = defaultColor;
			// Preview images start transparent so ChangeChildColorGrad can fade them in to the
			// chosen colors.
			c.a = 0;
			foreach(Transform tran in GameUtils.FindDeepChildren(preview.transform, "D" + ii)) {
				if(tran.childCount > 0) {
					// Preview scale follows the child scale. A childScale of 3.3 gives t = 0.5 and
					// a scale of 0.6875. Lerp clamps t, so 0.8 or below gives 0.375 and 5.8 or
					// above gives 1.
					tran.localScale = Vector3.one * Mathf.Lerp(0.375f, 1f, (slimer.CurDeco.childScale - 0.8f) / 5);
				}
				RawImage raw = tran.GetComponent<RawImage>();
				raw.texture = defaultTex;
				raw.color = c;
				raw.gameObject.SetActive(defaultTex != null);
			}
		}

		// populate the recipe to save
		this.recipeDecoName = this.createChild;
		this.recipeDecoColor = defaultDecoColorButton.DecoColor.name;
		this.recipeDecoColorReal = defaultDecoColorButton.DecoColor.Hex;

		// set the defaults
		defaultDecoColorButton.SetDecoColorData(defaultDecoColorButton.DecoColor, string.Empty);
		// display the panel
		panel.SetActive(true);
		// Selects the default color as if tapped. This also goes through HandleElementClick and
		// updates the recipe color fields.
		OnChangeChildColor(defaultDecoColorButton);
	}

	public void OnCancelChildColor() {
		// Removes the most recent decoData entry. An empty list is left alone.
		if(this.slimer.decoData.Count > 0) {
			this.slimer.decoData.RemoveAt(this.slimer.decoData.Count - 1);
		}
	}

	public void OnChangeChildColor(CreateElementButton colorButton) {
		if(!HandleElementClick(colorButton)) {
			return;
		}

		GameObject panel = GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenColorPanel");
		panel.GetComponent<AudioSource>().Play();

		// Only the tapped sibling shows its "Selector" child, so exactly one color looks selected.
		foreach(Transform tran in colorButton.transform.parent) {
			tran.Find("Selector").gameObject.SetActive(tran.gameObject == colorButton.gameObject);
		}

		selectedDecoColor = colorButton.DecoColor;
		StartCoroutine(ChangeChildColorGrad(selectedDecoColor));

		this.recipeDecoColor = this.selectedDecoColor.name;
		this.recipeDecoColorReal = this.selectedDecoColor.Hex;
	}

	/// <summary>
	/// Blends each D0–D2 preview image toward the chosen colors over 0.5 seconds. The factor is the
	/// square of the elapsed fraction, so the change speeds up. At 0.25 s the factor is 0.25.
	/// Color.Lerp clamps, so the last frame lands on the target.
	/// </summary>
	private IEnumerator ChangeChildColorGrad(CreateElementDecoColor decoColor) {
		GameObject panel = GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenColorPanel");
		GameObject preview = GameUtils.FindDeepChild(panel, "Preview");
		List<Transform>[] elemLists = new List<Transform>[3];
		for(int ii = 0; ii < 3; ii++) {
			elemLists[ii] = GameUtils.FindDeepChildren(preview.transform, "D" + ii);
		}

		float startTime = Time.time;
		float duration = 0.5f;
		do {
			yield return null;
			float per = Mathf.Pow((Time.time - startTime) / duration, 2);
			for(int ii = 0; ii < 3; ii++) {
				foreach(Transform childTran in elemLists[ii]) {
					childTran.GetComponent<RawImage>().color = Color.Lerp(childTran.GetComponent<RawImage>().color, decoColor.colors[ii], per);
				}
			}
		} while(Time.time - startTime < duration);
	}

	public void OnCreateChildColorDone() {
		// Entering ChildrenStir first stops this path from being reached again from
		// ChildrenSelect.
		this.SetState(State.ChildrenStir);
		// apply the color over the base color only if it's not default
		bool autoColor = false;
		if(this.selectedDecoColor != null) {
			// An auto-color decoration with the default color gets its tint from the main slime
			// later. Any other non-default color is copied onto up to three child materials,
			// keeping each material's own alpha.
			autoColor = this.selectedDecoElement.childAutoColor && this.selectedDecoColor.defaultColor;
			if(!this.selectedDecoColor.defaultColor && this.slimer.CurDeco.childMaterials != null) {
				for(int ii = 0; ii < 3; ii++) {
					if(this.slimer.CurDeco.childMaterials.Length <= ii) {
						break;
					}
					Color color = this.selectedDecoColor.colors[ii];
					color.a = this.slimer.CurDeco.childMaterials[ii].color.a;
					this.slimer.CurDeco.childMaterials[ii].color = color;
				}
			}
		}
		// The frame count (300 × factor) sets how many creation steps the slime's generator is
		// stepped through.
		StartCoroutine(CreateChildObjectsWithAnimation(createChild, (int)(300*StirDurationFactor), autoColor, createChildOverrideSound));
	}

	private IEnumerator CreateChildObjectsWithAnimation(string childname, int frames, bool autoColor, bool overrideSound) {
		CreateChildrenPanel.SetActive(false);
		GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenColorPanel").SetActive(false);

		// wait a frame for the child slime to be updated
		if(childname != string.Empty) {
			yield return null;
			this.recipeData.decos.Add(recipeDecoName);
			this.recipeData.decoColors.Add(recipeDecoColor);
			this.recipeData.decoColorsReal.Add(recipeDecoColorReal);
			SlimeData beginChildData = SlimeStorage.GetSlimeData(childname);
			if(autoColor) {
				beginChildData.ApplyChildrenTemp(this.slimer);
			}
			if(beginChildData.ChildCount > 0) {
				if(overrideSound) {
					beginChildData.ApplyAudio(this.slimer);
				}
				ChangePhysicsSpeedByChild(slimer, beginChildData);
			}

			InitStirPanel(true, "TextChildren");
			StirSlider.Reset();
			FingerPanel.Instance.StirSample(3);
		}

		// One random factor between 0.8 and 1.2 multiplies the move, start and stop pitches, so
		// each decoration sounds a little different.
		float rndVal = UnityEngine.Random.Range(0.8f, 1.2f);
		slimer.audioSlimeMove.pitch *= rndVal;
		slimer.audioSlimeStart.pitch *= rndVal;
		slimer.audioSlimeStop.pitch *= rndVal;

		//  animate the genration of the children
		float orgMoveConstraint = slimer.relativeMovementConstraint;
		bool orgIsFixedDuringSwipe = slimer.isFixedDuringSwipe;
		float orgPhysicsSpeed = slimer.physicsSpeed;
		float orgFingerPressStrength = slimer.fingerPressStrength;

		try {
			// Rotates the child hues so the first material takes the main slime's hue while the
			// others keep their offset from it. Hues 0.1 and 0.3 with a main hue of 0.6 become 0.6
			// and 0.8. Saturation and value shift by 2m − 1: a child saturation of 0.5 with a main
			// saturation of 0.7 gives 0.9.
			if(autoColor) {
				float mainHue = 0f;
				float[] mainHSV = GameUtils.GetColorHSV(slimer.textureOverrideColor);
				Debug.Log(">>>>>>> new H: " + mainHSV[0] + ", S: " + mainHSV[1] + ", V: " + mainHSV[2]);
				for(int ii = 0; ii < slimer.CurDeco.childMaterials.Length; ii++) {
					Material orgMat = slimer.CurDeco.childMaterials[ii];
					float[] childHSV = GameUtils.GetColorHSV(orgMat.color);
					if(ii == 0) {
						mainHue = childHSV[0];
					}
					Debug.Log(">>>>>>> child H before: " + childHSV[0] + ", S: " + childHSV[1] + ", V: " + childHSV[2]);
					childHSV[0] = Mathf.Repeat((childHSV[0] - mainHue) + mainHSV[0], 1f);
					childHSV[1] = Mathf.Clamp01(childHSV[1] + mainHSV[1] * 2 - 1);
					childHSV[2] = Mathf.Clamp01(childHSV[2] + mainHSV[2] * 2 - 1);
					Debug.Log(">>>>>>> child H after : " + childHSV[0] + ", S: " + childHSV[1] + ", V: " + childHSV[2]);
					Color c = Color.HSVToRGB(childHSV[0], childHSV[1], childHSV[2]);
					c.a = orgMat.color.a;
					orgMat.color = c;
				}
			}
			slimer.relativeMovementConstraint = 0.01f;
			slimer.fingerPressStrength = 0;
			slimer.physicsSpeed = Mathf.Max(orgPhysicsSpeed, 0.38f);
			slimer.isFixedDuringSwipe = false;
			// A generator from Slimer that is stepped by hand. Each MoveNext advances child
			// creation by one step, and a false return means creation is done.
			IEnumerator createEnum = slimer.CreateChildObjects(frames, true);
			float lastAudioTime = 0;
			int curChildCount = 0;

			while(slimer.CurDeco != null && slimer.CurDeco.childCount != 0) {
				// While no finger is active, this loop looks for a finger pressing on the slime.
				// When one is found, it registers that finger and jumps frames/40 + 1 steps ahead:
				// with 300 frames that is 8 steps.
				while(!slimer.IsFingerActive && !GameUtils.isEditorLeftShift && IsActive) {
					bool touching = false;
					foreach(LeanFinger finger in LeanTouch.Fingers) {
						if(finger.Down && Slimer.IsTouchingSlime(finger)) {
							touching = true;
							slimer.SetLatestFinger(finger);
							break;
						}
					}

					if(touching) {
						for(int ii = 0; ii <= frames/40; ii++) {
							if(!IsActive) {
								break;
							}
							createEnum.MoveNext();
						}
						break;
					}
					yield return null;
				}

				if(!createEnum.MoveNext()) {
					break;
				}

				// When a new child appears, it gets a small upward push. A drip sound plays at its
				// position no more than once every 1.2 seconds, with a random pitch.
				if(slimer.CurChildren != null && slimer.CurChildren.Count > curChildCount) {
					ChildSlime curChild = slimer.CurChildren[slimer.CurChildren.Count - 1];
					if(!slimer.audioDrip.isPlaying && Time.time - lastAudioTime > 1.2f) {
						Vector3 pos = curChild.go.transform.position;
						GameUtils.SetWorldPosVals(slimer.audioDrip.transform, pos.x, pos.y, null);
						slimer.audioDrip.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
						slimer.audioDrip.Play();
						lastAudioTime = Time.time;
					}
					slimer.vecData[curChild.v].velocity += new Vector3(0, 0, 0.2f);
					curChildCount = slimer.CurChildren.Count;
				}
				if(slimer.CurChildren == null || slimer.ChildObjectCount == 0) {
					FingerPanel.Instance.StirSample(3);
				} else {
					// The slider shows the children made so far over the total child count.
					StirSlider.Set(slimer.CurChildren.Count / (float) slimer.ChildObjectCount);
				}
				if(!GameUtils.isEditorLeftShift && IsActive) {
					yield return null;
				}
			}
			FingerPanel.Instance.Hide();
			// The finished slider and its pause are shown only when this decoration actually made
			// children.
			if(slimer.CurDeco != null && slimer.CurDeco.childCount != 0 && IsActive) {
				StirSlider.Finish();
				for(float t = 0; t < SLIDER_DELAY; t += Time.deltaTime) {
					if(!IsActive || GameUtils.isEditorLeftShift) {
						break;
					}
					yield return null;
				}
			}
		} finally {
			slimer.relativeMovementConstraint = orgMoveConstraint;
			slimer.isFixedDuringSwipe = orgIsFixedDuringSwipe;
			slimer.physicsSpeed = orgPhysicsSpeed;
			slimer.fingerPressStrength = orgFingerPressStrength;
			InitStirPanel(false);
			if(this.IsActive) {
				// Allows two decoration rounds. Index 0 moves to 1 and returns to ChildrenSelect.
				// After the second round, or when there is no decoration, a 256-pixel icon is
				// rendered and the flow moves to canister or label selection.
				if(slimer.CurDeco != null && slimer.currentDecoIndex < 1) {
					slimer.currentDecoIndex++;
					this.SetState(State.ChildrenSelect);
				} else {
					this.slimeIcon = slimer.RenderSlimeIcon(256);
					if(DEBUG_CANISTER_SELECT) {
						this.ShowCanisterSelect();
					}else {
						this.ShowLabelSelection();
					}
				}
			}
			slimer.DisableFingers();
		}
	}

	protected void ShowCanisterSelect() {
		// Every canister preview shows the icon rendered at the end of the decoration stage.
		CreateCanisterPanel.SetActive(true);
		foreach(Canister canister in CreateCanisterPanel.GetComponentsInChildren<Canister>()) {
			canister.texture = slimeIcon;
		}

		this.SetState(State.CanisterSelect);
	}

	public void OnCanisterSelected(CanisterHolder canisterHolder) {
		// Stores the chosen canister on the slime before moving on to label entry.
		slimer.canisterID = canisterHolder.CanisterID;
		CreateCanisterPanel.SetActive(false);
		this.ShowLabelSelection();
	}

	public void ShowLabelSelection() {
		// The label screen previews the icon in the selected canister and switches the view to
		// full screen.
		GameUtils.FindDeepChild(this.MainPanel, "CreateLabelCanisterHolder").GetComponent<CanisterHolder>().Set(slimeIcon, string.Empty, slimer.canisterID);
		slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
		this.SetState(State.LabelSelect);
		this.CreateLabelPanel.SetActive(true);
		Debug.Log("displayLabel");
		this.slimer.displayLabel = string.Empty;

		// During onboarding, a fixed label is typed in and both label handlers run, so the OK
		// button and the display text are ready without input.
		if(Slimer.Instance.GetOnboardState() <= Slimer.OnboardState.GreenScreen) {
			string temp = "首次";
			GameUtils.FindDeepChild(this.MainPanel, "LabelInput").GetComponent<InputField>().text = temp;
			OnChangeLabelText(temp);
			OnChangeCreateLabel(temp);
		}
	}

	public void OnChangeLabelText(string label) {
		GameUtils.FindDeepChild(this.MainPanel, "DisplayText").GetComponent<Text>().text = string.Empty;
		// OK shows only when the trimmed label has text, and Skip only when it is empty. The shown
		// display text is cleared until OnChangeCreateLabel accepts a label.
		GameUtils.FindDeepChild(this.CreateLabelPanel, "CreateLabelOkButton").SetActive(!string.IsNullOrEmpty(label.Trim()));
		GameUtils.FindDeepChild(this.CreateLabelPanel, "CreateLabelSkipButton").SetActive(string.IsNullOrEmpty(label.Trim()));
	}

	public void OnChangeCreateLabel(string label) {
		Debug.Log("OnChangeCreateLabel:" + label);
		// A label that fails the word filter shows a hint and leaves displayLabel unchanged. An
		// accepted label is trimmed, stored, and shown in visual order through
		// NBidi.LogicalToVisual so right-to-left text displays correctly.
		if(!ForbiddenWords.isForbidden(label, true)) {
			Debug.Log("合格");
			label = label.Trim();
			this.slimer.displayLabel = label;
			Debug.LogError("displayLabel");
			GameUtils.FindDeepChild(this.MainPanel, "DisplayText").GetComponent<Text>().text = NBidi.NBidi.LogicalToVisual(label);
		} else {
			Debug.Log("不合格");
			HintPanel.Instance.Show("名字不合格");
		}
	}

	public void OnCreateLabelComplete() {
		MIVEDEX.AdManager.Instance.OpenAd("sign_game");

		GameUtils.FindDeepChild(this.MainPanel, "CreateLabelPanel").SetActive(false);
		GameUtils.FindDeepChild(this.MainPanel, "CreateDonePanel").SetActive(true);
		GameUtils.FindDeepChild(this.MainPanel, "CreateDonePanel").SetActive(true);
		// During onboarding, the finger hint points at the done button.
		if(Slimer.Instance.GetOnboardState() <= Slimer.OnboardState.GreenScreen) {
			FingerPanel.Instance.Point(GameUtils.FindDeepChild(this.MainPanel, "CreateDoneButton"), 3, true);
		}
		// create the slime icon
		GameUtils.FindDeepChild(this.MainPanel, "CreateDoneCanisterHolder").GetComponent<CanisterHolder>().Set(
				slimeIcon,
				slimer.displayLabel.Trim(),
				slimer.canisterID
				).Play(Canister.AnimType.PopAndBurst);

		Economics.Instance.InfoPanelShow(true, false, false, true);

		// Awards the creation credits, then flies coins from the canister toward the counter for
		// the CreditsCreate amount.
		Economics.Instance.CreateCreditAward();
		CoinCollector.Instance.Fly(GameUtils.FindDeepChild(this.MainPanel, "CreateDoneCanisterHolder"), Economics.Instance.CreditsCreate);
	}

	public void OnCreateCancel() {
		FingerPanel.Instance.Hide();
		// Only opens the confirmation dialog. Nothing is torn down until OnCreateCancelConfirm.
		GameUtils.FindDeepChild(this.MainPanel, "CreateCancelPanel").SetActive(true);
	}

	public void OnCreateCancelConfirm() {
		MIVEDEX.AdManager.Instance.OpenAd("game_out");

		// StartCoroutine runs CreateFinalizeCR at once up to its first yield, so its analytics
		// still record the stage being cancelled. Setting Inactive afterwards makes the running
		// stage coroutines stop at their next IsActive check.
		this.CreateFinalize(ReverseState);
		this.SetState(State.Inactive);
	}

	public void ReverseState() {
		slimer.RevertToPreviousState();
	}

	public bool OnCreateFinalize() {
		// Returns false when no run is active, so Slimer knows there was nothing to end.
		if(!this.IsActive) {
			return false;
		}

		this.CreateFinalize();
		this.SetState(State.Inactive);
		return true;
	}

	public void OnCreateDone() {
		MIVEDEX.TJ.Inst.Self_ownSlime();

		// Setting Inactive first lets any running stage coroutine exit. The recipe is then handed
		// to the slime and saved before the creator UI closes.
		this.SetState(State.Inactive);
		this.slimer.recipeData = this.recipeData;

		this.slimer.InitSlimeAndSave(true, true, false, string.Empty);
		this.MainPanel.SetActive(false);
		this.slimer.Bowl.SetActive(false);
		// Analytics record at most the first two decorations and their colors. Missing ones are
		// sent as empty strings.
		Slimer.AnalyticsEvent(CREATE_DONE_KEY, new Dictionary<string, object>() {
			{ "proto", recipeData.proto },
			{ "color", recipeData.color },
			{ "deco", recipeData.decos.Count < 1 ? string.Empty : recipeData.decos[0] },
			{ "decoColors", recipeData.decoColors.Count < 1 ? string.Empty : recipeData.decoColors[0] },
			{ "deco2", recipeData.decos.Count < 2 ? string.Empty : recipeData.decos[1] },
			{ "decoColors2", recipeData.decoColors.Count < 2 ? string.Empty : recipeData.decoColors[1] },
			{ "hasLabel", !string.IsNullOrEmpty(this.slimer.displayLabel) },
			{ "label", this.slimer.displayLabel }
		});
		this.slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
		this.slimer.OnChangeSlime(this.slimer.slimeName, "create", true);

		// get new credits for this success
		Economics.Instance.AddCredits(0, "other", true);
	}

	private void CreateFinalize(Action callback=null) {
		StartCoroutine(CreateFinalizeCR(callback));
	}

	/// <summary>
	/// Ends a run without saving it. It sends cancel analytics, credits nothing, and closes the
	/// creator UI. On the first app run it shows EmptyPanel and hides the slime for three frames
	/// before tearing down. The callback, such as reverting or opening the quest, runs last.
	/// </summary>
	private IEnumerator CreateFinalizeCR(Action callback=null) {
		Slimer.AnalyticsEvent("CreateCancel", new Dictionary<string, object>() {
			{ "state", state.ToString() },
			{ "proto", recipeData.proto },
			{ "color", recipeData.color },
			{ "deco", recipeData.decos.Count < 1 ? string.Empty : recipeData.decos[0] },
			{ "decoColors", recipeData.decoColors.Count < 1 ? string.Empty : recipeData.decoColors[0] },
			{ "deco2", recipeData.decos.Count < 2 ? string.Empty : recipeData.decos[1] },
			{ "decoColors2", recipeData.decoColors.Count < 2 ? string.Empty : recipeData.decoColors[1] },
			{ "hasLabel", !string.IsNullOrEmpty(this.slimer.displayLabel) }
		});

		Economics.Instance.AddCredits(0, "other", true);

		GreenScreenOnboardPanel.SetActive(false);
		this.transform.position = Vector3.zero;
		this.MainPanel.GetComponent<CanvasGroup>().interactable = false;
		if(this.slimer.GetAppState() == AppState.FirstRun) {
			GameUtils.DeepChild(this.MainPanel, "EmptyPanel").SetActive(true);
			this.slimer.DisableSlimeGraphics();
			yield return null;
			yield return null;
			yield return null;
		}

		this.SetState(State.Inactive);
		this.MainPanel.SetActive(false);
		this.slimer.Bowl.SetActive(false);
		this.slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);

		// Cancels the create ad flow for the run being ended.
		AdManager.Instance.Cancel(AdFlow.Create);

		if(callback != null) {
			callback.Invoke();
		}
	}

	private void NewElementHide(CreateElementButton button) {
		// The "NewElementOld." flag is saved per element name, so the badge stays hidden in later
		// runs.
		PlayerPrefs.SetInt("NewElementOld." + button.createElement.name, 1);
		GameObject badgeObj = GameUtils.FindDeepChild(button.gameObject, "NewBadge");
		if(badgeObj != null) {
			badgeObj.SetActive(false);
		}
	}

	private void NewElementsInit() {
		foreach(CreateElementButton btn in GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform)) {
			GameObject badgeObj = GameUtils.FindDeepChild(btn.gameObject, "NewBadge");
			if(badgeObj != null) {
				// && binds tighter than ||. A badge shows when (the element shows a banner until
				// used and is not quest-locked) or it was just unlocked by a quest, and in either
				// case only if the element has never been used.
				badgeObj.SetActive(
						(btn.createElement.showNewBannerUntilUsed && !btn.createElement.IsLockedByQuest
						|| btn.createElement.IsUnlockedByQuest)
						&& PlayerPrefs.GetInt("NewElementOld." + btn.createElement.name, 0) == 0);
			}
		}
	}

	private void InitStirPanel(bool isActive, string titleObjName = "") {
		GameObject panel = GameUtils.FindDeepChild(MainPanel, "StirSlimePanel");
		panel.SetActive(isActive);
		foreach(Transform tran in GameUtils.FindDeepChild(panel.transform, "Titles")) {
			// Activates only the title child whose name matches. The default empty name hides all
			// titles.
			tran.gameObject.SetActive(tran.name == titleObjName);
		}
	}

	protected void InitLockedByQuest() {
		foreach(CreateElementButton btn in GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform)) {
			GameObject lockedObj = GameUtils.FindDeepChild(btn.gameObject, "LockedByQuest");


			if(lockedObj != null) {
				// In modes up to Free, quest-locked buttons carry a lock overlay and are hidden
				// until at least two creations have been completed. Other modes only hide the
				// overlay.
				if(Economics.EconomicsMode <= Economics.Mode.Free) {
					lockedObj.SetActive(btn.createElement.IsLockedByQuest);
					btn.gameObject.SetActive(!btn.createElement.IsLockedByQuest || GetCompletedCreationCount() >= 2);
				} else {
					lockedObj.SetActive(false);
				}
			}
		}
	}

	protected void InitLockedByAlbum() {
		if(Economics.EconomicsMode == Economics.Mode.Gacha) {
			// In Gacha mode, elements still locked in the album are hidden, including buttons that
			// are currently inactive.
			foreach(CreateElementButton btn in MainPanel.GetComponentsInChildren<CreateElementButton>(true)) {
				btn.gameObject.SetActive(!btn.createElement.IsLockedInAlbum);
			}
		}
	}

	public int GetCompletedCreationCount() {
		// The number of completed creations is the number of logged CreateDone events.
		return Slimer.GetEventCount(CREATE_DONE_KEY);
	}

	private void InitPurchase(bool resetIndicators, string purchasedElementName = "") {
		foreach(CreateElementButton btn in GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform)) {
			CreateElement ce = btn.createElement;
			GameObject purchaseObj = GameUtils.DeepChild(btn.gameObject, "LockPurchase");
			GameObject purchaseFX = GameUtils.DeepChild(btn.gameObject, "PurchaseDoneFX");
			// resetIndicators clears any leftover purchase effect before the lock overlays are
			// updated.
			if(resetIndicators && purchaseFX != null) {
				purchaseFX.SetActive(false);
			}
			if(ce == null || purchaseObj == null) {
				continue;
			}

			// After a purchase, only the bought element's button plays the purchase effect.
			if(purchaseFX != null && purchasedElementName != string.Empty && ce.name == purchasedElementName) {
				purchaseFX.SetActive(true);
			}

			bool isLocked = !ce.IsPurchased;
			purchaseObj.SetActive(isLocked);
			if(isLocked) {
				// Unpurchased elements show their cost in the lock overlay.
				GameUtils.FindDeepChild(purchaseObj, "Value").GetComponent<Text>().text = Economics.FormatCredit(ce.cost);
			}
		}
	}

	private void InitCreateElementDatas(Transform elementParent, CreateElement.ElemType elemtype) {


		// Gacha mode has no timed locks.
		if(Economics.EconomicsMode == Economics.Mode.Gacha) return;
		int btnCount = 0;

		// In long-lock mode, all buttons except the last eight are unlocked. The first of those
		// eight gets 60 minutes, and each one after gets another whole day. With 11 children,
		// lockCount is 3: buttons 0–2 are free, 3 gets 60 minutes, 4 gets 1440, 5 gets 2880, and
		// so on up to 10 with 10080. btnCount counts every child, including ones without a button.
		int lockCount = elementParent.childCount - 8;
		foreach(Transform btnObjTran in elementParent) {
			GameObject badgeObj = GameUtils.FindDeepChild(btnObjTran.gameObject, "UnavailableBadge");
			if(badgeObj != null) {
				badgeObj.SetActive(false);
			}

			CreateElementButton btn = btnObjTran.GetComponent<CreateElementButton>();
			CreateElement ce = (btn == null) ? null : btn.createElement;

			if(ce != null ) {
				ce.isLongLock = false;
				if(slimer.IsLongLock) {
					if(btnCount < lockCount) {
						// These writes change the shared element data. Outside long-lock mode,
						// each element keeps its configured lockMinutes.
						ce.lockMinutes = 0;
					}
					else if (btnCount == lockCount) {
						ce.lockMinutes = 60;
						ce.isLongLock = true;
						// The notification debug flag shortens locks to 1 minute, then 2, 3 and so
						// on, for testing.
						if(NotifHelper.DEBUG_NOTIFICATION) {
							ce.lockMinutes = 1;
						}
					}
					else {
						ce.lockMinutes = 24 * 60 * (btnCount - lockCount);
						ce.isLongLock = true;
						if(NotifHelper.DEBUG_NOTIFICATION) {
							ce.lockMinutes = btnCount - lockCount + 1;
						}
					}
				}

				// Every element that still has a lock gets a record, which UpdateNewElementData
				// refreshes every frame.
				if(ce.lockMinutes > 0) {
					UnavailableElements.Add(CreateUnavailableElementData(btn, elemtype));
				}
			}
			btnCount++;
		}
	}

	private void UpdateNewElementData() {
		// Works only while the creator is open. Each lock expires lockMinutes after
		// slimer.firstRunTime.
		if(!MainPanel.activeSelf) {
			return;
		}

		DateTime d = DateTime.UtcNow;
		Dictionary<CreateElement.ElemType, bool> availableMap = new Dictionary<CreateElement.ElemType, bool>(10);
		foreach(UnavailableElementData ueData in this.UnavailableElements) {
			ueData.secondsLeft = Mathf.Max(0, (int)(slimer.firstRunTime.AddMinutes(ueData.lockMinutes) - d).TotalSeconds);
			ueData.isAvailable = ueData.secondsLeft <= 0;
			ueData.isEnabled = true;
			// Within each type, in list order, an element is enabled only if no earlier element of
			// that type is still locked. The map is updated after the check, so the first locked
			// element stays enabled and later ones do not.
			ueData.isEnabled = !availableMap.ContainsKey(ueData.elementType);
			// enable/disable buttons
			CanvasGroup btnCG = ueData.buttonObj.GetComponent<CanvasGroup>();
			// Long-lock mode dims locked buttons to 25% opacity. Otherwise disabled buttons are
			// hidden.
			if(slimer.IsLongLock) {
				btnCG.alpha = ueData.isAvailable ? 1 : 0.25f;
			}
				
			else {
				ueData.buttonObj.SetActive(ueData.isEnabled);
			}
			// init badges
			GameObject unavailableIconObj = GameUtils.FindDeepChild(ueData.buttonObj, "UnavailableBadge");
			GameObject newIconObj = GameUtils.FindDeepChild(ueData.buttonObj, "NewBadge");
			if(!ueData.isAvailable) {
				availableMap[ueData.elementType] = true;
			}
			// Only the first still-locked element of a type shows the unavailable badge. Unlocked
			// elements show "new" until their type and lock group has been used once.
			unavailableIconObj.SetActive(!ueData.isAvailable && ueData.isEnabled);
			newIconObj.SetActive(ueData.isAvailable && PlayerPrefs.GetInt(GetNewIsUsedKey(ueData.elementType, ueData.lockMinutes), 0) == 0);
		}
		if(ElementUnavailablePanel.activeSelf) {
			UnavailableElementData ueData = CurrentUnavailableElement;
			if(ueData.isAvailable) {
				ElementUnavailablePanel.SetActive(false);
				return;
			}else if(GameUtils.isEditorLeftShift && Input.GetKeyDown(KeyCode.LeftShift)) {
				slimer.firstRunTime = d.AddMinutes(-ueData.lockMinutes);
				return;
			}
			// Remaining time is shown as HH:MM:SS. For example, 3725 seconds shows as 01:02:05.
			int seconds = ueData.secondsLeft % 60;
			int minutes = (ueData.secondsLeft / 60) % 60;
			int hours = ueData.secondsLeft / 3600;
			ProtoNewTimerText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, seconds);
		}
		if(ElementDisabledPanel.activeSelf) {
			UnavailableElementData ueData = CurrentUnavailableElement;
			if(ueData.isAvailable) {
				ElementDisabledPanel.SetActive(false);
				return;
			} else if(GameUtils.isEditorLeftShift && Input.GetKeyDown(KeyCode.LeftShift)) {
				slimer.firstRunTime = d.AddMinutes(-ueData.lockMinutes);
				return;
			}
			// Days are rounded up. For example, 90000 seconds is about 1.04 days and shows as 2.
			int days = Mathf.CeilToInt(ueData.secondsLeft / 3600f / 24);
			GameUtils.FindDeepChild(ElementDisabledPanel, "DaysText").GetComponent<Text>().text = days.ToString();
			GameUtils.FindDeepChild(ElementDisabledPanel, "DaysTextSuffix").GetComponent<Text>().text = days == 1 ? "day" : "days";
		}
	}

	/// <summary>
	/// The record keeps the lock length, button, type, label without line breaks and picture.
	/// Lookups later match on type and lock length.
	/// </summary>
	private UnavailableElementData CreateUnavailableElementData(CreateElementButton btn, CreateElement.ElemType elemtype) {
		int lockMinutes = btn.createElement.lockMinutes;
		return new UnavailableElementData() {
			lockMinutes = lockMinutes,
			buttonObj = btn.gameObject,
			elementType = elemtype,
			elemName = GameUtils.ClearNewlines(btn.createElement.buttonLabel),
			elemPic = btn.createElement.buttonImage
		};
	}

	protected void ShowQuestLock(CreateElement ce, bool isProto) {
		QuestLockPanel.SetActive(true);
		GameUtils.FindDeepChild(QuestLockPanel, "ProtoText").SetActive(isProto);
		GameUtils.FindDeepChild(QuestLockPanel, "DecoText").SetActive(!isProto);
		// The level is shown one-based, so questLevelUnlocking 0 reads as level 1.
		GameUtils.FindDeepChild(QuestLockPanel, "Description").GetComponent<Text>().text = string.Format("To unlock, complete level {0}\nin Lu-Lu's Slime Quest", ce.questLevelUnlocking + 1);
	}

	private void InitPurchasePanel(GameObject panel, CreateElement ce) {
		Image img = GameUtils.DeepChild<Image>(panel, "Image");
		// Color elements tint the image with their button color. Other elements show their sprite
		// untinted.
		if(ce.Type == CreateElement.ElemType.color) {
			img.color = ((CreateElementColor) ce).buttonColor;
		} else {
			GameUtils.DeepChild(panel, "Image").SetActive(true);
			img.color = Color.white;
			img.sprite = ce.buttonImage;
		}
		GameUtils.DeepChild<Image>(panel, "Image").sprite = ce.buttonImage;
		GameUtils.DeepChild<Text>(panel, "Label").text = ce.buttonLabel;
		Text priceText = GameUtils.DeepChild<Text>(panel, "Price");
		if(priceText != null) {
			// The price is shown with group separators and no decimals.
			priceText.text = ce.cost.ToString("N0");
		}
		panel.SetActive(true);
	}

	protected void ShowPurchaseLock(CreateElement ce) {
		// The affordable panel is chosen when the player's credits cover the cost. Otherwise the
		// unavailable panel is used.
		bool bCanPurchase = Economics.Instance.Credits >= ce.cost;
		GameObject panel = bCanPurchase ? PurchaseAvailablePanel : PurchaseUnavailablePanel;
		InitPurchasePanel(panel, ce);
		string itemName = string.Empty;
		switch(ce.Type) {
			case CreateElement.ElemType.proto:
				itemName = "Get Slime";
				break;
			case CreateElement.ElemType.child:
				itemName = "Get Decoration";
				break;
			case CreateElement.ElemType.color:
				itemName = "Get Color";
				break;
			case CreateElement.ElemType.decocolor:
				itemName = "Get Decoration Color";
				break;
			default:
				throw new ArgumentException("Unsupported element: " + ce.Type);
		}
		GameUtils.DeepChild<Text>(PurchaseAvailablePanel, "Title").text = itemName;
		Button btn = GameUtils.DeepChild<Button>(panel, "BuyButton");
		if(btn != null) {
			// The old listener is removed before the new one is added, so one tap buys only the
			// element currently shown.
			btn.onClick.RemoveAllListeners();
			btn.onClick.AddListener(delegate {
				OnPurchase(ce);
			});
		}

		AnalyticsPurchase("BuyElementInit", ce, new Dictionary<string, object>() {
			{ "IsAvailable", bCanPurchase }
		});
	}

	private void AnalyticsPurchase(string eventName, CreateElement ce, Dictionary<string, object> extraParams=null) {
		Dictionary<string, object> parms = new Dictionary<string, object>() {
			{ "type", ce.Type.ToString() },
			{ "name", ce.name },
			{ "cost", ce.cost },
			{ "credits", Economics.Instance.Credits }
		};

		// Extra parameters are merged after the base fields, so a matching key replaces the base
		// value.
		if(extraParams != null) {
			foreach(var kv in extraParams) {
				parms[kv.Key] = kv.Value;
			}
		}
		Slimer.AnalyticsEvent(eventName, parms);
	}

	private void OnPurchase(CreateElement ce) {
		PurchaseAvailablePanel.SetActive(false);
		// On success, the lock overlays are refreshed with the effect on this element and the done
		// panel opens. On failure, the lock panel is shown again, picked by the current credits.
		if(ce.Purchase()) {
			AudioManager.Instance.Play("BuyDIYElement");
			this.InitPurchase(false, ce.name);
			InitPurchasePanel(PurchaseDonePanel, ce);
			AnalyticsPurchase("BuyElementDone", ce);
		} else {
			AnalyticsPurchase("BuyElementError", ce);
			ShowPurchaseLock(ce);
		}
	}

	public void GotoQuest() {
		// Does nothing when no run is active. Otherwise the run ends, and GotoQuestHandler then
		// closes the quest lock panel and starts quest play.
		if(state != State.Inactive) {
			this.CreateFinalize(GotoQuestHandler);
			this.SetState(State.Inactive);
		}
	}

	public void GotoQuestHandler() {
		QuestLockPanel.SetActive(false);
		QuestManager.Instance.OnPlayFromDIY();
	}

	private bool GetUnavailableElement(CreateElement ce) {
		CurrentUnavailableElement = null;
		foreach(UnavailableElementData ueData in this.UnavailableElements) {
			// Records are matched by type and lock length, not by name, so elements with the same
			// pair share one record.
			if(ueData.elementType == ce.Type && ueData.lockMinutes == ce.lockMinutes) {
				CurrentUnavailableElement = ueData;
				break;
			}
		}
		// With no record, the error is logged and the tap is allowed.
		if(CurrentUnavailableElement == null) {
			Debug.LogError("Unable to find UnavailableElementData for: " + ce.name + ": " + ce.Type + ", " + ce.lockMinutes);
			return true;
		}

		DateTime d = DateTime.UtcNow;
		// While the lock has not expired, the countdown panel opens for the enabled element and
		// the days panel for a disabled one, and the tap is refused.
		if(Mathf.Max(0, (int)(slimer.firstRunTime.AddMinutes(ce.lockMinutes) - d).TotalSeconds) > 0) {
			Slimer.AnalyticsEvent("ElementLock", new Dictionary<string, object>());

			GameObject container = CurrentUnavailableElement.isEnabled ? ElementUnavailablePanel : ElementDisabledPanel;
			container.SetActive(true);
			GameUtils.FindDeepChild(container, "ProtoText").SetActive(ce.Type == CreateElement.ElemType.proto);
			GameUtils.FindDeepChild(container, "ChildrenText").SetActive(ce.Type == CreateElement.ElemType.child);

			return false;
		}
		return true;
	}

	private void SetUnavailableElement(CreateElement ce) {
		CurrentUnavailableElement = null;
		foreach(UnavailableElementData ueData in this.UnavailableElements) {
			if(ueData.elementType == ce.Type && ueData.lockMinutes == ce.lockMinutes) {
				CurrentUnavailableElement = ueData;
				break;
			}
		}
		if(CurrentUnavailableElement == null) {
			Debug.LogError("Unable to find UnavailableElementData for: " + ce.name + ": " + ce.Type + ", " + ce.lockMinutes);
			return;
		}
		DateTime d = DateTime.UtcNow;
		// The first use after unlock sends ElementUnlock once per type and lock group. It also
		// sets the key that stops the "new" badge for that group.
		if(Mathf.Max(0, (int)(slimer.firstRunTime.AddMinutes(ce.lockMinutes) - d).TotalSeconds) <= 0) {
			string groupKey = GetNewIsUsedKey(ce.Type, ce.lockMinutes);
			if(PlayerPrefs.GetInt(groupKey, 0) == 0) {
				Slimer.AnalyticsEvent("ElementUnlock", new Dictionary<string, object>() {
					{ "name", ce.name },
					{ "lockMinutes", ce.lockMinutes },
					{ "type", ce.Type.ToString() }
				});
				PlayerPrefs.SetInt(groupKey, 1);
			}
		}
	}

	/// <summary>
	/// Capitalises the type name and appends the lock minutes padded to at least two digits. child
	/// with 1440 gives "NewChildIsUsed1440", and proto with 1 gives "NewProtoIsUsed01".
	/// </summary>
	private string GetNewIsUsedKey(CreateElement.ElemType elemType, int lockMinutes) {
		String elemTypeStr = elemType.ToString().ToLower();
		string elemTypeHead = elemTypeStr.Substring(0, 1).ToUpper() + elemTypeStr.Substring(1);
		return "New" + elemTypeHead + "IsUsed" + lockMinutes.ToString("00");
	}
	public void Update() {
		this.UpdateNewElementData();
		this.timer += Time.deltaTime;
	}

	protected void SetState(State state) {
		// Setting the current state again does nothing, not even resetting the timer.
		if(state == this.state) {
			return;
		}
		FingerPanel.Instance.Hide();
		// A state change is logged only when leaving an active state, with the time spent in it.
		if(this.state != State.Inactive) {
			Slimer.AnalyticsEvent("CreateStateChange", new Dictionary<string, object>() {
				{ "endState", this.state.ToString() },
				{ "startState", state.ToString() },
				{ "time", this.timer }
			});
		}
		if(state != State.Inactive) {
			// Entering ChildrenSelect clears the previous decoration, opens its panel with a
			// one-based decoration number, and scrolls to any requested element.
			if(state == State.ChildrenSelect) {
				this.selectedDecoElement = null;
				this.CreateChildrenPanel.SetActive(true);
				string childNumText = "选择装饰品 #" + (slimer.currentDecoIndex + 1);
				GameUtils.FindDeepChild(this.MainPanel, "CreateChildrenText").GetComponent<Text>().text = childNumText;
				StartCoroutine(ScrollToElement());
			}
		}else {
			HideAllIngredients();
		}
		// The new state is stored before SetExpandedSelection, which reads it.
		this.state = state;
		SetExpandedSelection();

		this.timer = 0;
	}

	/// <summary>
	/// Only the three select states have grids. Other states return before changing the grids or
	/// the remembered scroller.
	/// </summary>
	private void SetExpandedSelection() {
		GameObject panel = null;
		CreateElement.ElemType type;
		switch(state) {
			case State.ProtoSelect:
				type = CreateElement.ElemType.proto;
				panel = this.CreateProtoPanel;
				break;
			case State.ColorSelect:
				type = CreateElement.ElemType.color;
				panel = this.CreateColorPanel;
				break;
			case State.ChildrenSelect:
				type = CreateElement.ElemType.child;
				panel = this.CreateChildrenPanel;
				break;
			default:
				// not supported
				return;
		}
		ScrollRect parentScroller = panel.GetComponentInChildren<ScrollRect>(true);
		if(parentScroller != null) {
			// Remembers the stage's own scroller so the expanded grid can hide it and bring it
			// back.
			stateScroller = parentScroller.gameObject;
			stateScroller.SetActive(true);
		} else {
			Debug.LogError("Unable to locate state scroller for state:" + state);
		}
		foreach(CreateElement.ElemType ee in createScrolls.Keys) {
			createScrolls[ee].SetActive(ee == type);
			// Shows only the grid for this type and scrolls every grid back to its top.
			createScrolls[ee].GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 1);
		}
	}

	/// <summary>
	/// Clones the template once per element under the same parent, binds the data, and maps each
	/// element to its button. If an element appears twice, the map keeps the last clone. The
	/// template is then destroyed. A missing template leaves the list empty.
	/// </summary>
	private void PopulateButtons<T>(string gameObjectName, List<T> elements) where T : CreateElement {
		GameObject baseButton = GameUtils.FindDeepChild(this.MainPanel, gameObjectName);
		if(baseButton == null) {
			return;
		}

		foreach(T ce in elements) {
			CreateElement target = (CreateElement) ce;
			GameObject go = Instantiate(baseButton, baseButton.transform.parent);
			CreateElementButton btn = go.GetComponent<CreateElementButton>();
			btn.SetElementData(target, gameObjectName.Replace("Base", string.Empty));
			elementsToButtons[target] = btn;
		}
		Destroy(baseButton); // remove the template
	}

	protected void PopulateCanisterButtons() {
		List<CreateElementCanister> canList = CreateData.Instance.canisters;
		GameObject baseButton = GameUtils.FindDeepChild(this.MainPanel, "BasicCanisterButton");
		foreach(CreateElementCanister can in canList) {
			GameObject go = Instantiate(baseButton, baseButton.transform.parent);
			CanisterHolder btn = go.GetComponent<CanisterHolder>();
			// Each canister button starts with no texture and an empty label. ShowCanisterSelect
			// gives them the slime icon later.
			btn.Set(null, string.Empty, can.id);
		}
		Destroy(baseButton); // remove the template
	}

	protected void DuplicateDecoPreviews() {
		// Each preview gets a full-stretch copy nested inside itself, without Shadow or Outline.
		// The copies go under each child, not under PreviewDecos, so the loop over its direct
		// children is not changed.
		foreach(Transform child in GameUtils.FindDeepChild(this.MainPanel, "PreviewDecos").transform) {
			GameObject go = Instantiate(child.gameObject);
			go.name = child.name;
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(child, false);
			rt.localRotation = Quaternion.identity;
			rt.localScale = Vector3.one;
			rt.anchorMax = Vector2.one;
			rt.anchorMin = Vector2.zero;
			rt.offsetMin = Vector2.zero;
			rt.offsetMax = Vector2.zero;
			Destroy(go.GetComponent<Shadow>());
			Destroy(go.GetComponent<Outline>());
		}
	}
}
