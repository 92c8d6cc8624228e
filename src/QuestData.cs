/*
 * Holds the quest levels as a singleton component, checks them at start, and records in CreateData
 * which level unlocks each rewarded slime or decoration. Levels can also be replaced from a JSON
 * text asset in Resources.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Diagnostics;

public class QuestData : MonoBehaviour
{
    public const string FORMAT_VERSION = "1.0.0";
    public const string READ_FILE_NAME = "Data/qd";
    public const string WRITE_FILE_NAME = "Assets/Resources/" + READ_FILE_NAME + ".txt";

    public List<ChallengeData> levels = new List<ChallengeData>();

    // singleton
    protected static QuestData instance;
    public static QuestData Instance
    {
        get { return instance; }
    }

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        VerifyLevels();
        UpdateCreateRewards();
    }

    /// <summary>
    /// Stores each level's index on the proto or deco it rewards. If two levels reward the same
    /// item, the later index wins.
    /// </summary>
    public void UpdateCreateRewards()
    {
        // Add rewards to created slimes/decos
        for (int i = 0; i < levels.Count; ++i)
        {
            ChallengeData c = levels[i];
            if (c.rewardType == ChallengeData.RewardType.Proto)
            {
                CreateData.Instance.allProtos[c.protoAnswer].questLevelUnlocking = i;
            }
            else if (c.rewardType == ChallengeData.RewardType.Deco)
            {
                CreateData.Instance.allDecos[c.decoAnswer].questLevelUnlocking = i;
            }
        }
    }

    /// <summary>
    /// Sums the error counts from each level's Verify and only logs the total.
    /// </summary>
    public void VerifyLevels()
    {
        int verifyTotal = 0;
        foreach (ChallengeData c in levels)
        {
            verifyTotal += c.Verify();
        }

        UnityEngine.Debug.Log(string.Format("Levels verification ended with {0} errors.", verifyTotal));
    }

    /// <summary>
    /// Gives a new GUID-based uuid to any level whose uuid is empty or already used earlier in the
    /// list, so the first occurrence keeps its uuid.
    /// </summary>
    public void VerifyUUIDs()
    {
        List<string> checkUUID = new List<string>();
        foreach (ChallengeData c in levels)
        {
            if (string.IsNullOrEmpty(c.uuid) || checkUUID.Contains(c.uuid))
            {
                c.uuid = GameUtils.Base64UriSafeEncode(System.Guid.NewGuid().ToByteArray());
            }
            checkUUID.Add(c.uuid);
        }
    }

    public void LoadLocal()
    {     
        TextAsset file = Resources.Load(READ_FILE_NAME) as TextAsset;
        UnityEngine.Debug.Log(string.Format("Loading quest data from {0}...", WRITE_FILE_NAME));
        LoadData(file.text);
    }

    /// <summary>
    /// If parsing, including the version string, throws, the error is logged and levels is left
    /// unchanged.
    /// </summary>
    protected void LoadData(string jsontxt)
    {
        try
        {
            QuestDataContainer obj = JsonUtility.FromJson<QuestDataContainer>(jsontxt);
            var version = new Version(obj.version);
            this.levels = obj.challenges;
            GameUtils.SetCurrentSceneDirty();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("Cannot Read Quest Levels Data. Error: " + e.Message);
        }
    }
}
