/*
 * Builds procedural particle textures on first use, wraps them in materials through MeshFx, and
 * keeps each one in a static field so every later effect reuses the same object. It also offers
 * helpers that set spin, noise, buoyancy, size over life, stretched rendering and sorting order on
 * an existing ParticleSystem. The material getters read the texture getters, so FirePuffMaterial
 * builds PuffTexture if that texture is not yet cached. Each helper changes only the modules it
 * touches, so the helpers can run in any order. Every texture build draws fresh random Perlin
 * seeds, so its grain differs each time.
 */
using UnityEngine;
using ParticleSystem = UnityEngine.ParticleSystem;

namespace AtomicBreathMod;

/// <summary>
/// Generated textures, materials and particle tweaks shared by the custom effects.
/// </summary>
public static class ParticleFx
{
    /// <summary>
    /// Sizes are in pixels: the puff is square, and the flame is a strip twice as tall as it is
    /// wide.
    /// </summary>
    private const int PuffSize = 128;
    private const int FlameWidth = 64;
    private const int FlameHeight = 128;
    /// <summary>
    /// The frequencies count noise cycles across the texture. The sharpness values are exponents
    /// that steepen the alpha falloff toward the edge.
    /// </summary>
    private const float PuffNoiseFrequency = 4f;
    private const float PuffEdgeSharpness = 1.6f;
    private const float FlameNoiseFrequency = 3f;

    /// <summary>
    /// These caches fill lazily. The getters use Unity's overloaded null check, so a cached object
    /// that has been destroyed also counts as null and is rebuilt.
    /// </summary>
    private static Texture2D puffTexture;
    private static Texture2D flameTexture;
    private static Material smokePuffMaterial;
    private static Material firePuffMaterial;
    private static Material flameMaterial;

    /// <summary>
    /// Fire-coloured variants: a white-hot core fading through orange and red at the edge.
    /// Textures and materials are shared, so every effect using them looks consistent.
    /// </summary>
    private const int HotSize = 128;
    private const float HotNoiseFrequency = 5f;
    private const float HotEdgeSharpness = 2.2f;
    private static Texture2D hotPuffTexture;
    private static Texture2D hotFlameTexture;
    private static Material hotFirePuffMaterial;
    private static Material hotFlameMaterial;

    /// <summary>
    /// These are the four stops of the heat palette, hottest first, that HeatColor blends between.
    /// </summary>
    private static readonly Color HotCore = new(1f, 0.98f, 0.85f, 1f);
    private static readonly Color HotMid = new(1f, 0.62f, 0.12f, 1f);
    private static readonly Color HotEdge = new(0.75f, 0.12f, 0.01f, 1f);
    private static readonly Color HotTip = new(0.35f, 0.03f, 0f, 1f);

    /// <summary>
    /// Each getter builds its object on the first read. The assignment expression returns the new
    /// value, so the first caller gets it directly.
    /// </summary>
    public static Texture2D PuffTexture => puffTexture != null ? puffTexture : puffTexture = BuildPuff();
    public static Texture2D FlameTexture => flameTexture != null ? flameTexture : flameTexture = BuildFlame();

    public static Texture2D HotPuffTexture =>
        hotPuffTexture != null ? hotPuffTexture : hotPuffTexture = BuildHotPuff();

    public static Texture2D HotFlameTexture =>
        hotFlameTexture != null ? hotFlameTexture : hotFlameTexture = BuildHotFlame();

    /// <summary>
    /// Each material wraps its cached texture, so the first read of a material also builds its
    /// texture.
    /// </summary>
    public static Material HotFirePuffMaterial => hotFirePuffMaterial != null
        ? hotFirePuffMaterial
        : hotFirePuffMaterial = MeshFx.NewAdditive(HotPuffTexture);

    public static Material HotFlameMaterial => hotFlameMaterial != null
        ? hotFlameMaterial
        : hotFlameMaterial = MeshFx.NewAdditive(HotFlameTexture);

    /// <summary>
    /// Smoke uses the alpha variant of the same white puff texture that FirePuffMaterial wraps with
    /// the additive variant.
    /// </summary>
    public static Material SmokePuffMaterial => smokePuffMaterial != null
        ? smokePuffMaterial
        : smokePuffMaterial = MeshFx.NewAlpha(PuffTexture);

    public static Material FirePuffMaterial => firePuffMaterial != null
        ? firePuffMaterial
        : firePuffMaterial = MeshFx.NewAdditive(PuffTexture);

