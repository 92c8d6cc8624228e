// Stand-in for AVPro Video (RenderHeads.Media.AVProVideo): MediaPlayer "plays" a video file without
// decoding it. Once the opened file exists it raises the events a real player raises when a clip
// becomes ready (ReadyToPlay, FirstFrameReady, and Started when playing); a missing file raises Error.
using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace RenderHeads.Media.AVProVideo
{
    public enum ErrorCode { None, LoadFailed }

    public class MediaPlayerEvent : UnityEvent<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode>
    {
        public enum EventType { ReadyToPlay, Started, FirstFrameReady, FinishedPlaying, Error }
    }

    public class MediaPlayer : MonoBehaviour
    {
        public enum FileLocation { AbsolutePathOrURL, RelativeToPeristentDataFolder }

        private MediaPlayerEvent events;
        public MediaPlayerEvent Events { get { return events ?? (events = new MediaPlayerEvent()); } }

        public string VideoPath { get; private set; }
        public bool IsPlaying { get; private set; }

        private bool opening, ready, playWhenReady;

        public bool OpenVideoFromFile(FileLocation location, string path, bool autoPlay = true)
        {
            VideoPath = Resolve(location, path);
            opening = true;
            ready = false;
            IsPlaying = false;
            playWhenReady = autoPlay;
            return true;
        }

        public void Play()
        {
            if (ready && !IsPlaying)
            {
                IsPlaying = true;
                Events.Invoke(this, MediaPlayerEvent.EventType.Started, ErrorCode.None);
            }
            else if (opening)
            {
                playWhenReady = true;
            }
        }

        public void Pause()
        {
            IsPlaying = false;
            playWhenReady = false;
        }

        // Opening completes on a later frame while the player is enabled, as a real load does.
        private void Update()
        {
            if (!opening) return;
            opening = false;
            if (!File.Exists(VideoPath))
            {
                Debug.LogError("[AVProVideo] Error: Loading failed.  File not found: " + VideoPath);
                Events.Invoke(this, MediaPlayerEvent.EventType.Error, ErrorCode.LoadFailed);
                return;
            }
            ready = true;
            Events.Invoke(this, MediaPlayerEvent.EventType.ReadyToPlay, ErrorCode.None);
            Events.Invoke(this, MediaPlayerEvent.EventType.FirstFrameReady, ErrorCode.None);
            if (playWhenReady) Play();
        }

        private static string Resolve(FileLocation location, string path)
        {
            return location == FileLocation.RelativeToPeristentDataFolder ? Path.Combine(Application.persistentDataPath, path) : path;
        }
    }
}
