using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections;

/// <summary>
/// EraManager — простой и независимый менеджер эпох.
/// Хранит список EraSO, держит индекс текущей эпохи и отдаёт события.
/// Содержит фейковый переход (затемнение через CanvasGroup) при начале эпохи.
/// НЕ ТРАГАЕТ: BubbleController, QuestionController, LocationManager, GameController, SaveSystem и другие.
/// Добавляй этот скрипт на GameObject в сцене (например "EraManager").
/// </summary>
[DisallowMultipleComponent]
public class EraManager : MonoBehaviour
{
    [Tooltip("Список эпох; назначается в инспекторе.")]
    public EraSO[] eras;

    [Tooltip("Длительность визуального перехода (fade out -> fade in), сек.")]
    public float transitionDuration = 0.6f;

    [Tooltip("Опциональный CanvasGroup для затемнения экрана при переходе. Если не задан — переход будет мгновенным.")]
    public CanvasGroup fadeCanvasGroup;

    [Tooltip("Нужно ли телепортировать игрока на старт при начале каждой новой эпохи")]
    public bool teleportPlayerOnEraStart = true;

    [Tooltip("Если teleportPlayerOnEraStart == true, ссылка на Runner (опционально можно телепортировать через событие).")]
    public PlayerLaneRunner runnerToTeleport;

    // Индекс текущей эпохи; -1 если не начата
    public int currentEraIndex { get; private set; } = -1;

    // C# события
    public event Action<EraSO, int> OnEraStarted;
    public event Action<EraSO, int> OnEraCompleted;
    public event Action OnAllErasCompleted;

    // Serializable events для Inspector (удобно подключать UnityEvents)
    [Serializable]
    public class EraEvent : UnityEvent<EraSO, int> { }
    public EraEvent onEraStartedUnity;
    public EraEvent onEraCompletedUnity;
    public UnityEvent onAllErasCompletedUnity;

    void Awake()
    {
        if (eras == null) eras = new EraSO[0];
        // Если fade group задан — гарантируем, что он скрыт и не блокирует raycast
        if (fadeCanvasGroup != null)
        {
            fadeCanvasGroup.blocksRaycasts = false;
            fadeCanvasGroup.alpha = 0f;
        }
    }

    /// <summary>
    /// Запустить эпоху по индексу. Включает опциональный переход и вызывает события.
    /// </summary>
    public void StartEra(int index)
    {
        if (eras == null || eras.Length == 0)
        {
            Debug.LogWarning("[EraManager] StartEra called but no eras assigned.");
            currentEraIndex = -1;
            return;
        }

        // Out-of-range indices are clamped rather than rejected, so StartEra(99) with 4 eras
        // starts era 3 and StartEra(-1) starts era 0.
        int clamped = Mathf.Clamp(index, 0, eras.Length - 1);
        // The index and the started events only change after the fade-out, so CurrentEra still
        // reports the previous era during the first half of the transition.
        StartCoroutine(TransitionToEra(clamped));
    }

    /// <summary>
    /// Переход к следующей эпохе: вызывает OnEraCompleted для текущей (если есть) и затем StartEra(next)
    /// </summary>
    public void AdvanceToNextEra()
    {
        if (eras == null || eras.Length == 0)
        {
            currentEraIndex = -1;
            return;
        }

        int prevIndex = currentEraIndex;
        // A null slot in the array is treated as "no previous era", so no completion event is
        // raised for it.
        EraSO prev = (prevIndex >= 0 && prevIndex < eras.Length) ? eras[prevIndex] : null;
        if (prev != null)
        {
            OnEraCompleted?.Invoke(prev, prevIndex);
            onEraCompletedUnity?.Invoke(prev, prevIndex);
        }

        // Incremented immediately, not after the fade, so a second call during a running
        // transition advances again and can start two overlapping coroutines.
        currentEraIndex++;
        if (currentEraIndex >= eras.Length)
        {
            // Parked at eras.Length so CurrentEra returns null. Calling again from here increments
            // past the end and fires the all-completed events again.
            currentEraIndex = eras.Length; // вне диапазона, показывающий конец
            Debug.Log("[EraManager] All eras completed.");
            OnAllErasCompleted?.Invoke();
            onAllErasCompletedUnity?.Invoke();
            return;
        }

        StartCoroutine(TransitionToEra(currentEraIndex));
    }

    /// <summary>
    /// Сбрасывает в 0 и запускает заново (restart)
    /// </summary>
    public void RestartAllEras()
    {
        // The index is set before the coroutine and not guarded for an empty array. The
        // coroutine's Math.Max keeps the clamp bounds valid when there are no eras.
        currentEraIndex = 0;
        StartCoroutine(TransitionToEra(currentEraIndex));
    }

    /// <summary>
    /// Возвращает текущую эпоху или null если нет.
    /// </summary>
    public EraSO CurrentEra()
    {
        if (eras == null) return null;
        if (currentEraIndex < 0 || currentEraIndex >= eras.Length) return null;
        return eras[currentEraIndex];
    }

    // Внутренняя корутина перехода: опциональный fade, телепорт, задержка, событие
    IEnumerator TransitionToEra(int eraIdx)
    {
        // Если есть CanvasGroup, делаем fade-out -> start era -> fade-in
        if (fadeCanvasGroup != null && transitionDuration > 0f)
        {
            // Each half takes half the duration, e.g. 0.6 s gives 0.3 s to black and 0.3 s back.
            float half = transitionDuration * 0.5f;
            // Time.time is scaled time, so with timeScale 0 the fade never ends and the era never
            // starts.
            float t0 = Time.time;
            // fade out
            while (Time.time - t0 < half)
            {
                float t = (Time.time - t0) / half;
                fadeCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
                yield return null;
            }
            // Forces exact full alpha, because the loop exits on the last frame before t reaches
            // 1.
            fadeCanvasGroup.alpha = 1f;
        }

        // Телепорт (если нужно)
        if (teleportPlayerOnEraStart && runnerToTeleport != null)
        {
            // A failed teleport is only logged, so the era still starts and the screen still fades
            // back in.
            try
            {
                runnerToTeleport.TeleportZ(0f);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[EraManager] Teleport failed: " + ex.Message);
            }
        }

        // Маленькая задержка — чтобы визуально заполучить момент
        yield return new WaitForSeconds(0.05f);

        // Устанавливаем индекс эпохи и триггерим событие
        currentEraIndex = Mathf.Clamp(eraIdx, 0, Math.Max(0, eras.Length - 1));
        // cur can be null when the array slot is empty. Listeners receive null together with a
        // valid index.
        EraSO cur = CurrentEra();
        Debug.Log($"[EraManager] Era started #{currentEraIndex}: {cur?.eraName}");
        OnEraStarted?.Invoke(cur, currentEraIndex);
        onEraStartedUnity?.Invoke(cur, currentEraIndex);

        // Затухание fade-in
        if (fadeCanvasGroup != null && transitionDuration > 0f)
        {
            float half = transitionDuration * 0.5f;
            float t0 = Time.time;
            while (Time.time - t0 < half)
            {
                float t = (Time.time - t0) / half;
                fadeCanvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
                yield return null;
            }
            // Forces exact zero so the screen never stays slightly tinted.
            fadeCanvasGroup.alpha = 0f;
        }
    }
}
