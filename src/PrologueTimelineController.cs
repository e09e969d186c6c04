using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Prologue controller.
/// - Manages pages as panels (UI GameObjects).
/// - Transition types per page: Fade, Slide, ScalePop, ComicPop.
/// - Multiple voice lines per page, played sequentially and respecting blockSkipWhilePlaying.
/// - forceAutoAdvance + forceAutoAdvanceTime support (force page flip after N seconds).
/// - Uses AudioManager.Instance for voice playback if present. Falls back to local AudioSource.
/// - If holdLastPage == true the last page remains visible and the scene won't switch.
/// - Attach to a Canvas GameObject.
/// </summary>
[DisallowMultipleComponent]
public class PrologueTimelineController : MonoBehaviour
{
    public enum TransitionType { Fade, Slide, ScalePop, ComicPop }

    [System.Serializable]
    public class VoiceLine
    {
        public AudioClip clip;
        [Tooltip("Если true — пропуск страницы будет заблокирован пока играет этот клип (даже после skipAfterSeconds).")]
        public bool blockSkipWhilePlaying = false;
        [Range(0f,1f)] public float volume = 1f;
    }

    [System.Serializable]
    public class ProloguePage
    {
        [Header("Visual")]
        [Tooltip("Panel — любой UI GameObject с RectTransform (CanvasGroup будет добавлен автоматически)")]
        public GameObject panel;
        [Tooltip("Если true — принудительно перелистнуть эту страницу через forceAutoAdvanceTime независимо от озвучки.")]
        public bool forceAutoAdvance = false;

        [Header("Transition")]
        public TransitionType inTransition = TransitionType.Slide;
        public TransitionType outTransition = TransitionType.Slide;
        [Tooltip("Длительность входного/выходного перехода")]
        public float transitionDuration = 0.6f;
        [Tooltip("Смещение для Slide при появлении (локальные единицы RectTransform). Если (0,0) — будет рассчитано автоматически по ширине родителя.")]
        public Vector2 slideInOffset = Vector2.zero;
        [Tooltip("Смещение для Slide при уходе. Если (0,0) — будет рассчитано автоматически (влево).")]
        public Vector2 slideOutOffset = Vector2.zero;

        [Header("Timing / Behaviour")]
        [Tooltip("Минимальное время показа страницы (если нет озвучек или не ждём их).")]
        public float minDisplayTime = 3f;
        [Tooltip("Если true — будем ждать окончания всех voiceLines (если они есть) перед авто-переходом.")]
        public bool autoAdvanceOnVoices = true;
        [Tooltip("Время в секундах до принудительного перелистывания, если forceAutoAdvance == true.")]
        public float forceAutoAdvanceTime = 3f;

        [Header("Voice lines (played sequentially)")]
        public List<VoiceLine> voiceLines = new List<VoiceLine>();
    }

    [Header("Pages (panels)")]
    public List<ProloguePage> pages = new List<ProloguePage>();

    [Header("Skip / Auto")]
    [Tooltip("Через сколько секунд после показа страницы можно нажать любую кнопку чтобы пропустить её.")]
    public float skipAfterSeconds = 1.0f;

    [Tooltip("Если true — пропуск на последней странице тоже активен.")]
    public bool allowSkipOnLastPage = true;

    [Header("End behaviour")]
    [Tooltip("Если true — последняя страница останется на экране и сцена НЕ будет поменяна.")]
    public bool holdLastPage = false;

    [Tooltip("Если true и holdLastPage == false — загрузим сцену из sceneToLoad.")]
    public bool loadSceneOnComplete = true;
    public string sceneToLoad = "MainMenu";

    [Header("Audio / Scene fade")]
    public bool fadeOutMusicOnEnd = true;
    public float musicFadeOutTime = 0.5f;

    [Header("Start")]
    [Tooltip("Если true — автоматически стартовать Timeline в OnEnable().")]
    public bool startOnEnable = true;

