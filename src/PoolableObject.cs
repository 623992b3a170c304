using UnityEngine;

/// <summary>
/// Base of every pooled object: keeps its transform and hands itself back to the pool it came from.
/// </summary>
public class PoolableObject : MonoBehaviour
{
    // set by the pool when it makes this object
    public ObjectPool.PoolType MyPoolType;

    protected Transform MyTransform;

    public virtual void OnEnable()
    {
        MyTransform = transform;
    }

    public virtual void OnDisable()
    {
    }

    // return to the pool this object came from
    public virtual void ReturnToPool()
    {
        PoolManager.Instance.ReturnObjectToPool(MyPoolType, gameObject);
    }
}
