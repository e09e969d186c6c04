/*
 * Runs the game from a console. It registers the scenes, starts the scene named by the first
 * argument (PR2 without one), runs a first frame and prints a summary of what is visible. Each
 * input line is one command, which Run turns into one or more 1/60 s frames with the matching
 * FrameInput; Call reaches a scene component by reflection. After each successful command, Show
 * rebuilds the summary from Driver.FindAll over text, canvas groups, fader, era visuals, runner,
 * gates and audio.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Console host: does the Unity player's part. Loads a scene, runs frames, feeds typed input and
/// prints what the screen shows after each command.
/// </summary>
public static class Program
{
    /// <summary>
    /// Every frame advances time by this step, so "wait 1" runs 60 frames.
    /// </summary>
    const float Dt = 1f / 60f;

    public static int Main(string[] args)
    {
        // The invariant culture makes "0.5" parse and F2 print with a dot on any machine, and
        // UTF-8 output keeps non-ASCII text such as the menu label readable.
        Console.OutputEncoding = Encoding.UTF8;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Newlines are flattened to " / " so that one log entry stays on one console line.
        Driver.LogWritten += line => Console.WriteLine("  log: " + line.Replace("\n", " / "));
        Scenes.Register();
        Driver.Start(args.Length > 0 ? args[0] : "PR2");
        Driver.Frame(Dt);
        Show();

        string line;
        // The loop stops on "quit", at end of input, or once the game has requested quit.
        while (!Driver.QuitRequested && (line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            string command = parts[0].ToLowerInvariant();
            if (command == "quit") break;
            // The scene is noted before the command so that a switch the command causes can be
            // detected afterwards.
            string scene = Driver.SceneName;
            // A rejected command has already printed help or an error, so no summary follows it.
            if (!Run(command, parts.Skip(1).ToArray())) continue;
            // A new scene gets its first frame (Start) before it is shown.
            if (Driver.SceneName != scene) Driver.Frame(Dt);
            if (!Driver.QuitRequested) Show();
        }
        return 0;
    }

    static bool Run(string command, string[] args)
    {
        switch (command)
        {
            // The key name is matched case-insensitively, so "key space" holds KeyCode.Space down
            // for exactly one frame.
            case "key" when args.Length == 1 && Enum.TryParse(args[0], true, out KeyCode key):
                Driver.Frame(Dt, new FrameInput { KeysDown = { key } });
                return true;
            case "swipe" when args.Length == 1 && float.TryParse(args[0], out float dx):
                // Presses at the screen centre in one frame and releases dx pixels to the side in
                // the next: "swipe -200" releases 200 pixels left of centre.
                var start = new Vector2(Screen.width / 2f, Screen.height / 2f);
                Driver.Frame(Dt, new FrameInput { MouseDown = true, MousePosition = start });
                Driver.Frame(Dt, new FrameInput { MouseUp = true, MousePosition = start + new Vector2(dx, 0f) });
                return true;
            case "click":
                // No position is given, so both frames use FrameInput's default, the screen
                // centre.
                Driver.Frame(Dt, new FrameInput { MouseDown = true });
                Driver.Frame(Dt, new FrameInput { MouseUp = true });
                return true;
            case "wait" when args.Length == 1 && float.TryParse(args[0], out float seconds):
                Driver.Run(seconds, Dt);
                return true;
            case "call" when args.Length >= 1:
                // Arguments are split on spaces, so a literal "" stands for an empty string. One
                // frame follows so the call's effects settle before the summary.
                if (!Call(args[0], args.Skip(1).Select(a => a == "\"\"" ? "" : a).ToArray())) return false;
                Driver.Frame(Dt);
                return true;
            case "show":
                // Reprints the summary without running a frame.
                return true;
        }
        Console.WriteLine("commands: key NAME | swipe DX | click | wait SECONDS | call Type.Method [args] | show | quit");
        return false;
    }

    // Calls a public method of a component in the scene, the way a UI button does.
    static bool Call(string target, string[] args)
    {
        // Splits at the last dot: "Menu.Open" names type Menu and method Open. With no dot the
        // method name is empty and no method matches.
        int dot = target.LastIndexOf('.');
        string typeName = dot > 0 ? target.Substring(0, dot) : target;
        string methodName = dot > 0 ? target.Substring(dot + 1) : "";
        // Matches by simple type name among components on active objects only; when several match,
        // the first one found wins.
        var component = Driver.FindAll<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == typeName);
        if (component == null) { Console.WriteLine($"no {typeName} in scene {Driver.SceneName}"); return false; }
        // Takes the first public instance method of that name whose parameters past the given
        // arguments are all optional: a method (string s, int n = 2) accepts one or two arguments.
        var method = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == methodName && args.Length <= m.GetParameters().Length
                                 && m.GetParameters().Skip(args.Length).All(p => p.IsOptional));
        if (method == null) { Console.WriteLine($"no method {methodName} on {typeName} taking {args.Length} argument(s)"); return false; }
        var ps = method.GetParameters();
        // Given arguments pass through Convert.ChangeType in the invariant culture, and missing
        // ones take their declared defaults. A value that cannot be converted throws, and nothing
        // here catches it.
        var values = ps.Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue).ToArray();
        var result = method.Invoke(component, values);
        // Only non-void results are printed, for example "  -> True".
        if (method.ReturnType != typeof(void)) Console.WriteLine($"  -> {result}");
        return true;
    }

    static void Show()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"== {Driver.SceneName}  t={Time.time:F2}s");
        // Lists only enabled text components with non-empty text; multi-line text is joined with "
        // / ".
        foreach (var t in Driver.FindAll<TextMeshProUGUI>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)))
            sb.AppendLine($"  {t.name}: {t.text.Replace("\n", " / ")}");
        // Lists every canvas group except the screen fader's, which gets its own line below.
        foreach (var cg in Driver.FindAll<CanvasGroup>().Where(cg => ScreenFader.Instance == null || cg != ScreenFader.Instance.fadeCanvasGroup))
            sb.AppendLine($"  [{cg.name}] alpha {cg.alpha:F2}");
        foreach (var prologue in Driver.FindAll<PrologueController>())
            foreach (var panel in prologue.panels.Where(p => p.activeSelf))
                sb.AppendLine($"  [{panel.name}]");
        var fader = ScreenFader.Instance;
        if (fader != null && fader.fadeCanvasGroup != null)
        {
            // A disabled canvas or an inactive image shows nothing, whatever the alpha.
            bool off = (fader.fadeCanvas != null && !fader.fadeCanvas.enabled) || (fader.fadeImage != null && !fader.fadeImage.gameObject.activeInHierarchy);
            sb.AppendLine($"  fader alpha {fader.fadeCanvasGroup.alpha:F2}{(off ? " (off)" : "")}");
        }
        var flash = Driver.FindAll<FadeSimple>().Select(f => f.GetComponent<Image>()).FirstOrDefault();
        // The flash line appears only while the first FadeSimple's image has some alpha.
        if (flash != null && flash.color.a > 0f) sb.AppendLine($"  flash alpha {flash.color.a:F2}");
        var visuals = Driver.FindAll<EraVisualsController>().FirstOrDefault();
        if (visuals != null)
        {
            var bg = visuals.uiBackgroundImage != null ? visuals.uiBackgroundImage.sprite : null;
            var ground = visuals.groundRenderer != null ? visuals.groundRenderer.sharedMaterial : null;
            sb.AppendLine($"  visuals bg {(bg != null ? bg.name : "-")}  ground {(ground != null ? ground.color.ToString() : "-")}" +
                          $"  ambient {RenderSettings.ambientLight}  camera {(visuals.cameraFollow != null ? visuals.cameraFollow.offset.ToString() : "-")}");
        }

        var runner = Driver.FindAll<PlayerLaneRunner>().FirstOrDefault();
        if (runner != null)
        {
            float z = runner.transform.position.z;
            sb.AppendLine($"  runner lane {runner.CurrentLane} z {z:F1}");
            // The next gate is the nearest one with a parent and letters whose z exceeds the
            // runner's z minus 0.5: with the runner at 10, a gate at 9.6 still counts and one at
            // 9.4 does not.
            var gate = Driver.FindAll<GateSet>().Where(g => g.transform.parent != null && g.letters != null && g.transform.position.z > z - 0.5f)
                                                .OrderBy(g => g.transform.position.z).FirstOrDefault();
            if (gate != null)
            {
                // Each lane prints as index:letter and is starred when its orb's x scale exceeds
                // 1.1; letters is read at each orb's index.
                var lanes = gate.orbs.Select((o, i) => $"{i}:{gate.letters[i]}{(o && o.transform.localScale.x > 1.1f ? "*" : "")}");
                sb.AppendLine($"  next gate z {gate.transform.position.z:F0}  {string.Join("  ", lanes)}");
            }
        }

        var audio = AudioManager.Instance;
        var music = audio != null ? audio.musicSource : null;
        if (music != null)
            sb.AppendLine($"  music {(music.clip != null ? music.clip.name : "-")} volume {music.volume:F2} {(music.isPlaying ? "playing" : "stopped")}");
        // The voice is the first playing source with a clip that is not the music source, or "-"
        // when none plays.
        var voice = Driver.FindAll<AudioSource>().FirstOrDefault(s => s != music && s.isPlaying && s.clip != null);
        sb.AppendLine($"  voice {(voice != null ? voice.clip.name + " playing" : "-")}");
        Console.Write(sb.ToString());
    }
}
