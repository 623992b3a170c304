using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using System.Xml;

/// <summary>
/// Object hung from one or more chains: owns the hinge and distance joints to its pivots, the
/// pooled anchor markers, and its XML form.
/// </summary>
public class ChainAttachable : MonoBehaviour
{
    public enum Type
    {
        Crate,
        WoodPlank,
        Weight,

        NumTypes    // Total number of objects
    }

    public Type ObjectTYpe;

    // For master access
    private Transform MidTopT;    // top of the middle for master view port
    private int NumHingeJoints;    // to check if we are attached to more than 1 hinge
    private bool IsCut;    // Has any hinge been cut ?
    private bool CanPlayTerrainHitSound;
    private float MyGravityScale;

    private static float PlankMass = 5f;
    private Rigidbody2D RB;
    private bool IsHorzLockOn;
    public bool FloatsInWater;

    [Header("Logo and first plank are part of scene, not generated")]
    public bool IsPreMade;    // Is it a premade logo or platform object ?

    private List<HingeJoint2D> HingeJoint2DList = new List<HingeJoint2D>();
    private List<DistanceJoint2D> DistanceJoint2DList = new List<DistanceJoint2D>();
    private List<Transform> HingeSpriteObjList = new List<Transform>();
    private List<Transform> HingePointObjList = new List<Transform>();
    private ExpandableLO ExpandableObj;
    private List<ChainPivot> PivotList = new List<ChainPivot>();

    // Awake
    void Awake() {
        RB = GetComponent<Rigidbody2D>();
        MyGravityScale = RB.gravityScale;
    }

    // LateUpdate
    void LateUpdate() {
        for (int i=0; i<HingeSpriteObjList.Count; ++i) {
            HingeSpriteObjList[i].position = HingePointObjList[i].position;    // Display chain anchor sprite
        } 
    }

    // Add hinge joint for chain attachment
    public void AddHingeJoint(Vector3 p, GameObject link, Rigidbody2D pivotRB) {
        // Add hinge for attachment
        HingeJoint2D hJ = gameObject.AddComponent<HingeJoint2D>();
        hJ.connectedBody = link.GetComponent<Rigidbody2D>();
        hJ.autoConfigureConnectedAnchor = false;
        hJ.enableCollision = false;

        if (MidTopT == null) MidTopT = transform.Find("MidTop");    // For the master view
        // Signed distance from MidTop along the object, divided by x scale so the hinge anchor is
        // in local units; e.g. 1.5 world units at scale 0.5 gives 3, negated when p lies left of
        // MidTop.
        float dist = (p - MidTopT.position).magnitude / transform.localScale.x;    // in local coordinates
        if (p.x < MidTopT.position.x) dist = -dist;

        float yOffset = 0f;    // vertical hinge offset, depends on the object type
        // Untagged objects keep the signed distance with no vertical offset; crates and weights
        // always hang from their centre.
        switch (gameObject.tag) {
            case "Plank" :
                yOffset = 0.3f;   // Offset for plank.
                break;
            case "Crate" :
            case "Weight" :
                dist = 0f;    // hinge point on the centre
                yOffset = 0.65f;
                break;
        }
        hJ.anchor = new Vector2(dist, yOffset);
        hJ.connectedAnchor = new Vector2(0f, -0.6f);

        HingeJoint2DList.Add(hJ);
        ++NumHingeJoints;
        // Counter for chain holder axis
        GameObject chainAxis = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Chain_Hinge);
        chainAxis.transform.parent = transform.parent;
        HingeSpriteObjList.Add(chainAxis.transform);

