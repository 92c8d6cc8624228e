/*
 * Holds the shared data of one creatable element and its lock state, kept in PlayerPrefs under
 * keys built from the element's name. An element can be locked by quest, album and purchase
 * separately. Its weight for random picks is derived from cost against the shared MAX_COST. A
 * dirty code counter lets UI code notice when the new flag or album state changed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Proto/Deco element's UI Button data and class type.
/// This component is generic for all type of element in CreatePlayer.
/// </summary>
[Serializable]
public class CreateElement : IWeighted {
    public const string QUEST_UNLOCK_KEY = "QuestUnlock.";
    public const string ALBUM_UNLOCK_KEY = "AlbumUnlock";
    public const string PURCHASE_UNLOCK_KEY = "PurchaseUnlock.";


    [Header("General")]
    public string name;
    public bool showNewBannerUntilUsed = false;
    [NonSerialized]
    public int lockMinutes = 0;
    public int cost = 0;

    [NonSerialized]
    public bool isLongLock;

    [NonSerialized]
    public CardRowData albumRow;

    /// <summary>
    /// Incremented on each IsNew change or album unlock; IsDirty compares a caller's saved code
    /// against it.
    /// </summary>
    private int dirtyCode = 0;

	private bool isNew = false;

	public bool IsNew {
		get { return isNew; }
		set { 
			if(isNew != value) {
				isNew = value;
				firstVisibleTime = Time.time;
				SetDirty();
			}			
		}
	}

    /// <summary>
    /// -5000 keeps Time.time minus this far above 1.5, so IsFirstTimeVisible stays false until
    /// IsNew changes.
    /// </summary>
    private float firstVisibleTime = -5000;

    /// <summary>
    /// True at most once per IsNew change: only while isNew and within 1.5 seconds of the change,
    /// and reading it resets the stamp.
    /// </summary>
    public bool IsFirstTimeVisible {
        get {
            if(isNew && (Time.time - firstVisibleTime) < 1.5f) {
                firstVisibleTime = -5000;
                return true;
            }
            return false;
        }
    }

    [Header("Button")]
    [TextArea]
    public string buttonLabel;
    public Sprite buttonImage;

    public static int MAX_COST = 1;

    protected ElemType type;

    /// <summary>
    /// Inverse of cost relative to MAX_COST, rounded up; with MAX_COST 100, cost 30 weighs 4 and a
    /// free element weighs 100.
    /// </summary>
    public int Weight {
        get {
            if(cost == 0) return CreateElement.MAX_COST;
            return Mathf.CeilToInt((float)CreateElement.MAX_COST / cost);
        }
    }

    public ElemType Type {
        get { return type; }
    }

    public bool IsLockedByQuest {
        get {
            if(Economics.EconomicsMode == Economics.Mode.Gacha) return false;
            return questLevelUnlocking > -1 && PlayerPrefs.GetInt(QUEST_UNLOCK_KEY + name, 0) == 0;
        }
    }
    public bool IsUnlockedByQuest {
        get {
            return questLevelUnlocking > -1 && PlayerPrefs.GetInt(QUEST_UNLOCK_KEY + name, 0) != 0;
        }
    }

    [NonSerialized]
    public int questLevelUnlocking = -1;

    /// <summary>
    /// Includes the type, so elements of different types sharing a name keep separate album flags.
    /// </summary>
    protected string AlbumUnlockKey {
        get {
			return ALBUM_UNLOCK_KEY + "." + Type + "." + name;
		}
    }

    /// <summary>
    /// The None entry and free elements are never album-locked.
    /// </summary>
    public bool IsLockedInAlbum {
        get {
            if(name == "None") return false;
            if(cost == 0) return false;
            return PlayerPrefs.GetInt(AlbumUnlockKey, 0) == 0;
        }
    }

    public bool IsPurchased {
        get {
            return Economics.EconomicsMode != Economics.Mode.Active || 
                   cost == 0 || 
                   PlayerPrefs.GetInt(PURCHASE_UNLOCK_KEY + name, 0) != 0;
        }
    }


    public bool IsDirty(int dirtyCode) {
        return !(dirtyCode == this.dirtyCode);
    }

    public int GetDirtyCode() {
        return dirtyCode;
    }

    public bool QuestUnlock() {
        if(IsLockedByQuest) {
            PlayerPrefs.SetInt(QUEST_UNLOCK_KEY + name, 1);
            PlayerPrefs.Save();
            return true;
        }
        return false;
    }

    public bool IsNone() {
        return name == "None";
    }

    public bool AlbumUnlock() {
        if(IsLockedInAlbum) {
            PlayerPrefs.SetInt(AlbumUnlockKey, 1);
            Debug.LogError(AlbumUnlockKey);
            MIVEDEX.TJ.Inst.Self_buySlime(AlbumUnlockKey);
            SetDirty();
            return true;
        }
        return false;
    }

    private void SetDirty() {
        dirtyCode++;
    }

    public bool Unlock() {
        if(IsPurchased) {
            return false;
        }
        PlayerPrefs.SetInt(PURCHASE_UNLOCK_KEY + name, 1);
        return true;
    }

    /// <summary>
    /// Credits are deducted and saved only when Unlock changed state; an already purchased element
    /// costs nothing and returns false.
    /// </summary>
    public bool Purchase() {
        if(!Unlock()) {
            return false;
        }
        Economics.Instance.AddCredits(-cost, "other", true);
        PlayerPrefs.Save();
        return true;
    }

    public enum ElemType {
        proto,
        child,
        color,
        decocolor,
        canister
    }


}
