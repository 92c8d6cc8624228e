using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Background music: one looping source per track, cross-faded by FadeTo.
/// </summary>
public class MusicManager : MonoBehaviour {
    public List<Track> tracks = new List<Track>();

    protected static MusicManager instance;
    public static MusicManager Instance {
        get { return instance; }
    }

    private Coroutine fading;

    public void Awake() {
        instance = this;
        foreach(Track track in tracks) {
            track.audioSource = gameObject.AddComponent<AudioSource>();
            track.audioSource.clip = track.clip;
            track.audioSource.loop = true;
            track.audioSource.playOnAwake = false;
            track.startVolume = track.audioSource.volume;
        }
    }

    /// <summary>
    /// After delay seconds, fades every other track out and the track with this id in, over time
    /// seconds. An empty id fades all music out. A track already playing carries on.
    /// </summary>
    public void FadeTo(string id, float delay, float time) {
        if(fading != null) StopCoroutine(fading);
        fading = isActiveAndEnabled ? StartCoroutine(FadeCR(id, delay, time)) : null;
    }

    private IEnumerator FadeCR(string id, float delay, float time) {
        if(delay > 0) yield return new WaitForSeconds(delay);
        Track target = tracks.Find(tr => tr.id == id && !string.IsNullOrEmpty(id));
        if(target != null && !target.audioSource.isPlaying) {
            target.audioSource.volume = 0;
            target.audioSource.Play();
        }
        var from = new Dictionary<Track, float>();
        foreach(Track t in tracks) from[t] = t.audioSource.volume;
        for(float f = 0; f < time; f += Time.deltaTime) {
            foreach(Track t in tracks) {
                t.audioSource.volume = Mathf.Lerp(from[t], t == target ? t.startVolume : 0f, f / time);
            }
            yield return null;
        }
        foreach(Track t in tracks) {
            t.audioSource.volume = t == target ? t.startVolume : 0f;
            if(t != target) t.audioSource.Stop();
        }
        fading = null;
    }
}
