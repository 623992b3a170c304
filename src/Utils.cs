/*
 * Turns level data kept as comma-separated numbers into vectors and number or string lists, and
 * back, always with the invariant culture. It also finds a child by tag and turns a vector into an
 * angle.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// String forms of the level data and small helpers. Lists are written as comma-separated numbers.
/// </summary>
public static class Utils
{
    // what GetEdgeDirectionAt gives off the edge
    public const float InvalidValue = float.MaxValue;

    private const char Separator = ',';

    public static Transform GetFirstChildObjectWithTag(Transform parent, string tag)
    {
        foreach (Transform t in parent)
        {
            if (t.tag == tag)
                return t;
        }
        return null;
    }

    // direction angle in degrees
    public static float VectorToAngle(Vector2 v)
    {
        // Atan2 gives -180..180 degrees: (0, 1) gives 90, and (-1, 0) gives 180.
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    //-------------------------------------------------------------------------
    // parsers

    // "x,y,z"
    public static Vector3 Vector3FromString(string str)
    {
        List<float> f = FloatListFromString(str);
        // At least three numbers are needed; any extra ones are ignored.
        return new Vector3(f[0], f[1], f[2]);
    }

    // x,y of each point when isXYOnly, else x,y,z
    public static string Vector3ListToString(List<Vector3> list, bool isXYOnly)
    {
        List<string> values = new List<string>();
        foreach (Vector3 v in list)
        {
            // The invariant culture keeps the decimal point a dot, so no number can contain the
            // comma separator.
            values.Add(v.x.ToString(CultureInfo.InvariantCulture));
            values.Add(v.y.ToString(CultureInfo.InvariantCulture));
            if (!isXYOnly)
                values.Add(v.z.ToString(CultureInfo.InvariantCulture));
        }
        return string.Join(Separator, values);
    }

    // reads what Vector3ListToString(list, true) writes, adding the offsets
    public static List<Vector2> Vector2ListfromString(string str, float xOffset, float yOffset)
    {
        List<float> f = FloatListFromString(str);
        List<Vector2> list = new List<Vector2>();
        // Values are read two at a time and a trailing odd value is dropped: "1,2,3" with offsets
        // 10 and 0 gives one point, (11, 2).
        for (int i = 0; i + 1 < f.Count; i += 2)
        {
            list.Add(new Vector2(f[i] + xOffset, f[i + 1] + yOffset));
        }
        return list;
    }

    // reads what Vector3ListToString(list, false) writes
    public static List<Vector3> Vector3ListfromString(string str)
    {
        List<float> f = FloatListFromString(str);
        List<Vector3> list = new List<Vector3>();
        // One or two values left over after the last triple are dropped.
        for (int i = 0; i + 2 < f.Count; i += 3)
        {
            list.Add(new Vector3(f[i], f[i + 1], f[i + 2]));
        }
        return list;
    }

    public static List<int> IntListfromString(string str)
    {
        return StringToStringList(str).ConvertAll(int.Parse);
    }

    public static List<string> StringToStringList(string str)
    {
        // An empty string splits into one empty entry, so the number parsers throw FormatException
        // on it.
        return new List<string>(str.Split(Separator));
    }

    private static List<float> FloatListFromString(string str)
    {
        return StringToStringList(str).ConvertAll(s => float.Parse(s, CultureInfo.InvariantCulture));
    }
}
