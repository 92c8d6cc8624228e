using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using RenderHeads.Media.AVProVideo;
using System.IO;
using Wb;
using Wb.Extend;

/// <summary>
/// Shows one rotating promotion entry for pushKey, fetched from XyxManager by index. A video entry
/// plays in the MediaPlayer and an image entry goes to the RawImage. Content loads from a
/// persistent-data cache named by a URL hash, or is downloaded and then saved there. bindObj stays
/// at zero scale until the content is loaded and the item is visible. A click reports the entry,
/// returns its index to the manager and takes the next one. A once-per-second heartbeat, which
/// counts only while visible, replaces a video entry after loopTime ticks.
/// </summary>
public class PushItem : MonoBehaviour
{
    public MediaPlayer mediaPlayer;
    public GameObject bindObj;
    public RawImage iconRawImage;

    /// <summary>
    /// This key selects the list in every XyxManager call made here.
    /// </summary>
    public string pushKey = "adlist";

    /// <summary>
    /// -1 means no entry is held. OnClick and OnDestroy give an index back only when it is 0 or
    /// more.
    /// </summary>
    private int dataIndex = -1;
    private XYXItem xyxItem;

    /// <summary>
    /// Captured once in Init from bindObj's scale, and restored whenever loaded content is shown.
    /// </summary>
    private Vector3 showScaleV3 = Vector3.one;

    /// <summary>
    /// The number of visible heartbeat seconds before a video entry is replaced.
    /// </summary>
    [SerializeField]
    private int loopTime = 15;
    private int cLoopTime;

    public string videoCachePath
    {
        get
        {
            return Application.persistentDataPath + "/VideoCache/";
        }
    }
    public string imageCachePath
    {
        get
        {
            return Application.persistentDataPath + "/ImageCache/";
        }
    }

    enum XYXFileType
    {
        Video,
        Image,
    }
    private XYXFileType fileType = XYXFileType.Image;
    private bool isLoaded = false;
    /// <summary>
    /// Tracks enabled state through OnEnable and OnDisable. It gates heartbeat counting and whether
    /// loaded content is scaled up.
    /// </summary>
    private bool isVisible = true;

    private void Awake()
    {
        Init();
    }

    public void OnEnable()
    {
        SetVisible(true);
    }

    public void OnDisable()
    {
        SetVisible(false);
    }

    private bool isInited = false;
    /// <summary>
    /// The flag makes Init run once, so showScaleV3 records bindObj's scale before OnClick or
    /// SetVisible set it to zero. A later capture would record zero.
    /// </summary>
    private void Init()
    {
        if (isInited) return;
        isInited = true;
        showScaleV3 = bindObj.transform.localScale;
    }


    void Start()
    {
        Debug.Log("PushItem Start~~~~~~~~~~");
        if (!Directory.Exists(videoCachePath))
        {
            Directory.CreateDirectory(videoCachePath);
        }
        if (!Directory.Exists(imageCachePath))
        {
            Directory.CreateDirectory(imageCachePath);
        }
        // dataIndex is still -1 here, so no click is reported and no index is returned; this only
        // picks the first entry.
        OnClick();

        mediaPlayer.Events.AddListener(OnMediaPlayerEvent);

    }

    public void OnMediaPlayerEvent(MediaPlayer mp, MediaPlayerEvent.EventType et, ErrorCode errorCode)
    {
        switch (et)
        {
            // The video paths of OnClick never call SetVisible, so this event is what restores
            // bindObj's scale for video entries.
            case MediaPlayerEvent.EventType.FirstFrameReady:
                Debug.Log("OnMediaPlayerEvent Started");
                if (isVisible) SetVisible(true);
                break;
            case MediaPlayerEvent.EventType.FinishedPlaying:
                Debug.Log("OnMediaPlayerEvent FinishedPlaying");
                break;
            default:
                break;

        }
    }
    /// <summary>
    /// Only a URL ending in lowercase "mp4" counts as video. Any other URL, including other video
    /// formats, is handled as an image.
    /// </summary>
    XYXFileType GetFileType(string url)
    {
        if (url.EndsWith("mp4"))
        {
            return XYXFileType.Video;
        }
        else
        {
            return XYXFileType.Image;
        }
    }

