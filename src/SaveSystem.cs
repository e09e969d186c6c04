/*
 * Keeps one integer per key in PlayerPrefs. HasSave only checks that the key exists, so a saved
 * index of 0 still counts as a save, while LoadEra also returns 0 when nothing is stored.
 */
using UnityEngine;

/// <summary>
/// Безопасная заглушка SaveSystem — сохраняет индекс эпохи через PlayerPrefs.
/// </summary>
public static class SaveSystem
{
    public static void SaveEra(string key, int eraIndex)
    {
        PlayerPrefs.SetInt(key, eraIndex);
        PlayerPrefs.Save();
    }

    public static int LoadEra(string key)
    {
        return PlayerPrefs.GetInt(key, 0);
    }

    public static bool HasSave(string key)
    {
        return PlayerPrefs.HasKey(key);
    }

    public static void Clear(string key)
    {
        if (PlayerPrefs.HasKey(key))
            PlayerPrefs.DeleteKey(key);
    }
}
