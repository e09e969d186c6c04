/*
 * Drives Scene01 through the shared Driver frame by frame and checks questions, gates, lives, eras
 * and the save slot by reading named UI labels and the components found in the scene.
 * StartScene01, or a test's own start, must run first because it caches the GameController and
 * PlayerLaneRunner that the helpers read. PassGate uses NextGate, Steer and a frame loop to carry
 * the runner through one gate's evaluation. Most tests chain PassGate calls and then assert on the
 * labels.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 1-4 played in the host's Scene01: questions and gates, mistakes, eras, save and continue.
/// </summary>
public class GameplayTests : GameTest
{
    /// <summary>
    /// Null until a start helper sets it; every helper that reads gc or runner needs a start first.
    /// </summary>
    GameController gc;
    PlayerLaneRunner runner;

    void StartScene01()
    {
        Driver.Start("Scene01");
        // The one-second wait lets the scene finish building before the lookups, and Find takes
        // the first match, so one controller and one runner are assumed.
        Wait(1f);
        gc = Find<GameController>();
        runner = Find<PlayerLaneRunner>();
    }

    /// <summary>
    /// Looks a label up by object name; First throws when no label has that name, so renaming a
    /// label fails every test that reads it.
    /// </summary>
    static string Text(string name) => Driver.FindAll<TextMeshProUGUI>().First(t => t.name == name).text;
    /// <summary>
    /// True while the Line label shows one of the prompts that expect a key, or an error; PassGate
    /// and the era loop press Space then.
    /// </summary>
    static bool Waiting => Text("Line").Contains("Нажмите") || Text("Line").Contains("Ждём") || Text("Line").StartsWith("Ошибка");
    float Z => runner.transform.position.z;

    /// <summary>
    /// The nearest gate lying more than 2.01 units ahead of the runner, or null when none is left;
    /// the margin skips a gate the runner stands at, such as the one it is returned to after a
    /// miss.
    /// </summary>
    GateSet NextGate() => gc.gatesRoot.GetComponentsInChildren<GateSet>()
        .Where(g => g.transform.position.z > Z + 2.01f).OrderBy(g => g.transform.position.z).FirstOrDefault();

    void Steer(int lane)
    {
        // Moves one lane per press with 0.1 s between presses; the cap of four presses ends the
        // loop even if the lane is never reached.
        for (int i = 0; i < 4 && runner.CurrentLane != lane; i++)
        {
            Key(lane < runner.CurrentLane ? KeyCode.A : KeyCode.D);
            Wait(0.1f);
        }
    }

    // Steers into the right (or a wrong) lane of the next gate and runs until it is evaluated.
    GateSet PassGate(bool right)
    {
        // Dismisses a waiting prompt first so the runner is moving toward the gate.
        if (Waiting) Key(KeyCode.Space);
        var gate = NextGate();
        float gateZ = gate.transform.position.z;
        // (correctLane + 1) % 3 always picks another of the three lanes: correct 2 gives 0,
        // correct 0 gives 1.
        Steer(right ? gate.correctLane : (gate.correctLane + 1) % 3);
        string lives = Text("Lives");
        // At most 600 frames, 10 s at Dt; stops within 1.9 units of the gate or as soon as the
        // lives text changes, which a miss does.
        for (int i = 0; i < 600 && Z < gateZ - 1.9f && Text("Lives") == lives; i++) Driver.Frame(Dt);
        // When no life was lost, one more frame carries the runner into the gate's evaluation so a
        // right answer is scored before returning.
        if (Text("Lives") == lives) Driver.Frame(Dt);
        return gate;
    }

    [Fact]
    public void PlayingAQuestionCollectsItsLettersThenShowsTheNextQuestion()
    {
        StartScene01();
        // Space dismisses the opening prompt and shows the first question with five blanks.
        Key(KeyCode.Space);
        Assert.Equal("Первый летописный князь Руси?", Text("Question"));
        Assert.Equal("_____", Text("Progress"));

        // One correct gate fills the first letter, and the camera then sits 6 to 7.5 units behind
        // the runner.
        PassGate(true);
        Assert.Equal("Р____", Text("Progress"));
        Assert.Equal("Верно!", Text("Line"));
        Assert.InRange(Camera.main.transform.position.z, Z - 7.5f, Z - 6f);

        // Four more gates finish the five-letter answer; the half-second wait lets the next
        // question and its line appear.
        for (int i = 0; i < 4; i++) PassGate(true);
        Wait(0.5f);
        Assert.Equal("Мать городов русских?", Text("Question"));
        Assert.Equal("____", Text("Progress"));
        Assert.StartsWith("Вадим: А где была столица?", Text("Line"));
    }

    [Fact]
    public void SteeringFollowsKeysArrowsAndSwipesOverFortyPixels()
    {
        StartScene01();
        Key(KeyCode.Space);
        var center = new Vector2(960f, 540f);
        // A press and a release at the screen centre, dx apart horizontally, in consecutive
        // frames.
        void Swipe(float dx)
        {
            Driver.Frame(Dt, new FrameInput { MouseDown = true, MousePosition = center });
            Driver.Frame(Dt, new FrameInput { MouseUp = true, MousePosition = center + new Vector2(dx, 0f) });
            Wait(0.2f);
        }

        Key(KeyCode.D); Wait(0.2f);
        Assert.Equal(2, runner.CurrentLane);
        Key(KeyCode.LeftArrow); Wait(0.2f);
        Assert.Equal(1, runner.CurrentLane);
        // 30 px is under the 40 px threshold, so the lane stays; the 60 px swipe then moves one
        // lane left.
        Swipe(-30f);
        Assert.Equal(1, runner.CurrentLane);
        Swipe(-60f);
        Assert.Equal(0, runner.CurrentLane);
        // Lane 0 is the leftmost, so a further left press leaves the runner there.
        Key(KeyCode.A); Wait(0.2f);
        Assert.Equal(0, runner.CurrentLane);
    }

    [Fact]
    public void MissesCostLivesWithHintsThenTheEraRestartsAtItsFirstQuestion()
    {
        StartScene01();
        // No Space is pressed here: PassGate presses it itself while a prompt is waiting.
        PassGate(false);
        Assert.Equal("Жизни: 2", Text("Lives"));
        // With no letter passed yet, a miss puts the runner back at z 0.
        Assert.Equal(0f, Z);
        Assert.Equal("Варяг, призванный в Новгород в 862 году.", Text("Hint"));
        Wait(0.2f);
        // Shortly after a miss the fader's overlay is partly opaque.
        Assert.True(ScreenFader.Instance.fadeCanvasGroup.alpha > 0.3f);

        var gate = PassGate(false);
        Assert.Equal("Жизни: 1", Text("Lives"));
        // The second miss gives a different hint, naming the next letter.
        Assert.Equal("Думаю, следующая буква: Р", Text("Hint"));
        Wait(0.3f);
        // After the second miss the correct lane's orb grows past 1.3 times its scale.
        Assert.True(gate.orbs[gate.correctLane].transform.localScale.x > 1.3f);

        // The third miss, with one life left, refills lives to 3 and restarts the era at its first
        // question.
        PassGate(false);
        Assert.Equal("Жизни: 3", Text("Lives"));
        Assert.Equal(0f, Z);
        Assert.Equal("Первый летописный князь Руси?", Text("Question"));
        Assert.Equal("_____", Text("Progress"));
    }

    [Fact]
    public void AMissAfterAPassedLetterReturnsToThatLettersGate()
    {
        StartScene01();
        var passed = PassGate(true);
        PassGate(false);
        Assert.Equal("Жизни: 2", Text("Lives"));
        // The runner is returned to the z of the last gate it passed, not to 0.
        Assert.Equal(passed.transform.position.z, Z);
    }

    [Fact]
    public void GateIsJudgedByTheLaneOnEnteringItsWindow()
    {
        StartScene01();
        Key(KeyCode.Space);
        var gate = NextGate();
        float gateZ = gate.transform.position.z;
        // Lane 0 when the correct lane is 1, otherwise lane 1, so the wrong lane is always next to
        // the correct one and one key press reaches it.
        int wrong = gate.correctLane == 1 ? 0 : 1;
        // The key that moves from the wrong lane to the correct one: A when the correct lane is
        // lower.
        KeyCode toRight = gate.correctLane < wrong ? KeyCode.A : KeyCode.D;
        Steer(wrong);
        while (Z < gateZ - 2.2f) Driver.Frame(Dt);
        // A press 2.2 units before the gate comes too late: the lane held on entering the window
        // is judged, so a life is lost.
        Key(toRight);
        Wait(0.2f);
        Assert.Equal("Жизни: 2", Text("Lives"));

        // Space dismisses the miss prompt; the runner has been sent back to 0 and must be steered
        // wrong again.
        Key(KeyCode.Space);
        Steer(wrong);
        while (Z < gateZ - 3.5f) Driver.Frame(Dt);
        // A press 3.5 units ahead is early enough; the following loop stops at the window, or if a
        // miss resets Z to 0.
        Key(toRight);
        while (Z < gateZ - 1.9f && Z > 0f) Driver.Frame(Dt);
        Driver.Frame(Dt);
        Assert.Equal("Р____", Text("Progress"));
    }

    [Fact]
    public void AnswersAreNormalisedToUpperCaseWithoutSpacesDashesOrDots()
    {
        Driver.Start("Scene01");
        // The answer is edited before the one-second wait, so the scene builds its gates from the
        // edited text.
        Find<EraManager>().eras[0].questions[0].answer = "ив-ан. гр озный";
        Wait(1f);
        gc = Find<GameController>();
        // Eleven blanks: the spaces, dash and dot are dropped from the answer.
        Assert.Equal("___________", Text("Progress"));
        // The first 11 gates by z hold the normalised answer's letters in their correct lanes.
        var letters = gc.gatesRoot.GetComponentsInChildren<GateSet>().OrderBy(g => g.transform.position.z)
                                  .Take(11).Select(g => g.letters[g.correctLane]);
        Assert.Equal("ИВАНГРОЗНЫЙ", string.Concat(letters));
    }

    [Fact]
    public void QuestionsWhoseAnswerIsEmptyAreSkippedAndTheEraStillEnds()
    {
        void StartWithAnswer(int question, string answer)
        {
            Driver.Start("Scene01");
            Find<EraManager>().eras[0].questions[question].answer = answer;
            Wait(1f);
            gc = Find<GameController>();
            runner = Find<PlayerLaneRunner>();
        }

        // An answer of only a space, dash and dot normalises to empty, so the first question is
        // skipped.
        StartWithAnswer(0, " -. ");
        Key(KeyCode.Space);
        Assert.Equal("Мать городов русских?", Text("Question"));
        for (int i = 0; i < 4; i++) PassGate(true);
        Wait(0.5f);
        Assert.StartsWith("Эра пройдена: Древняя Русь", Text("Line"));

        // A null answer for the second question is skipped too; five gates of the first answer
        // then end the era.
        StartWithAnswer(1, null);
        for (int i = 0; i < 5; i++) PassGate(true);
        Wait(0.5f);
        Assert.StartsWith("Эра пройдена: Древняя Русь", Text("Line"));
    }

    [Fact]
    public void ErasRunFromIntroToOutroThenTheGameEndsAndAKeyLeavesForThePrologue()
    {
        StartScene01();
        var manager = Find<EraManager>();
        var completed = new List<int>();
        // Records the index of each era as it completes.
        manager.OnEraCompleted += (era, idx) => completed.Add(idx);
        var camera = Camera.main.GetComponent<CameraFollow>();
        var ground = Driver.FindAll<Renderer>().First(r => r.name == "Ground");
        Assert.StartsWith("Начинается эпоха: Древняя Русь", Text("Line"));
        Assert.Equal(manager.eras[0].groundMaterial.color, ground.material.color);
        Assert.Equal(new Vector3(0f, 2.5f, -6f), camera.offset);

        bool sawOutro = false, sawSecondIntro = false;
        // At most 200 steps, each pressing Space at a prompt, passing the next gate, or waiting
        // 0.2 s, until the final message shows.
        for (int i = 0; i < 200 && !Text("Line").Contains("Вы прошли игру"); i++)
        {
            sawOutro |= Text("Line").StartsWith("Эра пройдена: Древняя Русь");
            // At the second era's intro the runner is back near 0, the gates restart at z 20, and
            // the camera and ground take that era's settings.
            if (!sawSecondIntro && Text("Line").StartsWith("Начинается эпоха: Эпоха Петра"))
            {
                sawSecondIntro = true;
                Wait(0.2f);
                Assert.True(Z < 1f);
                Assert.Equal(20f, NextGate().transform.position.z);
                Assert.Equal(new Vector3(0f, 4f, -8f), camera.offset);
                Assert.Equal(4f, Camera.main.transform.position.y, 3);
                Assert.Equal(manager.eras[1].groundMaterial.color, ground.material.color);
            }
            if (Waiting) Key(KeyCode.Space);
            else if (NextGate() != null) PassGate(true);
            else Wait(0.2f);
        }
        Assert.True(sawOutro && sawSecondIntro);
        // Exactly eras 0 and 1 complete, in that order.
        Assert.Equal(new[] { 0, 1 }, completed);
        Assert.Equal("Вы прошли игру! Поздравляем!", Text("Line"));

        // A key after the final message loads the PR2 scene.
        Key(KeyCode.Space);
        Assert.Equal("PR2", Driver.SceneName);
    }

    [Fact]
    public void TheEraIsSavedOnStartAndContinueResumesItWhileNewGameClearsIt()
    {
        StartScene01();
        // Starting the scene saves era 0 under the KoridorSave key.
        Assert.Equal(0, SaveSystem.LoadEra("KoridorSave"));

        SaveSystem.SaveEra("KoridorSave", 1);
        gc.ContinueGame();
        Wait(1f);
        Assert.Equal(1, gc.eraManager.currentEraIndex);
        Assert.Equal("Как звали первого российского императора?", Text("Question"));

        // NewGame_ClearSave restarts at era 0, and the slot reads 0 again.
        gc.NewGame_ClearSave();
        Wait(1f);
        Assert.Equal(0, gc.eraManager.currentEraIndex);
        Assert.Equal(0, SaveSystem.LoadEra("KoridorSave"));
    }

    [Fact]
    public void AStartClampsTheSavedEraIntoRange()
    {
        // A saved 99 is clamped to 1, the last of the two eras here.
        SaveSystem.SaveEra("KoridorSave", 99);
        StartScene01();
        Assert.Equal(1, gc.eraManager.currentEraIndex);
        Assert.StartsWith("Начинается эпоха: Эпоха Петра", Text("Line"));
    }

    [Fact]
    public void EraManagerClampsStartIndicesAndAdvancingPastTheLastEraEndsTheGame()
    {
        StartScene01();
        var manager = gc.eraManager;
        // StartEra clamps its index: -3 becomes 0 and 99 becomes 1.
        manager.StartEra(-3);
        Wait(1f);
        Assert.Equal(0, manager.currentEraIndex);
        manager.StartEra(99);
        Wait(1f);
        Assert.Equal(1, manager.currentEraIndex);

        bool allCompleted = false;
        manager.OnAllErasCompleted += () => allCompleted = true;
        // Advancing past the last era raises OnAllErasCompleted, leaves CurrentEra null and shows
        // the final message.
        manager.AdvanceToNextEra();
        Assert.True(allCompleted);
        Assert.Null(manager.CurrentEra());
        Assert.Equal("Вы прошли игру! Поздравляем!", Text("Line"));
    }

    [Fact]
    public void TeleportReturnsToTheLastPassedGateTwicePerQuestion()
    {
        StartScene01();
        var passed = PassGate(true);
        Wait(0.5f);
        // Two teleports per question each return the runner to the last passed gate; the third is
        // refused.
        Assert.True(gc.TryUseTeleport());
        Assert.Equal(passed.transform.position.z, Z);
        Assert.True(gc.TryUseTeleport());
        Assert.False(gc.TryUseTeleport());
    }
}