    [Header("Debug")]
    public bool verboseLogs = false;
    // ---- Internals ----
    private int pageIndex = 0;
    private bool timelineRunning = false;
    /// <summary>
    /// Holds whichever chain drives the pages: RunTimeline at start, or the skip chain after a key
    /// press.
    /// </summary>
    private Coroutine timelineCorr = null;
    private Coroutine pageCorr = null; // the PlayPage that the chain waits on
    private Coroutine skipEnableCorr = null;
    private int currentVoiceIndex = -1; // which voice within page is playing
    private AudioSource fallbackVoiceSource = null;
    private ProloguePage currentPlayingPage = null;
    private AudioClip currentPlayingClip = null;
    private bool forcedAdvanceRequested = false;
    private Coroutine forceAdvanceCorr = null;

    // Running transition coroutine per panel
    private Dictionary<GameObject, Coroutine> activePanelCoroutines = new Dictionary<GameObject, Coroutine>();

    private void Awake()
    {
        // Ensure fallback voice source exists if no AudioManager
        if (AudioManager.Instance == null)
        {
            // Created only when no AudioManager exists at Awake. PlayPage plays through this
            // source whenever AudioManager.Instance is null.
            fallbackVoiceSource = gameObject.AddComponent<AudioSource>();
            fallbackVoiceSource.playOnAwake = false;
            fallbackVoiceSource.loop = false;
        }

        // Ensure all panels have CanvasGroup and init hidden state
        foreach (var p in pages)
        {
            if (p == null || p.panel == null) continue;
            EnsureCanvasGroup(p.panel);
            SetPanelImmediateHidden(p.panel);
        }
    }

    private void OnEnable()
    {
        // OnDisable stops the timeline, so disabling and re-enabling the object restarts it from
        // page 0.
        if (startOnEnable)
            StartTimeline();
    }

    private void OnDisable()
    {
        StopTimeline();
    }

    private void Update()
    {
        if (!timelineRunning) return;

        // Allow skip with any key/mouse input if allowed and there is no blocking voice
        if (Input.anyKeyDown)
        {
            // if last page and skipping disallowed -> ignore
            if (pageIndex == pages.Count - 1 && !allowSkipOnLastPage)
                return;

            // if currently playing voice which blocks skipping -> ignore
            if (IsAnyBlockingVoicePlaying())
                return;

            // If skip is still locked by skipEnableCorr -> ignore
            if (skipEnableCorr != null)
                return;

            if (verboseLogs) Debug.Log("[Prologue] Skip requested by user -> immediate skip with out-transition.");

            // Captured before StopAllVoices runs, because that call also clears
            // currentPlayingPage, and the out-transition below still needs this page.
            ProloguePage cur = currentPlayingPage;

            // Stop voices NOW so skip feels immediate
            StopAllVoices();

            // Stopping timelineCorr does not stop the PlayPage it started, so that page ends here
            if (pageCorr != null) StopCoroutine(pageCorr);

            if (cur != null && cur.panel != null)
            {
                // play out transition immediately
                PlayPanelOut(cur);

                // Stop the chain that waited on the PlayPage
                if (timelineCorr != null)
                {
                    StopCoroutine(timelineCorr);
                    timelineCorr = null;
                }

                // Wait until the out transition finishes (approx), then advance to next page without waiting for voice
                timelineCorr = StartCoroutine(SkipWaitAndRunNext(cur.transitionDuration));
            }
            else
            {
                // Fallback: just kill current page and run next
                if (timelineCorr != null)
                {
                    StopCoroutine(timelineCorr);
                    timelineCorr = null;
                }
                // currentPlayingPage is set only after the in-transition wait, so a key press
                // during an in-transition, or on a page without a panel, lands here. The page then
                // gets no out-transition of its own; the next page's step 2 hides it.
                timelineCorr = StartCoroutine(RunTimelineFromCurrentNext());
            }
        }
    }
    private IEnumerator SkipWaitAndRunNext(float wait)
    {
        // small safety wait: allow out transition to run
        yield return new WaitForSecondsRealtime(Mathf.Max(0.01f, wait + 0.02f));

        // reset page state
        currentPlayingPage = null;
        currentVoiceIndex = -1;
        currentPlayingClip = null;
        forcedAdvanceRequested = false;

        // advance and continue timeline
        timelineCorr = StartCoroutine(RunTimelineFromCurrentNext());
    }