    delegate void HandleFinishDownload(UnityWebRequest request);

    /// <summary>
    /// Images get a DownloadHandlerTexture so the callback can call GetContent. On an HTTP or
    /// network error it only logs: the callback does not run, so isLoaded stays false and bindObj
    /// stays at zero scale. The request is disposed right after the callback, so the callback must
    /// use its data immediately.
    /// </summary>
    IEnumerator DownLoad(string url, XYXFileType fileType, HandleFinishDownload finishFun)
    {
        UnityWebRequest request = UnityWebRequest.Get(url);
        request.timeout = 30;
        if (fileType == XYXFileType.Image)
        {
            request.downloadHandler = new DownloadHandlerTexture();
        }

        yield return request.SendWebRequest();

        if (request.isHttpError || request.isNetworkError)
        {
            Debug.Log("download error  =>   " + request.error);
        }
        else
        {
            if (finishFun != null) finishFun(request);
        }
        request.Dispose();
    }

    // string.GetHashCode changes from one start to the next on .NET; the cache names must not.
    static int UrlHash(string url) { int h = 0; foreach (char c in url) h = h * 31 + c; return h; }

    string SaveImageCache(string url, byte[] data)
    {
        // The raw bytes are stored under a .png name whatever the source format. OnClick's cache
        // check builds the same name.
        string imgFile = imageCachePath + UrlHash(url) + ".png";
        File.WriteAllBytes(imgFile, data);
        return imgFile;
    }

    string SaveVideoCache(string url, byte[] data)
    {
        // Empty data is only logged, and the file is still written.
        if (data.Length == 0)
        {
            Debug.LogError("SaveVideoCache:data length is 0");
        }
        string videoFile = videoCachePath + UrlHash(url) + ".mp4";
        File.WriteAllBytes(videoFile, data);
        return videoFile;
    }

    public void OnClick() { OnClick(true); }

    /// <summary>
    /// isHandleClick is false when the heartbeat rotates entries, so rotation does not report a
    /// click.
    /// </summary>
    public void OnClick(bool isHandleClick)
    {
        Debug.Log("OnClick " + isHandleClick);
        cLoopTime = 0;


        // The held index goes back to the enabled queue before the next one is requested.
        if (dataIndex >= 0)
        {
            if (isHandleClick) HandleClick();
            XyxManager.Instance.PushToEnablePushData(dataIndex, pushKey);
        }

        //从启用的队列获取
        int enableIndex = XyxManager.Instance.GetEnablePushIndex(pushKey);
        if (enableIndex < 0)
        {
            bindObj.SetActive(false);
            return;
        }
        dataIndex = enableIndex;
        xyxItem = XyxManager.Instance.GetPushData(dataIndex, pushKey);
        // Hidden until loading finishes. isLoaded is false, so SetVisible cannot restore the scale
        // in the meantime.
        bindObj.transform.localScale = Vector3.zero;
        isLoaded = false;

        fileType = GetFileType(xyxItem.icon);

        // Only one display is active per entry: the media player for video, the RawImage for
        // images.
        mediaPlayer.enabled = fileType == XYXFileType.Video;
        iconRawImage.gameObject.SetActive(!mediaPlayer.enabled);
        if (fileType == XYXFileType.Video)
        {
            string videoFile = videoCachePath + UrlHash(xyxItem.icon) + ".mp4";
            if (File.Exists(videoFile))
            {
                Debug.Log("PushItem OnClick : " + videoFile);
                mediaPlayer.OpenVideoFromFile(MediaPlayer.FileLocation.RelativeToPeristentDataFolder, videoFile, true);
                XyxManager.Instance.Exposure(xyxItem.adShowUrl, xyxItem.icon);
                isLoaded = true;
                return;
            }
        }
        else if (fileType == XYXFileType.Image)
        {
            string imgFile = imageCachePath + UrlHash(xyxItem.icon) + ".png";
            if (File.Exists(imgFile))
            {
                Debug.Log("PushItem OnClick : " + imgFile);
                StartCoroutine(DownLoad("file:///" + imgFile, fileType, (UnityWebRequest w) =>
                {
                    iconRawImage.texture = DownloadHandlerTexture.GetContent(w);
                    XyxManager.Instance.Exposure(xyxItem.adShowUrl, xyxItem.icon);
                    isLoaded = true;
                    if (isVisible) SetVisible(true);
                }));
                return;
            }
        }
        //下载资源
        // The download may end after another item is picked, so it keeps its own item and type.
        XYXItem item = xyxItem;
        XYXFileType type = fileType;
        StartCoroutine(DownLoad(item.icon, type, (UnityWebRequest w) =>
        {
            Debug.Log("PushItem OnClick22 : " + item.icon);
            if (type == XYXFileType.Video)
            {
                // The video opens from the file just written, not from memory.
                string videoFile = SaveVideoCache(item.icon, w.downloadHandler.data);
                mediaPlayer.OpenVideoFromFile(MediaPlayer.FileLocation.RelativeToPeristentDataFolder, videoFile, true);
                isLoaded = true;
            }
            else if (type == XYXFileType.Image)
            {
                iconRawImage.texture = DownloadHandlerTexture.GetContent(w);
                SaveImageCache(item.icon, w.downloadHandler.data);
                isLoaded = true;
                if (isVisible) SetVisible(true);
            }
            // Exposure is reported only after a successful download. A failed request never
            // reaches this callback.
            XyxManager.Instance.Exposure(item.adShowUrl, item.icon);
        }));
    }

