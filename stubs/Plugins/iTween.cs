// Stand-in for the iTween animation plug-in: only PointOnPath, which RandomCamera's intro fly-through calls.
using UnityEngine;

public class iTween
{
    /// <summary>
    /// The point at fraction t (0..1, clamped) along a Catmull-Rom curve that passes through every
    /// point of the path; each segment between two points takes an equal share of t, and the ends are
    /// extended by mirroring the second and the second-to-last point.
    /// </summary>
    public static Vector3 PointOnPath(Vector3[] path, float t)
    {
        int n = path.Length;
        if (n == 1) return path[0];
        t = t > 1f ? 1f : (t > 0f ? t : 0f);
        int segments = n - 1;
        float u = t * segments;
        int i = (int)u;
        if (i > segments - 1) i = segments - 1;
        float s = u - i;
        Vector3 b = path[i];
        Vector3 c = path[i + 1];
        Vector3 a = i > 0 ? path[i - 1] : Mirror(b, c);
        Vector3 d = i + 2 < n ? path[i + 2] : Mirror(c, b);
        return new Vector3(Spline(a.x, b.x, c.x, d.x, s), Spline(a.y, b.y, c.y, d.y, s), Spline(a.z, b.z, c.z, d.z, s));
    }

    // p reflected through the point 'centre'.
    private static Vector3 Mirror(Vector3 centre, Vector3 p)
    {
        return new Vector3(2f * centre.x - p.x, 2f * centre.y - p.y, 2f * centre.z - p.z);
    }

    // Uniform Catmull-Rom between b (s = 0) and c (s = 1).
    private static float Spline(float a, float b, float c, float d, float s)
    {
        return 0.5f * (2f * b + (c - a) * s + (2f * a - 5f * b + 4f * c - d) * s * s + (3f * b - a - 3f * c + d) * s * s * s);
    }
}
