using UnityEngine;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Top end of a chain: keeps its links sorted by height and breaks or scatters them when cut.
/// </summary>
public class ChainPivot : MonoBehaviour
{
    public ChainAttachable AttachedObject {get; set;}    // Which object is attached doen the other side

    public bool IsSecondaryTutorialOn;

    // Private variables
    private List<HingeJoint2D> ChainLinkHingeJointList = new List<HingeJoint2D>();
    private List<Rigidbody2D> LinksRBList = new List<Rigidbody2D>();
    private List<Rigidbody2D> LinksToScatter = new List<Rigidbody2D>();
    private bool IsDistanceJointBroken;

    // Cut chain - breaking into small parts
    public void BreakChain(Rigidbody2D cutLinkRB) {
        LinksToScatter.Clear();
        // Gathers the cut link plus up to two neighbours each side that are still parented; link 0
        // is never taken, and a link not in the list (index -1) adds only index 0's side… none
        // below and up to index 1.
        if (cutLinkRB)  {   // if this link is connected to a chain link,we need to hide this as well
            int ind=LinksRBList.IndexOf(cutLinkRB);
            if (ind > 0) {
                LinksToScatter.Add(cutLinkRB);
            }
            // The lower loop stops above index 0, so the lowest link stays with the object.
            for (int i=ind-1;i>0 && i>ind-3;i--) {
                if (LinksRBList[i].transform.parent != null) LinksToScatter.Add(LinksRBList[i]);
            }
            for (int i=ind+1;i<LinksRBList.Count && i<ind+3;i++) {
                if (LinksRBList[i].transform.parent != null) LinksToScatter.Add(LinksRBList[i]);
            }
        } 
        BreakDistanceJoint();   // Break distance joint to unfix the object
        StartCoroutine(ScatterLinks());    // Scatter all links after break
    }

    // Scatter links process
    IEnumerator ScatterLinks() {
        float lastX = 0f;

        yield return new WaitForSeconds(0.04f);

        for (int i=0;i<LinksToScatter.Count;i++) {
            // The last link gathered gets no impulse; each direction flips on the sign of the
            // previous link's vertical value.
            lastX = ScatterLink(LinksToScatter[i], lastX,(i<LinksToScatter.Count-1));
        }    
    }

    //  lastX is either +ve (chain to the left) or -ve (chain to the right)
    float ScatterLink(Rigidbody2D rb, float lastX, bool applyForce) {
        float v=0.0f;
        if (applyForce) {
            float h;
            if (lastX > 0f) {
                v = Random.Range(-10f,-1f);
                h = Random.Range(-10f,-5f);
            } else {
                v = Random.Range(1f,10f);
                h = Random.Range(5f,10f);
            }
            // Only v is passed on and used as the sideways impulse; h is never used.
            StartCoroutine(ApplyForceNextFrame(rb,v));
        }

        // Break hinge joints as well
        HingeJoint2D hJ = rb.gameObject.GetComponent<HingeJoint2D>();
        if (hJ) {
            hJ.enabled = false;
        }
        rb.transform.parent = null;   // Free object
        return v;
    }

    // Delay to prevent some force applications at the same time
    IEnumerator ApplyForceNextFrame(Rigidbody2D rb, float xV) {
        // Velocity is cleared now and the impulse applied two frames later, so links freed
        // together do not get forces on the same step.
        rb.velocity = Vector3.zero;   // Reset velocity
        yield return null;
        yield return null;
        rb.AddForce(new Vector2(xV,Random.Range(5f,12f)),ForceMode2D.Impulse);
        rb.AddTorque(Random.Range(-10f,10f), ForceMode2D.Impulse);          
    }

    // Break distance joint of the attached object
    void BreakDistanceJoint() {
        AttachedObject.BreakDistanceJoint(GetComponent<Rigidbody2D>());
    }

    // On enable
    void OnEnable() {
        IsDistanceJointBroken = false;
    }

    // On disable
    void OnDisable() {
        ChainLinkHingeJointList.Clear();
    }

    // Cache hinge joints so all joints can be removed (for returning back to pool / destroying)
    public void CacheHingeJoint(HingeJoint2D hJ) {
        ChainLinkHingeJointList.Add(hJ);
    }

    // Sort links
    public void SortLinks() {
        // This is neccessary because when we instantiate the prefab from resources/assets the positions are lost - so we have to sort afterwards
        LinksRBList.Sort(delegate (Rigidbody2D x, Rigidbody2D y) {
            Vector3 t = x.transform.position;
            return t.y.CompareTo(y.transform.position.y);
        });
    }

    // Detach link whenever it is cut from the middle
    public void DetachChainLink(Rigidbody2D linkObj) {
        // Only the first middle cut breaks the distance joint; later cuts just reconnect links.
        if (!IsDistanceJointBroken) {
            BreakDistanceJoint();   // One cut from the middle means we should break the distance joint  
            IsDistanceJointBroken = true;
        }
        // Remove link from objects hinge joints
        AttachedObject.DetachChainLink(linkObj);  // Remove current link first
        // Reconnect the remaining links
        foreach (HingeJoint2D hJ in ChainLinkHingeJointList) {
            if (hJ.connectedBody == linkObj) {
                // The hinge that held the removed link is rejoined to the pivot body, and only the
                // first match is changed.
                hJ.connectedBody = GetComponent<Rigidbody2D>(); return;
            }
        }
    }

    // Set mass of link all rigidbodies for the buoyancy force calculations
    public void SetAllLinksMassTo(float mass) {
        foreach(Rigidbody2D rb in LinksRBList) {
            rb.mass = mass;
            // Heavy gravity with low mass is what the buoyancy calculation expects for chains in
            // water.
            rb.gravityScale = 20f;
        }
    }

    // Process the links
    public void Process() {
        LinksRBList.Clear();
        foreach (Transform child in transform) {
            // Only children tagged ChainLink0-2 count as links; other children are ignored.
            if (child.tag == "ChainLink0" || child.tag == "ChainLink1" || child.tag == "ChainLink2") {
                Rigidbody2D rb = child.GetComponent<Rigidbody2D>();
                LinksRBList.Add(rb);
                rb.mass = 1f;
                rb.gravityScale = 10f;    // In case we need the gravityScale for the debris     
            }
        }
        // Sorted ascending by y, so index 0 is the lowest link.
        SortLinks();
    }

    // Get the connected chain link rigidbody2d position to find the attach point
    public Vector3 GetBottonAttachPoint() {
        // Needs Process to have found at least one link; an empty list throws.
        return (LinksRBList[0].transform.position);
    }
}
