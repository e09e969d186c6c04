/*
 * Drives a full-screen colour overlay through the alpha of a CanvasGroup and an Image, which are
 * always set together. A single instance is kept in the static Instance. Callers can snap the
 * overlay, fade it over unscaled time, or wrap an action between a fade-in and a fade-out. Fades
 * started through StartFade are tracked in active, so a new one cancels the old. A new fade begins
 * from the current alpha, so a reversal continues from the midpoint rather than jumping.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ScreenFader : MonoBehaviour
{
    public static ScreenFader Instance { get; private set; }

    [Header("UI refs")]
    public Canvas fadeCanvas;            // Canvas весь (overlay)
    public Image fadeImage;              // Image, часть fadeCanvas (полностью покрывает экран)
    public CanvasGroup fadeCanvasGroup;  // CanvasGroup на том же объекте, что fadeImage

    [Header("Default")]
    public float defaultFadeDuration = 0.35f;
    public Color fadeColor = Color.black;

    // Оптимизация: зажечь fade-объект на старте, чтобы сцена Scene/Game начиналась чёрной
    [Tooltip("Если true — при старте Scene/Game объект будет сразу чёрным (alpha=1). Удобно чтобы избежать мерцания при загрузке).")]
    public bool startOpaqueOnLoad = true;

    /// <summary>
    /// Handle of the fade started by StartFade, or null when none runs; the instant setters stop it
    /// so it cannot overwrite their alpha on the next frame.
    /// </summary>
    private Coroutine active;

    private void Awake()
    {
        // A duplicate destroys its whole GameObject and stops, so only the first instance sets up
        // the overlay.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Starts fully transparent in fadeColor; the block below overrides this to alpha 1 when
        // startOpaqueOnLoad is set.
        if (fadeImage != null)
            fadeImage.color = new Color(fadeColor.r, fadeColor.g, fadeColor.b, 0f);
        if (fadeCanvasGroup != null)
            fadeCanvasGroup.alpha = 0f;
        if (fadeCanvas != null) fadeCanvas.enabled = true; // canvas enabled; we control via group alpha

        if (startOpaqueOnLoad)
        {
            // зажигаем сразу, чтобы при шаге Scene/Game сцена начиналась затемнённой
            // (ключевая идея — не укрывать 'дверь' лета, а начать Scene/Game чёрным)
            if (fadeCanvas != null) fadeCanvas.enabled = true;
            if (fadeImage != null)
            {
                if (!fadeImage.gameObject.activeSelf) fadeImage.gameObject.SetActive(true);
                var c = fadeImage.color; c.a = 1f; fadeImage.color = c;
            }
            if (fadeCanvasGroup != null)
            {
                fadeCanvasGroup.alpha = 1f;
                fadeCanvasGroup.blocksRaycasts = true;
            }
            // make sure sorting presses above game (optional — set sorting order if canvas is overlay)
            if (fadeCanvas != null)
            {
                // Draws this canvas above any canvas with a lower sorting order.
                fadeCanvas.sortingOrder = 9999;
            }
        }
    }

    // Мгновенно установить полностью непрозрачный оверлей (без анимации)
    public void SetOpaqueInstant()
    {
        // Without a CanvasGroup nothing changes, even if the Image is assigned.
        if (fadeCanvasGroup == null) return;
        if (active != null) { StopCoroutine(active); active = null; }
        fadeCanvasGroup.alpha = 1f;
        if (fadeCanvas != null) fadeCanvas.enabled = true;
        if (fadeImage != null)
        {
            fadeImage.gameObject.SetActive(true);
            var c = fadeImage.color; c.a = 1f; fadeImage.color = c;
        }
        fadeCanvasGroup.blocksRaycasts = true;
    }

    // Мгновенно установить полностью прозрачный оверлей (без анимации)
    public void SetTransparentInstant()
    {
        if (fadeCanvasGroup == null) return;
        if (active != null) { StopCoroutine(active); active = null; }
        fadeCanvasGroup.alpha = 0f;
        if (fadeImage != null)
        {
            var c = fadeImage.color; c.a = 0f; fadeImage.color = c;
        }
        fadeCanvasGroup.blocksRaycasts = false;
    }

    public Coroutine FadeToOpaque(float time = -1f)
    {
        // A negative time selects defaultFadeDuration; zero is allowed and gives an immediate
        // jump. The returned Coroutine lets callers yield until the fade ends.
        return StartFade(true, time < 0 ? defaultFadeDuration : time);
    }

    public Coroutine FadeToTransparent(float time = -1f)
    {
        return StartFade(false, time < 0 ? defaultFadeDuration : time);
    }

    private IEnumerator StartFadeCoroutine(bool toOpaque, float duration)
    {
        // Both the CanvasGroup and the Image are needed, because each step writes the same alpha
        // to both.
        if (fadeCanvasGroup == null || fadeImage == null) yield break;
        if (fadeCanvas != null) fadeCanvas.enabled = true;
        fadeImage.gameObject.SetActive(true);

        float from = fadeCanvasGroup.alpha;
        float to = toOpaque ? 1f : 0f;
        float t = 0f;

        // Input under the overlay is blocked for the whole fade, including a fade to transparent.
        fadeCanvasGroup.blocksRaycasts = true;

        // With duration 0 the loop is skipped, so there is no division by zero, and alpha jumps
        // straight to the target.
        while (t < duration)
        {
            // Unscaled time keeps the fade moving while Time.timeScale is 0.
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / duration);
            // For example, from 0.4 to 1 over 0.35 s, at t = 0.175 k is 0.5 and alpha is 0.7.
            float a = Mathf.Lerp(from, to, k);
            fadeCanvasGroup.alpha = a;
            var col = fadeImage.color; col.a = a; fadeImage.color = col;
            yield return null;
        }

        fadeCanvasGroup.alpha = to;
        var final = fadeImage.color; final.a = to; fadeImage.color = final;
        // Once the fade finishes, clicks stay blocked only if the overlay ended opaque.
        fadeCanvasGroup.blocksRaycasts = !Mathf.Approximately(to, 0f);
        active = null;
    }

    private Coroutine StartFade(bool toOpaque, float duration)
    {
        if (active != null)
        {
            StopCoroutine(active);
            active = null;
        }
        active = StartCoroutine(StartFadeCoroutine(toOpaque, duration));
        return active;
    }

    // Helper: do coroutine while display hidden
    public IEnumerator DoHidden(Action doWhileHidden, float fadeIn = -1f, float fadeOut = -1f)
    {
        yield return StartFadeCoroutine(true, fadeIn < 0 ? defaultFadeDuration : fadeIn);
        // Waits one more frame at full opacity before running the action.
        yield return null;
        doWhileHidden?.Invoke();
        yield return StartFadeCoroutine(false, fadeOut < 0 ? defaultFadeDuration : fadeOut);
    }

    public void Fade(float duration = -1f)
    {
        if (fadeCanvasGroup == null || fadeImage == null) return;

        // Если сейчас прозрачно -> делаем непрозрачным, иначе наоборот
        if (fadeCanvasGroup.alpha <= 0.01f)
        {
            FadeToOpaque(duration);
        }
        else
        {
            FadeToTransparent(duration);
        }
    }

    public void FadeDo(Action action, float fadeTime = -1f)
    {
        StartCoroutine(DoFadeThenDo(fadeTime, action));
    }

    private IEnumerator DoFadeThenDo(float fadeTime, Action action)
    {
        yield return FadeToOpaque(fadeTime);
        action?.Invoke();
        // Gives the action one frame to take effect while the screen is still covered.
        yield return null;
        yield return FadeToTransparent(fadeTime);
    }

    public void FadeThenWaitAndDisable(float waitSeconds = 0.3f, float fadeInTime = 0.3f, float fadeOutTime = 0.3f)
    {
        float inT = fadeInTime < 0 ? defaultFadeDuration : fadeInTime;
        float outT = fadeOutTime < 0 ? defaultFadeDuration : fadeOutTime;
        StartCoroutine(FadeThenWaitAndDisableCoroutine(waitSeconds, inT, outT));
    }

    /// <summary>
    /// With the default fadeInTime of 0, the overlay goes opaque at once, then holds for 1 s of
    /// real time before fading out.
    /// </summary>
    public void FadeThenWaitAndDisableAra(float waitSeconds = 1f, float fadeInTime = 0f, float fadeOutTime = 0.3f)
    {
        float inT = fadeInTime < 0 ? defaultFadeDuration : fadeInTime;
        float outT = fadeOutTime < 0 ? defaultFadeDuration : fadeOutTime;
        StartCoroutine(FadeThenWaitAndDisableCoroutine(waitSeconds, inT, outT));
    }

    private IEnumerator FadeThenWaitAndDisableCoroutine(float waitSeconds, float fadeInTime, float fadeOutTime)
    {
        if (fadeCanvas != null) fadeCanvas.enabled = true;
        if (fadeImage != null && !fadeImage.gameObject.activeSelf)
            fadeImage.gameObject.SetActive(true);

        yield return StartFadeCoroutine(true, fadeInTime);
        yield return new WaitForSecondsRealtime(waitSeconds);
        yield return StartFadeCoroutine(false, fadeOutTime);

        // After fading out, this routine switches off the Image object and the canvas. A later
        // StartFadeCoroutine turns both back on.
        if (fadeImage != null)
        {
            var col = fadeImage.color; col.a = 0f; fadeImage.color = col;
            fadeImage.gameObject.SetActive(false);
        }
        if (fadeCanvas != null) fadeCanvas.enabled = false;
        if (fadeCanvasGroup != null)
        {
            fadeCanvasGroup.alpha = 0f;
            fadeCanvasGroup.blocksRaycasts = false;
        }
    }
}