    public static Material FlameMaterial => flameMaterial != null
        ? flameMaterial
        : flameMaterial = MeshFx.NewAdditive(FlameTexture);

    /// <summary>
    /// Gives every particle a random start angle over a full turn and a random z spin rate between
    /// minus and plus the given value. The module structs are write-through handles, so setting
    /// fields on these local copies changes the system.
    /// </summary>
    public static void AddSpin(ParticleSystem system, float maxRadiansPerSecond)
    {
        var main = system.main;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var rotationModule = system.rotationOverLifetime;
        rotationModule.enabled = true;
        rotationModule.z = new ParticleSystem.MinMaxCurve(
            -maxRadiansPerSecond,
            maxRadiansPerSecond);
    }

    public static void AddTurbulence(
        ParticleSystem system,
        float strength,
        float frequency,
        float scrollSpeed = 0.6f)
    {
        // Strength and frequency pass straight through, and quality is fixed at Medium.
        var noise = system.noise;
        noise.enabled = true;
        noise.strength = strength;
        noise.frequency = frequency;
        noise.scrollSpeed = scrollSpeed;
        noise.quality = ParticleSystemNoiseQuality.Medium;
    }

    /// <summary>
    /// Turns a wanted upward acceleration into a gravity modifier. With gravity y at -9.81 and
    /// upwardAcceleration 2, the modifier is about -0.2, which turns gravity into a lift of 2 units
    /// per second squared.
    /// </summary>
    public static void SetBuoyancy(ParticleSystem system, float upwardAcceleration)
    {
        // Abs makes the result independent of the sign of gravity.
        var gravity = Mathf.Abs(Physics.gravity.y);
        var main = system.main;
        main.gravityModifier = -upwardAcceleration / gravity;
    }

    /// <summary>
    /// Builds a three-key curve that multiplies each particle's start size: startScale at birth, 1
    /// at peakAt, and endScale at death.
    /// </summary>
    public static void SetSizeCurve(
        ParticleSystem system,
        float startScale,
        float peakAt,
        float endScale)
    {
        var curve = new AnimationCurve();
        curve.AddKey(0f, startScale);
        // Clamping keeps the middle key off the end keys; peakAt 0 becomes 0.05 and peakAt 1
        // becomes 0.95.
        curve.AddKey(Mathf.Clamp(peakAt, 0.05f, 0.95f), 1f);
        curve.AddKey(1f, endScale);

        var size = system.sizeOverLifetime;
        size.enabled = true;
        // A multiplier of 1 leaves the curve's values as the actual scale factors.
        size.size = new ParticleSystem.MinMaxCurve(1f, curve);
    }

    /// <summary>
    /// Switches to stretched billboards. lengthScale sets the base stretch, and velocityScale adds
    /// length in proportion to particle speed.
    /// </summary>
    public static void SetStretched(
        ParticleSystem system,
        float lengthScale,
        float velocityScale)
    {
        var renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = lengthScale;
        renderer.velocityScale = velocityScale;
    }

    /// <summary>
    /// Within the same sorting layer, higher orders draw over lower ones.
    /// </summary>
    public static void SetSortingOrder(ParticleSystem system, int order)
    {
        system.GetComponent<ParticleSystemRenderer>().sortingOrder = order;
    }

