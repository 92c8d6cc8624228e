using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Waits for a WWW request without a behaviour of the caller's own.
/// </summary>
public class WWWUtil : MonoBehaviour {

    static WWWUtil runner;

    /// <summary>
    /// Calls done(www, ok) once the request has finished; ok is false when it ended with an error.
    /// </summary>
    public static void Wait(WWW www, Action<WWW, bool> done) {
        if (runner == null) {
            GameObject go = new GameObject("WWWUtil");
            DontDestroyOnLoad(go);
            runner = go.AddComponent<WWWUtil>();
        }
        runner.StartCoroutine(WaitCR(www, done));
    }

    static IEnumerator WaitCR(WWW www, Action<WWW, bool> done) {
        yield return www;
        done(www, string.IsNullOrEmpty(www.error));
    }
}
