using System;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The engine's world is static: tests run one at a time, each on a scene built anew.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TerrainEdgeTests
{
    public static XmlElement LevelXml()
    {
        return Scene.ReadLevel(Path.Combine(AppContext.BaseDirectory, "level.xml"));
    }

    [Fact]
    public void LoadFromXmlMakesAPooledEdgeOfEachEdgeNode()
    {
        Scene scene = Scene.Build();
        scene.Level.LevelPositionOffset = new Vector3(5, 0, 0);
        float minX = 0, maxX = 0;
        TerrainEdge.LoadFromXml(LevelXml().SelectSingleNode("edge_list"), scene.EdgeRoot, Vector3.zero, true, "Terrain", ref minX, ref maxX);

        Assert.Equal(2, scene.EdgeRoot.childCount);
        Transform road = scene.EdgeRoot.GetChild(0), ridable = scene.EdgeRoot.GetChild(1);
        Transform cps = road.Find("Control points");
        Assert.Equal(6, cps.childCount);
        Assert.Equal(new Vector3(40, 3, 0), cps.GetChild(2).position);
        Assert.Equal(WallSetting.Type.Top, cps.GetChild(1).GetComponent<WallSetting>().WallType);
        Assert.Equal("rock_wall", cps.GetChild(3).GetComponent<WallSetting>().TexName);
        TrafficGenerator traffic = cps.GetChild(5).GetComponent<TrafficGenerator>();
        Assert.True(traffic.IsLeft);
        Assert.Same(cps.GetChild(4), traffic.TargetT);
        Assert.Equal(5f, minX);
        Assert.Equal(160f, maxX);

        // split at col_splitter: the first part enabled, an activator between the parts
        EdgeCollider2D[] parts = road.GetComponents<EdgeCollider2D>();
        Assert.Equal(2, parts.Length);
        Assert.True(parts[0].enabled);
        Assert.False(parts[1].enabled);
        Assert.Equal(parts[0].points[parts[0].points.Length - 1], parts[1].points[0]);
        EdgeColliderActivator activator = Assert.Single(UnityEngine.Object.FindObjectsOfType<EdgeColliderActivator>());
        Assert.Same(parts[1], activator.ColliderToActivate);
        Assert.Same(parts[0], activator.ColliderToDeActivate);
        Assert.Single(ridable.GetComponents<EdgeCollider2D>());

        SortingGroup road1 = road.Find("Meshes").Find("Road_1").GetComponent<SortingGroup>();
        Assert.Equal(4, road1.sortingOrder);
        Assert.Equal("Terrain", road1.sortingLayerName);
        Assert.Equal(LayerMask.NameToLayer("ActiveTerrain"), road.gameObject.layer);
        Assert.Equal(LayerMask.NameToLayer("RidableTerrain"), ridable.gameObject.layer);

        // coin_gen_ids 1,3: a curve coin group between those nodes
        Transform curve = Assert.Single(scene.CoinRoot.Cast<Transform>());
        Assert.InRange(curve.Find("min").position.x, 20f, 60f);
        Assert.InRange(curve.Find("max").position.x, 20f, 60f);
    }
}
