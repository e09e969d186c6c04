/*
 * Fades the required Image on this object to its fade colour and back, running a callback at the
 * moment it is fully opaque. The first instance to wake becomes Instance, and a later one destroys
 * its own object. Each FadeOutIn call stops any running fade, so an interrupted fade's callback
 * may never run, and the new fade starts again from transparent. Timing uses Time.time and
 * WaitForSeconds, both of which follow the time scale.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class FadeSimple : MonoBehaviour
{
    public static FadeSimple Instance { get; private set; }

    [Tooltip("Цвет фейда (по умолчанию белый)")]
    public Color fadeColor = Color.white;

    [Tooltip("Длительность по умолчанию для out/in (сек)")]
    public float defaultDuration = 0.12f;

    private Image img;

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        img = GetComponent<Image>();
        img.color = new Color(fadeColor.r, fadeColor.g, fadeColor.b, 0f);
    }

    public void FadeOutIn(float outDuration, float inDuration, System.Action onMiddle = null, float hold = 0f)
    {
        // With no image the callback still runs at once, so callers go on without a fade.
        if (img == null) { onMiddle?.Invoke(); return; }
        StopAllCoroutines();
        StartCoroutine(DoFadeOutIn(outDuration, inDuration, onMiddle, hold));
    }

    IEnumerator DoFadeOutIn(float outDuration, float inDuration, System.Action onMiddle, float hold)
    {
        float t0 = Time.time;
        while (Time.time - t0 < outDuration) {
            // For an outDuration of 0.12, at 0.06 s f is 0.5 and alpha is 0.5; a zero duration
            // skips the loop and goes straight to full opacity.
            float f = (Time.time - t0) / Mathf.Max(0.0001f, outDuration);
            SetAlpha(Mathf.Lerp(0f, 1f, f));
            yield return null;
        }
        SetAlpha(1f);
        onMiddle?.Invoke();
        if (hold > 0f) yield return new WaitForSeconds(hold);

        t0 = Time.time;
        while (Time.time - t0 < inDuration) {
            float f = (Time.time - t0) / Mathf.Max(0.0001f, inDuration);
            SetAlpha(Mathf.Lerp(1f, 0f, f));
            yield return null;
        }
        SetAlpha(0f);
    }

    void SetAlpha(float a) {
        if (img == null) return;
        var c = fadeColor;
        c.a = Mathf.Clamp01(a);
        img.color = c;
    }

    public void FadeOutIn(System.Action onMiddle)
    {
        // With the 0.12 default, the whole fade takes about 0.26 s, including the 0.02 s hold.
        FadeOutIn(defaultDuration, defaultDuration, onMiddle, 0.02f);
    }
}
