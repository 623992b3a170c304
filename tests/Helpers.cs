using System;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

// The engine's world is static: tests run one at a time, each on a scene built anew.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Helpers
{
    public const float Dt = 0.02f;

    // example/level.xml, the example's level
    public static XmlElement LevelXml()
    {
        return Scene.ReadLevel(Path.Combine(AppContext.BaseDirectory, "level.xml"));
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
            EngineHost.RunFrame(Dt);
    }

    public static Transform[] Children(Transform t)
    {
        return t.Cast<Transform>().ToArray();
    }
}
