using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Page = PrologueTimelineController.ProloguePage;
using Voice = PrologueTimelineController.VoiceLine;

// Jobs 5 (main menu), 6 (prologue panels) and 7 (prologue timeline).
public class MenuAndPrologueTests : GameTest
{
    /// <summary>
    /// Must match the key the game saves under, or the menu tests would read a different save.
    /// </summary>
    const string SaveKey = "KoridorSave";

    static MainMenuController OpenMenu()
    {
        Driver.Start("MainMenu");
        // One frame runs before the lookup so the menu has finished setting up, for example the
        // Continue button's visibility.
        Driver.Frame(Dt);
        return Find<MainMenuController>();
    }

    /// <summary>
    /// Substring match, so a log entry only has to contain the text.
    /// </summary>
    static bool Logged(string text) => Driver.Logs.Any(l => l.Contains(text));

    // ---- Job 5: main menu ----

    [Fact]
    public void NewGameClearsTheSaveAndOpensThePrologue()
    {
        SaveSystem.SaveEra(SaveKey, 1);
        var menu = OpenMenu();

        menu.OnNewGame();
        Driver.Frame(Dt);

        Assert.Equal("Prologue", Driver.SceneName);
        Assert.False(SaveSystem.HasSave(SaveKey));
    }

    [Fact]
    public void ContinueIsShownAndWorksOnlyWithASave()
    {
        var menu = OpenMenu();
        // Without a save, Continue is hidden, and calling it only logs and stays in the menu.
        Assert.False(menu.continueButton.activeSelf);
        menu.OnContinue();
        Driver.Frame(Dt);
        Assert.Equal("MainMenu", Driver.SceneName);
        Assert.True(Logged("[MainMenu] OnContinue: no save found."));

        SaveSystem.SaveEra(SaveKey, 1);
        menu = OpenMenu();
        Assert.True(menu.continueButton.activeSelf);
        menu.OnContinue();
        Driver.Frame(Dt);
        Assert.Equal("Scene01", Driver.SceneName);
    }

    [Fact]
    public void EmptySceneNamesLogTheirErrorAndLoadNothing()
    {
        SaveSystem.SaveEra(SaveKey, 1);
        var menu = OpenMenu();
        // With every scene name empty, each entry point should log its own error and attempt no
        // load at all.
        menu.mainGameScene = "";
        menu.prologueScene = "";

        menu.OpenScene("");
        menu.OnContinue();
        menu.OnNewGame();
        Driver.Frame(Dt);

        Assert.Equal("MainMenu", Driver.SceneName);
        Assert.True(Logged("Error: [MainMenu] OpenScene: имя сцены пустое!"));
        Assert.True(Logged("Error: [MainMenu] Main game scene name is empty!"));
        Assert.True(Logged("Error: [MainMenu] Prologue scene name is empty!"));
        Assert.DoesNotContain(Driver.Logs, l => l.Contains("couldn't be loaded"));
    }

    [Fact]
    public void OpenSceneLoadsTheNamedScene()
    {
        OpenMenu().OpenScene("PR2");
        Driver.Frame(Dt);
        Assert.Equal("PR2", Driver.SceneName);
    }

    [Fact]
    public void ExitRequestsQuit()
    {
        OpenMenu().OnExit();
        Assert.True(Driver.QuitRequested);
    }

    [Fact]
    public void GameMenuLoadSceneOpensTheNamedSceneOrElseItsConfiguredOne()
    {
        Driver.Start("Scene01");
        Driver.Frame(Dt);

        Find<Menu>().LoadScene("Prologue");
        Driver.Frame(Dt);
        Assert.Equal("Prologue", Driver.SceneName);

        Driver.Start("Scene01");
        Driver.Frame(Dt);
        // An empty name falls back to the menu's configured scene, here MainMenu.
        Find<Menu>().LoadScene("");
        Driver.Frame(Dt);
        Assert.Equal("MainMenu", Driver.SceneName);
    }

    // ---- Job 6: prologue panels ----

    [Fact]
    public void ProloguePanelsAdvanceOnKeyAndClickThenGameLoads()
    {
        Driver.Start("Prologue");
        Driver.Frame(Dt);
        var panels = Find<PrologueController>().panels;
        Assert.Equal(new[] { true, false, false }, panels.Select(p => p.activeSelf));

        Key(KeyCode.Space);
        Assert.Equal(new[] { false, true, false }, panels.Select(p => p.activeSelf));
        // A mouse press advances the same way a key does.
        Driver.Frame(Dt, new FrameInput { MouseDown = true });
        Assert.Equal(new[] { false, false, true }, panels.Select(p => p.activeSelf));
        Assert.Equal("Prologue", Driver.SceneName);

        // A key on the last panel loads the game instead of advancing.
        Key(KeyCode.Return);
        Assert.Equal("Scene01", Driver.SceneName);
    }

