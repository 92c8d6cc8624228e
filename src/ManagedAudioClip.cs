using System;
using UnityEngine;

/// <summary>
/// A sound effect that AudioManager plays by name, at its own volume.
/// </summary>
[Serializable]
public class ManagedAudioClip {
    public string name;
    public AudioClip clip;
    [Range(0f, 1f)]
    public float volume = 1f;
}
