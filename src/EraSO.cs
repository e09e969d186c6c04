/*
 * Holds one era's settings as a project asset created from the History/Era menu: its name, two
 * banner lines, optional voice clips, music rules, ground and background visuals, camera and
 * rotation overrides, and the era's questions. The type has no logic, so what each flag does
 * depends on the code that reads it.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "History/Era")]
public class EraSO : ScriptableObject
{
    public string eraName;

    [Header("Реплики Вадима для баннеров эпохи")]
    [TextArea] public string vadimIntro;
    [TextArea] public string vadimOutro;

    [Header("Audio (optional)")]
    public AudioClip introVoice;
    public AudioClip outroVoice;

    [Tooltip("Фоновая музыка для этой эпохи (зациклится и включится при старте эпохи).")]
    public AudioClip backgroundMusic;
    [Tooltip("Зациклить музыку эпохи? Обычно true.")]
    public bool backgroundMusicLoop = true;
    [Tooltip("Если музыки нет — остановить текущую? Иначе оставим прежний трек играть.")]
    public bool stopMusicIfNone = false;


    [Header("Visuals (optional)")]
    public Material groundMaterial;
    public Color    ambientTint = Color.white;
    public Sprite   backgroundSprite;
    public Texture  backgroundTexture;

    [Header("Camera overrides (optional)")]
    public bool overrideCamera  = false;
    /// <summary>
    /// The default offset (0, 2.5, -6) and smoothing 0.12 equal what the bootstrap gives
    /// CameraFollow at start, so an override left at defaults matches that start setup.
    /// </summary>
    public Vector3 cameraOffset = new Vector3(0f, 2.5f, -6f);
    public float  cameraSmoothTime = 0.12f;
    public bool cameraFollowX = false;
    public bool cameraFollowY = false;
    public bool cameraFollowZ = true;

    // === ДОПОЛНИТЕЛЬНО: фиксация ротации камеры ===
    [Tooltip("Если true — применить настройки ротации из этой эры")]
    public bool overrideCameraRotation = false;
    [Tooltip("Если true — камера зафиксирует ротацию (fixedEulerAngles)")]
    public bool cameraLockRotation = true;
    [Tooltip("Фиксированные углы (в градусах), если cameraLockRotation == true")]
    public Vector3 cameraFixedEulerAngles = new Vector3(15f, 0f, 0f);
    [Tooltip("Если false — камера не будет фиксировать ротацию")]
    public bool cameraLookAt = false;
    [Tooltip("Скорость сглаживания ротации при lookAt (больше — быстрее)")]
    public float cameraRotationLerp = 8f;

    public QuestionSO[] questions;
}
