// Stand-in for the publisher SDK MIVEDEX (ad placements and event tracking). No service: each call is
// logged.
using UnityEngine;

namespace MIVEDEX
{
    public class AdManager
    {
        public static readonly AdManager Instance = new AdManager();

        public void OpenAd(string placement) { Debug.Log("MIVEDEX OpenAd: " + placement); }
    }

    public class TJ
    {
        public static readonly TJ Inst = new TJ();

        public void Self_ownSlime() { Debug.Log("MIVEDEX TJ: Self_ownSlime"); }
        public void Self_buySlime(string key) { Debug.Log("MIVEDEX TJ: Self_buySlime " + key); }
    }
}
