using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Lean;
using fentetro.analytics;

/// <summary>
/// The slime: a cloth-like grid mesh pressed by the finger, its texture colour, its deco objects and
/// sounds. Also the app's hub: start-up, app and onboarding state, the main/busy UI and analytics.
/// </summary>
public class Slimer : MonoBehaviour {
	public enum OnboardState { GreenScreen, Gacha, Done }
	public enum SlimeViewMode { FullScreen, CircleBowl, QuestBowl }

	public const string CURRENT_VERSION = "3.7.0";
	public const string DEFAULT_SLIME_NAME = "__default";
	public const int MAX_DECO = SlimeCreator.MAX_DECOS;
	const string CURRENT_SLIME_KEY = "CurrentSlime";
	const string FIRST_RUN_TIME_KEY = "FirstRunTime";
	const string FIRST_VERSION_KEY = "FirstVersion";
	const string ONBOARD_STATE_KEY = "OnboardState";
	const string EVENT_COUNT_KEY = "EventCount.";
	/// <summary>Vertices per side of the slime grid, and its size in local units.</summary>
	const int GRID = 33;
	const float SIZE = 10f;
	const int TEXTURE_SIZE = 512;
	const float BOWL_SCALE = 0.6f;
	const float FINGER_RADIUS = 1.5f;

	private static Slimer instance;
	public static Slimer Instance {
		get {
			if (instance == null) instance = FindObjectOfType<Slimer>();
			return instance;
		}
	}
	/// <summary>Set once start-up is done, so deferred actions (notification taps) can run.</summary>
	public static bool Ready { get; private set; }

	[Header("Scene")]
	public GameObject Bowl;
	public Light DirectionalLight;
	public AudioSource audioSlimeMove;
	public AudioSource audioSlimeStart;
	public AudioSource audioSlimeStop;
	public AudioSource audioDrip;
	public AudioSource audioPour;

	[Header("Physics")]
	public float physicsSpeed = 1f;
	public float fingerPressStrength = 2f;
	public float relativeMovementConstraint = 0.06f;
	public bool isFixedDuringSwipe = true;
	public float velocityDecay = 0.1f;
	public float refractionLevel = 0.5f;
	public float tightnessFactor = 1f;
	public Color ambientLightColor = Color.gray;

	[Header("Slime")]
	public string slimeName = string.Empty;
	public string baseTextureName = string.Empty;
	public string displayLabel = string.Empty;
	public string slimeUUID = string.Empty;
	public string canisterID = string.Empty;
	public SlimeRecipeData recipeData = new SlimeRecipeData();
	public bool needGiftTipCheck;

	public Mesh mesh { get; private set; }
	public VectorData[] vecData { get; private set; }
	public int xmid { get { return GRID / 2; } }
	public int ymid { get { return GRID / 2; } }

	/// <summary>HSV of each texel of the slime's own texture (512x512), before any recolour.</summary>
	public float[][] defaultHSVs;
	public float defaultTextureHue;
	public float currentTextureHue;
	public bool overrideTextureHue;
	public Color textureOverrideColor = Color.white;
	/// <summary>The pixels last written to the slime texture.</summary>
	public Color[] reusablePixels;
	private Texture2D slimeTexture;
	private Color[] basePixels;

	public List<DecoElement> decoData = new List<DecoElement>();
	public int currentDecoIndex;
	private List<List<ChildSlime>> childSlots = new List<List<ChildSlime>>();

	private AppState appState = AppState.FirstRun;
	private AppState previousAppState = AppState.FirstRun;
	private List<Func<bool>> activityFinalizers = new List<Func<bool>>();
	private SlimeViewMode viewMode = SlimeViewMode.FullScreen;
	private Vector3 fullScale = Vector3.one;
	private LeanFinger latestFinger;
	private Vector3[] verts;
	private GameObject mainUI, busyPanel, notificationPanel;
	private Coroutine notificationCR;

	public bool IsFirstRun { get; private set; }

	public DateTime firstRunTime {
		get { return GameUtils.GetPrefsDate(FIRST_RUN_TIME_KEY, DateTime.UtcNow); }
		set { GameUtils.SetPrefsDate(FIRST_RUN_TIME_KEY, value); PlayerPrefs.Save(); }
	}

	/// <summary>Whether the app was first installed at a version before the given one.</summary>
	public bool IsFirstVersionBefore(string version) {
		return new Version(PlayerPrefs.GetString(FIRST_VERSION_KEY, "0.0")) < new Version(version);
	}

