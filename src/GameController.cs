using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

[DisallowMultipleComponent]
public class GameController : MonoBehaviour
{
    // ===== Music =====
    [Header("Music")]
    [Tooltip("Управлять фоновой музыкой через EraSO.backgroundMusic")]
    public bool useEraMusic = true;

    [Tooltip("Время кроссфейда между треками эпох")]
    public float eraMusicFadeTime = 0.4f;

    // ===== Era manager is primary control now =====
    [Header("Era manager (optional)")]
    [Tooltip("Если указан — будет использовать EraManager для переключения эпох.")]
    public EraManager eraManager;

    // ===== Data (fallback if manager not used) =====
    [Header("Data (локальный fallback, если EraManager не задан)")]
    public EraSO[] eras; // fallback for runtime
    // ===== Save system (simple) =====
    [Header("Save system (simple)")]
    public bool loadSavedEraOnStart = true;
    public bool saveEraOnStart = true;

    [Header("Scene names (optional)")]
    [Tooltip("Если указан — после завершения игры будет загружаться сцена пролога (новая игра)")]
    public string prologueSceneName = "PR2";
    [Tooltip("Если prologueSceneName пустой, попробуем загрузить меню")]
    public string mainMenuSceneName = "MainMenu";

    [Header("Gameplay")]
    [Tooltip("Начальное количество жизней при старте игры.")]
    public int livesBase = 3;
    [Tooltip("Если true — жизни будут сбрасываться при старте каждой эпохи. Если false — жизни сохраняются между эрами.")]
    public bool resetLivesOnEraStart = false;

    // ===== Gates =====
    [Header("Gates")]
    public GateSet gatePrefab;
    public Transform gatesRoot;

    // trackers for gates (spawn positions & answer per gate)
    private List<GateSet> gates = new List<GateSet>();
    private List<float> gateZPositions = new List<float>(); // spawn Z per gate
    private List<int> gateCorrectLanes = new List<int>();   // correct lane per gate

    // Прохождение ворот по порядку
    private HashSet<int> processedGates = new HashSet<int>(); // индексы уже обработанных ворот

    // debugging: последние ворота с правильной буквой
    private int lastCorrectGateIndex = -1;

    // gate -> question & letter maps (for multi-question per era)
    private List<int> gateQuestionMap = new List<int>();
    private List<int> gateLetterMap = new List<int>();

    private List<string> normAnswers = new List<string>(); // normalized answers for current era

    [Header("Lanes")]
    public int laneCount = 3;
    public float laneOffset = 2.2f;

    public float startZ = 20f, gapZ = 10f;
    [Tooltip("Дополнительный зазор между вопросами (в числах gapZ)")]
    public int gapBetweenQuestions = 1;

    [Header("Evaluation")]
    [Tooltip("Макс ширина окна проверки около центра ворот, м")]
    public float evalWindowMaxMeters = 2f;
    [Tooltip("Доля от gapZ для окна проверки около центра")]
    public float evalWindowFrac = 0.45f;

    [Header("Effects")]
    [Tooltip("Через сколько секунд удалять верно пройденные ворота")]
    public float removeCorrectGateDelay = 1f;
    [Tooltip("Скорость анимации исчезновения правильной буквы")]
    public float hideCorrectOrbDuration = 0.3f;

    // ===== Refs =====
    [Header("Refs")]
    public PlayerLaneRunner runner;
    public SwipeLaneInput laneInput;

    public TextMeshProUGUI questionText;
    public TextMeshProUGUI progressText;
    public TextMeshProUGUI hintText;
    public TextMeshProUGUI livesText;
    public TextMeshProUGUI lineText;

    // ===== Debugging =====
    [Header("Debugging")]
    public bool debugging = false;

    // ===== Runtime state =====
    int eraIndex = 0;              // текущая эра
    int qIndexInEra = 0;           // вопрос внутри эпохи

    string currentAnswer;
    int currentAnswerLen;
    int pos;                       // сколько букв уже собрано
    int lives;                     // жизни теперь постоянны

    bool waitingAnyKey = false;
    int failsForCurrentQuestion = 0;
    bool gameEnded = false;

    int teleportsUsed = 0;

    // Если true — мы дошли до конца эры и сейчас отображаем outro; нужно нажатие, чтобы перейти дальше
    bool eraFinishedWaitingToAdvance = false;

    [Header("Teleport (optional)")]
    public bool allowTeleports = true;
    public int maxTeleportsPerQuestion = 2;
    public bool autoTeleportOnMistake = true;

    // Параметры, которые ранее были жёстко заданы в коде — теперь настраиваемые
    [Header("Post-complete motion (UX)")]
    [Tooltip("Насколько метров дальше проехать после прохождения последней буквы перед паузой")]
    public float postCompleteForwardMeters = 2f;
    [Tooltip("Максимальное время (сек) ждать проезд дальше, если runner не дошёл до цели")]
    public float postCompleteTimeout = 2f;

    [Header("Delays (UX)")]
    [Tooltip("Задержка перед переходом к следующему вопросу (из инспектора) — fallback, не используется если включено докатку вперед")]
    public float questionCompleteDelay = 1f;

    // ===== Save / Continue settings (runtime defaults) =====
    [Header("Save / Continue (Inspector settings)")]
    [Tooltip("Включить систему автосейва/продолжения")]
    public bool enableSave = true;
    [Tooltip("Ключ в PlayerPrefs (можно менять)")]
    public string saveKey = "KoridorSave";

