/*
 * Builds a straight textured strip between two endpoint transforms, adds a cap quad reaching CapW
 * past each end, and fits an optional BoxCollider2D over the strip and caps. GenerateMeshes
 * discards the previous edge_segment children and creates the three quads through MeshUtility;
 * ReturnToPool discards the same children before the base return. AddXmlAttributes writes the
 * settings, and LoadFromXml reads them back and regenerates the meshes last.
 */
using UnityEngine;
using System.Xml;
using System.Globalization;

/// <summary>
/// The component also runs in the editor, so mesh cleanup uses DestroyImmediate there and uses the
/// pool only while playing.
/// </summary>
[ExecuteInEditMode]
public class ExpandableLO : LevelObject
{
    public Transform LT;
    public Transform RT;
    public bool IsOblique; // specifies how it is processed by collider system
    public bool IsCollidable;

    public Texture2D MainTex;
    public Texture2D LCapTex;
    public Texture2D RCapTex;

    /// <summary>
    /// H is half the strip thickness: vertices sit H on either side of the centre line, so the
    /// default 0.25 gives a strip 0.5 thick.
    /// </summary>
    public float H = 0.25f;
    public float CapW = 4f;
    /// <summary>
    /// The main strip's U coordinate runs from 0 to its length times UScale, so a 20-unit strip
    /// with 0.1 ends at U = 2 and spans the main texture twice.
    /// </summary>
    public float UScale = 0.1f;
    public float ColliderHeightScale = 1f;

    /// <summary>
    /// These names are used for mesh creation and for saving, and they are kept when the texture
    /// references are null, as they are after LoadFromXml.
    /// </summary>
    private string MainTexName = string.Empty;
    private string LCapTexName = string.Empty;
    private string RCapTexName = string.Empty;

    public float MinX
    {
        get
        {
            // Steps CapW beyond LT, away from RT, to the left cap's far end: LT (0,0), RT (10,0)
            // and CapW 4 give a MinX of -4, and MaxX below gives 14.
            Vector3 dir = LT.position - RT.position;
            dir.Normalize();
            Vector2 n = LT.position + dir * CapW;
            return n.x;
        }
    }

    public float MaxX
    {
        get
        {
            Vector3 dir = RT.position - LT.position;
            dir.Normalize();
            Vector2 n = RT.position + dir * CapW;
            return n.x;
        }
    }

    //-------------------------------------------------------------------------
    // asset generator functions

    private void GenerateMeshes()
    {
        float W = (RT.position - LT.position).magnitude;
        Vector2 Dir = (RT.position - LT.position).normalized;
        // Norm is Dir turned a quarter turn counterclockwise, and the corners are placed at plus
        // and minus H along it.
        Vector2 Norm = new Vector2(-Dir.y, Dir.x);
        Vector2 startV2 = LT.position;
        Vector2 endV2 = RT.position;
        
        // clear previous
		for (int i = (transform.childCount - 1); i >= 0; --i) {
			// Iterates backwards so that destroying or pooling a child does not shift the indices
			// still to be visited.
			Transform childT = transform.GetChild(i);
			if (childT.tag == "edge_segment") {
				if (Application.isPlaying)
					childT.GetComponent<PoolableObject>().ReturnToPool();
				else
					DestroyImmediate(childT.gameObject);
			}
		}

        // reload paths
        if (MainTex != null) MainTexName = MainTex.name;
        // A name is refreshed only from a texture that is set, so names read by LoadFromXml are
        // kept while the references are null.
        if (LCapTex != null) LCapTexName = LCapTex.name;
        if (RCapTex != null) RCapTexName = RCapTex.name;

        // generate
        MeshUtility.CreateEdgeMesh(
            startV2 - Norm * H, new Vector2(0f, 0f), 
            startV2 + Norm * H, new Vector2(0f, 1f), 
            endV2 + Norm * H, new Vector2(W * UScale, 1f), 
            endV2 - Norm * H, new Vector2(W * UScale, 0f), 
            MainTexName, "exp_lo", "edge_segment", transform, transform.position);

        // generate objc left cap mesh
        Vector2 leftEndV2 = startV2 - Dir * CapW;
        // Each cap quad maps its texture once, from U 0 to 1, whatever CapW is; the left cap runs
        // from CapW before LT up to LT.
        MeshUtility.CreateEdgeMesh(
            leftEndV2 - Norm * H, new Vector2(0f, 0f), 
            leftEndV2 + Norm * H, new Vector2(0f, 1f), 
            startV2 + Norm * H, new Vector2(1f, 1f), 
            startV2 - Norm * H, new Vector2(1f, 0f), 
            LCapTexName, "exp_lo_lc", "edge_segment", transform, transform.position);

        // generate objc right cap mesh
        Vector2 rightEndV2 = endV2 + Dir * CapW;
        MeshUtility.CreateEdgeMesh(
            endV2 - Norm * H, new Vector2(0f, 0f), 
            endV2 + Norm * H, new Vector2(0f, 1f), 
            rightEndV2 + Norm * H, new Vector2(1f, 1f), 
            rightEndV2 - Norm * H, new Vector2(1f, 0f), 
            RCapTexName, "exp_lo_rc", "edge_segment", transform, transform.position);
        
        // set collider
        BoxCollider2D bc = GetComponent<BoxCollider2D>();
        bc.enabled = IsCollidable;
        if (IsCollidable == true) {
            // The box is centred at the local x midway between the endpoints; with W 10, CapW 4, H
            // 0.25 and a scale of 1, its size is 18 by 0.5.
            float colliderOffset = (LT.localPosition.x + RT.localPosition.x) / 2f;
            bc.offset = new Vector2(colliderOffset, 0f);
            bc.size = new Vector2(W + CapW * 2f, H * 2f * ColliderHeightScale);
        }
    }

