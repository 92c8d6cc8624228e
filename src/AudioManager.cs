/*
 * Singleton that plays named sound effects through a pool of eight AudioSource components that
 * Awake adds. Awake also indexes the inspector clip list by name, and Play needs that to have
 * finished. Play then uses the first idle source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
  const int MAX_AUDIO_SOURCES = 8;
  static AudioManager instance;

  public static AudioManager Instance
  {
    get => instance;
  }

  public List<ManagedAudioClip> clips;

  Dictionary<string, ManagedAudioClip> nameToClip;
  List<AudioSource> sources;
  bool isReady;

  void Awake()
  {
    // A second instance throws instead of replacing the first, so Instance keeps the earliest
    // object.
    if (instance != null)
      throw new Exception("Duplicate AudioSrc Objects");

    instance = this;

    this.isReady = false;
    this.sources = new List<AudioSource>();
    for (int i = 0; i < MAX_AUDIO_SOURCES; i++)
      sources.Add(gameObject.AddComponent<AudioSource>());

    nameToClip = new Dictionary<string, ManagedAudioClip>();
    foreach (var clip in clips)
    {
      // A duplicate name aborts Awake before isReady is set, so every later Play call throws.
      if (nameToClip.ContainsKey(clip.name))
        throw new ArgumentException("Duplicate clip name: " + clip.name);
      nameToClip[clip.name] = clip;
    }

    isReady = true;
  }

  public void PlayBtnClick()
  {
    Play("BtnClick");
  }

  public void PlayElementSelect()
  {
    Play("ElemSelect");
  }

  public void Play(string name)
  {
    if (!isReady)
      throw new ArgumentException("AudioManager not ready");

    if (!nameToClip.ContainsKey(name))
    {
      Debug.LogWarning("Missing audio clip name: " + name);
      return;
    }

    ManagedAudioClip mClip = nameToClip[name];

    // Clips that are not yet loaded are skipped with a warning and are not played later.
    if (mClip.clip.loadState != AudioDataLoadState.Loaded)
    {
      Debug.LogWarning("Sfx not ready: " + name);
      return;
    }

    // For example, if all eight sources are busy, a ninth overlapping call reaches the warning and
    // that sound is dropped.
    foreach (AudioSource source in sources)
    {
      if (!source.isPlaying)
      {
        source.clip = mClip.clip;
        source.volume = mClip.volume;
        source.Play();
        return;
      }
    }

    Debug.LogWarning("No available sources to play audio clip: " + name);
  }
}