	/// <summary>Whether the proto list gets its timed (long) locks; a remote setting.</summary>
	public bool IsLongLock {
		get { return FirebaseHelper.GetBool("LongLock", true); }
	}

	public Dictionary<string, object> appTimerData {
		get { return AppTimer.Instance.GetData(); }
	}

	public GameObject DummyBanner {
		get { return FindUI("DummyBanner"); }
	}

	void Awake() {
		instance = this;
		Ready = false;
		if (ProductTester.Instance == null) new ProductTester();
		IsFirstRun = !PlayerPrefs.HasKey(FIRST_RUN_TIME_KEY);
		if (IsFirstRun) {
			firstRunTime = DateTime.UtcNow;
			PlayerPrefs.SetString(FIRST_VERSION_KEY, CURRENT_VERSION);
			PlayerPrefs.Save();
		}
		appState = previousAppState = IsFirstRun ? AppState.FirstRun : AppState.Fun;
		fullScale = transform.localScale;
		if (Bowl == null) Bowl = FindChild("Bowl");
		if (DirectionalLight == null) DirectionalLight = FindObjectOfType<Light>();
		audioSlimeMove = audioSlimeMove ?? FindChild<AudioSource>("AudioSlimeMove");
		audioSlimeStart = audioSlimeStart ?? FindChild<AudioSource>("AudioSlimeStart");
		audioSlimeStop = audioSlimeStop ?? FindChild<AudioSource>("AudioSlimeStop");
		audioDrip = audioDrip ?? FindChild<AudioSource>("AudioDrip");
		audioPour = audioPour ?? FindChild<AudioSource>("AudioPour");
		mainUI = FindUI("MainUIPanel");
		busyPanel = FindUI("BusyPanel");
		notificationPanel = FindUI("NotificationPanel");
		if (notificationPanel != null) notificationPanel.SetActive(false);
		BuildMesh();
	}

	void Start() {
		StartCoroutine(AppStartCR());
	}

	/// <summary>
	/// Start-up, once every component has had its Start: init the gacha and create screens, load
	/// the current slime, and on the first run (until the first slime is made) go straight to create.
	/// </summary>
	IEnumerator AppStartCR() {
		yield return null;
		GachaManager.Instance.OnAppInit();
		SlimeCreator.Instance.OnInit();
		SlimeCreator.Instance.OnInitApp();
		string current = PlayerPrefs.GetString(CURRENT_SLIME_KEY, DEFAULT_SLIME_NAME);
		if (!SlimeStorage.SlimeExists(current)) current = DEFAULT_SLIME_NAME;
		ChangeSlime(current);
		BusyPanelHide();
		if (GetOnboardState() == OnboardState.GreenScreen) {
			OnCreateStart();
		} else {
			SetAppState(AppState.Fun);
			ShowMainUI();
		}
		AnalyticsEvent("AppStart", new Dictionary<string, object> { { "firstRun", IsFirstRun }, { "version", CURRENT_VERSION } });
		Ready = true;
	}

	void OnApplicationPause(bool paused) {
		if (paused) PlayerPrefs.Save();
	}

	void Update() {
		UpdateFingers();
		UpdatePhysics();
		UpdateChildren();
	}

	//=== Analytics

	public static void AnalyticsEvent(string eventName, Dictionary<string, object> parameters = null, float value = 0f) {
		PlayerPrefs.SetInt(EVENT_COUNT_KEY + eventName, GetEventCount(eventName) + 1);
		var p = parameters == null ? new Dictionary<string, object>() : new Dictionary<string, object>(parameters);
		if (value != 0f) p["value"] = value;
		AnalyticsManager.LogEvent(eventName, p);
	}

	/// <summary>How many times the event was sent on this device.</summary>
	public static int GetEventCount(string eventName) {
		return PlayerPrefs.GetInt(EVENT_COUNT_KEY + eventName, 0);
	}

	//=== App and onboarding state

	public AppState GetAppState() {
		return appState;
	}

	public void SetAppState(AppState state) {
		if (state == appState) return;
		previousAppState = appState;
		appState = state;
	}

	/// <summary>Back to the state an activity was started from, with the user's own slime.</summary>
	public void RevertToPreviousState() {
		ReturnToState(previousAppState);
	}

	/// <summary>Back to the screen of the given state, with the user's own slime; the main UI means Fun.</summary>
	public void ReturnToState(AppState back) {
		appState = back;
		EnableSlimeGraphics();
		ChangeSlime(PlayerPrefs.GetString(CURRENT_SLIME_KEY, DEFAULT_SLIME_NAME));
		if (back == AppState.Selection) {
			ShowSlimeSelection();
		} else if (back == AppState.FirstRun && GetOnboardState() == OnboardState.GreenScreen) {
			OnCreateStart();
		} else {
			appState = AppState.Fun;
			ShowMainUI();
		}
	}

