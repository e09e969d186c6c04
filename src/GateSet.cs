/*
 * Builds one gate as a row of letter orbs, one per lane, centred under lettersRoot. Build puts the
 * correct character in correctLane and fills the other lanes with distinct random characters from
 * a fixed pool, filtered by an optional predicate, then spawns the orbs. HighlightCorrect and
 * HideCorrectOrb act only on the orb in correctLane after that.
 */
using UnityEngine;
using System.Collections.Generic;

public class GateSet : MonoBehaviour
{
    [Header("Статичная арка (визуал)")]
    public Transform archModel;

    /// <summary>
    /// Parent of the spawned orbs; Build creates a child named "Letters" when it is unset.
    /// </summary>
    public Transform lettersRoot;
    [Header("Буквы")]
    public LetterOrb orbPrefab;
    public float laneOffset = 2.2f;
    public float orbHeight = 1.2f;

    /// <summary>
    /// Filled by Build in lane order, so orbs[i] shows letters[i].
    /// </summary>
    [HideInInspector] public List<LetterOrb> orbs = new List<LetterOrb>();
    [HideInInspector] public char[] letters;
    public int laneCount = 3;
    public int correctLane = 0;

    public void Build(int laneCount, int correctLane, char correctChar, System.Func<char, bool> isAllowed)
    {
        if (orbPrefab == null)
        {
            Debug.LogError($"GateSet: orbPrefab is null on {name}.");
            return;
        }

        // At least two lanes; correctLane is clamped into range, so 3 lanes with correctLane 5
        // gives lane 2.
        this.laneCount = Mathf.Max(2, laneCount);
        this.correctLane = Mathf.Clamp(correctLane, 0, this.laneCount - 1);

        // Подготовка корня
        if (!lettersRoot)
        {
            var go = new GameObject("Letters");
            go.transform.SetParent(transform, false);
            lettersRoot = go.transform;
        }

        // Арку не трогаем (визуал статичный)
        if (archModel) archModel.localPosition = Vector3.zero;

        // Чистим старые буквы, если были
        foreach (var o in orbs) if (o) Destroy(o.gameObject);
        // Destroy is deferred to the end of the frame, so the old orbs stay visible for the rest
        // of the frame while the new ones are created.
        orbs.Clear();

        // Заполняем буквы по количеству дорожек. ДЕФОЛТ для неправильных — 'Х'
        letters = new char[this.laneCount];
        letters[this.correctLane] = correctChar;

        // Seeding the set with the correct character keeps it off the wrong lanes; each accepted
        // wrong character is added, so wrong characters differ from one another.
        var used = new HashSet<char> { correctChar };
        var rng = new System.Random();
        const string pool = "АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ0123456789";

        for (int i = 0; i < this.laneCount; i++)
        {
            if (i == this.correctLane) continue;

            char c = 'Х'; // дефолт
            bool found = false;
            int guard = 0;
            // Up to 257 random draws per lane; a null isAllowed accepts every character.
            do
            {
                c = pool[rng.Next(pool.Length)];
                if (!used.Contains(c) && (isAllowed?.Invoke(c) ?? true))
                {
                    used.Add(c);                 // уникальность среди неправильных
                    found = true;
                    break;
                }
            } while (++guard <= 256);

            // The fallback is not added to used, so it can appear on several lanes.
            if (!found) c = 'Х';
            letters[i] = c; // если не нашли подходящего — останется 'Х'
        }

        // Спавним сферы букв
        float mid = (this.laneCount - 1) * 0.5f;
        for (int i = 0; i < this.laneCount; i++)
        {
            float x = (i - mid) * laneOffset;
            var orb = Object.Instantiate(orbPrefab, lettersRoot, false);
            orb.transform.localPosition = new Vector3(x, orbHeight, 0f);
            orb.letter = letters[i];
            orbs.Add(orb);
        }
    }
    public void HighlightCorrect(bool on)
    {
        // The bounds and null checks cover calls made before Build, after Build returned early, or
        // after the orb was destroyed.
        if (correctLane >= 0 && correctLane < orbs.Count && orbs[correctLane])
            orbs[correctLane].Highlight(on);
    }

    public void HideCorrectOrb(bool animated = true, float duration = 0.3f)
    {
        if (correctLane < 0 || correctLane >= orbs.Count) return;

        var orb = orbs[correctLane];
        if (!orb) return;

        // Скрываем ТОЛЬКО правильный шар; остальные — нет
        orb.Hide(animated, duration);
    }

}
