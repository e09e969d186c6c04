using UnityEngine;

/// <summary>
/// Свободная структура вопроса для настольного тестирования.
/// </summary>
[CreateAssetMenu(menuName = "History/Question")]
public class QuestionSO : ScriptableObject
{
    [TextArea] public string prompt;     // текст вопроса
    public string answer;                // правильный ответ
    /// <summary>
    /// Separate from preLine, which is spoken before the question appears.
    /// </summary>
    [TextArea] public string hintGeneral; // подсказка по эпохе (показывает обучение)

    [Header("Реплика перед вопросом")]
    [TextArea] public string preLine;   // произносится перед появлением вопроса

    [Header("Audio")]
    public AudioClip voiceClip;          // голосовое озвучивание вопроса (будет проигрываться однократно перед показом вопроса)
    /// <summary>
    /// Nothing here enforces the 0..1 range; values are stored as entered.
    /// </summary>
    public float voiceVolume = 1f;       // громкость голоса (0..1)
}