	public OnboardState GetOnboardState() {
		return (OnboardState)PlayerPrefs.GetInt(ONBOARD_STATE_KEY, (int)OnboardState.GreenScreen);
	}

	public void OnBoardComplete() {
		SetOnboardState(OnboardState.Done);
	}

	void SetOnboardState(OnboardState state) {
		if (state <= GetOnboardState()) return;
		PlayerPrefs.SetInt(ONBOARD_STATE_KEY, (int)state);
		PlayerPrefs.Save();
		AnalyticsEvent("Onboard", new Dictionary<string, object> { { "state", state.ToString() } });
	}

	//=== Activities

	/// <summary>An activity's finalizer ends it if it runs and returns whether it did.</summary>
	public void RegisterActivityFinalization(Func<bool> finalize) {
		activityFinalizers.Add(finalize);
	}

	/// <summary>Ends every running activity; stepped once a frame, it gives their teardown a few frames.</summary>
	public IEnumerator FinalizeAllActivities() {
		bool any = false;
		foreach (Func<bool> finalize in activityFinalizers.ToArray()) {
			any |= finalize();
		}
		if (GachaOpenPanel.Instance != null && GachaOpenPanel.Instance.gameObject.activeSelf) {
			GachaOpenPanel.Instance.gameObject.SetActive(false);
		}
		for (int i = 0; any && i < 4; i++) {
			yield return null;
		}
	}

	public void OnCreateStart() {
		StartCoroutine(OnCreateStartCR());
	}

	IEnumerator OnCreateStartCR() {
		BusyPanelShow(false);
		IEnumerator it = FinalizeAllActivities();
		while (it.MoveNext()) yield return null;
		if (appState != AppState.FirstRun) SetAppState(AppState.Create);
		DisableMainUI();
		SlimeCreator creator = SlimeCreator.Instance;
		if (!AdManager.Instance.ShowIfAvailable(AdFlow.Create, creator.OnCreateAfterAd, null, null)) {
			creator.OnCreateAfterAd();
		}
	}

	//=== UI

	GameObject FindUI(string name) {
		Transform t = GameUtils.FindInCanvas(name);
		return t == null ? null : t.gameObject;
	}

	GameObject FindChild(string name) {
		Transform t = GameUtils.FindDeepChild(transform, name);
		return t == null ? null : t.gameObject;
	}

	T FindChild<T>(string name) where T : Component {
		GameObject go = FindChild(name);
		return go == null ? null : go.GetComponent<T>();
	}

	void ShowMainUI() {
		if (mainUI != null) mainUI.SetActive(true);
	}

	public void DisableMainUI() {
		if (mainUI != null) mainUI.SetActive(false);
		if (SlimeGallery.Instance != null) SlimeGallery.Instance.Hide();
	}

	public void ShowSlimeSelection() {
		SetAppState(AppState.Selection);
		if (mainUI != null) mainUI.SetActive(false);
		SlimeGallery.Instance.Show();
	}

	/// <summary>Covers the screen against taps while something loads; the indicator child is optional.</summary>
	public void BusyPanelShow(bool showIndicator = true) {
		if (busyPanel == null) return;
		busyPanel.SetActive(true);
		Transform indicator = busyPanel.transform.Find("BusyIndicator");
		if (indicator != null) indicator.gameObject.SetActive(showIndicator);
	}

	public void BusyPanelHide() {
		if (busyPanel != null) busyPanel.SetActive(false);
	}

	/// <summary>Hides the busy panel after the next frames, once the screen behind it is built.</summary>
	public IEnumerator DelayedHideBusyPanelCR() {
		yield return null;
		yield return null;
		BusyPanelHide();
	}

	public void ShowNotification(string message) {
		Debug.Log("Notification: " + message);
		if (notificationPanel == null) return;
		notificationPanel.SetActive(true);
		Text text = notificationPanel.GetComponentInChildren<Text>(true);
		if (text != null) text.text = message;
		if (notificationCR != null) StopCoroutine(notificationCR);
		notificationCR = StartCoroutine(HideNotificationCR());
	}

	IEnumerator HideNotificationCR() {
		yield return new WaitForSeconds(3f);
		notificationPanel.SetActive(false);
	}

