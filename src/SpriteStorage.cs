/*
 * Holds the scene's sprites in a list and finds one by name through the static instance that Awake
 * sets: the first match, or null when none matches.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene's sprites, found by name.
/// </summary>
public class SpriteStorage : MonoBehaviour
{
    public static SpriteStorage Instance;

    public List<Sprite> Sprites = new List<Sprite>();

    private void Awake()
    {
        Instance = this;
    }

    public Sprite GetSprite(string spriteName)
    {
        return Sprites.Find(s => s.name == spriteName);
    }
}
