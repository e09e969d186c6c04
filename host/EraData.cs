/*
 * Builds EraSO instances, each with its QuestionSO array, from a JSON array of era entries. Load
 * reads the whole file and deserialises it with System.Text.Json into the nested data classes
 * below. It then maps each entry through ToEra, which copies text straight across and turns clip,
 * colour, sprite and offset data into placeholder objects. Default serializer options match JSON
 * keys case-sensitively, so a key spelled differently from these lower-case properties stays at
 * its default.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// Reads data/eras.json into EraSO and QuestionSO objects, as Unity's asset loader would. Clips,
/// sprites and the ground material are blank placeholders with a name (and a length or a colour).
/// </summary>
public static class EraData
{
    public class ClipData { public string name { get; set; } public float length { get; set; } }

    public class QuestionData
    {
        public string prompt { get; set; }
        public string answer { get; set; }
        public string hintGeneral { get; set; }
        public string preLine { get; set; }
        public ClipData voiceClip { get; set; }
        /// <summary>
        /// A question whose JSON omits voiceVolume keeps this 1, because the deserializer sets only
        /// the properties present in the input.
        /// </summary>
        public float voiceVolume { get; set; } = 1f;
    }

    public class EraEntry
    {
        public string eraName { get; set; }
        public string vadimIntro { get; set; }
        public string vadimOutro { get; set; }
        public ClipData introVoice { get; set; }
        public ClipData outroVoice { get; set; }
        public ClipData backgroundMusic { get; set; }
        public float[] groundColor { get; set; }
        public string backgroundSprite { get; set; }
        public float[] ambientTint { get; set; }
        public bool overrideCamera { get; set; }
        public float[] cameraOffset { get; set; }
        public QuestionData[] questions { get; set; }
    }

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "data", "eras.json");

    public static EraSO[] Load(string path = null)
    {
        // A missing file or malformed JSON throws here, and the exception reaches the caller
        // uncaught.
        var entries = JsonSerializer.Deserialize<EraEntry[]>(File.ReadAllText(path ?? DefaultPath));
        return entries.Select(ToEra).ToArray();
    }

    static EraSO ToEra(EraEntry e)
    {
        var era = ScriptableObject.CreateInstance<EraSO>();
        era.name = era.eraName = e.eraName;
        era.vadimIntro = e.vadimIntro;
        era.vadimOutro = e.vadimOutro;
        era.introVoice = Clip(e.introVoice);
        era.outroVoice = Clip(e.outroVoice);
        era.backgroundMusic = Clip(e.backgroundMusic);
        // An optional array or name left null in the JSON leaves the matching EraSO field
        // untouched; a ground colour for era "X" becomes a material named "X Ground".
        if (e.groundColor != null) era.groundMaterial = Driver.CreateMaterial(e.eraName + " Ground", ToColor(e.groundColor));
        if (e.backgroundSprite != null) era.backgroundSprite = Driver.CreateSprite(e.backgroundSprite);
        if (e.ambientTint != null) era.ambientTint = ToColor(e.ambientTint);
        era.overrideCamera = e.overrideCamera;
        // Only the first three numbers are read; an array with fewer throws.
        if (e.cameraOffset != null) era.cameraOffset = new Vector3(e.cameraOffset[0], e.cameraOffset[1], e.cameraOffset[2]);
        // A missing questions list yields an empty array, so era.questions is never null after
        // loading.
        era.questions = (e.questions ?? new QuestionData[0]).Select(q =>
        {
            var so = ScriptableObject.CreateInstance<QuestionSO>();
            so.name = q.answer;
            so.prompt = q.prompt;
            so.answer = q.answer;
            so.hintGeneral = q.hintGeneral;
            so.preLine = q.preLine;
            so.voiceClip = Clip(q.voiceClip);
            so.voiceVolume = q.voiceVolume;
            return so;
        }).ToArray();
        return era;
    }

    static AudioClip Clip(ClipData c) => c == null ? null : Clip(c.name, c.length);

    /// <summary>
    /// Gives a silent mono clip at 44100 Hz with length times 44100 samples, truncated: 2.5 gives
    /// 110250 samples and 0 gives none.
    /// </summary>
    public static AudioClip Clip(string name, float length) => AudioClip.Create(name, (int)(length * 44100), 1, 44100, false);

    /// <summary>
    /// Three numbers give an opaque colour and a fourth is alpha: [1, 0.5, 0] becomes RGBA(1, 0.5,
    /// 0, 1).
    /// </summary>
    static Color ToColor(float[] c) => new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
}
