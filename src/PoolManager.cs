using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene's pools. Objects in a pool are inactive and sit under the manager.
/// </summary>
public class PoolManager : MonoBehaviour
{
    public static PoolManager Instance;

    public List<ObjectPool> Pools = new List<ObjectPool>();
    public bool ArePoolsCreated;

    private void Awake()
    {
        Instance = this;
        foreach (ObjectPool pool in Pools)
        {
            pool.Create(transform);
        }
        ArePoolsCreated = true;
    }

    // takes an object out of its pool and activates it
    public GameObject FindInActiveObjectOfType(ObjectPool.PoolType type)
    {
        GameObject obj = Pools.Find(p => p.Type == type).Take(transform);
        obj.transform.parent = null;
        obj.SetActive(true);
        return obj;
    }

    public void ReturnObjectToPool(ObjectPool.PoolType type, GameObject obj)
    {
        obj.SetActive(false);
        obj.transform.parent = transform;
    }
}
