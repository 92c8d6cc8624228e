/*
 * Boots the scene twice in one test: the first boot is a first run, quitting saves, and the
 * rebooted scene reads that save, with no exception logged throughout.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The start of example/: the scene boots to ready with no exception, and quitting saves.</summary>
public class StartTests : EngineTest
{
    readonly List<string> exceptions = new List<string>();

    void Boot()
    {
        Application.logMessageReceived += (c, s, t) => { if (t == LogType.Exception) exceptions.Add(c); };
        Scene.Boot();
        Assert.True(Slimer.Ready);
    }

    [Fact]
    public void BootsToReadyAndASecondStartIsNoFirstRun()
    {
        Boot();
        Assert.True(Slimer.Instance.IsFirstRun);
        Actions.Run("call Slimer.ShowSlimeSelection");
        Assert.Contains("Ocean Blue", Actions.Run("show Tab.Premade"));
        Host.Quit();
        // Removes every root object so the second boot starts from an empty scene.
        foreach (var root in Host.AllObjects.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(root);

        // Reuses SaveDir so the second boot finds what quitting saved.
        Host.Init(Path.Combine(Root, "Assets"), SaveDir);
        Boot();
        Assert.False(Slimer.Instance.IsFirstRun);
        Assert.Empty(exceptions);
    }
}
