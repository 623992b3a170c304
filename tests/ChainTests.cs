/*
 * Drives the chain pieces through their public methods and per-frame updates, and checks the
 * joints, rigidbodies, pooled objects and XML they produce. Each test builds a pivot with hanging
 * links through MakeChain and makes an attachable object with MakeObject. Hang then runs Process,
 * sets AttachedObject and adds the hinge, in that order. Time moves only through RunFrames in 0.02
 * s steps, so timings are counted in frames. Later tests cover the expandable platform an object
 * can carry and the collision callback component.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;
using Xunit;
using static Helpers;

// Nothing in src/ builds chains: these tests build one as its prefab would hold it and call the
// public methods as the game does.
public class ChainTests
{
    /// <summary>
    /// xUnit builds a new ChainTests instance for each test, so every test starts from a newly
    /// built scene. The fields below are filled by MakeChain and stay null until it runs.
    /// </summary>
    private readonly Scene World = Scene.Build();
    private ChainPivot Pivot;
    private Rigidbody2D PivotRB;
    private Rigidbody2D[] Links;

    // a pivot at (x, 10) with links one unit apart below it, added out of height order
    private void MakeChain(float x, int linkCount)
    {
        GameObject pivot = new GameObject("pivot");
        pivot.transform.position = new Vector3(x, 10, 0);
        PivotRB = pivot.AddComponent<Rigidbody2D>();
        Pivot = pivot.AddComponent<ChainPivot>();
        Links = new Rigidbody2D[linkCount];
        // Counting down means the top link, with the highest index, is created and handed to
        // CacheHingeJoint first, and link 0 last.
        foreach (int i in Enumerable.Range(0, linkCount).Reverse())
        {
            GameObject link = new GameObject("link " + i) { tag = "ChainLink" + (i % 3) };
            link.transform.parent = pivot.transform;
            // Link i sits at y 10 - linkCount + i. With 3 links they sit at 7, 8 and 9, so link 0
            // is lowest and the top link is one unit under the pivot.
            link.transform.position = new Vector3(x, 10 - linkCount + i, 0);
            Links[i] = link.AddComponent<Rigidbody2D>();
            Pivot.CacheHingeJoint(link.AddComponent<HingeJoint2D>());
        }
        // Joints are wired only after every link exists, since each one refers to the link above
        // it: link i hangs from link i + 1, and the top link hangs from the pivot's body.
        for (int i = 0; i < linkCount; i++)
            Links[i].GetComponent<HingeJoint2D>().connectedBody = (i + 1 < linkCount) ? Links[i + 1] : PivotRB;
        pivot.AddComponent<SpriteRenderer>();
    }

    private static ChainAttachable MakeObject(string tag, ChainAttachable.Type type, Vector3 pos)
    {
        GameObject obj = new GameObject(tag) { tag = tag };
        obj.transform.position = pos;
        // Gravity scale 2 is also the value a re-created rigidbody is expected to have in the
        // re-enable test.
        obj.AddComponent<Rigidbody2D>().gravityScale = 2f;
        obj.AddComponent<SpriteRenderer>();
        GameObject midTop = new GameObject("MidTop");
        midTop.transform.parent = obj.transform;
        midTop.transform.localPosition = new Vector3(0, 0.5f, 0);
        ChainAttachable attachable = obj.AddComponent<ChainAttachable>();
        attachable.ObjectTYpe = type;
        return attachable;
    }

    // what the game does to hang an object from the chain's lowest link at p
    private void Hang(ChainAttachable obj, Vector3 p)
    {
        // Process runs before AttachedObject is set. The hinge joins the object to link 0, and the
        // pivot's body is passed as the second body.
        Pivot.Process();
        Pivot.AttachedObject = obj;
        obj.AddHingeJoint(p, Links[0].gameObject, PivotRB);
    }

    private static bool CanPlayHitSound(ChainAttachable obj)
    {
        // GetField returns null if the private field is renamed, so the test would then fail with
        // a NullReferenceException rather than an assertion.
        return (bool)typeof(ChainAttachable).GetField("CanPlayTerrainHitSound", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
    }

    private static Transform[] Live(string name)
    {
        // Searches every live Transform by name, so objects made under other parents, such as the
        // "chain hinge" marker, are found too.
        return UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();
    }

    [Fact]
    public void HangingAddsAHingeMarkersAndLaterADistanceJointToThePivot()
    {
        MakeChain(4, 3);
        ChainAttachable plank = MakeObject("Plank", ChainAttachable.Type.WoodPlank, new Vector3(0, 5, 0));
        plank.transform.localScale = new Vector3(2, 1, 1);
        Pivot.Process();
        // With 3 links, link 0 is at (4, 7), which is the expected bottom attach point.
        Assert.Equal(new Vector3(4, 7, 0), Pivot.GetBottonAttachPoint());
        // Process is expected to set every link's gravity scale to 10.
        Assert.All(Links, rb => Assert.Equal(10f, rb.gravityScale));

        Hang(plank, new Vector3(3, 5.5f, 0));
        HingeJoint2D hinge = Assert.Single(plank.GetComponents<HingeJoint2D>());
        Assert.Same(Links[0], hinge.connectedBody);
        // The expected x of 1.5 matches the 3-unit offset of the hang point from the plank's
        // centre, divided by the plank's x scale of 2.
        Assert.Equal(new Vector2(1.5f, 0.3f), hinge.anchor);
        Assert.Equal(new Vector2(0, -0.6f), hinge.connectedAnchor);
        // With auto-configure off, the joint keeps the given connected anchor instead of deriving
        // one.
        Assert.False(hinge.autoConfigureConnectedAnchor);
        Transform marker = Assert.Single(Live("chain hinge"));
        Transform anchorPoint = plank.transform.Cast<Transform>().Single(t => t.tag == "edge_cp");
        // The edge_cp child is expected at the hang point, with z replaced by HelperData.PivotZ.
        Assert.Equal(new Vector3(3, 5.5f, HelperData.PivotZ), anchorPoint.position);

        // Four frames (0.08 s) give no distance joint yet, while the marker already tracks the
        // anchor point. The fifth frame (0.1 s) adds the joint.
        RunFrames(4);
        Assert.Empty(plank.GetComponents<DistanceJoint2D>());
        Assert.Equal(anchorPoint.position, marker.position);
        RunFrames(1);
        // The distance joint runs to the pivot's body with the hinge's anchor, and hanging also
        // sets drag 5 and angular drag 1.
        DistanceJoint2D distance = Assert.Single(plank.GetComponents<DistanceJoint2D>());
        Assert.Same(PivotRB, distance.connectedBody);
        Assert.Equal(hinge.anchor, distance.anchor);
        Assert.True(distance.autoConfigureDistance);
        Assert.Equal(5f, plank.GetComponent<Rigidbody2D>().drag);
        Assert.Equal(1f, plank.GetComponent<Rigidbody2D>().angularDrag);
    }

    /// <summary>
    /// Every case uses the Crate type, so only the tag varies. Plank and Untagged keep x -1.5 (-3
    /// divided by scale 2), while Crate and Weight are centred at 0. y is 0.3 for Plank, 0.65 for
    /// Crate and Weight, and 0 otherwise.
    /// </summary>
    [Theory]
    [InlineData("Plank", -1.5f, 0.3f)]
    [InlineData("Crate", 0f, 0.65f)]
    [InlineData("Weight", 0f, 0.65f)]
    [InlineData("Untagged", -1.5f, 0f)]
    public void HingeAnchorFollowsTheObjectsTag(string tag, float x, float y)
    {
        MakeChain(-4, 3);
        ChainAttachable obj = MakeObject(tag, ChainAttachable.Type.Crate, Vector3.zero);
        obj.transform.localScale = new Vector3(2, 1, 1);
        Hang(obj, new Vector3(-3, 0.5f, 0));
        Assert.Equal(new Vector2(x, y), obj.GetComponent<HingeJoint2D>().anchor);
    }

    [Fact]
    public void ASingleHingeUnderItsPivotIsCentred()
    {
        // The pivot is 0.05 off the object's x and the hang point a full unit off. Yet once the
        // distance joint appears, both joints and the edge_cp child are expected at x 0.
        MakeChain(0.05f, 3);
        ChainAttachable plank = MakeObject("Plank", ChainAttachable.Type.WoodPlank, Vector3.zero);
        Hang(plank, new Vector3(1, 0.5f, 0));
        RunFrames(5);
        Assert.Equal(new Vector2(0, 0.3f), plank.GetComponent<HingeJoint2D>().anchor);
        Assert.Equal(new Vector2(0, 0.3f), plank.GetComponent<DistanceJoint2D>().anchor);
        Assert.Equal(0f, plank.transform.Cast<Transform>().Single(t => t.tag == "edge_cp").localPosition.x);
    }

    [Fact]
    public void BreakChainFreesLinksNearTheCutAndLetsTheObjectFall()
    {
        // Six links sit at y 4 to 9, and the crate hangs under link 0.
        MakeChain(0, 6);
        ChainAttachable crate = MakeObject("Crate", ChainAttachable.Type.Crate, new Vector3(0, 3, 0));
        Hang(crate, new Vector3(0, 3.5f, 0));
        RunFrames(5);
        Rigidbody2D rb = crate.GetComponent<Rigidbody2D>();
        // X is frozen here so the last assertion can show the freeze being cleared in the 51
        // frames after the cut.
        rb.constraints = RigidbodyConstraints2D.FreezePositionX;

        // The cut is expected to release the object at once, before any frame runs: the distance
        // joint is disabled and unlinked, and both drags drop to 0.
        Pivot.BreakChain(Links[2]);
        DistanceJoint2D distance = crate.GetComponent<DistanceJoint2D>();
        Assert.False(distance.enabled);
        Assert.Null(distance.connectedBody);
        Assert.Equal(0f, rb.drag);
        Assert.Equal(0f, rb.angularDrag);

        // the cut link and two either side, never link 0; all but the last gathered are pushed
        RunFrames(5);
        // Freed links are recognised by having no parent any more.
        int[] freed = Enumerable.Range(0, 6).Where(i => Links[i].transform.parent == null).ToArray();
        // Link 2 plus or minus 2 covers links 0 to 4. Link 0 is left out, which gives 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, freed);
        Assert.All(freed, i => Assert.False(Links[i].GetComponent<HingeJoint2D>().enabled));
        // Links 2, 1 and 3 get an upward speed of at least 5, while link 4, the one gathered last,
        // keeps none.
        Assert.All(new[] { 2, 1, 3 }, i => Assert.True(Links[i].velocity.y >= 5f));
        Assert.Equal(Vector2.zero, Links[4].velocity);

        // the terrain-hit window opens 0.2 s after the cut and closes on the first touch
        Assert.False(CanPlayHitSound(crate));
        // Five frames (0.1 s) have passed since the cut. Six more bring it to 0.22 s, past the 0.2
        // s opening.
        RunFrames(6);
        Assert.True(CanPlayHitSound(crate));
        crate.NotifyTerrainTouch();
        Assert.False(CanPlayHitSound(crate));

        RunFrames(40);
        // After 51 frames since the cut, the X freeze set above is gone.
        Assert.Equal(RigidbodyConstraints2D.None, rb.constraints);
    }

    [Fact]
    public void TheHorizontalLockKeepsXFrozenAfterACut()
    {
        MakeChain(0, 3);
        ChainAttachable crate = MakeObject("Crate", ChainAttachable.Type.Crate, Vector3.zero);
        Hang(crate, Vector3.zero);
        // With the lock set, X and rotation are expected to stay frozen through the cut and 60
        // frames (1.2 s) after it.
        crate.SetHorizontalLock();
        crate.ResetConstraints(true);
        Pivot.BreakChain(Links[1]);
        RunFrames(60);
        Assert.Equal(RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezeRotation, crate.GetComponent<Rigidbody2D>().constraints);
    }

    [Fact]
    public void DetachChainLinkDisablesTheObjectsHingeAndRejoinsTheChainToThePivot()
    {
        MakeChain(0, 4);
        ChainAttachable plank = MakeObject("Plank", ChainAttachable.Type.WoodPlank, Vector3.zero);
        Hang(plank, Vector3.zero);
        RunFrames(5);
        DistanceJoint2D distance = plank.GetComponent<DistanceJoint2D>();

        // Detaching the link the object hangs from disables both of the object's joints.
        Pivot.DetachChainLink(Links[0]);
        Assert.False(plank.GetComponent<HingeJoint2D>().enabled);
        Assert.False(distance.enabled);

        // the link that hung from the detached one joins the pivot; the distance joint breaks
        // only on the first detach
        distance.enabled = true;
        // Link 1 hung from link 2, so it is re-hung on the pivot's body. Link 2's own hinge still
        // points at link 3, and the re-enabled distance joint stays on.
        Pivot.DetachChainLink(Links[2]);
        Assert.True(distance.enabled);
        Assert.Same(PivotRB, Links[1].GetComponent<HingeJoint2D>().connectedBody);
        Assert.Same(Links[3], Links[2].GetComponent<HingeJoint2D>().connectedBody);
    }

    [Theory]
    [InlineData("Crate", "Water", 0.1f, 20f)]
    [InlineData("Crate", "Untagged", 1f, 10f)]
    [InlineData("Plank", "Water", 1f, 10f)]
    public void OnlyACrateInWaterMakesItsChainsLight(string objectTag, string colliderTag, float mass, float gravity)
    {
        MakeChain(0, 3);
        ChainAttachable obj = MakeObject(objectTag, ChainAttachable.Type.Crate, Vector3.zero);
        Hang(obj, Vector3.zero);
        GameObject water = new GameObject("water") { tag = colliderTag };

        // SendMessage calls OnTriggerEnter2D directly, with no physics step.
        obj.gameObject.SendMessage("OnTriggerEnter2D", water.AddComponent<BoxCollider2D>());
        // The type is Crate in every case, so the tag decides. Only a Crate tag meeting a Water
        // collider gives mass 0.1 and gravity 20. The other cases keep mass 1 and the gravity
        // scale 10 that Process set.
        Assert.All(Links, rb => Assert.Equal(mass, rb.mass));
        Assert.All(Links, rb => Assert.Equal(gravity, rb.gravityScale));
    }

    private static ExpandableLO AddExpandable(ChainAttachable obj)
    {
        // Takes an inactive expandable from the pool, parents it under the object and loads it.
        // The textures are set afterwards with names matching the XML, and RCapTex gets the cap
        // texture even though the XML leaves r_cap_tex empty.
        ExpandableLO exp = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.LObj_Expandable).GetComponent<ExpandableLO>();
        exp.transform.parent = obj.transform;
        exp.LoadFromXml(ExpandableXml("1"));
        exp.transform.localPosition = new Vector3(0, 1, 0);
        exp.MainTex = new Texture2D(1, 1) { name = "platform" };
        exp.LCapTex = exp.RCapTex = new Texture2D(1, 1) { name = "platform_cap" };
        return exp;
    }

    private static XmlElement ExpandableXml(string isCollidable)
    {
        // Ends are at x -2 and 2, the cap width is 1, and the right-cap texture name is empty.
        // Only the collidable flag varies by call.
        XmlElement e = new XmlDocument().CreateElement("exp_obj");
        foreach (string[] a in new[] {
            new[] { "l_local_pos", "-2,0,0" }, new[] { "r_local_pos", "2,0,0" }, new[] { "height", "0.5" }, new[] { "u_scale", "0.25" },
            new[] { "cap_w", "1" }, new[] { "coll_h_scale", "2" }, new[] { "main_tex", "platform" }, new[] { "l_cap_tex", "platform_cap" },
            new[] { "r_cap_tex", "" }, new[] { "is_collidable", isCollidable }, new[] { "is_oblique", "0" }, new[] { "local_pos", "0,1,0" } })
            e.SetAttribute(a[0], a[1]);
        return e;
    }

    [Fact]
    public void GetXmlAndLoadFromXmlRoundTripAChainedObject()
    {
        using CommaCulture culture = new CommaCulture();
        ChainAttachable crate = MakeObject("Crate", ChainAttachable.Type.Crate, new Vector3(3, 4, 9));
        crate.transform.rotation = Quaternion.Euler(0, 0, 30);
        crate.transform.localScale = new Vector3(2, 2, 1);
        crate.FloatsInWater = true;
        crate.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezePositionX;
        AddExpandable(crate);

        // Even under the comma culture, numbers are expected with dots: 0.4 comes back as "0.400".
        XmlElement saved = crate.GetXml(new XmlDocument(), 0.4f);
        Assert.Equal("crate", saved.GetAttribute("id"));
        Assert.Equal("0.400", saved.GetAttribute("mass_perc"));
        // horiz_lock is 1 because X is frozen. r_cap_tex reads platform_cap because that texture
        // was assigned after loading.
        Assert.Equal("1", saved.GetAttribute("horiz_lock"));
        Assert.Equal("1", saved.GetAttribute("floats"));
        XmlElement expE = (XmlElement)saved.SelectSingleNode("exp_obj");
        Assert.Equal("-2.000,0.000,0.000", expE.GetAttribute("l_local_pos"));
        Assert.Equal("platform_cap", expE.GetAttribute("r_cap_tex"));
        Assert.Equal("1", expE.GetAttribute("is_collidable"));

        // Loading adds the level offset, so x 3 becomes 103. z is replaced by
        // HelperData.ChainAttachObjectZ rather than the saved 9.
        World.Level.LevelPositionOffset = new Vector3(100, 0, 0);
        ChainAttachable loaded = MakeObject("Crate", ChainAttachable.Type.Crate, Vector3.zero);
        loaded.LoadFromXml(saved);
        Assert.Equal(new Vector3(103, 4, HelperData.ChainAttachObjectZ), loaded.transform.position);
        Assert.Equal(30f, loaded.transform.eulerAngles.z, 3);
        Assert.Equal(new Vector3(2, 2, 1), loaded.transform.localScale);
        Assert.Equal(2f, loaded.GetComponent<Rigidbody2D>().mass);
        Assert.True(loaded.FloatsInWater);
        // With the saved lock restored, ResetConstraints(false) is expected to leave both X and
        // rotation frozen.
        loaded.ResetConstraints(false);
        Assert.Equal(RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezeRotation, loaded.GetComponent<Rigidbody2D>().constraints);
        // The loaded crate's sprite is expected hidden, while the loaded weight's below stays
        // shown.
        Assert.False(loaded.GetComponent<SpriteRenderer>().enabled);
        Transform exp = Utils.GetFirstChildObjectWithTag(loaded.transform, "LevelObject");
        Assert.Equal(new Vector3(0, 1, 0), exp.localPosition);
        // The reloaded expandable is expected to hold its three edge segments.
        Assert.Equal(3, exp.Cast<Transform>().Count(t => t.tag == "edge_segment"));

        // a weight keeps its gravity scale
        ChainAttachable weight = MakeObject("Weight", ChainAttachable.Type.Weight, Vector3.zero);
        weight.GetComponent<Rigidbody2D>().gravityScale = 3f;
        XmlElement weightE = weight.GetXml(new XmlDocument(), 1f);
        Assert.Equal("weight", weightE.GetAttribute("id"));
        ChainAttachable weight2 = MakeObject("Weight", ChainAttachable.Type.Weight, Vector3.zero);
        weight2.LoadFromXml(weightE);
        // The weight's gravity scale of 3 survives the round trip.
        Assert.Equal(3f, weight2.GetComponent<Rigidbody2D>().gravityScale);
        Assert.True(weight2.GetComponent<SpriteRenderer>().enabled);
    }

    [Fact]
    public void CleanUpReturnsMarkersAndAReEnabledObjectGetsAFreshRigidbody()
    {
        MakeChain(0, 3);
        ChainAttachable crate = MakeObject("Crate", ChainAttachable.Type.Crate, Vector3.zero);
        // The crate loads from an object node with pos, rotation, local_scale and one exp_obj
        // child, so it carries an expandable before it is hung.
        XmlElement expE = ExpandableXml("1");
        XmlElement node = expE.OwnerDocument.CreateElement("object");
        node.SetAttribute("pos", "0,0,0");
        node.SetAttribute("rotation", "0,0,0");
        node.SetAttribute("local_scale", "1,1,1");
        node.AppendChild(expE);
        crate.LoadFromXml(node);
        Transform exp = Utils.GetFirstChildObjectWithTag(crate.transform, "LevelObject");
        Hang(crate, Vector3.zero);
        RunFrames(5);
        Transform marker = Live("chain hinge")[0];
        Transform anchorPoint = crate.transform.Cast<Transform>().Single(t => t.tag == "edge_cp");
        Rigidbody2D oldRB = crate.GetComponent<Rigidbody2D>();

        // CleanUp is expected to remove both joints and the rigidbody. After one frame, the
        // marker, anchor point and expandable should be back under the pool root.
        crate.CleanUp();
        RunFrames(1);
        foreach (Transform t in new[] { marker, anchorPoint, exp })
            Assert.Same(World.Pools.transform, t.parent);
        Assert.Empty(crate.GetComponents<HingeJoint2D>());
        Assert.Empty(crate.GetComponents<DistanceJoint2D>());
        Assert.Null(crate.GetComponent<Rigidbody2D>());
        // Assert.Null would only see the C# reference. == uses Unity's overloaded equality, which
        // is true once the component is destroyed.
        Assert.True(oldRB == null);

        // With IsLevelLoadedFromXml set, deactivating and reactivating the object gives it a new
        // rigidbody with mass 1, gravity scale 2 and interpolation on.
        World.Level.IsLevelLoadedFromXml = true;
        crate.gameObject.SetActive(false);
        crate.gameObject.SetActive(true);
        Rigidbody2D rb = crate.GetComponent<Rigidbody2D>();
        Assert.Equal(1f, rb.mass);
        Assert.Equal(2f, rb.gravityScale);
        Assert.Equal(RigidbodyInterpolation2D.Interpolate, rb.interpolation);

        crate.SetDampeningFactors();
        Assert.Equal(5f, rb.drag);
        crate.ResetDampeningFactors();
        Assert.Equal(1f, rb.drag);
        Assert.Equal(5f, rb.angularDrag);
    }

    /// <summary>
    /// On re-enable, a Plank gets mass 5 and a Weight gets 100 in place of the 7 set before, while
    /// a premade object keeps 7.
    /// </summary>
    [Theory]
    [InlineData("Plank", false, 5f)]
    [InlineData("Weight", false, 100f)]
    [InlineData("Plank", true, 7f)]
    public void ReEnabledObjectsTakeTheMassOfTheirTagUnlessPremade(string tag, bool isPreMade, float mass)
    {
        ChainAttachable obj = MakeObject(tag, ChainAttachable.Type.WoodPlank, Vector3.zero);
        obj.IsPreMade = isPreMade;
        obj.GetComponent<Rigidbody2D>().mass = 7f;
        World.Level.IsLevelLoadedFromXml = true;
        obj.gameObject.SetActive(false);
        obj.gameObject.SetActive(true);
        Assert.Equal(mass, obj.GetComponent<Rigidbody2D>().mass);
    }

    [Fact]
    public void ResetConstraintsFreezesXOnlyForAPlankWithoutAFixedPivot()
    {
        // A plank not held at a fixed pivot gets X frozen. Passing true clears every constraint.
        ChainAttachable plank = MakeObject("Plank", ChainAttachable.Type.WoodPlank, Vector3.zero);
        plank.ResetConstraints(false);
        Assert.Equal(RigidbodyConstraints2D.FreezePositionX, plank.GetComponent<Rigidbody2D>().constraints);
        plank.ResetConstraints(true);
        Assert.Equal(RigidbodyConstraints2D.None, plank.GetComponent<Rigidbody2D>().constraints);
    }

    [Fact]
    public void ExpandablePlatformBuildsAStripTwoCapsAndItsCollider()
    {
        using CommaCulture culture = new CommaCulture();
        // The holder at (10, 5) plus l_local_pos -2 puts LT at (8, 5).
        GameObject holder = new GameObject("holder");
        holder.transform.position = new Vector3(10, 5, 0);
        ExpandableLO exp = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.LObj_Expandable).GetComponent<ExpandableLO>();
        exp.transform.parent = holder.transform;
        exp.transform.localPosition = Vector3.zero;
        exp.LoadFromXml(ExpandableXml("1"));

        Assert.Equal(new Vector3(8, 5, 0), exp.LT.position);
        Assert.Equal("LevelObject", exp.tag);
        Transform[] segments = exp.transform.Cast<Transform>().Where(t => t.tag == "edge_segment").ToArray();
        // The strip comes first, then the left and right caps.
        Assert.Equal(new[] { "exp_lo", "exp_lo_lc", "exp_lo_rc" }, segments.Select(t => t.name));
        Mesh strip = segments[0].GetComponent<MeshFilter>().mesh;
        Assert.Equal(new Vector3(-2, -0.5f, 0), strip.vertices[0]);
        Assert.Equal(new Vector2(1, 1), strip.uv[2]);
        Assert.Equal("platform", segments[0].GetComponent<MeshRenderer>().material.mainTexture.name);
        // The left cap starts at x -3, which is the strip's left end of -2 less cap_w of 1.
        Assert.Equal(new Vector3(-3, 0.5f, 0), segments[1].GetComponent<MeshFilter>().mesh.vertices[1]);
        // r_cap_tex is empty, so the right cap gets no texture.
        Assert.Null(segments[2].GetComponent<MeshRenderer>().material.mainTexture);
        BoxCollider2D box = exp.GetComponent<BoxCollider2D>();
        Assert.True(box.enabled);
        Assert.Equal(new Vector2(0, 0), box.offset);
        // The box spans both caps, from -3 to 3, so it is 6 wide. In world x that is 7 to 13, the
        // expected MinX and MaxX.
        Assert.Equal(new Vector2(6, 2), box.size);
        Assert.Equal(7f, exp.MinX);
        Assert.Equal(13f, exp.MaxX);

        // loaded, it has texture names and no textures
        XmlElement e = new XmlDocument().CreateElement("exp_obj");
        exp.AddXmlAttributes(ref e);
        Assert.Equal(new[] { "platform", "platform_cap", "" }, new[] { "main_tex", "l_cap_tex", "r_cap_tex" }.Select(e.GetAttribute));
        XmlElement expected = ExpandableXml("1");
        // Values are compared as parsed vectors after padding to three parts, so the written
        // formatting does not have to match the input text.
        foreach (string name in new[] { "l_local_pos", "r_local_pos", "height", "u_scale", "cap_w", "coll_h_scale", "is_collidable", "is_oblique" })
            Assert.Equal(Utils.Vector3FromString(expected.GetAttribute(name) + ",0,0"), Utils.Vector3FromString(e.GetAttribute(name) + ",0,0"));

        // a reload, not collidable and oblique, hands the old segments back
        XmlElement oblique = ExpandableXml("0");
        oblique.SetAttribute("is_oblique", "1");
        // The reload is expected to replace the segments rather than add to them, so there are
        // still three.
        exp.LoadFromXml(oblique);
        Assert.False(box.enabled);
        Assert.Equal("LevelObjectOblique", exp.tag);
        Assert.Equal(3, exp.transform.Cast<Transform>().Count(t => t.tag == "edge_segment"));

        // Returning to the pool strips the segments, leaving only LT and RT as children.
        exp.ReturnToPool();
        Assert.Same(World.Pools.transform, exp.transform.parent);
        Assert.Equal(new[] { "LT", "RT" }, exp.transform.Cast<Transform>().Select(t => t.name));
    }

    [Fact]
    public void CollisionHandlerCallsBackOncePerMatchingTag()
    {
        CollisionHandlerDelegate handler = new GameObject("handler").AddComponent<CollisionHandlerDelegate>();
        List<GameObject> hits = new List<GameObject>();
        List<string> tags = new List<string> { "Hero", "Spike", "Hero" };
        // The tags list is cleared right after Init, yet the hero still matches, so the handler is
        // expected to keep its own copy. "Hero" is listed twice and yields two callbacks; Rock
        // yields none.
        handler.Init((go, isHit) => { Assert.True(isHit); hits.Add(go); }, tags);
        tags.Clear();

        GameObject hero = new GameObject("hero") { tag = "Hero" };
        GameObject rock = new GameObject("rock") { tag = "Rock" };
        handler.gameObject.SendMessage("OnTriggerEnter2D", hero.AddComponent<BoxCollider2D>());
        handler.gameObject.SendMessage("OnTriggerEnter2D", rock.AddComponent<BoxCollider2D>());
        Assert.Equal(new[] { hero, hero }, hits);
    }
}
