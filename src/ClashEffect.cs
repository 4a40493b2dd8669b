/*
 * Builds and animates the visual for two breaths meeting: three orb particle systems, two spark
 * emitters, two shockwave rings, eight crackling arcs, a light and a looping sound, all parented
 * under one root object. The constructor creates everything and leaves it switched off. SetColors
 * stores two colour pairs and tints the parts, and SetActive starts or stops the particles, lines
 * and sound together. Tick is called each frame with a contact point, beam axis, strength and
 * time, and moves, resizes and recolours every part. Destroy stops the sound and removes the root.
 */
using UnityEngine;
namespace AtomicBreathMod;

// The moment two breaths smash: a blazing double orb hovering between the muzzles
// where they meet, crackling arcs, shockwave rings and a contest of white-hot
// sparks. Every part is a small programmed system, so several can play at once.
public class ClashEffect
{
    private const int RingPoints = 48;
    private const int ArcCount = 8;
    private const int ArcPoints = 12;
    private const float RingCycleSeconds = 0.55f;
    private const float RingMaxRadius = 5f;
    private const float ArcRefreshSeconds = 0.04f;
    private const float OrbMinSize = 4f;
    private const float OrbMaxSize = 11f;
    private const float OrbScreenCap = 0.5f;

    private readonly GameObject root;
    private readonly ParticleSystem orbWhite;
    private readonly ParticleSystem orbA;
    private readonly ParticleSystem orbB;
    private readonly ParticleSystem sparksA;
    private readonly ParticleSystem sparksB;
    private readonly Light light;
    private readonly LineRenderer[] rings = new LineRenderer[2];
    private readonly LineRenderer[] arcs = new LineRenderer[ArcCount];
    /// <summary>
    /// Scratch buffers shared by every ring and every arc; their lengths match the positionCount
    /// that CreateLine gives each line.
    /// </summary>
    private readonly Vector3[] ringPoints = new Vector3[RingPoints];
    private readonly Vector3[] arcPoints = new Vector3[ArcPoints];

    private Color coreA = Color.white;
    private Color glowA = Color.cyan;
    private Color coreB = Color.white;
    private Color glowB = Color.red;
    /// <summary>
    /// Earliest time the arcs may be re-rolled; it starts at zero, so the first Tick always rolls
    /// them.
    /// </summary>
    private float nextArcTime;
    /// <summary>
    /// Non-null only between SetActive(true) and SetActive(false) or Destroy.
    /// </summary>
    private LoopingSound sound;

    // Lowest level of the clash sound; it rises with the strength of the clash.
    private const float SoundMinLevel = 0.55f;

    public ClashEffect()
    {
        root = new GameObject("AtomicClash");
        // The root must exist first, because every system, line and the light is parented to its
        // transform.
        orbWhite = Visuals.CreateSystem(root.transform, "OrbWhite", Visuals.GlowMaterial, BigOrbSpec(1f));
        orbA = Visuals.CreateSystem(root.transform, "OrbA", Visuals.GlowMaterial, BigOrbSpec(1.3f));
        orbB = Visuals.CreateSystem(root.transform, "OrbB", Visuals.GlowMaterial, BigOrbSpec(1.3f));
        sparksA = Visuals.CreateSystem(root.transform, "SparksA", Visuals.GlowMaterial, SparkSpec());
        sparksB = Visuals.CreateSystem(root.transform, "SparksB", Visuals.GlowMaterial, SparkSpec());

        for (int index = 0; index < rings.Length; index++)
        {
            rings[index] = CreateLine("Ring" + index, RingPoints, true);
        }
        for (int index = 0; index < ArcCount; index++)
        {
            arcs[index] = CreateLine("Arc" + index, ArcPoints, false);
        }

        light = Visuals.CreateLight(root.transform, "ClashLight", 40f);
        // Starts hidden, with the light at zero and no sound, until the caller activates it.
        SetActive(false);
    }

    /// <summary>
    /// Unity makes a destroyed GameObject compare equal to null, so this becomes false once the
    /// root has been destroyed.
    /// </summary>
    public bool IsValid => root != null;

    public void SetColors(Color newCoreA, Color newGlowA, Color newCoreB, Color newGlowB)
    {
        coreA = newCoreA;
        glowA = newGlowA;
        coreB = newCoreB;
        glowB = newGlowB;
        Visuals.SetStartColor(orbA, glowA);
        Visuals.SetStartColor(orbB, glowB);
        Visuals.SetStartColor(orbWhite, Color.white);
        Visuals.SetStartColor(sparksA, Color.Lerp(coreA, glowA, 0.4f));
        Visuals.SetStartColor(sparksB, Color.Lerp(coreB, glowB, 0.4f));
        // Halfway between the two glows, then pulled halfway to white; cyan and red give (0.5,
        // 0.5, 0.5), which becomes 0.75 grey.
        light.color = Color.Lerp(glowA, glowB, 0.5f) * 0.5f + Color.white * 0.5f;
    }

