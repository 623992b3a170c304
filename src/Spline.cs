using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Catmull-Rom curve through every control point.
/// </summary>
public class Spline : MonoBehaviour
{
    // count points evenly spread over the curve's segments, first and last control point included
    public List<Vector2> GetSplinePoints(List<Vector2> controlPoints, int count)
    {
        List<Vector2> points = new List<Vector2>();
        int last = controlPoints.Count - 1;
        for (int k = 0; k < count; k++)
        {
            float t = (count > 1) ? (float)k * last / (count - 1) : 0;
            int i = Mathf.Max(0, Mathf.Min((int)t, last - 1));
            float u = t - i;

            Vector2 p0 = controlPoints[Mathf.Max(i - 1, 0)];
            Vector2 p1 = controlPoints[i];
            Vector2 p2 = controlPoints[Mathf.Min(i + 1, last)];
            Vector2 p3 = controlPoints[Mathf.Min(i + 2, last)];

            points.Add(0.5f * ((2f * p1) + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (u * u) + (3f * p1 - p0 - 3f * p2 + p3) * (u * u * u)));
        }
        return points;
    }
}
