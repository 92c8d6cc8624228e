// Stand-in for the publisher's GDPR consent lookup (GDPRValidation), which asks an ad server whether
// the user is in the EU. There is no server: the answer, on the next frame, is an error.
using System;
using StubSupport;
using UnityEngine;

public static class GDPRValidation
{
    public static void GDPRStatusCheck(MonoBehaviour caller, string publisherId, Action<bool, string> callback)
    {
        NextFrame.Run(() => callback(false, "Consent server unreachable"));
    }
}