    [Header("Era transition")]
    [Tooltip("Если true — автоматически переходим к следующей эре при её прохождении (без ожидания клавиши)")]
    public bool autoAdvanceOnEraComplete = true;
    [Tooltip("Если autoAdvanceOnEraComplete==true — задержка перед стартом следующей эры (сек)")]
    public float autoAdvanceDelay = 0.6f;

    // ===== Unity lifecycle =====
    void Start()
    {
        // Fallback assignments (если в инспекторе не назначено)
        if (!runner) runner = FindObjectOfType<PlayerLaneRunner>();
        if (!laneInput) laneInput = FindObjectOfType<SwipeLaneInput>();

        if (laneInput)
        {
            // This replaces any delegate already set, so this controller gets the lane input
            // first.
            laneInput.OnDeltaLane = OnDeltaLane;
        }

        if (runner)
        {
            runner.InitLanes(laneCount, laneOffset);
        }

        // --- ВАЖНО: устанавливаем lives при старте (не сбрасываем при каждой эпохе, если resetLivesOnEraStart == false) ---
        lives = livesBase;
        UpdateLivesUI();

        // Привязываем обработчики событий EraManager (если он есть)
        if (eraManager != null)
        {
            // Handlers are attached before the first StartEra so the OnEraStarted raised by it is
            // received; OnDestroy detaches them.
            eraManager.OnEraStarted += OnEraStartedHandler;
            eraManager.OnEraCompleted += OnEraCompletedHandler;
            eraManager.OnAllErasCompleted += OnAllErasCompletedHandler;
        }

        // --- Load or start ---
        if (enableSave && loadSavedEraOnStart && SaveSystem.HasSave(saveKey))
        {
            int saved = SaveSystem.LoadEra(saveKey);
            Debug.Log($"[GameController] Load saved era: {saved}");
            int clamped = Mathf.Clamp(saved, 0, (eraManager != null && eraManager.eras != null) ? eraManager.eras.Length - 1 : ((eras != null) ? eras.Length - 1 : saved));
            if (eraManager != null)
            {
                eraManager.StartEra(clamped);
            }
            else
            {
                StartEraFallback(clamped);
            }
        }
        else
        {
            if (eraManager != null)
            {
                eraManager.StartEra(0);
            }
            else
            {
                StartEraFallback(0);
            }
        }
    }

    void OnDestroy()
    {
        if (eraManager != null)
        {
            eraManager.OnEraStarted -= OnEraStartedHandler;
            eraManager.OnEraCompleted -= OnEraCompletedHandler;
            eraManager.OnAllErasCompleted -= OnAllErasCompletedHandler;
        }
    }

    void Update()
    {
        // If we're waiting for an initial press (or after finishing an era), handle key/input to resume or advance
        if (waitingAnyKey && Input.anyKeyDown)
        {
            // stop voice if playing (we don't unpause music here)
            if (AudioManager.Instance != null && AudioManager.Instance.voiceSource != null && AudioManager.Instance.voiceSource.isPlaying)
            {
                if (debugging) Debug.Log("[GameController] Input detected while voice playing -> stop voice and unduck music");
                AudioManager.Instance.voiceSource.Stop();
                AudioManager.Instance.DuckMusic(false);
            }

            waitingAnyKey = false;
            if (lineText) lineText.text = "";
            if (hintText) hintText.text = "";
            if (runner) runner.Pause(false);

            // Once the game has ended, a key press leaves the scene; prologue comes first, then
            // menu, and only when both names are empty does the run start again at era 0.
            if (gameEnded)
            {
                gameEnded = false;
                // restart behaviour: if prologueSceneName provided — go to prologue scene (new game).
                if (!string.IsNullOrEmpty(prologueSceneName))
                {
                    SceneManager.LoadScene(prologueSceneName);
                    return;
                }
                else if (!string.IsNullOrEmpty(mainMenuSceneName))
                {
                    SceneManager.LoadScene(mainMenuSceneName);
                    return;
                }
                else
                {
                    if (eraManager != null)
                    {
                        // try to restart via manager (returns to era 0)
                        eraManager.RestartAllEras();
                    }
                    else
                    {
                        StartEraFallback(0);
                    }
                    return;
                }
            }

            // Если ждали подтверждение на конец эпохи — переходим к следующей эре
            if (eraFinishedWaitingToAdvance)
            {
                eraFinishedWaitingToAdvance = false;
                if (eraManager != null)
                {
                    eraManager.AdvanceToNextEra();
                }
                else
                {
                    NextEraFallback();
                }
                return;
            }
        }

        if (!runner || gates.Count == 0 || gameEnded) return;

        // Вычисляем окно проверки около центра текущих ворот (по нашему списку gates)
        float pz = runner.transform.position.z;
        // Window is the smaller of a fraction of gapZ and a meter cap, e.g. 0.45 * 10 = 4.5 capped
        // to 2 m. It must stay under half the gate spacing, or one frame could fall inside two
        // neighbouring gates' windows.
        float evalWindow = Mathf.Min(evalWindowFrac * Mathf.Abs(gapZ), evalWindowMaxMeters);
        // A zero or negative fraction or cap would make the window empty, so no gate could ever
        // trigger; fall back to 1 m.
        if (evalWindow <= 0f) evalWindow = 1f;

        for (int i = 0; i < gates.Count; i++)
        {
            // Indices stay stable for the whole era because destroyed gates are set to null, never
            // removed from the list.
            if (processedGates.Contains(i)) continue;

            GateSet g = gates[i];
            if (g == null) continue;

            float gateZ = g.transform.position.z;

            // Срабатываем, когда мы около середины ворот (в переделах evalWindow)
            if (Mathf.Abs(pz - gateZ) <= evalWindow)
            {
                // The gate is marked before evaluation so later frames inside the same window do
                // not evaluate it again; EvaluateGate removes the mark itself when the gate must
                // be retried.
                processedGates.Add(i);
                EvaluateGate(i);
            }
        }
    }

