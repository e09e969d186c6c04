/*
 * Checks era visuals, music and voice, screen fades and level loading through the singletons and
 * components the scenes create. Wait advances simulated time in 1/60 s frames, so values can be
 * caught part-way through a fade or transition. Some tests run Scene01 or MainMenu; others
 * register a small scene holding only the component under test.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Jobs 8 (era visuals), 9 (audio), 10 (fades) and 11 (level loader).
public class PresentationTests : GameTest
{
    // Scene01 after its era is applied and the fader has revealed it.
    static void StartGame(float settle = 1.5f)
    {
        // The default 1.5 s lets the opening fade and the era's setup finish before any assertion.
        Driver.Start("Scene01");
        Wait(settle);
    }

    /// <summary>
    /// Allows 0.01 either side, for volumes reached by easing.
    /// </summary>
    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.01f, expected + 0.01f);

    // ---- Job 8: era visuals ----

    [Fact]
    public void SavedEraIsShownWithItsCameraGroundBackgroundAndAmbient()
    {
        // Saving era 1 before the scene starts makes the game open on that era.
        SaveSystem.SaveEra("KoridorSave", 1);
        StartGame();
        var visuals = EraVisualsController.Instance;

        Assert.Equal(new Vector3(0f, 4f, -8f), visuals.cameraFollow.offset);
        Assert.Equal(new Color(0.3f, 0.42f, 0.3f, 1f), visuals.groundRenderer.material.color);
        Assert.Equal("bg_peter", visuals.uiBackgroundImage.sprite.name);
        Assert.Equal(new Color(0.85f, 0.9f, 1f, 1f), RenderSettings.ambientLight);
    }

    [Fact]
    public void ApplyEraWithoutAFaderChangesTheVisualsGradually()
    {
        Color ground = new Color(1f, 0f, 0f, 1f), ambient = new Color(0f, 0f, 1f, 1f);
        var era = ScriptableObject.CreateInstance<EraSO>();
        era.overrideCamera = true;
        era.cameraOffset = new Vector3(1f, 5f, -9f);
        era.groundMaterial = Driver.CreateMaterial("Ground", ground);
        era.backgroundSprite = Driver.CreateSprite("bg");
        era.ambientTint = ambient;
        // The scene holds the controller and the objects it drives but no ScreenFader, so ApplyEra
        // changes the visuals gradually.
        Driver.RegisterScene("Visuals", () =>
        {
            var v = new GameObject("Visuals").AddComponent<EraVisualsController>();
            v.cameraFollow = new GameObject("Camera").AddComponent<CameraFollow>();
            v.groundRenderer = GameObject.CreatePrimitive(PrimitiveType.Plane).GetComponent<Renderer>();
            var canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            var bg = new GameObject("Background");
            bg.transform.SetParent(canvas.transform, false);
            v.uiBackgroundImage = bg.AddComponent<Image>();
        });
        Driver.Start("Visuals");
        var visuals = EraVisualsController.Instance;

        visuals.ApplyEra(era);
        // After 0.3 s the offset's y lies between 2.6 and 4.9, short of the era's 5, so the camera
        // is still moving.
        Wait(0.3f);
        Assert.InRange(visuals.cameraFollow.offset.y, 2.6f, 4.9f);

        // By 1.5 s in all the transition has ended and every value matches the era.
        Wait(1.2f);
        Assert.Equal(era.cameraOffset, visuals.cameraFollow.offset);
        Assert.Equal(ground, visuals.groundRenderer.material.color);
        Assert.Same(era.backgroundSprite, visuals.uiBackgroundImage.sprite);
        Assert.Equal(ambient, RenderSettings.ambientLight);

        // A newer era during a transition wins, even one with fewer steps.
        var older = ScriptableObject.CreateInstance<EraSO>();
        older.overrideCamera = true;
        older.groundMaterial = Driver.CreateMaterial("Older", new Color(0f, 0f, 0f, 1f));
        var newer = ScriptableObject.CreateInstance<EraSO>();
        newer.groundMaterial = Driver.CreateMaterial("Newer", new Color(0f, 1f, 0f, 1f));
        visuals.ApplyEra(older);
        Wait(0.1f);
        // Applied 0.1 s into the older era's transition, the newer era's ground colour must remain
        // even though the newer era has no camera override.
        visuals.ApplyEra(newer);
        Wait(2f);
        Assert.Equal(newer.groundMaterial.color, visuals.groundRenderer.material.color);
    }

    // ---- Job 9: audio ----

    [Fact]
    public void EraMusicPlaysLoopedAndDucksUnderTheIntroVoice()
    {
        StartGame();
        var audio = AudioManager.Instance;
        var music = audio.musicSource;
        Assert.True(music.isPlaying);
        Assert.Equal("music_rus", music.clip.name);
        Assert.True(music.loop);
        Assert.True(audio.voiceSource.isPlaying);
        Assert.Equal("vadim_intro_rus", audio.voiceSource.clip.name);
        // While the intro voice plays, the music volume is musicVolume multiplied by duckAmount.
        Near(audio.musicVolume * audio.duckAmount, music.volume);

        Wait(1.5f); // the 2 s voice ends, then the duck eases back
        Assert.False(audio.voiceSource.isPlaying);
        Near(audio.musicVolume, music.volume);
    }

    [Fact]
    public void MusicCrossfadesToANewClipStopsAndEffectsPlay()
    {
        Driver.RegisterScene("Audio", () => new GameObject("AudioManager").AddComponent<AudioManager>());
        Driver.Start("Audio");
        var audio = AudioManager.Instance;
        var music = audio.musicSource;

        // Half a second covers the 0.2 s fade, so the volume has reached musicVolume.
        audio.PlayMusic(EraData.Clip("a", 30f), true, 0.2f);
        Wait(0.5f);
        Assert.Equal("a", music.clip.name);
        Assert.True(music.isPlaying);
        Near(audio.musicVolume, music.volume);

        // The old clip fades down before the swap: at 0.1 s it is still a at a partial volume, and
        // b follows by 0.5 s.
        audio.PlayMusic(EraData.Clip("b", 30f), true, 0.2f);
        Wait(0.1f);
        Assert.Equal("a", music.clip.name);
        Assert.InRange(music.volume, 0.1f, 0.7f);
        Wait(0.4f);
        Assert.Equal("b", music.clip.name);
        Near(audio.musicVolume, music.volume);

        // Stopping clears the clip once its fade is over.
        audio.StopMusic(0.2f);
        Wait(0.3f);
        Assert.False(music.isPlaying);
        Assert.Null(music.clip);

        audio.PlayMusic(EraData.Clip("c", 30f), true, 0.2f);
        Wait(0.5f);
        audio.StopMusic(1f);
        Wait(0.1f);
        // A PlayMusic during a one-second stop must not be cut off when that stop's fade would
        // have ended.
        audio.PlayMusic(EraData.Clip("d", 30f), true, 0.2f);
        Wait(1.5f); // past the end of the stop's fade
        Assert.True(music.isPlaying);
        Assert.Equal("d", music.clip.name);
        Near(audio.musicVolume, music.volume);

        // An effect plays at once on the effects source.
        audio.PlaySFX(EraData.Clip("fx", 0.5f));
        Assert.True(audio.sfxSource.isPlaying);
    }

    // ---- Job 10: fades ----

    [Fact]
    public void GameOpensBlackAndTheFaderRevealsIt()
    {
        Driver.Start("Scene01");
        var fader = ScreenFader.Instance;
        // Before any frame runs the overlay is fully opaque.
        Assert.Equal(1f, fader.fadeCanvasGroup.alpha);
        Assert.Equal(1f, fader.fadeImage.color.a);

        // The reveal ends at alpha 0 with the fade image deactivated.
        Wait(1.5f);
        Assert.Equal(0f, fader.fadeCanvasGroup.alpha);
        Assert.False(fader.fadeImage.gameObject.activeSelf);
    }

    [Fact]
    public void FaderSetsInstantlyAndFadeToggles()
    {
        StartGame();
        var fader = ScreenFader.Instance;
        var group = fader.fadeCanvasGroup;

        // The instant setters change group alpha, image alpha and raycast blocking without any
        // frame.
        fader.SetOpaqueInstant();
        Assert.Equal(1f, group.alpha);
        Assert.Equal(1f, fader.fadeImage.color.a);
        Assert.True(group.blocksRaycasts);
        fader.SetTransparentInstant();
        Assert.Equal(0f, group.alpha);
        Assert.Equal(0f, fader.fadeImage.color.a);
        Assert.False(group.blocksRaycasts);

        // Fade toggles: from transparent it fades to opaque over 0.2 s, and the next call fades
        // back.
        fader.Fade(0.2f);
        Wait(0.1f);
        Assert.InRange(group.alpha, 0.2f, 0.8f);
        Wait(0.2f);
        Assert.Equal(1f, group.alpha);
        fader.Fade(0.2f);
        Wait(0.3f);
        Assert.Equal(0f, group.alpha);
    }

    [Fact]
    public void FadeDoRunsItsActionWhileOpaqueThenReveals()
    {
        StartGame();
        var group = ScreenFader.Instance.fadeCanvasGroup;
        float? seen = null;

        // The action runs only once the overlay is fully opaque, recording alpha 1, and the
        // overlay then fades back to transparent.
        ScreenFader.Instance.FadeDo(() => seen = group.alpha, 0.2f);
        Wait(0.1f);
        Assert.Null(seen);
        Wait(0.6f);
        Assert.Equal(1f, seen);
        Assert.Equal(0f, group.alpha);
    }

    [Fact]
    public void FadeThenWaitAndDisableShowsBlackThenSwitchesTheOverlayOff()
    {
        StartGame();
        var fader = ScreenFader.Instance;

        // After 0.3 s the overlay is black and active; by 0.9 s it is transparent with the image
        // and canvas switched off.
        fader.FadeThenWaitAndDisable(0.3f, 0.2f, 0.2f);
        Wait(0.3f);
        Assert.True(fader.fadeImage.gameObject.activeSelf);
        Assert.Equal(1f, fader.fadeCanvasGroup.alpha);

        Wait(0.6f);
        Assert.False(fader.fadeImage.gameObject.activeSelf);
        Assert.False(fader.fadeCanvas.enabled);
        Assert.Equal(0f, fader.fadeCanvasGroup.alpha);

        // A later fade turns the image and canvas back on.
        fader.FadeToOpaque(0.2f); // a later fade shows the overlay again
        Wait(0.3f);
        Assert.True(fader.fadeImage.gameObject.activeSelf);
        Assert.True(fader.fadeCanvas.enabled);
        Assert.Equal(1f, fader.fadeCanvasGroup.alpha);
    }

    [Fact]
    public void FadeSimpleRunsItsActionAtFullAlphaAndEndsTransparent()
    {
        StartGame();
        var fade = Find<FadeSimple>();
        var image = fade.GetComponent<Image>();
        float? seen = null;

        // The image is part-way through its fade at 0.1 s, the action sees alpha 1, and the image
        // ends transparent.
        fade.FadeOutIn(0.2f, 0.2f, () => seen = image.color.a);
        Wait(0.1f);
        Assert.Null(seen);
        Assert.InRange(image.color.a, 0.2f, 0.8f);

        Wait(0.4f);
        Assert.Equal(1f, seen);
        Assert.Equal(0f, image.color.a);
    }

    // ---- Job 11: level loader ----

    [Fact]
    public void LevelLoaderLoadsTheGameWhichIsThenRevealed()
    {
        Driver.Start("MainMenu");
        // One frame lets the menu set itself up before the loader is looked up.
        Driver.Frame(Dt);

        var calledIn = new System.Collections.Generic.List<string>();
        // The callback records the active scene when it runs; it must run once, in Scene01.
        Find<LevelLoader>().LoadLevel("Scene01", () => calledIn.Add(Driver.SceneName));
        Wait(0.1f);
        Assert.Equal("Scene01", Driver.SceneName);

        Wait(1.5f);
        Assert.Equal(new[] { "Scene01" }, calledIn);
        Assert.Equal(0f, ScreenFader.Instance.fadeCanvasGroup.alpha);
    }

    [Fact]
    public void LevelLoaderLogsAnUnknownSceneAndStays()
    {
        Driver.Start("MainMenu");
        Driver.Frame(Dt);

        // An unknown scene name logs an error and leaves MainMenu loaded.
        Find<LevelLoader>().LoadLevel("Nowhere");
        Wait(0.1f);

        Assert.Equal("MainMenu", Driver.SceneName);
        Assert.Contains("Error: [LevelLoader] Failed to start loading scene 'Nowhere'.", Driver.Logs);
    }
}
