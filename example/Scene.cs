// The stand-in for the game's scene, prefabs and art: it builds what Unity would load (pools with
// their prefabs, the level settings, camera, sprites, textures, terrain section, finish gate),
// with blank placeholder art, and loads a level XML as the game's loader would. The example and
// the tests both start from it.
using System;
using System.Xml;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Build makes one scene and Load fills it from a level's XML; the public fields are the handles
/// that callers read after both.
/// </summary>
public class Scene
{
    /// <summary>
    /// Each name becomes a 1x1 texture registered with EngineHost.AddResource under that same name,
    /// so level data naming these textures has one to refer to.
    /// </summary>
    public static readonly string[] TextureNames = { "road", "road_cap", "rock_wall", "wall_cap", "platform", "platform_cap" };
    public static readonly string[] SpriteNames = { "vehicle", "tree", "bush", "chain_hinge" };
    /// <summary>
    /// Each coin prefab gets this many child sprites, one per animation frame, named coin_sheet_0
    /// onward.
    /// </summary>
    public const int NumCoinFrames = 8;
    /// <summary>
    /// Indexed by layer number, so an object's layer maps back to its name here.
    /// </summary>
    public static readonly string[] LayerNames = { "Default", "ActiveTerrain", "InactiveTerrain", "RidableTerrain", "NonRidableTerrain" };
    public const string SortingLayer = "Terrain";

    public PoolManager Pools;
    public LevelXmlGenerator Level;
    public MainCameraScript Camera;
    public Transform Hero;
    public Transform EdgeRoot;
    public Transform CoinRoot;
    public Transform DecorRoot;
    public Transform Gate;
    /// <summary>
    /// The world x range of the loaded terrain, written by TerrainEdge.LoadFromXml through ref;
    /// Load then puts the finish gate at MaxX.
    /// </summary>
    public float MinX, MaxX;

    public static Scene Build()
    {
        // the previous scene's coin groups leave the static list before its world goes
        if (PoolManager.Instance)
            CoinController.ClearData();
        // Runs before anything of the new scene is made, and after the old coin data has been
        // cleared above.
        EngineHost.Reset();
        EngineHost.SetLayerNames(LayerNames);
        foreach (string texName in TextureNames)
            EngineHost.AddResource(texName, new Texture2D(1, 1) { name = texName });

        // everything in the scene wakes up together when the scene root activates
        Scene s = new Scene();
        GameObject root = new GameObject("Scene");
        root.SetActive(false);

        s.Level = Child(root, "Level").AddComponent<LevelXmlGenerator>();
        s.CoinRoot = Child(root, "Coin groups").transform;
        // The level settings and the scene share one coin group root.
        s.Level.CoinGroupsRoot = s.CoinRoot.gameObject;
        Child(root, "Terrain maker").AddComponent<TerrainMaker>().GrassMaterial = new PhysicsMaterial2D { name = "grass" };
        Child(root, "Game manager").AddComponent<GameManager>();

        SpriteStorage sprites = Child(root, "Sprites").AddComponent<SpriteStorage>();
        foreach (string spriteName in SpriteNames)
            sprites.Sprites.Add(EngineHost.MakeSprite(spriteName, 2, 1));

        s.Hero = Child(root, "Hero").transform;
        GameObject cam = Child(root, "Main camera");
        cam.AddComponent<Camera>();
        s.Camera = cam.AddComponent<MainCameraScript>();
        // The camera follows the hero, which the caller moves each frame.
        s.Camera.TargetT = s.Hero;

        s.Pools = Child(root, "Pools").AddComponent<PoolManager>();
        // The pool list is filled before the root activates, so PoolManager's Awake finds every
        // pool and makes its starting objects.
        AddPools(s.Pools);

        GameObject section = Child(root, "Terrain section");
        section.AddComponent<TerrainSection>();
        s.EdgeRoot = Child(section, "Edges").transform;
        s.DecorRoot = Child(root, "Decorators").transform;

        GameObject gate = Child(root, "Finish gate");
        gate.AddComponent<FinishGate>();
        s.Gate = gate.transform;
        // Parked far to the right until Load moves it to the level's right end.
        s.Gate.position = new Vector3(10000, 0, 0);

        root.SetActive(true);
        return s;
    }

