/*
 * Switches the scene's look between eras by changing the camera follow settings, the ground
 * material, a background and the ambient light. For the background, the first match among UI
 * Image, RawImage, SpriteRenderer and plain Renderer wins. A single instance subscribes to
 * EraManager.OnEraStarted on Awake, OnEnable and every scene load, and each subscribe applies the
 * manager's current era hidden. All era changes share one coroutine slot, activeTransition, so
 * starting a new change stops the running one. When ScreenFader.Instance exists, the era is
 * snapped in under an opaque overlay that is then faded out; otherwise DoApplyEra animates each
 * part in turn. appliedEra records the last era whose values were set, so repeats are skipped.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class EraVisualsController : MonoBehaviour
{
    [Header("References")]
    public CameraFollow cameraFollow;
    public Renderer groundRenderer;
    public SpriteRenderer backgroundSpriteRend;
    /// <summary>
    /// Used only when neither UI background nor backgroundSpriteRend matched the era; its own
    /// material's mainTexture is replaced.
    /// </summary>
    public Renderer backgroundRenderer;

    [Header("UI Background (Canvas)")]
    public Image uiBackgroundImage;
    /// <summary>
    /// Used only when the uiBackgroundImage branch did not match, that is when the Image is null or
    /// the era has no backgroundSprite.
    /// </summary>
    public RawImage uiBackgroundRawImage;
    /// <summary>
    /// Faded out and back in around a UI background swap; when it is null, UI background swaps
    /// happen at once.
    /// </summary>
    public CanvasGroup uiBackgroundCanvasGroup;

    [Header("Era Manager")]
    public EraManager eraManager;

    [Header("Transition")]
    public float transitionDuration = 0.6f;
    /// <summary>
    /// When false, or when either material lacks _Color, the ground material is swapped at once
    /// instead of lerping its color.
    /// </summary>
    public bool smoothGroundColor = true;
    public bool fadeBackground = true;

    [Header("Debug")]
    public bool debugging = false;

    /// <summary>
    /// Private copy of the ground material, so color changes never write to the source asset;
    /// ApplyEraInstant destroys and replaces it.
    /// </summary>
    Material groundMaterialInstance;
    /// <summary>
    /// Handle of the running era coroutine. Each routine sets it back to null when it ends, and
    /// ApplyEra/ApplyEraHidden stop it before starting another.
    /// </summary>
    Coroutine activeTransition = null;

    // 🔹 Сингтон
    public static EraVisualsController Instance { get; private set; }

    // 🔹 Запомним последнюю применённую эпоху для защиты от повторного применения
    EraSO appliedEra = null;

    /// <summary>
    /// A second controller destroys its own GameObject and returns before hooking any events, which
    /// leaves the first instance in charge.
    /// </summary>
    void Awake()
    {
        // Singleton
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Следим за загрузкой сцен
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;

        // Пытаемся найти EraManager и подписаться
        SubscribeEraManager();
    }

    /// <summary>
    /// Instance is cleared only when this object owns it, so a destroyed duplicate does not wipe
    /// the live singleton; both hooks are removed so no callback reaches a destroyed object.
    /// </summary>
    void OnDestroy()
    {
        if (Instance == this) Instance = null;

        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnsubscribeEraManager();
    }

    /// <summary>
    /// Reactivates the camera follower's GameObject if it was switched off, then resubscribes.
    /// Because SubscribeEraManager removes the handler before adding it, calling it again after
    /// Awake does not double it.
    /// </summary>
    void OnEnable()
    {
        if (cameraFollow != null && !cameraFollow.gameObject.activeSelf)
        {
            cameraFollow.gameObject.SetActive(true);
        }

        // Пытаемся подключиться заново (если объект включили позже)
        SubscribeEraManager();
    }

    /// <summary>
    /// Only the era event is dropped here; the sceneLoaded hook added in Awake stays until
    /// OnDestroy.
    /// </summary>
    void OnDisable()
    {
        UnsubscribeEraManager();
    }

    // === SceneLoaded ===
    void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        if (debugging) Debug.Log($"[EraVisualsController] Scene loaded: {scene.name} ({mode}) -> rebind EraManager");
        // If the previous EraManager was destroyed with its scene, the field compares equal to
        // null and a new one is searched for; otherwise the same manager is resubscribed and its
        // current era reapplied.
        SubscribeEraManager();
    }

    // === Subscribe/Unsubscribe ===
    void SubscribeEraManager()
    {
        // Searches only when the field is empty or its object was destroyed; a manager assigned in
        // the inspector is kept.
        if (eraManager == null)
            eraManager = Object.FindObjectOfType<EraManager>();

        if (eraManager == null)
        {
            if (debugging) Debug.LogWarning("[EraVisualsController] EraManager not found on SubscribeEraManager");
            return;
        }

        // отписаться перед подпиской, чтобы не дублировать
        eraManager.OnEraStarted -= OnEraStarted;
        eraManager.OnEraStarted += OnEraStarted;
        if (debugging) Debug.Log("[EraVisualsController] Subscribed to EraManager.OnEraStarted");

        // Попытаться сразу применить текущую эпоху (например, при загрузке)
        var cur = eraManager.CurrentEra();
        // The current era goes through the hidden path; if it already equals appliedEra, that
        // routine only fades the overlay out.
        if (cur != null)
        {
            if (debugging) Debug.Log($"[EraVisualsController] Current era on subscribe: {cur.eraName} -> ApplyEraHidden()");
            ApplyEraHidden(cur);
        }
    }

    void UnsubscribeEraManager()
    {
        if (eraManager != null) eraManager.OnEraStarted -= OnEraStarted;
    }

    /// <summary>
    /// Handler for EraManager.OnEraStarted. The index is only logged; the era goes through the
    /// ApplyEra path.
    /// </summary>
    void OnEraStarted(EraSO era, int idx)
    {
        if (debugging) Debug.Log($"[EraVisualsController] OnEraStarted: {idx} / {era?.eraName}");
        ApplyEra(era);
    }

    // --- Public API ---

    // Основной метод: пытается покрыть экран затемнением, если доступен ScreenFader, иначе применяет плавно
    public void ApplyEra(EraSO era)
    {
        // A null era is ignored and leaves any running transition alone.
        if (era == null) return;

        if (activeTransition != null)
        {
            // The stopped routine's remaining steps never run. Since appliedEra is written only
            // once an era's values are set, a change stopped before that point is not treated as
            // applied.
            StopCoroutine(activeTransition);
        }

        activeTransition = StartCoroutine(DoApplyEraWithFaderCheck(era));
    }

    // Публичный метод для первого открытия — меняет всё сразу под затемнением (если фейдер есть)
    public void ApplyEraHidden(EraSO era)
    {
        // Unlike ApplyEra, this path never falls back to the animated DoApplyEra: without a
        // ScreenFader it snaps the era in after one frame.
        if (era == null) return;
        if (activeTransition != null) StopCoroutine(activeTransition);
        activeTransition = StartCoroutine(ApplyEraHiddenRoutine(era));
    }

    // Корутина: если эра уже применена — просто снимаем фейдер если нужно
    IEnumerator ApplyEraHiddenRoutine(EraSO era)
    {
        if (IsEraAlreadyApplied(era))
        {
            // если уже применена — убедимся, что экран прозрачен (и не мигает)
            if (ScreenFader.Instance != null)
            {
                ScreenFader.Instance.FadeToTransparent();
            }
            activeTransition = null;
            yield break;
        }

        // стараемся покрыть экран
        if (ScreenFader.Instance != null)
        {
            // The cleanup at the end of a previous run disables the fader's canvas and image, so
            // they are turned back on before being made opaque.
            if (ScreenFader.Instance.fadeCanvas != null) ScreenFader.Instance.fadeCanvas.enabled = true;
            if (ScreenFader.Instance.fadeImage != null && !ScreenFader.Instance.fadeImage.gameObject.activeSelf)
                ScreenFader.Instance.fadeImage.gameObject.SetActive(true);

            ScreenFader.Instance.SetOpaqueInstant();
        }

        // один кадр, чтобы перекрытие отрисовалось
        yield return null;

        // применяем эпоху мгновенно (никаких fade между сценами)
        ApplyEraInstant(era);

        // ещё кадр — на всякий случай
        yield return null;

        // затем показываем новый мир усиленным фейдом
        if (ScreenFader.Instance != null)
        {
            ScreenFader.Instance.FadeToTransparent();

            // обязательный дожим
            float waitT = 0f;
            // Waits until the fader's CanvasGroup alpha is 0.01 or below, for at most 2 s of
            // unscaled time so the wait also ends when timeScale is 0. With no CanvasGroup the
            // loop exits at once.
            while (ScreenFader.Instance != null &&
                   ScreenFader.Instance.fadeCanvasGroup != null &&
                   ScreenFader.Instance.fadeCanvasGroup.alpha > 0.01f &&
                   waitT < 2f)
            {
                waitT += Time.unscaledDeltaTime;
                yield return null;
            }
            // The fader can be gone after the wait; the routine then ends without touching it.
            if (ScreenFader.Instance == null) { activeTransition = null; yield break; }

            // финальный блок дожима прозрачности
            if (ScreenFader.Instance.fadeImage != null)
            {
                // Forces the overlay fully clear and hidden wherever the fade stopped, including
                // when the 2 s limit cut it short.
                Color fc = ScreenFader.Instance.fadeImage.color;
                fc.a = 0f;
                ScreenFader.Instance.fadeImage.color = fc;

                ScreenFader.Instance.fadeImage.gameObject.SetActive(false);
            }

            if (ScreenFader.Instance.fadeCanvas != null) ScreenFader.Instance.fadeCanvas.enabled = false;

            if (ScreenFader.Instance.fadeCanvasGroup != null)
            {
                ScreenFader.Instance.fadeCanvasGroup.alpha = 0f;
                // Releasing raycasts lets input reach the scene again once the overlay is gone.
                ScreenFader.Instance.fadeCanvasGroup.blocksRaycasts = false;
            }
        }


        activeTransition = null;
    }


    // проверяет, применена ли указанная эпоха
    bool IsEraAlreadyApplied(EraSO era)
    {
        // Reference comparison with the last era written by DoApplyEra or ApplyEraInstant; a null
        // appliedEra never matches, because both public entry points reject null eras.
        return appliedEra == era;
    }

    // DoApplyEra plus попытка затемнения
    IEnumerator DoApplyEraWithFaderCheck(EraSO era)
    {
        // Если уже применена — сразу убираем затемнение, если есть фейдер, и выходим
        if (IsEraAlreadyApplied(era))
        {
            if (debugging) Debug.Log("[EraVisualsController] Era visuals already applied — skip reapply.");
            if (ScreenFader.Instance != null)
            {
                ScreenFader.Instance.FadeToTransparent();
            }
            activeTransition = null;
            yield break;
        }
        // Если есть ScreenFader — покроем экран, применим эпоху под блокой, затем плавно раскроем
        if (ScreenFader.Instance != null)
        {
            // включаем Canvas перед затемнением
            if (ScreenFader.Instance.fadeCanvas != null)
                ScreenFader.Instance.fadeCanvas.enabled = true;
            if (ScreenFader.Instance.fadeImage != null && !ScreenFader.Instance.fadeImage.gameObject.activeSelf)
                ScreenFader.Instance.fadeImage.gameObject.SetActive(true);

            // Same cover, snap and reveal sequence as ApplyEraHiddenRoutine.
            ScreenFader.Instance.SetOpaqueInstant();

            // короткая пауза на фрейм, чтобы перекрытие отрисовалось
            yield return null;

            // применяем эпоху мгновенно, без промежуточных переходов между сценами
            ApplyEraInstant(era);

            // пауза один кадр, чтобы все визуалы стабилизировались
            yield return null;

            // раскрываем экран с усиленным форс-блоком
            ScreenFader.Instance.FadeToTransparent();

            // ждём завершения фейда с верхними границами
            float waitT = 0f;
            // Same bounded wait as in ApplyEraHiddenRoutine: it ends at alpha 0.01 or after 2 s
            // unscaled, whichever comes first.
            while (ScreenFader.Instance != null &&
                   ScreenFader.Instance.fadeCanvasGroup != null &&
                   ScreenFader.Instance.fadeCanvasGroup.alpha > 0.01f &&
                   waitT < 2f)
            {
                waitT += Time.unscaledDeltaTime;
                yield return null;
            }

            // финальный блок-дожим прозрачности и очистка состояния
            if (ScreenFader.Instance != null)
            {
                if (ScreenFader.Instance.fadeImage != null)
                {
                    Color fc = ScreenFader.Instance.fadeImage.color;
                    fc.a = 0f;
                    ScreenFader.Instance.fadeImage.color = fc;

                    // временно выключаем объект Image, чтобы он не мерцал
                    ScreenFader.Instance.fadeImage.gameObject.SetActive(false);
                }
                if (ScreenFader.Instance.fadeCanvas != null)
                    ScreenFader.Instance.fadeCanvas.enabled = false;

                if (ScreenFader.Instance.fadeCanvasGroup != null)
                {
                    ScreenFader.Instance.fadeCanvasGroup.alpha = 0f;
                    ScreenFader.Instance.fadeCanvasGroup.blocksRaycasts = false;
                }
            }

            activeTransition = null;
            yield break;
        }

        // Иначе — просто плавно применяем (старый подход)
        // The steps run inside this coroutine, so stopping it for a newer era stops them too.
        var steps = DoApplyEra(era);
        while (steps.MoveNext()) yield return steps.Current;
        // Reached only without a ScreenFader, after DoApplyEra has run to its end.
        activeTransition = null;

    }

    // Основной плавный процесс (как раньше, но обратите внимание, что корутина может быть принудительно заменена)
    IEnumerator DoApplyEra(EraSO era)
    {
        // Each section below starts after the previous one finishes, so the total time is the sum
        // of the active steps; appliedEra is written only on the last line.
        if (era == null) yield break;

        // --- Camera: gradual smoothTime change and optional randomOffset apply ---
        if (cameraFollow != null && era.overrideCamera)
        {
            float t = 0f;
            float startSmooth = cameraFollow.smoothTime;
            Vector3 startOffset = cameraFollow.offset;
            float targetSmooth = era.cameraSmoothTime;
            Vector3 targetOffset = era.cameraOffset;

            while (t < transitionDuration)
            {
                t += Time.deltaTime;
                // With transitionDuration 0.6, once t reaches 0.3 the blend a is 0.5, so
                // smoothTime and offset are halfway; the follow-axis flags switch only after a
                // passes 0.5.
                float a = Mathf.Clamp01(t / transitionDuration);
                cameraFollow.smoothTime = Mathf.Lerp(startSmooth, targetSmooth, a);
                cameraFollow.offset = Vector3.Lerp(startOffset, targetOffset, a);

                if (a > 0.5f)
                {
                    cameraFollow.followX = era.cameraFollowX;
                    cameraFollow.followY = era.cameraFollowY;
                    cameraFollow.followZ = era.cameraFollowZ;
                }

                yield return null;
            }
            // Final values are set exactly after the loop; this also covers a transitionDuration
            // of zero or less, where the loop never runs.
            cameraFollow.smoothTime = targetSmooth;
            cameraFollow.offset = targetOffset;
            cameraFollow.followX = era.cameraFollowX;
            cameraFollow.followY = era.cameraFollowY;
            cameraFollow.followZ = era.cameraFollowZ;
        }

        // --- Ground material/color swap or crossfade ---
        if (groundRenderer != null && era.groundMaterial != null)
        {
            var newMat = era.groundMaterial;
            // Only the _Color value is blended in this branch; the renderer keeps the shader and
            // textures of its current material, and the rest of era.groundMaterial is not applied.
            if (smoothGroundColor && groundRenderer.sharedMaterial != null && groundRenderer.sharedMaterial.HasProperty("_Color") && newMat.HasProperty("_Color"))
            {
                // The copy is made once and reused by later eras, so each lerp starts from the
                // color the previous era left.
                if (groundMaterialInstance == null) groundMaterialInstance = Object.Instantiate(groundRenderer.material);
                groundRenderer.material = groundMaterialInstance;
                Color from = groundMaterialInstance.GetColor("_Color");
                Color to = newMat.GetColor("_Color");

                float t = 0f;
                while (t < transitionDuration)
                {
                    t += Time.deltaTime;
                    float a = Mathf.Clamp01(t / transitionDuration);
                    groundMaterialInstance.SetColor("_Color", Color.Lerp(from, to, a));
                    yield return null;
                }
                groundMaterialInstance.SetColor("_Color", to);
            }
            else
            {
                // Fallback swaps the whole material at once.
                groundRenderer.material = newMat;
            }
        }

        // --- Background (UI Image) fade + swap or fallback for others ---
        if (uiBackgroundImage != null && era.backgroundSprite != null)
        {
            if (fadeBackground && uiBackgroundCanvasGroup != null)
            {
                float t = 0f;
                var currentSprite = uiBackgroundImage.sprite;
                // With no sprite yet there is nothing to fade from, so the new sprite is shown
                // immediately at a full white tint.
                if (currentSprite == null)
                {
                    uiBackgroundImage.sprite = era.backgroundSprite;
                    uiBackgroundImage.color = Color.white;
                }
                else
                {
                    // Fades the group out over transitionDuration, swaps the sprite while it is
                    // invisible, then fades back in over another transitionDuration.
                    uiBackgroundCanvasGroup.alpha = 1f;
                    while (t < transitionDuration)
                    {
                        t += Time.deltaTime;
                        uiBackgroundCanvasGroup.alpha = 1f - Mathf.Clamp01(t / transitionDuration);
                        yield return null;
                    }
                    uiBackgroundImage.sprite = era.backgroundSprite;

                    t = 0f;
                    while (t < transitionDuration)
                    {
                        t += Time.deltaTime;
                        uiBackgroundCanvasGroup.alpha = Mathf.Clamp01(t / transitionDuration);
                        yield return null;
                    }
                    uiBackgroundCanvasGroup.alpha = 1f;
                }
            }
            else
            {
                // Without a CanvasGroup, or with fading off, the sprite is swapped and tinted
                // white at once.
                uiBackgroundImage.sprite = era.backgroundSprite;
                uiBackgroundImage.color = Color.white;
            }
        }
        else if (uiBackgroundRawImage != null && era.backgroundTexture != null)
        {
            // Same out, swap, in sequence as the Image branch, but there is no empty-texture
            // shortcut: it fades even when no texture was set before.
            if (fadeBackground && uiBackgroundCanvasGroup != null)
            {
                float t = 0f;
                uiBackgroundCanvasGroup.alpha = 1f;
                while (t < transitionDuration)
                {
                    t += Time.deltaTime;
                    uiBackgroundCanvasGroup.alpha = 1f - Mathf.Clamp01(t / transitionDuration);
                    yield return null;
                }
                uiBackgroundRawImage.texture = era.backgroundTexture;
                t = 0f;
                while (t < transitionDuration)
                {
                    t += Time.deltaTime;
                    uiBackgroundCanvasGroup.alpha = Mathf.Clamp01(t / transitionDuration);
                    yield return null;
                }
                uiBackgroundCanvasGroup.alpha = 1f;
            }
            else
            {
                uiBackgroundRawImage.texture = era.backgroundTexture;
            }
        }

        // 2) Старые фоны: SpriteRenderer / Plane
        else if (backgroundSpriteRend != null && era.backgroundSprite != null)
        {
            if (fadeBackground)
            {
                var current = backgroundSpriteRend.sprite;
                var next = era.backgroundSprite;
                if (current == null)
                {
                    backgroundSpriteRend.sprite = next;
                }
                else
                {
                    // Crossfade: a temporary SpriteRenderer under the same parent keeps showing
                    // the old sprite one sorting order lower. Meanwhile backgroundSpriteRend, now
                    // holding the new sprite, goes from alpha 0 to 1 and the copy goes from 1 to
                    // 0.
                    var tempGO = new GameObject("BG_Fade");
                    tempGO.transform.SetParent(backgroundSpriteRend.transform.parent, false);
                    var tempSR = tempGO.AddComponent<SpriteRenderer>();
                    tempSR.sprite = current;
                    tempSR.sortingLayerID = backgroundSpriteRend.sortingLayerID;
                    tempSR.sortingOrder = backgroundSpriteRend.sortingOrder - 1;
                    tempSR.color = backgroundSpriteRend.color;

                    backgroundSpriteRend.sprite = next;
                    var c = backgroundSpriteRend.color;
                    c.a = 0f;
                    backgroundSpriteRend.color = c;

                    float t = 0f;
                    while (t < transitionDuration)
                    {
                        t += Time.deltaTime;
                        float a = Mathf.Clamp01(t / transitionDuration);
                        var col = backgroundSpriteRend.color;
                        col.a = a;
                        backgroundSpriteRend.color = col;

                        var oldCol = tempSR.color;
                        oldCol.a = 1f - a;
                        tempSR.color = oldCol;

                        yield return null;
                    }

                    var fin = backgroundSpriteRend.color;
                    fin.a = 1f;
                    backgroundSpriteRend.color = fin;
                    // The temporary copy is removed once the new sprite is fully opaque.
                    Destroy(tempGO);
                }
            }
            else
            {
                backgroundSpriteRend.sprite = era.backgroundSprite;
                var finC = backgroundSpriteRend.color;
                finC.a = 1f;
                backgroundSpriteRend.color = finC;
            }
        }
        else if (backgroundRenderer != null && era.backgroundTexture != null)
        {
            // Renderer.material gives this renderer its own material instance, so fading its
            // _Color does not affect other renderers that share the asset.
            var mat = backgroundRenderer.material;
            if (mat != null)
            {
                if (fadeBackground && mat.HasProperty("_Color"))
                {
                    // The current _Color is the end point and, with alpha 0, also the start. Alpha
                    // fades down over half of transitionDuration, the texture is swapped, then
                    // alpha fades back up over the other half; with 0.6 each half lasts 0.3 s.
                    Color to = mat.GetColor("_Color");
                    Color from = to;
                    from.a = 0f;
                    float t = 0f;
                    while (t < transitionDuration * 0.5f)
                    {
                        t += Time.deltaTime;
                        float a = Mathf.Clamp01(t / (transitionDuration * 0.5f));
                        mat.SetColor("_Color", Color.Lerp(to, from, a));
                        yield return null;
                    }

                    mat.mainTexture = era.backgroundTexture;

                    t = 0f;
                    while (t < transitionDuration * 0.5f)
                    {
                        t += Time.deltaTime;
                        float a = Mathf.Clamp01(t / (transitionDuration * 0.5f));
                        mat.SetColor("_Color", Color.Lerp(from, to, a));
                        yield return null;
                    }
                    mat.SetColor("_Color", to);
                }
                else
                {
                    mat.mainTexture = era.backgroundTexture;
                }
            }
        }

        // --- Ambient lighting (non-urgent) ---
        if (era.ambientTint != Color.white)
        {
            RenderSettings.ambientLight = era.ambientTint;
        }

        appliedEra = era;
    }

    // Приватный мгновенный применитель эпохи (без корутин)
    void ApplyEraInstant(EraSO era)
    {
        // Sets every part within one frame, with no yields; both fader routines call it while the
        // overlay is opaque.
        if (era == null) return;

        // --- Camera snap ---
        if (cameraFollow != null && era.overrideCamera)
        {
            // Rotation-related settings keep the follower's current values unless the era sets
            // overrideCameraRotation.
            cameraFollow.ApplyCameraSettings(
                era.cameraFollowX,
                era.cameraFollowY,
                era.cameraFollowZ,
                era.cameraOffset,
                era.cameraSmoothTime,
                era.overrideCameraRotation ? era.cameraLockRotation : cameraFollow.lockRotation,
                era.overrideCameraRotation ? era.cameraFixedEulerAngles : cameraFollow.fixedEulerAngles,
                era.overrideCameraRotation ? era.cameraLookAt : cameraFollow.lookAt,
                era.overrideCameraRotation ? era.cameraRotationLerp : cameraFollow.rotationLerp
            );
        }

        // --- Ground snap ---
        if (groundRenderer != null && era.groundMaterial != null)
        {
            if (groundMaterialInstance != null)
            {
                // The previous private copy is destroyed before a new one is made from the era's
                // material, so repeated era changes do not pile up material copies.
                Destroy(groundMaterialInstance);
                groundMaterialInstance = null;
            }
            groundMaterialInstance = new Material(era.groundMaterial);
            groundRenderer.material = groundMaterialInstance;

            // _Color is copied when both materials have it, otherwise _BaseColor; with neither,
            // the copy keeps its values as they are.
            if (groundMaterialInstance.HasProperty("_Color") && era.groundMaterial.HasProperty("_Color"))
                groundMaterialInstance.SetColor("_Color", era.groundMaterial.GetColor("_Color"));
            else if (groundMaterialInstance.HasProperty("_BaseColor") && era.groundMaterial.HasProperty("_BaseColor"))
                groundMaterialInstance.SetColor("_BaseColor", era.groundMaterial.GetColor("_BaseColor"));
        }

        // --- Background snap ---
        if (uiBackgroundImage != null && era.backgroundSprite != null)
        {
            uiBackgroundImage.sprite = era.backgroundSprite;
            uiBackgroundImage.color = Color.white;
            // Alpha is forced to 1 so a UI fade that was stopped halfway does not leave the
            // background dim.
            if (uiBackgroundCanvasGroup != null) uiBackgroundCanvasGroup.alpha = 1f;
        }
        else if (uiBackgroundRawImage != null && era.backgroundTexture != null)
        {
            uiBackgroundRawImage.texture = era.backgroundTexture;
            if (uiBackgroundCanvasGroup != null) uiBackgroundCanvasGroup.alpha = 1f;
        }
        else if (backgroundSpriteRend != null && era.backgroundSprite != null)
        {
            backgroundSpriteRend.sprite = era.backgroundSprite;
            // Same reason as the UI branches: a crossfade stopped midway could leave the sprite's
            // alpha below 1.
            var c = backgroundSpriteRend.color; c.a = 1f; backgroundSpriteRend.color = c;
        }
        else if (backgroundRenderer != null && era.backgroundTexture != null)
        {
            var mat = backgroundRenderer.material;
            if (mat != null)
            {
                mat.mainTexture = era.backgroundTexture;
                if (mat.HasProperty("_Color"))
                {
                    // Only the alpha of _Color is reset; its RGB stays as the material had it.
                    Color c = mat.GetColor("_Color"); c.a = 1f; mat.SetColor("_Color", c);
                }
            }
        }

        // --- Ambient snap ---
        if (era.ambientTint != Color.white)
        {
            RenderSettings.ambientLight = era.ambientTint;
        }

        appliedEra = era; // фиксируем факт применения
    }


    // Helper: apply by index (optional)
    public void ApplyEraByIndex(int index, EraSO[] eras)
    {
        // Null arrays and out-of-range indexes are ignored silently; for example, index 3 on a
        // 3-element array does nothing.
        if (eras == null) return;
        if (index < 0 || index >= eras.Length) return;
        ApplyEra(eras[index]);
    }
}