    [Fact]
    public void PrologueAutoAdvancesAndSkipLoadsTheGame()
    {
        Driver.Start("Prologue");
        var prologue = Find<PrologueController>();
        prologue.autoAdvance = true;
        prologue.autoAdvanceSeconds = 1f;
        Driver.Frame(Dt);

        // Just past the one-second auto-advance.
        Wait(1.05f);
        Assert.Equal(new[] { false, true, false }, prologue.panels.Select(p => p.activeSelf));

        // Skip hides every panel at once, and the scene loads on the next frame.
        prologue.SkipPrologue();
        Assert.All(prologue.panels, p => Assert.False(p.activeSelf));
        Driver.Frame(Dt);
        Assert.Equal("Scene01", Driver.SceneName);
    }

    [Fact]
    public void PrologueWithoutPanelsLoadsTheGameAtOnce()
    {
        // A prologue with no panels loads its game scene on the first frame.
        Driver.RegisterScene("NoPanels", () => new GameObject("Prologue").AddComponent<PrologueController>().gameSceneName = "Scene01");
        Driver.Start("NoPanels");
        Driver.Frame(Dt);
        Assert.Equal("Scene01", Driver.SceneName);
    }

    // ---- Job 7: prologue timeline ----

    static PrologueTimelineController StartPR2()
    {
        Driver.Start("PR2");
        return Find<PrologueTimelineController>();
    }

    static bool[] Shown(PrologueTimelineController t) => t.pages.Select(p => p.panel.activeSelf).ToArray();

    [Fact]
    public void TimelinePlaysPagesWithTheirVoicesInOrderThenLoadsTheMenu()
    {
        var timeline = StartPR2();
        var voice = timeline.GetComponent<AudioSource>();

        Wait(1f);
        Assert.Equal(new[] { true, false, false }, Shown(timeline));
        Assert.Equal(1f, timeline.pages[0].panel.GetComponent<CanvasGroup>().alpha);
        Assert.True(voice.isPlaying);
        Assert.Equal("prologue_voice_1", voice.clip.name);

        // At 3.5 s the first page's second voice line has taken over.
        Wait(2.5f);
        Assert.Equal("prologue_voice_1b", voice.clip.name);

        Wait(3f);
        Assert.Equal(new[] { false, true, false }, Shown(timeline));
        Assert.Equal("prologue_voice_2", voice.clip.name);
        Assert.Equal(Vector2.zero, timeline.pages[1].panel.GetComponent<RectTransform>().anchoredPosition);

        // About 13 s in, the last page has ended and the menu is loaded.
        Wait(6.5f);
        Assert.Equal("MainMenu", Driver.SceneName);
    }

    [Fact]
    public void TimelineIgnoresKeysUntilSkipUnlocksThenSkipsThePage()
    {
        var timeline = StartPR2();
        Wait(0.9f);
        Key(KeyCode.Space); // page 1 shown at 0.6 s, skip locked for 1 s
        Wait(0.8f);
        Assert.Equal(new[] { true, false, false }, Shown(timeline));

        Key(KeyCode.Space);
        Wait(0.8f); // page 1's voice alone would keep it until about 3.2 s
        Assert.Equal(new[] { false, true, false }, Shown(timeline));
        Assert.False(timeline.GetComponent<AudioSource>().isPlaying);
    }

    static GameObject Panel(string name, GameObject canvas)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(canvas.transform, false);
        rt.anchorMin = Vector2.zero; // stretched over the canvas, as a page is
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    static void TimelineScene(bool withAudio, params Page[] pages)
    {
        Driver.RegisterScene("Timeline", () =>
        {
            // With an AudioManager present, voices play through its voiceSource; without one,
            // through the timeline's own AudioSource.
            if (withAudio) new GameObject("AudioManager").AddComponent<AudioManager>();
            var canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            var timeline = canvas.AddComponent<PrologueTimelineController>();
            // Zero removes the skip lock that PR2 keeps for its first second, so keys count as
            // soon as a page shows.
            timeline.skipAfterSeconds = 0f;
            for (int i = 0; i < pages.Length; i++) pages[i].panel = Panel($"Page{i + 1}", canvas);
            timeline.pages.AddRange(pages);
            timeline.sceneToLoad = "MainMenu";
        });
        Driver.Start("Timeline");
    }

    /// <summary>
    /// A one-line voice list made from a generated clip of the given length.
    /// </summary>
    static List<Voice> Voices(string name, float seconds, bool block = false) =>
        new List<Voice> { new Voice { clip = EraData.Clip(name, seconds), blockSkipWhilePlaying = block } };

