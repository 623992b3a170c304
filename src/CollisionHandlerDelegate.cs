using System.Collections.Generic;
using UnityEngine;

public class CollisionHandlerDelegate : MonoBehaviour
{
    //-------------------------------------------------------------------------------
    // globals

    private System.Action<GameObject, bool> ActionTarget;
    private List<string> TagList;

    //-------------------------------------------------------------------------------
    // initializers

    // initialize the collider
    // 'target' is the function which subscribe to this delegate,
    // 'tagList' is the list of tags whose collision should trigger loss message
    public void Init(System.Action<GameObject, bool> target, List<string> tagList)
    {
        ActionTarget = target;
        // The tags are copied, so later changes to the caller's list do not affect this collider.
        TagList = new List<string>(tagList);
    }

    //-------------------------------------------------------------------------------
    // unity callbacks

    private void OnTriggerEnter2D(Collider2D collider)
    {
        // The callback fires once per matching entry, so a repeated tag invokes it more than once.
        foreach (string tag in TagList)
        {
            if (collider.tag == tag)
            {
                // invoke callbacks
                ActionTarget.Invoke(collider.gameObject, true);
            }
        }
    }
}
