using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Контроллер главного меню. Добавлена логика кнопки "Продолжить": скрывает кнопку, если сохранения нет.
///
/// Настройка в инспекторе:
/// - назначь поле continueButton ссылкой на кнопку "Continue" в UI (GameObject),
/// - при Start контроллер проверит SaveSystem.HasSave(key) и активирует/скроет кнопку.
/// </summary>
[DisallowMultipleComponent]
public class MainMenuController : MonoBehaviour
{
    [Header("Scene Names")]
    [Tooltip("Сцена пролога (первая сцена / комикс)")]
    public string prologueScene = "Prologue";
    [Tooltip("Сцена основной игры (после пролога, например 'Scene01')")]
    public string mainGameScene = "Scene01";

    [Header("Save")]
    [Tooltip("Ключ сохранения (должен совпадать с ключом в GameController)")]
    public string saveKey = "KoridorSave";

    [Header("UI")]
    [Tooltip("Кнопка Continue — активируется, если есть сохранение")]
    public GameObject continueButton;

    void Start()
    {
        // Попытаемся определить, есть ли сохранение
        bool hasSave = false;
        // Any exception counts as "no save", so the menu still opens.
        try
        {
            hasSave = SaveSystem.HasSave(saveKey);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MainMenu] SaveSystem.HasSave error: " + ex.Message);
            hasSave = false;
        }

        // Если кнопка назначена — включаем/выключаем её по наличию сохранения
        if (continueButton != null)
        {
            continueButton.SetActive(hasSave);
        }
    }

    public void OnNewGame()
    {
        // Очистим сохранение и переходим в пролог
        try
        {
            // A failed clear is only logged; the prologue still loads.
            SaveSystem.Clear(saveKey);
            Debug.Log("[MainMenu] Save cleared '" + saveKey + "'.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MainMenu] SaveSystem.Clear error: " + ex.Message);
        }

        if (string.IsNullOrEmpty(prologueScene))
        {
            Debug.LogError("[MainMenu] Prologue scene name is empty!");
            return;
        }

        SceneManager.LoadScene(prologueScene);
    }

    public void OnContinue()
    {
        // Checked again on click, because the save can be deleted after Start ran.
        if (!SaveSystem.HasSave(saveKey))
        {
            Debug.Log("[MainMenu] OnContinue: no save found.");
            return;
        }

        if (string.IsNullOrEmpty(mainGameScene))
        {
            Debug.LogError("[MainMenu] Main game scene name is empty!");
            return;
        }

        SceneManager.LoadScene(mainGameScene);
    }

    public void OpenScene(string sceneName)
    {
        // Used from UI buttons whose string argument is set in the inspector.
        if (string.IsNullOrEmpty(sceneName))
        {
            Debug.LogError("[MainMenu] OpenScene: имя сцены пустое! Проверь кнопку в UI.");
            return;
        }
        SceneManager.LoadScene(sceneName);
    }

    public void OnExit()
    {
        Application.Quit();
    }
}
