/*
 * Builds a 2D terrain edge, either a road or a wall band, from the control-point children under
 * "Control points". A spline through those points is sampled and thinned, then turned into merged
 * quads, a collider polyline, coin positions and optional wall projection strips. LoadFromXml
 * rebuilds the control points from a saved element and calls GenerateData, which runs ProcessNodes
 * and then GenerateEdgeData to fill the shared lists; the meshes themselves are only built later,
 * when the GenerateEdgeMeshes coroutine runs. GetXml writes the same data back out. Clean and
 * CleanPools hand the generated pieces back to PoolManager pools.
 */
using System.Xml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
public class TerrainEdge : MonoBehaviour
{
    /// <summary>
    /// Element and attribute names of the saved edge format, written by GetXml and read by
    /// LoadFromXml; renaming one stops levels saved under the old name from loading.
    /// </summary>
    private const string EdgeTag = "edge";
    private const string EdgeListTag = "edge_list";
    private const string ControlPointsTag = "control_points";
    private const string WallSettingsListTag = "wall_settings_list";
    private const string WallSettingTag = "ws";
    private const string TrafficGenListTag = "traffic_gen_list";
    private const string TrafficGenTag = "traffic_gen";
    private const string ColliderSplitterType = "col_splitter";
    private const string AttrCount = "count";
    private const string AttrData = "data";
    private const string AttrId = "id";
    private const string AttrType = "type";
    private const string AttrTex = "tex";
    private const string AttrIsDirLeft = "is_dir_left";
    private const string AttrTargetId = "tar_id";
    private const string AttrCoinGenNodeIds = "coin_gen_ids";
    private const string AttrMainTexName = "main_tex";
    private const string AttrCapTexName = "cap_tex";
    private const string AttrEdgeH = "edge_h";
    private const string AttrSmoothness = "smooth_ang";
    private const string AttrEdgeZOffset = "z_offset";
    private const string AttrTopProjOffset = "top_proj_offset";
    private const string AttrTopProjH = "top_proj_h";
    private const string AttrBottProjOffset = "bott_proj_offset";
    private const string AttrBottProjH = "bott_proj_h";
    private const string AttrEdgeSurfaceHeightRatio = "edge_surface_height_ratio";
    private const string AttrEdgeTexIncr = "edge_tex_incr";
    private const string AttrEdgeColliderOn = "collider_on";
    private const string AttrEdgeCapColliderOn = "cap_collider_on";
    private const string AttrEdgeType = "edge_type";
    /// <summary>
    /// Joins a wall setting's type and texture name into one string in LoadFromXml, before the
    /// string is split back into those two parts.
    /// </summary>
    private const string AttrSeperator = ",";

    /// <summary>
    /// Fraction of EdgeH at which the collider surface sits above the sampled centre line; with
    /// EdgeH 3 and 0.1, the collider runs 0.3 units along the normal above it.
    /// </summary>
    public float EdgeSurfaceHeightRatio = 0.1f;
    /// <summary>
    /// Parent of the generated quads. Outside level testing it must hold children named Road_0,
    /// BackWall and FrontWall, and AssignZValueOfMeshes adds Road_1 and up.
    /// </summary>
    public GameObject EdgeSegmentsRoot;
    public GameObject ControlPointsRoot;
    public Texture2D MainTexture;
    /// <summary>
    /// Texture names used when building meshes, set from XML in LoadFromXml; the public Texture2D
    /// fields are read only when writing XML, where they take precedence.
    /// </summary>
    private string TextureName;
    public Texture2D CapTexture;
    private string CapTextureName;
    private string TopProjTextureName;
    private string BottomProjTextureName;
    /// <summary>
    /// Passed unchanged to every MeshUtility.CreateEdgeMesh call; set in LoadFromXml.
    /// </summary>
    private Vector3 Origin;
    private TerrainSection TSection;
   
    /// <summary>
    /// Needs at least one node in NodeInfoList, which ProcessNodes fills; on an empty list the
    /// index throws.
    /// </summary>
    public Vector3 FirstControlPointPos
    {
        get { return NodeInfoList[0].Vector; }
    }
    public Vector3 LastControlPointPos
    { 
        get { return NodeInfoList[NodeInfoList.Count - 1].Vector; }
    }
    private bool IsActiveEdge;

    /// <summary>
    /// Control points in sibling order under "Control points", rebuilt by ProcessNodes; this order
    /// defines the spline.
    /// </summary>
    private List<NodeInfo> NodeInfoList = new List<NodeInfo>();
    /// <summary>
    /// Sampled spline points in world x and y; GenerateEdgeMeshData thins this list in place before
    /// it feeds the normals, quads and collider.
    /// </summary>
    private List<Vector2> EdgeMeshPosList = new List<Vector2>();
    /// <summary>
    /// Collider polyline, first in world space and then, once AssignEdgeCollider has run, in the
    /// edge's local space.
    /// </summary>
    private List<Vector2> EdgeColVerticies = new List<Vector2>();
    /// <summary>
    /// One entry per point of EdgeMeshPosList, at the same index.
    /// </summary>
    private List<PerpVecData> PerpVecDataList = new List<PerpVecData>();
    /// <summary>
    /// Quads merged over runs of points whose direction barely changes, in order from the start of
    /// the edge to its end.
    /// </summary>
    private List<EdgeMeshData> EdgeMeshDataList = new List<EdgeMeshData>();

    private Spline EdgeSpline;
    /// <summary>
    /// Written to the edge's local z position in LoadFromXml.
    /// </summary>
    public float ZOffset;

    // PARAMETERS!
    // Road
    // Rock tile values
    public float EdgeH = 3;
    /// <summary>
    /// Used only for the cap collider offsets: 0.8 * 3 extends the collider 2.4 units past an end.
    /// </summary>
    private static float EdgeW = 3;
    /// <summary>
    /// Added to the U coordinate at every sampled point, so a quad spanning points 0 to 4 with 0.2
    /// covers U from 0 to 0.8.
    /// </summary>
    public float EdgeTexIncr = 0.2f;
    /// <summary>
    /// Angle in degrees; a new quad starts when neighbouring averaged normals differ by more than
    /// this.
    /// </summary>
    public float SmoothnessCheckAngle = 2;

    // Rock projection values
    // Collider
    [Space(50)]
    public bool ColliderOn = true;
    /// <summary>
    /// When on, the collider's first and last vertices are pushed 2.4 units beyond the first and
    /// last sampled points.
    /// </summary>
    public bool CapColliderOn = true;
    /// <summary>
    /// Offsets and heights of the projection strips, measured along each quad's Down-to-Up
    /// direction from its Down corners (bottom strip) or its Up corners (top strip).
    /// </summary>
    public float TopProjOffset = -3;
    public float BottomProjOffset = 3;
    public float TopProjH = 3;
    public float BottomProjH = 3;
    
    // Wall
    private List<WallData> TopWallXList = new List<WallData>();
    private List<WallData> BottomWallXList = new List<WallData>();
    
    // Projection variables
    private bool IsTopProjectionOn;
    private bool IsBottomProjectionOn;

    // Traffic
    private List<TrafficGenerator> TrafficGeneratorList = new List<TrafficGenerator>();

    // Coin obstacle
    private List<float> CoinGenNodeXPosList = new List<float>();

    // Collider splitter
    private List<Vector3> ColliderSplitterPosList = new List<Vector3>();

    // type of the edge
    public EdgeType Type;
    /// <summary>
    /// Reused to build the Road_&lt;ZId&gt; name for the start cap.
    /// </summary>
    private StringBuilder StrBuilder = new StringBuilder();
    /// <summary>
    /// Count of extra Road_N groups created by AssignZValueOfMeshes.
    /// </summary>
    private int NumRoadZGroups;
    /// <summary>
    /// Looks up the control-point root and the Spline component when they were not set in the
    /// inspector; GenerateEdgeData needs EdgeSpline.
    /// </summary>
    private void Awake()
    {
        if (ControlPointsRoot == null)
        {
            ControlPointsRoot = transform.Find("Control points").gameObject;
        }
        if (!EdgeSpline)
        {
            EdgeSpline = GetComponent<Spline>();
        }
    }

