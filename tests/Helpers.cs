using System;
using System.Globalization;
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

// a culture that writes 1,5 for 1.5, as a level author's machine may; the old one is back on dispose
public sealed class CommaCulture : IDisposable
{
    private readonly CultureInfo Previous = CultureInfo.CurrentCulture;

    public CommaCulture()
    {
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
    }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = Previous;
    }
}