    public void SetActive(bool active)
    {
        if (!IsValid)
        {
            return;
        }
        Visuals.SetPlaying(orbWhite, active);
        Visuals.SetPlaying(orbA, active);
        Visuals.SetPlaying(orbB, active);
        Visuals.SetPlaying(sparksA, active);
        Visuals.SetPlaying(sparksB, active);
        foreach (LineRenderer ring in rings)
        {
            ring.enabled = active;
        }
        foreach (LineRenderer arc in arcs)
        {
            arc.enabled = active;
        }
        if (!active)
        {
            // Tick is the only place that raises the intensity, so it must be zeroed here or the
            // light would stay lit.
            light.intensity = 0f;
        }
        // A repeated SetActive(true) keeps the existing sound instead of starting a second one.
        if (active && sound == null)
        {
            sound = BreathAudio.StartClash(root.transform, root.transform.position);
        }
        else if (!active && sound != null)
        {
            sound.Stop();
            sound = null;
        }
    }

    public void Tick(Vector3 point, Vector3 axis, float strength, float time)
    {
        if (!IsValid)
        {
            return;
        }
        float glow = BreathSettings.GlowIntensity.Value;
        // A near-zero axis cannot be normalised, so forward stands in.
        Vector3 across = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.forward;
        root.transform.position = point;

        // A pair of orbs, one per style colour either side of the contact point,
        // with the white core always right in the middle.
        float size = Mathf.Lerp(OrbMinSize, OrbMaxSize, strength) * Mathf.Min(glow, 2f)
                   * (0.9f + 0.2f * Mathf.PerlinNoise(time * 25f, 1.3f));
        // Worked example: strength 0.5, glow 1 and noise 0.5 give a size of 7.5 × 1 × 1 = 7.5.
        // Lerp clamps strength, and glow counts at most 2 here.
        SetOrbSize(orbWhite, size);
        SetOrbSize(orbA, size * 0.8f);
        SetOrbSize(orbB, size * 0.8f);
        // Each coloured orb sits 12% of the size from the centre, 0.9 at size 7.5, with A on the
        // negative side of the axis.
        orbA.transform.position = point - across * size * 0.12f;
        orbB.transform.position = point + across * size * 0.12f;

        // Side is perpendicular to both the axis and up, falling back to right when the axis is
        // near vertical. Sparks A spray along it and B the opposite way.
        Vector3 side = Vector3.Cross(across, Vector3.up).sqrMagnitude > 0.01f ? Vector3.Cross(across, Vector3.up) : Vector3.right;
        sparksA.transform.rotation = Quaternion.LookRotation(side);
        sparksB.transform.rotation = Quaternion.LookRotation(-sparksA.transform.forward);
        ParticleSystem.EmissionModule emissionA = sparksA.emission;
        // At strength 0.5 each emitter spawns 260 sparks per second.
        emissionA.rateOverTime = 120f + 280f * strength;
        ParticleSystem.EmissionModule emissionB = sparksB.emission;
        emissionB.rateOverTime = 120f + 280f * strength;

        // Unlike orb size, the light takes the full glow setting, and noise varies it between 85%
        // and 115%.
        light.intensity = (30f + 40f * strength) * glow * (0.85f + 0.3f * Mathf.PerlinNoise(time * 40f, 8.1f));
        light.range = 30f + 40f * strength;

        UpdateRings(point, across, strength, time);
        UpdateArcs(point, across, strength, time);

        // The sound swells with the strain, so the longer the stalemate drags on the
        // more it sounds like the two breaths are fighting rather than waiting.
        if (sound != null)
        {
            sound.SetPosition(point);
            // The level runs from 0.55 at strength 0 to 1 at strength 1, and the pitch from 0.9 to
            // 1.15.
            sound.SetLevel(SoundMinLevel + (1f - SoundMinLevel) * strength);
            sound.SetPitch(0.9f + 0.25f * strength);
        }
    }

    public void Destroy()
    {
        // A second call skips both steps once the sound is cleared and the root reads as
        // destroyed.
        if (sound != null)
        {
            sound.Stop();
            sound = null;
        }
        if (root != null)
        {
            Object.Destroy(root);
        }
    }

