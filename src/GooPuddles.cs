/*
 * Turns stream hits into puddles. Touch either grows the emitter's most recent puddle when the new
 * end lands near it, or probes for a surface and has Spawn build a textured quad and a steam
 * emitter there. Update is given the current time on each call. It grows, fades, heats and burns
 * each puddle, and destroys those whose life, counted from the last refresh, has run out. The
 * state lives in an oldest-first list of puddles, capped by evicting its head, and in a map from
 * each emitter to its last puddle; Clear empties both.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace AtomicBreathMod;

/// <summary>
/// Soft-edged puddles of dark goo left where spit lands. A puddle spreads out
/// when it lands, burns whatever stands in it while it is still hot, steams
/// harder when it hits something, and fades away at the end of its life.
/// Repeated hits close to the last puddle grow that puddle instead of making
/// a new one.
/// </summary>
public static class GooPuddles
{
    private static Texture2D blobTexture;
    private static Material blobMaterial;

    /// <summary>
    /// Built on first read and cached, so every puddle shares one wobbly outline; it is rebuilt
    /// only if the cached object reads as null.
    /// </summary>
    public static Texture2D BlobTexture => blobTexture != null ? blobTexture : (blobTexture = BuildBlobTexture());
    /// <summary>
    /// Shared material on the blob texture. Spawn makes its own material per puddle instead, so
    /// each puddle can fade on its own alpha.
    /// </summary>
    public static Material BlobMaterial => blobMaterial != null ? blobMaterial : (blobMaterial = MeshFx.NewAlpha(BlobTexture));

    // Near-black goo with a slightly warm cast.
    private static readonly Color GooColor = new Color(0.015f, 0.012f, 0.01f, 1f);
    /// <summary>
    /// Two identical stops, so anything tinted with DropTint stays the flat goo colour.
    /// </summary>
    private static readonly Color[] GooTint = { GooColor, GooColor };
    public static Color[] DropTint => GooTint;
    private static readonly Color[] SteamTint =
    {
        new Color(0.75f, 0.75f, 0.75f, 0.32f),
        new Color(0.85f, 0.85f, 0.85f, 0.1f)
    };
    /// <summary>
    /// Spawn evicts from the front of the list, which holds the oldest puddle, to stay under this
    /// cap.
    /// </summary>
    private const int MaxPuddles = 64;
    private const int BlobTextureSize = 128;
    private const float BlobBaseRadius = 0.36f;
    private const float BlobRadiusWobble = 0.08f;
    private const float BlobEdgeSoftness = 0.025f;
    private const float SurfaceOffset = 0.02f;
    private const float MinSpacing = 0.6f;
    private const float ProbeBack = 0.6f;
    private const float ProbeLength = 2.4f;
    private const float FallbackProbeHeight = 0.5f;
    private const float FallbackProbeLength = 3f;
    private const float BaseSize = 2.4f;
    private const float GrowPerTouch = 0.12f;
    private const float MaxGrowFactor = 2.6f;
    private const float SpreadSeconds = 0.6f;
    private const float FadeSeconds = 4f;
    private const float BurnFraction = 0.65f;
    private const float DamageTickSeconds = 0.25f;
    /// <summary>
    /// Length of the vertical segment below the head that Burn treats as the player's body.
    /// </summary>
    private const float PlayerBodyHeight = 1.9f;
    private const float HeadSafeDistance = 0.4f;
    private const float DamageRadiusFactor = 0.48f;
    private const float DamageLift = 0.35f;
    private const float SteamRate = 4f;
    private const float SteamSizzleBoost = 3f;
    private const float SizzleSeconds = 0.6f;

    private class Puddle
    {
        public GameObject Root;
        public GameObject GooObject;
        public Material GooMaterial;
        public ParticleSystem Steam;
        public Vector3 Center;
        /// <summary>
        /// The stream's end that made the puddle. Touches join by it, not by Center, because the
        /// probe can land beside a body that the stream hit.
        /// </summary>
        public Vector3 End;
        public Vector3 Normal;
        public Vector3 Stretch;
        public float BaseSize;
        public float Size;
        public float Born;
        public float Refreshed;
        public float Lifetime;
        public float NextDamageTime;
        public float SizzleUntil;
        public bool DamagesNpcs;
        public bool HurtsLocalPlayer;
    }

    /// <summary>
    /// Ordered by creation: records are only appended, so index 0 is the oldest live puddle.
    /// </summary>
    private static readonly List<Puddle> puddles = new();
    /// <summary>
    /// An entry may still point at a puddle that was evicted or has expired, which Touch guards
    /// against with Contains.
    /// </summary>
    private static readonly Dictionary<int, Puddle> lastPuddles = new();

    public static void Touch(int emitterKey, Vector3 end, Vector3 arrival, float widthScale, bool damagesNpcs)
    {
        // A near-zero arrival vector gives no usable probe direction, so the hit is ignored.
        if (arrival.sqrMagnitude < 0.0001f)
            return;

        // Example with widthScale 1: minSpacing is 0.6, so a fresh puddle accepts joins within 0.6
        // units of its End. After one join Size/BaseSize is 1.12, and the squared limit becomes
        // 0.36 × 1.12, which is about 0.63 units. Widths under 0.6 are floored, so thin streams
        // still merge.
        float minSpacing = MinSpacing * Mathf.Max(0.6f, widthScale);
        if (lastPuddles.TryGetValue(emitterKey, out Puddle last) &&
            last.Root != null && puddles.Contains(last) &&
            (last.End - end).sqrMagnitude < minSpacing * minSpacing * Mathf.Max(1f, last.Size / last.BaseSize))
        {
            // Still landing close by: the new shot joins this puddle.
            last.Size = Mathf.Min(last.BaseSize * MaxGrowFactor, last.Size + GrowPerTouch * last.BaseSize);
            // Refreshed drives both the lifetime and the heat clock, so a join re-heats the puddle
            // and restarts its countdown. Growth caps at 2.6 × BaseSize, which is reached on the
            // fourteenth join.
            last.Refreshed = Time.time;
            return;
        }

        // The first cast runs along the stream from 0.6 arrival-lengths behind the end. If it
        // misses, a second cast goes straight down from just above the end. If neither finds a
        // surface, no puddle is made.
        if (!Probe(end - arrival * ProbeBack, arrival, ProbeLength, out Vector3 point, out Vector3 normal) &&
            !Probe(end + Vector3.up * FallbackProbeHeight, Vector3.down, FallbackProbeLength, out point, out normal))
        {
            return;
        }

        // With widthScale 1 this is 2.4 × 1.2 = 2.88, jittered to between about 2.45 and 3.46.
        float size = BaseSize * (0.7f + 0.5f * widthScale) * Random.Range(0.85f, 1.2f);
        Puddle puddle = Spawn(point, normal, size, damagesNpcs);
        // Set after Spawn, so later joins compare against the stream end rather than the probed
        // point.
        puddle.End = end;
        lastPuddles[emitterKey] = puddle;
    }

    public static void Update(float time)
    {
        Transform head = Player.Head;

        // Walks backwards so RemoveAt does not shift records still to be visited.
        for (int i = puddles.Count - 1; i >= 0; i--)
        {
            Puddle puddle = puddles[i];
            if (puddle.Root == null)
            {
                // A level change can tear down our child objects while the sweep
                // list still holds the puddle. Drop the stale record and free its own
                // material; Remove skips the dead root instead of calling Destroy on it.
                Remove(puddle);
                puddles.RemoveAt(i);
                continue;
            }

            // Timed from Refreshed, not Born, so joins extend the puddle's life.
            float alive = time - puddle.Refreshed;
            if (alive >= puddle.Lifetime)
            {
                Remove(puddle);
                puddles.RemoveAt(i);
                continue;
            }

            // Spreads out from a blob to its full size over a moment, then holds.
            float grow = Mathf.SmoothStep(0.3f, 1f, Mathf.Clamp01((time - puddle.Born) / SpreadSeconds));
            Vector3 targetScale = puddle.Stretch * (puddle.Size * grow);
            // The scale eases 20% of the way to the target on each call, so how fast it spreads
            // depends on the call rate. Spawn's starting scale of size × 0.3 matches the 0.3 floor
            // of grow.
            puddle.GooObject.transform.localScale =
                Vector3.Lerp(puddle.GooObject.transform.localScale, targetScale, 0.2f);

            // Alpha stays 1 until the last four seconds, then falls linearly; with Lifetime 10 it
            // is 0.5 at 8 seconds.
            float fade = Mathf.Clamp01((puddle.Lifetime - alive) / FadeSeconds);
            Color gooColor = GooColor;
            gooColor.a = fade;
            MeshFx.SetColor(puddle.GooMaterial, gooColor);

            // Heat reaches zero at 65% of the lifetime. With Lifetime 10 it is 0.5 at 3.25 seconds
            // and 0 from 6.5 seconds on, after which steam stops and burns end.
            float heat = Mathf.Clamp01(1f - alive / (puddle.Lifetime * BurnFraction));
            float sizzleBoost = time < puddle.SizzleUntil ? SteamSizzleBoost : 1f;
            ParticleSystem.EmissionModule emission = puddle.Steam.emission;
            // Steam follows heat, triples while the puddle sizzles, and scales with the square
            // root of size, so a grown puddle steams more but not in proportion.
            emission.rateOverTime = SteamRate * heat * sizzleBoost * Mathf.Sqrt(puddle.Size);
            ParticleSystem.ShapeModule shape = puddle.Steam.shape;
            shape.radius = puddle.Size * 0.32f;

            // Each puddle burns at most every 0.25 seconds. Burn multiplies its damage by the tick
            // length, so totals follow the per-second settings.
            if (heat <= 0f || time < puddle.NextDamageTime)
                continue;
            puddle.NextDamageTime = time + DamageTickSeconds;
            Burn(puddle, heat, head, time);
        }
    }

    /// <summary>Removes every puddle, e.g. on a level change.</summary>
    public static void Clear()
    {
        foreach (Puddle puddle in puddles)
            Remove(puddle);
        puddles.Clear();
        lastPuddles.Clear();
    }

    /// <summary>
    /// Applies one damage tick. It hurts the local player if the puddle is flagged for that and
    /// they stand in it, then attacks NPC colliders inside the burn sphere. Either kind of hit
    /// opens the sizzle window that boosts the steam.
    /// </summary>
    private static void Burn(Puddle puddle, float heat, Transform head, float time)
    {
        float radius = puddle.Size * DamageRadiusFactor;
        // Measured from a point lifted 0.35 off the surface so that it reaches into legs and
        // bodies.
        Vector3 source = puddle.Center + puddle.Normal * DamageLift;

        // The local player is burned by puddles that don't target NPCs, unless protected.
        if (puddle.HurtsLocalPlayer && head != null && !Combat.PlayerProtected)
        {
            // This reduces to a vector 1.9 straight down, and the next lines find the point of
            // that head-to-feet segment nearest the source. Example: head at height 1.7 and source
            // at 0.35 give t = (1.35 × 1.9) / 3.61 ≈ 0.71, a point at height 0.35. So only the
            // horizontal distance against radius (1.15 for size 2.4) decides the hit.
            Vector3 body = head.position + Vector3.down * PlayerBodyHeight - head.position;
            float t = Mathf.Clamp01(Vector3.Dot(source - head.position, body) / Mathf.Max(0.01f, body.sqrMagnitude));
            if ((head.position + body * t - source).sqrMagnitude <= radius * radius)
            {
                Combat.DamageLocalPlayer(BreathSettings.GooPlayerBurnPerSecond.Value * heat * DamageTickSeconds);
                puddle.SizzleUntil = time + SizzleSeconds;
            }
        }

        if (!puddle.DamagesNpcs || !BreathSettings.DamageEnabled.Value)
            return;

        float npcDamage = BreathSettings.GooNpcBurnPerSecond.Value * heat * DamageTickSeconds;
        if (npcDamage <= 0f)
            return;

        // With no head transform, the burn source itself is passed as the player position.
        Vector3 playerPos = head != null ? head.position : source;

        Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(source, radius);
        if (hits == null)
            return;

        // Each overlapping collider gets its own attack, so a body with several colliders in range
        // takes several attacks per tick.
        foreach (Collider collider in hits)
        {
            if (collider == null || Combat.IsPlayerCollider(collider, playerPos, HeadSafeDistance))
                continue;

            Combat.SendAttack(collider, puddle.Center, puddle.Normal, npcDamage);
            puddle.SizzleUntil = time + SizzleSeconds;
        }
    }

    /// <summary>
    /// Evicts the oldest puddles to make room, builds a root on the surface with a goo quad and a
    /// steam emitter, and registers the record; the caller sets End.
    /// </summary>
    private static Puddle Spawn(Vector3 point, Vector3 normal, float size, bool damagesNpcs)
    {
        while (puddles.Count >= MaxPuddles)
        {
            Remove(puddles[0]);
            puddles.RemoveAt(0);
        }

        // LookRotation with -normal points the quad's forward into the surface, and a random spin
        // about the normal varies each splat's outline.
        Quaternion facing = Quaternion.AngleAxis(Random.Range(0f, 360f), normal) *
                            Quaternion.LookRotation(-normal, AnyTangent(normal));
        // The uneven x and y stretch, later multiplied by size in Update, turns the round blob
        // into an oval.
        Vector3 stretch = new Vector3(Random.Range(0.8f, 1.1f), Random.Range(0.9f, 1.3f), 1f);

        GameObject root = new GameObject("GooSplat");
        root.transform.position = point + normal * SurfaceOffset;
        root.transform.rotation = facing;

        // Each puddle owns this material so Update can fade its alpha alone; Remove destroys it.
        Material gooMaterial = MeshFx.NewAlpha(BlobTexture);
        MeshFx.SetColor(gooMaterial, GooColor);

        GameObject gooObject = MeshFx.CreateMeshObject(root.transform, "Goo", MeshFx.QuadMesh, gooMaterial);
        gooObject.transform.localScale = stretch * (size * 0.3f);

        // Emission rate starts at 0 because Update sets the real rate from heat on every call.
        ParticleSystem steam = VisualsPlus.Create(root.transform, "GooSteam", ParticleFx.SmokePuffMaterial,
            new SystemSpec
            {
                MinSize = 0.18f, MaxSize = 0.45f, Lifetime = 2.6f,
                MinSpeed = 0.25f, MaxSpeed = 0.6f, Rate = 0f,
                Shape = ParticleSystemShapeType.Cone, ShapeRadius = size * 0.32f, ConeAngle = 18f,
                MaxScreenSize = 0.12f, Gravity = -0.025f, Grow = true,
                StartColor = Color.white, MaxParticles = 80
            },
            SteamTint, 0.2f);
        // Turned about so the steam rises out of the surface rather than into it.
        steam.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
        ParticleFx.AddSpin(steam, 0.5f);
        ParticleFx.AddTurbulence(steam, 0.35f, 0.6f, 0.6f);
        Visuals.SetPlaying(steam, true);

        // Lifetime is floored at 5 seconds so the four-second fade has room. A puddle hurts the
        // local player exactly when it does not damage NPCs.
        Puddle puddle = new Puddle
        {
            Root = root,
            GooObject = gooObject,
            GooMaterial = gooMaterial,
            Steam = steam,
            Center = point,
            Normal = normal,
            Stretch = stretch,
            BaseSize = size,
            Size = size,
            Born = Time.time,
            Refreshed = Time.time,
            Lifetime = Mathf.Max(5f, BreathSettings.GooStickSeconds.Value),
            DamagesNpcs = damagesNpcs,
            HurtsLocalPlayer = !damagesNpcs
        };
        puddles.Add(puddle);
        return puddle;
    }

    /// <summary>
    /// Destroying the root also takes the child goo and steam objects; the puddle's own material is
    /// destroyed separately.
    /// </summary>
    private static void Remove(Puddle puddle)
    {
        if (puddle.Root != null)
            Object.Destroy(puddle.Root);
        if (puddle.GooMaterial != null)
            Object.Destroy(puddle.GooMaterial);
    }

    /// <summary>
    /// Returns a unit vector perpendicular to normal, used as the up hint for LookRotation.
    /// Crossing with up degenerates for a near-vertical normal, hence the fallback to right.
    /// </summary>
    private static Vector3 AnyTangent(Vector3 normal)
    {
        Vector3 tangent = Vector3.Cross(normal, Vector3.up);
        if (tangent.sqrMagnitude < 0.001f)
            tangent = Vector3.Cross(normal, Vector3.right);
        return tangent.normalized;
    }

    /// <summary>
    /// Returns the nearest hit, skipping non-kinematic rigidbodies and the player's own colliders.
    /// RaycastAll results are unordered, so the loop tracks the smallest distance itself. The outs
    /// keep their defaults when it returns false.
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

    /// <summary>
    /// Paints white pixels whose alpha carries the shape, so the material colour alone sets the
    /// tint.
    /// </summary>
    private static Texture2D BuildBlobTexture()
    {
        Texture2D texture = new Texture2D(BlobTextureSize, BlobTextureSize, TextureFormat.RGBA32, false);
        float seed = Random.Range(0f, 50f);
        for (int y = 0; y < BlobTextureSize; y++)
        {
            for (int x = 0; x < BlobTextureSize; x++)
            {
                // Pixel centres are mapped to -0.5..0.5 around the texture centre.
                float u = (x + 0.5f) / BlobTextureSize - 0.5f;
                float v = (y + 0.5f) / BlobTextureSize - 0.5f;
                float radius = Mathf.Sqrt(u * u + v * v);
                float angle = Mathf.Atan2(v, u);
                // Noise is sampled around a circle in noise space, so the edge wobble meets itself
                // at the angle seam without a jump. The random seed varies the outline on each
                // build.
                float wobble = Mathf.PerlinNoise(seed + 2f + Mathf.Cos(angle) * 1.6f,
                                                 seed + 2f + Mathf.Sin(angle) * 1.6f) - 0.5f;
                // With Perlin output near 0..1, the edge sits at 0.36 ± 0.08 of the texture width,
                // inside the 0.5 border.
                float edge = BlobBaseRadius + BlobRadiusWobble * wobble * 2f;
                // Alpha is 1 beyond 0.025 inside the edge and ramps to 0 at the edge; for example,
                // a pixel 0.0125 inside gets 0.5.
                float alpha = Mathf.Clamp01((edge - radius) / BlobEdgeSoftness);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // Clamp keeps the transparent border from wrapping onto the opposite side when the texture
        // is sampled.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }
}