    void OnDeltaLane(int delta)
    {
        // While waiting, a swipe resumes play like a key press, then still changes lane below.
        if (waitingAnyKey)
        {
            // stop voice playback if playing, then handle resume/advance logic
            if (AudioManager.Instance != null && AudioManager.Instance.voiceSource != null && AudioManager.Instance.voiceSource.isPlaying)
            {
                if (debugging) Debug.Log("[GameController] Input (OnDeltaLane) detected while voice playing -> stop voice and unduck music");
                AudioManager.Instance.voiceSource.Stop();
                AudioManager.Instance.DuckMusic(false);
            }

            waitingAnyKey = false;
            if (lineText) lineText.text = "";
            if (hintText) hintText.text = "";
            if (runner) runner.Pause(false);

            if (gameEnded)
            {
                gameEnded = false;
                if (!string.IsNullOrEmpty(prologueSceneName))
                {
                    SceneManager.LoadScene(prologueSceneName);
                    return;
                }
                else if (!string.IsNullOrEmpty(mainMenuSceneName))
                {
                    SceneManager.LoadScene(mainMenuSceneName);
                    return;
                }
                else
                {
                    if (eraManager != null)
                    {
                        eraManager.RestartAllEras();
                    }
                    else
                    {
                        StartEraFallback(0);
                    }
                    return;
                }
            }

            if (eraFinishedWaitingToAdvance)
            {
                eraFinishedWaitingToAdvance = false;
                if (eraManager != null)
                {
                    eraManager.AdvanceToNextEra();
                }
                else
                {
                    NextEraFallback();
                }
                return;
            }
        }

        if (runner) runner.DeltaLane(delta);
        // Moving off a lane clears a shown hint, but not while a pause message is still up.
        if (!waitingAnyKey && hintText && !string.IsNullOrEmpty(hintText.text))
        {
            hintText.text = "";
        }
    }

    // ===== Era control (fallback helpers — старый функционал) =====

    void OnEraStartedHandler(EraSO era, int eraIdx)
    {
        // Coroutines are stopped so a pending forward motion or auto-advance from the previous era
        // cannot run on the new era's gates.
        StopAllCoroutines();
        eraFinishedWaitingToAdvance = false;

        qIndexInEra = 0;
        eraIndex = eraIdx;

        if (resetLivesOnEraStart)
        {
            lives = livesBase;
            UpdateLivesUI();
        }

        // Answers must be normalized before the gates are built, since BuildEraGates reads
        // normAnswers.
        PrepareEraAnswersFromCurrentEra();
        BuildEraGates();

        TryLoadQuestion(qIndexInEra);

        // Progress is saved when an era starts, so Continue resumes from the start of that era.
        if (enableSave && saveEraOnStart) SaveSystem.SaveEra(saveKey, eraIdx);

        // --- Audio: apply era background music (if assigned) and play era intro voice ---
        ApplyEraMusic(era);

        // Show intro line + outro hint and wait for any key
        ShowEraIntroAndWait();

        // Apply era visuals after gates were rebuilt (so new prefabs are set/instantiated and references refreshed)
        if (EraVisualsController.Instance != null)
        {
            EraVisualsController.Instance.ApplyEra(era);
        }
        else
        {
            EraVisualsController evc = FindObjectOfType<EraVisualsController>();
            if (evc != null) evc.ApplyEra(era);
        }
    }

    void OnEraCompletedHandler(EraSO era, int eraIdx)
    {
    }

    void OnAllErasCompletedHandler()
    {
        gameEnded = true;
        waitingAnyKey = true;
        eraFinishedWaitingToAdvance = false;
        if (runner) runner.Pause(true);
        if (lineText) lineText.text = "Вы прошли игру! Поздравляем!";
    }

    // Fallback versions if no EraManager assigned (same functionality as before)
    void StartEraFallback(int index)
    {
        // The index is clamped; an empty eras array would give a maximum of -1 and Clamp would
        // return -1.
        eraIndex = Mathf.Clamp(index, 0, eras.Length - 1);
        qIndexInEra = 0;

        if (resetLivesOnEraStart)
        {
            lives = livesBase;
            UpdateLivesUI();
        }

        StopAllCoroutines();

        PrepareEraAnswersFromCurrentEra();
        BuildEraGates();

        TryLoadQuestion(qIndexInEra);

        if (enableSave && saveEraOnStart) SaveSystem.SaveEra(saveKey, eraIndex);

        // music + intro: use fallback current era
        ApplyEraMusic(CurrentEra());

        ShowEraIntroAndWait();

        // Apply era visuals after gates were rebuilt (fallback path)
        if (EraVisualsController.Instance != null)
        {
            EraVisualsController.Instance.ApplyEra(CurrentEra());
        }
        else
        {
            EraVisualsController evc = FindObjectOfType<EraVisualsController>();
            if (evc != null) evc.ApplyEra(CurrentEra());
        }
    }

