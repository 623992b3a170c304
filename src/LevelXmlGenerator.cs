using UnityEngine;

/// <summary>
/// The level's settings and roots, set by the scene and by whoever loads a level.
/// </summary>
public class LevelXmlGenerator : MonoBehaviour
{
    public static LevelXmlGenerator Instance;

    public bool IsLevelLoadedFromXml;
    public bool IsLevelTesting;
    public Vector3 LevelPositionOffset;
    public GameObject CoinGroupsRoot;

    private void Awake()
    {
        Instance = this;
    }
}