    /// <summary>
    /// A soft NUKEMAP-style radial cloud: a solid core that bleeds into layered Perlin
    /// noise near the edge. Grain is re-rolled each time the texture is built.
    /// </summary>
    private static Texture2D BuildPuff()
    {
        // The texture has no mipmaps. Each pixel is set one at a time, and Apply uploads them all
        // once at the end.
        Texture2D texture = new(PuffSize, PuffSize, TextureFormat.RGBA32, false);
        // With 128 pixels, center is 63.5, so pixel centres map to exactly -1..1 across the texture
        // and the corners sit at about 1.41.
        float center = PuffSize / 2f - 0.5f;
        // Random offsets into Perlin space make each build's grain different.
        float seedX = UnityEngine.Random.Range(0f, 100f);
        float seedY = UnityEngine.Random.Range(0f, 100f);

        for (int y = 0; y < PuffSize; y++)
        {
            for (int x = 0; x < PuffSize; x++)
            {
                // Pixel centres map to -1..1, so distance is 0 at the middle and 1 at the
                // midpoints of the edges.
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);

                // u and v run from 0 to 127/128, so the base octave covers PuffNoiseFrequency
                // cycles across the texture.
                float u = x / (float)PuffSize;
                float v = y / (float)PuffSize;
                // There are three octaves at 1x, 2x and 4x frequency, weighted 0.55, 0.30 and
                // 0.15. The weights sum to 1, so grain keeps the scale of a single noise sample.
                float coarse = 0.55f * Mathf.PerlinNoise(
                    seedX + u * PuffNoiseFrequency,
                    seedY + v * PuffNoiseFrequency);
                float medium = 0.30f * Mathf.PerlinNoise(
                    seedX + u * PuffNoiseFrequency * 2f,
                    seedY + v * PuffNoiseFrequency * 2f);
                float fine = 0.15f * Mathf.PerlinNoise(
                    seedX + u * PuffNoiseFrequency * 4f,
                    seedY + v * PuffNoiseFrequency * 4f);
                float grain = coarse + medium + fine;

                // Grain moves where alpha reaches zero to a radius of 1/(0.75+0.5*grain), between
                // about 1.33 and 0.8, which roughens the outline. The result is then raised to 1.6
                // and scaled by 0.55..1. Example: at the centre with grain 0.5, alpha is 1 * 0.775
                // = 0.775.
                float alpha = Mathf.Pow(
                    Mathf.Clamp01(1f - distance * (0.75f + 0.5f * grain)),
                    PuffEdgeSharpness) * (0.55f + 0.45f * grain);

                // The colour is white, so the material and particle colour do the tinting.
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            }
        }

        // Clamp stops edge texels from blending with the opposite side when sampled.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Splits heat 0..1 into three bands: HotTip to HotEdge up to 0.33, HotEdge to HotMid up to
    /// 0.66, and HotMid to HotCore above that. Example: heat 0.5 lies about 0.52 of the way from
    /// HotEdge to HotMid. Color.Lerp clamps its factor, so heat outside 0..1 settles on an end
    /// colour.
    /// </summary>
    private static Color HeatColor(float heat)
    {
        if (heat > 0.66f)
        {
            return Color.Lerp(HotMid, HotCore, (heat - 0.66f) / 0.34f);
        }

        if (heat > 0.33f)
        {
            return Color.Lerp(HotEdge, HotMid, (heat - 0.33f) / 0.33f);
        }

        return Color.Lerp(HotTip, HotEdge, heat / 0.33f);
    }

