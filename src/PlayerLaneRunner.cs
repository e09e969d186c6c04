using UnityEngine;
using System;
using System.Linq;

/// <summary>
/// Ланевой раннер с CharacterController.
/// Добавлены опциональные ссылки на Animator и методы для корректного сброса анимации
/// при телепорте и метод TeleportZ.
///
/// Требования:
/// - На одном GameObject с этим скриптом обязательно должен быть CharacterController
///   (скрипт добавит его сам при Awake, если отсутствует).
/// - Animator можно не назначать — скрипт безопасно работает без него.
/// - Параметр animator должен быть булевым и названо по умолчанию "IsRunning".
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerLaneRunner : MonoBehaviour
{
    [Header("Lanes")]
    [Min(2)] public int laneCount = 3;
    public float laneOffset = 2.2f;

    [Header("Movement")]
    public float forwardSpeed = 10f;
    public float laneSwitchSpeed = 10f;

    [Header("Animator (optional)")]
    [Tooltip("Если не назначен в инспекторе — будет автоматически найден в объекте/детях.")]
    public Animator animator;
    [Tooltip("Имя булевого параметра в Animator, который переключает Run/Idle.")]
    public string animatorIsRunningParam = "IsRunning";

    [Header("Debug")]
    public bool debugLogs = false;
    [Tooltip("Минимальная величина перемещения за кадр (sqrMagnitude), чтобы считать, что персонаж движется.")]
    public float runThreshold = 0.0005f;

    int currentLane, targetLane;
    bool paused = false;
    CharacterController cc;
    Vector3 velocity = Vector3.zero;
    Vector3 prevPosition;
    bool animatorHasParam = false;

    public int CurrentLane
    {
        get { return currentLane; }
    }

    public event Action OnTeleported;

    void Awake()
    {
        cc = GetComponent<CharacterController>();
        if (!cc) cc = gameObject.AddComponent<CharacterController>();

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
            if (animator != null && debugLogs)
                Debug.Log("[PlayerLaneRunner] Animator auto-found: " + animator.name);
        }

        if (animator != null)
        {
            animator.applyRootMotion = false;
            // Checked once in Awake. Renaming the parameter later at runtime does not re-enable
            // animation.
            animatorHasParam = animator.parameters.Any(p => p.name == animatorIsRunningParam);
            if (!animatorHasParam)
                Debug.LogWarning("[PlayerLaneRunner] Animator найден, но параметр '" + animatorIsRunningParam + "' отсутствует. Анимация бега не будет переключаться.");
        }
        else if (debugLogs)
            Debug.Log("[PlayerLaneRunner] Animator не назначен и не найден в потомках. Будет работать только движение.");

        prevPosition = transform.position;
    }

    public void InitLanes(int count, float offset)
    {
        // Values are clamped: fewer than 2 lanes becomes 2 and the offset becomes at least 0.01,
        // so the division in Update never divides by zero.
        laneCount = Mathf.Max(2, count);
        laneOffset = Mathf.Max(0.01f, offset);

        if (!cc) cc = GetComponent<CharacterController>();
        if (!cc) cc = gameObject.AddComponent<CharacterController>();

        // Starts in the middle lane. With an even count this is the right-hand middle lane, e.g. 4
        // lanes gives lane 2.
        currentLane = targetLane = laneCount / 2;

        // Устанавливаем X строго по разметке lane (позиция X выровнена)
        var p = transform.position;
        // Snaps X directly, bypassing the CharacterController, so the lane estimate in Update
        // matches from the first frame.
        p.x = LaneToX(currentLane);
        transform.position = p;

        prevPosition = transform.position;
        velocity = Vector3.zero;
    }

    public void Pause(bool on)
    {
        paused = on;
        if (paused)
        {
            // сбросим внутр. скорость и остановим анимацию
            velocity = Vector3.zero;
            // prevPosition and velocity are reset on both pause and resume so the first moving
            // frame measures only its own movement.
            prevPosition = transform.position;
            UpdateAnimatorImmediate(false);
        }
        else
        {
            // при возобновлении — обновим prevPosition, чтобы избежать резкого прыжка анимации
            prevPosition = transform.position;
            velocity = Vector3.zero;
        }
    }

    public void DeltaLane(int delta)
    {
        if (paused) return;
        // Changes the target, not the current lane, so quick repeated swipes queue up to the edge
        // lane. Input is dropped while paused.
        targetLane = Mathf.Clamp(targetLane + delta, 0, laneCount - 1);
    }

    /// <summary>
    /// Телепортирует игрока вперёд по Z (использует CharacterController без интерполяции),
    /// отключает движение и живую анимацию на время телепорта и синхронизирует prevPosition.
    /// </summary>
    public void TeleportZ(float z)
    {
        if (!cc) cc = GetComponent<CharacterController>();
        // The CharacterController is disabled because it keeps its own position and would undo or
        // fight a direct transform change. It is re-enabled right after the move.
        if (cc) cc.enabled = false;

        Vector3 p = transform.position;
        p.z = z;
        transform.position = p;

        // Синхронизируем prevPosition и сбрасываем velocity, чтобы анимация не получила ложную скорость
        prevPosition = transform.position;
        velocity = Vector3.zero;

        if (cc) cc.enabled = true;

        // Forces idle for the teleport frame. The next Update recomputes from real movement.
        UpdateAnimatorImmediate(false);
        OnTeleported?.Invoke();

        if (debugLogs) Debug.Log($"[PlayerLaneRunner] Teleported to Z={z}");
    }

    void Update()
    {
        if (paused) return;

        // сохраняем позицию текущего кадра
        Vector3 oldPos = transform.position;

        // Ланевое перемещение по X (дискретное состояние, но с интерполяцией для плавности)
        float laneX = LaneToX(targetLane);
        // Lerp by deltaTime*speed is exponential easing: at speed 10 and 60 fps it covers about
        // 17% of the remaining gap each frame and never exactly reaches the lane X.
        float nextX = Mathf.Lerp(transform.position.x, laneX, Time.deltaTime * laneSwitchSpeed);
        Vector3 lateral = new Vector3(nextX - transform.position.x, 0f, 0f);

        // Продвижение вперёд
        Vector3 forward = Vector3.forward * (forwardSpeed * Time.deltaTime);

        // Движение через CharacterController (если доступен), иначе transform.position += ...
        if (!cc) cc = GetComponent<CharacterController>();
        // A disabled controller falls back to moving the transform directly, so movement continues
        // without collisions.
        if (cc && cc.enabled)
            cc.Move(lateral + forward);
        else
            transform.position += lateral + forward;

        // --- обновляем currentLane по простой формуле lane<->X (ланы выровнены) ---
        float centerIndex = (laneCount - 1) * 0.5f;
        // Inverse of LaneToX. With 3 lanes and offset 2.2, X = 1.2 gives 0.55 + 1 = 1.55, which
        // rounds to lane 2 while the runner is still mid-switch.
        float approxLane = (transform.position.x / laneOffset) + centerIndex;
        currentLane = Mathf.Clamp(Mathf.RoundToInt(approxLane), 0, laneCount - 1);
        // ---------------------------------------------------------

        // --- вычисляем фактическую скорость и ставим Run/Idle ---
        Vector3 movement = transform.position - oldPos;
        // The floor avoids dividing by zero on a zero-delta frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        velocity = movement / dt;
        prevPosition = transform.position;

        // Compared against squared speed, so 0.0005 means roughly 0.022 units per second. Any
        // forward speed above that counts as running.
        bool isRunningNow = velocity.sqrMagnitude > runThreshold;
        UpdateAnimator(isRunningNow);

        if (debugLogs)
            Debug.DrawRay(transform.position, velocity / Mathf.Max(0.0001f, forwardSpeed), Color.cyan, 0.0f);
    }

    void UpdateAnimatorImmediate(bool isRunning)
    {
        if (animator == null || !animatorHasParam) return;
        try
        {
            // Only writes when the value differs, so the Animator is not touched every frame.
            if (animator.GetBool(animatorIsRunningParam) != isRunning)
                animator.SetBool(animatorIsRunningParam, isRunning);
        }
        catch (System.Exception) { /* безопасность: в случае некорректного параметра */ }
    }

    void UpdateAnimator(bool isRunning)
    {
        if (animator == null || !animatorHasParam) return;
        try
        {
            if (animator.GetBool(animatorIsRunningParam) != isRunning)
                animator.SetBool(animatorIsRunningParam, isRunning);
        }
        catch (System.Exception) { }
    }

    // простая функция: lane index -> world X, выравнивание по дорожке
    float LaneToX(int lane)
    {
        // For 3 lanes and offset 2.2 this gives X values of -2.2, 0 and 2.2.
        float centerIndex = (laneCount - 1) * 0.5f; // половина индекса (например 1 для 3 полос)
        return (lane - centerIndex) * laneOffset;   // j=0 -> -centerIndex*laneOffset и т.д.
    }
}
