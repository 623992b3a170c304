/*
 * Checks the coin groups read from the example level. The tests cover when groups lay out and pool
 * their coins as the hero and camera move, how coins animate, and how groups save and reload. They
 * also cover curve groups built from points, removal and the magnet. Time moves only through
 * RunFrames, and the hero only through MoveHeroTo. Coin holds static state (value multiplier,
 * magnet power, hero), which the magnet test sets and then turns back off.
 */
using System;
using System.Linq;
using System.Xml;
using UnityEngine;
using Xunit;
using static Helpers;

public class CoinTests
{
    /// <summary>
    /// Groups from level.xml are placed under the coin root in file order: child 0 is the diagonal
    /// group and child 1 the box group.
    /// </summary>
    private static Scene LoadCoinGroups()
    {
        Scene scene = Scene.Build();
        CoinController.LoadFromXml(LevelXml(), scene.CoinRoot);
        return scene;
    }

    // the hero is at x; the camera follows it in LateUpdate, the groups see it the frame after
    private static void MoveHeroTo(Scene scene, float x)
    {
        scene.Hero.position = new Vector3(x, 0, 0);
        RunFrames(2);
    }

    private static Transform[] CoinsOf(Transform group)
    {
        return Children(group).Where(t => t.GetComponent<Coin>() != null).ToArray();
    }

    private static int ShownFrame(Transform coin)
    {
        // Each coin is expected to have exactly one enabled child sprite, the current animation
        // frame.
        int[] shown = Enumerable.Range(0, coin.childCount).Where(i => coin.GetChild(i).GetComponent<SpriteRenderer>().enabled).ToArray();
        return Assert.Single(shown);
    }

    [Fact]
    public void GroupsSpawnNearTheCameraAnimateAndGoBackBehindIt()
    {
        Scene scene = LoadCoinGroups();
        Transform diagonal = scene.CoinRoot.GetChild(0), box = scene.CoinRoot.GetChild(1);

        // the diagonal group's min is at x 30; the view's right edge is the camera's x + 8.89
        MoveHeroTo(scene, 19f);
        Assert.Empty(CoinsOf(diagonal));
        // At hero x 19 nothing is laid out. At 19.3 all five diagonal coins appear, while the box
        // group stays empty.
        MoveHeroTo(scene, 19.3f);
        Transform[] coins = CoinsOf(diagonal);
        Assert.Equal(5, coins.Length);
        Assert.Empty(CoinsOf(box));

        // along min to max, a coin width plus one apart, from half a coin plus one inside
        Vector3 step = new Vector3(10, 5, 0).normalized * 2f;
        for (int i = 0; i < coins.Length; i++)
        {
            // Coin 0 is at (31.5, 6.5), 1.5 past min in x and y, and each next coin adds a step of
            // about (1.789, 0.894).
            Assert.Equal(31.5f + i * step.x, coins[i].position.x, 3);
            Assert.Equal(6.5f + i * step.y, coins[i].position.y, 3);
            Assert.Equal(HelperData.CoinZ, coins[i].position.z);
        }

        // one animation frame each 0.07 s, looping over the 8 frames
        Assert.Equal(0, ShownFrame(coins[0]));
        // The timings match one frame advance every fourth 0.02 s step. Three steps still show
        // frame 0, four show frame 1, and 32 give eight advances that wrap back to 0.
        RunFrames(3);
        Assert.Equal(0, ShownFrame(coins[0]));
        RunFrames(1);
        Assert.Equal(1, ShownFrame(coins[4]));
        RunFrames(28);
        Assert.Equal(0, ShownFrame(coins[0]));

        // a box 9 by 4 holds 4 columns and 2 rows
        MoveHeroTo(scene, 60f);
        Transform[] boxCoins = CoinsOf(box);
        Assert.Equal(8, boxCoins.Length);
        // The box's coins start at 65.5 and are 2 apart in both x and y.
        Assert.Equal(new[] { 65.5f, 67.5f, 69.5f, 71.5f }, boxCoins.Take(4).Select(c => c.position.x));
        Assert.Equal(new[] { 6.5f, 8.5f }, boxCoins.Where((c, i) => i % 4 == 0).Select(c => c.position.y));

        // coins 20 units behind the view's left edge go back; the empty group follows
        MoveHeroTo(scene, 64f);
        // At hero x 64, three diagonal coins have gone back. At 68 all have, and the emptied group
        // is pooled and deactivated while the box group stays.
        Assert.Equal(2, CoinsOf(diagonal).Length);
        MoveHeroTo(scene, 68f);
        Assert.All(coins, c => Assert.Same(scene.Pools.transform, c.parent));
        Assert.Same(scene.Pools.transform, diagonal.parent);
        Assert.False(diagonal.gameObject.activeSelf);
        Assert.Same(scene.CoinRoot, box.parent);
    }

