// Stand-in for the Unity engine, written for this project (not the engine's code): the world, its
// frame loop, Instantiate, and the host calls that the example and the tests use to play the
// engine's part. No physics, rendering or sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static List<GameObject> Objects = new List<GameObject>();
        internal static List<Coroutine> Coroutines = new List<Coroutine>();
        internal static List<Object> PendingDestroy = new List<Object>();
        internal static Dictionary<string, Object> ResourceList = new Dictionary<string, Object>();
        internal static List<string> LayerNames = new List<string>();
        internal static int FrameCount;
        internal static float CurrentTime;
        private static Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        //-------------------------------------------------------------------------
        // host calls

        // Empties the world: objects, coroutines, time, assets and layers.
        public static void Reset()
        {
            foreach (GameObject go in Objects) go.IsDestroyed = true;
            Objects.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            ResourceList.Clear();
            LayerNames.Clear();
            FrameCount = 0;
            CurrentTime = 0;
            Time.deltaTime = 0;
            Random.Generator = new System.Random(1);
        }

        // One frame in Unity's order: fixed step, Start, Update, coroutines, LateUpdate, destroys.
        public static void RunFrame(float deltaTime)
        {
            FrameCount++;
            CurrentTime += deltaTime;
            Time.deltaTime = deltaTime;

            // FixedUpdate runs exactly once per frame here, with the frame's deltaTime. Unity runs
            // it at a fixed timestep, zero or more times per frame.
            SendToLive("FixedUpdate");
            foreach (GameObject go in Objects.ToArray())
            {
                Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
                if (rb != null && go.activeInHierarchy) rb.Step(deltaTime);
            }
            foreach (MonoBehaviour m in LiveBehaviours())
            {
                if (m.IsLive && !m.IsStarted)
                {
                    m.IsStarted = true;
                    Call(m, "Start", null);
                }
            }
            SendToLive("Update");
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (!co.IsStopped && co.ResumeFrame <= FrameCount && CurrentTime >= co.ResumeTime - 0.0001f) Advance(co);
            }
            Coroutines.RemoveAll(co => co.IsStopped);
            SendToLive("LateUpdate");

            Object[] pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in pending) o.DestroyNow();
        }

        public static Sprite MakeSprite(string name, float width, float height)
        {
            return new Sprite { name = name, Size = new Vector2(width, height) };
        }

        // An asset that Resources.Load finds by name.
        public static void AddResource(string name, Object asset) { ResourceList[name] = asset; }

        // The layer names, in layer order, for LayerMask.NameToLayer.
        public static void SetLayerNames(params string[] names) { LayerNames = new List<string>(names); }

        //-------------------------------------------------------------------------
        // messages

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.Components)
                    if (c is MonoBehaviour m && m.IsLive) list.Add(m);
            }
            return list;
        }

        private static void SendToLive(string message)
        {
            foreach (MonoBehaviour m in LiveBehaviours())
                if (m.IsLive) Call(m, message, null);
        }

        // Finds the message by name on the most derived class first, public or private.
        internal static void Call(MonoBehaviour m, string message, object arg)
        {
            MethodInfo method;
            if (!MessageCache.TryGetValue((m.GetType(), message), out method))
            {
                for (Type t = m.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MessageCache[(m.GetType(), message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(m, method.GetParameters().Length == 0 ? null : new object[] { arg });
            }
            catch (TargetInvocationException e)
            {
                // An exception thrown inside a message reaches the caller of RunFrame here. Unity
                // instead logs the exception and goes on to the next script.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Awake once, then OnEnable.
        internal static void Enable(Component c)
        {
            if (!(c is MonoBehaviour m) || m.IsDestroyed) return;
            if (!m.IsAwake)
            {
                m.IsAwake = true;
                Call(m, "Awake", null);
            }
            if (m.enabled && !m.IsDestroyed && m.gameObject.activeInHierarchy) Call(m, "OnEnable", null);
        }

        // Runs a change of activation or parent on the object, then sends OnEnable or OnDisable to
        // every object below it whose activeInHierarchy changed.
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            List<GameObject> tree = new List<GameObject>();
            Collect(root.transform, tree);
            List<bool> before = tree.ConvertAll(go => go.activeInHierarchy);
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                GameObject go = tree[i];
                if (go.activeInHierarchy == before[i]) continue;
                foreach (Component c in go.Components.ToArray())
                {
                    if (before[i])
                    {
                        if (c is MonoBehaviour m && m.IsAwake && m.enabled)
                        {
                            Call(m, "OnDisable", null);
                            m.StopAllCoroutines();
                        }
                    }
                    else if (go.activeInHierarchy)
                        Enable(c);
                }
            }
        }

        private static void Collect(Transform t, List<GameObject> tree)
        {
            tree.Add(t.gameObject);
            foreach (Transform child in t) Collect(child, tree);
        }

        //-------------------------------------------------------------------------
        // coroutines

        internal static void Advance(Coroutine co)
        {
            if (!co.Routine.MoveNext())
            {
                co.IsStopped = true;
                return;
            }
            co.ResumeFrame = FrameCount + 1;
            WaitForSeconds wait = co.Routine.Current as WaitForSeconds;
            co.ResumeTime = CurrentTime + (wait != null ? wait.Seconds : 0f);
        }

        //-------------------------------------------------------------------------
        // Instantiate: the object with its children and components; public and [SerializeField]
        // fields are copied (all state of the engine's own components), and references to objects
        // inside the original point at their clones.

        internal static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            // The copy's root keeps the source's name here, while Unity's Instantiate adds
            // "(Clone)" to it.
            GameObject copy = CloneTree(source, map);
            // the copy wakes up, as an activation does, once all its fields are set
            copy.activeSelf = false;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            copy.SetActive(source.activeSelf);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name) { tag = source.tag, layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    bool isEngineField = t.Assembly == typeof(Object).Assembly;
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || !(isEngineField || f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    f.SetValue(to, MapValue(f.GetValue(from), map));
                }
            }
        }

        private static object MapValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object clone) ? clone : o;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(MapValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(MapValue(item, map));
                return copy;
            }
            // A field that holds a plain class instance (not an engine object, array or list) is
            // shared between the original and the copy here. Unity's serialization gives the copy
            // its own instance.
            return value;
        }
    }
}
