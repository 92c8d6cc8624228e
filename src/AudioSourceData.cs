/*
 * Serializable snapshot of an AudioSource's clip name, pitch and volume, stamped with
 * SlimeStorage.currentVersion. Apply restores these values onto a source.
 */
using System;
using UnityEngine;

[Serializable]
public class AudioSourceData
{
  public string clipName;
  public float pitch;
  public float volume;

  public byte[] version;

  public AudioSourceData(AudioSource audioSrc)
  {
    version = SlimeStorage.currentVersion;

    // The source must already have a clip assigned, because its name is read here.
    clipName = audioSrc.clip.name;
    pitch = audioSrc.pitch;
    volume = audioSrc.volume;
  }

  public void Apply(AudioSource audioSrc)
  {
    // For example, clipName "Pop" loads Resources path "Audio/Pop".
    audioSrc.clip = Resources.Load<AudioClip>("Audio/" + clipName);

    if (audioSrc.clip == null)
    {
      MissingSlimeElementException.throwIfEnabled("Missing AudioClip: " + clipName);
    }

    audioSrc.pitch = pitch;
    audioSrc.volume = volume;
  }
}
