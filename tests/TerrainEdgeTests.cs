/*
 * Tests how terrain edges are loaded from level XML, given meshes, colliders and traffic, saved
 * back to XML, and returned to the object pools. Each test builds a fresh Scene, loads the
 * "edge_list" of the shared LevelXml or an edited copy, and checks the resulting transforms. Tests
 * that need time to pass call RunFrames. The order of children under EdgeRoot follows the order of
 * edge nodes in the XML, so the tests index edges[0] as the split road and edges[1] as the ridable
 * edge.
 */
using System;
using System.Linq;
using static Helpers;
using System.Xml;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class TerrainEdgeTests
{
    /// <summary>
    /// Returns null when the renderer's material has no main texture, so callers can count caps
    /// that carry no texture.
    /// </summary>
    private static string TextureOf(Transform segment)
    {
        Texture tex = segment.GetComponent<MeshRenderer>().material.mainTexture;
        return tex == null ? null : tex.name;
    }

    /// <summary>
    /// Runs the loader in active mode with the scene's offset, writes the loaded x bounds into
    /// scene.MinX and scene.MaxX by ref, and returns EdgeRoot's children in load order.
    /// </summary>
    private static Transform[] LoadEdges(Scene scene, XmlNode edgeList)
    {
        TerrainEdge.LoadFromXml(edgeList, scene.EdgeRoot, scene.Level.LevelPositionOffset, true, Scene.SortingLayer, ref scene.MinX, ref scene.MaxX);
        return Children(scene.EdgeRoot);
    }

    [Fact]
    public void LoadFromXmlMakesAPooledEdgeOfEachEdgeNode()
    {
        using CommaCulture culture = new CommaCulture();
        Scene scene = Scene.Build();
        // Every loaded position is shifted right by 5 units, which the x values below include.
        scene.Level.LevelPositionOffset = new Vector3(5, 0, 0);
        Transform[] edges = LoadEdges(scene, LevelXml().SelectSingleNode("edge_list"));

        Assert.Equal(2, edges.Length);
        Transform road = edges[0], ridable = edges[1];
        Transform cps = road.Find("Control points");
        Assert.Equal(6, cps.childCount);
        Assert.Equal(new Vector3(45, 3, 0), cps.GetChild(2).position);
        Assert.Equal(WallSetting.Type.Top, cps.GetChild(1).GetComponent<WallSetting>().WallType);
        Assert.Equal("rock_wall", cps.GetChild(3).GetComponent<WallSetting>().TexName);
        TrafficGenerator traffic = cps.GetChild(5).GetComponent<TrafficGenerator>();
        Assert.True(traffic.IsLeft);
        Assert.Same(cps.GetChild(4), traffic.TargetT);
        // MinX is the 5 unit offset itself, so the loaded edges start at local x 0.
        Assert.Equal(5f, scene.MinX);
        Assert.Equal(160f, scene.MaxX);

        // split at col_splitter: the first part enabled, an activator at the join
        EdgeCollider2D[] parts = road.GetComponents<EdgeCollider2D>();
        Assert.Equal(2, parts.Length);
        Assert.True(parts[0].enabled);
        Assert.False(parts[1].enabled);
        // Collider points are local to the edge. The second part starts where the first part ends,
        // so the terrain has no gap at the split.
        Vector2 join = parts[1].points[0];
        Assert.Equal(parts[0].points[parts[0].points.Length - 1], join);
        EdgeColliderActivator activator = Assert.Single(UnityEngine.Object.FindObjectsOfType<EdgeColliderActivator>());
        Assert.Same(parts[1], activator.ColliderToActivate);
        Assert.Same(parts[0], activator.ColliderToDeActivate);
        // The activator sits in world space, so its x is the local join x plus the 5 unit level
        // offset.
        Assert.Equal(join.x + 5, activator.transform.position.x, 3);
        Assert.Single(ridable.GetComponents<EdgeCollider2D>());
        // The ridable edge is moved half a unit back in z, behind the road.
        Assert.Equal(0.5f, ridable.localPosition.z);

        SortingGroup road1 = road.Find("Meshes").Find("Road_1").GetComponent<SortingGroup>();
        Assert.Equal(4, road1.sortingOrder);
        Assert.Equal(Scene.SortingLayer, road1.sortingLayerName);
        Assert.Equal(LayerMask.NameToLayer("ActiveTerrain"), road.gameObject.layer);
        Assert.Equal(LayerMask.NameToLayer("RidableTerrain"), ridable.gameObject.layer);

        // coin_gen_ids 1,3: a curve coin group between those nodes
        Transform curve = Assert.Single(Children(scene.CoinRoot));
        // Both ends of the coin group lie inside the world x range spanned by nodes 1 and 3.
        Assert.InRange(curve.Find("min").position.x, 25f, 65f);
        Assert.InRange(curve.Find("max").position.x, 25f, 65f);
    }

    [Fact]
    public void LoadWithoutEdgeTypeTakesTheLayerOfActiveOrInactiveEdges()
    {
        Scene scene = Scene.Build();
        XmlNode edgeList = LevelXml().SelectSingleNode("edge_list");
        ((XmlElement)edgeList.ChildNodes[1]).RemoveAttribute("edge_type");
        float minX = 0, maxX = 0;
        // Passing false loads both edges as inactive. The edge that lost its type gets
        // InactiveTerrain, while the first edge keeps the layer named by its own edge_type.
        TerrainEdge.LoadFromXml(edgeList, scene.EdgeRoot, Vector3.zero, false, Scene.SortingLayer, ref minX, ref maxX);

        Transform[] edges = Children(scene.EdgeRoot);
        Assert.Equal(LayerMask.NameToLayer("InactiveTerrain"), edges[1].gameObject.layer);
        Assert.Equal(LayerMask.NameToLayer("ActiveTerrain"), edges[0].gameObject.layer);
        // an inactive edge has no collider
        Assert.Empty(edges[0].GetComponents<EdgeCollider2D>());
    }

    [Fact]
    public void GenerateEdgeMeshesBuildsTexturedQuadsCapsAndWallsThenStartsTraffic()
    {
        Scene scene = Scene.Build();
        Transform[] edges = LoadEdges(scene, LevelXml().SelectSingleNode("edge_list"));
        TerrainEdge road = edges[0].GetComponent<TerrainEdge>();
        // The assertions run right after StartCoroutine, so with split false the whole mesh is
        // built before the coroutine first yields.
        scene.Level.StartCoroutine(road.GenerateEdgeMeshes(false));

        Transform meshes = edges[0].Find("Meshes");
        Transform[] road0 = Children(meshes.Find("Road_0")), road1 = Children(meshes.Find("Road_1"));
        Assert.Equal("edge_segment_cap", road0[0].name);
        // The start cap is the first child of Road_0 and the end cap is the last child of Road_1,
        // with the quads between them.
        Assert.Equal("road_cap", TextureOf(road0[0]));
        Assert.Equal("edge_segment_cap", road1[road1.Length - 1].name);
        Transform quad = road0[1];
        Assert.Equal("edge_segment", quad.name);
        Assert.Equal("edge_segment", quad.tag);
        Assert.Equal("road", TextureOf(quad));
        Mesh mesh = quad.GetComponent<MeshFilter>().mesh;
        Assert.Equal(4, mesh.vertices.Length);
        // Two triangles share vertices 0 and 2 to make one quad.
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);
        Assert.Equal(new Vector2(0, 1), mesh.uv[1]);
        // the quad starts at the first control point, EdgeH (3) either side
        Assert.Equal(0f, mesh.vertices[0].x, 1);
        Assert.Equal(-3f, mesh.vertices[0].y, 1);
        Assert.Equal(3f, mesh.vertices[1].y, 1);

        // a Top wall from x 20 to 60: projections under BackWall, caps with no texture
        Transform[] back = Children(meshes.Find("BackWall"));
        // With the Top wall from the fixture, BackWall holds four meshes: two textured projections
        // and two caps without a texture.
        Assert.Equal(2, back.Count(t => TextureOf(t) == "rock_wall"));
        Assert.Equal(2, back.Count(t => TextureOf(t) == null));
        Assert.All(back, t => Assert.InRange(t.GetComponent<MeshFilter>().mesh.vertices[0].x, 20f, 65f));
        Assert.Empty(Children(meshes.Find("FrontWall")));

        // a ridable edge's quads go under BackWall
        scene.Level.StartCoroutine(edges[1].GetComponent<TerrainEdge>().GenerateEdgeMeshes(false));
        // The ridable edge puts its quads under BackWall, not under the Road groups.
        Assert.Equal(3, edges[1].Find("Meshes").Find("BackWall").childCount);

        // the traffic generator sent its first vehicle
        Assert.Single(Children(edges[0]), t => t.tag == "DecorVehicle");
    }

    [Theory]
    [InlineData("Bottom", 0, 4)]
    // both walls end on the same quad: one end cap, under FrontWall
    [InlineData("Both", 3, 4)]
    public void WallTypesPutProjectionsUnderTheirWalls(string wallType, int backWall, int frontWall)
    {
        Scene scene = Scene.Build();
        XmlNode edgeList = LevelXml().SelectSingleNode("edge_list");
        // Every wall setting in the fixture gets the same type before loading, so the counts
        // depend only on wallType.
        foreach (XmlElement ws in edgeList.SelectNodes("edge/wall_settings_list/ws"))
            ws.SetAttribute("type", wallType);
        Transform edge = LoadEdges(scene, edgeList)[0];
        scene.Level.StartCoroutine(edge.GetComponent<TerrainEdge>().GenerateEdgeMeshes(false));

        // Bottom puts all four meshes under FrontWall. Both keeps the four under FrontWall and
        // adds three under BackWall, because the one shared end cap goes to FrontWall.
        Assert.Equal(backWall, edge.Find("Meshes").Find("BackWall").childCount);
        Assert.Equal(frontWall, edge.Find("Meshes").Find("FrontWall").childCount);
    }

    [Fact]
    public void SplitLoopBuildsOneQuadAFrameUnderTheRootWhileLevelTesting()
    {
        Scene scene = Scene.Build();
        // Level testing, together with split true, changes where and how fast the quads are built.
        scene.Level.IsLevelTesting = true;
        Transform edge = LoadEdges(scene, LevelXml().SelectSingleNode("edge_list"))[0];
        Transform meshes = edge.Find("Meshes");
        scene.Level.StartCoroutine(edge.GetComponent<TerrainEdge>().GenerateEdgeMeshes(true));

        // In this mode the quads sit directly under Meshes, so only direct children are counted.
        Func<int> quads = () => Children(meshes).Count(t => t.name == "edge_segment");

        // the start cap and the first quad, then one quad a frame
        Assert.Equal(1, quads());
        // No frame has run yet and one quad already exists, so the loop builds a quad before its
        // first yield.
        RunFrames(1);
        Assert.Equal(2, quads());
        // Traffic does not start until every quad is built.
        Assert.DoesNotContain(Children(edge), t => t.tag == "DecorVehicle");

        RunFrames(10);
        // After enough frames the loop stops at five quads, with the start and end caps beside
        // them. Road_0 and BackWall stay empty.
        Assert.Equal(5, quads());
        Assert.Equal(2, Children(meshes).Count(t => t.name == "edge_segment_cap"));
        Assert.Empty(Children(meshes.Find("Road_0")));
        Assert.Empty(Children(meshes.Find("BackWall")));
        Assert.Single(Children(edge), t => t.tag == "DecorVehicle");
    }

    [Fact]
    public void GetXmlSavesAnAuthoredEdgeThatLoadsBackToTheSamePoints()
    {
        using CommaCulture culture = new CommaCulture();
        Scene scene = Scene.Build();
        Transform authored = new GameObject("Authored edges").transform;
        // The edge is taken from the pool and placed under a separate root, so GetXml reads it
        // like a hand-placed edge.
        GameObject edgeG = scene.Pools.FindInActiveObjectOfType(ObjectPool.PoolType.Edge);
        edgeG.transform.parent = authored;
        TerrainEdge edge = edgeG.GetComponent<TerrainEdge>();
        edge.MainTexture = new Texture2D(1, 1) { name = "road" };
        edge.CapTexture = new Texture2D(1, 1) { name = "road_cap" };
        Vector2[] points = { new Vector2(100, 10), new Vector2(120, 10), new Vector2(140, 14), new Vector2(160, 14), new Vector2(180, 10) };
        GameObject[] cps = points.Select(p =>
        {
            GameObject cp = new GameObject("cp") { tag = "edge_cp" };
            // Each control point is placed in world space under the pooled edge's "Control points"
            // child.
            cp.transform.parent = edgeG.transform.Find("Control points");
            cp.transform.position = p;
            return cp;
        }).ToArray();
        WallSetting wall = cps[1].AddComponent<WallSetting>();
        wall.WallType = WallSetting.Type.Both;
        wall.Tex = new Texture2D(1, 1) { name = "rock_wall" };
        cps[3].AddComponent<WallSetting>().TexName = "rock_wall";
        TrafficGenerator traffic = cps[4].AddComponent<TrafficGenerator>();
        traffic.IsLeft = true;
        traffic.TargetT = cps[3].transform;
        cps[1].AddComponent<CoinSetting>();
        cps[3].AddComponent<CoinSetting>();
        cps[2].AddComponent<ColliderSplitter>();

        XmlDocument doc = new XmlDocument();
        // Each point has the origin (100,10) subtracted and is divided by 2. For example (140,14)
        // becomes (40,4) and then (20,2), which gives the data string below.
        XmlElement scaled = TerrainEdge.GetXml(doc, authored, new Vector2(100, 10), 2f);
        Assert.Equal("0,0,10,0,20,2,30,2,40,0", scaled.SelectSingleNode("edge/control_points").Attributes["data"].Value);

        XmlElement saved = TerrainEdge.GetXml(doc, authored, new Vector2(100, 10), 1f);
        XmlElement edgeE = (XmlElement)saved.SelectSingleNode("edge");
        Assert.Equal("1,3", edgeE.GetAttribute("coin_gen_ids"));
        // The splitter is written as its absolute position, while the control point data is
        // relative to the origin.
        Assert.Equal("140,14,0", edgeE.SelectSingleNode("control_points").Attributes["col_splitter"].Value);
        Assert.Equal("road_cap", edgeE.GetAttribute("cap_tex"));
        // The value is written with a period even while CommaCulture is in effect.
        Assert.Equal("0.1", edgeE.GetAttribute("edge_surface_height_ratio"));

        // Loading with the same offset as the save origin brings the relative points back to their
        // authored world positions.
        scene.Level.LevelPositionOffset = new Vector3(100, 10, 0);
        Transform loaded = LoadEdges(scene, saved)[0];
        Transform[] loadedCps = Children(loaded.Find("Control points"));
        Assert.Equal(points, loadedCps.Select(t => (Vector2)t.position));
        Assert.Equal(WallSetting.Type.Both, loadedCps[1].GetComponent<WallSetting>().WallType);
        Assert.Equal("rock_wall", loadedCps[1].GetComponent<WallSetting>().TexName);
        // The second wall setting was given only a texture name, and it loads as Top.
        Assert.Equal(WallSetting.Type.Top, loadedCps[3].GetComponent<WallSetting>().WallType);
        // The traffic target is kept as a control point reference and resolved back to the loaded
        // transform.
        Assert.Same(loadedCps[3], loadedCps[4].GetComponent<TrafficGenerator>().TargetT);
        Assert.Equal(2, loaded.GetComponents<EdgeCollider2D>().Length);
        // a loaded edge holds only its texture names, and saves them and its splitter
        XmlElement resaved = (XmlElement)TerrainEdge.GetXml(doc, scene.EdgeRoot, Vector2.zero, 1f).FirstChild;
        Assert.Equal("road_cap", resaved.GetAttribute("cap_tex"));
        Assert.Equal("140,14,0", resaved.SelectSingleNode("control_points").Attributes["col_splitter"].Value);
        // the coin run between nodes 1 and 3
        Assert.InRange(Children(scene.CoinRoot)[0].Find("min").position.x, 120f, 160f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CleanReturnsEverythingToThePoolsAndAReusedEdgeDropsOldSplitters(bool isLevelTesting)
    {
        Scene scene = Scene.Build();
        scene.Level.IsLevelTesting = isLevelTesting;
        XmlElement level = LevelXml();
        scene.Load(level);
        // Enough frames pass for the meshes and traffic to be built, so Clean has vehicles,
        // segments and control points to return.
        RunFrames(160);
        Transform road = scene.EdgeRoot.GetChild(0);
        Transform vehicle = Children(road).First(t => t.tag == "DecorVehicle");
        Transform meshes = road.Find("Meshes");
        Transform segment = Children(meshes).Concat(Children(meshes.Find("Road_1"))).First(t => t.tag == "edge_segment");
        Transform cp = road.Find("Control points").GetChild(0);

        foreach (Transform edgeT in Children(scene.EdgeRoot))
            edgeT.GetComponent<TerrainEdge>().Clean();
        RunFrames(1);

        Assert.Equal(0, scene.EdgeRoot.childCount);
        foreach (Transform t in new[] { road, vehicle, segment, cp })
        {
            Assert.Same(scene.Pools.transform, t.parent);
            Assert.False(t.gameObject.activeSelf);
        }
        Assert.DoesNotContain(Children(road), t => t.tag == "DecorVehicle");
        // A cleaned edge keeps only these three groups under Meshes. Road_1 is gone, so a reused
        // edge starts without the split's extra group.
        Assert.Equal(new[] { "Road_0", "BackWall", "FrontWall" }, Children(road.Find("Meshes")).Select(t => t.name));

        // the pooled edges come back, the split one now with the edge that has no splitter
        XmlNode edgeList = level.SelectSingleNode("edge_list");
        // Moving the split edge's node to the end makes the first pooled edge, the one that was
        // split, load the edge without a splitter.
        edgeList.AppendChild(edgeList.FirstChild);
        Transform[] edges = LoadEdges(scene, edgeList);
        // The pool hands back the same transform, and it now has one collider, so the old second
        // part was dropped.
        Assert.Same(road, edges[0]);
        Assert.Single(edges[0].GetComponents<EdgeCollider2D>());
        Assert.Equal(2, edges[1].GetComponents<EdgeCollider2D>().Length);
        Assert.Equal(4, edges[0].Find("Control points").childCount);
    }

    [Fact]
    public void CollidersSwitchOnAndOffAndActivatorsSwapPartsAfterASecond()
    {
        Scene scene = Scene.Build();
        TerrainEdge road = LoadEdges(scene, LevelXml().SelectSingleNode("edge_list"))[0].GetComponent<TerrainEdge>();
        EdgeCollider2D[] parts = road.GetComponents<EdgeCollider2D>();
        // SetActive switches every collider part of the edge together.
        road.SetActive(true);
        Assert.All(parts, c => Assert.True(c.enabled));
        road.SetActive(false);
        Assert.All(parts, c => Assert.False(c.enabled));

        parts[0].enabled = true;
        EdgeColliderActivator activator = UnityEngine.Object.FindObjectsOfType<EdgeColliderActivator>()[0];
        // Activating enables the target part at once. The part to switch off stays on for a while.
        activator.StartCoroutine(activator.ActivateEdge(true));
        Assert.True(parts[1].enabled);
        Assert.True(parts[0].enabled);
        // The deactivated part is still on after 49 frames and off after 51, so the delayed
        // switch-off happens between those two frames.
        RunFrames(49);
        Assert.True(parts[0].enabled);
        RunFrames(2);
        Assert.False(parts[0].enabled);

        // With false the roles swap: the first part is turned back on at once, and the second goes
        // off after the same delay.
        activator.StartCoroutine(activator.ActivateEdge(false));
        Assert.True(parts[0].enabled);
        RunFrames(51);
        Assert.False(parts[1].enabled);

        // only the first z after each enable is kept
        activator.SetEnterZ(3, false);
        activator.SetEnterZ(5, false);
        activator.SetEnterZ(7, true);
        Assert.Equal(3, activator.EnterZSortId);
        Assert.Equal(7, activator.EnterGhostZSortId);
        // Disabling and re-enabling the activator clears the stored z, so the next call is
        // accepted again.
        activator.gameObject.SetActive(false);
        activator.gameObject.SetActive(true);
        activator.SetEnterZ(5, false);
        Assert.Equal(5, activator.EnterZSortId);
    }

    [Fact]
    public void GetEdgeDirectionAtGivesTheSlopeUnderXOrInvalidOffTheEdge()
    {
        Scene scene = Scene.Build();
        // With an offset of 10 the road starts at world x 10, so x 5 falls before it and reads as
        // invalid.
        scene.Level.LevelPositionOffset = new Vector3(10, 0, 0);
        XmlNode edgeList = LevelXml().SelectSingleNode("edge_list");
        // without cap colliders the second edge's collider still reaches its last control point
        ((XmlElement)edgeList.LastChild).SetAttribute("cap_collider_on", "0");
        Transform[] edges = LoadEdges(scene, edgeList);
        TerrainEdge road = edges[0].GetComponent<TerrainEdge>();

        // the split edge at x 10: flat, up, flat, down
        Assert.Equal(0f, road.GetEdgeDirectionAt(15), 0);
        Assert.InRange(road.GetEdgeDirectionAt(45), 5f, 10f);
        Assert.InRange(road.GetEdgeDirectionAt(85), -10f, -5f);
        Assert.Equal(Utils.InvalidValue, road.GetEdgeDirectionAt(5));
        Assert.Equal(Utils.InvalidValue, road.GetEdgeDirectionAt(125));
        Assert.Equal(0f, edges[1].GetComponent<TerrainEdge>().GetEdgeDirectionAt(135), 0);
    }

    [Fact]
    public void TrafficSendsVehiclesToTheTargetAndRecyclesThem()
    {
        Scene scene = Scene.Build();
        scene.Load(LevelXml());
        Transform road = scene.EdgeRoot.GetChild(0);
        Transform vehicle = Assert.Single(Children(road), t => t.tag == "DecorVehicle");
        Assert.Equal("vehicle", vehicle.GetComponent<SpriteRenderer>().sprite.name);
        // The first vehicle is spawned when the level loads, at x 100.
        Assert.Equal(100f, vehicle.position.x);

        RunFrames(50);
        // After 50 frames it has moved between 4 and 5 units to the left.
        Assert.InRange(vehicle.position.x, 95f, 96f);
        RunFrames(100);
        // By frame 150 a second vehicle has been spawned beside the first.
        Assert.Equal(2, Children(road).Count(t => t.tag == "DecorVehicle"));

        // it drives left until it is within a unit of the target at x 80
        while (vehicle.parent == road)
            RunFrames(1);
        Assert.Same(scene.Pools.transform, vehicle.parent);
        // The vehicle is returned to the pool within one unit of the target at x 80.
        Assert.InRange(vehicle.position.x, 80f, 81f);

        // a vehicle that falls below y -20 goes back too
        Transform second = Children(road).First(t => t.tag == "DecorVehicle");
        // Setting y to -21 puts the vehicle below the -20 limit, so it is returned after one
        // frame.
        second.position = new Vector3(second.position.x, -21, 0);
        RunFrames(1);
        Assert.Same(scene.Pools.transform, second.parent);
    }
}
