// Stand-in for Unity's engine: Input on a phone with no keyboard or mouse. Touches come through the
// Lean Touch stand-in, which the host drives; here no key or mouse button is ever down.
namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, D = 100, S = 115, W = 119, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323 }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return false; }
        public static bool GetKeyDown(KeyCode key) { return false; }
        public static bool GetKeyUp(KeyCode key) { return false; }
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButtonUp(int button) { return false; }
        public static Vector3 mousePosition => Vector3.zero;
        public static int touchCount => 0;
        public static bool multiTouchEnabled { get; set; } = true;
    }
}