    /// <summary>
    /// Same NUKEMAP-style radial cloud shape as BuildPuff, but coloured fire: a white-hot core
    /// fading through orange to a dark red edge. Grain is re-rolled each time the texture is built.
    /// </summary>
    private static Texture2D BuildHotPuff()
    {
        Texture2D texture = new(PuffSize, PuffSize, TextureFormat.RGBA32, false);
        float center = PuffSize / 2f - 0.5f;
        float seedX = UnityEngine.Random.Range(0f, 100f);
        float seedY = UnityEngine.Random.Range(0f, 100f);

        for (int y = 0; y < PuffSize; y++)
        {
            for (int x = 0; x < PuffSize; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);

                float u = x / (float)PuffSize;
                float v = y / (float)PuffSize;
                // The second sample uses 2.7x the frequency. The combined grain runs from roughly
                // 0.475 to 1.075 and serves directly as the cloud's radius.
                float grainA = Mathf.PerlinNoise(
                    seedX + u * HotNoiseFrequency,
                    seedY + v * HotNoiseFrequency);
                float grainB = Mathf.PerlinNoise(
                    seedX + u * HotNoiseFrequency * 2.7f,
                    seedY + v * HotNoiseFrequency * 2.7f);
                float grain = 0.55f + 0.45f * grainA + 0.15f * (grainB - 0.5f);

                // The 0.2 floor keeps the divisor positive. normalized is 1 at the centre and 0 at
                // or past the noisy edge. Example: distance 0.5 with grain 1 gives 0.5, so alpha
                // is 0.5^2.2, about 0.22.
                float normalized = Mathf.Clamp01(1f - (distance / Mathf.Max(0.2f, grain)));
                float alpha = Mathf.Pow(normalized, HotEdgeSharpness);
                // Heat falls with the square of normalized, so only the inner area turns
                // white-hot. Example: normalized 0.9 with grainB 0.5 gives heat 0.81, which lands
                // in the HotMid to HotCore band.
                Color color = HeatColor(Mathf.Clamp01(normalized * normalized *
                    (0.75f + 0.5f * grainB)));

                texture.SetPixel(x, y, new Color(color.r, color.g, color.b, alpha));
            }
        }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// The fire counterpart of BuildFlame: same column shape, same heat-gradient palette as
    /// BuildHotPuff - white-hot at the base, orange, dark red at the tip.
    /// </summary>
    private static Texture2D BuildHotFlame()
    {
        Texture2D texture = new(FlameWidth, FlameHeight, TextureFormat.RGBA32, false);
        float centerX = FlameWidth / 2f - 0.5f;
        float seedX = UnityEngine.Random.Range(0f, 100f);
        float seedY = UnityEngine.Random.Range(0f, 100f);

        for (int y = 0; y < FlameHeight; y++)
        {
            // height is 0 on the bottom row and exactly 1 on the top row.
            float height = y / (float)(FlameHeight - 1);
            // The half-width shrinks with height squared, from the full width down to 0.1 at the
            // top, giving a wide base and a thin crown.
            float baseHalfWidth = Mathf.Lerp(1f, 0.1f, height * height);

            for (int x = 0; x < FlameWidth; x++)
            {
                float lateral = (x - centerX) / centerX;
                float u = x / (float)FlameWidth;
                float grain = Mathf.PerlinNoise(
                    seedX + u * FlameNoiseFrequency,
                    seedY + height * FlameNoiseFrequency * 2f);

                // Noise widens or narrows the column by up to ±0.375 at the top and not at all at
                // the base, so the crown sways while the base stays put.
                float halfWidth = baseHalfWidth + Mathf.Lerp(0f, 0.75f, height) * (grain - 0.5f);
                float normalized = Mathf.Clamp01(
                    1f - Mathf.Abs(lateral) / Mathf.Max(0.05f, halfWidth));
                // rise reaches 1 at height 1/6, fading in only the bottom rows. fade drops toward
                // the top: at height 0.9 with grain 0.5 it is 0.14 + 0.1 = 0.24.
                float rise = Mathf.Clamp01(Mathf.Min(height * 6f, 1f));
                float fade = Mathf.Clamp01((1f - height) * 1.4f + 0.2f * grain);
                float alpha = normalized * normalized * rise * fade;
                // Heat drops with both distance from the axis and height, so the base centre is
                // white-hot and the tip dark red.
                Color color = HeatColor(Mathf.Clamp01(
                    normalized * (1f - height * 0.85f) * (0.8f + 0.4f * grain)));

                texture.SetPixel(x, y, new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha)));
            }
        }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// A fireball-stem silhouette: wide rounded base tapering up through the middle to a
    /// narrow, slightly swaying crown, feathered to transparent at both ends and the sides.
    /// Grain is re-rolled each time the texture is built.
    /// </summary>
    private static Texture2D BuildFlame()
    {
        Texture2D texture = new(FlameWidth, FlameHeight, TextureFormat.RGBA32, false);
        float centerX = FlameWidth / 2f - 0.5f;
        float seedX = UnityEngine.Random.Range(0f, 100f);
        float seedY = UnityEngine.Random.Range(0f, 100f);

        for (int y = 0; y < FlameHeight; y++)
        {
            float height = y / (float)(FlameHeight - 1);
            float baseHalfWidth = Mathf.Lerp(1f, 0.15f, height * height);

            for (int x = 0; x < FlameWidth; x++)
            {
                float lateral = (x - centerX) / centerX;

                float u = x / (float)FlameWidth;
                float grain = Mathf.PerlinNoise(
                    seedX + u * FlameNoiseFrequency,
                    seedY + height * FlameNoiseFrequency * 2f);

                // Here the sway reaches up to ±0.3 at the top, against ±0.375 in the heat-coloured
                // flame.
                float halfWidth = baseHalfWidth +
                    Mathf.Lerp(0f, 0.6f, height) * (grain - 0.5f);
                float normalized = Mathf.Clamp01(
                    1f - Mathf.Abs(lateral) / Mathf.Max(0.05f, halfWidth));

                float rise = Mathf.Clamp01(Mathf.Min(height * 6f, 1f));
                float fade = Mathf.Clamp01((1f - height) * 1.4f + 0.2f * grain);
                float alpha = normalized * normalized * rise * fade;

                // The pixels stay white, so the material and particles supply the colour, unlike
                // the heat-coloured variant.
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            }
        }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }
}