    //-------------------------------------------------------------------------
    // pool action

    // return to pool
    public override void ReturnToPool()
    {
        // clear previous
        for (int i = (transform.childCount - 1); i >= 0; --i)
        {
            // Uses the same reverse cleanup as GenerateMeshes, so segment children are released
            // before this object goes back to the pool.
            Transform childT = transform.GetChild(i);
            if (childT.tag == "edge_segment")
            {
                if (Application.isPlaying)
                    childT.GetComponent<PoolableObject>().ReturnToPool();
                else
                    DestroyImmediate(childT.gameObject);
            }
        }
        
        base.ReturnToPool();
    }

    //-------------------------------------------------------------------------
    // parsers
    public void AddXmlAttributes(ref XmlElement e)
    {
        e.SetAttribute("l_local_pos", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", LT.localPosition.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", LT.localPosition.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", 0.0f));
        e.SetAttribute("r_local_pos", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", RT.localPosition.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", RT.localPosition.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", 0.0f));
        e.SetAttribute("height", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", H));
        e.SetAttribute("u_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", UScale));
        e.SetAttribute("cap_w", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", CapW));
        e.SetAttribute("coll_h_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", ColliderHeightScale));

        // LoadFromXml clears the texture references, so a loaded object writes the names it read.
        e.SetAttribute("main_tex", (MainTex == null) ? MainTexName : MainTex.name);
        e.SetAttribute("l_cap_tex", (LCapTex == null) ? LCapTexName : LCapTex.name);
        e.SetAttribute("r_cap_tex", (RCapTex == null) ? RCapTexName : RCapTex.name);

        // convert bool to string
        string isCollidable = IsCollidable == true ? "1" : "0";
        // Booleans are stored as "1" or "0", and LoadFromXml treats any value other than "1" as
        // false.
        e.SetAttribute("is_collidable", isCollidable);
        e.SetAttribute("is_oblique", (IsOblique ? "1" : "0"));
    }

    public void LoadFromXml(XmlNode node)
    {
        // Clearing the references makes GenerateMeshes keep the texture names read below instead
        // of overwriting them from textures assigned earlier.
        MainTex = LCapTex = RCapTex = null;

        // set position
        LT.localPosition = Utils.Vector3FromString(node.Attributes["l_local_pos"].Value);
        RT.localPosition = Utils.Vector3FromString(node.Attributes["r_local_pos"].Value);

        // Parsed with the invariant culture, as the values were formatted when saved.
        H = float.Parse(node.Attributes["height"].Value, CultureInfo.InvariantCulture);
        UScale = float.Parse(node.Attributes["u_scale"].Value, CultureInfo.InvariantCulture);
        CapW = float.Parse(node.Attributes["cap_w"].Value, CultureInfo.InvariantCulture);
        ColliderHeightScale = float.Parse(node.Attributes["coll_h_scale"].Value, CultureInfo.InvariantCulture);
        
        // set textures
        MainTexName = node.Attributes["main_tex"].Value;
        LCapTexName = node.Attributes["l_cap_tex"].Value;
        RCapTexName = node.Attributes["r_cap_tex"].Value;

        string isCollidable = node.Attributes["is_collidable"].Value;
        IsCollidable = isCollidable.Equals("1");

        IsOblique = node.Attributes["is_oblique"].Value.Equals("1");
        gameObject.tag = IsOblique ? "LevelObjectOblique" : "LevelObject";

		GenerateMeshes();
    }
}
