/*
 * Registers four named scene builders with Driver and defines what each scene contains. A builder
 * only creates objects and sets their fields, as the inspector would. The engine runs it while
 * loading and wakes the new root objects in creation order after it returns, so every field set
 * here is in place before any Awake. PR2 and Prologue name their follow-up scenes by string, and
 * Scene01 also loads all era data from the JSON file.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The game's scenes, each holding what its Unity scene file would hold. Fields are set here, as
/// the inspector would, before the objects awake.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        // LoadScene accepts only these names; any other name logs an error and loads nothing.
        Driver.RegisterScene("PR2", BuildPR2);
        Driver.RegisterScene("MainMenu", BuildMainMenu);
        Driver.RegisterScene("Prologue", BuildPrologue);
        Driver.RegisterScene("Scene01", BuildScene01);
    }

    static void BuildPR2()
    {
        var canvas = MakeCanvas("Canvas");
        var timeline = canvas.AddComponent<PrologueTimelineController>();
        // Holds one (in, out) transition pair per page, so three pages are built.
        var transitions = new[]
        {
            (PrologueTimelineController.TransitionType.Fade, PrologueTimelineController.TransitionType.Slide),
            (PrologueTimelineController.TransitionType.Slide, PrologueTimelineController.TransitionType.ScalePop),
            (PrologueTimelineController.TransitionType.ComicPop, PrologueTimelineController.TransitionType.ComicPop),
        };
        for (int i = 0; i < transitions.Length; i++)
        {
            // Page i gets panel Page{i+1} and one two-second clip prologue_voice_{i+1}, so the
            // first page is Page1 with prologue_voice_1.
            timeline.pages.Add(new PrologueTimelineController.ProloguePage
            {
                panel = MakePanel($"Page{i + 1}", canvas),
                inTransition = transitions[i].Item1,
                outTransition = transitions[i].Item2,
                voiceLines = new List<PrologueTimelineController.VoiceLine>
                {
                    new PrologueTimelineController.VoiceLine { clip = EraData.Clip($"prologue_voice_{i + 1}", 2f) }
                }
            });
        }
        // The first page speaks two lines, so a skip during its first line shows on screen.
        timeline.pages[0].voiceLines.Add(new PrologueTimelineController.VoiceLine { clip = EraData.Clip("prologue_voice_1b", 2f) });
        timeline.sceneToLoad = "MainMenu";
    }

    static void BuildMainMenu()
    {
        var menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
        var canvas = MakeCanvas("Canvas");
        var continueButton = MakePanel("ContinueButton", canvas);
        // The button is a blank panel with the label as a child text object, so Show lists the
        // label's text.
        MakeText("ContinueLabel", continueButton, "Продолжить");
        menu.continueButton = continueButton;
        new GameObject("LevelLoader").AddComponent<LevelLoader>();
    }

    static void BuildPrologue()
    {
        var prologue = new GameObject("Prologue").AddComponent<PrologueController>();
        var canvas = MakeCanvas("Canvas");
        prologue.panels = new[] { MakePanel("Panel1", canvas), MakePanel("Panel2", canvas), MakePanel("Panel3", canvas) };
        prologue.gameSceneName = "Scene01";
    }

    static void BuildScene01()
    {
        // Created first, so the AudioManager wakes before every other object in this scene.
        new GameObject("AudioManager").AddComponent<AudioManager>();

        var faderCanvas = MakeCanvas("FaderCanvas");
        var fadeImage = MakePanel("FadeImage", faderCanvas);
        // The fader component sits on the canvas object, while its image and canvas group sit on
        // the child panel. Show reports this group's alpha on a line of its own.
        var fader = faderCanvas.AddComponent<ScreenFader>();
        fader.fadeCanvas = faderCanvas.GetComponent<Canvas>();
        fader.fadeImage = fadeImage.AddComponent<Image>();
        fader.fadeCanvasGroup = fadeImage.AddComponent<CanvasGroup>();

        var uiCanvas = MakeCanvas("UICanvas");
        var eraFade = MakePanel("EraFade", uiCanvas);
        // The era fade panel is black and carries the canvas group handed to EraManager.
        eraFade.AddComponent<Image>().color = Color.black;
        var eraManager = new GameObject("EraManager").AddComponent<EraManager>();
        // Reads eras.json from the default path during the build, so a read or parse failure
        // throws out of the scene switch.
        eraManager.eras = EraData.Load();
        eraManager.fadeCanvasGroup = eraFade.AddComponent<CanvasGroup>();

        var background = MakePanel("Background", uiCanvas);
        var visuals = new GameObject("EraVisualsController").AddComponent<EraVisualsController>();
        visuals.uiBackgroundImage = background.AddComponent<Image>();

        new GameObject("Menu").AddComponent<Menu>();
        MakePanel("FadeSimple", uiCanvas).AddComponent<FadeSimple>();
        // Created last, so Bootstrap wakes after every other object in the scene.
        new GameObject("Bootstrap").AddComponent<Bootstrap>();
    }

    static GameObject MakeCanvas(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go;
    }

    // A blank placeholder panel stretched over its parent.
    static GameObject MakePanel(string name, GameObject parent)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // worldPositionStays false keeps the local layout instead of compensating for the parent's
        // transform.
        rt.SetParent(parent.transform, false);
        // Anchors spanning 0 to 1 with a zero size delta make the panel exactly cover its parent.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    static void MakeText(string name, GameObject parent, string text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<TextMeshProUGUI>().text = text;
    }
}
