using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One pool: made objects of one prefab, given out inactive ones first.
/// </summary>
[System.Serializable]
public class ObjectPool
{
    public enum PoolType
    {
        Chain_Hinge,
        Terrain_CP,
        LObj_Expandable,
        Coin,
        Coin_Explosion,
        Coin_Region,
        Sprite,
        Edge,
        EdgeColliderActivator,
        Edge_Segment,
        Decor_Vehicle
    }

    public PoolType Type;
    public GameObject Prefab;
    public int InitialCount;

    private List<GameObject> Objects = new List<GameObject>();

    // make the objects that the pool starts with
    public void Create(Transform parent)
    {
        for (int i = 0; i < InitialCount; i++)
        {
            Make(parent);
        }
    }

    // an object that is not out; one more is made when all are out
    public GameObject Take(Transform parent)
    {
        Objects.RemoveAll(o => o == null);
        GameObject obj = Objects.Find(o => !o.activeSelf);
        return obj != null ? obj : Make(parent);
    }

    private GameObject Make(Transform parent)
    {
        GameObject obj = Object.Instantiate(Prefab);
        obj.SetActive(false);
        obj.transform.parent = parent;

        PoolableObject poolable = obj.GetComponent<PoolableObject>();
        if (poolable != null)
            poolable.MyPoolType = Type;

        Objects.Add(obj);
        return obj;
    }
}
