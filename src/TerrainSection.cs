using UnityEngine;

/// <summary>
/// A section of terrain: its edges sit under its edge root.
/// </summary>
public class TerrainSection : MonoBehaviour
{
}