    [Fact]
    public void BlockingVoiceIgnoresKeysWhileItPlays()
    {
        // The 3 s blocking voice is still playing when the key arrives at 1 s, so the key is
        // ignored.
        TimelineScene(true, new Page { voiceLines = Voices("block", 3f, block: true) }, new Page());
        var timeline = Find<PrologueTimelineController>();

        Wait(1f);
        Key(KeyCode.Space);
        Wait(0.8f);

        Assert.Equal(new[] { true, false }, Shown(timeline));
        Assert.True(AudioManager.Instance.voiceSource.isPlaying);
        Assert.Equal("block", AudioManager.Instance.voiceSource.clip.name);
    }

    [Fact]
    public void ForcedAdvanceMovesOnBeforeTheVoiceEnds()
    {
        TimelineScene(false,
            new Page { forceAutoAdvance = true, forceAutoAdvanceTime = 1f, voiceLines = Voices("long", 10f) },
            new Page { minDisplayTime = 20f });
        var timeline = Find<PrologueTimelineController>();

        Wait(3f); // 0.6 s in + 1 s forced + 0.6 s out
        Assert.Equal(new[] { false, true }, Shown(timeline));
        Assert.False(timeline.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void APageWithoutVoicesStaysItsMinimumTimeOnce()
    {
        TimelineScene(false, new Page { minDisplayTime = 1f }, new Page { minDisplayTime = 20f });
        var timeline = Find<PrologueTimelineController>();

        Wait(2.5f); // 0.6 s in + 1 s shown + 0.6 s out
        Assert.Equal(new[] { false, true }, Shown(timeline));
    }

    static List<Voice> TwoVoices(string name) =>
        new List<Voice> { Voices(name + "1", 2f)[0], Voices(name + "2", 2f)[0] };

    // The clip of the voice that plays this frame, or null.
    static string Heard(PrologueTimelineController t)
    {
        var voice = t.GetComponent<AudioSource>();
        return voice.isPlaying ? voice.clip.name : null;
    }

    [Fact]
    public void PagesWithDefaultSlidesRestOnScreenWhileTheirVoicePlays()
    {
        TimelineScene(false, new Page { voiceLines = Voices("p0", 2f) }, new Page { voiceLines = Voices("p1", 2f) },
                      new Page { voiceLines = Voices("p2", 2f) });
        var timeline = Find<PrologueTimelineController>();
        var seen = new HashSet<string>();

        // 900 frames bound the loop, which also ends when the scene changes and the timeline is
        // gone.
        for (int i = 0; i < 900 && Driver.SceneName == "Timeline"; i++)
        {
            Driver.Frame(Dt);
            string clip = Driver.SceneName == "Timeline" ? Heard(timeline) : null;
            // Each clip is checked only the first time it is heard.
            if (clip == null || !seen.Add(clip)) continue;
            Wait(0.5f);
            // The digit in the clip name gives the page index, for example "p2" gives page 2.
            Assert.Equal(Vector2.zero, timeline.pages[clip[1] - '0'].panel.GetComponent<RectTransform>().anchoredPosition);
        }

        Assert.Equal(new[] { "p0", "p1", "p2" }, seen.OrderBy(c => c));
        Assert.Equal("MainMenu", Driver.SceneName);
    }

    [Fact]
    public void SkippingATwoLinePageEndsItsVoicesThereAndTheNextPageSpeaks()
    {
        TimelineScene(false, new Page { voiceLines = TwoVoices("a") }, new Page { voiceLines = TwoVoices("b") });
        var timeline = Find<PrologueTimelineController>();
        Wait(1f);
        Assert.Equal("a1", Heard(timeline));

        // Skipping during "a1" must stop page a for good, so "a2" is never heard.
        Key(KeyCode.Space);
        var heard = new List<string>();
        for (int i = 0; i < 600 && Driver.SceneName == "Timeline"; i++)
        {
            string clip = Heard(timeline);
            // Records a clip only when it differs from the previous one, so a clip spanning many
            // frames counts once.
            if (clip != null && (heard.Count == 0 || heard[heard.Count - 1] != clip)) heard.Add(clip);
            Driver.Frame(Dt);
        }

        Assert.Equal(new[] { "b1", "b2" }, heard);
        Assert.Equal("MainMenu", Driver.SceneName);
    }

    [Fact]
    public void HoldLastPageKeepsItShownAndLoadsNothing()
    {
        var timeline = StartPR2();
        timeline.holdLastPage = true;

        // 14 s is past the 13 s at which PR2 otherwise loads the menu.
        Wait(14f);

        Assert.Equal("PR2", Driver.SceneName);
        Assert.Equal(new[] { false, false, true }, Shown(timeline));
        Assert.Equal(1f, timeline.pages[2].panel.GetComponent<CanvasGroup>().alpha);
    }
}
