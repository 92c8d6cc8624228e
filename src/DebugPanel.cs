/*
 * Runs a debug overlay that shows frame rate, managed memory, graphics tier and running time. It
 * also shows accumulated alerts and raises a static skip flag from a button. Awake finds the child
 * widgets by name and hides both panels, so Open, ToggleLog and Update depend on it having run.
 * While enabled, the panel subscribes to Unity's log callback. While the info panel is active,
 * Update averages frame rates over half-second windows before it refreshes the labels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class DebugPanel : MonoBehaviour {
    /// <summary>
    /// This field is static and shared by all calls, so each alert is added to the earlier ones
    /// with a comma between them.
    /// </summary>
    private static string alertText = string.Empty;

    public static void ShowDevAlert(string alert = "") {
        if (alertText != string.Empty) {
            alertText += ", ";
        }

        alertText += alert;
        // The panel is found in the scene on each call, so this static method needs a Canvas
        // object with DebugPanel and DebugAlert somewhere below it.
        GameObject canvasObj = GameObject.Find("Canvas");
        GameObject panelObj = GameUtils.FindDeepChild(canvasObj, "DebugPanel");
        panelObj.SetActive(true);
        GameObject dev = GameUtils.FindDeepChild(panelObj, "DebugAlert");
        dev.SetActive(true);
        Text devText = dev.GetComponentInChildren<Text>();
        devText.text = "ALERT: " + alertText;
    }

    /// <summary>
    /// This is the number of bytes in a mebibyte (1024 * 1024); it turns GC.GetTotalMemory into
    /// megabytes.
    /// </summary>
    public const float Mega = 1048576.0f;

    /// <summary>
    /// The flag is static so other code can check whether the skip button is held; pointer down
    /// sets it and pointer up clears it.
    /// </summary>
    public static bool SkipPressed;

    protected GameObject DebugInfoPanel, LogPanel;
    protected Text FPSLabel,
        MEMLabel,
        TierLabel,
        TimeLabel,
        LogText;

    protected ScrollRect LogScrollRect;

    public void Open() {
        DebugInfoPanel.SetActive(true);
    }

    public void Close() {
        DebugInfoPanel.SetActive(false);
    }

    public void UnlockAllCards() {
        CreateData.Instance.UnlockAll();
    }

    public void ToggleLog() {
        LogPanel.SetActive(!LogPanel.activeSelf);
        ScrollToBottom();
    }

    public void OnSkipPointerDown() {
        SkipPressed = true;
    }

    public void OnSkipPointerUp() {
        SkipPressed = false;
    }

    public void Awake() {
        DebugInfoPanel = GameUtils.FindDeepChild(gameObject, "DebugInfoPanel");
        LogPanel = GameUtils.FindDeepChild(gameObject, "LogPanel");
        LogPanel.SetActive(false);
        FPSLabel = GameUtils.FindDeepChild(gameObject, "FPSLabel").GetComponent<Text>();
        MEMLabel = GameUtils.FindDeepChild(gameObject, "MEMLabel").GetComponent<Text>();
        TierLabel = GameUtils.FindDeepChild(gameObject, "TierLabel").GetComponent<Text>();
        TimeLabel = GameUtils.FindDeepChild(gameObject, "TimeLabel").GetComponent<Text>();
        LogText = GameUtils.FindDeepChild(gameObject, "LogText").GetComponent<Text>();
        LogText.text = string.Empty;
        LogScrollRect = GameUtils.FindDeepChild(gameObject, "LogScrollRect").GetComponent<ScrollRect>();
        TierLabel.text = Graphics.activeTier.ToString();
        Close();
        timer = 0;
    }

    public void OnEnable() {
        Application.logMessageReceived += logMessageReceived;
    }

    public void OnDisable() {
        Application.logMessageReceived -= logMessageReceived;
    }

    public const float INTERVAL = 0.5f;
    float totalFPS = 0;
    int frames;
    float timer;
    public void Update() {
        if (DebugInfoPanel.activeSelf) {
            timer += Time.deltaTime;
            // Time.timeScale / deltaTime gives the scaled rate for this frame; with timeScale 1
            // and deltaTime 0.02 it adds 50. A zero deltaTime adds nothing but still counts as a
            // frame.
            totalFPS += Time.deltaTime > 0 ? Time.timeScale / Time.deltaTime : 0;
            frames++;
            if (timer >= INTERVAL) {
                // frames is at least 1 here because it was incremented just above, so the division
                // is always defined.
                float fps = totalFPS / frames;
                FPSLabel.text = "FPS: " + fps.ToString("F2");
                // Passing false reads the current managed heap size without forcing a garbage
                // collection first.
                float mem = System.GC.GetTotalMemory(false) / Mega;
                MEMLabel.text = "MB: " + mem.ToString("F2");
                timer = 0;
                totalFPS = 0;
                frames = 0;

                // TotalMinutes keeps growing past an hour, so 3725 seconds shows as 62:05.
                TimeSpan t = TimeSpan.FromSeconds(Time.realtimeSinceStartup);
                TimeLabel.text = string.Format("Time: {0}:{1:00}", (int)t.TotalMinutes, t.Seconds);
            }
        }
    }

    private void logMessageReceived(string logString, string stackTrace, LogType type) {
        if (GameUtils.True()) return;

        switch (type) {
            case LogType.Error:
                LogText.text += "<color='#FF0000'>ERROR: ";
                break;
            case LogType.Exception:
                LogText.text += "<color='#FF0000'>EXCEPTION: ";
                break;
            case LogType.Warning:
                LogText.text += "<color='#00BA3C'>WARNING: ";
                break;
            case LogType.Log:
                LogText.text += "<color='#0600BA'>LOG: ";
                break;
            case LogType.Assert:
                LogText.text += "<color='#0600BA'>ASSERT: ";
                break;
            default: break;
        }

        LogText.text += logString + "\n</color>";

        ScrollToBottom();
    }

    /// <summary>
    /// A normalized y of 0 is the bottom of a ScrollRect's content, which brings the newest log
    /// line into view.
    /// </summary>
    protected void ScrollToBottom() {
        Vector2 pos = LogScrollRect.normalizedPosition;
        pos.y = 0;
        LogScrollRect.normalizedPosition = pos;
    }
}