	public void SetHomeGachaBadge(int count) {
		GameObject badge = FindUI("GachaBadge");
		if (badge == null) return;
		badge.SetActive(count > 0);
		Text text = badge.GetComponentInChildren<Text>(true);
		if (text != null) text.text = count.ToString();
	}

	/// <summary>Leaves room under the main UI for the banner, when one is shown.</summary>
	public void ResizePanels() {
		if (mainUI == null) return;
		RectTransform rt = mainUI.GetComponent<RectTransform>();
		rt.offsetMin = new Vector2(rt.offsetMin.x, AdManager.BannerHeight);
	}

	public IEnumerator MoveRectTransformToAnchoredPos(RectTransform rt, Vector2 target, float time, ScrollRect sr, EaseFunc ease) {
		Vector2 start = rt.anchoredPosition;
		float startTime = Time.time;
		while (Time.time - startTime < time) {
			rt.anchoredPosition = Vector2.Lerp(start, target, Easings.Apply(0, 1, Time.time - startTime, time, ease));
			if (sr != null) sr.StopMovement();
			yield return null;
		}
		rt.anchoredPosition = target;
		if (sr != null) sr.StopMovement();
	}

	public void SetViewMode(SlimeViewMode mode) {
		viewMode = mode;
		transform.localScale = mode == SlimeViewMode.FullScreen ? fullScale : fullScale * BOWL_SCALE;
	}

	public void DisableSlimeGraphics() {
		SetGraphics(false);
	}

	public void EnableSlimeGraphics() {
		SetGraphics(true);
	}

