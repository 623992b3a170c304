// Stand-in for the Unity engine, written for this project (not the engine's code): objects, game
// objects, components and scripts, with the messages the engine sends to scripts.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private string m_Name = string.Empty;
        public virtual string name { get { return m_Name; } set { m_Name = value; } }
        [NonSerialized] internal bool IsDestroyed;

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.IsDestroyed; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if (!a || !b) return !a && !b;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        // Waits for the end of the frame.
        public static void Destroy(Object o) { if (o) EngineHost.PendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        internal virtual void DestroyNow() { IsDestroyed = true; }

        public static T Instantiate<T>(T original) where T : Object { return (T)EngineHost.Clone(original); }

        // The components of that type on active objects.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> list = new List<T>();
            foreach (GameObject go in EngineHost.Objects)
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal List<Component> Components = new List<Component>();
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag is set that is not defined
        /// in the project.
        /// </summary>
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.Objects.Add(this);
        }
        public GameObject() : this("New Game Object") { }

        public bool activeInHierarchy
        {
            get { return !IsDestroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        internal void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (activeInHierarchy) EngineHost.Enable(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t && !c.IsDestroyed) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in Components)
                if (c is T t && !c.IsDestroyed) list.Add(t);
            return list.ToArray();
        }

        public void SetActive(bool value)
        {
            if (value != activeSelf) EngineHost.ChangeHierarchy(this, () => activeSelf = value);
        }

        // Calls the named method on every script of this object that has it.
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour m && !m.IsDestroyed) EngineHost.Call(m, methodName, value);
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            if (activeInHierarchy) EngineHost.ChangeHierarchy(this, () => activeSelf = false);
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            transform.SetParentRaw(null);
            foreach (Component c in Components) c.Remove();
            EngineHost.Objects.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject Owner;
        public GameObject gameObject { get { return Owner; } internal set { Owner = value; } }
        public Transform transform { get { return Owner.transform; } }
        public string tag { get { return Owner.tag; } set { Owner.tag = value; } }
        public override string name { get { return Owner.name; } set { Owner.name = value; } }
        public T GetComponent<T>() { return Owner.GetComponent<T>(); }
        public T[] GetComponents<T>() { return Owner.GetComponents<T>(); }

        internal virtual void Remove() { IsDestroyed = true; }
        internal override void DestroyNow()
        {
            if (this is Transform || IsDestroyed) return;
            Remove();
            Owner.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (value == m_Enabled) return;
                m_Enabled = value;
                if (this is MonoBehaviour m && m.IsAwake && gameObject.activeInHierarchy)
                    EngineHost.Call(m, value ? "OnEnable" : "OnDisable", null);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool IsAwake, IsStarted;

        internal bool IsLive { get { return !IsDestroyed && enabled && gameObject.activeInHierarchy; } }

        // Runs the routine at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub also starts coroutines on inactive objects, where Unity refuses and logs
            // an error.
            Coroutine co = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(co);
            EngineHost.Advance(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineHost.Coroutines)
                if (co.Owner == this) co.IsStopped = true;
        }

        internal override void Remove()
        {
            // OnDestroy is never sent here, while Unity sends it to a script that was awake when
            // the script is destroyed.
            if (IsAwake && enabled && gameObject.activeInHierarchy) EngineHost.Call(this, "OnDisable", null);
            StopAllCoroutines();
            base.Remove();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool IsStopped;
        internal int ResumeFrame;
        internal float ResumeTime;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }
}
