using UnityEngine;

public class ResizeBySafeAreaTop : MonoBehaviour {

    // Makes the game act as on a notch device, to try that layout on any phone.
    public static bool DEBUG = false;
}
