using UnityEngine;
using UnityEngine.SceneManagement;

public class Menu : MonoBehaviour
{
    /// <summary>
    /// The scene loaded when LoadScene is given no name.
    /// </summary>
    public string GameSceneName = "MainMenu";
    public void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(string.IsNullOrEmpty(sceneName) ? GameSceneName : sceneName);
    }
}
