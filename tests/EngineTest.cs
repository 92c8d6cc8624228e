/*
 * A base for tests that each start the engine on a fresh save folder in the temp directory and
 * delete it on dispose, with all tests run one after another.
 */
using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts a fresh engine with its own save folder.</summary>
public abstract class EngineTest : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps each test's saves apart.
    /// </summary>
    protected readonly string SaveDir = Path.Combine(Path.GetTempPath(), "slime-test-" + Guid.NewGuid().ToString("N"));

    public static string Root
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "Assets"))) d = d.Parent;
            return d.FullName;
        }
    }

    protected EngineTest()
    {
        Host.Init(Path.Combine(Root, "Assets"), SaveDir);
    }

    public void Dispose()
    {
        // A folder that cannot be deleted is left behind without failing the test.
        try { Directory.Delete(SaveDir, true); } catch (IOException) { }
    }
}
