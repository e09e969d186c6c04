using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Загружает сцены через fade (если есть ScreenFader).
/// </summary>
public class LevelLoader : MonoBehaviour
{
    // Сколько секунд длится плавное проявление сцены после загрузки.
    public float fadeOutAfterLoad = 0.35f;

    // Сколько секунд ждать появления синглтонов (EraVisualsController).
    public float maxWaitForManagers = 5.0f;

    // Если true — при Start() экран сразу сделается чёрным (мгновенно) — можно использовать в первой сцене меню.
    public bool startBlackOnStart = false;

    void Start()
    {
        // Если хочешь, чтобы LevelLoader проставлял мгновенный чёрный экран при старте
        // (полезно для меню, чтобы игрок не видел копию заранее), включи startBlackOnStart.
        if (startBlackOnStart && ScreenFader.Instance != null)
        {
            // ScreenFader.Instance is checked before the coroutine starts, but is used after a
            // frame without a second check.
            StartCoroutine(EnsureStartBlackNextFrame());
        }
    }

    IEnumerator EnsureStartBlackNextFrame()
    {
        // Ждём 1 кадр, чтобы UI ScreenFader успел создаться,
        // и устанавливаем чёрный мгновенно.
        yield return null;
        ScreenFader.Instance.SetOpaqueInstant();
    }

    /// <summary>
    /// Основной вызов загрузки (использую async, чтобы можно было контролировать запас по времени).
    /// </summary>
    public void LoadLevel(string sceneName, System.Action optionalOnAfterLoad = null)
    {
        DontDestroyOnLoad(gameObject); // the coroutine goes on in the loaded scene
        StartCoroutine(LoadLevelCoroutine(sceneName, optionalOnAfterLoad));
    }

    IEnumerator LoadLevelCoroutine(string sceneName, System.Action optionalOnAfterLoad)
    {
        // 1) Мгновенно поставить чёрный экран (не делать плавный FadeToOpaque — иначе зацикл)
        if (ScreenFader.Instance != null)
        {
            // SetOpaqueInstant — мгновенно заполняет экран чёрным (без корутин в ScreenFader)
            ScreenFader.Instance.SetOpaqueInstant();
        }
        else
        {
            Debug.LogWarning("[LevelLoader] ScreenFader.Instance == null — загрузка будет видима игроку.");
        }

        // Дадим один кадр чтобы UI обновился
        yield return null;

        // 2) Асинхронно стартуем загрузку сцены
        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        // LoadSceneAsync returns null when the scene name is not in the build settings, so nothing
        // further runs and the screen stays black.
        if (op == null)
        {
            Debug.LogError($"[LevelLoader] Failed to start loading scene '{sceneName}'.");
            yield break;
        }

        // Разрешим активировать по готовности только после того, как сцена загрузится.
        op.allowSceneActivation = false;

        // Подождём пока сцена внутренне загрузится до 90%
        float timer = 0f;
        // progress stops at 0.9 while allowSceneActivation is false; the rest only completes after
        // activation is allowed.
        while (op.progress < 0.9f && timer < 30f) // защита от зависания
        {
            // Unscaled time keeps the timeout working when Time.timeScale is zero, such as during
            // a pause.
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        if (timer >= 30f)
        {
            Debug.LogWarning("[LevelLoader] Scene load is taking long (>30s). Forcing activation.");
        }

        // Разрешаем активацию (сцена станет активной, но Update-логики обычно ждут некоторое время)
        op.allowSceneActivation = true;

        // Ждём фактического завершения загрузки
        while (!op.isDone)
            yield return null;

        // После активации сцены — даём время менеджерам (EraVisualsController) инициализироваться
        yield return null; // 1 frame guaranteed
        float wait = 0f;
        // The wait ends early as soon as EraVisualsController.Instance exists; after
        // maxWaitForManagers seconds loading continues without it.
        while (wait < maxWaitForManagers)
        {
            // Можем проверить, что ключевые менеджеры созданы (минимально: EraVisualsController.Instance)
            if (EraVisualsController.Instance != null)
                break;

            wait += Time.unscaledDeltaTime;
            yield return null;
        }

        // последний кадр подождём чтобы всё установилось
        yield return null;

        // 3) При необходимости — опциональный колбэк
        optionalOnAfterLoad?.Invoke();

        // 4) Теперь делаем плавный переход от чёрного к прозрачному (обновление в обратную сторону).
        // Это аккуратно откроет сцену за fadeOutAfterLoad секунд.
        if (ScreenFader.Instance != null)
        {
            // The screen was made opaque instantly; only the reveal is animated so the unloaded
            // scene is never visible during the switch.
            ScreenFader.Instance.FadeToTransparent(fadeOutAfterLoad);

            // Дождёмся, пока fade фактически завершится (чтобы не началась парал. активность)
            float fadeTimer = 0f;
            // The loop waits for alpha to drop to 0.01 and gives up two seconds past the fade
            // length, so a stalled fade cannot hold the coroutine forever.
            while (ScreenFader.Instance != null && ScreenFader.Instance.fadeCanvasGroup != null &&
                   ScreenFader.Instance.fadeCanvasGroup.alpha > 0.01f && fadeTimer < (fadeOutAfterLoad + 2f))
            {
                fadeTimer += Time.unscaledDeltaTime;
                yield return null;
            }
        }
    }
}
