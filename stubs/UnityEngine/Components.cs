// Stand-in for the Unity engine, written for this project (not the engine's code): the engine's
// components and assets, as data. Rigidbodies only move by their velocity (EngineHost.RunFrame);
// there is no gravity, collision, joint solving or drawing.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4 }
    public enum ForceMode2D { Force, Impulse }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    public class Rigidbody2D : Component
    {
        public float mass = 1f, gravityScale = 1f, drag, angularDrag = 0.05f, angularVelocity;
        public Vector2 velocity;
        public RigidbodyConstraints2D constraints;
        public RigidbodyInterpolation2D interpolation;
        public CollisionDetectionMode2D collisionDetectionMode;

        // An impulse changes the velocity by force / mass; a force does so over the frame time.
        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            velocity += force / mass * (mode == ForceMode2D.Impulse ? 1f : Time.deltaTime);
        }

        public void AddTorque(float torque, ForceMode2D mode)
        {
            angularVelocity += torque / mass * (mode == ForceMode2D.Impulse ? 1f : Time.deltaTime);
        }

        internal void Step(float dt)
        {
            Vector3 p = transform.position;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) == 0) p.x += velocity.x * dt;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) == 0) p.y += velocity.y * dt;
            transform.position = p;
        }
    }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody;
        public Vector2 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true, enableCollision;
    }
    public class HingeJoint2D : Joint2D { }
    public class DistanceJoint2D : Joint2D
    {
        public bool autoConfigureDistance = true;
    }

    public class PhysicsMaterial2D : Object { }
    public class Collider2D : Behaviour
    {
        public PhysicsMaterial2D sharedMaterial;
    }
    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points = new Vector2[0];
    }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 offset, size = new Vector2(1, 1);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Sprite : Object
    {
        internal Vector2 Size;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;

        // The sprite's size times the transform's world scale.
        public Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector2 size = sprite != null ? sprite.Size : Vector2.zero;
                return new Bounds(transform.position, new Vector3(size.x * Math.Abs(scale.x), size.y * Math.Abs(scale.y), 0));
            }
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
    }

    public class Material : Object
    {
        public Texture mainTexture;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class MeshRenderer : Renderer
    {
        // Each renderer gets its own material, as Unity's renderer.material does.
        [NonSerialized] private Material m_Material;
        public Material material
        {
            get { return m_Material ?? (m_Material = new Material()); }
            set { m_Material = value; }
        }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f, aspect = 16f / 9f;
    }
}

namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public string sortingLayerName = "Default";
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    // The scripts name this namespace but use nothing from it.
    internal class Placeholder { }
}
