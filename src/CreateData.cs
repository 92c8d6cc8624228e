/*
 * Builds name-keyed lookup tables over the serialized lists of protos, colors, decos, deco colors,
 * canisters and ingredients. It validates them while building, collecting every registered element
 * into one list. On top of these tables it offers weighted random album unlocks and cost totals.
 * It also stores on pause which long-locked elements are still pending, and on a later run reports
 * the first of them whose lock has expired. Awake must run before anything uses Instance or the
 * static name getters.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Repository of Proto/Deco data for CreatePlayer creation menu.
/// To create new Protos/Decos, just create new gameObjects under CreateData.
/// Attach CreateElement component on gameObj (if proto) and/or CreateElementDeco component (if deco).
/// </summary>
[ExecuteInEditMode]
public class CreateData : MonoBehaviour {
    public List<CreateElementProto> protos = new List<CreateElementProto>();
    public List<CreateElementColor> protoColors = new List<CreateElementColor>();
    public List<CreateElementDeco> decos = new List<CreateElementDeco>();
    public List<CreateElementDecoColor> decoColors = new List<CreateElementDecoColor>();
    public List<CreateElementCanister> canisters = new List<CreateElementCanister>();
    public List<CreateIngredient> ingredients = new List<CreateIngredient>();

    /// <summary>
    /// These tables are rebuilt from the lists by InitAllDics and are not serialized, so they are
    /// filled only after Awake or ShowStats.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, CreateElementProto> allProtos = new Dictionary<string, CreateElementProto>();

    [NonSerialized]
    public Dictionary<string, CreateElementColor> allProtoColors = new Dictionary<string, CreateElementColor>();

    [NonSerialized]
    public Dictionary<string, CreateElementDeco> allDecos = new Dictionary<string, CreateElementDeco>();

    [NonSerialized]
    public Dictionary<string, CreateElementDecoColor> allDecoColors = new Dictionary<string, CreateElementDecoColor>();

    [NonSerialized]
    public Dictionary<string, CreateElementCanister> allCanisters = new Dictionary<string, CreateElementCanister>();

    [NonSerialized]
    public Dictionary<string, CreateIngredient> allIngredients = new Dictionary<string, CreateIngredient>();

    [NonSerialized]
    public Dictionary<string, string> canisterIdToName = new Dictionary<string, string>();

    protected static CreateData instance;

    public static CreateData Instance {
        get { return instance; }
    }

    [NonSerialized]
    public List<CreateElement> elements;
    public static readonly bool DEBUG_REWARD = false;
	public const string LOCKED_ELEMENTS_KEY = "LOCKED_ELEMENTS_KEY";

    /// <summary>
    /// Sets the static Instance before building the tables; with ExecuteInEditMode this also
    /// happens in the editor.
    /// </summary>
    public void Awake() {
        instance = this;
        InitAllDics();
    }

    /// <summary>
    /// Two-step lookup from canister id to name, then name to canister; returns null when either
    /// step misses.
    /// </summary>
    public CreateElementCanister GetCanisterById(string id) {
        if(canisterIdToName.ContainsKey(id)) {
            if(allCanisters.ContainsKey(canisterIdToName[id])) {
                return allCanisters[canisterIdToName[id]];
            }
        }
        return null;
    }

    void Start() {
        if(Application.isPlaying && DEBUG_REWARD) {
            DebugPanel.ShowDevAlert("CreateData.DEBUG_REWARD");
        }
    }

    /// <summary>
    /// Collects still-locked elements of the given types and hands them to
    /// WeightedRandomization.Choose. The pick is album-unlocked and returned, or null when nothing
    /// is locked.
    /// </summary>
    public CreateElement RandomAlbumUnlock(params CreateElement.ElemType[] types) {
        List<CreateElement> locked = new List<CreateElement>();
        foreach(CreateElement elem in elements) {
            if(types.Contains(elem.Type) && elem.IsLockedInAlbum) {
                locked.Add(elem);
            }
        }

        if(locked.Count == 0) {
            Debug.Log("Nothing to take from.");
            return null;
        }

        CreateElement e = WeightedRandomization.Choose(locked);
        e.AlbumUnlock();

        if(Application.isEditor) {
            Debug.Log(string.Format("Randomized: {0} / Weight: {1} / Cost: {2}", e.name, e.Weight, e.cost));
        }

        return e;
    }

    void OnApplicationPause(bool pauseStatus) {
        if(pauseStatus) {
            StoreUnlockData();
        }
    }

    /// <summary>
    /// Quitting reuses the pause path so unlock data is stored either way.
    /// </summary>
    void OnApplicationQuit() {
        OnApplicationPause(true);
    }

    /// <summary>
    /// Ingredients are built first because proto validation checks ingredient names against them;
    /// every table is replaced rather than cleared.
    /// </summary>
    protected void InitAllDics() {
        // Ingredients

        allIngredients = new Dictionary<string, CreateIngredient>();
        foreach(CreateIngredient cing in ingredients) {
            if(allIngredients.ContainsKey(cing.name)) {
                Debug.LogError("Duplicate Ingredient : " + cing.name);
                continue;
            }
            allIngredients.Add(cing.name, cing);
        }

        // Protos

        elements = new List<CreateElement>();
        allProtos = new Dictionary<string, CreateElementProto>();

        // Constant ingredient action

        IngredientAction stirIngredient = new IngredientAction() {
            ingredient = "Stir",
            time = 2f
        };

        foreach (CreateElementProto cep in protos) {
            InitElement<CreateElementProto>(cep, allProtos);

            // A proto without ingredient actions is still registered but skips the trigger check
            // and the Stir append.
            if(cep.ingredientActions == null || cep.ingredientActions.Count < 1) {
                Debug.LogError("Missing ingredient actions in proto " + cep.name);
                continue;
            }

            bool triggered = false;
            foreach(IngredientAction act in cep.ingredientActions) {
                if(!allIngredients.ContainsKey(act.ingredient)) {
                    Debug.LogError("Unknown Ingredient " + act.ingredient + " in proto " + cep.name);
                }
                if(act.trigger) triggered = true;
            }
            if(!triggered) {
                Debug.LogError("No Trigger Action in proto " + cep.name);
            }

            // Constant ingredient action
            if(Application.isPlaying && !cep.ingredientActions.Exists(a => a.ingredient == stirIngredient.ingredient)) {
                // The Stir action is appended only while playing, which leaves the serialized list
                // unchanged during edit-mode runs, and only once, as ShowStats runs this again.
                cep.ingredientActions.Add(stirIngredient);
            }
        }

        // Proto Colors

        allProtoColors = new Dictionary<string, CreateElementColor>();
        foreach (CreateElementColor cec in protoColors) {
            InitElement<CreateElementColor>(cec, allProtoColors);
        }

        // Decos

        allDecos = new Dictionary<string, CreateElementDeco>();
        foreach (CreateElementDeco ced in decos) {
            InitElement<CreateElementDeco>(ced, allDecos);
        }

        // Deco Colors

        allDecoColors = new Dictionary<string, CreateElementDecoColor>();
        foreach (CreateElementDecoColor cedc in decoColors) {
            InitElement<CreateElementDecoColor>(cedc, allDecoColors);
        }

        // Canisters

        allCanisters = new Dictionary<string, CreateElementCanister>();
        canisterIdToName = new Dictionary<string, string>();
        // Canister ids that are not alphanumeric or longer than 4 characters are skipped entirely:
        // not registered, not in elements, and not reachable by id.
        foreach (CreateElementCanister cec in canisters) {
            if(!cec.id.IsAlphaNum()) {
                Debug.LogError("Canister ID must be alphanumeric: " + cec.id);
                continue;
            }
            if(cec.id.Length > 4) {
                Debug.LogError("Canister ID is longer than 4 caharacters: " + cec.id);
                continue;
            }
            InitElement<CreateElementCanister>(cec, allCanisters);
            canisterIdToName.Add(cec.id, cec.name);
        }

        // Only logs; a missing default canister does not stop initialization.
        if(GetCanisterById(CreateElementCanister.DEFAULT_CANISTER) == null) {
            Debug.Log("Missing default canister: " + CreateElementCanister.DEFAULT_CANISTER);
        }

        if(Application.isEditor) {
            foreach(CreateElement elem in elements) {
                // Integer-division test that MAX_COST is a whole multiple of the cost; with
                // MAX_COST 100, cost 25 passes (4 × 25 = 100) while cost 30 fails (3 × 30 = 90).
                if(elem.cost != 0 && CreateElement.MAX_COST / elem.cost * elem.cost != CreateElement.MAX_COST) {
                    Debug.LogError(string.Format("Element {0} has price ({1}) that isn't a divider of maximal cost ({2})", elem.name, elem.cost, CreateElement.MAX_COST));
                }
            }
        }
    }

    /// <summary>
    /// Registers an element by name in the given table and in elements; a duplicate name is logged
    /// but still overwrites the earlier table entry, while both stay in elements.
    /// </summary>
    protected void InitElement<T>(T elem, Dictionary<string, T> dic) {
        CreateElement createElem = elem as CreateElement;
        string name = createElem.name;
        if (dic.ContainsKey(name)) {
            Debug.LogError("Duplicate " + typeof(T).ToString() + " : " + name);
        }
        dic[name] = elem;
        elements.Add(createElem);

        // MAX_COST is static and only raised here, so it keeps the largest cost seen by any
        // earlier run of InitAllDics.
        if(CreateElement.MAX_COST < createElem.cost) {
            CreateElement.MAX_COST = createElem.cost;
        }
    }

    public int GetTotalCost() {
        int sum = 0;
        foreach(CreateElement elem in elements) {
            sum += elem.cost;
        }
        return sum;
    }

    /// <summary>
    /// Setting every cost to 0 also makes each element count as never album-locked and always
    /// purchased.
    /// </summary>
    public void ZeroAllCosts() {
        foreach(CreateElement elem in elements) {
            elem.cost = 0;
        }
    }

    public void UnlockAll() {
        foreach(CreateElement elem in elements) {
            elem.AlbumUnlock();
        }
        PlayerPrefs.Save();
    }

    public bool AnythingLeftInAlbum() {
        foreach(CreateElement elem in elements) {
            if(elem.IsLockedInAlbum) {
                return true;
            }
        }
        return false;
    }

    // Used by CustomInspectors
    public static string[] GetProtoNames() {
        // These read Instance, so Awake must have run; each returns a fresh array of the current
        // keys.
        return new List<string>(Instance.allProtos.Keys).ToArray();
    }
    public static string[] GetProtoColorNames() {
        return new List<string>(Instance.allProtoColors.Keys).ToArray();
    }
    public static string[] GetDecoNames() {
        return new List<string>(Instance.allDecos.Keys).ToArray();
    }
    public static string[] GetDecoColorNames() {
        return new List<string>(Instance.allDecoColors.Keys).ToArray();
    }
    public static string[] GetCanisterIDs() {
        return new List<string>(Instance.canisterIdToName.Keys).ToArray();
    }
    public static string[] GetIngredientNames() {
        return new List<string>(Instance.allIngredients.Keys).ToArray();
    }

	/// <summary>
	/// Outside Gacha mode, saves the names of long-lock elements whose lock has not expired, joined
	/// with '|' in descending lockMinutes order. For lockMinutes 60 and a first run 20 minutes ago,
	/// 2400 seconds remain, so the name is stored.
	/// </summary>
	protected void StoreUnlockData() {
        if(Economics.EconomicsMode == Economics.Mode.Gacha) return;
        DateTime now = DateTime.UtcNow;
        DateTime first = Slimer.Instance.firstRunTime;

        List<string> lockedNames = new List<string>();
        foreach(CreateElement elem in elements.OrderByDescending(x => x.lockMinutes).ToList()) {
            int dt = (int)(first.AddMinutes(elem.lockMinutes) - now).TotalSeconds;
            if(elem.isLongLock && dt > 0) {
                lockedNames.Add(elem.name);
            }
        }

        PlayerPrefs.SetString(LOCKED_ELEMENTS_KEY, string.Join("|", lockedNames.ToArray()));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Walks the stored names in saved order and returns the first proto or deco whose lock time
    /// has now passed. Names in neither table are skipped; returns null when none qualify or in
    /// Gacha mode.
    /// </summary>
    public CreateElement GetRecentUnlocked() {
        if(Economics.EconomicsMode == Economics.Mode.Gacha) return null;

        if(DEBUG_REWARD) {
            // Debug path returns a random proto regardless of stored data.
            return protos[UnityEngine.Random.Range(0, protos.Count)];
        }

		string[] lockedNames = PlayerPrefs.GetString(LOCKED_ELEMENTS_KEY, string.Empty).Split('|');
		
		DateTime now = DateTime.UtcNow;
        DateTime first = Slimer.Instance.firstRunTime;

        foreach(string name in lockedNames) {
            CreateElement new_elem;
            if(allProtos.ContainsKey(name)) {
                new_elem = allProtos[name];
            }else if(allDecos.ContainsKey(name)) {
                new_elem = allDecos[name];
            }else continue;

            int dt = (int)(first.AddMinutes(new_elem.lockMinutes) - now).TotalSeconds;
            if(dt <= 0) {
                return new_elem;
            }
        }

        return null;
	}

    // Utilities:

    public void ShowStats() {


        // Rebuilds all tables first, then counts elements per type and per cost and logs one block
        // per type with a line per cost.
        InitAllDics();

        Dictionary<CreateElement.ElemType, Dictionary<int, int>> result = new Dictionary<CreateElement.ElemType, Dictionary<int, int>>();
        foreach(CreateElement e in elements) {
            if(!result.ContainsKey(e.Type)) result[e.Type] = new Dictionary<int, int>();
            if(!result[e.Type].ContainsKey(e.cost)) result[e.Type][e.cost] = 0; 
            result[e.Type][e.cost]++;
        }

        string txt = string.Empty;
        foreach(var t in result.Keys) {
            txt += t.ToString() + ":\n";
            foreach(var c in result[t].Keys) {
                txt += "  " + c + ": " + result[t][c] + "\n";
            }
        }

        Debug.Log(txt);
    }
}
