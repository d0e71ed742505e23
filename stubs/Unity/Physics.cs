// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): rays, sphere casts and line
// casts really tested against the spheres and axis-aligned boxes of active objects.
namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public enum RigidbodyInterpolation { None }

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public abstract class Collider : Component
{
    // Where a sphere of the given radius moving from origin along dir (unit) first touches this
    // collider, or null; a start already touching it is not a hit, as in Unity.
    internal abstract float? Enter(Vector3 origin, Vector3 dir, float radius);
}

public sealed class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;

    internal override float? Enter(Vector3 origin, Vector3 dir, float radius)
    {
        var r = this.radius + radius;
        var to = origin - transform.position;
        var b = Vector3.Dot(to, dir);
        var c = to.sqrMagnitude - r * r;
        var disc = b * b - c;
        if (c <= 0f || disc < 0f)
            return null;
        var t = -b - MathF.Sqrt(disc);
        return t >= 0f ? t : null;
    }
}

// Axis-aligned whatever the rotation: enough for the ground, walls and rocks of the stand-in game.
public sealed class BoxCollider : Collider
{
    public Vector3 size { get; set; } = new(1, 1, 1);

    internal override float? Enter(Vector3 origin, Vector3 dir, float radius)
    {
        var centre = transform.position;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            float o = Axis(origin, axis), d = Axis(dir, axis), half = Axis(size, axis) / 2f + radius;
            float lo = Axis(centre, axis) - half, hi = Axis(centre, axis) + half;
            if (MathF.Abs(d) < 1e-9f)
            {
                if (o < lo || o > hi)
                    return null;
                continue;
            }
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            enter = MathF.Max(enter, MathF.Min(t1, t2));
            exit = MathF.Min(exit, MathF.Max(t1, t2));
        }
        return enter <= exit && enter > 0f ? enter : null;
    }

    private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        => Cast(origin, direction, 0f, maxDistance, layerMask, out hitInfo);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        => Cast(origin, direction, radius, maxDistance, layerMask, out hitInfo);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(start, end - start, 0f, Vector3.Distance(start, end), layerMask, out hitInfo);

    // The nearest collider in the mask along the way; the point is where the sphere touches it.
    private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, out RaycastHit hit)
    {
        hit = default;
        var dir = direction.normalized;
        if (dir.sqrMagnitude < 0.5f)
            return false;
        foreach (var c in Object.FindObjectsOfType<Collider>())
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.Enter(origin, dir, radius) is not { } t
                || t > maxDistance || (hit.collider != null && t >= hit.distance))
                continue;
            var centre = origin + dir * t;
            hit = new RaycastHit { distance = t, collider = c, point = radius > 0f ? Surface(c, centre, radius) : centre };
        }
        return hit.collider != null;
    }

    // The point of the collider's surface that a sphere centred at centre touches.
    private static Vector3 Surface(Collider c, Vector3 centre, float radius)
    {
        if (c is SphereCollider s)
            return centre + (s.transform.position - centre).normalized * radius;
        var b = (BoxCollider)c;
        var (p, h) = (b.transform.position, b.size / 2f);
        return new Vector3(Math.Clamp(centre.x, p.x - h.x, p.x + h.x), Math.Clamp(centre.y, p.y - h.y, p.y + h.y),
            Math.Clamp(centre.z, p.z - h.z, p.z + h.z));
    }
}
