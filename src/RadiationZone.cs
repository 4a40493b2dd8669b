/*
 * Runs one fallout cloud. The constructor builds a root object holding three particle layers, a
 * sickness emitter, a glow light and a Geiger loop, and the owner then calls Update each frame
 * while IsAlive is true. Update derives a 0..1 level from elapsed time and uses it to drive
 * emission rates and the light. It doses the local player by horizontal distance from the centre,
 * and on half-second ticks it damages other colliders when damage is enabled both for this zone
 * and in settings. Dispose stops the sound and destroys the root; Update calls it itself once the
 * lifetime ends, and any later call does nothing.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ParticleSystem = UnityEngine.ParticleSystem;

namespace AtomicBreathMod;

/// <summary>
/// A lingering radioactive fallout cloud over a blast site. It ramps up, glows and hazes
/// for a while, then decays and fades out. It sickens the player inside it with a Geiger
/// click and a pulsing green tint, and hurts anything else inside it, weaker towards the edge.
/// </summary>
public class RadiationZone
{
    /// <summary>
    /// The cloud radius is 1.15 times the blast radius. Decay begins halfway through the configured
    /// time and bottoms out at 35%.
    /// </summary>
    private const float RadiusFactor = 1.15f;
    private const float RampSeconds = 2f;
    private const float FadeSeconds = 12f;
    private const float DecayStartFraction = 0.5f;
    private const float DecayFloor = 0.35f;
    /// <summary>
    /// At the rim the dose is 30% of the centre dose. Nothing more than 40 units above or below the
    /// centre gets any dose.
    /// </summary>
    private const float EdgeDoseFloor = 0.3f;
    private const float HeightLimit = 40f;

    /// <summary>
    /// Other colliders are damaged every 0.5 s, at most 600 of them per tick.
    /// </summary>
    private const float DamageTickSeconds = 0.5f;
    private const int MaxDamageColliders = 600;
    private const float PlayerSafeDistance = 0.6f;

    /// <summary>
    /// Bounds for the squared size scale, which multiplies every emission rate.
    /// </summary>
    private const float MinAreaScale = 0.5f;
    private const float MaxAreaScale = 6f;

    private const float MoteBaseRate = 110f;
    private const float MoteMinSize = 0.05f;
    private const float MoteMaxSize = 0.18f;
    private const float MoteLifetime = 6f;
    private const float MoteMinRise = 0.3f;
    private const float MoteMaxRise = 1.3f;
    private const float MoteHeight = 0.2f;
    private const float MoteTurbulence = 0.5f;
    private const float MoteFrequency = 0.4f;
    private const int MoteMaxParticles = 1500;

    private const float HazeBaseRate = 16f;
    private const float HazeMinSize = 4f;
    private const float HazeMaxSize = 9f;
    private const float HazeLifetime = 7f;
    private const float HazeHeight = 0.8f;
    private const float HazeMinRise = 0.1f;
    private const float HazeMaxRise = 0.5f;
    private const float HazeSpin = 0.2f;
    private const int HazeMaxParticles = 300;

    private const float SparkBaseRate = 10f;
    private const float SparkMinSize = 0.3f;
    private const float SparkMaxSize = 0.9f;
    private const float SparkLifetime = 0.12f;
    private const float SparkHeight = 1.5f;
    private const int SparkMaxParticles = 60;

    private const float LightIntensity = 4f;
    private const float LightRangeFactor = 1.3f;
    private const float LightFlickerSpeed = 9f;
    private const float LightFlickerRange = 0.45f;
    private const float LightHeight = 3f;

    private const float SicknessEyeDistance = 0.35f;
    private const float SicknessSize = 3f;
    private const float SicknessParticleLife = 0.08f;
    private const float SicknessMaxAlpha = 0.3f;
    private const float SicknessPulseHz = 1.2f;
    private const float SicknessPulseAmount = 0.3f;

    private const float GeigerMinPitch = 0.55f;
    private const float GeigerMaxPitch = 2f;
    private const float GeigerIdleLevel = 0.15f;

    private static readonly Color[] MoteTint =
    {
        new(0.65f, 1f, 0.45f, 0.9f),
        new(0.35f, 1f, 0.25f, 1f),
        new(0.2f, 0.7f, 0.1f, 0.4f)
    };

    private static readonly Color[] HazeTint =
    {
        new(0.3f, 0.9f, 0.25f, 0.1f),
        new(0.2f, 0.85f, 0.15f, 0.2f),
        new(0.1f, 0.5f, 0.05f, 0.04f)
    };

    private static readonly Color SparkColor = new(0.8f, 1f, 0.7f, 1f);
    private static readonly Color LightColor = new(0.45f, 1f, 0.3f);
    private static readonly Color SicknessColor = new(0.35f, 1f, 0.25f, 1f);

    private readonly GameObject root;
    private readonly ParticleSystem motes;
    private readonly ParticleSystem haze;
    private readonly ParticleSystem sparks;
    private readonly ParticleSystem sickness;
    private readonly Light glowLight;
    private readonly LoopingSound geiger;

    private readonly Vector3 center;
    private readonly float radius;
    private readonly float totalSeconds;
    private readonly float areaScale;
    private readonly bool dealsDamage;

    /// <summary>
    /// damageTimer starts at zero, so the first Update that allows damage ticks at once.
    /// </summary>
    private float elapsed;
    private float damageTimer;
    private bool disposed;

    /// <summary>
    /// Life covers the configured time, the 12 s fade, and one more haze lifetime so the last haze
    /// particles can finish. Example: 30 s configured gives 49 s in total.
    /// </summary>
    public bool IsAlive => !disposed && elapsed < totalSeconds + FadeSeconds + HazeLifetime;

    public RadiationZone(Vector3 blastCenter, float blastRadius, float sizeScale, bool damageEnabled)
    {
        center = blastCenter;
        // Example: a blast radius of 10 gives 11.5, while a blast radius of 2 gives 2.3, which is
        // raised to 5.
        radius = Mathf.Max(5f, blastRadius * RadiusFactor);
        totalSeconds = Mathf.Max(4f, BreathSettings.RadiationSeconds.Value);
        // Example: size scale 2 gives 4, while 0.5 gives 0.25, which is clamped up to 0.5.
        areaScale = Mathf.Clamp(sizeScale * sizeScale, MinAreaScale, MaxAreaScale);
        dealsDamage = damageEnabled;

        root = new GameObject("AtomicRadiation");
        root.transform.position = blastCenter;

        // Every layer starts at rate 0 and loops. Update sets the real rate each frame, so nothing
        // emits before the first Update.
        motes = CreateLayer(
            "RadiationMotes",
            MoteHeight,
            Visuals.GlowMaterial,
            new SystemSpec
            {
                MinSize = MoteMinSize,
                MaxSize = MoteMaxSize,
                Lifetime = MoteLifetime,
                MinSpeed = MoteMinRise,
                MaxSpeed = MoteMaxRise,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = radius,
                Loop = true,
                MaxScreenSize = 0.02f,
                StartColor = Color.white,
                MaxParticles = MoteMaxParticles
            },
            MoteTint,
            0.2f);
        ParticleFx.AddTurbulence(motes, MoteTurbulence, MoteFrequency, 0.6f);

        haze = CreateLayer(
            "RadiationHaze",
            HazeHeight,
            ParticleFx.FirePuffMaterial,
            new SystemSpec
            {
                MinSize = HazeMinSize,
                MaxSize = HazeMaxSize,
                Lifetime = HazeLifetime,
                MinSpeed = HazeMinRise,
                MaxSpeed = HazeMaxRise,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = radius,
                Loop = true,
                MaxScreenSize = 0.45f,
                Grow = true,
                StartColor = Color.white,
                MaxParticles = HazeMaxParticles
            },
            HazeTint,
            0.3f);
        ParticleFx.AddSpin(haze, HazeSpin);

        // Sparks have no speed and live 0.12 s, so they show as brief flashes scattered across the
        // disc.
        sparks = CreateLayer(
            "RadiationSparks",
            SparkHeight,
            Visuals.GlowMaterial,
            new SystemSpec
            {
                MinSize = SparkMinSize,
                MaxSize = SparkMaxSize,
                Lifetime = SparkLifetime,
                MinSpeed = 0f,
                MaxSpeed = 0f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = radius,
                Loop = true,
                MaxScreenSize = 0.08f,
                StartColor = SparkColor,
                MaxParticles = SparkMaxParticles
            },
            null,
            0.01f);

        // This emitter spawns nothing on its own; UpdateSickness emits one particle into it per
        // frame.
        sickness = Visuals.CreateSystem(
            root.transform,
            "RadiationSickness",
            Visuals.GlowMaterial,
            new SystemSpec
            {
                MinSize = SicknessSize,
                MaxSize = SicknessSize,
                Lifetime = SicknessParticleLife,
                Rate = 0f,
                MaxScreenSize = 10f,
                Shape = ParticleSystemShapeType.Sphere,
                ShapeRadius = 0.001f,
                StartColor = SicknessColor,
                MaxParticles = 16
            });
        Visuals.SetPlaying(sickness, true);

        glowLight = Visuals.CreateLight(root.transform, "RadiationGlow", radius * LightRangeFactor);
        glowLight.transform.localPosition = Vector3.up * LightHeight;
        glowLight.color = LightColor;
        // Intensity starts at zero, and Update drives it from the level.
        glowLight.intensity = 0f;

        geiger = BreathAudio.StartGeiger(root.transform, blastCenter);
    }

    public void Update(float deltaTime)
    {
        if (disposed)
        {
            return;
        }

        elapsed += deltaTime;

        // The check runs after elapsed advances, so the frame that crosses the end disposes
        // instead of updating.
        if (!IsAlive)
        {
            Dispose();
            return;
        }

        float level = Level();

        SetRate(motes, MoteBaseRate * level * areaScale);
        SetRate(haze, HazeBaseRate * level * areaScale);
        SetRate(sparks, SparkBaseRate * level * areaScale);

        // Perlin noise sampled along time dims the light by up to about 45%.
        float flicker = 1f - (LightFlickerRange *
            Mathf.PerlinNoise(elapsed * LightFlickerSpeed, 0.91f));
        glowLight.intensity = LightIntensity * level * flicker;

        Transform head = BoneLib.Player.Head;
        // The dose combines distance from the centre with the time level. Without a head there is
        // no dose.
        float dose = head != null ? DoseAt(head.position) * level : 0f;

        UpdateSickness(head, dose);
        UpdateGeiger(head, dose, level);

        if (dose > 0f)
        {
            // Scaling by deltaTime keeps the damage per second the same at any frame rate.
            Combat.DamageLocalPlayer(BreathSettings.RadiationPlayerDamagePerSecond.Value *
                dose * deltaTime);
        }

        if (dealsDamage && BreathSettings.DamageEnabled.Value)
        {
            IrradiateOthers(head, level, deltaTime);
        }
    }

    /// <summary>
    /// A second call returns at once. Destroying root also removes the layers and the light,
    /// because they are its children.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;

        if (geiger != null)
        {
            geiger.Stop();
        }

        if (root != null)
        {
            UnityEngine.Object.Destroy(root);
        }
    }

    /// <summary>
    /// Multiplies the smaller of a 2 s ramp-in and a 12 s fade-out by a decay. The decay holds at 1
    /// for the first half of the configured time, then falls linearly to 0.35 by its end. With 20 s
    /// configured, the level is 0.5 at 1 s and 0.675 at 15 s. At 26 s it is 0.5 * 0.35 = 0.175.
    /// </summary>
    private float Level()
    {
        float rise = Mathf.Clamp01(elapsed / RampSeconds);
        float fade = Mathf.Clamp01((totalSeconds + FadeSeconds - elapsed) / FadeSeconds);

        float decayStart = totalSeconds * DecayStartFraction;
        float decay;

        if (elapsed <= decayStart)
        {
            decay = 1f;
        }
        else
        {
            // Max(1, ...) keeps the divisor positive; with the 4 s minimum it is already at least
            // 2.
            decay = Mathf.Lerp(
                1f,
                DecayFloor,
                Mathf.Clamp01((elapsed - decayStart) / Mathf.Max(1f, totalSeconds - decayStart)));
        }

        return Mathf.Min(rise, fade) * decay;
    }

    /// <summary>
    /// Only horizontal distance counts, with height limited by a separate ±40 check. The dose falls
    /// linearly from 1 at the centre to 0.3 at the rim, so halfway out it is 0.65, and it is 0
    /// beyond the rim.
    /// </summary>
    private float DoseAt(Vector3 position)
    {
        float dx = position.x - center.x;
        float dz = position.z - center.z;
        float distance = Mathf.Sqrt(dx * dx + dz * dz);

        if (distance > radius || Mathf.Abs(position.y - center.y) > HeightLimit)
        {
            return 0f;
        }

        return Mathf.Lerp(1f, EdgeDoseFloor, distance / radius);
    }

    private void UpdateSickness(Transform head, float dose)
    {
        // Very small doses are skipped, so no near-invisible tint is emitted.
        if (sickness == null || head == null || dose <= 0.001f)
        {
            return;
        }

        // pulse swings between 0.7 and 1 at 1.2 Hz. Alpha is 0.3 × dose × pulse, which peaks at
        // 0.3 at the centre at full level.
        float pulse = 1f - (SicknessPulseAmount *
            (0.5f + 0.5f * Mathf.Sin(elapsed * SicknessPulseHz * Mathf.PI * 2f)));

        ParticleSystem.EmitParams burst = default;
        // The particle is placed 0.35 units in front of the head and lives 0.08 s, so the tint
        // lasts only while frames keep emitting.
        burst.position = head.position + head.forward * SicknessEyeDistance;
        burst.velocity = Vector3.zero;
        burst.startLifetime = SicknessParticleLife;
        burst.startSize = SicknessSize;
        burst.startColor = new Color(
            SicknessColor.r,
            SicknessColor.g,
            SicknessColor.b,
            SicknessMaxAlpha * dose * pulse);

        sickness.Emit(burst, 1);
    }

    private void UpdateGeiger(Transform head, float dose, float level)
    {
        if (geiger == null)
        {
            return;
        }

        if (head != null)
        {
            geiger.SetPosition(head.position);
        }

        // inZone uses the raw position test, so anyone inside the zone hears at least the 0.15
        // idle level. Pitch uses dose times level, and dose already includes the level, so pitch
        // falls with the square of the level.
        bool inZone = head != null && DoseAt(head.position) > 0f;
        geiger.SetLevel(inZone ? GeigerIdleLevel + (0.85f * dose) : 0f);
        geiger.SetPitch(Mathf.Lerp(GeigerMinPitch, GeigerMaxPitch, dose * level));
    }

    private void IrradiateOthers(Transform head, float level, float deltaTime)
    {
        // The timer counts down by frame time and resets to 0.5 s on each tick.
        damageTimer -= deltaTime;

        if (damageTimer > 0f)
        {
            return;
        }

        damageTimer = DamageTickSeconds;

        // The damage setting is read on every tick, and a value of zero or less skips the overlap
        // query.
        float damage = BreathSettings.RadiationNpcDamagePerSecond.Value;

        if (damage <= 0f)
        {
            return;
        }

        // origin is passed to the player check and falls back to the centre when there is no head.
        Vector3 origin = head != null ? head.position : center;
        // The query covers a sphere of the zone radius, and DoseAt then applies its own horizontal
        // and vertical limits to each hit.
        Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(center, radius);

        if (hits == null)
        {
            return;
        }

        int processed = 0;

        foreach (Collider collider in hits)
        {
            if (collider == null)
            {
                continue;
            }

            // The count includes skipped player and zero-dose colliders, so the cap limits the
            // work per tick rather than the number of hits dealt.
            if (++processed > MaxDamageColliders)
            {
                break;
            }

            if (Combat.IsPlayerCollider(collider, origin, PlayerSafeDistance))
            {
                continue;
            }

            float dose = DoseAt(collider.bounds.center) * level;

            if (dose <= 0f)
            {
                continue;
            }

            // Each tick deals per-second damage × dose × 0.5 s, aimed upward from one unit below
            // the collider centre. Example: 10 per second at dose 0.65 deals 3.25.
            Combat.SendAttack(
                collider,
                collider.bounds.center + Vector3.down,
                Vector3.up,
                damage * dose * DamageTickSeconds);
        }
    }

    private ParticleSystem CreateLayer(
        string name,
        float height,
        Material material,
        SystemSpec spec,
        Color[] tint,
        float fadeIn)
    {
        // Each layer gets its own anchor at the given height. The -90° x rotation turns the circle
        // emitter's local XY plane into the horizontal plane.
        GameObject anchor = new(name + "Anchor");
        anchor.transform.SetParent(root.transform, false);
        anchor.transform.localPosition = Vector3.up * height;
        anchor.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

        ParticleSystem system = VisualsPlus.Create(anchor.transform, name, material, spec, tint, fadeIn);

        var shape = system.shape;
        shape.radius = radius;
        // A thickness of 1 spawns particles across the whole disc rather than only on its rim.
        shape.radiusThickness = 1f;

        // Started once here; Update only sets the rate.
        Visuals.SetPlaying(system, true);
        return system;
    }

    /// <summary>
    /// Writing through the emission handle changes the live system. A rate of zero stops new
    /// particles, while existing ones live out their lifetime.
    /// </summary>
    private static void SetRate(ParticleSystem system, float rate)
    {
        var emission = system.emission;
        emission.rateOverTime = rate;
    }
}
