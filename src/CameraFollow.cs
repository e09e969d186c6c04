using UnityEngine;

/// <summary>
/// Камера от третьего лица: следует за игроком по двум/трём осям.
/// Эпоха может вычислить и подать готовые параметры через ApplyCameraSettings.
/// </summary>
[DisallowMultipleComponent]
public class CameraFollow : MonoBehaviour
{
    [Header("Target")]
    public Transform target;

    [Header("Position")]
    [Tooltip("Смещение по Z относительно игрока. X/Y в режиме эпохи задаются из EraSO.")]
    public Vector3 offset = new Vector3(0f, 2.5f, -6f);
    [Tooltip("Время сглаживания движения камеры (чем больше, тем плавнее).")]
    public float smoothTime = 0.12f;
    public bool followZ = true;

    [Header("Обычный режим следования (если не используем фиксацию из эры)")]
    public bool followX = false;
    public bool followY = false;

    [Header("Rotation")]
    public bool lockRotation = true;
    public Vector3 fixedEulerAngles = new Vector3(15f, 0f, 0f);
    public bool lookAt = false;
    public float rotationLerp = 8f;

    public CameraFollow cameraFollow;

    [Header("Era lock")]
    [Tooltip("Если true — X/Y камеры берутся из эпохи и не двигаются, только Z следует за игроком.")]
    public bool lockXYToEra = false;
    private Vector2 eraXY = Vector2.zero;

    Vector3 velocity = Vector3.zero;

    void Start()
    {
        SnapToTargetImmediate();
    }

    void LateUpdate()
    {
        if (!target) return;

        Vector3 pos = transform.position;

        // In era mode X and Y come from fixed eraXY, not from the target. Only Z tracks the player
        // plus offset.z.
        if (lockXYToEra)
        {
            Vector3 desired = target.position + offset;
            Vector3 desiredEra = new Vector3(eraXY.x, eraXY.y, desired.z);
            // SmoothDamp keeps velocity between frames, so it must be reset whenever the camera is
            // snapped.
            transform.position = Vector3.SmoothDamp(pos, desiredEra, ref velocity, smoothTime);
        }
        else
        {
            // Обычное следование но независимо от имён выключателей:
            Vector3 desired = target.position + offset;
            // Axes that are not followed keep the camera's current value rather than returning to
            // the offset.
            float px = followX ? desired.x : pos.x;
            float py = followY ? desired.y : pos.y;
            float pz = followZ ? desired.z : pos.z;
            Vector3 desiredPos = new Vector3(px, py, pz);
            transform.position = Vector3.SmoothDamp(pos, desiredPos, ref velocity, smoothTime);
        }

        if (lockRotation)
        {
            Quaternion targetRot = Quaternion.Euler(fixedEulerAngles);
            // Lerp factor scales with deltaTime. A factor of 8 at 60 fps closes about 13% of the
            // angle per frame.
            transform.rotation = Quaternion.Lerp(transform.rotation, targetRot, rotationLerp * Time.deltaTime);
        }
        else if (lookAt && target != null)
        {
            Vector3 lookAtPoint = target.position;
            // Aims one unit above the target's pivot.
            lookAtPoint.y += 1f;
            Quaternion wantRot = Quaternion.LookRotation(lookAtPoint - transform.position, Vector3.up);
            transform.rotation = Quaternion.Lerp(transform.rotation, wantRot, rotationLerp * Time.deltaTime);
        }
    }

    /// <summary>
    /// Мгновенно следует за игроком (для рестарта). Учитывает флаги followX/followY/followZ и lockXY.
    /// </summary>
    public void SnapToTargetImmediate()
    {
        if (target == null) return;

        Vector3 desired = target.position + offset;

        if (lockXYToEra)
        {
            transform.position = new Vector3(eraXY.x, eraXY.y, desired.z);
        }
        else
        {
            float px = followX ? desired.x : transform.position.x;
            float py = followY ? desired.y : transform.position.y;
            float pz = followZ ? desired.z : transform.position.z;
            transform.position = new Vector3(px, py, pz);
        }

        // Clears the SmoothDamp velocity so the next LateUpdate does not continue the old motion.
        velocity = Vector3.zero;

        if (lockRotation)
        {
            transform.rotation = Quaternion.Euler(fixedEulerAngles);
        }
        else if (lookAt && target != null)
        {
            Vector3 lookAtPoint = target.position; lookAtPoint.y += 1f;
            transform.rotation = Quaternion.LookRotation(lookAtPoint - transform.position, Vector3.up);
        }
    }

    /// <summary>
    /// Применить настройки камеры, вычисленные эпохой.
    /// Эпоха передаёт полноценные offset, smoothTime, rotation и т.п.
    /// Мы сохраняем X/Y offset, чтобы они не двигались; Z continuously updates with player.
    /// </summary>
    public void ApplyCameraSettings(bool followX, bool followY, bool followZ, Vector3 offset, float smoothTime,
                                    bool lockRotation, Vector3 fixedEulerAngles, bool lookAt, float rotationLerp)
    {
        // Устанавливаем offset; lockXYToEra будет использовать offset.x/offset.y для фиксированной позиции
        this.offset = offset;
        this.smoothTime = smoothTime;
        this.lockRotation = lockRotation;
        this.fixedEulerAngles = fixedEulerAngles;
        this.lookAt = lookAt;
        this.rotationLerp = rotationLerp;

        // Включаем режим фиксации X/Y и фиксируем в eraXY
        lockXYToEra = true;
        this.followX = false;
        this.followY = false;
        // These overwrite the inspector follow flags. Nothing here turns era lock off again.
        this.followZ = true;

        // Фиксируем eraXY исходя из offset.x/offset.y
        if (target != null)
        {
            // In era mode offset.x and offset.y become absolute world X/Y, not offsets from the
            // player.
            eraXY = new Vector2(offset.x, offset.y);
            // Для Z следуем за игроком по offset.z распределением
            float desiredZ = target.position.z + offset.z;
            transform.position = new Vector3(eraXY.x, eraXY.y, desiredZ);
        }
        else
        {
            // Если target null, фиксируем как указано, Z = offset.z
            eraXY = new Vector2(offset.x, offset.y);
            // Without a target, Z is taken as an absolute world value.
            transform.position = new Vector3(eraXY.x, eraXY.y, offset.z);
        }

        // Применяем мгновенный lock rotation, чтобы камера выглядела нужным образом без плавного lerp
        if (lockRotation)
        {
            // When lockRotation is false the rotation is left for LateUpdate to blend toward.
            transform.rotation = Quaternion.Euler(fixedEulerAngles);
        }
    }
}