	void SetGraphics(bool on) {
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
			r.enabled = on;
		}
	}

	//=== Slime loading and saving

	public void ChangeSlime(string name) {
		SlimeData data = SlimeStorage.GetSlimeData(name);
		slimeName = name;
		Renderer rend = GetComponent<Renderer>();
		Material mat = data.slimeMat1 != null ? data.slimeMat1.GetMaterial() : new Material(rend.sharedMaterial);
		baseTextureName = data.slimeMat1 != null ? data.slimeMat1.texture : string.Empty;
		Texture2D src = mat.mainTexture as Texture2D;
		slimeTexture = new Texture2D(TEXTURE_SIZE, TEXTURE_SIZE);
		if (data.userTexture != null && data.userTexture.Length > 0) {
			slimeTexture.LoadImage(data.userTexture);
			slimeTexture.name = "__user";
		} else if (src != null) {
			slimeTexture.Resize(src.width, src.height);
			slimeTexture.SetPixels(src.GetPixels());
			slimeTexture.name = src.name;
		} else {
			slimeTexture.SetPixels(Enumerable.Repeat(Color.white, TEXTURE_SIZE * TEXTURE_SIZE).ToArray());
		}
		if (slimeTexture.width != TEXTURE_SIZE || slimeTexture.height != TEXTURE_SIZE) {
			TextureScaler.scale(slimeTexture, TEXTURE_SIZE, TEXTURE_SIZE);
		}
		slimeTexture.Apply();
		mat.mainTexture = slimeTexture;
		rend.material = mat;
		InitTextureHSVs();

		physicsSpeed = data.physicsSpeed;
		fingerPressStrength = data.fingerPressStrength;
		relativeMovementConstraint = data.relativeMovementConstraint;
		isFixedDuringSwipe = data.isFixedDuringSwipe;
		velocityDecay = data.velocityDecay;
		refractionLevel = data.refractionLevel;
		tightnessFactor = data.tightnessFactor;
		ambientLightColor = data.ambientLightColor.ToColor();
		if (DirectionalLight != null) {
			DirectionalLight.transform.localRotation = data.lightData.lightLocalRotation.ToQuaternion();
			DirectionalLight.intensity = data.lightData.lightIntensity;
		}
		data.ApplyAudio(this);
		displayLabel = data.displayLabel;
		slimeUUID = data.slimeUUID;
		canisterID = data.canisterID;
		recipeData = data.recipeData ?? new SlimeRecipeData();

		data.ApplyChildren(this, true);
		CreateAllChildObjects();
		if (data.overrideTextureHue) {
			ChangeSlimeColor(data.textureOverrideColor.ToColor());
		}
		StopSlimeMovement();
	}

	void InitTextureHSVs() {
		basePixels = slimeTexture.GetPixels();
		reusablePixels = (Color[])basePixels.Clone();
		defaultHSVs = new float[basePixels.Length][];
		// The texture's hue is the mean of its texels' hues on the colour circle, weighted by how
		// colourful each texel is, so grey texels do not pull it.
		float hx = 0, hy = 0;
		for (int i = 0; i < basePixels.Length; i++) {
			float[] hsv = GameUtils.GetColorHSV(basePixels[i]);
			defaultHSVs[i] = hsv;
			float w = hsv[1] * hsv[2];
			hx += w * Mathf.Cos(hsv[0] * 2 * Mathf.PI);
			hy += w * Mathf.Sin(hsv[0] * 2 * Mathf.PI);
		}
		defaultTextureHue = Mathf.Repeat(Mathf.Atan2(hy, hx) / (2 * Mathf.PI), 1f);
		currentTextureHue = defaultTextureHue;
		overrideTextureHue = false;
		textureOverrideColor = ConvertSlimeTextureHSVToColor(defaultTextureHue, 0f, 0f);
	}

	/// <summary>
	/// Recolours the slime texture in place: each texel's hue keeps its offset from the texture's
	/// hue, moved onto the colour's hue; the colour's saturation and value (0.5 = unchanged) shift
	/// the texels' own.
	/// </summary>
	public void ChangeSlimeColor(Color color) {
		float[] hsv = GameUtils.GetColorHSV(color);
		float ds = hsv[1] * 2f - 1f, dv = hsv[2] * 2f - 1f;
		for (int i = 0; i < reusablePixels.Length; i++) {
			float[] d = defaultHSVs[i];
			Color c = Color.HSVToRGB(Mathf.Repeat(d[0] - defaultTextureHue + hsv[0], 1f), Mathf.Clamp01(d[1] + ds), Mathf.Clamp01(d[2] + dv));
			c.a = basePixels[i].a;
			reusablePixels[i] = c;
		}
		slimeTexture.SetPixels(reusablePixels);
		slimeTexture.Apply();
		textureOverrideColor = color;
		overrideTextureHue = true;
		currentTextureHue = hsv[0];
	}

	/// <summary>The colour that ChangeSlimeColor turns into these texture offsets (saturation and value -1..1).</summary>
	public Color ConvertSlimeTextureHSVToColor(float hue, float saturation, float value) {
		return Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01((saturation + 1f) / 2f), Mathf.Clamp01((value + 1f) / 2f));
	}

	public void OnChangeSlime(string name, string source, bool save) {
		OnChangeSlime(SlimeGallery.Instance.SlimeNameToElement(name), source, save);
	}

	/// <summary>Shows the chosen slime to play with, ending whatever ran; save makes it the current slime.</summary>
	public void OnChangeSlime(SlimeUIElement slime, string source, bool save) {
		StartCoroutine(OnChangeSlimeCR(slime.name, source, save));
	}

	IEnumerator OnChangeSlimeCR(string name, string source, bool save) {
		BusyPanelShow(false);
		IEnumerator it = FinalizeAllActivities();
		while (it.MoveNext()) yield return null;
		SlimeGallery.Instance.Hide();
		SetViewMode(SlimeViewMode.FullScreen);
		EnableSlimeGraphics();
		ChangeSlime(name);
		if (save) {
			PlayerPrefs.SetString(CURRENT_SLIME_KEY, name);
			PlayerPrefs.Save();
		}
		if (source == "create" && GetOnboardState() == OnboardState.GreenScreen) {
			SetOnboardState(Economics.EconomicsMode == Economics.Mode.Gacha ? OnboardState.Gacha : OnboardState.Done);
		}
		SetAppState(AppState.Fun);
		ShowMainUI();
		AnalyticsEvent("ChangeSlime", new Dictionary<string, object> { { "slime", name }, { "source", source } });
		BusyPanelHide();
	}

	/// <summary>
	/// Saves the slime shown now as a user slime "__user_[ad_]{baseLabel}{uuid}" (ad: won, listed
	/// under Lu-Lu's slimes), with its icon, and rebuilds the gallery.
	/// </summary>
	public void InitSlimeAndSave(bool newUUID, bool saveIcon, bool isAd, string baseLabel) {
		if (newUUID || string.IsNullOrEmpty(slimeUUID)) {
			slimeUUID = GameUtils.Base64UriSafeEncode(Guid.NewGuid().ToByteArray());
		}
		slimeName = "__user_" + (isAd ? "ad_" : string.Empty) + baseLabel + slimeUUID;
		SlimeStorage.SaveSlimeData(slimeName, new SlimeData(this), saveIcon ? RenderSlimeIcon(256) : null);
		AnalyticsEvent("SaveSlime", new Dictionary<string, object> { { "slime", slimeName } });
		SlimeGallery.Instance.CreateSlimeList();
	}

	public void DeleteSlime(SlimeUIElement slime) {
		SlimeStorage.DeleteSlimeData(slime.name);
		if (PlayerPrefs.GetString(CURRENT_SLIME_KEY, string.Empty) == slime.name) {
			PlayerPrefs.SetString(CURRENT_SLIME_KEY, DEFAULT_SLIME_NAME);
		}
		AnalyticsEvent("DeleteSlime", new Dictionary<string, object> { { "slime", slime.name } });
		SlimeGallery.Instance.CreateSlimeList();
	}

	/// <summary>A square picture of the slime: its texture with a dot for each deco object.</summary>
	public Texture2D RenderSlimeIcon(int size) {
		Texture2D src = GetComponent<Renderer>().material.mainTexture as Texture2D ?? slimeTexture;
		Texture2D icon = new Texture2D(src.width, src.height);
		icon.SetPixels(src.GetPixels());
		TextureScaler.scale(icon, size, size);
		Color[] px = icon.GetPixels();
		int r = Mathf.Max(1, size / 64);
		foreach (List<ChildSlime> slot in childSlots) {
			foreach (ChildSlime child in slot) {
				Renderer cr = child.go.GetComponentInChildren<Renderer>();
				Color c = cr != null && cr.sharedMaterial != null ? cr.sharedMaterial.color : Color.white;
				int cx = (child.v % GRID) * (size - 1) / (GRID - 1), cy = (child.v / GRID) * (size - 1) / (GRID - 1);
				for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(size - 1, cx + r); x++) {
					for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(size - 1, cy + r); y++) {
						if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) px[x + y * size] = Color.Lerp(px[x + y * size], c, c.a);
					}
				}
			}
		}
		icon.SetPixels(px);
		icon.Apply();
		icon.name = slimeName;
		return icon;
	}

	//=== Decos and their objects

	public DecoElement CurDeco {
		get { return currentDecoIndex >= 0 && currentDecoIndex < decoData.Count ? decoData[currentDecoIndex] : null; }
	}

	public List<ChildSlime> CurChildren {
		get { return CurDeco == null ? null : Slot(currentDecoIndex); }
	}

	/// <summary>How many objects the current deco places.</summary>
	public int ChildObjectCount {
		get { return CurDeco == null || CurDeco.childObject == null ? 0 : CurDeco.childCount; }
	}

	List<ChildSlime> Slot(int index) {
		while (childSlots.Count <= index) childSlots.Add(new List<ChildSlime>());
		return childSlots[index];
	}

	void ClearSlot(int index) {
		if (index >= childSlots.Count) return;
		foreach (ChildSlime child in childSlots[index]) Destroy(child.go);
		childSlots[index].Clear();
	}

	/// <summary>Empties every deco slot and its objects.</summary>
	public void ClearChildren() {
		for (int i = 0; i < childSlots.Count; i++) ClearSlot(i);
		childSlots.Clear();
		decoData.Clear();
		currentDecoIndex = 0;
	}

	/// <summary>Puts a deco in a slot (replacing the slot's deco and objects), or adds it after the last.</summary>
	public void SetDeco(int index, DecoElement deco) {
		if (index < decoData.Count) {
			ClearSlot(index);
			decoData[index] = deco;
		} else {
			decoData.Add(deco);
		}
	}

	/// <summary>Places the current deco's objects over the given number of steps, one step per MoveNext.</summary>
	public IEnumerator CreateChildObjects(int frames, bool animate) {
		DecoElement deco = CurDeco;
		if (deco == null || deco.childObject == null) yield break;
		List<ChildSlime> list = Slot(currentDecoIndex);
		ClearSlot(currentDecoIndex);
		int total = deco.childCount;
		frames = Mathf.Max(1, frames);
		for (int step = 1; list.Count < total; step++) {
			int target = Mathf.Min(total, Mathf.CeilToInt(total * step / (float)frames));
			while (list.Count < target) list.Add(AddChild(deco, animate));
			yield return null;
		}
	}

	/// <summary>Places at once every deco object still missing.</summary>
	public void CreateAllChildObjects() {
		for (int i = 0; i < decoData.Count; i++) {
			DecoElement deco = decoData[i];
			if (deco == null || deco.childObject == null) continue;
			List<ChildSlime> list = Slot(i);
			while (list.Count < deco.childCount) list.Add(AddChild(deco, false));
		}
	}

	ChildSlime AddChild(DecoElement deco, bool animate) {
		int x, y;
		float r = GRID / 2 - 1;
		do {
			x = UnityEngine.Random.Range(1, GRID - 1);
			y = UnityEngine.Random.Range(1, GRID - 1);
		} while ((x - xmid) * (x - xmid) + (y - ymid) * (y - ymid) > r * r);
		GameObject go = Instantiate(deco.childObject, transform);
		go.name = deco.childObject.name;
		float rot = UnityEngine.Random.Range(0f, 360f);
		go.transform.localRotation = deco.allowChild3dRotation ? Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), rot) : Quaternion.Euler(0, 0, rot);
		float s = deco.childScale * UnityEngine.Random.Range(0.8f, 1.2f) * SIZE / GRID;
		Vector3 scale = deco.allowChildStretch ? new Vector3(s * UnityEngine.Random.Range(0.7f, 1.3f), s, s) : Vector3.one * s;
		go.transform.localScale = animate ? Vector3.zero : scale;
		if (deco.childMaterials != null && deco.childMaterials.Length > 0) {
			Material m = deco.childMaterials[UnityEngine.Random.Range(0, deco.childMaterials.Length)];
			foreach (Renderer cr in go.GetComponentsInChildren<Renderer>(true)) cr.sharedMaterial = m;
		}
		ChildSlime child = new ChildSlime(go, vi(x, y), deco.childHeight, scale);
		PlaceChild(child);
		return child;
	}

	void PlaceChild(ChildSlime child) {
		Vector3 p = verts[child.v];
		child.go.transform.localPosition = new Vector3(p.x, p.y, p.z - 0.05f - child.height * 0.2f);
	}

	void UpdateChildren() {
		// A deco dropped from decoData by a caller takes its objects with it.
		while (childSlots.Count > decoData.Count) {
			ClearSlot(childSlots.Count - 1);
			childSlots.RemoveAt(childSlots.Count - 1);
		}
		foreach (List<ChildSlime> slot in childSlots) {
			foreach (ChildSlime child in slot) {
				PlaceChild(child);
				Transform t = child.go.transform;
				if (t.localScale != child.scale) t.localScale = Vector3.Lerp(t.localScale, child.scale, 0.2f);
			}
		}
	}

	//=== Fingers

	float CameraDistance {
		get { return Camera.main == null ? 10f : Vector3.Distance(transform.position, Camera.main.transform.position); }
	}

	/// <summary>Whether the finger is over the slime: its point on the slime's plane falls inside the mesh.</summary>
	public static bool IsTouchingSlime(LeanFinger finger) {
		Slimer s = Instance;
		if (s == null || s.mesh == null || Camera.main == null) return false;
		Vector3 lp = s.transform.InverseTransformPoint(finger.GetWorldPosition(s.CameraDistance));
		Bounds b = s.mesh.bounds;
		return lp.x >= b.min.x && lp.x <= b.max.x && lp.y >= b.min.y && lp.y <= b.max.y;
	}

	/// <summary>A finger that touched down on the slime and is still down (and was not disabled).</summary>
	public bool IsFingerActive {
		get { return latestFinger != null && latestFinger.Set; }
	}

	/// <summary>Any finger on the slime now, disabled or not.</summary>
	public bool IsFingerTouching {
		get { return LeanTouch.Fingers.Any(f => f.Set && IsTouchingSlime(f)); }
	}

	public Vector3 LatestFingerPos { get; private set; }

	public void SetLatestFinger(LeanFinger finger) {
		latestFinger = finger;
		LatestFingerPos = finger.GetWorldPosition(CameraDistance);
		if (audioSlimeStart != null && audioSlimeStart.clip != null) audioSlimeStart.Play();
	}

	/// <summary>Lets go of the finger: it has to be lifted and put down again to act.</summary>
	public void DisableFingers() {
		latestFinger = null;
		if (audioSlimeMove != null) audioSlimeMove.Stop();
	}

	public void ResetAudioStart() {
		if (audioSlimeStart != null) audioSlimeStart.Stop();
	}

	public void ResetAudioStop() {
		if (audioSlimeStop != null) audioSlimeStop.Stop();
	}

	void UpdateFingers() {
		if (latestFinger != null && !latestFinger.Set) {
			latestFinger = null;
			if (audioSlimeStop != null && audioSlimeStop.clip != null) audioSlimeStop.Play();
			if (audioSlimeMove != null) audioSlimeMove.Stop();
			SlimeCreator.Instance.OnFingerUp();
			QuestManager.Instance.OnFingerUp();
		}
		if (latestFinger == null) {
			foreach (LeanFinger f in LeanTouch.Fingers) {
				if (f.Down && IsTouchingSlime(f)) {
					SetLatestFinger(f);
					break;
				}
			}
		}
		if (latestFinger == null || audioSlimeMove == null) return;
		LatestFingerPos = latestFinger.GetWorldPosition(CameraDistance);
		// The move sound follows the finger's speed.
		audioSlimeMove.volume = Mathf.Lerp(audioSlimeMove.volume, Mathf.Clamp01(latestFinger.DeltaScreenPosition.magnitude / 30f), 0.2f);
		if (!audioSlimeMove.isPlaying && audioSlimeMove.clip != null) audioSlimeMove.Play();
	}

	//=== Physics

	public int vi(int x, int y) {
		return x + y * GRID;
	}

	void BuildMesh() {
		mesh = new Mesh();
		mesh.name = "SlimeMesh";
		verts = new Vector3[GRID * GRID];
		Vector2[] uv = new Vector2[verts.Length];
		vecData = new VectorData[verts.Length];
		List<int> tris = new List<int>();
		for (int y = 0; y < GRID; y++) {
			for (int x = 0; x < GRID; x++) {
				int i = vi(x, y);
				uv[i] = new Vector2(x / (float)(GRID - 1), y / (float)(GRID - 1));
				verts[i] = new Vector3((uv[i].x - 0.5f) * SIZE, (uv[i].y - 0.5f) * SIZE, 0);
				vecData[i] = new VectorData(x == 0 || y == 0 || x == GRID - 1 || y == GRID - 1);
				if (x > 0 && y > 0) tris.AddRange(new[] { vi(x - 1, y - 1), vi(x - 1, y), vi(x, y), vi(x - 1, y - 1), vi(x, y), vi(x, y - 1) });
			}
		}
		mesh.vertices = verts;
		mesh.uv = uv;
		mesh.triangles = tris.ToArray();
		mesh.RecalculateNormals();
		MeshFilter mf = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
		mf.sharedMesh = mesh;
	}

	public void StopSlimeMovement() {
		for (int i = 0; i < verts.Length; i++) {
			verts[i].z = 0;
			vecData[i].velocity = Vector3.zero;
		}
		mesh.vertices = verts;
	}

	/// <summary>
	/// One step of the surface: the finger presses the vertices around it in; each vertex springs
	/// back (tightnessFactor) and towards its neighbours, loses velocityDecay of its speed, and stays
	/// within relativeMovementConstraint of its neighbours' depth. physicsSpeed scales time.
	/// </summary>
	void UpdatePhysics() {
		float dt = Time.deltaTime * 30f * physicsSpeed;
		bool pressing = IsFingerActive;
		Vector3 fp = pressing ? transform.InverseTransformPoint(LatestFingerPos) : Vector3.zero;
		float maxRelative = relativeMovementConstraint * SIZE;
		for (int y = 1; y < GRID - 1; y++) {
			for (int x = 1; x < GRID - 1; x++) {
				int i = vi(x, y);
				VectorData d = vecData[i];
				d.isLastFixed = d.isCurrentlyFixed;
				d.isCurrentlyFixed = false;
				float z = verts[i].z;
				float nz = (verts[i - 1].z + verts[i + 1].z + verts[i - GRID].z + verts[i + GRID].z) / 4f;
				if (pressing) {
					float dist = Vector2.Distance(new Vector2(verts[i].x, verts[i].y), new Vector2(fp.x, fp.y));
					if (dist < FINGER_RADIUS) {
						float fall = 1f - dist / FINGER_RADIUS;
						d.velocity.z += fingerPressStrength * fall * 0.02f * dt;
						d.isCurrentlyFixed = isFixedDuringSwipe && fall > 0.5f && d.isLastFixed;
					}
				}
				d.velocity.z += (-z * 0.05f * tightnessFactor + (nz - z) * 0.2f) * dt;
				d.velocity *= Mathf.Clamp01(1f - velocityDecay * dt);
			}
		}
		for (int i = 0; i < verts.Length; i++) {
			VectorData d = vecData[i];
			if (d.isPermanentlyFixed || d.isCurrentlyFixed) {
				d.velocity = Vector3.zero;
				continue;
			}
			verts[i].z += d.velocity.z * dt;
			float nz = (verts[i - 1].z + verts[i + 1].z + verts[i - GRID].z + verts[i + GRID].z) / 4f;
			verts[i].z = Mathf.Clamp(verts[i].z, nz - maxRelative, nz + maxRelative);
		}
		mesh.vertices = verts;
	}
}
