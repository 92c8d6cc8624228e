/// <summary>
/// Where a quest level was started from, reported as "startFrom" in the quest analytics.
/// </summary>
public enum QuestStartSource {
    DIY,
    FunArea,
    Gallery,
    GetCoins,
    Notification,
    Success,
    Retry
}
