using System;
using UnityEngine;

/// <summary>
/// A saved slime names an asset (mesh, material, clip...) that the game no longer has.
/// </summary>
public class MissingSlimeElementException : Exception {

    public MissingSlimeElementException(string message) : base(message) { }

    /// <summary>
    /// Throws in the editor, where a missing asset is a fault to fix. On a device the slime still
    /// loads without that element, and only an error is logged.
    /// </summary>
    public static void throwIfEnabled(string message) {
        if (Application.isEditor) {
            throw new MissingSlimeElementException(message);
        }
        Debug.LogError(message);
    }
}
