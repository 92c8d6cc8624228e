/// <summary>
/// The three kinds of ad a caller can ask for.
/// </summary>
public enum AdType {
    Interstitial,
    Rewarded,
    Banner
}