    /// <summary>
    /// Stops a GenerateEdgeMeshes coroutine that is still yielding between quads, so a disabled or
    /// pooled edge does not keep building meshes.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
    }
    #region Generate level    
    /// <summary>
    /// Rebuilds NodeInfoList and the wall ranges from the control-point children, then all geometry
    /// data from them; the order matters because GenerateEdgeData reads NodeInfoList.
    /// </summary>
    private void GenerateData()
    {
        ProcessNodes(false);
        GenerateEdgeData();
    }
    #endregion
    #region Cleanup
    /// <summary>
    /// Returns decor vehicles among the direct children to their pool, then the edge's meshes and
    /// control points, and finally the edge object itself to the Edge pool.
    /// </summary>
    public void Clean()
    {
        // Delete traffic objects
        string DecorVehicleTag = "DecorVehicle";
        
        // Walked from the last child so that a child leaving this transform does not shift the
        // ones still to visit.
        for(int i=this.transform.childCount-1; i>=0; i--)
        {
            Transform t = this.transform.GetChild(i);
            if(t.tag.Equals(DecorVehicleTag))
            {
                t.GetComponent<PoolableObject>().ReturnToPool();
            }
        }

        CleanPools(true);
        PoolManager.Instance.ReturnObjectToPool(ObjectPool.PoolType.Edge, gameObject);
    }

    /// <summary>
    /// Gathers edge_segment objects from the mesh roots and edge_cp objects from the control-point
    /// root. With returnToPool both go back to pools; without it the segments are destroyed and the
    /// control points stay. In both cases the extra Road_N groups are destroyed at the end.
    /// </summary>
    public void CleanPools(bool returnToPool = false)
    {
        // Not cleared between passes, so the edge_cp pass searches the segment roots as well; the
        // tag test below keeps each pass to its own objects.
        List<Transform> rootList = new List<Transform>(4);

        // Clean edge segments
        Transform segT = EdgeSegmentsRoot.transform;

        List<string> typeList = new List<string>();
        typeList.Add("edge_segment");
        typeList.Add("edge_cp");

        foreach (string typeName in typeList)
        {
            switch (typeName)
            {
                case "edge_segment":
                    // During level testing all segments sit directly under the mesh root;
                    // otherwise they sit under the BackWall, FrontWall and Road_N groups.
                    if (LevelXmlGenerator.Instance.IsLevelTesting)
                    {
                        rootList.Add(segT);
                    }
                    else
                    {
                        rootList.Add(segT.Find("BackWall"));
                        rootList.Add(segT.Find("FrontWall"));
                        foreach (Transform t in segT)
                        {
                            if (t.name.Contains("Road"))
                            {
                                rootList.Add(t);
                            }
                        }
                    }
                    break;
                case "edge_cp":
                    rootList.Add(ControlPointsRoot.transform);
                    break;
            }

            if (rootList.Count > 0)
            {
                // Children are collected first and handled afterwards, so returning or destroying
                // them does not disturb the transform enumeration.
                List<GameObject> children = new List<GameObject>();
                foreach (Transform root in rootList)
                {
                    // Only this pass's objects, by their tag: while level testing the segments
                    // share their root with the Road_N, BackWall and FrontWall groups.
                    foreach (Transform t in root)
                        if (t.tag == typeName)
                            children.Add(t.gameObject);
                }

                // Clean up all other children
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    if (returnToPool)
                    {
                        // Control points go back to the Terrain_CP pool through PoolManager;
                        // segments return through their own PoolableObject component.
                        if (typeName == "edge_cp")
                            PoolManager.Instance.ReturnObjectToPool(ObjectPool.PoolType.Terrain_CP, children[i]);
                        else
                            children[i].GetComponent<PoolableObject>().ReturnToPool();
                    }
                    else
                    {
                        if (typeName != "edge_cp")
                            Destroy(children[i]);
                    }
                }
            }
        }

        // Children beyond Road_0, BackWall and FrontWall are the Road_N groups. Destroy takes
        // effect after the current update, so childCount stays constant during the loop; with 5
        // children, i runs from 1 to 2 and removes Road_1 and Road_2.
        if(segT.childCount>3)
        {
            // delete extra meshes and only leave one mesh in each list
            for(int i=1; i<(segT.childCount - 2); i++)
            {
                Destroy(segT.Find("Road_" + i).gameObject);
            }
        }
    }
    #endregion


    // REFRESH
    public void Refresh()
    {
    }

    /// <summary>
    /// Reads each edge_cp child of "Control points" in sibling order into a NodeInfo, recording
    /// wall ranges, traffic generator data and coin flags. Splitter positions are rebuilt only when
    /// saving (isForXmlGen); on load they already came from XML.
    /// </summary>
    private void ProcessNodes(bool isForXmlGen)
    {
        NodeInfoList.Clear();
        TopWallXList.Clear();
        BottomWallXList.Clear();
        if(isForXmlGen)
            ColliderSplitterPosList.Clear();

        NodeInfo n = null;
        foreach (Transform t in transform.Find("Control points"))
        {
            if (t.tag == "edge_cp")
            {
                WallSetting s = t.GetComponent<WallSetting>();
                if (s != null)
                {
                    float tPosX = t.transform.position.x;
                    // A loaded node has Tex set to null, so the name read from XML is used
                    // instead.
                    string texName = (s.Tex == null) ? s.TexName : s.Tex.name;
                    string capTexName = (s.CapTexture == null) ? s.CapTexName : s.CapTexture.name;

                    // Wall settings pair up in sibling order within each list: the first opens a
                    // range and the next closes it. Both feeds both lists.
                    switch (s.WallType)
                    {
                        case WallSetting.Type.Top:
                            AddWallLimitValue(TopWallXList, tPosX, texName, capTexName);
                            break;
                        case WallSetting.Type.Bottom:
                            AddWallLimitValue(BottomWallXList, tPosX, texName, capTexName);
                            break;
                        case WallSetting.Type.Both:
                            AddWallLimitValue(TopWallXList, tPosX, texName, capTexName);
                            AddWallLimitValue(BottomWallXList, tPosX, texName, capTexName);
                            break;
                    }

                    // n is reassigned for every tagged child, so each NodeInfo carries only its
                    // own flags.
                    n = new NodeInfo(t.position.x, t.position.y, s.WallType, texName, t.transform);
                }
                else
                    n = new NodeInfo(t.position.x, t.position.y, t.transform);

                TrafficGenerator tG = t.GetComponent<TrafficGenerator>();
                if (tG != null)
                {
                    n.SetTrafficGenData(tG.IsLeft, tG.TargetT);
                }
                if (t.GetComponent<CoinSetting>() != null)
                {
                    n.TurnCoinSettingOn();
                }
                if (isForXmlGen)
                {
                    if (t.GetComponent<ColliderSplitter>() != null)
                    {
                        // The Vector2 is converted to a Vector3, so the stored z is 0.
                        ColliderSplitterPosList.Add(new Vector2(t.position.x, t.position.y));
                    }
                }
                NodeInfoList.Add(n);
            }
        }

    }

    /// <summary>
    /// Opens or closes a wall range at xPos. If the last entry is open, it is replaced by a closed
    /// copy whose right cap texture is this node's cap. Otherwise a new open entry starts with this
    /// node's main texture and left cap texture. Example: Top nodes at x 10, 40 and 70 give a
    /// closed range from 10 to 40 and an open range starting at 70.
    /// </summary>
    private void AddWallLimitValue(List<WallData> xLimitList, float xPos, string texName, string capTexName)
    {
        if ((xLimitList.Count > 0) && (xLimitList[xLimitList.Count - 1].XE == float.MinValue))
        {
            xLimitList[xLimitList.Count - 1] = new WallData(xLimitList[xLimitList.Count - 1].XS, xPos, xLimitList[xLimitList.Count - 1].TexName, xLimitList[xLimitList.Count - 1].LCapTexName, capTexName);
        }
        else
        {
            xLimitList.Add(new WallData(xPos, float.MinValue, texName, capTexName, string.Empty));
        }
    }

    private void GenerateEdgeData()
    {
        // Uses only the control points' x and y; z is dropped.
        List<Vector2> segRootCpList = NodeInfoToVector2List();
        float totalL = TotalEdgeLength(segRootCpList);
        
        // The sample count scales with the straight-line length between control points: a total of
        // 2100 units asks the spline for (int)(2100 / 1050 * 1000) = 2000 points.
        EdgeMeshPosList = new List<Vector2>(EdgeSpline.GetSplinePoints(segRootCpList, (int)(totalL / 1050f * 1000f)));
        
        GenerateEdgeMeshData();
    }

    /// <summary>
    /// Sum of the straight segment lengths; 0 for fewer than two points.
    /// </summary>
    private float TotalEdgeLength(List<Vector2> v2List)
    {
        float len = 0;
        for(int i=0; i<v2List.Count-1; i++)
        {
            len += (v2List[i + 1] - v2List[i]).magnitude;
        }
        return len;
    }
    
    private List<Vector2> NodeInfoToVector2List()
    {
        List<Vector2> v2List = new List<Vector2>();
        foreach (NodeInfo n in NodeInfoList)
        {
            v2List.Add(new Vector2(n.X, n.Y));
        }
        return v2List;
    }

    /// <summary>
    /// Generates coins from the raw samples, thins the samples, then computes normals and quads. At
    /// least two samples must remain after thinning, since indices 0 and 1 are read.
    /// </summary>
    private void GenerateEdgeMeshData()
    {
        GenerateCoinsOnEdge();

        // A squared distance, so kept points end up more than about 1.73 units apart.
        float minDistSqr = 3;
        int endIndex = EdgeMeshPosList.Count - 1;
        Vector2 lastP = EdgeMeshPosList[endIndex];
        // Walks backward from the last point and keeps a point only once it is farther than
        // minDistSqr from the last kept one, dropping the points between. Removal happens above i,
        // so lower indices stay valid. Example with x = 0, 1, 2, 3: at i = 1 the squared distance
        // to 3 is 4, so 2 is removed, leaving 0, 1, 3.
        for(int i=endIndex - 1; i>=0; i--)
        {
            if((EdgeMeshPosList[i] - lastP).sqrMagnitude > minDistSqr)
            {
                if ((i + 1) < (endIndex))
                {
                    EdgeMeshPosList.RemoveRange(i + 1, endIndex - (i + 1));
                }
                endIndex = i;
                lastP = EdgeMeshPosList[endIndex];
                if (endIndex <= 0)
                    break;
            }
        }
        // First two nodes are too close then remove the second node
        if((EdgeMeshPosList[0] - EdgeMeshPosList[1]).sqrMagnitude < (minDistSqr*0.5f))
        {
            EdgeMeshPosList.RemoveAt(1);
        }

        CalculateMeshPerpendicularVectors();
        GenerateEdgeMeshVerticesAndUV();
    }

    /// <summary>
    /// Coin nodes toggle placement: crossing the first coin node's x turns it on, crossing the next
    /// turns it off, and so on. While placement is on, a coin goes 1 unit above each sample lying
    /// more than 5 units from the previous coin or the toggle point. CoinGenNodeXPosList is
    /// consumed in the process.
    /// </summary>
    private void GenerateCoinsOnEdge()
    {
        List<Vector2> coinPosList = new List<Vector2>();
        bool isStartingFromNextNode = false;
        Vector2 startP = Vector2.zero;

        float lastPosX = float.MinValue;
        Vector2 coinUpOffset = new Vector2(0, 1f);

        if (CoinGenNodeXPosList.Count > 0)
        {
            foreach (Vector2 p in EdgeMeshPosList)
            {
                // This check runs before the toggle test, so the sample that crosses a coin node
                // gets no coin itself.
                if (isStartingFromNextNode)
                {
                    if ((startP - p).magnitude > 5f)
                    {
                        coinPosList.Add(p + coinUpOffset);
                        startP = p;
                    }
                }

                // lastPosX keeps float.MinValue, so the test reduces to the front coin node's x
                // being at or before p.x.
                if ((lastPosX < CoinGenNodeXPosList[0]) && (CoinGenNodeXPosList[0] <= p.x))
                {
                    isStartingFromNextNode = !isStartingFromNextNode;
                    startP = p;
                    CoinGenNodeXPosList.RemoveAt(0);
                    if (CoinGenNodeXPosList.Count == 0)
                        break;
                }
            }

            if (coinPosList.Count > 0)
            {
                CoinController.GenerateCoinsAt(coinPosList);
            }
        }
    }

    /// <summary>
    /// Index 0 gets zero vectors. Each entry i from 1 on gets the unit left-hand normal of the
    /// segment from point i-1 to point i, with Down its opposite. Each entry's Next holds the
    /// following entry's normal, so the last entry's Next stays zero.
    /// </summary>
    private void CalculateMeshPerpendicularVectors()
    {
        PerpVecDataList.Clear();
        PerpVecDataList.Add(new PerpVecData(Vector2.zero, Vector2.zero));
        for (int i = 1; i < EdgeMeshPosList.Count; i++)
        {
            Vector2 p = EdgeMeshPosList[i] - EdgeMeshPosList[i - 1];
            // Rotating (x, y) by 90 degrees counterclockwise gives (-y, x); for a segment running
            // in +x the normal points to +y.
            Vector2 up = new Vector2(-p.y, p.x);
            PerpVecDataList.Add(new PerpVecData(up, -up));

            // Arrow values
            PerpVecDataList[i - 1].SetNextPerpPos(PerpVecDataList[i].Up, PerpVecDataList[i].Down);

        }
    }

    /// <summary>
    /// Averages each point's normal with the next one, then merges runs of points into quads. A
    /// quad from point prevVertId to point currId is emitted when the normal turns by more than
    /// SmoothnessCheckAngle, or at the last point. Each quad spans EdgeH on either side of the
    /// centre line. The collider polyline is built alongside, with one vertex per quad start plus
    /// the two ends.
    /// </summary>
    private void GenerateEdgeMeshVerticesAndUV()
    {
        int prevVertId = 0;
        // currId equals i at the top of every iteration.
        int currId = prevVertId;

        float prevVertTexVal = 0;
        float texVal = 0;

        EdgeMeshDataList.Clear();
        EdgeColVerticies.Clear();

        for (int i = 0; i < PerpVecDataList.Count; i++)
        {
            // Set the normals
            PerpVecDataList[i].SetPerpPos((PerpVecDataList[i].Up + PerpVecDataList[i].NextUp) / 2,
                                (PerpVecDataList[i].Down + PerpVecDataList[i].NextDown) / 2);
            if (i > 0)
            {
                // Both normals are already averaged here, since entry i-1 was averaged in the
                // previous iteration. With the default of 2 degrees the threshold is cos 2° ≈
                // 0.99939, and straight runs give a dot of 1 and stay merged. The last point never
                // counts as smooth, so the final quad always closes.
                bool isSmoothChange = (i < (PerpVecDataList.Count - 1))
                    && (Vector2.Dot(PerpVecDataList[i - 1].Up, PerpVecDataList[i].Up) > Mathf.Cos((SmoothnessCheckAngle * Mathf.PI) / 180));
                if (!isSmoothChange)
                {
                    // P0 and P3 lie on the Down side at the start and end points, and P1 and P2 on
                    // the Up side. V is 0 on the Down side and 1 on the Up side, and U runs from
                    // the start point's texture value to the end point's.
                    EdgeMeshDataList.Add(new EdgeMeshData(EdgeMeshPosList[prevVertId] + PerpVecDataList[prevVertId].Down * EdgeH, new Vector2(prevVertTexVal, 0),
                        EdgeMeshPosList[prevVertId] + PerpVecDataList[prevVertId].Up * EdgeH, new Vector2(prevVertTexVal, 1),
                        EdgeMeshPosList[currId] + PerpVecDataList[currId].Up * EdgeH, new Vector2(texVal, 1),
                        EdgeMeshPosList[currId] + PerpVecDataList[currId].Down * EdgeH, new Vector2(texVal, 0)));

                    // Only the first quad's start vertex is pushed 2.4 units back along the start
                    // direction, and only with CapColliderOn.
                    Vector2 offsetV = (prevVertId == 0 && CapColliderOn) ? (EdgeMeshPosList[0] - EdgeMeshPosList[1]).normalized * EdgeW * 0.8f : Vector2.zero;
                    EdgeColVerticies.Add(EdgeMeshPosList[prevVertId] + PerpVecDataList[prevVertId].Up * EdgeH * EdgeSurfaceHeightRatio + offsetV);
                    // The final quad also adds the end vertex, pushed 2.4 units forward when
                    // CapColliderOn.
                    if(i==(PerpVecDataList.Count-1))
                    {
                        int lastIndex = EdgeMeshPosList.Count - 1;
                        offsetV = CapColliderOn ? (EdgeMeshPosList[lastIndex] - EdgeMeshPosList[lastIndex-1]).normalized * EdgeW * 0.8f : Vector2.zero;
                        EdgeColVerticies.Add(EdgeMeshPosList[currId] + PerpVecDataList[currId].Up * EdgeH*EdgeSurfaceHeightRatio + offsetV);
                    }

                    prevVertId = currId;
                    prevVertTexVal = texVal;
                }
            }
            else
            {
                // The very first collider vertex uses the same pushed-back start, raised 0.3 along
                // the normal with the defaults, then lowered by EdgeH in y, 3 units by default.
                Vector2 offsetV = (EdgeMeshPosList[0] - EdgeMeshPosList[1]).normalized * EdgeW * 0.8f;
                Vector2 sPos = EdgeMeshPosList[0] + PerpVecDataList[0].Up * EdgeH*EdgeSurfaceHeightRatio + offsetV;
                EdgeColVerticies.Add(new Vector2(sPos.x, sPos.y-EdgeH));
            }

            currId++;
            texVal += EdgeTexIncr;
        }

        // Colliders are added only in play mode and when ColliderOn; z groups are assigned in all
        // cases.
        if(Application.isPlaying && ColliderOn)
            AssignEdgeCollider();
        AssignZValueOfMeshes();
    }

    /// <summary>
    /// Splits the quads into consecutive z groups at the collider splitters. For each splitter in
    /// order, the quad nearest to it is searched from the current start onward, comparing P0, and
    /// the quads after the start up to that one take the current group id. Quads after the last
    /// splitter take the final id, and one Road_N object is created per splitter.
    /// </summary>
    private void AssignZValueOfMeshes()
    {
        int groupId = 0;
        if (ColliderSplitterPosList.Count > 0)
        {
            int prevId = -1;
            int minId = 0;
            for (int j = 0; j < ColliderSplitterPosList.Count; j++)
            {
                float minLen = float.MaxValue;
                prevId = -1;
                for (int k = minId; k < EdgeMeshDataList.Count; k++)
                {
                    EdgeMeshData mD = EdgeMeshDataList[k];
                    float len = (mD.P0 - new Vector2(ColliderSplitterPosList[j].x, ColliderSplitterPosList[j].y)).sqrMagnitude;
                    if (len < minLen)
                    {
                        minLen = len;
                        prevId = k;
                    }
                }

                // Example with splitters nearest to quads 5 and 9: quads 1 to 5 get 0, quads 6 to
                // 9 get 1, and quads 10 onward get 2. Quad 0 keeps the default 0.
                for (int k = minId + 1; k <= prevId; k++)
                {
                    EdgeMeshDataList[k].ZId = groupId;
                }

                minId = prevId;

                groupId++;
            }

            for (int k = minId + 1; k < EdgeMeshDataList.Count; k++)
            {
                EdgeMeshDataList[k].ZId = groupId;
            }
        }
        else
        {
            for (int k = 0; k < EdgeMeshDataList.Count; k++)
            {
                EdgeMeshDataList[k].ZId = 0;
            }
        }

        NumRoadZGroups = groupId;
        if (groupId > 0)
        {
            Transform roadRootT = EdgeSegmentsRoot.transform;
            // Road_0 is not created here; GenerateEdgeMeshes looks it up by name. Each new group
            // sorts above the last: Road_1 at order 4, Road_2 at 6.
            for (int i = 1; i <= groupId; i++)
            {
                GameObject rGroup = new GameObject("Road_" + i);
                rGroup.transform.parent = roadRootT;
                rGroup.transform.localPosition = Vector3.zero;
                rGroup.transform.localRotation = Quaternion.identity;
                rGroup.transform.localScale = Vector3.one;

                var sortingGroup = rGroup.AddComponent<SortingGroup>();
                sortingGroup.sortingOrder = 2 + i * 2;
            }


        }
    }
    #region MESH CREATION
    /// <summary>
    /// Generates edge mesh segments
    /// </summary>
    public IEnumerator GenerateEdgeMeshes(bool splitLoop)
    {
        // Builds the meshes from EdgeMeshDataList, which GenerateData must already have filled.
        // The steps are a start cap, one quad per entry with any wall projection strips and caps,
        // an end cap, and finally traffic generator activation. With splitLoop it yields after
        // each quad, spreading the work over frames.
        string mainMeshRoot = string.Empty;
        if (TSection == null)
        {
            TSection = transform.parent.parent.GetComponent<TerrainSection>();
        }

        float lastP0X = float.MinValue;

        // prepare projection
        IsTopProjectionOn = false;
        IsBottomProjectionOn = false;
        Vector2 p3 = Vector2.zero, p2 = Vector2.zero, p1 = Vector2.zero, p0 = Vector2.zero;

        bool isLevelTesting = LevelXmlGenerator.Instance.IsLevelTesting;
        // capW is the cap length beyond the edge; a capInsideOffset of 0 keeps the cap's inner
        // side on the first quad's start side.
        float capW = 3, capInsideOffset = 0;
        EdgeMeshData cData = EdgeMeshDataList[0];
        // Directions along the Down and Up sides of the first quad, used to extend the cap
        // backward.
        Vector2 p0LDirV = (cData.P3 - cData.P0).normalized, p1LDirV = (cData.P2 - cData.P1).normalized;

        StrBuilder.Length = 0;
        if(Type == EdgeType.Road)
        {
            StrBuilder.Append("Road_");
            StrBuilder.Append(cData.ZId);
        }
        else
        {
            StrBuilder.Append("BackWall");
        }
        mainMeshRoot = StrBuilder.ToString();

        // Start cap: U runs from 0 at the outer end to 1 where the cap meets the quad.
        MeshUtility.CreateEdgeMesh(cData.P0 - p0LDirV * capW, new Vector2(0, 0), cData.P1 - p1LDirV * capW, new Vector2(0, 1),
            cData.P1 + p1LDirV * capInsideOffset, new Vector2(1, 1), cData.P0 + p0LDirV * capInsideOffset, new Vector2(1, 0), 
            CapTextureName, "edge_segment_cap", "edge_segment", isLevelTesting ?  EdgeSegmentsRoot.transform : EdgeSegmentsRoot.transform.Find(mainMeshRoot), Origin);


        for (int i = 0; i < EdgeMeshDataList.Count; i++)
        {
            EdgeMeshData data = EdgeMeshDataList[i];
            bool isTopStartCapOn = false, isTopEndCapOn = false, isBotStartCapOn = false, isBotEndCapOn = false;
            string topCapTexName = string.Empty, bottomCapTexName = string.Empty;

            // lastP0X starts at float.MinValue, so a range that starts before the first quad opens
            // on quad 0. A range opens on the quad whose P0.x first reaches XS and closes on the
            // one that reaches XE; an open range keeps XE at float.MinValue and never closes.
            foreach (WallData w in TopWallXList)
            {
                if (lastP0X < w.XS && data.P0.x >= w.XS)
                {
                    isTopStartCapOn = true;
                    IsTopProjectionOn = true;
                    TopProjTextureName = w.TexName;
                    topCapTexName = w.LCapTexName;
                }
                else if (lastP0X < w.XE && data.P0.x >= w.XE)
                {
                    isTopEndCapOn = true;
                    IsTopProjectionOn = false;
                    topCapTexName = w.RCapTexName;
                }
            }
            foreach (WallData w1 in BottomWallXList)
            {
                if(lastP0X < w1.XS && data.P0.x >= w1.XS)
                {
                    isBotStartCapOn = true;
                    IsBottomProjectionOn = true;
                    BottomProjTextureName = w1.TexName;
                    bottomCapTexName = w1.LCapTexName;
                }
                else if (lastP0X < w1.XE && data.P0.x >= w1.XE)
                {
                    IsBottomProjectionOn = false;
                    isBotEndCapOn = true;
                    bottomCapTexName = w1.RCapTexName;
                }
            }
            lastP0X = data.P0.x;
            
            // Road quads go to their z group, Road_<ZId>; other edge types go to BackWall.
            mainMeshRoot = (Type == EdgeType.Road) ? "Road_" + data.ZId : "BackWall";
            MeshUtility.CreateEdgeMesh(data.P0, data.UV0, data.P1, data.UV1, data.P2, data.UV2, data.P3, data.UV3, TextureName, "edge_segment", "edge_segment", 
                isLevelTesting ? EdgeSegmentsRoot.transform : EdgeSegmentsRoot.transform.Find(mainMeshRoot), Origin);

            // PROJECTION -------------
            if (IsTopProjectionOn || IsBottomProjectionOn)
            {
                // Directions from the Down corner to the Up corner on the quad's start and end
                // sides.
                Vector2 upV0 = (data.P1 - data.P0).normalized, upV3 = (data.P2 - data.P3).normalized;

                if (IsBottomProjectionOn)
                {
                    // The bottom strip rises from the Down corners. With EdgeH 3 and the defaults
                    // BottomProjOffset 3 and BottomProjH 3, it starts at the centre line and
                    // reaches the Up corners.
                    p0 = data.P0 + upV0 * BottomProjOffset;
                    p1 = p0 + upV0 * BottomProjH;
                    p3 = data.P3 + upV3 * BottomProjOffset;
                    p2 = p3 + upV3 * BottomProjH;
                    MeshUtility.CreateEdgeMesh(p0, data.UV0, p1, data.UV1, p2, data.UV2, p3, data.UV3, BottomProjTextureName, "proj_segment", "edge_segment",
                        isLevelTesting ? EdgeSegmentsRoot.transform : EdgeSegmentsRoot.transform.Find("FrontWall"), Origin);

                    // Left cap of a bottom range, skipped on quad 0 because it needs the previous
                    // quad. The strip's start side becomes the cap's right side, and the cap's
                    // left side is moved back toward the previous quad's P0 by half the strip
                    // height.
                    if (isBotStartCapOn && (i > 0))
                    {
                        float ofsetL = BottomProjH * 0.5f;
                        Vector2 dirV = (EdgeMeshDataList[i - 1].P1 - EdgeMeshDataList[i - 1].P0).normalized;
                        p2 = p1;
                        p3 = p0;
                        
                        p0 = p0 + (EdgeMeshDataList[i - 1].P0 - EdgeMeshDataList[i].P0).normalized * ofsetL;
                        p1 = p0 + dirV * BottomProjH;
                        CreateWallCapMesh(p0, p1, p2, p3, bottomCapTexName, true);
                    }
                }
                if (IsTopProjectionOn)
                {
                    // The top strip starts from the Up corners. With EdgeH 3, the default
                    // TopProjOffset of -3 starts it at the centre line and TopProjH 3 ends it at
                    // the Up corners. U is stretched by 1.2.
                    p0 = data.P1 + upV0 * TopProjOffset;
                    p1 = p0 + upV0 * TopProjH;
                    p3 = data.P2 + upV3 * TopProjOffset;
                    p2 = p3 + upV3 * TopProjH;
                    MeshUtility.CreateEdgeMesh(p0, new Vector2(data.UV0.x * 1.2f, data.UV0.y), p1, new Vector2(data.UV1.x * 1.2f, data.UV1.y),
                                p2, new Vector2(data.UV2.x * 1.2f, data.UV2.y), p3, new Vector2(data.UV3.x * 1.2f, data.UV3.y), TopProjTextureName, "proj_segment", "edge_segment",
                        isLevelTesting ? EdgeSegmentsRoot.transform : EdgeSegmentsRoot.transform.Find("BackWall"), Origin);

                    if (isTopStartCapOn && (i > 0))
                    {
                        float ofsetL = TopProjH * 0.5f;
                        Vector2 dirV = (EdgeMeshDataList[i - 1].P1 - EdgeMeshDataList[i - 1].P0).normalized;
                        p2 = p1;
                        p3 = p0;
                        
                        p0 = p0 + (EdgeMeshDataList[i - 1].P0 - EdgeMeshDataList[i].P0).normalized * ofsetL;
                        p1 = p0 + dirV * TopProjH;
                        CreateWallCapMesh(p0, p1, p2, p3, topCapTexName, false);
                    }
                }
            }
            // End cap at the start side of the quad where a range closes, reaching half of
            // BottomProjH toward the quad's end side. When both ranges close on the same quad, the
            // top values are assigned last.
            if (isBotEndCapOn || isTopEndCapOn)
            {
                float ofsetL = BottomProjH * 0.5f;
                Vector2 dirV0 = (data.P1 - data.P0).normalized;
                Vector2 dirV3 = (data.P2 - data.P3).normalized;
                string capTexName = string.Empty;

                if (isBotEndCapOn)
                {
                    p0 = data.P0 + dirV0 * BottomProjOffset;
                    p1 = p0 + dirV0 * BottomProjH;
                    p3 = p0 + (data.P3 - data.P0).normalized *ofsetL;
                    p2 = p3 + dirV3 * BottomProjH;
                    capTexName = bottomCapTexName;
                }
                // top
                if (isTopEndCapOn)
                {
                    p0 = data.P1 + dirV0 * TopProjOffset;
                    p1 = p0 + dirV0 * TopProjH;
                    p3 = p0 + (data.P3 - data.P0).normalized *ofsetL;
                    p2 = p3 + dirV3 * TopProjH;
                    capTexName = topCapTexName;
                }

                CreateWallCapMesh(p0, p1, p2, p3, capTexName, isBotEndCapOn);
                
            }

            // Without splitLoop nothing yields, so the whole build finishes in the coroutine's
            // first step.
            if(splitLoop)
                yield return null;
        }

        // The end cap mirrors the start cap off the last quad's end side and goes to the last
        // quad's group, still held in mainMeshRoot. U runs from 1 at the quad to 0 at the outer
        // end.
        cData = EdgeMeshDataList[EdgeMeshDataList.Count - 1];
        Vector2 p2LDirV = (cData.P2 - cData.P1).normalized, p3LDirV = (cData.P3 - cData.P0).normalized;

        MeshUtility.CreateEdgeMesh(cData.P3 - p3LDirV * capInsideOffset, new Vector2(1, 0), cData.P2 - p2LDirV * capInsideOffset, new Vector2(1, 1), cData.P2 + p2LDirV * capW, new Vector2(0, 1),
            cData.P3 + p3LDirV * capW, new Vector2(0, 0), CapTextureName, "edge_segment_cap", "edge_segment", isLevelTesting ? EdgeSegmentsRoot.transform : EdgeSegmentsRoot.transform.Find(mainMeshRoot), Origin);

        // Activate traffic generators
        foreach(TrafficGenerator t in TrafficGeneratorList)
        {
            t.Activate();
        }

    }

    /// <summary>
    /// Builds a wall cap quad with full 0 to 1 UVs. Bottom caps go to FrontWall and top caps to
    /// BackWall, or to the mesh root itself during level testing.
    /// </summary>
    private void CreateWallCapMesh(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, string textureName, bool isFrontWall)
    {
        Transform rootT = null;
        if (LevelXmlGenerator.Instance.IsLevelTesting)
        {
            rootT = EdgeSegmentsRoot.transform;
        }
        else
        {
            rootT = isFrontWall ? EdgeSegmentsRoot.transform.Find("FrontWall") : EdgeSegmentsRoot.transform.Find("BackWall");
        }

        MeshUtility.CreateEdgeMesh(p0, new Vector2(0, 0), p1, new Vector2(0, 1), p2, new Vector2(1, 1), p3, new Vector2(1, 0),
            textureName, "proj_segment", "edge_segment", rootT, Origin);
    }

    /// <summary>
    /// DestroyImmediate removes the colliders at once, so the colliders that AssignEdgeCollider
    /// adds later in the same frame are the only ones GetComponents returns.
    /// </summary>
    private void DeleteEdgeColliders()
    {
        EdgeCollider2D[] cols = gameObject.GetComponents<EdgeCollider2D>();
        for (int i = cols.Length - 1; i >= 0; i--)
        {
            DestroyImmediate(cols[i]);
        }
    }

    /// <summary>
    /// Turns EdgeColVerticies into one EdgeCollider2D, or, with splitters, into consecutive pieces
    /// of which only the first starts enabled. Each later piece gets a pooled activator at its
    /// first point, holding the previous piece as ColliderToDeActivate and this piece as
    /// ColliderToActivate.
    /// </summary>
    private void AssignEdgeCollider()
    {
        List<List<Vector2>> colPosList = new List<List<Vector2>>();
        bool hasColSplitter = ColliderSplitterPosList.Count > 0;
        // EdgeCollider2D points are in local space, so the edge's world position is subtracted.
        // This changes EdgeColVerticies in place, so after this they stay local.
        // GetEdgeDirectionAt depends on that and adds the position back.
        for (int j = 0; j < EdgeColVerticies.Count; j++)
        {
            EdgeColVerticies[j] -= new Vector2(transform.position.x, transform.position.y);
        }
        if (hasColSplitter)
        {
            // For each splitter, the nearest collider vertex over the whole list becomes a cut,
            // and neighbouring pieces share the vertex at the cut. Example with 10 vertices and
            // one cut at 4: points 0 to 4 and points 4 to 9.
            int prevId = 0, newId = 0;
            for (int j = 0; j < ColliderSplitterPosList.Count; j++)
            {
                Vector2 v = new Vector2(ColliderSplitterPosList[j].x - transform.position.x, ColliderSplitterPosList[j].y - transform.position.y);
                float minLen = float.MaxValue;
                newId = -1;
                for (int k = 0; k < EdgeColVerticies.Count; k++)
                {
                    if ((v - EdgeColVerticies[k]).sqrMagnitude < minLen)
                    {
                        minLen = (v - EdgeColVerticies[k]).sqrMagnitude;
                        newId = k;
                    }
                }
                // A splitter nearest to vertex 0 makes no cut.
                if (newId > 0)
                {
                    colPosList.Add(EdgeColVerticies.GetRange(prevId, newId - prevId + 1));
                    prevId = newId;
                    newId = -1;
                }
            }
            colPosList.Add(EdgeColVerticies.GetRange(prevId, EdgeColVerticies.Count - prevId));

            EdgeCollider2D prevCol = null;
            for (int i = 0; i < colPosList.Count; i++)
            {
                List<Vector2> cPos = colPosList[i];

                Transform colActivatorT = null;
                if (i > 0)
                {
                    // add collider activator
                    float colActZOff = 10 + HelperData.TerrainEdgeLocalZ - i * 0.04f;
                    colActivatorT = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.EdgeColliderActivator).transform;
                    // cPos is in local space, so the level offset is added; the activator sits 1
                    // unit below the piece's first point.
                    colActivatorT.position = new Vector3(cPos[0].x, cPos[0].y) + LevelXmlGenerator.Instance.LevelPositionOffset + new Vector3(0, -1, colActZOff);
                    colActivatorT.GetComponent<EdgeColliderActivator>().ColliderToDeActivate = prevCol;
                }
                EdgeCollider2D col = gameObject.AddComponent<EdgeCollider2D>();
                col.points = cPos.ToArray();
                col.sharedMaterial = TerrainMaker.Instance.GrassMaterial;
                col.enabled = (i == 0);
                if(colActivatorT)
                    colActivatorT.GetComponent<EdgeColliderActivator>().ColliderToActivate = col;
                prevCol = col;
            }
        }
        else
        {
            EdgeCollider2D col = gameObject.AddComponent<EdgeCollider2D>();
            col.points = EdgeColVerticies.ToArray();
            col.sharedMaterial = TerrainMaker.Instance.GrassMaterial;
        }
    }

    /// <summary>
    /// Enables or disables every edge collider on this object at once, including every split piece.
    /// </summary>
    public void SetActive(bool isOn)
    {
        EdgeCollider2D[] cols = gameObject.GetComponents<EdgeCollider2D>();
        foreach(EdgeCollider2D col in cols)
        {
            col.enabled = isOn;
        }
    }
    #endregion

    #region Car terrain follow

    /// <summary>
    /// Returns the direction of the collider segment under world x, or Utils.InvalidValue when x is
    /// at or left of the first vertex or right of the last. Each segment covers x in (left, right];
    /// the whole list is scanned and the last matching segment wins.
    /// </summary>
    public float GetEdgeDirectionAt(float x)
    {
        float angle = Utils.InvalidValue;
        for(int i=0; i<EdgeColVerticies.Count - 1; i++)
        {
            if(x > EdgeColVerticies[i].x + transform.position.x)
            {
                if (x <= EdgeColVerticies[i+1].x + transform.position.x)
                {
                    angle = Utils.VectorToAngle(EdgeColVerticies[i + 1] - EdgeColVerticies[i]);
                }

            }
        }

        return angle;
    }
    #endregion
    #region XML

    /// <summary>
    /// Rebuilds node data from the current control points, including splitter components, and
    /// writes one edge element with control points, wall settings, traffic generators, coin node
    /// ids and the edge parameters. Control points are stored relative to org and divided by
    /// parallaxScale: x 120 with org.x 20 and scale 2 is saved as 50. Splitter positions are
    /// written as world positions.
    /// </summary>
    public XmlElement GetXml(XmlDocument doc, Vector2 org, float parallaxScale)
    {
        ProcessNodes(true);

        XmlElement edgeE = doc.CreateElement(EdgeTag);
        XmlElement points = (XmlElement)edgeE.AppendChild(doc.CreateElement(ControlPointsTag));
        points.SetAttribute(AttrCount, ("" + NodeInfoList.Count));
        if (ColliderSplitterPosList.Count > 0)
        {
            points.SetAttribute(ColliderSplitterType, Utils.Vector3ListToString(ColliderSplitterPosList, false));
        }
        List<Vector3> cpPosList = new List<Vector3>();
        foreach(NodeInfo n in NodeInfoList)
        {
            cpPosList.Add(new Vector3((n.X - org.x)/parallaxScale, (n.Y - org.y) /parallaxScale));
        }
        points.SetAttribute(AttrData, Utils.Vector3ListToString(cpPosList, true));

        XmlElement wSettingListE = (XmlElement)edgeE.AppendChild(doc.CreateElement(WallSettingsListTag));
        XmlElement tGenListE = (XmlElement)edgeE.AppendChild(doc.CreateElement(TrafficGenListTag));
        // Node info
        string coinStr = string.Empty;
        // Wall settings and traffic generators are stored by node index, so they depend on the
        // saved control point order.
        for (int i=0; i<NodeInfoList.Count; i++)
        {
            if (NodeInfoList[i].IsWallSettingOn)
            {
                XmlElement wSettingE = (XmlElement)wSettingListE.AppendChild(doc.CreateElement(WallSettingTag));
                wSettingE.SetAttribute(AttrId, i.ToString());
                wSettingE.SetAttribute(AttrType, NodeInfoList[i].WallType.ToString());
                wSettingE.SetAttribute(AttrTex, NodeInfoList[i].WallTextureName);
            }
            if (NodeInfoList[i].IsTrafficGenerator)
            {
                XmlElement tGenE = (XmlElement)tGenListE.AppendChild(doc.CreateElement(TrafficGenTag));
                tGenE.SetAttribute(AttrId, i.ToString());
                tGenE.SetAttribute(AttrIsDirLeft, NodeInfoList[i].IsTrafficDirLeft ? "1" : "0");

                // check target transform
                int targetId = -1;
                // The target is stored as the index of the node whose transform matches; it stays
                // -1 when the target is unset or is not one of this edge's nodes.
                for(int j=0; j<NodeInfoList.Count; j++)
                {
                    if (NodeInfoList[i].TrafficTargetT == NodeInfoList[j].NodeT)
                    {
                        targetId = j;
                        break;
                    }
                }
                
                tGenE.SetAttribute(AttrTargetId, targetId.ToString(CultureInfo.InvariantCulture));
            }
            if (NodeInfoList[i].IsCoinSettingOn)
            {
                // Indices are joined in ascending order, for example "2,5"; LoadFromXml relies on
                // that order.
                coinStr += (coinStr.Length == 0) ? i.ToString() : ","+i.ToString();
            }
        }
        if (!coinStr.Equals(string.Empty))
        {
            edgeE.SetAttribute(AttrCoinGenNodeIds, coinStr);
        }

        // LoadFromXml keeps only the texture names, so a loaded edge writes the names it read.
        edgeE.SetAttribute(AttrMainTexName, (MainTexture == null) ? TextureName : MainTexture.name);
        edgeE.SetAttribute(AttrCapTexName, (CapTexture == null) ? CapTextureName : CapTexture.name);
        edgeE.SetAttribute(AttrEdgeH, EdgeH.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrSmoothness, SmoothnessCheckAngle.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrEdgeZOffset, ZOffset.ToString(CultureInfo.InvariantCulture));

        edgeE.SetAttribute(AttrTopProjOffset, TopProjOffset.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrTopProjH, TopProjH.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrBottProjOffset, BottomProjOffset.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrBottProjH, BottomProjH.ToString(CultureInfo.InvariantCulture));

        edgeE.SetAttribute(AttrEdgeSurfaceHeightRatio, EdgeSurfaceHeightRatio.ToString(CultureInfo.InvariantCulture));
        edgeE.SetAttribute(AttrEdgeTexIncr, EdgeTexIncr.ToString(CultureInfo.InvariantCulture));
        // Flags are saved as "1" or "0", the form LoadFromXml compares against.
        edgeE.SetAttribute(AttrEdgeColliderOn, ColliderOn ? "1" : "0");
        edgeE.SetAttribute(AttrEdgeCapColliderOn, CapColliderOn ? "1" : "0");
        edgeE.SetAttribute(AttrEdgeType, Type.ToString());

        return edgeE;
    }

    /// <summary>
    /// Writes an edge_list element with one edge child per child of edgeRoot; every child needs a
    /// TerrainEdge component.
    /// </summary>
    public static XmlElement GetXml(XmlDocument doc, Transform edgeRoot, Vector2 org, float parallaxScale)
    {
        XmlElement edgeListE = doc.CreateElement(EdgeListTag);
        foreach (Transform t in edgeRoot)
        {
            edgeListE.AppendChild(t.GetComponent<TerrainEdge>().GetXml(doc, org, parallaxScale));
        }

        return edgeListE;
    }

    /// <summary>
    /// Rebuilds the control points from a saved edge element using pooled nodes and restores wall,
    /// traffic, splitter and coin data onto them. It then reads the parameters, sets z, computes
    /// all geometry data with GenerateData and picks the layer. Meshes are not built here;
    /// GenerateEdgeMeshes does that afterwards.
    /// </summary>
    public void LoadFromXml(XmlNode edgeNode, Vector3 origin, bool isActiveEdge, ref float minX, ref float maxX)
    {
        DeleteEdgeColliders();
        Transform cpAnchorT = transform.Find("Control points");

        XmlNode cpAnchorN = edgeNode.SelectSingleNode(ControlPointsTag);
        // minX and maxX are widened using local control-point x values. The static loader resets
        // them before the first edge and adds the level offset once, after the last edge.
        List<Vector2> cpPosList = Utils.Vector2ListfromString(cpAnchorN.Attributes[AttrData].Value, 0f, 0f);
        foreach (Vector2 v in cpPosList)
        {
            if (v.x < minX)
                minX = v.x;
            if (v.x > maxX)
                maxX = v.x;
        }

        XmlAttribute colSplitterAttr = cpAnchorN.Attributes[ColliderSplitterType];
        if (colSplitterAttr != null)
        {
            ColliderSplitterPosList = Utils.Vector3ListfromString(colSplitterAttr.Value);
        }
        else
            ColliderSplitterPosList.Clear();

        XmlNode wSettingListN = edgeNode.SelectSingleNode(WallSettingsListTag);
        List<int> wIdList = new List<int>();
        List<string> wDataStrList = new List<string>();
        // Each ws element holds a node index plus a type and a texture, joined with the separator
        // so both travel together.
        foreach (XmlNode wSettingN in wSettingListN)
        {
            wIdList.Add(int.Parse(wSettingN.Attributes[AttrId].Value));
            wDataStrList.Add(wSettingN.Attributes[AttrType].Value + AttrSeperator + wSettingN.Attributes[AttrTex].Value);
        }
        List<int> tGenIdList = new List<int>();
        List<int> tGenTargetIdList = new List<int>();
        List<bool> tGenIsDirLeftList = new List<bool>();
        XmlNode tGenListN = edgeNode.SelectSingleNode(TrafficGenListTag);
        foreach(XmlNode tGenN in tGenListN)
        {
            tGenIdList.Add(int.Parse(tGenN.Attributes[AttrId].Value));
            tGenTargetIdList.Add(int.Parse(tGenN.Attributes[AttrTargetId].Value, CultureInfo.InvariantCulture));
            tGenIsDirLeftList.Add(string.Equals("1", tGenN.Attributes[AttrIsDirLeft].Value));
        }
        TrafficGeneratorList.Clear();

        // Coin obt gen nodes
        XmlAttribute coinAttr = edgeNode.Attributes[AttrCoinGenNodeIds];
        List<int> coinGenNodeIds = new List<int>();
        if (coinAttr != null)
        {
            coinGenNodeIds = new List<int>(Utils.IntListfromString(coinAttr.Value));
        }

        // nodeI counts the loaded nodes, matching the indices GetXml saved.
        int nodeI = 0;
        // the loaded nodes by their index; Control points may hold other children too
        List<Transform> nodeTList = new List<Transform>();
        foreach (Vector2 v in cpPosList)
        {
            GameObject nodeG = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Terrain_CP);
            nodeG.transform.parent = cpAnchorT;
            nodeTList.Add(nodeG.transform);

            // A pooled node may still carry components from its last use. DestroyImmediate removes
            // them at once, so GetComponent and AddComponent later in the same frame do not see
            // the old ones.
            WallSetting wallS = nodeG.GetComponent<WallSetting>();
            if (wallS != null)
                DestroyImmediate(wallS);

            TrafficGenerator tGenS = nodeG.GetComponent<TrafficGenerator>();
            if (tGenS != null)
                DestroyImmediate(tGenS);

            ColliderSplitter splitterS = nodeG.GetComponent<ColliderSplitter>();
            if (splitterS != null)
                DestroyImmediate(splitterS);

            // Saved positions go in as local positions with z 0.
            nodeG.transform.localPosition = new Vector3(v.x, v.y, 0);
            
            // Only the front of coinGenNodeIds is compared, so the ids must be ascending, as
            // GetXml writes them. World x is stored because GenerateCoinsOnEdge compares it with
            // sampled world positions.
            if(coinGenNodeIds.Count>0)
            {
                if(nodeI == coinGenNodeIds[0])
                {
                    CoinGenNodeXPosList.Add(nodeG.transform.position.x);
                    coinGenNodeIds.RemoveAt(0);
                }
            }

            for (int i = 0; i < wIdList.Count; i++)
            {
                if (nodeI == wIdList[i])
                {
                    // Splits "type,tex" back into its two parts; Tex is cleared so that
                    // ProcessNodes falls back to TexName.
                    List<string> wSettingList = Utils.StringToStringList(wDataStrList[i]);
                    wallS = nodeG.AddComponent<WallSetting>();
                    wallS.WallType = (WallSetting.Type)Enum.Parse(typeof(WallSetting.Type), wSettingList[0]);
                    wallS.TexName = wSettingList[1];
                    wallS.Tex = null;
                }
            }

            for (int i = 0; i < tGenIdList.Count; i++)
            {
                if (nodeI == tGenIdList[i])
                {
                    tGenS = nodeG.AddComponent<TrafficGenerator>();
                    tGenS.IsLeft = tGenIsDirLeftList[i];
                    TrafficGeneratorList.Add(tGenS);
                }
            }
            nodeI++;
        }

        // A splitter is saved at the position of a control point with a ColliderSplitter, so the
        // nearest control point gets one again and saving the edge again keeps the splitter.
        foreach (Vector3 splitterPos in ColliderSplitterPosList)
        {
            Transform nearestT = null;
            foreach (Transform t in nodeTList)
            {
                if (nearestT == null || (t.position - splitterPos).sqrMagnitude < (nearestT.position - splitterPos).sqrMagnitude)
                    nearestT = t;
            }
            if (nearestT.GetComponent<ColliderSplitter>() == null)
                nearestT.gameObject.AddComponent<ColliderSplitter>();
        }

        // Assign the target now
        if(tGenTargetIdList.Count>0)
        for(int i=0; i<nodeTList.Count; i++)
        {
            TrafficGenerator tG = nodeTList[i].GetComponent<TrafficGenerator>();
            if (tG != null)
            {
                // find the corresponding index
                int tGensId = tGenIdList.IndexOf(i);
                int targetCPId = tGenTargetIdList[tGensId];
                if(targetCPId >= 0)
                    tG.TargetT = nodeTList[targetCPId];
            }
        }

        // Update now
        Origin = origin;
        IsActiveEdge = isActiveEdge;
        TextureName = edgeNode.Attributes[AttrMainTexName].Value;
        CapTextureName = edgeNode.Attributes[AttrCapTexName].Value;
        EdgeH = float.Parse(edgeNode.Attributes[AttrEdgeH].Value, CultureInfo.InvariantCulture);
        SmoothnessCheckAngle = float.Parse(edgeNode.Attributes[AttrSmoothness].Value, CultureInfo.InvariantCulture);
        ZOffset = float.Parse(edgeNode.Attributes[AttrEdgeZOffset].Value, CultureInfo.InvariantCulture);

        TopProjOffset = float.Parse(edgeNode.Attributes[AttrTopProjOffset].Value, CultureInfo.InvariantCulture);
        TopProjH = float.Parse(edgeNode.Attributes[AttrTopProjH].Value, CultureInfo.InvariantCulture);
        BottomProjOffset = float.Parse(edgeNode.Attributes[AttrBottProjOffset].Value, CultureInfo.InvariantCulture);
        BottomProjH = float.Parse(edgeNode.Attributes[AttrBottProjH].Value, CultureInfo.InvariantCulture);

        EdgeTexIncr = float.Parse(edgeNode.Attributes[AttrEdgeTexIncr].Value, CultureInfo.InvariantCulture);
        // An inactive edge never gets colliders, whatever the saved flag says.
        ColliderOn = isActiveEdge && (edgeNode.Attributes[AttrEdgeColliderOn].Value == "1");
        CapColliderOn = (edgeNode.Attributes[AttrEdgeCapColliderOn].Value == "1");

        // Optional attribute; when it is missing, the current value stays.
        XmlAttribute surfaceRatioAttr = edgeNode.Attributes[AttrEdgeSurfaceHeightRatio];
        if (surfaceRatioAttr != null)
            EdgeSurfaceHeightRatio = float.Parse(surfaceRatioAttr.Value, CultureInfo.InvariantCulture);

        // Assign z value now
        transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, ZOffset);

        // Runs ProcessNodes on the nodes just created, so their WallSetting and TrafficGenerator
        // components feed the wall ranges and node data; coin positions come from
        // CoinGenNodeXPosList, filled above.
        GenerateData();

        // Edges without a type attribute fall back to the active or inactive layer below.
        XmlAttribute typeAttr = edgeNode.Attributes[AttrEdgeType];
        string layerName = string.Empty;
        if(typeAttr != null)
        {
            Type = (EdgeType)Enum.Parse(typeof(EdgeType), typeAttr.Value);
            switch(Type)
            {
                case EdgeType.Road:
                    layerName = "ActiveTerrain";
                    break;
                case EdgeType.RidableEdge:
                    layerName = "RidableTerrain";
                    break;
                case EdgeType.NonRidableEdge:
                    layerName = "NonRidableTerrain";
                    break;
            }
        }
        
        if (!layerName.Equals(string.Empty))
        {
            gameObject.layer = LayerMask.NameToLayer(layerName);
        }
        else
        {
            gameObject.layer = LayerMask.NameToLayer(isActiveEdge ? "ActiveTerrain" : "InactiveTerrain");
        }
        
    }

    /// <summary>
    /// Loads every edge element under edgeRootNode onto a pooled edge placed at origin under
    /// edgeRoot, then sets the sorting layer of the mesh groups under "Meshes". minX and maxX are
    /// reset first and shifted by the level offset only after all edges are loaded. Both branches
    /// run the same steps and pass their own isActiveEdge down.
    /// </summary>
    public static void LoadFromXml(XmlNode edgeRootNode, Transform edgeRoot, Vector3 origin, bool isActiveEdge, string sortingLayerName, ref float minX, ref float maxX)
    {
        minX = float.MaxValue;
        maxX = float.MinValue;
        if (isActiveEdge)
        {
            foreach (XmlNode edgeN in edgeRootNode)
            {
                TerrainEdge edge = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Edge).GetComponent<TerrainEdge>();
                edge.transform.parent = edgeRoot;
                edge.transform.position = origin;
                edge.transform.localScale = Vector3.one;
                edge.LoadFromXml(edgeN, origin, isActiveEdge, ref minX, ref maxX);

                Transform meshRoot = edge.transform.Find("Meshes");
                meshRoot.Find("Road_0").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                meshRoot.Find("BackWall").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                meshRoot.Find("FrontWall").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                // Road_1 and up exist only after AssignZValueOfMeshes has added them; with 5
                // children, i runs from 1 to 2.
                if (meshRoot.childCount > 3)
                {
                    for(int i=1; i<(meshRoot.childCount - 2); i++)
                    {
                        meshRoot.Find("Road_"+i).GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                    }
                }
            }
        }
        else
        {
            // InActive edge
            foreach(XmlNode eNode in edgeRootNode)
            {
                TerrainEdge edge = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Edge).GetComponent<TerrainEdge>();
                edge.transform.parent = edgeRoot;
                edge.transform.position = origin;
                edge.transform.localScale = Vector3.one;
                edge.LoadFromXml(eNode, origin, isActiveEdge, ref minX, ref maxX);

                Transform meshRoot = edge.transform.Find("Meshes");
                meshRoot.Find("Road_0").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                meshRoot.Find("BackWall").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                meshRoot.Find("FrontWall").GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                if (meshRoot.childCount > 3)
                {
                    for (int i = 1; i < (meshRoot.childCount - 2); i++)
                    {
                        meshRoot.Find("Road_" + i).GetComponent<SortingGroup>().sortingLayerName = sortingLayerName;
                    }
                }
            }
        }
        minX += LevelXmlGenerator.Instance.LevelPositionOffset.x;
        maxX += LevelXmlGenerator.Instance.LevelPositionOffset.x;
    }
    #endregion

    /// <summary>
    /// Per-node snapshot of a control point: its position, the transform used to match traffic
    /// targets, and the wall, traffic and coin flags.
    /// </summary>
    private class NodeInfo
    {
        public float X;
        public float Y;

        public Transform NodeT;

        public bool IsWallSettingOn;
        public WallSetting.Type WallType;
        public string WallTextureName;

        public bool IsTrafficGenerator;
        public bool IsTrafficDirLeft;
        public Transform TrafficTargetT;

        public bool IsCoinSettingOn;
        public NodeInfo() { }
        public NodeInfo (float x, float y, Transform nodeT)
        {
            X = x;
            Y = y;
            NodeT = nodeT;

            IsWallSettingOn = false;
            IsTrafficGenerator = false;
            IsCoinSettingOn = false;
        }

        public NodeInfo(float x, float y, WallSetting.Type wType, string wallTex, Transform nodeT)
        {
            X = x;
            Y = y;
            NodeT = nodeT;

            IsWallSettingOn = true;
            IsTrafficGenerator = false;
            IsCoinSettingOn = false;
            WallType = wType;
            WallTextureName = wallTex;
        }

        public Vector2 Vector
        {
            get { return new Vector2(X, Y); }
            set 
            {
                X = value.x;
                Y = value.y;
            }
        }

        public void SetTrafficGenData(bool isTrafficDirLeft, Transform tarT)
        {
            IsTrafficGenerator = true;
            IsTrafficDirLeft = isTrafficDirLeft;
            TrafficTargetT = tarT;
        }

        public void TurnCoinSettingOn()
        {
            IsCoinSettingOn = true;
        }
    }

    /// <summary>
    /// Unit normals at one sampled point. Up and Down start as the normals of the segment ending at
    /// this point and are then replaced by the averaged normal, while NextUp and NextDown hold the
    /// following segment's normals.
    /// </summary>
    private class PerpVecData
    {
        public Vector2 Up, Down;
        public Vector2 NextUp, NextDown;

        public PerpVecData() { }
        public PerpVecData(Vector2 up, Vector2 down)
        {
            Up = up.normalized;
            Down = down.normalized;
        }

        public void SetPerpPos(Vector2 up, Vector2 down)
        {
            Up = up.normalized;
            Down = down.normalized;
        }

        public void SetNextPerpPos(Vector2 nextUp, Vector2 nextDown)
        {
            NextUp = nextUp.normalized;
            NextDown = nextDown.normalized;
        }
    }

    /// <summary>
    /// One quad of the edge with its corners and UVs; ZId selects the Road_N group it goes into.
    /// </summary>
    private class EdgeMeshData
    {
        public Vector2 P0;
        public Vector2 P1;
        public Vector2 P2;
        public Vector2 P3;

        public Vector2 UV0;
        public Vector2 UV1;
        public Vector2 UV2;
        public Vector2 UV3;

        public int ZId;
        public EdgeMeshData() { }
        public EdgeMeshData(Vector2 p0, Vector2 uv0, Vector2 p1, Vector2 uv1, Vector2 p2, Vector2 uv2, Vector2 p3, Vector2 uv3)
        {
            P0 = p0;
            UV0 = uv0;
            P1 = p1;
            UV1 = uv1;
            P2 = p2;
            UV2 = uv2;
            P3 = p3;
            UV3 = uv3;
        }
    }

    /// <summary>
    /// One wall range in x with its strip texture and its left and right cap textures; an XE of
    /// float.MinValue marks a range that is not yet closed.
    /// </summary>
    public class WallData
    {
        public float XS;
        public float XE;
        public string TexName;
        public string LCapTexName;
        public string RCapTexName;

        public WallData() { }
        public WallData(float xs, float xe, string texName, string lCapTexName, string rCapTexName)
        {
            this.XS = xs;
            this.XE = xe;
            this.TexName = texName;
            this.LCapTexName = lCapTexName;
            this.RCapTexName = rCapTexName;
        }
    }

    /// <summary>
    /// Picks the layer in LoadFromXml and, for Road, sends the quads to the Road_N groups instead
    /// of BackWall.
    /// </summary>
    public enum EdgeType { Road, RidableEdge, NonRidableEdge }
}
