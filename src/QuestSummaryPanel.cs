using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// End of a quest level: the answer slime in its canister, the level, and for each part of the recipe
/// a right or wrong mark (parts not asked in the level are hidden), then Continue on success or Retry.
/// On success the level's credits fly to the counter.
/// </summary>
public class QuestSummaryPanel : MonoBehaviour {

    /// <summary>
    /// results holds QuestManager.RIGHT, WRONG or NOT_APPLICABLE per part, and the overall result in
    /// levelName. The answer slime is shown in the level's canister.
    /// </summary>
    public void ShowResults(ChallengeData results, Texture2D slimeIcon, int levelNumber, string levelName, string canisterID, string userCanisterID) {
        GameUtils.DeepChild<Text>(gameObject, "LevelNumber").text = "关卡 " + levelNumber;
        GameUtils.DeepChild<Text>(gameObject, "LevelName").text = levelName;
        GameUtils.FindDeepChild(gameObject, "SummarySlime").GetComponent<CanisterHolder>().Set(slimeIcon, levelName, canisterID);

        ShowPart("ProtoResult", results.protoAnswer);
        ShowPart("ProtoColorResult", results.protoColorAnswer);
        ShowPart("DecoResult", results.decoAnswer);
        ShowPart("DecoColorResult", results.decoColorAnswer);
        ShowPart("Deco2Result", results.decoAnswer2);
        ShowPart("DecoColor2Result", results.decoColorAnswer2);

        bool success = results.levelName == QuestManager.RIGHT;
        GameUtils.FindDeepChild(gameObject, "Success").SetActive(success);
        GameUtils.FindDeepChild(gameObject, "Failure").SetActive(!success);
        GameUtils.FindDeepChild(gameObject, "ContinueButton").SetActive(success);
        GameUtils.FindDeepChild(gameObject, "RetryButton").SetActive(!success);
        // The quest award (QuestManager adds it right after) flies to the counter; Continue ends it.
        if (success) {
            CoinCollector.Instance.Fly(GameUtils.FindDeepChild(gameObject, "SummarySlime"), FirebaseHelper.GetInt("CreditsQuest", 20));
        }
    }

    protected void ShowPart(string name, string result) {
        GameObject part = GameUtils.FindDeepChild(gameObject, name);
        part.SetActive(result != QuestManager.NOT_APPLICABLE);
        GameUtils.FindDeepChild(part, "Right").SetActive(result == QuestManager.RIGHT);
        GameUtils.FindDeepChild(part, "Wrong").SetActive(result == QuestManager.WRONG);
    }
}
