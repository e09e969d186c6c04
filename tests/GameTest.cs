using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts on a fresh engine with the host's scenes and a temporary PlayerPrefs file.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected const float Dt = 1f / 60f;
    readonly string prefsPath = Path.Combine(Path.GetTempPath(), $"prefs-{Guid.NewGuid():N}.json");

    protected GameTest()
    {
        Driver.PlayerPrefsPath = prefsPath;
        Driver.Reset();
        Scenes.Register();
    }

    public void Dispose()
    {
        Driver.Reset();
        File.Delete(prefsPath);
    }

    protected static void Key(KeyCode key) => Driver.Frame(Dt, new FrameInput { KeysDown = { key } });
    protected static void Wait(float seconds) => Driver.Run(seconds, Dt);
    protected static T Find<T>() => Driver.FindAll<T>().FirstOrDefault();
}
