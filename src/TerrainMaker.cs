using UnityEngine;

/// <summary>
/// The scene's terrain settings.
/// </summary>
public class TerrainMaker : MonoBehaviour
{
    public static TerrainMaker Instance;

    public PhysicsMaterial2D GrassMaterial;

    private void Awake()
    {
        Instance = this;
    }
}