    [Fact]
    public void GetXmlWritesEachGroupOnceAndAReloadedLevelLaysOutOnlyItsOwnCoins()
    {
        using CommaCulture culture = new CommaCulture();
        Scene scene = LoadCoinGroups();
        MoveHeroTo(scene, 20f);
        XmlDocument doc = new XmlDocument();
        XmlElement level = (XmlElement)doc.AppendChild(doc.CreateElement("level"));
        XmlElement saved = (XmlElement)level.AppendChild(CoinController.GetXml(doc, scene.CoinRoot));
        // count is 2, and the groups are written in child order with the diagonal first. Even
        // under the comma culture, points use dots and two decimals.
        Assert.Equal("2", saved.GetAttribute("count"));
        XmlElement[] groups = saved.ChildNodes.Cast<XmlElement>().ToArray();
        Assert.Equal(new[] { "1", "0" }, groups.Select(g => g.GetAttribute("is_diagonal")));
        Assert.Equal("30.00,5.00,-2.00", groups[0].GetAttribute("min_point"));
        Assert.Equal("73.00,9.00,-2.00", groups[1].GetAttribute("max_point"));

        Transform[] loaded = Children(scene.CoinRoot);
        // ClearData empties the coin root and leaves the groups inactive.
        CoinController.ClearData();
        Assert.Equal(0, scene.CoinRoot.childCount);
        Assert.All(loaded, g => Assert.False(g.gameObject.activeSelf));

        // the saved groups load back into the same pooled groups, without the coins they had
        scene.Level.LevelPositionOffset = new Vector3(100, 0, 0);
        // The reload is expected to reuse the same pooled groups and add the offset, moving min
        // from x 30 to 130. Hero x 120 is then as far into the group as x 20 was before.
        CoinController.LoadFromXml(level, scene.CoinRoot);
        Assert.Same(loaded[0], scene.CoinRoot.GetChild(0));
        Assert.Equal(new Vector3(130, 5, -2), loaded[0].Find("min").position);
        MoveHeroTo(scene, 120f);
        Assert.Equal(5, CoinsOf(loaded[0]).Length);
        // Saving again still writes 2 groups, with no duplicates.
        Assert.Equal("2", CoinController.GetXml(new XmlDocument(), scene.CoinRoot).GetAttribute("count"));
    }

    [Fact]
    public void GenerateCoinsAtMakesACurveGroupThatSpawnsAtThePoints()
    {
        Scene scene = Scene.Build();
        Vector2[] points = { new Vector2(12, 3), new Vector2(17, 4), new Vector2(22, 3) };
        // The curve group's min and max take the first and last points' x, with y 0 and z
        // HelperData.CoinZ, while its coins sit exactly at the points.
        CoinController.GenerateCoinsAt(points.ToList());

        Transform group = Assert.Single(Children(scene.CoinRoot));
        Assert.False(group.GetComponent<CoinController>().IsDiagonal);
        Assert.Equal(new Vector3(12, 0, HelperData.CoinZ), group.Find("min").position);
        Assert.Equal(new Vector3(22, 0, HelperData.CoinZ), group.Find("max").position);
        MoveHeroTo(scene, 2f);
        Assert.Equal(points, CoinsOf(group).Select(c => (Vector2)c.position));
        // saved with its points, it loads back as a curve group with the same coins
        XmlDocument doc = new XmlDocument();
        XmlElement level = (XmlElement)doc.AppendChild(doc.CreateElement("level"));
        level.AppendChild(CoinController.GetXml(doc, scene.CoinRoot));
        Scene reloaded = Scene.Build();
        // A fresh scene loaded from the saved XML gives one group with coins at the same points.
        CoinController.LoadFromXml(level, reloaded.CoinRoot);
        MoveHeroTo(reloaded, 2f);
        Assert.Equal(points, CoinsOf(Assert.Single(Children(reloaded.CoinRoot))).Select(c => (Vector2)c.position));
    }

    [Fact]
    public void RemovedCoinsLeaveTheirGroupWithOrWithoutAnExplosion()
    {
        Scene scene = LoadCoinGroups();
        MoveHeroTo(scene, 20f);
        Transform group = scene.CoinRoot.GetChild(0);
        Transform[] coins = CoinsOf(group);
        Func<Transform[]> explosions = () => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "coin explosion").ToArray();

        // Remove(true) leaves one "coin explosion" at the coin's spot and pools the coin inactive.
        // Remove(false) adds no explosion.
        coins[0].GetComponent<Coin>().Remove(true);
        Assert.Equal(coins[0].position, Assert.Single(explosions()).position);
        Assert.Same(scene.Pools.transform, coins[0].parent);
        Assert.False(coins[0].gameObject.activeSelf);
        coins[1].GetComponent<Coin>().Remove(false);
        Assert.Single(explosions());
        Assert.Equal(3, CoinsOf(group).Length);

        // the group only drives the coins it still holds
        RunFrames(1);
        Assert.Equal(3, CoinsOf(group).Length);
    }

    [Fact]
    public void MagnetPullsCoinsWithinTwentyUnitsToTheHeroOverTwoSeconds()
    {
        Scene scene = LoadCoinGroups();
        MoveHeroTo(scene, 19.3f);
        Transform[] coins = CoinsOf(scene.CoinRoot.GetChild(0));
        Coin.SetValueMultiplier(3);
        // InitStaticData is expected to set the multiplier back to 1 after SetValueMultiplier(3).
        Coin.InitStaticData(scene.Hero);
        Assert.Equal(1, Coin.ValueMultiplier);
        RunFrames(10);
        Assert.Equal(31.5f, coins[0].position.x, 3);

        // With the hero at x 12, coin 0 at 31.5 is 19.5 away and moves. Coin 2, at about 35.08, is
        // over 20 away and stays.
        Coin.SetMagnetPower(true);
        scene.Hero.position = new Vector3(12f, 0, 0);
        RunFrames(2);
        // within 20 units in x: only the coin at 31.5 moves
        Assert.True(coins[0].position.x < 31.4f);
        Assert.Equal(coins[2].position.x, 31.5f + 2 * new Vector3(10, 5, 0).normalized.x * 2f, 3);

        // After 100 more frames (2 s), coin 0 has reached about x 13 and been pooled, while coin 2
        // is still in its group.
        RunFrames(100);
        Assert.Equal(13f, coins[0].position.x, 0);
        Assert.Same(scene.Pools.transform, coins[0].parent);
        Assert.Same(scene.CoinRoot, coins[2].parent.parent);
        // Magnet power is static, so it is switched off again for the tests that follow.
        Coin.SetMagnetPower(false);
    }
}
