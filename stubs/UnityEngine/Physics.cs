// Stand-in for Unity's physics queries: rays and capsules against every live BoxCollider.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Collider collider { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
}

public class Collider : Component
{
    public bool isTrigger { get; set; }

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = new(1f, 1f, 1f);

    internal Vector3 ToLocal(Vector3 point) => Quaternion.Inverse(transform.rotation) * (point - transform.position) - center;

    internal float DistanceTo(Vector3 point)
    {
        Vector3 local = ToLocal(point), half = size * 0.5f;
        return new Vector3(Outside(local.x, half.x), Outside(local.y, half.y), Outside(local.z, half.z)).magnitude;
    }

    private static float Outside(float value, float half) => MathF.Max(0f, MathF.Abs(value) - half);
}

public sealed class Rigidbody : Component
{
}

public struct LayerMask
{
    /// <summary>
    /// The layer names are this fixed list, so Unity's built-in TransparentFX layer gives -1 here;
    /// in Unity, names come from the project's layer settings.
    /// </summary>
    private static readonly string[] Layers = { "Default", "", "Ignore Raycast", "piece", "piece_nonsolid", "terrain", "static_solid", "vehicle" };

    public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

    /// <summary>
    /// A name that is not in the list still adds a bit here, because NameToLayer gives -1, while
    /// Unity's GetMask leaves unknown names out of the mask.
    /// </summary>
    public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
}

public static class Physics
{
    /// <summary>
    /// Every layer except 2, Ignore Raycast.
    /// </summary>
    public const int DefaultRaycastLayers = ~(1 << 2);

    private static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction query) =>
        GameObject.Live.Where(o => (layerMask & 1 << o.layer) != 0).SelectMany(o => o.components.OfType<BoxCollider>())
            .Where(box => !(box.isTrigger && query == QueryTriggerInteraction.Ignore));

    /// <summary>
    /// Each box is hit at most once, where the ray enters it; a ray that starts inside a box does
    /// not hit it.
    /// </summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        int count = 0;
        Vector3 dir = direction.normalized;
        foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
        {
            Vector3 o = box.ToLocal(origin), d = Quaternion.Inverse(box.transform.rotation) * dir, half = box.size * 0.5f;
            float near = 0f, far = maxDistance;
            int entered = -1;
            for (int axis = 0; axis < 3 && near <= far; axis++)
            {
                if (MathF.Abs(d[axis]) < 1e-7f)
                {
                    if (MathF.Abs(o[axis]) > half[axis]) far = -1f;
                    continue;
                }
                float t1 = (-half[axis] - o[axis]) / d[axis], t2 = (half[axis] - o[axis]) / d[axis];
                if (MathF.Min(t1, t2) > near) { near = MathF.Min(t1, t2); entered = axis; }
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            if (entered < 0 || near > far || count == results.Length) continue;
            Vector3 normal = entered == 0 ? Vector3.right : entered == 1 ? Vector3.up : Vector3.forward;
            results[count++] = new RaycastHit
            {
                collider = box, distance = near, point = origin + dir * near, normal = box.transform.rotation * normal * -MathF.Sign(d[entered])
            };
        }
        return count;
    }

    /// <summary>
    /// Whether a capsule overlaps any box: the distance from a box to the capsule's axis is convex
    /// along the axis, so a ternary search finds its least value.
    /// </summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
        {
            float low = 0f, high = 1f;
            for (int i = 0; i < 60; i++)
            {
                float a = low + (high - low) / 3f, b = high - (high - low) / 3f;
                if (box.DistanceTo(Vector3.Lerp(start, end, a)) <= box.DistanceTo(Vector3.Lerp(start, end, b))) high = b;
                else low = a;
            }
            if (box.DistanceTo(Vector3.Lerp(start, end, low)) <= radius) return true;
        }
        return false;
    }
}
