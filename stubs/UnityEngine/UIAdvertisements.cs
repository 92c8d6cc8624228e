// Stand-in for the Unity Ads package (UnityEngine.Advertisements): the scripts only import the
// namespace, so it holds nothing they can use.
namespace UnityEngine.Advertisements
{
    internal static class AdvertisementNamespace { }
}