    void NextEraFallback()
    {
        eraIndex++;
        // Past the last era the game ends and waits for a key to leave the scene.
        if (eraIndex >= eras.Length)
        {
            gameEnded = true;
            waitingAnyKey = true;
            if (runner) runner.Pause(true);
            if (lineText) lineText.text = "Вы прошли все эпохи!";
            return;
        }
        StartEraFallback(eraIndex);
    }

    // Convenience: peek current era
    EraSO CurrentEra()
    {
        if (eraManager != null) return eraManager.CurrentEra();
        if (eras != null && eraIndex >= 0 && eraIndex < eras.Length) return eras[eraIndex];
        return null;
    }

    // ====== Era answers normalization & gate build ======

    void PrepareEraAnswersFromCurrentEra()
    {
        normAnswers.Clear();
        EraSO era = CurrentEra();
        if (era == null || era.questions == null) return;
        foreach (var q in era.questions)
        {
            // A null answer counts as empty, so that question gets no gates.
            string raw = q.answer ?? "";
            string up = raw.ToUpper();
            // Убираем пробелы, дефисы и точки.
            string norm = new string(up.Where(c => c != ' ' && c != '-' && c != '.').ToArray());
            normAnswers.Add(norm);
        }
    }

    void BuildEraGates()
    {
        // очистка старых
        foreach (var g in gates) if (g) Destroy(g.gameObject);
        gates.Clear();
        gateZPositions.Clear();
        gateCorrectLanes.Clear();
        gateQuestionMap.Clear();
        gateLetterMap.Clear();
        processedGates.Clear();
        lastCorrectGateIndex = -1;

        if (gatePrefab == null)
        {
            Debug.LogError("[GameController] gatePrefab не назначен.");
            return;
        }
        if (gatesRoot == null)
        {
            Debug.LogError("[GameController] gatesRoot не назначен.");
            return;
        }

        // сброс корня вопросов
        gatesRoot.localPosition = Vector3.zero;
        gatesRoot.localRotation = Quaternion.identity;
        gatesRoot.localScale = Vector3.one;

        EraSO era = CurrentEra();
        if (era == null || era.questions == null || era.questions.Length == 0)
        {
            Debug.LogWarning("[GameController] BuildEraGates: нет вопросов в эпохе");
            return;
        }

        float z = startZ;
        for (int qi = 0; qi < era.questions.Length; qi++)
        {
            // normAnswers is indexed in step with era.questions; a missing entry is treated as an
            // empty answer.
            string norm = (qi < normAnswers.Count) ? normAnswers[qi] : "";
            if (string.IsNullOrEmpty(norm))
            {
                // empty answer — просто подвинуть Z на шаг
                z += gapZ * (1 + gapBetweenQuestions);
                continue;
            }

            for (int i = 0; i < norm.Length; i++)
            {
                var gate = Instantiate(gatePrefab, gatesRoot, false);

                // синхронизация раскладки с контроллером
                gate.laneOffset = laneOffset;
                gate.laneCount = laneCount;

                gate.transform.localPosition = new Vector3(0, 0, z);

                // The correct lane is drawn anew each time gates are built, so a rebuild after
                // losing all lives reshuffles lanes.
                int correctLane = Random.Range(0, laneCount);
                char correctChar = norm[i];

                // Every lane other than the correct one gets a letter that differs from the answer
                // letter, so only one lane is right.
                gate.Build(laneCount, correctLane, correctChar, c => c != correctChar);

                gates.Add(gate);
                gateZPositions.Add(z);
                gateCorrectLanes.Add(correctLane);

                // These two maps are filled in step with gates, gateZPositions and
                // gateCorrectLanes; all five lists share the same index.
                gateQuestionMap.Add(qi);
                gateLetterMap.Add(i);

                z += gapZ;
            }

            // после каждого вопроса наращиваем gap
            z += gapZ * gapBetweenQuestions;
        }

        Debug.Log($"[GameController] BuildEraGates: создано {gates.Count} ворот для эры '{era?.eraName}'");
    }

    // ===== Multi-question per-era handling =====

    bool TryLoadQuestion(int qIdx)
    {
        EraSO era = CurrentEra();
        if (era == null) return false;
        // Callers must rebuild normAnswers first; the index is checked against era.questions, not
        // normAnswers.
        if (qIdx < 0 || qIdx >= era.questions.Length) return false;

        var q = era.questions[qIdx];

        string normAnswer = (qIdx < normAnswers.Count) ? normAnswers[qIdx] : "";
        Debug.Log($"[GameController] TryLoadQuestion qIdx={qIdx} norm='{normAnswer}'");

        // An empty answer is skipped: the next question is loaded in its place, and false means
        // none is left.
        if (string.IsNullOrEmpty(normAnswer))
        {
            Debug.LogWarning($"[GameController] Пустой ответ после нормализации. Эра={era.eraName}, вопрос={qIdx}. Пропускаю.");
            qIndexInEra = qIdx + 1;
            return TryLoadQuestion(qIndexInEra);
        }

        currentAnswer = normAnswer;
        currentAnswerLen = currentAnswer.Length;

        pos = 0;
        failsForCurrentQuestion = 0;
        teleportsUsed = 0;

        if (questionText) questionText.text = q.prompt;
        if (hintText) hintText.text = "";

        UpdateProgressUI();

        return true;
    }

