using UnityEngine;

/// <summary>
/// Follows its target along x and zooms to keep it in view; the finish gate can stop both.
/// </summary>
public class MainCameraScript : MonoBehaviour
{
    public static MainCameraScript Instance;

    public Transform TargetT;
    public float MinOrthographicSize = 5f;
    public float ViewMargin = 2f;

    private Camera Cam;
    private float MaxXLimit = float.MaxValue;
    private bool IsZoomFrozen;

    // world x of the view's left and right edges
    public float MinX
    {
        get { return transform.position.x - HalfWidth; }
    }

    public float MaxX
    {
        get { return transform.position.x + HalfWidth; }
    }

    private float HalfWidth
    {
        get { return Cam.orthographicSize * Cam.aspect; }
    }

    private void Awake()
    {
        Instance = this;
        Cam = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        if (!IsZoomFrozen)
            Cam.orthographicSize = Mathf.Max(MinOrthographicSize, Mathf.Abs(TargetT.position.y - transform.position.y) + ViewMargin);

        Vector3 pos = transform.position;
        pos.x = Mathf.Min(TargetT.position.x, MaxXLimit - HalfWidth);
        transform.position = pos;
    }

    // the right edge may not pass where it is now
    public void SetMaxXLimit()
    {
        MaxXLimit = MaxX;
    }

    public void FreezeZoom()
    {
        IsZoomFrozen = true;
    }
}
