/*
 * Builds a playable scene from code on Awake, unless a GameController already exists: a capsule
 * player with a CharacterController and lane runner, a ground plane, a following camera, a light,
 * an overlay canvas with five labels, and a gate template holding an arch and an orb template. It
 * then creates a GameController and gives it the lane settings, runner, gate root, labels, a swipe
 * input and the gate template. An EraManager or EraVisualsController, when present, is handed the
 * runner, camera follow and ground renderer. The local functions MakeText and MakeBit use canvas
 * and arch, and are called only after those are assigned.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class Bootstrap : MonoBehaviour
{
    [Header("Lane Settings")]
    public int   laneCount  = 3;
    public float laneOffset = 2.2f;
    public float startZ     = 20f;   // где спавнится первый ворот
    public float gapZ       = 10f;   // дистанция между воротами

    void Awake()
    {
        // если уже есть контроллер — не дублируем
        if (FindObjectOfType<GameController>()) return;

        // ---------- Player ----------
        var player = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        player.name = "Player";
        player.tag  = "Player";
        // The capsule primitive is two units tall with its pivot at its middle, so at y 0.9 the
        // 1.8-unit controller centred on the pivot has its base at y 0.
        player.transform.position = new Vector3(0, 0.9f, 0);

        // добавить CharacterController на корень, если нет
        if (!player.GetComponent<CharacterController>())
        {
            // The controller replaces the capsule's own collider.
            Object.DestroyImmediate(player.GetComponent<Collider>());
            var cc = player.AddComponent<CharacterController>();
            // Center and height are set only when the controller is added here; a
            // CharacterController already on the object keeps its own values. The capsule's
            // pivot is its middle, so the controller is centred there.
            cc.center = Vector3.zero;
            cc.height = 1.8f;
        }

        // The same count and offset go to the runner here and to the controller below, so both
        // must come from these fields to stay in step.
        var runner = player.AddComponent<PlayerLaneRunner>();
        runner.InitLanes(laneCount, laneOffset);

        // ---------- Ground ----------
        var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground";
        ground.transform.position   = new Vector3(0, -0.5f, 30f);
        // A Unity plane is 10 units on a side, so with the defaults the width scale 3 × 2.2 + 2 =
        // 8.6 gives 86 units across, and 120 gives 1200 units along Z, centred at z 30.
        ground.transform.localScale = new Vector3(laneCount * laneOffset + 2f, 1f, 120f);

        // ---------- Camera ----------
        var camGo = new GameObject("Main Camera");
        var cam   = camGo.AddComponent<Camera>();
        cam.tag   = "MainCamera";
        cam.fieldOfView = 60;
        camGo.transform.position = new Vector3(0, 2.8f, -6f);
        camGo.transform.rotation = Quaternion.Euler(15, 0, 0);

        // SnapToTargetImmediate is called only after target, smoothing, offset and lookAt are all
        // assigned; the position set above sits 0.3 higher than this offset.
        var camFollow = camGo.AddComponent<CameraFollow>();
        camFollow.target     = player.transform;
        camFollow.smoothTime = 0.12f;
        camFollow.offset     = new Vector3(0, 2.5f, -6f);
        camFollow.lookAt     = true;
        camFollow.SnapToTargetImmediate();

        // ---------- Light ----------
        var light = new GameObject("Directional Light").AddComponent<Light>();
        light.type      = LightType.Directional;
        light.color     = new Color(1f, 0.96f, 0.9f);
        light.intensity = 1.2f;
        light.transform.rotation = Quaternion.Euler(50, -30, 0);

        // ---------- Roots ----------
        var roots = new GameObject("Roots");
        var gatesRoot = new GameObject("GatesRoot").transform;
        // Passing false keeps GatesRoot at local zero, so it sits at the world origin under Roots.
        gatesRoot.SetParent(roots.transform, false);

        // ---------- UI ----------
        var canvasGo = new GameObject("Canvas");
        var canvas   = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();

        // Hint and Line pass an empty default, so MakeText shows their names, "Hint" and "Line",
        // until their text is set elsewhere.
        TextMeshProUGUI qText  = MakeText("Question",  new Vector2(0.5f, 0.95f), 44, "Кто крестил Русь?");
        TextMeshProUGUI prog   = MakeText("Progress",  new Vector2(0.5f, 0.87f), 52, "_______");
        TextMeshProUGUI hint   = MakeText("Hint",      new Vector2(0.5f, 0.12f), 28, "");
        TextMeshProUGUI lives  = MakeText("Lives",     new Vector2(0.1f, 0.95f), 32, "Жизни: 3");
        TextMeshProUGUI line   = MakeText("Line",      new Vector2(0.5f, 0.07f), 28, "");

        // ---------- GameController ----------
        var gcGo = new GameObject("GameController");
        var gc   = gcGo.AddComponent<GameController>();
        gc.laneCount  = laneCount;
        gc.laneOffset = laneOffset;
        gc.startZ     = startZ;
        gc.gapZ       = gapZ;

        gc.runner      = runner;
        gc.gatesRoot   = gatesRoot;
        gc.questionText= qText;
        gc.progressText= prog;
        gc.hintText    = hint;
        gc.livesText   = lives;
        gc.lineText    = line;

        // Эпохи ведёт EraManager сцены (если есть); он же возвращает раннера на старт эпохи.
        gc.eraManager = FindObjectOfType<EraManager>();
        if (gc.eraManager) gc.eraManager.runnerToTeleport = runner;

        // Визуалам эпох — камера и земля этой сцены
        if (EraVisualsController.Instance != null)
        {
            EraVisualsController.Instance.cameraFollow   = camFollow;
            EraVisualsController.Instance.groundRenderer = ground.GetComponent<Renderer>();
        }

        // ---------- LaneInput ----------
        var inputGo = new GameObject("SwipeLaneInput");
        var input   = inputGo.AddComponent<SwipeLaneInput>();
        gc.laneInput = input;

        // ---------- Ворот-префаб + моделька арки ----------
        var gatePrefab = new GameObject("GatePrefab");
        var gateSet    = gatePrefab.AddComponent<GateSet>();

        // Модель арки (2 столба + перекладина)
        var arch = new GameObject("ArchModel");
        arch.transform.SetParent(gatePrefab.transform, false);
        // Pillars are 2 units tall centred at y 1, so they span 0 to 2 at x ±laneOffset; with the
        // defaults the beam at y 2 is 3 × 2.2 + 0.6 = 7.2 wide and overhangs each pillar by 1.4.
        MakeBit("Pillar_L", new Vector3(-laneOffset, 1f,  0f), new Vector3(0.2f, 2f, 0.2f));
        MakeBit("Pillar_R", new Vector3( laneOffset, 1f,  0f), new Vector3(0.2f, 2f, 0.2f));
        MakeBit("Beam",     new Vector3(0f,         2.0f, 0f), new Vector3(laneCount * laneOffset + 0.6f, 0.2f, 0.2f));

        // Куда кидать буквы
        var lettersRoot = new GameObject("Letters").transform;
        lettersRoot.SetParent(gatePrefab.transform, false);

        // выставим зависимости
        gateSet.archModel  = arch.transform;
        gateSet.lettersRoot= lettersRoot;
        gateSet.laneOffset = laneOffset;
        gateSet.orbHeight  = 1.2f;

        // Префаб-«орб»
        var orbGo  = new GameObject("LetterOrbPrefab");
        // The orb object has no mesh of its own; its visible part is the child sphere, scaled from
        // the 1-unit primitive to 0.6 across.
        var orb    = orbGo.AddComponent<LetterOrb>();
        // рендерер под свечение — маленькая сфера-дочка
        var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere.transform.SetParent(orbGo.transform, false);
        sphere.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
        var col = sphere.GetComponent<Collider>(); if (col) Object.DestroyImmediate(col); // не нужен
        orb.glowRenderer      = sphere.GetComponent<Renderer>();
        orb.autoCreateText    = true;
        orb.enableBob         = true;
        orb.useEmissionHighlight = true;
        orb.useScaleHighlight    = true;

        // Прибиваем в GateSet
        gateSet.orbPrefab = orb;

        // Регистрируем префаб ворот в контроллере
        gc.gatePrefab = gateSet;

        // Anchor min, max and pivot are one point, so the 1200 × 120 box does not stretch with the
        // screen; for (0.5, 0.95) the point 95% up the box sits 95% up the canvas, keeping the
        // label inside the top edge.
        TextMeshProUGUI MakeText(string name, Vector2 anchor, int size, string def = "")
        {
            var go = new GameObject(name);
            go.transform.SetParent(canvas.transform, false);
            // Adding RectTransform replaces the plain Transform and keeps the parent set just
            // above.
            var rt = go.AddComponent<RectTransform>();

            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot     = anchor;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(1200, 120);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize  = size;
            tmp.text      = string.IsNullOrEmpty(def) ? name : def;
            tmp.color     = Color.white;
            return tmp;
        }

        void MakeBit(string n, Vector3 pos, Vector3 scale)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Positions and scales are local to the arch, so the pieces move and scale with the
            // gate template.
            p.name = n; p.transform.SetParent(arch.transform, false);
            p.transform.localPosition = pos; p.transform.localScale = scale;
            Object.DestroyImmediate(p.GetComponent<Collider>()); // the arch is scenery; pillars stand in the outer lanes
        }
    }
}