    void EvaluateGate(int gateIndex)
    {
        if (gateIndex < 0 || gateIndex >= gateQuestionMap.Count)
        {
            Debug.LogWarning($"[GameController] EvaluateGate: invalid index {gateIndex}. mapsCount={gateQuestionMap.Count}");
            return;
        }

        int origGateQuestion = gateQuestionMap[gateIndex];
        int letterIdx = gateLetterMap[gateIndex];

        // A gate from another question is un-marked so it can be evaluated again once its question
        // becomes current.
        if (origGateQuestion != qIndexInEra)
        {
            // Without this removal the gate would stay processed and could never be scored later
            // in the era.
            processedGates.Remove(gateIndex);
            return;
        }

        if (runner == null)
        {
            processedGates.Remove(gateIndex);
            return;
        }

        int playerLane = runner.CurrentLane;

        int gateCorrectLane = -1;
        if (gateIndex >= 0 && gateIndex < gateCorrectLanes.Count)
            gateCorrectLane = gateCorrectLanes[gateIndex];

        bool isCorrect = (gateCorrectLane != -1) && (playerLane == gateCorrectLane);

        EraSO era = CurrentEra();
        QuestionSO q = (era != null && era.questions != null && qIndexInEra < era.questions.Length) ? era.questions[qIndexInEra] : null;

        if (isCorrect)
        {
            // продвигаем позицию сборки букв — не меньше чем следующий индекс
            pos = Mathf.Max(pos, letterIdx + 1);
            UpdateProgressUI();

            // пишем только когда реально прошли правильно
            if (lineText) lineText.text = "Верно!";

            // помечаем этот gate как последний с правильной буквой
            lastCorrectGateIndex = gateIndex;

            GateSet g = (gateIndex < gates.Count) ? gates[gateIndex] : null;
            if (g != null)
            {
                g.HideCorrectOrb(true, hideCorrectOrbDuration);
                StartCoroutine(RemoveGateAfter(gateIndex, removeCorrectGateDelay));
            }

            // Progress is complete only when every letter index has been passed, e.g. an answer of
            // 5 letters needs pos to reach 5.
            if (pos >= currentAnswerLen)
            {
                // переходим к следующему вопросу в эпохе

                qIndexInEra++;

                // qIndexInEra is already incremented here, so reaching questions.Length means the
                // last question was just answered; so does a load that finds only empty answers left.
                bool eraWillEnd = (era != null && (qIndexInEra >= era.questions.Length || !TryLoadQuestion(qIndexInEra)));
                string outro = "";
                if (eraWillEnd)
                    outro = (era != null && !string.IsNullOrWhiteSpace(era.vadimOutro)) ? era.vadimOutro.Trim() : "";

                float moveTarget;
                if (lastCorrectGateIndex >= 0 && lastCorrectGateIndex < gateZPositions.Count)
                {
                    // The target is measured from the spawn Z of the gate, e.g. gate at 70 with 2
                    // m extra gives 72, not from where the runner happened to be.
                    moveTarget = gateZPositions[lastCorrectGateIndex] + postCompleteForwardMeters;
                }
                else
                {
                    moveTarget = runner.transform.position.z + postCompleteForwardMeters;
                }

                // The runner is briefly unpaused to roll past the final gate, then paused; the
                // outro or next pre-line is shown only once it has stopped.
                StartCoroutine(MoveForwardThenPause(moveTarget, postCompleteTimeout, onPaused: () =>
                {
                    if (eraWillEnd)
                    {
                        string text = $"Эра пройдена: {era?.eraName}";
                        if (!string.IsNullOrEmpty(outro)) text += "\n" + outro;
                        text += "\n(Нажмите любую клавишу, чтобы продолжить)";
                        if (lineText) lineText.text = text;
                        if (era != null && era.outroVoice != null && AudioManager.Instance != null)
                        {
                            // play outro voice and duck music
                            AudioManager.Instance.PlayVoice(era.outroVoice, 1f, true);
                        }

                        // Сохраняем прогресс: если включено Save — сохраняем индекс эры (чтобы при продолжении стартовать с неё).
                        if (enableSave && saveEraOnStart)
                        {
                            // With a manager, its index is saved; the fallback path keeps its own
                            // eraIndex.
                            int idxToSave = (eraManager != null) ? eraManager.currentEraIndex : eraIndex;
                            SaveSystem.SaveEra(saveKey, idxToSave);
                        }

                        // Если авто-переход включён — стартуем следующую эру после небольшой задержки
                        if (autoAdvanceOnEraComplete)
                        {
                            // Auto-advance starts the next era after the delay even while
                            // waitingAnyKey is set, so the outro voice is cut off when
                            // PerformAdvanceToNextEra stops it.
                            StartCoroutine(AdvanceToNextEraRoutine(autoAdvanceDelay));
                        }
                        else
                        {
                            // Without auto-advance, the next key press or lane swipe in Update or
                            // OnDeltaLane moves on to the next era.
                            eraFinishedWaitingToAdvance = true;
                        }
                    }
                    else
                    {
                        QuestionSO nextQ = (CurrentEra()?.questions != null && qIndexInEra < CurrentEra().questions.Length)
                            ? CurrentEra().questions[qIndexInEra]
                            : null;
                        ShowQuestionPreLineAndWait(nextQ);
                    }
                }));
                return;
            }
        }
        else
        {
            // A wrong lane un-marks the gate so it can be passed again after the teleport back to
            // the checkpoint.
            processedGates.Remove(gateIndex);

            lives--;
            UpdateLivesUI();

            if (lineText) lineText.text = "Ошибка! Возврат к чекпоинту.";

            // At zero lives the era is rebuilt from its first question instead of teleporting; the
            // return skips the hint logic below.
            if (lives > 0)
            {
                float checkpointZ = GetCheckpointZForCurrentState();

                if (allowTeleports && autoTeleportOnMistake && teleportsUsed < maxTeleportsPerQuestion)
                {
                    // This only counts an automatic teleport against the per-question limit; the
                    // teleport below happens whenever lives remain.
                    teleportsUsed++;
                }

                if (runner)
                {
                    // --- SCREEN FADE: run only if ScreenFader.Instance exists; never return on missing instance ---
                    if (ScreenFader.Instance != null)
                    {
                        // default timings; tweak as needed
                        ScreenFader.Instance.FadeThenWaitAndDisable(0.3f, 0.3f, 0.3f);
                    }
                    // --- END SCREEN FADE ---

                    // Телепорт к позиции чекпоинта
                    runner.TeleportZ(checkpointZ);
                }
            }
            else
            {
                HandleOutOfLives();
                return;
            }

            failsForCurrentQuestion++;

            // Hints get stronger with each miss on the same question: the first miss shows the
            // general hint, the second names the next letter and highlights its gate; later misses
            // change nothing.
            if (failsForCurrentQuestion == 1)
            {
                string generalHint = (q != null && !string.IsNullOrEmpty(q.hintGeneral))
                    ? q.hintGeneral
                    : "Подумай: личность/дата/термин из темы.";
                if (hintText) hintText.text = generalHint;
            }
            else if (failsForCurrentQuestion == 2)
            {
                if (pos < currentAnswerLen)
                {
                    char next = currentAnswer[pos];
                    if (hintText) hintText.text = $"Думаю, следующая буква: {next}";

                    // The highlighted gate is found by question and letter index, since its list
                    // index also counts the gates of earlier questions.
                    int idx = FindGateIndexForLetter(qIndexInEra, pos);
                    if (idx >= 0 && idx < gates.Count && gates[idx] != null)
                    {
                        gates[idx].HighlightCorrect(true);
                    }
                }
                else
                {
                    if (hintText) hintText.text = "Почти готово!";
                }
            }

            // Every miss pauses the runner until a key press or swipe.
            waitingAnyKey = true;
            if (runner) runner.Pause(true);
        }
    }