    // loads a level as the game's loader does, and starts building each edge's meshes
    public void Load(XmlNode levelNode, bool splitLoop = false)
    {
        // Static coin and decorator data are set up before the XML is read, and the coin data is
        // tied to the hero.
        Level.IsLevelLoadedFromXml = true;
        Coin.InitStaticData(Hero);
        Decorator.InitStaticData();
        // MinX and MaxX are passed by ref and come back as the loaded terrain's x range.
        TerrainEdge.LoadFromXml(levelNode.SelectSingleNode("edge_list"), EdgeRoot, Level.LevelPositionOffset, true, SortingLayer, ref MinX, ref MaxX);
        CoinController.LoadFromXml(levelNode, CoinRoot);
        Decorator.LoadFromXml(levelNode, DecorRoot);
        // Each edge's mesh building runs as a coroutine on the level object, so it can go on over
        // the frames that follow instead of finishing within Load.
        foreach (Transform edgeT in EdgeRoot)
            Level.StartCoroutine(edgeT.GetComponent<TerrainEdge>().GenerateEdgeMeshes(splitLoop));
        Gate.position = new Vector3(MaxX, 0, 0);
    }

    public static XmlElement ReadLevel(string path)
    {
        XmlDocument doc = new XmlDocument();
        // XmlDocument.Load throws if the file is missing or is not well-formed XML, and the
        // example lets that end the run.
        doc.Load(path);
        return doc.DocumentElement;
    }

    //-------------------------------------------------------------------------
    // prefabs

    private static void AddPools(PoolManager manager)
    {
        // Each prefab starts inactive and outside the scene root, and its tag is the one the code
        // looks objects up by, as the example does with DecorVehicle.
        GameObject cp = Prefab("control point", "edge_cp");

        GameObject hinge = Prefab("chain hinge");
        hinge.AddComponent<SpriteRenderer>();

        GameObject expandable = Prefab("expandable", "LevelObject");
        ExpandableLO exp = expandable.AddComponent<ExpandableLO>();
        exp.LT = Child(expandable, "LT").transform;
        exp.RT = Child(expandable, "RT").transform;
        expandable.AddComponent<BoxCollider2D>();

        GameObject coin = Prefab("coin");
        coin.AddComponent<Coin>();
        for (int i = 0; i < NumCoinFrames; i++)
            Child(coin, "coin_sheet_" + i).AddComponent<SpriteRenderer>().sprite = EngineHost.MakeSprite("coin_" + i, 1, 1);

        GameObject region = Prefab("coin group");
        region.AddComponent<CoinController>();
        Child(region, "min");
        Child(region, "max");

        GameObject decorator = Prefab("decorator", "Decorator");
        decorator.AddComponent<SpriteRenderer>();
        decorator.AddComponent<Decorator>();

        GameObject edge = Prefab("edge");
        TerrainEdge terrainEdge = edge.AddComponent<TerrainEdge>();
        edge.AddComponent<Spline>();
        terrainEdge.ControlPointsRoot = Child(edge, "Control points");
        terrainEdge.EdgeSegmentsRoot = Child(edge, "Meshes");
        foreach (string groupName in new[] { "Road_0", "BackWall", "FrontWall" })
            Child(terrainEdge.EdgeSegmentsRoot, groupName).AddComponent<SortingGroup>();

        GameObject activator = Prefab("collider activator");
        activator.AddComponent<EdgeColliderActivator>();

        GameObject segment = Prefab("segment");
        segment.AddComponent<PoolableObject>();
        segment.AddComponent<MeshFilter>();
        segment.AddComponent<MeshRenderer>();

        GameObject vehicle = Prefab("vehicle", "DecorVehicle");
        vehicle.AddComponent<Rigidbody2D>();
        vehicle.AddComponent<SpriteRenderer>();
        vehicle.AddComponent<DecoratorVehicle>();

        // The array is indexed by PoolType value, so its order must match the enum: Coin is 3, so
        // prefabs[3] is the coin prefab. Every pool starts with four objects.
        GameObject[] prefabs = { hinge, cp, expandable, coin, Prefab("coin explosion"), region, decorator, edge, activator, segment, vehicle };
        foreach (ObjectPool.PoolType type in Enum.GetValues(typeof(ObjectPool.PoolType)))
            manager.Pools.Add(new ObjectPool { Type = type, Prefab = prefabs[(int)type], InitialCount = 4 });
    }

    // a prefab is a template outside the scene: inactive, so nothing in it runs
    private static GameObject Prefab(string name, string tag = "Untagged")
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.tag = tag;
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        // The new child keeps the default transform, so it sits at the origin until it is moved.
        GameObject go = new GameObject(name);
        go.transform.parent = parent.transform;
        return go;
    }
}
