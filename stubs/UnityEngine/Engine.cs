// Stand-in for the Unity engine, written for this project (not the engine's code): time, logging,
// layers, resources, editor gizmos and attributes.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime;
        public static float time { get { return EngineHost.CurrentTime; } }
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Application
    {
        /// <summary>
        /// isPlaying is always true in this stub, while Unity returns false in the editor outside
        /// play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class LayerMask
    {
        // -1 for an unknown name.
        public static int NameToLayer(string layerName) { return EngineHost.LayerNames.IndexOf(layerName); }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return EngineHost.ResourceList.TryGetValue(path, out asset) ? asset as T : null;
        }
    }

    // Editor drawing: draws nothing.
    public static class Gizmos
    {
        public static Color color;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute { }
}