    // ===== Motion helpers (keep runner continuing past final gate, then pause) =====

    /// <summary>
    /// Возвращает Z-координату чекпоинта, к которому телепортировать игрока.
    /// Checkpoint — это позиция последних правильно пройденных ворот.
    /// </summary>
    float GetCheckpointZForCurrentState()
    {
        // Если есть последние верно пройденные ворота — возвращаемся к ним
        if (lastCorrectGateIndex >= 0 && lastCorrectGateIndex < gateZPositions.Count)
        {
            return gateZPositions[lastCorrectGateIndex];
        }

        // Иначе — ищем ворота текущего вопроса и берём самую последнюю пройденную букву
        int targetLetterIdx = pos - 1;
        int bestIdx = -1;

        for (int i = 0; i < gateQuestionMap.Count; i++)
        {
            if (gateQuestionMap[i] == qIndexInEra && gateLetterMap[i] <= targetLetterIdx)
            {
                if (bestIdx == -1 || gateZPositions[i] > gateZPositions[bestIdx])
                    bestIdx = i;

            }
        }

        // Если нашли gate, вернёмся к его Z
        if (bestIdx >= 0 && bestIdx < gateZPositions.Count)
        {
            return gateZPositions[bestIdx];
        }

        // Если ничего не нашли, возвращаемся к началу (Z = 0)
        return 0f;
    }

    int FindGateIndexForLetter(int questionIdx, int letterIdx)
    {
        for (int i = 0; i < gateQuestionMap.Count; i++)
        {
            if (gateQuestionMap[i] == questionIdx && gateLetterMap[i] == letterIdx)
                return i;
        }
        return -1;
    }

    // ===== Когда жизни закончились — игрок возвращается на старт и повторяет эру с первого вопроса =====
    void HandleOutOfLives()
    {
        // Мягкое поведение: возвращаемся на старт и повторяем все с чистыми жизнями
        if (lineText) lineText.text = "Жизни закончились. Повторим эру с 1-го вопроса!";

        // Стоп ран и ожидание
        if (runner) runner.Pause(true);
        waitingAnyKey = true;

        // Полный сброс жизней до максимума
        lives = livesBase;
        UpdateLivesUI();

        // Полный сброс состояния текущей эпохи с нуля
        pos = 0;
        failsForCurrentQuestion = 0;
        teleportsUsed = 0;
        lastCorrectGateIndex = -1;

        processedGates.Clear();

        PrepareEraAnswersFromCurrentEra();
        BuildEraGates();
        // BuildEraGates does not use qIndexInEra, so resetting it after the rebuild is enough;
        // TryLoadQuestion below depends on it.
        qIndexInEra = 0;

        // Загружаем первый вопрос
        TryLoadQuestion(qIndexInEra);

        if (runner)
        {
            // --- SCREEN FADE: before reset position ---
            if (ScreenFader.Instance != null)
            {
                ScreenFader.Instance.FadeThenWaitAndDisable(0.3f, 0.3f, 0.3f);
            }
            // --- SCREEN FADE END ---

            runner.TeleportZ(0f);
        }

        // This throws if the era has no questions; callers only get here after a gate of this era
        // was evaluated.
        if (questionText) questionText.text = CurrentEra()?.questions[qIndexInEra].prompt;

        ShowQuestionPreLineAndWait(CurrentEra()?.questions[qIndexInEra]);
    }

