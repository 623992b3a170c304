/*
 * Checks the camera and level-decoration scripts inside a built scene. The camera test moves the
 * hero right and up one frame at a time and expects the camera to follow and zoom out with it.
 * Once a finish gate comes within 15 units of the view's right edge, the camera must hold its
 * right edge and size. The second test checks the lower limit on zoom. The decorator test loads
 * sprites from XML, saves them back, cleans them into the pool, and reloads them shifted by the
 * level's position offset.
 */
using System.Linq;
using System.Xml;
using UnityEngine;
using Xunit;
using static Helpers;

public class CameraAndDecoratorTests
{
    [Fact]
    public void FinishGateStopsTheCameraMovingRightAndZooming()
    {
        Scene scene = Scene.Build();
        Camera cam = scene.Camera.GetComponent<Camera>();
        scene.Gate.position = new Vector3(60, 0, 0);
        float lastMaxX = 0, lastSize = 0;
        int lockedAt = 0;
        for (int i = 1; i <= 70; i++)
        {
            // The hero moves one unit right and a tenth of a unit up each frame, so the zoom the
            // camera needs grows as i grows.
            scene.Hero.position = new Vector3(i, 3 + i * 0.1f, 0);
            RunFrames(1);
            // lockedAt stays 0 while the camera is still centred on the hero. The first frame it
            // is not, records the lock.
            if (lockedAt == 0 && scene.Camera.transform.position.x == i)
            {
                // it follows the target and zooms to keep it in view; its view's edges are
                // size times aspect either side
                Assert.Equal(5 + i * 0.1f, cam.orthographicSize, 3);
                // With size 6 at i = 10, the right edge must be 10 + 6 * aspect and the left edge
                // 10 - 6 * aspect.
                Assert.Equal(i + cam.orthographicSize * cam.aspect, scene.Camera.MaxX, 3);
                Assert.Equal(i - cam.orthographicSize * cam.aspect, scene.Camera.MinX, 3);
                lastMaxX = scene.Camera.MaxX;
                lastSize = cam.orthographicSize;
            }
            else if (lockedAt == 0)
            {
                lockedAt = i;
            }
        }

        // the frame after the gate came 15 units inside the right edge, the camera kept its
        // right edge and its size while the target went on
        Assert.Equal(58, lockedAt);
        Assert.True(60 < lastMaxX - 15);
        Assert.Equal(lastMaxX, scene.Camera.MaxX, 3);
        Assert.Equal(lastSize, cam.orthographicSize);
    }

    [Fact]
    public void CameraZoomNeverGoesBelowItsMinimumSize()
    {
        Scene scene = Scene.Build();
        scene.Hero.position = new Vector3(3, 1, 0);
        // After one frame with the hero at (3, 1), the size must equal the camera's minimum
        // exactly.
        RunFrames(1);
        Assert.Equal(scene.Camera.MinOrthographicSize, scene.Camera.GetComponent<Camera>().orthographicSize);
    }

    [Fact]
    public void DecoratorsSaveLoadIntoPooledSpritesAndCleanBackToThePool()
    {
        using CommaCulture culture = new CommaCulture();
        Scene scene = Scene.Build();
        Decorator.LoadFromXml(LevelXml(), scene.DecorRoot);
        Transform[] made = Children(scene.DecorRoot);
        Assert.Equal(new[] { "tree", "bush" }, made.Select(t => t.GetComponent<SpriteRenderer>().sprite.name));
        made[0].position = new Vector3(-4, 2, 1);
        made[1].rotation = Quaternion.Euler(0, 0, 250);

        XmlDocument doc = new XmlDocument();
        XmlElement level = (XmlElement)doc.AppendChild(doc.CreateElement("level"));
        XmlElement saved = (XmlElement)level.AppendChild(Decorator.GetXml(doc, scene.DecorRoot));
        Assert.Equal("2", saved.GetAttribute("count"));
        // Even under the culture this test sets, the saved pos uses points for decimals, three
        // places, and commas between x, y and z.
        Assert.Equal("-4.000,2.000,1.000", ((XmlElement)saved.FirstChild).GetAttribute("pos"));

        Decorator.Clean(scene.DecorRoot);
        Assert.Equal(0, scene.DecorRoot.childCount);
        // Cleaning moves the sprites under the pool object rather than destroying them, so the
        // same transforms are checked afterwards.
        Assert.All(made, t => Assert.Same(scene.Pools.transform, t.parent));

        scene.Level.LevelPositionOffset = new Vector3(100, 0, 0);
        Decorator.LoadFromXml(level, scene.DecorRoot);
        Transform[] loaded = Children(scene.DecorRoot);
        // The saved x of -4 plus the level offset of 100 gives 96. The 190 below likewise means
        // the bush was saved at x = 90.
        Assert.Equal(new Vector3(96, 2, 1), loaded[0].position);
        Assert.Equal(new Vector3(190, 2, 1), loaded[1].position);
        // Euler z = 250 comes back as 250 rather than -110, because negative angles are turned
        // into their 0 to 360 form.
        Assert.Equal(250f, loaded[1].eulerAngles.z, 3);
        // The bush's 1.5 scale on x and y survives the save and reload.
        Assert.Equal(new Vector3(1.5f, 1.5f, 1), loaded[1].localScale);
        Assert.Equal("bush", loaded[1].GetComponent<SpriteRenderer>().sprite.name);
    }
}
