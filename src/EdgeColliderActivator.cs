using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class EdgeColliderActivator : MonoBehaviour
{
	public EdgeCollider2D ColliderToActivate;
	public EdgeCollider2D ColliderToDeActivate;

    public int EnterZSortId;
    public int EnterGhostZSortId;

	// activates/de-activates the defined colliders from looked-up fwd/bwd
	// the deactivation is delayed until the landing is complete
	public IEnumerator ActivateEdge (bool fwd) {
		if (fwd) {
			// load ColliderToActivate while moving forward
			if (ColliderToActivate) {
				ColliderToActivate.enabled = true;
			}
			
			// wait to complete landing
			yield return new WaitForSeconds(1f);
			
			// load ColliderToDeActivate while moving forward
			if (ColliderToDeActivate) {
				ColliderToDeActivate.enabled = false;
			}
		}
		else {
			// load ColliderToDeActivate while moving backward
			if (ColliderToDeActivate) {
				ColliderToDeActivate.enabled = true;
			}
			
			// wait to complete landing
			yield return new WaitForSeconds(1f);
			
			// load ColliderToActivate while moving backward
			if (ColliderToActivate) {
				ColliderToActivate.enabled = false;
			}
		}
	}

    private void OnEnable()
    {
        // int.MinValue marks "not yet entered" so SetEnterZ keeps only the first value after each
        // enable.
        EnterZSortId = int.MinValue;
        EnterGhostZSortId = int.MinValue;
    }

    public void SetEnterZ (int zSortId, bool isGhost) {
        if (isGhost) {
            if (EnterGhostZSortId == int.MinValue)
                EnterGhostZSortId = zSortId;
        }
        else {
            if (EnterZSortId == int.MinValue)
                EnterZSortId = zSortId;
        }
    }
}