    IEnumerator RemoveGateAfter(int index, float delay)
    {
        if (index < 0 || index >= gates.Count) yield break;

        GateSet g = gates[index];
        if (!g) yield break;

        // Colliders are turned off at once so the passed gate takes no further hits during the
        // fade-out delay.
        Collider[] cols = g.GetComponentsInChildren<Collider>();
        foreach (var c in cols) c.enabled = false;

        yield return new WaitForSeconds(delay);

        if (g)
        {
            Destroy(g.gameObject);
            // The slot is set to null instead of removed so the indices of every later gate stay
            // valid.
            gates[index] = null;
        }

        processedGates.Remove(index);
    }

    IEnumerator MoveForwardThenPause(float targetZ, float timeout, System.Action onPaused)
    {
        if (runner) runner.Pause(false);
        waitingAnyKey = false;

        float t0 = Time.time;
        // The wait ends at the target or after the timeout, then the runner is teleported to
        // exactly targetZ, so a stalled runner still ends in the same place.
        while (runner && runner.transform.position.z < targetZ && (Time.time - t0) < timeout)
        {
            yield return null;
        }

        if (runner)
        {
            // The camera is snapped so it does not visibly catch up after the jump.
            runner.TeleportZ(targetZ);

            // Мгновенно выравниваем камеру — чтобы вид совпадал одновременно с поездом
            if (Camera.main != null)
            {
                var cf = Camera.main.GetComponent<CameraFollow>();
                if (cf != null) cf.SnapToTargetImmediate();
            }
        }

        if (runner) runner.Pause(true);
        waitingAnyKey = true;

        onPaused?.Invoke();
    }

    // Небольшая корутина для авто-перехода на следующую эру с задержкой
    IEnumerator AdvanceToNextEraRoutine(float delay)
    {
        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        PerformAdvanceToNextEra();
    }

    // ===== Era music helper =====
    void ApplyEraMusic(EraSO era)
    {
        // Without an AudioManager the era music is left unchanged.
        if (AudioManager.Instance == null) return;
        if (era != null && era.backgroundMusic != null)
        {
            AudioManager.Instance.PlayMusic(era.backgroundMusic, era.backgroundMusicLoop, eraMusicFadeTime);
        }
        else
        {
            // With no track, the music is stopped only when the era asks for it; otherwise the
            // previous era's music keeps playing.
            if (era != null && era.stopMusicIfNone)
                AudioManager.Instance.StopMusic(eraMusicFadeTime);
        }
    }

    /// <summary>
    /// Фактическая логика перехода к следующей эре (вызывается либо сразу, либо через короткую корутину,
    /// чтобы дать возможность проиграть outro-звук).
    /// </summary>
    void PerformAdvanceToNextEra()
    {
        // Останавливаем голос (если играл) и снимаем приглушение музыки
        if (AudioManager.Instance != null)
        {
            // The voice stop is wrapped so a failure there does not block unducking the music and
            // moving on to the next era.
            try
            {
                if (AudioManager.Instance.voiceSource != null && AudioManager.Instance.voiceSource.isPlaying)
                    AudioManager.Instance.voiceSource.Stop();
            }
            catch { }
            AudioManager.Instance.DuckMusic(false);
        }

        if (eraManager != null)
        {
            eraManager.AdvanceToNextEra();
            return;
        }

        // fallback manual advance
        eraIndex++;
        if (eras == null || eras.Length == 0) return;

        if (eraIndex >= eras.Length)
        {
            gameEnded = true;
            waitingAnyKey = true;
            if (runner) runner.Pause(true);
            if (lineText) lineText.text = "Вы прошли все эпохи!";
            return;
        }

        EraSO newEra = CurrentEra();
        if (newEra == null)
        {
            Debug.LogError($"[GameController] PerformAdvanceToNextEra: newEra == null at eraIndex={eraIndex}");
        }
        else
        {
            // --- play new era music / stop if none ---
            ApplyEraMusic(newEra);

            // --- APPLY NEW VISUALS so new era backgrounds / prefabs appear ---
            if (EraVisualsController.Instance != null)
            {
                EraVisualsController.Instance.ApplyEra(newEra);
            }
            else
            {
                EraVisualsController evc = FindObjectOfType<EraVisualsController>();
                if (evc != null) evc.ApplyEra(newEra);
                else Debug.LogWarning("[GameController] EraVisualsController not found when advancing era (fallback). Visuals won't update.");
            }
            // --- END APPLY VISUALS ---
        }

        if (resetLivesOnEraStart)
        {
            lives = livesBase;
            UpdateLivesUI();
        }

        PrepareEraAnswersFromCurrentEra();
        BuildEraGates();
        qIndexInEra = 0;
        TryLoadQuestion(qIndexInEra);

        if (runner)
        {
            // --- SCREEN FADE: play before runner reset ---
            if (ScreenFader.Instance != null)
            {
                ScreenFader.Instance.FadeThenWaitAndDisable(0.3f, 0.3f, 0.3f);
            }
            // --- SCREEN FADE END ---

            runner.TeleportZ(0f);
        }

        // Hard snap camera after teleport to avoid smooth cut-off
        if (Camera.main != null)
        {
            var cf = Camera.main.GetComponent<CameraFollow>();
            if (cf != null) cf.SnapToTargetImmediate();
        }

        // The fallback path saves the new era index here since it skips StartEraFallback.
        if (enableSave && saveEraOnStart) SaveSystem.SaveEra(saveKey, eraIndex);

        ShowEraIntroAndWait();
    }

