/*
 * A world-space letter marker. On Awake it can build a TextMeshPro child and a sphere with no
 * collider. On Start it writes the letter and caches the rest position and emission color. Each
 * frame it bobs the orb around that cached position and turns it relative to the main camera.
 * Highlight stops every running coroutine before starting a scale pulse, so it also cancels an
 * animated Hide that is in progress. Hide either switches everything off at once or runs a fade
 * that shrinks the orb, clears the text and material alpha, dims emission, and finally deactivates
 * the object.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI; // чтобы можно было работать с UI.Text при необходимости

/// <summary>
/// Буква в шаре: покачивается, подсвечивается и плавно скрывается.
/// </summary>
public class LetterOrb : MonoBehaviour
{
    [Header("Основное")]
    public char letter;                 // буква в шаре
    public TextMeshPro tmp3D;           // лучше 3D-текст в мире

    [Header("Подсветка")]
    public Renderer glowRenderer;       // сфера (если есть)
    public bool autoCreateSphere = false;

    [Header("Покачивание (летает только буква)")]
    public bool enableBob = true;
    public float bobAmp = 0.12f;    // амплитуда вверх-вниз
    public float bobFreq = 3f;      // частота (Гц)

    public bool useEmissionHighlight = true;
    public bool useScaleHighlight = true;

    [Header("Автосоздание")]
    public bool autoCreateText = true;

    /// <summary>
    /// Captured in Start, so while bobbing is on, any localPosition set elsewhere after Start is
    /// overwritten every frame.
    /// </summary>
    Vector3 baseLocalPos;
    Color baseEmissionColor;
    /// <summary>
    /// True only when a glow renderer exists and its material has _EmissionColor; every emission
    /// write is gated on it.
    /// </summary>
    bool hasEmission;

    void Awake()
    {
        // если tmp3D не назначен — создадим 3D-текст сами
        if (autoCreateText && !tmp3D)
        {
            var go = new GameObject("TMP3D");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0.35f, 0); // чуть над сферой
            tmp3D = go.AddComponent<TextMeshPro>();
            tmp3D.alignment = TextAlignmentOptions.Center;  // центр, центр
            tmp3D.fontSize = 3.2f;
            tmp3D.enableWordWrapping = false;
        }

        // если подсветки не будет и нужен «пилюль»-фон — можно включить autoCreateSphere
        if (autoCreateSphere && !glowRenderer)
        {
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.transform.SetParent(transform, false);
            sphere.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            glowRenderer = sphere.GetComponent<Renderer>();
            var col = sphere.GetComponent<Collider>();
            // The collider is removed within Awake, so the generated sphere is purely visual.
            if (col) DestroyImmediate(col);
        }
    }

    void Start()
    {
        baseLocalPos = transform.localPosition;

        if (tmp3D) tmp3D.text = letter.ToString();

        // подготовим базовые цвета
        hasEmission = glowRenderer && glowRenderer.material && glowRenderer.material.HasProperty("_EmissionColor");
        // Reading renderer.material gives this renderer its own material instance, so these
        // emission changes stay on this orb.
        if (hasEmission)
        {
            glowRenderer.material.EnableKeyword("_EMISSION");
            baseEmissionColor = glowRenderer.material.GetColor("_EmissionColor");
        }
    }

    void Update()
    {
        if (enableBob)
        {
            // With bobFreq 3, the sine argument advances 3 radians per second, giving one cycle
            // about every 2.09 s; the offset stays within ±bobAmp.
            float offsetY = Mathf.Sin(Time.time * bobFreq) * bobAmp;
            transform.localPosition = baseLocalPos + new Vector3(0f, offsetY, 0f);
        }

        if (Camera.main)
        {
            Vector3 toCam = (Camera.main.transform.position - transform.position).normalized;
            // Rotates the whole orb, child text included, so its forward axis points straight away
            // from the camera.
            transform.forward = -toCam;
        }
    }
    public void Highlight(bool on)
    {
        // останавливаем все корутины на этом объекте
        StopAllCoroutines();

        if (useScaleHighlight)
            StartCoroutine(ScalePulse(on));

        if (useEmissionHighlight && hasEmission)
        {
            // Example: a cached emission of (0.2, 0.1, 0, 1) becomes (0.8, 0.4, 0, 4) when on; an
            // all-zero cached color falls back to white×4 on and black off.
            Color col = on
                ? (baseEmissionColor == default ? Color.white : baseEmissionColor) * 4f
                : (baseEmissionColor == default ? Color.black : baseEmissionColor);
            glowRenderer.material.SetColor("_EmissionColor", col);
        }

        // Text color changes only when emission highlighting is off; with it on, the text is left
        // alone even if the material has no emission property.
        if (!useEmissionHighlight && tmp3D)
            tmp3D.color = on ? Color.yellow : Color.white;
    }


    IEnumerator ScalePulse(bool on)
    {
        Vector3 from = transform.localScale;
        Vector3 to = on ? Vector3.one * 1.35f : Vector3.one;
        float t = 0f;
        // t grows by 8×deltaTime, so the pulse takes about 1/8 s (8 frames at 60 fps). Starting
        // from the current scale lets a reversed call continue smoothly from mid-pulse.
        while (t < 1f)
        {
            t += Time.deltaTime * 8f;
            transform.localScale = Vector3.Lerp(from, to, t);
            yield return null;
        }
        transform.localScale = to;
    }
    public void Hide(bool animated = true, float duration = 0.3f)
    {
        if (animated)
        {
            // No coroutines are stopped here, so a running scale pulse keeps writing localScale
            // alongside the fade until it ends.
            StartCoroutine(FadeOutAndDisable(duration));
            return;
        }

        // мгновенное выключение как раньше
        if (tmp3D) tmp3D.gameObject.SetActive(false);
        if (glowRenderer) glowRenderer.enabled = false;
        gameObject.SetActive(false);
    }

    IEnumerator FadeOutAndDisable(float duration)
    {
        float t = 0f;

        Vector3 startScale = transform.localScale;
        Vector3 endScale = Vector3.one * 0.6f;

        Color startText = tmp3D ? tmp3D.color : Color.white;
        Color endText = startText; endText.a = 0f;

        Color startCol = Color.white, endCol = Color.clear;
        // Without _Color, startCol and endCol are never applied, because the loop checks the
        // property again.
        if (glowRenderer && glowRenderer.material.HasProperty("_Color"))
        {
            startCol = glowRenderer.material.color;
            endCol = startCol; endCol.a = 0f;
        }

        while (t < 1f)
        {
            // Mathf.Max keeps a zero duration from dividing by zero. With 0.3 s, t reaches 1 after
            // about 18 frames at 60 fps, and SmoothStep eases both ends.
            t += Time.deltaTime / Mathf.Max(0.01f, duration);
            float k = Mathf.SmoothStep(0f, 1f, t);

            transform.localScale = Vector3.Lerp(startScale, endScale, k);

            if (tmp3D) tmp3D.color = Color.Lerp(startText, endText, k);

            if (glowRenderer)
            {
                if (glowRenderer.material.HasProperty("_Color"))
                    glowRenderer.material.color = Color.Lerp(startCol, endCol, k);
                if (hasEmission)
                {
                    // Fades from the cached base emission, not the highlighted value, so a
                    // highlighted orb drops to base brightness on the first frame.
                    Color e = Color.Lerp(baseEmissionColor, Color.black, k);
                    glowRenderer.material.SetColor("_EmissionColor", e);
                }
            }

            yield return null;
        }

        if (tmp3D) tmp3D.gameObject.SetActive(false);
        if (glowRenderer) glowRenderer.enabled = false;
        gameObject.SetActive(false);
    }
}
