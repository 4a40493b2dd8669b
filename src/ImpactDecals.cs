/*
 * Leaves scorch marks. Touch turns beam hits into marks, skipping hits too close to that emitter's
 * last mark, and Scorch places a mark on the ground below a given point. Each mark is a dark alpha
 * quad with a smaller additive glow quad under one root. Update, given the current time, cools and
 * then removes the glow, fades the dark quad over its last seconds and destroys expired marks. An
 * oldest-first, capped list and a per-emitter map of last hit points hold the state, and Clear
 * empties both.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace AtomicBreathMod;

public static class ImpactDecals
{
    /// <summary>
    /// A cracked, scorched patch of floor where the beam hit, with a hot
    /// glowing core that cools off first, after which the char fades out on its
    /// own (a map change sweeps whatever's still there).
    /// </summary>
    private class Decal
    {
        public GameObject Root;
        public GameObject GlowObject;
        public Material DarkMaterial;
        public Material GlowMaterial;
        public Color Glow;
        public float Born;
        public float Lifetime;
        public float GlowSeconds;
    }

    // Near-black, slightly warm char.
    private static readonly Color DarkColor = new Color(0.03f, 0.025f, 0.02f, 0.92f);
    /// <summary>
    /// Spawn evicts from the front of the list, which holds the oldest mark, to stay under this
    /// cap.
    /// </summary>
    private const int MaxDecals = 96;
    private const float MinSpacing = 0.7f;
    private const float ProbeBack = 0.7f;
    private const float ProbeLength = 1.8f;
    private const float GlowSeconds = 4f;
    private const float FadeSeconds = 5f;
    private const float BaseSize = 3.2f;
    private const float GlowSizeFactor = 0.85f;
    private const float HeadSafeDistance = 0.4f;
    private const float DarkAlpha = 0.92f;

    private static readonly List<Decal> decals = new();
    /// <summary>
    /// The stream end of each emitter's last mark, used only for spacing in Touch.
    /// </summary>
    private static readonly Dictionary<int, Vector3> lastPoints = new();

    /// <summary>Scorches the ground below <paramref name="center"/> (or the point
    /// itself if no ground is found), with a longer-lasting glow than a beam hit.</summary>
    public static void Scorch(Vector3 center, float size, Color glow, float lifetime)
    {
        if (!BreathSettings.FloorCracksEnabled.Value)
            return;

        Vector3 point = center;
        Vector3 normal = Vector3.up;
        // Looks from 2 units above center down to 4 units below it; if nothing is hit, the mark
        // goes at center facing up.
        if (Probe(center + Vector3.up * 2f, Vector3.down, 6f,
                  out Vector3 hitPoint, out Vector3 hitNormal))
        {
            point = hitPoint;
            normal = hitNormal;
        }
        // The glow lasts 8 seconds here, against 4 for a beam hit.
        Spawn(point, normal, size, glow, lifetime, 8f);
    }

    /// <summary>A real beam impact: the floor cooks under the hit point.</summary>
    public static void Touch(int emitterKey, Vector3 end, Vector3 forward, float widthScale, Color glow)
    {
        if (!BreathSettings.FloorCracksEnabled.Value)
            return;
        if (forward.sqrMagnitude < 0.0001f)
            return;

        // With widthScale 1, hits within 0.7 units of the last mark are dropped. Widths under 0.6
        // are floored, giving a minimum spacing of 0.42.
        float minSpacing = MinSpacing * Mathf.Max(0.6f, widthScale);
        if (lastPoints.TryGetValue(emitterKey, out Vector3 lastPoint) &&
            (lastPoint - end).sqrMagnitude < minSpacing * minSpacing)
        {
            return;
        }

        if (!Probe(end - forward * ProbeBack, forward, ProbeLength, out Vector3 point, out Vector3 normal))
            return;

        // Updated only after the probe finds a surface, so a miss does not block the next hit.
        lastPoints[emitterKey] = end;

        // widthScale 1 gives 3.2 × 1.15 = 3.68, jittered to between about 3.13 and 4.42.
        float size = BaseSize * (0.7f + 0.45f * widthScale) * Random.Range(0.85f, 1.2f);
        Spawn(point, normal, size, glow, BreathSettings.CrackLifetimeSeconds.Value, GlowSeconds);
    }

    public static void Update(float time)
    {
        // Walks backwards so RemoveAt leaves the indices still to be visited unchanged.
        for (int i = decals.Count - 1; i >= 0; i--)
        {
            Decal decal = decals[i];
            if (decal.Root == null)
            {
                decals.RemoveAt(i);
                continue;
            }

            float age = time - decal.Born;
            if (age >= decal.Lifetime)
            {
                Remove(decal);
                decals.RemoveAt(i);
                continue;
            }

            // Dark alpha holds at 0.92 until the last five seconds, then falls linearly to zero.
            float fade = Mathf.Clamp01((decal.Lifetime - age) / FadeSeconds);
            Color darkColor = DarkColor;
            darkColor.a = DarkAlpha * fade;
            MeshFx.SetColor(decal.DarkMaterial, darkColor);

            if (decal.GlowObject != null)
            {
                // The glow runs from 1 down to 0 over GlowSeconds. Once it is gone, its object is
                // destroyed and the null check skips this block, but its material lives on until
                // Remove.
                float glowFade = 1f - age / decal.GlowSeconds;
                if (glowFade <= 0f)
                {
                    Object.Destroy(decal.GlowObject);
                    decal.GlowObject = null;
                }
                else
                {
                    float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(time * 12f, decal.Born);
                    // At full heat the colour is the given glow, and it shifts towards orange as
                    // it cools. Per-decal noise, with Born as the second axis, makes the flicker
                    // factor 0.85 to 1.
                    Color glowColor = Color.Lerp(new Color(1f, 0.45f, 0.1f, 1f), decal.Glow, glowFade);
                    // Alpha falls with the square of glowFade, and the multiplier below scales
                    // alpha too. It starts at 1.8, matching Spawn; at glowFade 0.5, alpha is 0.25
                    // × flicker × 1.2.
                    glowColor.a = glowFade * glowFade * flicker;
                    // Keep some HDR for the bloom to catch.
                    MeshFx.SetColor(decal.GlowMaterial, glowColor * (0.6f + 1.2f * glowFade));
                }
            }
        }
    }

    /// <summary>Removes every scorch mark, e.g. on a level change.</summary>
    public static void Clear()
    {
        foreach (Decal decal in decals)
            Remove(decal);
        decals.Clear();
        lastPoints.Clear();
    }

    private const float SurfaceOffset = 0.03f;
    /// <summary>Local lift of the glow off the dark slab, so the two don't z-fight.</summary>
    private const float GlowOffset = 0.012f;

    /// <summary>
    /// Lifetime is floored at 6 seconds so the 5-second fade fits. The glow quad is 0.85 the size
    /// of the dark one.
    /// </summary>
    private static void Spawn(Vector3 point, Vector3 normal, float size, Color glow,
                              float lifetime, float glowSeconds)
    {
        while (decals.Count >= MaxDecals)
        {
            Remove(decals[0]);
            decals.RemoveAt(0);
        }

        // LookRotation with -normal points each quad's forward into the surface, and a random spin
        // about the normal varies the crack pattern.
        Quaternion facing = Quaternion.AngleAxis(Random.Range(0f, 360f), normal) *
                            Quaternion.LookRotation(-normal, AnyTangent(normal));

        GameObject root = new GameObject("BeamCrack");
        root.transform.position = point + normal * SurfaceOffset;
        root.transform.rotation = facing;

        // Each mark owns its two materials so they fade independently; Remove destroys them.
        Material darkMaterial = MeshFx.NewAlpha(MeshFx.CrackTexture);
        MeshFx.SetColor(darkMaterial, DarkColor);
        GameObject darkObject = MeshFx.CreateMeshObject(root.transform, "Crack", MeshFx.QuadMesh, darkMaterial);
        darkObject.transform.localScale = Vector3.one * size;

        Material glowMaterial = MeshFx.NewAdditive(MeshFx.CrackTexture);
        Color glowColor = glow;
        glowColor.a = 1f;
        // HDR so bloom catches it.
        MeshFx.SetColor(glowMaterial, glowColor * 1.8f);
        GameObject glowObject = MeshFx.CreateMeshObject(root.transform, "Molten", MeshFx.QuadMesh, glowMaterial);
        // The root's forward points into the surface, so local back points out along the normal.
        glowObject.transform.localPosition = Vector3.back * GlowOffset;
        glowObject.transform.localScale = Vector3.one * size * GlowSizeFactor;

        decals.Add(new Decal
        {
            Root = root,
            GlowObject = glowObject,
            DarkMaterial = darkMaterial,
            GlowMaterial = glowMaterial,
            Glow = glow,
            Born = Time.time,
            Lifetime = Mathf.Max(6f, lifetime),
            GlowSeconds = glowSeconds
        });
    }

    /// <summary>
    /// Destroying the root takes the child quads with it; both materials this mark created are
    /// destroyed as well.
    /// </summary>
    private static void Remove(Decal decal)
    {
        if (decal.Root != null)
            Object.Destroy(decal.Root);
        if (decal.DarkMaterial != null)
            Object.Destroy(decal.DarkMaterial);
        if (decal.GlowMaterial != null)
            Object.Destroy(decal.GlowMaterial);
    }

    /// <summary>
    /// Crossing with up degenerates for a near-vertical normal, so right is used instead.
    /// </summary>
    private static Vector3 AnyTangent(Vector3 normal)
    {
        Vector3 tangent = Vector3.Cross(normal, Vector3.up);
        if (tangent.sqrMagnitude < 0.001f)
            tangent = Vector3.Cross(normal, Vector3.right);
        return tangent.normalized;
    }

    /// <summary>
    /// Returns the nearest qualifying hit, skipping non-kinematic rigidbodies and colliders counted
    /// as the player's; the outs keep their defaults when nothing qualifies.
    /// </summary>
    private static bool Probe(Vector3 origin, Vector3 direction, float length,
                              out Vector3 point, out Vector3 normal)
    {
        point = Vector3.zero;
        normal = Vector3.up;

        Transform head = Player.Head;
        Vector3 playerPos = head != null ? head.position : origin;

        Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(origin, direction, length, ~0,
            QueryTriggerInteraction.Ignore);
        if (hits == null)
            return false;

        float best = float.MaxValue;
        bool found = false;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.distance >= best)
                continue;
            if (hit.collider.attachedRigidbody != null && !hit.collider.attachedRigidbody.isKinematic)
                continue;
            if (Combat.IsPlayerCollider(hit.collider, playerPos, HeadSafeDistance))
                continue;

            best = hit.distance;
            point = hit.point;
            normal = hit.normal;
            found = true;
        }

        return found;
    }
}