    /// <summary>
    /// This is reached only after a skip, while pageIndex still names the skipped page. The index
    /// is stepped first so that page is not played again.
    /// </summary>
    private IEnumerator RunTimelineFromCurrentNext()
    {
        // advance page index for the 'current' page
        pageIndex++;

        // continue running from pageIndex
        while (pageIndex < pages.Count && timelineRunning)
        {
            yield return pageCorr = StartCoroutine(PlayPage(pages[pageIndex]));
            pageIndex++;
        }

        // finished timeline
        timelineRunning = false;
        OnTimelineComplete();
    }

    // ---- Public API ----
    public void StartTimeline()
    {
        // A call while the timeline is running is ignored; otherwise the timeline always restarts
        // from page 0.
        if (timelineRunning) return;
        timelineRunning = true;
        pageIndex = 0;
        if (timelineCorr != null) StopCoroutine(timelineCorr);
        timelineCorr = StartCoroutine(RunTimeline());
    }

    public void StopTimeline()
    {
        // Panels are left wherever their stopped transitions had them; nothing is hidden or reset.
        timelineRunning = false;
        if (timelineCorr != null) StopCoroutine(timelineCorr);
        timelineCorr = null;
        if (skipEnableCorr != null) StopCoroutine(skipEnableCorr);
        skipEnableCorr = null;
        if (forceAdvanceCorr != null) StopCoroutine(forceAdvanceCorr);
        forceAdvanceCorr = null;
        StopAllVoices();

        forcedAdvanceRequested = false;
        // stop any in-progress panel transitions
        foreach (var kv in activePanelCoroutines)
        {
            if (kv.Value != null) StopCoroutine(kv.Value);
        }
        activePanelCoroutines.Clear();
    }

    // ---- Coroutines ----
    private IEnumerator RunTimeline()
    {
        while (pageIndex < pages.Count && timelineRunning)
        {
            yield return pageCorr = StartCoroutine(PlayPage(pages[pageIndex]));
            pageIndex++;
        }

        // finished timeline
        timelineRunning = false;
        OnTimelineComplete();
    }