    // Публичная телепортация к чекпоинту (не использовать для перескакивания букв)
    public bool TryUseTeleport()
    {
        if (!allowTeleports) return false;
        // Teleports are limited per question; TryLoadQuestion resets the count.
        if (teleportsUsed >= maxTeleportsPerQuestion) return false;

        teleportsUsed++;

        // Unlike the checkpoint on a mistake, this only uses the last correct gate and otherwise
        // returns to Z = 0.
        float checkpointZ = 0f;
        if (lastCorrectGateIndex >= 0 && lastCorrectGateIndex < gateZPositions.Count)
        {
            checkpointZ = gateZPositions[lastCorrectGateIndex];
        }
        else
        {
            checkpointZ = 0f;
        }

        if (runner)
        {
            // --- SCREEN FADE: before teleport ---
            if (ScreenFader.Instance != null)
            {
                ScreenFader.Instance.FadeThenWaitAndDisable(0.3f, 0.3f, 0.3f);
            }
            // --- SCREEN FADE END ---

            runner.TeleportZ(checkpointZ);
        }
        return true;
    }

    // ===== UI helpers =====

    void UpdateProgressUI()
    {
        var sb = new StringBuilder();
        if (currentAnswer == null || currentAnswerLen == 0)
        {
            if (progressText) progressText.text = "";
            return;
        }

        // Collected letters show as-is and the rest as underscores, e.g. "ROM" with pos 1 shows
        // "R__".
        for (int i = 0; i < currentAnswerLen; i++)
            sb.Append(i < pos ? currentAnswer[i] : '_');

        if (progressText) progressText.text = sb.ToString();
    }

    void UpdateLivesUI()
    {
        if (livesText) livesText.text = $"Жизни: {lives}";
    }

    void ShowEraIntroAndWait()
    {
        waitingAnyKey = true;
        if (runner) runner.Pause(true);

        EraSO era = CurrentEra();
        string intro = (era != null && !string.IsNullOrWhiteSpace(era.vadimIntro)) ? era.vadimIntro.Trim() : "";
        // ?. skips Unity's overloaded null check, so a destroyed EraSO still reads eraName here.
        string eraTitle = era?.eraName ?? "Эпоха";
        string t = $"Начинается эпоха: {eraTitle}";
        if (!string.IsNullOrEmpty(intro)) t += "\n\n" + intro;
        t += "\n(Нажмите любую клавишу, чтобы начать)";
        if (lineText) lineText.text = t;

        // --- PLAY INTRO VOICE (if assigned) ---
        if (era != null && era.introVoice != null && AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayVoice(era.introVoice, 1f, true);
        }
    }

    /// <summary>
    /// Для каждого вопроса показываем строку перед вопросом и возможную предробладку (fields from QuestionSO).
    /// </summary>
    void ShowQuestionPreLineAndWait(QuestionSO q)
    {
        waitingAnyKey = true;
        if (runner) runner.Pause(true);

        string pre = (q != null && !string.IsNullOrWhiteSpace(q.preLine)) ? q.preLine.Trim() : "";

        if (lineText)
        {
            if (!string.IsNullOrEmpty(pre))
            {
                lineText.text = pre + "\n(Ждём озвучку или нажмите любую клавишу)";
            }
            else
            {
                lineText.text = "(Нажмите любую клавишу, чтобы начать)";
            }
        }

        // Play voice if present — but DO NOT set up coroutine to auto-resume.
        AudioClip voice = (q != null) ? q.voiceClip : null;
        if (voice != null && AudioManager.Instance != null)
        {
            // The voice is played without scheduling a resume; the player must still press a key
            // or swipe.
            AudioManager.Instance.PlayVoice(voice, q.voiceVolume, true);
        }
    }

    // ===== Public API: Continue / New Game helpers =====

    /// <summary>
    /// Вызывать из кнопки "Continue". Если сохранение есть — перейдёт в нужную эру.
    /// </summary>
    public void ContinueGame()
    {
        if (!enableSave)
        {
            Debug.Log("[GameController] Continue pressed but save disabled.");
            return;
        }

        if (!SaveSystem.HasSave(saveKey))
        {
            Debug.Log("[GameController] No save found.");
            return;
        }

        // Unlike Start, the saved index is passed on without clamping.
        int saved = SaveSystem.LoadEra(saveKey);
        Debug.Log($"[GameController] Continue -> load era {saved}");
        if (eraManager != null)
        {
            eraManager.StartEra(saved);
        }
        else
        {
            StartEraFallback(saved);
        }
    }

    /// <summary>
    /// Можно привязать к кнопке "New Game": очистит сохранение и начнёт с нулевой эпохи.
    /// </summary>
    public void NewGame_ClearSave()
    {
        // The save is cleared before the era starts; if saveEraOnStart is set, starting era 0
        // saves it again.
        SaveSystem.Clear(saveKey);
        Debug.Log("[GameController] New game: cleared save.");
        if (eraManager != null)
        {
            eraManager.StartEra(0);
        }
        else
        {
            StartEraFallback(0);
        }
    }
}
