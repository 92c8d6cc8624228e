// Helper for the plug-in stand-ins (not a stand-in itself): runs a service's answer at the start of
// the next frame, as SDK callbacks arrive after the call that asked for them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StubSupport
{
    internal static class NextFrame
    {
        static readonly List<Action> pending = new List<Action>();

        static NextFrame()
        {
            Host.BeforeUpdate += () =>
            {
                var due = pending.ToArray();
                pending.Clear();
                foreach (var a in due) a();
            };
            Host.Reset += () => pending.Clear();
        }

        public static void Run(Action action) { pending.Add(action); }
    }
}