        // Invisible C/P to hold the distance joint
        GameObject cp = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Terrain_CP);
        cp.transform.parent = transform;
        cp.transform.position = new Vector3(p.x, p.y, HelperData.PivotZ);
        HingePointObjList.Add(cp.transform);

        // Distance joint to make sure this object doesn't fall
        StartCoroutine(AddDistanceJointAfter(0.1f, pivotRB, hJ.anchor));

        // Kept so entering water can make every chain holding this object heavy.
        PivotList.Add(pivotRB.gameObject.GetComponent<ChainPivot>());
    }

    // Add distance joint (after some delay to allow the centre of mass to be calculated correctly)
    IEnumerator AddDistanceJointAfter(float delay, Rigidbody2D pivotRB, Vector2 anchor) {
        yield return new WaitForSeconds(delay);
        // Skipped when a cut happened during the delay, so a falling object is not tied back to
        // its pivot.
        if (!IsCut) {
            DistanceJoint2D dJ = gameObject.AddComponent<DistanceJoint2D>();
            dJ.anchor = anchor;
            dJ.autoConfigureConnectedAnchor = false;
            dJ.autoConfigureDistance = true;
            dJ.connectedBody = pivotRB;    // assign the pair pivot body
            DistanceJoint2DList.Add(dJ);
        }
        // Only with a single hinge, and only when the pivot is within 0.1 units horizontally of
        // the object, is the anchor snapped to x = 0 on the hinge, the marker and the distance
        // joint alike.
        if (HingeJoint2DList.Count == 1) {    // First link - centre it
            if (Mathf.Abs(pivotRB.transform.position.x - transform.position.x) < 0.1f) {
                    HingeJoint2DList[0].anchor = new Vector2(0f, anchor.y);
                    HingePointObjList[0].localPosition = new Vector3(0f, HingePointObjList[0].localPosition.y, HingePointObjList[0].localPosition.z);
                    // GetComponent returns the first distance joint, which is the only one in the
                    // single-hinge case.
                    DistanceJoint2D djTemp = gameObject.GetComponent<DistanceJoint2D>();
                    if (djTemp != null) {
                        djTemp.anchor = new Vector2(0f, anchor.y);
                    } else {
                        Debug.LogError("No distance joint !!!!");                        
                    }
            }
        }
        SetDampeningFactors();    // Should reduce slow jerks after joints have settled down 
    }

    // Reset constraints
    public void ResetConstraints(bool containsFixedPivot) {
        if (IsHorzLockOn) {
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezeRotation;    // Fix the X slide placement of crates
        } else {
            // A plank without a fixed pivot keeps its X frozen; anything else is left free unless
            // the horizontal lock is on.
            GetComponent<Rigidbody2D>().constraints = !containsFixedPivot && (ObjectTYpe == Type.WoodPlank) ?
                                                      RigidbodyConstraints2D.FreezePositionX : RigidbodyConstraints2D.None;    // Fix the X position of the platform object
        }
    }

    // Break distance joint
    public void BreakDistanceJoint(Rigidbody2D pivotRB) {
        foreach (DistanceJoint2D dJ in DistanceJoint2DList) {
            if (dJ.connectedBody == pivotRB) {
                dJ.connectedBody = null;
                dJ.enabled = false;
            }
        }
        // Drag is cleared so the object falls freely instead of at the settled damping.
        Rigidbody2D rb = gameObject.GetComponent<Rigidbody2D>();    // We want rb to be on the gameObject containing the hinge joint and not any of the terrain bits
        rb.drag = 0f;
        rb.angularDrag = 0f;

        IsCut = true;   // We can now play the terrain hit sound
        // Coroutines cannot start on an inactive object, so the delayed sound and constraint reset
        // are skipped then.
        if (gameObject.activeSelf) {
            StartCoroutine(EnableTerrainHitSoundAfter(0.2f));
            StartCoroutine(ResetXMoveConstraintsAfter(1f));
        }
    }

    // Reset X constraints after break (needed for members of fixed pivot joint)
    IEnumerator ResetXMoveConstraintsAfter(float delay) {
        yield return new WaitForSeconds(delay);
        if (!IsHorzLockOn) {
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
        }
    }

    // Enable Terrain Hit sound: only after object has been cut from the chain
    IEnumerator EnableTerrainHitSoundAfter(float delay) {
        yield return new WaitForSeconds(delay);
        CanPlayTerrainHitSound = true;
    }

    // On enable
    void OnEnable() {
        // Premade objects, and levels not loaded from XML, keep their scene rigidbody and state.
        if (IsPreMade || !LevelXmlGenerator.Instance.IsLevelLoadedFromXml) return;
        IsCut = false;
        CanPlayTerrainHitSound = false;

        // Recreate the rigidbody2D component
        RB = gameObject.GetComponent<Rigidbody2D>();
        if (RB != null) {
            // DestroyImmediate rather than Destroy, so the rigidbody is gone before AddComponent
            // adds the new one on this frame.
            DestroyImmediate(RB);
        }
        RB = gameObject.AddComponent<Rigidbody2D>();
        // Gravity scale comes from the value captured in Awake, not from any later XML override.
        RB.gravityScale = MyGravityScale;
        switch (this.tag) {
            case "Crate" : RB.mass = 1f; break;
            case "Plank" : RB.mass = PlankMass; break;
            case "Weight" : RB.mass = 100f; break;
        }
        RB.drag = 0f;
        RB.angularDrag = 0f;
        RB.interpolation = RigidbodyInterpolation2D.Interpolate;
        RB.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        PivotList.Clear();
    }

    // On disable
    void OnDisable() {
        // Stops pending joint, sound and constraint coroutines so they cannot act on a pooled
        // object after reuse.
        StopAllCoroutines();
    }

    // Set dampening factors
    public void SetDampeningFactors() {
        RB.drag = 5f;
        RB.angularDrag = 1f; 
    }

    // Reset dampening factors
    public void ResetDampeningFactors() {
        RB.drag = 1f;
        RB.angularDrag = 5f;
    }

    // Cleanup (return to pool)
    public void CleanUp() {
        // Chain axis
        for (int i=HingeSpriteObjList.Count-1; i>=0; --i) {
            PoolManager.Instance.ReturnObjectToPool(ObjectPool.PoolType.Chain_Hinge, HingeSpriteObjList[i].gameObject);            
        }
        // Chain distance joints
        for (int i=HingePointObjList.Count-1; i>=0; --i) {
            PoolManager.Instance.ReturnObjectToPool(ObjectPool.PoolType.Terrain_CP, HingePointObjList[i].gameObject);            
        }

        HingeSpriteObjList.Clear();
        HingePointObjList.Clear();

        // Destroy hinge joints
        for (int i=HingeJoint2DList.Count-1; i>=0; --i) {
            Destroy(HingeJoint2DList[i]);
        }
        // Destroy distance joints
        for (int i=DistanceJoint2DList.Count-1; i>=0; --i) {
            Destroy(DistanceJoint2DList[i]);
        }

        HingeJoint2DList.Clear();
        DistanceJoint2DList.Clear();
        NumHingeJoints = 0;

        // Removed here; OnEnable adds a fresh rigidbody when the object is reused.
        Destroy(gameObject.GetComponent<Rigidbody2D>());
        // If we have an expandable object
        if (ExpandableObj != null) {
            ExpandableObj.ReturnToPool();
        }
    }

    // Detach chain link - when removed the attachment point
    public void DetachChainLink(Rigidbody2D chainRB) {
        foreach (HingeJoint2D hJ in HingeJoint2DList) {
            if (hJ.connectedBody == chainRB) {
                // Only the first hinge joined to this link is disabled.
                hJ.enabled = false; return;
            }
        }
    }

    // Set Horizontal lock (for crates only, to make sure they don't intersect when falling strangely)
    public void SetHorizontalLock() {
        IsHorzLockOn = true;
    }

    // Notify terrain touch: so can play cut sound
    public void NotifyTerrainTouch() {
        if (IsCut && CanPlayTerrainHitSound) {
            string soundName = string.Empty;
            switch (ObjectTYpe) {
                case Type.Weight : soundName = "Ironball"; break;
                case Type.WoodPlank : soundName = "Wood"; break;
                case Type.Crate : soundName = "CratesFalling"; break;
            }
            if (soundName != string.Empty) {
            }
            // Resets even with no sound name, so each cut allows at most one hit sound.
            CanPlayTerrainHitSound = false; // Now we cannot play this sound again for this object, until ReEnabled
        }
    }

    // Get XML
    public XmlElement GetXml(XmlDocument doc, float massPerc) {
        XmlElement attchElem = doc.CreateElement("object");
        string[] oLookup = new string[] {"crate", "wood_plank", "weight"};
        // The lookup order must match the Type enum order, since the enum value is the index; a
        // new type added before NumTypes needs a new entry here.
        attchElem.SetAttribute("id", oLookup[(int)ObjectTYpe]);
        attchElem.SetAttribute("mass_perc", string.Format(CultureInfo.InvariantCulture, "{0:0.000}",massPerc));
    
        attchElem.SetAttribute("pos",      string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.position.x)    + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.position.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.position.z));
        attchElem.SetAttribute("rotation", string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.eulerAngles.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.eulerAngles.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.eulerAngles.z));
        attchElem.SetAttribute("local_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.localScale.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.localScale.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",transform.localScale.z));

        Rigidbody2D rb2D = transform.GetComponent<Rigidbody2D>();

        // Save lock state
        if (gameObject.tag == "Crate") {
            // Read from the live constraints rather than IsHorzLockOn, so the flag is saved only
            // while X is frozen.
            if ((rb2D.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) {
                attchElem.SetAttribute("horiz_lock", "1");
            } 
        } else if (gameObject.tag == "Weight") {
            // Save gravity scale
            attchElem.SetAttribute("g_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", rb2D.gravityScale));            
        }

        if (FloatsInWater) {
            attchElem.SetAttribute("floats", "1");
        }

        // if we have a ballon or lift
        Transform objT = Utils.GetFirstChildObjectWithTag(transform, "LevelObject");
        if (objT != null) {
            XmlElement expObjE = doc.CreateElement("exp_obj");
            attchElem.AppendChild(expObjE);
            expObjE.SetAttribute("local_pos", string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localPosition.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localPosition.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localPosition.z));
            expObjE.SetAttribute("local_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localScale.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localScale.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}",objT.localScale.z));
            objT.GetComponent<ExpandableLO>().AddXmlAttributes(ref expObjE);
        }
        return attchElem;
    }

    // Load from XML
    public void LoadFromXml(XmlNode attachObjNode) {
        // Saved positions are offset so the same level can load into master and child views.
        Vector3 offset = LevelXmlGenerator.Instance.LevelPositionOffset; // to handle master v/s child view levels
        Vector3 p = Utils.Vector3FromString(attachObjNode.Attributes["pos"].Value) + offset;
        Vector3 o = Utils.Vector3FromString(attachObjNode.Attributes["rotation"].Value);
        // Z is always replaced by the fixed attach-object depth; the saved Z is ignored.
        transform.position = new Vector3(p.x, p.y, HelperData.ChainAttachObjectZ);
        transform.rotation = Quaternion.Euler(o.x, o.y, o.z);
        transform.localScale = Utils.Vector3FromString(attachObjNode.Attributes["local_scale"].Value);

        XmlAttribute massAttr;
        massAttr = attachObjNode.Attributes["mass_perc"];
        if (massAttr != null) {
            // mass_perc scales the plank base mass for every type; e.g. 0.4 gives 5 × 0.4 = 2.
            GetComponent<Rigidbody2D>().mass = PlankMass * float.Parse(massAttr.Value, CultureInfo.InvariantCulture);
        }

        if (gameObject.tag == "Crate") {
            // Horizontal move constraint
            XmlAttribute hLockAttr = attachObjNode.Attributes["horiz_lock"];
            // Only presence matters; any value, even "0", turns the lock on.
            IsHorzLockOn = (hLockAttr != null);
        } else if (gameObject.tag == "Weight") {
            // Gravity for weight
            XmlAttribute gravScaleAttr = attachObjNode.Attributes["g_scale"];
            if (gravScaleAttr != null) {
                gameObject.GetComponent<Rigidbody2D>().gravityScale = float.Parse(gravScaleAttr.Value, CultureInfo.InvariantCulture);
            }
        }
        // Floats in water
        XmlAttribute floatsAttr = attachObjNode.Attributes["floats"];
        FloatsInWater = (floatsAttr != null);

        // Balloon or Lift
        XmlNode expObjNode = attachObjNode.SelectSingleNode("exp_obj");
        if (expObjNode != null) {
            GameObject expandablePoolObj = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.LObj_Expandable);
            ExpandableObj = expandablePoolObj.GetComponent<ExpandableLO>();
            // Scale is reset before parenting so the child does not keep a scale from an earlier
            // use of the pooled object.
            expandablePoolObj.transform.localScale = Vector3.one;
            expandablePoolObj.transform.parent = transform;
            ExpandableObj.LoadFromXml(expObjNode);
            expandablePoolObj.transform.localPosition = Utils.Vector3FromString(expObjNode.Attributes["local_pos"].Value);
        } else {
            ExpandableObj = null;
        }
        // The object sprite is hidden while a balloon or lift stands in for it.
        GetComponent<SpriteRenderer>().enabled = (expObjNode == null);   // Displayable if no balloon or lift
    }

    // Attached object enters water
    void OnTriggerEnter2D(Collider2D collider) {
        // Only crates make their chains heavy on entering water.
        if (collider.tag == "Water" && gameObject.tag == "Crate") {
            foreach(ChainPivot pivot in PivotList) {
                pivot.SetAllLinksMassTo(0.1f);
            }
        }
    }
}
