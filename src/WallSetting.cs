using UnityEngine;

/// <summary>
/// Marks a control point where a wall starts or ends.
/// </summary>
public class WallSetting : MonoBehaviour
{
    public enum Type { Top, Bottom, Both }

    public Type WallType;
    public Texture2D Tex;
    public string TexName;
    public Texture2D CapTexture;
    public string CapTexName;
}
