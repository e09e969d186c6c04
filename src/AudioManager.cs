using UnityEngine;
using System.Collections;

[DisallowMultipleComponent]
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    [Header("Sources")]
    public AudioSource musicSource;     // loops
    public AudioSource voiceSource;     // short VO
    public AudioSource sfxSource;       // one-shots

    [Header("Music / Ducking")]
    [Range(0f, 1f)] public float musicVolume = 0.8f;   // default volume for music
    [Range(0f, 1f)] public float duckAmount = 0.25f;   // how much to lower music while voice plays
    public float duckTime = 0.15f;                     // seconds to ease in/out

    // Coroutine refs
    private Coroutine duckCorr;
    private Coroutine voiceWaitCorr;
    private Coroutine crossfadeCorr;

    private bool isDucked = false; // whether music is currently ducked

    void Awake()
    {
        // A second instance removes its whole GameObject, not just this component, so anything
        // else on it goes too.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;

        // If sources aren't assigned, add them to this GO for convenience
        if (musicSource == null) musicSource = gameObject.AddComponent<AudioSource>();
        if (voiceSource == null) voiceSource = gameObject.AddComponent<AudioSource>();
        if (sfxSource == null) sfxSource = gameObject.AddComponent<AudioSource>();

        // Sensible defaults
        musicSource.loop = true;
        musicSource.playOnAwake = false;
        voiceSource.playOnAwake = false;
        sfxSource.playOnAwake = false;

        // music baseline volume
        musicSource.volume = musicVolume;
    }

    /* -----------------------
       Helper: compute target volume (considering duck)
       ----------------------- */
    float EffectiveTargetVolume()
    {
        // Example: musicVolume 0.8 with duckAmount 0.25 gives a ducked level of 0.2.
        return isDucked ? musicVolume * duckAmount : musicVolume;
    }

    /* -----------------------
       Music controls
       ----------------------- */
    public void PlayMusic(AudioClip clip, float fadeTime = 0.2f)
    {
        PlayMusic(clip, true, fadeTime);
    }
    public void PlayMusic(AudioClip clip, bool loop = true, float fadeTime = 0.2f)
    {
        if (clip == null) { Debug.LogWarning("[AudioManager] PlayMusic: clip is null"); return; }

        // if same clip already playing, just ensure loop state & volume
        if (musicSource.clip == clip && musicSource.isPlaying)
        {
            if (crossfadeCorr != null) { StopCoroutine(crossfadeCorr); crossfadeCorr = null; }
            SetMusicLoop(loop);
            musicSource.volume = EffectiveTargetVolume();
            return;
        }

        // Stop any in-flight crossfade and start a new one
        if (crossfadeCorr != null) StopCoroutine(crossfadeCorr);
        crossfadeCorr = StartCoroutine(CrossfadeMusic(clip, loop, fadeTime));
    }

    public void StopMusic(float fadeTime = 0.2f)
    {
        if (!musicSource.isPlaying) return;

        if (crossfadeCorr != null)
        {
            StopCoroutine(crossfadeCorr);
            crossfadeCorr = null;
        }

        // Tracked like a crossfade, so a later PlayMusic stops it before its callback can clear the
        // new clip.
        crossfadeCorr = StartCoroutine(FadeMusic(0f, fadeTime, () => { musicSource.Stop(); musicSource.clip = null; }));
    }

    public void SetMusicLoop(bool loop)
    {
        if (musicSource != null) musicSource.loop = loop;
    }

    IEnumerator CrossfadeMusic(AudioClip newClip, bool loop, float duration)
    {
        // Fade out current
        float t0 = 0f;
        // A stopped source fades out from 0, so the loop is only a delay of length duration before
        // the new clip starts.
        float startVol = musicSource.isPlaying ? musicSource.volume : 0f;
        // With duration 0 both loops are skipped, and the switch happens on the same frame.
        while (t0 < duration)
        {
            t0 += Time.unscaledDeltaTime;
            musicSource.volume = Mathf.Lerp(startVol, 0f, t0 / duration);
            yield return null;
        }
        musicSource.Stop();

        // Start new clip at zero and fade in to target.
        // Target is either normal musicVolume, or ducked volume if duck is active or starts now.
        musicSource.clip = newClip;
        musicSource.loop = loop;
        musicSource.volume = 0f;
        musicSource.Play();

        // Fade in
        t0 = 0f;
        while (t0 < duration)
        {
            t0 += Time.unscaledDeltaTime;
            // Re-reading the target each frame lets a duck started mid-fade bend the fade-in
            // toward the ducked level without a jump.
            float targetNow = EffectiveTargetVolume();
            musicSource.volume = Mathf.Lerp(0f, targetNow, t0 / duration);
            yield return null;
        }
        // Snaps to the exact target because the last frame's t0/duration can overshoot or
        // undershoot 1. Re-reading the target picks up a duck or un-duck that changed during the
        // fade-in.
        musicSource.volume = EffectiveTargetVolume();
        crossfadeCorr = null;
    }

    IEnumerator FadeMusic(float toVol, float duration, System.Action onComplete = null)
    {
        float from = musicSource.volume;
        float t0 = 0f;
        while (t0 < duration)
        {
            t0 += Time.unscaledDeltaTime;
            musicSource.volume = Mathf.Lerp(from, toVol, t0 / duration);
            yield return null;
        }
        musicSource.volume = toVol;
        onComplete?.Invoke();
    }

    /* -----------------------
       Ducking
       ----------------------- */
    public void DuckMusic(bool duck, float time = -1f)
    {
        if (time < 0f) time = duckTime;

        // A running crossfade is left to finish: its fade-in re-reads the ducked target.
        // Stop prior ducking coroutine
        if (duckCorr != null) StopCoroutine(duckCorr);
        duckCorr = StartCoroutine(DuckCoroutine(duck, time));
    }

    IEnumerator DuckCoroutine(bool duck, float time)
    {
        float from = musicSource.volume;
        // The flag is set before fading, so EffectiveTargetVolume already returns the new level. A
        // crossfade or PlayMusic call made during the duck then aims at the same level.
        isDucked = duck;
        float target = EffectiveTargetVolume();

        float t0 = 0f;
        while (t0 < time)
        {
            t0 += Time.unscaledDeltaTime;
            float destNow = EffectiveTargetVolume();
            // The fade starts from the volume at the moment of the call, so reversing a
            // half-finished duck carries on from the current level instead of jumping.
            musicSource.volume = Mathf.Lerp(from, destNow, t0 / time);
            yield return null;
        }
        musicSource.volume = EffectiveTargetVolume();
        duckCorr = null;
    }

    /* -----------------------
       Voice (optional helpers)
       ----------------------- */
    public void PlayVoice(AudioClip clip, float volume = 1f, bool duckMusic = true, System.Action onComplete = null)
    {
        // A null clip still fires onComplete so callers waiting on it are not left hanging. Music
        // is not ducked in this case.
        if (clip == null) { onComplete?.Invoke(); return; }

        // Cancel any previous wait (in case user starts another VO)
        if (voiceWaitCorr != null) { StopCoroutine(voiceWaitCorr); voiceWaitCorr = null; }

        // Duck before playback for smooth transition
        if (duckMusic) DuckMusic(true, -1f); // uses duckTime set in your inspector

        voiceSource.Stop();
        voiceSource.clip = clip;
        voiceSource.volume = Mathf.Clamp01(volume);
        voiceSource.loop = false;
        voiceSource.Play();

        // Un-duck after voice ends (unscaled so it works in menus/paused scenes)
        voiceWaitCorr = StartCoroutine(WaitForVoiceEnd(clip.length, duckMusic, onComplete));
    }

    IEnumerator WaitForVoiceEnd(float dur, bool unduck, System.Action onComplete)
    {
        // The 0.02 s margin keeps the un-duck from starting before the last samples play. Realtime
        // waiting keeps working when timeScale is 0.
        yield return new WaitForSecondsRealtime(dur + 0.02f);
        if (unduck) DuckMusic(false, -1f);
        onComplete?.Invoke();
        voiceWaitCorr = null;
    }

    public void StopVoiceImmediate(bool unduckMusic = true)
    {
        if (voiceWaitCorr != null) { StopCoroutine(voiceWaitCorr); voiceWaitCorr = null; }
        if (voiceSource != null && voiceSource.isPlaying) voiceSource.Stop();
        if (unduckMusic) DuckMusic(false, -1f);
    }

    /* -----------------------
       SFX
       ----------------------- */
    public void PlaySFX(AudioClip clip, float vol = 1f)
    {
        if (clip == null) return;
        sfxSource.PlayOneShot(clip, vol);
    }
}
