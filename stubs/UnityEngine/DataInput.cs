// Stand-in for Unity's engine: Input on a phone with no keyboard or mouse. Touches come through the
// Lean Touch stand-in, which the host drives; here no key or mouse button is ever down.
namespace UnityEngine
{
    public enum KeyCode { LeftShift = 304, LeftControl = 306 }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return false; }
        public static bool GetKeyDown(KeyCode key) { return false; }
    }
}