    private IEnumerator PlayPage(ProloguePage page)
    {
        if (page == null)
        {
            if (verboseLogs) Debug.Log("[Prologue] PlayPage: page == null -> skip");
            yield break;
        }

        if (verboseLogs) Debug.Log($"[Prologue] PlayPage index={pageIndex} panel={page.panel?.name}");

        // reset force state for this page
        forcedAdvanceRequested = false;
        if (forceAdvanceCorr != null)
        {
            StopCoroutine(forceAdvanceCorr);
            forceAdvanceCorr = null;
        }

        // 1) Show page (play Transition In)
        PlayPanelIn(page);

        // allow transition to run before awaiting
        yield return new WaitForSecondsRealtime(Mathf.Max(0.01f, page.transitionDuration));

        // start forced-advance timer (if enabled)
        if (page.forceAutoAdvance && page.forceAutoAdvanceTime > 0f)
        {
            // Starts only after the in-transition wait, so a forced page is up for about
            // transitionDuration + forceAutoAdvanceTime, e.g. 0.6 + 3 = 3.6 s. A time of 0 or less
            // never starts the timer.
            forceAdvanceCorr = StartCoroutine(ForceAdvanceCoroutine(page.forceAutoAdvanceTime, page));
        }

        // 2) Hide other pages (if they are visible)
        for (int i = 0; i < pages.Count; i++)
        {
            var other = pages[i];
            if (other == null || other.panel == null) continue;
            if (other == page) continue;
            if (!other.panel.activeSelf) continue; // never shown, or already hidden
            // hide other pages with transition so they don't overlap
            PlayPanelOut(other);
        }

        // 3) Start skip-lock timer for skipAfterSeconds
        if (skipEnableCorr != null) { StopCoroutine(skipEnableCorr); skipEnableCorr = null; }
        if (skipAfterSeconds > 0f)
        {
            skipEnableCorr = StartCoroutine(EnableSkipAfterRealtime(skipAfterSeconds));
        }
        else
        {
            // do not lock skip: nothing to do (skip allowed immediately)
            skipEnableCorr = null;
        }

        // 4) Play voice lines if any, else wait for min display time
        bool hadVoices = (page.voiceLines != null && page.voiceLines.Count > 0);
        currentPlayingPage = page;
        currentVoiceIndex = -1;
        currentPlayingClip = null;

        if (hadVoices)
        {
            for (int i = 0; i < page.voiceLines.Count; i++)
            {
                var vl = page.voiceLines[i];
                if (vl == null || vl.clip == null) continue;

                // if a forced advance was requested, do not start further voices
                if (forcedAdvanceRequested)
                    break;

                currentVoiceIndex = i;
                currentPlayingClip = vl.clip;

                if (verboseLogs) Debug.Log($"[Prologue] Playing voice #{i} ({vl.clip.name})");

                // play via AudioManager if present else fallback local source
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayVoice(vl.clip, vl.volume, true);
                    // wait while voiceSource plays OR until forcedAdvanceRequested -> stop voice quickly
                    while (IsVoicePlaying())
                    {
                        // When the timeline is stopped mid-voice, the page ends at once without
                        // its out-transition.
                        if (!timelineRunning) { StopAllVoices(); yield break; }
                        if (forcedAdvanceRequested)
                        {
                            // stop current voice so page advances
                            StopAllVoices();
                            break;
                        }
                        yield return null;
                    }
                }
                else
                {
                    // fallback local source (no ducking)
                    fallbackVoiceSource.clip = vl.clip;
                    fallbackVoiceSource.volume = vl.volume;
                    fallbackVoiceSource.Play();
                    while (fallbackVoiceSource.isPlaying)
                    {
                        if (!timelineRunning) { fallbackVoiceSource.Stop(); yield break; }
                        if (forcedAdvanceRequested)
                        {
                            fallbackVoiceSource.Stop();
                            break;
                        }
                        yield return null;
                    }
                }

                // tiny gap
                yield return null;
            }
        }
        else
        {
            // no voices: wait until minDisplayTime or force happens
            float t = 0f;
            while (t < page.minDisplayTime)
            {
                if (!timelineRunning) yield break;
                if (forcedAdvanceRequested) break; // forced -> move on
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // 5) If the voices played and we don't auto-advance on voices (autoAdvanceOnVoices == false),
        // wait minDisplayTime here as well (unless forced); without voices step 4 waited it
        if (hadVoices && !page.autoAdvanceOnVoices)
        {
            float t = 0f;
            while (t < page.minDisplayTime)
            {
                if (!timelineRunning) yield break;
                if (forcedAdvanceRequested) break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // 6) Page complete -> trigger Transition Out for this page (end of page)
        // If this is last page and holdLastPage == true we will leave it visible
        // cancel any forcedAdvanceCorr used for this page (we are finishing it)
        if (forceAdvanceCorr != null)
        {
            StopCoroutine(forceAdvanceCorr);
            forceAdvanceCorr = null;
        }

        // pageIndex is stepped only after PlayPage returns, so here it still names this page. With
        // holdLastPage, the last page skips its out-transition and stays visible.
        if (!(pageIndex == pages.Count - 1 && holdLastPage))
        {
            PlayPanelOut(page);
            // wait for transition to complete
            yield return new WaitForSecondsRealtime(page.transitionDuration + 0.02f);
        }

        // done with page: reset page-specific state before next page
        currentPlayingPage = null;
        currentVoiceIndex = -1;
        currentPlayingClip = null;
        forcedAdvanceRequested = false;

        // continue to next page
        yield return null;
    }

    // Force-advance coroutine: waits forceSeconds then requests page skip if still current
    private IEnumerator ForceAdvanceCoroutine(float seconds, ProloguePage page)
    {
        // wait for realtime seconds
        yield return new WaitForSecondsRealtime(seconds);

        // if timeline not running or page changed, do nothing
        if (!timelineRunning) yield break;
        // The timer can outlive its page; comparing with currentPlayingPage keeps it from ending a
        // later page, or firing after the voices were already stopped.
        if (currentPlayingPage != page) yield break;

        // mark forced advance
        forcedAdvanceRequested = true;

        // also stop voices acutely to force page end logic
        StopAllVoices();

        if (verboseLogs) Debug.Log($"[Prologue] Force-advance requested after {seconds} seconds for page {page.panel?.name}.");

        forceAdvanceCorr = null;
    }

    private void PlayPanelIn(ProloguePage p)
    {
        if (p == null || p.panel == null) return;
        var panel = p.panel;
        EnsureCanvasGroup(panel);
        // ensure panel stretched and on top
        EnsureRectStretch(panel);
        // The last sibling draws on top, so the incoming page covers a page that is still leaving.
        panel.transform.SetAsLastSibling();

        // cancel previous if any
        if (activePanelCoroutines.TryGetValue(panel, out var prev) && prev != null)
            StopCoroutine(prev);

        // Only one transition runs per panel. The previous one is stopped first so an in and an
        // out never write alpha, scale or position at the same time.
        Coroutine c = StartCoroutine(PanelTransitionIn(panel, p.inTransition, p.transitionDuration, p.slideInOffset));
        activePanelCoroutines[panel] = c;
    }

    private void PlayPanelOut(ProloguePage p)
    {
        if (p == null || p.panel == null) return;
        var panel = p.panel;
        EnsureCanvasGroup(panel);

        if (activePanelCoroutines.TryGetValue(panel, out var prev) && prev != null)
            StopCoroutine(prev);

        Coroutine c = StartCoroutine(PanelTransitionOut(panel, p.outTransition, p.transitionDuration, p.slideOutOffset));
        activePanelCoroutines[panel] = c;
    }

    private Vector2 GetAutoSlideOffset(RectTransform rt)
    {
        var parentRT = rt.parent as RectTransform;
        if (parentRT != null)
        {
            // use parent size so the slide is off-screen relative to canvas/parent layout
            return new Vector2(parentRT.rect.width, parentRT.rect.height);
        }
        // fallback to screen size
        return new Vector2(Screen.width, Screen.height);
    }

    private IEnumerator PanelTransitionIn(GameObject panel, TransitionType type, float duration, Vector2 slideOffset)
    {
        // The panel is activated before its components are read. Without a CanvasGroup or
        // RectTransform it stays active with no animation.
        panel.SetActive(true);
        var cg = panel.GetComponent<CanvasGroup>();
        var rt = panel.GetComponent<RectTransform>();

        if (cg == null || rt == null) yield break;

        float t = 0f;
        Vector2 targetPos = rt.anchoredPosition;
        Vector2 startPos = targetPos;

        if (type == TransitionType.Slide && slideOffset == Vector2.zero)
        {
            // auto offset: move fully off to the right by 105% of parent width, comes from right
            Vector2 auto = GetAutoSlideOffset(rt);
            // Example: a parent 1920 wide starts the panel 2016 units right of its rest position,
            // with no vertical offset. Only Slide gets an automatic offset; ComicPop with a zero
            // offset scales and fades in place.
            slideOffset = new Vector2(auto.x * 1.05f, 0f);
        }

        switch (type)
        {
            case TransitionType.Fade:
                cg.alpha = 0f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    cg.alpha = Mathf.SmoothStep(0f, 1f, t / duration);
                    yield return null;
                }
                cg.alpha = 1f;
                break;
            case TransitionType.Slide:
                // show immediately, but offset start
                cg.alpha = 1f;
                startPos = targetPos + slideOffset;
                rt.anchoredPosition = startPos;
                cg.interactable = true;
                cg.blocksRaycasts = true;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.SmoothStep(0f, 1f, t / duration);
                    rt.anchoredPosition = Vector2.Lerp(startPos, targetPos, frac);
                    yield return null;
                }
                rt.anchoredPosition = targetPos;
                break;
            case TransitionType.ScalePop:
                cg.alpha = 0f;
                rt.localScale = Vector3.one * 0.6f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.SmoothStep(0f, 1f, t / duration);
                    rt.localScale = Vector3.Lerp(Vector3.one * 0.6f, Vector3.one, frac);
                    cg.alpha = Mathf.Lerp(0f, 1f, frac);
                    yield return null;
                }
                rt.localScale = Vector3.one;
                cg.alpha = 1f;
                break;
            case TransitionType.ComicPop:
                // a "pop" with overshoot for contrast
                cg.alpha = 0f;
                rt.localScale = Vector3.one * 0.7f;
                rt.anchoredPosition = targetPos + slideOffset * 0.5f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.Clamp01(t / duration);
                    // ease out back
                    float eased = EaseOutBack(frac);
                    rt.localScale = Vector3.Lerp(Vector3.one * 0.7f, Vector3.one, eased);
                    rt.anchoredPosition = Vector2.Lerp(targetPos + slideOffset * 0.5f, targetPos, Mathf.SmoothStep(0f, 1f, frac));
                    cg.alpha = Mathf.Lerp(0f, 1f, frac);
                    yield return null;
                }
                rt.localScale = Vector3.one;
                rt.anchoredPosition = targetPos;
                cg.alpha = 1f;
                break;
        }

