using UnityEngine;

/// <summary>
/// The scene's game manager.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    private void Awake()
    {
        Instance = this;
    }
}
