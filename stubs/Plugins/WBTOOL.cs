// Stand-in for the publisher's WBTOOL "yuans" panel: a plain panel behaviour that records whether it
// is set to show the yuans.
using UnityEngine;

namespace WBTOOL
{
    public class YuansHTPanel : MonoBehaviour
    {
        static YuansHTPanel instance;

        public bool Yuans { get; private set; }

        public static YuansHTPanel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<YuansHTPanel>();
                    if (instance == null) instance = new GameObject("YuansHTPanel").AddComponent<YuansHTPanel>();
                }
                return instance;
            }
        }

        public void SetYuans(bool show)
        {
            Yuans = show;
            Debug.Log("YuansHTPanel SetYuans: " + show);
        }
    }
}
