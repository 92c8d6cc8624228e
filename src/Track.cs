/*
 * Serializable id and clip pair, with an audio source and start volume hidden from the inspector.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;


[System.Serializable]
public class Track
{
    public string id;
    public AudioClip clip;    

    [HideInInspector]
    public AudioSource audioSource;
    [HideInInspector]
    public float startVolume;
}
