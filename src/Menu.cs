using UnityEngine;
using UnityEngine.SceneManagement;

public class Menu : MonoBehaviour
{
    /// <summary>
    /// This field decides which scene loads.
    /// </summary>
    public string GameSceneName = "MainMenu";
    public void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(GameSceneName);
    }
}