        // Clean up coroutine reference
        if (activePanelCoroutines.ContainsKey(panel)) activePanelCoroutines.Remove(panel);
    }

    private IEnumerator PanelTransitionOut(GameObject panel, TransitionType type, float duration, Vector2 slideOffset)
    {
        var cg = panel.GetComponent<CanvasGroup>();
        var rt = panel.GetComponent<RectTransform>();
        // Without a CanvasGroup or RectTransform the panel is simply hidden at once.
        if (cg == null || rt == null)
        {
            panel.SetActive(false);
            yield break;
        }

        float t = 0f;
        Vector2 startPos = rt.anchoredPosition;
        Vector2 endPos = startPos + slideOffset;

        // Mirrors the slide-in: with a 1920-wide parent the panel ends 2016 units to the left.
        // ComicPop with a zero offset does not move, and Fade and ScalePop ignore the offset.
        if (type == TransitionType.Slide && slideOffset == Vector2.zero)
        {
            // auto offset: exit to the left by ~105% of parent width
            Vector2 auto = GetAutoSlideOffset(rt);
            endPos = startPos + new Vector2(-auto.x * 1.05f, 0f);
        }

        switch (type)
        {
            case TransitionType.Fade:
                cg.alpha = 1f;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    cg.alpha = Mathf.SmoothStep(1f, 0f, t / duration);
                    yield return null;
                }
                cg.alpha = 0f;
                break;
            case TransitionType.Slide:
                cg.alpha = 1f; // keep visible
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.SmoothStep(0f, 1f, t / duration);
                    rt.anchoredPosition = Vector2.Lerp(startPos, endPos, frac);
                    yield return null;
                }
                rt.anchoredPosition = endPos;
                break;
            case TransitionType.ScalePop:
                cg.alpha = 1f;
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.SmoothStep(0f, 1f, t / duration);
                    rt.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 0.6f, frac);
                    cg.alpha = Mathf.Lerp(1f, 0f, frac);
                    yield return null;
                }
                rt.localScale = Vector3.one * 0.6f;
                cg.alpha = 0f;
                break;
            case TransitionType.ComicPop:
                // quick pop-out: move by offset + scale + fade with easing
                while (t < duration)
                {
                    t += Time.unscaledDeltaTime;
                    float frac = Mathf.Clamp01(t / duration);
                    // e runs from 0 at the start to 1 at the end.
                    float e = EaseInCubic(frac);
                    rt.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 0.85f, e);
                    cg.alpha = Mathf.Lerp(1f, 0f, frac);
                    rt.anchoredPosition = Vector2.Lerp(startPos, endPos, Mathf.SmoothStep(0f, 1f, frac));
                    yield return null;
                }
                rt.localScale = Vector3.one * 0.85f;
                cg.alpha = 0f;
                break;
        }

        // deactivate after out
        panel.SetActive(false);
        // reset scale for the next time the panel is shown
        rt.localScale = Vector3.one;

        if (activePanelCoroutines.ContainsKey(panel)) activePanelCoroutines.Remove(panel);
    }

    private IEnumerator EnableSkipAfterRealtime(float seconds)
    {
        // Wait in realtime (ignore Time.timeScale)
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, seconds));
        skipEnableCorr = null;
        if (verboseLogs) Debug.Log("[Prologue] Skip enabled for current page.");
    }

    private bool IsVoicePlaying()
    {
        // prefer AudioManager voice source
        if (AudioManager.Instance != null && AudioManager.Instance.voiceSource != null)
            return AudioManager.Instance.voiceSource.isPlaying;

        // fallback to our local source
        return fallbackVoiceSource != null && fallbackVoiceSource.isPlaying;
    }

    // Checks whether current played clip is among page's blockSkip clips and is playing
    private bool IsAnyBlockingVoicePlaying()
    {
        if (!IsVoicePlaying()) return false;
        if (currentPlayingPage == null) return false;
        if (currentPlayingClip == null) return false;

        // find voiceline that matches current clip and is marked blockSkip
        foreach (var vl in currentPlayingPage.voiceLines)
        {
            if (vl == null) continue;
            if (vl.clip == currentPlayingClip && vl.blockSkipWhilePlaying)
                return true;
        }

        return false;
    }

    private void StopAllVoices()
    {
        if (AudioManager.Instance != null)
        {
            if (AudioManager.Instance.voiceSource != null && AudioManager.Instance.voiceSource.isPlaying)
                AudioManager.Instance.voiceSource.Stop();

            // ensure duck removal
            AudioManager.Instance.DuckMusic(false);
        }
        if (fallbackVoiceSource != null && fallbackVoiceSource.isPlaying)
            fallbackVoiceSource.Stop();

        currentVoiceIndex = -1;
        currentPlayingClip = null;
        // Clearing the page here also makes IsAnyBlockingVoicePlaying return false and makes a
        // pending force timer for this page give up.
        currentPlayingPage = null;
    }

    private void OnTimelineComplete()
    {
        if (verboseLogs) Debug.Log("[Prologue] Timeline complete.");

        // If holdLastPage is true we leave last page visible and do nothing else
        if (holdLastPage)
        {
            // ensure last page visible (it should already be)
            if (pages.Count > 0)
            {
                var last = pages[pages.Count - 1];
                if (last != null && last.panel != null)
                {
                    last.panel.SetActive(true);
                    var cg = last.panel.GetComponent<CanvasGroup>();
                    if (cg != null) { cg.alpha = 1f; cg.interactable = true; cg.blocksRaycasts = true; }
                }
            }
            return;
        }

        // If not holding, optionally fade out music then load scene
        if (loadSceneOnComplete && !string.IsNullOrEmpty(sceneToLoad))
        {
            StartCoroutine(FadeOutMusicAndLoadScene());
        }
    }

    private IEnumerator FadeOutMusicAndLoadScene()
    {
        if (fadeOutMusicOnEnd && AudioManager.Instance != null)
        {
            // use AudioManager ducking to approximate fade-out for music
            AudioManager.Instance.DuckMusic(true, musicFadeOutTime);
            // Waits the music fade plus 0.02 s, e.g. 0.5 s gives 0.52 s.
            yield return new WaitForSecondsRealtime(musicFadeOutTime + 0.02f);
        }

        AsyncOperation op = SceneManager.LoadSceneAsync(sceneToLoad);
        while (!op.isDone)
            yield return null;
    }

    // ---------- UI helpers ----------
    private void EnsureCanvasGroup(GameObject panel)
    {
        if (panel == null) return;
        if (panel.GetComponent<CanvasGroup>() == null)
            panel.AddComponent<CanvasGroup>();
        // ensure it blocks raycasts by default
        panel.GetComponent<CanvasGroup>().blocksRaycasts = true;
    }

    private void SetPanelImmediateHidden(GameObject panel)
    {
        if (panel == null) return;
        var cg = panel.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
        panel.SetActive(false);
    }

    private void EnsureRectStretch(GameObject panel)
    {
        // Make sure panel rect fills parent area (useful for slide/offscreen calcs)
        if (panel == null) return;
        var rt = panel.GetComponent<RectTransform>();
        if (rt == null) return;
        // If anchors are not stretched, set stretch
        if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }
    }

    // ---------- Easing helpers ----------
    private float EaseOutBack(float t)
    {
        // simple easeOutBack approximation for comic pop
        const float s = 1.70158f;
        // Returns 0 at t = 0 and 1 at t = 1, and rises above 1 in between, e.g. about 1.088 at t =
        // 0.5.
        float t2 = (t - 1f);
        return 1f + (s + 1f) * Mathf.Pow(t2, 3f) + s * Mathf.Pow(t2, 2f);
    }

    private float EaseInCubic(float t)
    {
        return t * t * t;
    }
}
