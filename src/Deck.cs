/*
 * Finds a spot on a ship's deck where a player can stand. Points spread over the ship's float
 * collider are each cast straight down. The first point passes when its nearest hit on that same
 * ship is flat enough, above the water and has clear headroom.
 */
using UnityEngine;

namespace WeldeTo;

internal static class Deck
{
    /// <summary>
    /// Fractions of the float collider's x and z size, tried in this order, with the centre tried
    /// last. On a collider 4 wide and 10 long, (0.19, 0.18) lands 0.76 across and 1.8 along from
    /// the centre.
    /// </summary>
    private static readonly Vector2[] Samples =
    {
        new Vector2(0f, 0.18f), new Vector2(0.19f, 0.18f), new Vector2(-0.19f, 0.18f),
        new Vector2(0f, -0.18f), new Vector2(0.19f, -0.18f), new Vector2(-0.19f, -0.18f),
        new Vector2(0f, 0.33f), new Vector2(0f, -0.33f), Vector2.zero
    };

    /// <summary>
    /// Shared hit buffer, overwritten for every sample point; a single cast reports at most 32
    /// hits.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    private static readonly int Solids = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain", "vehicle");

    internal static bool TryFind(Ship ship, out Vector3 position)
    {
        position = default;
        BoxCollider hull = ship.m_floatCollider;
        if (!hull) return false;
        Rigidbody body = ship.GetComponent<Rigidbody>();
        foreach (Vector2 sample in Samples)
        {
            Vector3 point = hull.transform.TransformPoint(hull.center + new Vector3(sample.x * hull.size.x, 0f, sample.y * hull.size.z));
            float water = Floating.GetLiquidLevel(point, 1f, LiquidType.All);
            // Starts at least 6 above the hull point and 3 above the water, and casts 9 down. The
            // default raycast layers are every layer except 2 (Unity's Ignore Raycast).
            int count = Physics.RaycastNonAlloc(new Vector3(point.x, Mathf.Max(point.y + 6f, water + 3f), point.z), Vector3.down,
                Hits, 9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            RaycastHit best = default;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                Collider collider = hit.collider;
                if (collider == hull) continue;
                // Keeps the closest hit on a collider of this ship, matched either by a shared
                // rigidbody or by a Ship parent. Hits on other ships, terrain or the float
                // collider itself never count.
                if ((body && collider.attachedRigidbody == body || collider.GetComponentInParent<Ship>() == ship) &&
                    (best.collider == null || hit.distance < best.distance))
                    best = hit;
            }
            // Rejects a surface whose normal has y below 0.65, which is steeper than about 49
            // degrees. It also rejects a surface less than 0.1 above the water, or a sample point
            // where nothing on the ship was hit.
            if (best.collider == null || best.normal.y < 0.65f || best.point.y < water + 0.1f) continue;
            Vector3 standing = best.point + Vector3.up * 0.15f;
            // The capsule's sphere centres sit 0.32 and 1.48 above the standing point with radius
            // 0.3. It therefore spans 0.02 to 1.78 above that point, or 0.17 to 1.93 above the
            // deck, and only listed solid layers block it.
            if (!Physics.CheckCapsule(standing + Vector3.up * 0.32f, standing + Vector3.up * 1.48f, 0.3f, Solids, QueryTriggerInteraction.Ignore))
            {
                position = standing;
                return true;
            }
        }
        return false;
    }
}
