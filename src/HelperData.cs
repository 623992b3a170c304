/// <summary>
/// Depths of the level's layers.
/// </summary>
public static class HelperData
{
    public const float TerrainEdgeLocalZ = 0f;
    public const float ChainAttachObjectZ = -1f;
    public const float PivotZ = -1.5f;
    public const float CoinZ = -2f;
}
