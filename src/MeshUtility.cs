using UnityEngine;

/// <summary>
/// Builds the quad segments of edges and platforms from the segment pool.
/// </summary>
public static class MeshUtility
{
    // A quad from p0..p3 (relative to origin) with two triangles, under parent at origin. The
    // texture is loaded by name; an unknown or empty name gives none.
    public static void CreateEdgeMesh(Vector2 p0, Vector2 uv0, Vector2 p1, Vector2 uv1, Vector2 p2, Vector2 uv2, Vector2 p3, Vector2 uv3,
        string textureName, string objName, string tag, Transform parent, Vector3 origin)
    {
        GameObject seg = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Edge_Segment);
        seg.name = objName;
        seg.tag = tag;
        seg.transform.rotation = Quaternion.identity;
        seg.transform.localScale = Vector3.one;
        seg.transform.parent = parent;
        seg.transform.position = origin;

        Vector2 o = origin;
        Mesh mesh = new Mesh();
        mesh.vertices = new Vector3[] { p0 - o, p1 - o, p2 - o, p3 - o };
        mesh.uv = new Vector2[] { uv0, uv1, uv2, uv3 };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        seg.GetComponent<MeshFilter>().mesh = mesh;

        seg.GetComponent<MeshRenderer>().material.mainTexture = string.IsNullOrEmpty(textureName) ? null : Resources.Load<Texture2D>(textureName);
    }
}