    //内容点击
    void HandleClick()
    {
        Debug.Log("handleClick : " + dataIndex);
        // Reports the entry currently held, before OnClick replaces it.
        XyxManager.Instance.handleClick(xyxItem);
    }


    //============================== loop
    float unscaledTime = 0f;
    private void Update()
    {

        // Unscaled time keeps the heartbeat running while timeScale is 0. The timer resets to 0
        // rather than subtracting, so a tick at 1.02 seconds drops the extra 0.02.
        unscaledTime += Time.unscaledDeltaTime;
        if (unscaledTime >= 1)
        {
            HeatBeat();
            unscaledTime = 0;
        }
    }

    void OnDestroy()
    {
        // Gives the held index back to the manager when this item is destroyed.
        if (dataIndex >= 0 && XyxManager.Instance)
        {
            XyxManager.Instance.PushToEnablePushData(dataIndex, pushKey);
        }
    }
    void OnApplicationQuit()
    {
        // Clearing the index on quit makes OnDestroy skip giving it back during shutdown.
        dataIndex = -1;
    }

    void HeatBeat()
    {
        if (!isVisible) return;
        cLoopTime++;
        // With loopTime 15, the 15th visible second calls Loop. For images Loop does nothing, and
        // the count keeps rising until the next OnClick resets it.
        if (cLoopTime >= loopTime)
        {
            Loop();
        }
    }
    void Loop()
    {
        if (fileType == XYXFileType.Video && isVisible)
        {
            OnClick(false);
        }
    }
    /// <summary>
    /// The parameter shadows the field, hence the this assignment. Calling Init here captures
    /// showScaleV3 even if SetVisible runs before Awake.
    /// </summary>
    public void SetVisible(bool isVisible)
    {
        Debug.Log("SetVisible : " + isVisible);
        this.isVisible = isVisible;
        Init();
        if (isVisible && isLoaded)
        {
            bindObj.transform.localScale = showScaleV3;
        }
        else
        {
            bindObj.transform.localScale = Vector3.zero;
        }

        // Play and Pause are called for images too, while the media player is disabled.
        if (isVisible)
        {
            mediaPlayer.Play();
        }
        else
        {
            mediaPlayer.Pause();
        }
    }

}
