using UnityEngine;

public static class AndroidUtils {

    // A notch (display cutout) takes part of the top of the screen out of the safe area.
    public static bool IsNotch {
        get { return Screen.safeArea.yMax < Screen.height; }
    }
}
