/// <summary>
/// An ad network AdManager can pick from, by name and by readiness for each ad type.
/// </summary>
public interface IAdNetwork {
    string GetName();
    int BannerHeight();
    bool IsReady(AdType type);
    void OnApplicationPause(bool pauseStatus);
    void Hide();
}