    // Expanding shockwave rings that fade as they grow.
    private void UpdateRings(Vector3 point, Vector3 axis, float strength, float time)
    {
        // Side and binormal span the plane across the axis, and the rings are drawn in that plane.
        Vector3 side = Vector3.Cross(axis, Vector3.up);
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.right;
        }
        side.Normalize();
        Vector3 binormal = Vector3.Cross(side, axis);
        const float Tau = 2f * Mathf.PI;
        for (int index = 0; index < rings.Length; index++)
        {
            // The rings run half a cycle apart; at time 0.275 ring 0 is at phase 0.5 and ring 1
            // has just restarted.
            float phase = Mathf.Repeat(time / RingCycleSeconds + index * 0.5f, 1f);
            // With strength 0.5 the ring grows from 0.5 to 5.5, so phase 0.5 gives a radius of 3.
            float radius = Mathf.Lerp(0.5f, RingMaxRadius * (0.6f + strength), phase);
            for (int pointIndex = 0; pointIndex < RingPoints; pointIndex++)
            {
                // Dividing by RingPoints − 1 puts the last point at a full turn, on top of the
                // first, so the circle closes without loop.
                float angle = pointIndex / (float)(RingPoints - 1) * Tau;
                ringPoints[pointIndex] = point + (side * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * radius;
            }
            rings[index].SetPositions(ringPoints);
            // The width shrinks from 1.2 to 0.5 as the ring grows, while the alpha fades from 0.9
            // to 0.
            rings[index].widthMultiplier = 0.5f + 0.7f * (1f - phase);
            // Ring 0 is tinted a quarter of the way from glowA to glowB, and ring 1 three
            // quarters.
            Color ringColour = Color.Lerp(glowA, glowB, index * 0.5f + 0.25f);
            ringColour.a = (1f - phase) * 0.9f;
            VisualsPlus.SetLineColor(rings[index], ringColour);
        }
    }

    // Short-lived crackling arcs flung from the centre, re-rolled every few hundredths of a second.
    private void UpdateArcs(Vector3 point, Vector3 axis, float strength, float time)
    {
        // Arcs are re-rolled at most once per ArcRefreshSeconds of the caller's clock, so they
        // flicker at a fixed pace.
        if (time < nextArcTime)
        {
            return;
        }
        nextArcTime = time + ArcRefreshSeconds;
        foreach (LineRenderer arc in arcs)
        {
            Vector3 direction = Random.onUnitSphere;
            // At strength 0 an arc reaches 2.5 to 5, and at strength 1 up to 11.
            float reach = Random.Range(2.5f, 5f + 6f * strength);
            Vector3 jitterAxis = Vector3.Cross(direction, Random.onUnitSphere).normalized;
            for (int index = 0; index < ArcPoints; index++)
            {
                // Amount runs from 0 at the centre to 1 at the tip, so each arc starts exactly at
                // the point and wanders up to ±0.5 near its end.
                float amount = index / (float)(ArcPoints - 1);
                arcPoints[index] = point
                    + direction * reach * amount
                    + jitterAxis * Random.Range(-0.5f, 0.5f) * amount;
            }
            arc.SetPositions(arcPoints);
            arc.widthMultiplier = Random.Range(0.06f, 0.14f);
            // Each arc is white mixed with up to 60% of one side's glow.
            VisualsPlus.SetLineColor(arc, Color.Lerp(Color.white, Random.value > 0.5f ? glowA : glowB, Random.Range(0f, 0.6f)));
        }
    }

    private static void SetOrbSize(ParticleSystem system, float size)
    {
        ParticleSystem.MainModule main = system.main;
        // Each new particle gets a random start size between 85% and 100% of the given size.
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.85f, size);
    }

    /// <summary>
    /// These sizes only apply until the first Tick, after which SetOrbSize overrides the start size
    /// every frame.
    /// </summary>
    private static SystemSpec BigOrbSpec(float sizeScale)
    {
        return new SystemSpec
        {
            MinSize = 4f * sizeScale,
            MaxSize = 5.5f * sizeScale,
            Lifetime = 0.2f,
            MinSpeed = 0f,
            MaxSpeed = 0.3f,
            Rate = 36f,
            Shape = ParticleSystemShapeType.Sphere,
            ShapeRadius = 0.2f,
            MaxScreenSize = OrbScreenCap
        };
    }

    private static SystemSpec SparkSpec()
    {
        return new SystemSpec
        {
            MinSize = 0.1f,
            MaxSize = 0.28f,
            Lifetime = 1.4f,
            MinSpeed = 8f,
            MaxSpeed = 40f,
            Rate = 160f,
            Gravity = 0.6f,
            Shape = ParticleSystemShapeType.Cone,
            ShapeRadius = 0.4f,
            ConeAngle = 80f,
            MaxScreenSize = 0.03f
        };
    }

    private LineRenderer CreateLine(string name, int points, bool ring)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        // Points are computed in world coordinates, so the lines ignore the root's movement.
        line.useWorldSpace = true;
        line.positionCount = points;
        VisualsPlus.StyleSoftLine(line);
        if (ring)
        {
            // Rings close themselves by repeating their first point, so loop stays off.
            line.loop = false;
        }
        return line;
    }
}
