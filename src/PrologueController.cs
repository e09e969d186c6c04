/*
 * Shows the panels one at a time and then loads the game scene. A panel advances on any click or
 * key press, or after a fixed delay when autoAdvance is set. isPlaying gates input, NextPanel and
 * the auto-advance loop. It turns false once the last panel is passed or the prologue is skipped,
 * which ends the loop. With no panels assigned, Start loads the game scene at once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PrologueController : MonoBehaviour
{
    [Tooltip("Панели пролога (в порядке показа)")]
    public GameObject[] panels;

    [Tooltip("Имя сцены, в которую загружаем после пролога")]
    public string gameSceneName = "1";

    [Tooltip("Если true — можно переходить по таймауту автоматически")]
    public bool autoAdvance = false;

    [Tooltip("Если autoAdvance == true — задержка в секундах для каждой панели")]
    public float autoAdvanceSeconds = 3f;

    int current = 0;
    bool isPlaying = false;

    void Start()
    {
        if (panels == null || panels.Length == 0)
        {
            Debug.LogWarning("[PrologueController] Panels not assigned.");
            // если панелей нет — просто загрузим игру:
            LoadGameScene();
            return;
        }

        // Скрываем все панели и показываем первую
        for (int i = 0; i < panels.Length; i++) panels[i].SetActive(false);
        // Panels are indexed without null checks, so every slot of the array must be assigned.
        current = 0;
        panels[current].SetActive(true);
        isPlaying = true;

        if (autoAdvance)
            StartCoroutine(AutoAdvanceCoroutine());
    }

    void Update()
    {
        if (!isPlaying) return;

        // Переход по клику/пробелу
        if (Input.GetMouseButtonDown(0) || Input.anyKeyDown)
        {
            // NextPanel may have just finished the prologue, so isPlaying is checked again before
            // the timer is restarted.
            NextPanel();
            // the new panel gets the full auto-advance delay
            if (autoAdvance && isPlaying) { StopAllCoroutines(); StartCoroutine(AutoAdvanceCoroutine()); }
        }
    }

    public void NextPanel()
    {
        if (!isPlaying) return;

        panels[current].SetActive(false);
        current++;
        // With 3 panels, leaving panel 2 makes current 3, which ends playback and triggers the
        // scene load.
        if (current >= panels.Length)
        {
            // Пролог закончился
            isPlaying = false;
            OnPrologueComplete();
        }
        else
        {
            panels[current].SetActive(true);
        }
    }

    IEnumerator AutoAdvanceCoroutine()
    {
        while (isPlaying)
        {
            yield return new WaitForSeconds(autoAdvanceSeconds);
            // A click during the wait may already have finished the prologue.
            if (!isPlaying) yield break;
            NextPanel();
        }
    }

    void OnPrologueComplete()
    {
        // Сразу загружаем игровую сцену
        LoadGameScene();
    }

    void LoadGameScene()
    {
        if (string.IsNullOrEmpty(gameSceneName))
        {
            Debug.LogError("[PrologueController] gameSceneName not set!");
            return;
        }
        SceneManager.LoadScene(gameSceneName);
    }

    // Метод чтобы можно было программно пропустить пролог (например при отладке)
    public void SkipPrologue()
    {
        // Returning when not playing keeps a second call from loading the scene again.
        if (!isPlaying) return;
        StopAllCoroutines();
        for (int i = 0; i < panels.Length; i++) panels[i].SetActive(false);
        isPlaying = false;
        LoadGameScene();
    }
}
