// Stand-in for Lean Touch (namespace Lean): the fingers on the screen. There is no touch screen, so
// the host (example program, tests) puts one finger down (again to move it) and lifts it with the Host*
// calls; the fingers are updated at the start of each frame (Host.BeforeUpdate).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lean
{
    public class LeanFinger
    {
        public int Index;
        public float Age;
        public bool Set, LastSet, Tap;
        public Vector2 StartScreenPosition, LastScreenPosition, ScreenPosition;

        public bool Down { get { return Set && !LastSet; } }
        public bool Up { get { return !Set && LastSet; } }
        public Vector2 DeltaScreenPosition { get { return ScreenPosition - LastScreenPosition; } }

        public Vector3 GetWorldPosition(float distance, Camera camera = null)
        {
            if (camera == null) camera = Camera.main;
            if (camera == null)
            {
                Debug.LogError("Failed to find camera. Either tag your cameras MainCamera, or set one in this component.");
                return default(Vector3);
            }
            return camera.ScreenToWorldPoint(new Vector3(ScreenPosition.x, ScreenPosition.y, distance));
        }
    }

    public class LeanTouch : MonoBehaviour
    {
        /// <summary>A finger lifted within this many seconds of touching, without moving further than SwipeThreshold pixels, is a tap.</summary>
        public static float TapThreshold = 0.2f;
        public static float SwipeThreshold = 50f;

        public static List<LeanFinger> Fingers = new List<LeanFinger>();

        public static event Action<LeanFinger> OnFingerDown, OnFingerSet, OnFingerUp, OnFingerTap;

        static bool hostSet, hostPressed;
        static Vector2 hostPosition;

        static LeanTouch()
        {
            Host.BeforeUpdate += UpdateFingers;
            Host.Reset += () => { Fingers.Clear(); hostSet = hostPressed = false; };
        }

        /// <summary>Host only: puts the finger down at a screen point (seen as Down in the next frame).</summary>
        public static void HostDown(float x, float y)
        {
            hostPosition = new Vector2(x, y);
            hostSet = hostPressed = true;
        }

        /// <summary>Host only: lifts the finger (seen as Up in the next frame it is down in).</summary>
        public static void HostUp()
        {
            hostSet = false;
        }

        static void UpdateFingers()
        {
            Fingers.RemoveAll(f => !f.Set);
            // A press and lift between two frames still gives the finger one frame down.
            if (Fingers.Count == 0 && hostPressed)
            {
                Fingers.Add(new LeanFinger { Index = 0, StartScreenPosition = hostPosition, LastScreenPosition = hostPosition, ScreenPosition = hostPosition, Set = true });
            }
            else
            {
                foreach (var f in Fingers)
                {
                    f.LastSet = f.Set;
                    f.LastScreenPosition = f.ScreenPosition;
                    f.ScreenPosition = hostPosition;
                    f.Set = hostSet;
                    f.Age += Time.unscaledDeltaTime;
                    f.Tap = !f.Set && f.Age <= TapThreshold && (f.ScreenPosition - f.StartScreenPosition).magnitude < SwipeThreshold;
                }
            }
            hostPressed = false;

            foreach (var f in Fingers.ToArray())
            {
                if (f.Down && OnFingerDown != null) OnFingerDown(f);
                if (f.Set && OnFingerSet != null) OnFingerSet(f);
                if (f.Up && OnFingerUp != null) OnFingerUp(f);
                if (f.Tap && OnFingerTap != null) OnFingerTap(f);
            }
        }
    }
}
