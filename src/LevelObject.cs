/// <summary>
/// A pooled object placed in a level.
/// </summary>
public class LevelObject : PoolableObject
{
}
