/// <summary>
/// OpenDialog ignores the requested dialog type and always returns an empty string.
/// </summary>
public class DebugFileDialog {
    public enum OpenDialogType {
        Image,
        ImageVideo,
        Video,
        Song
    }

    public static string OpenDialog(OpenDialogType type) {
        return string.Empty;
    }
}
