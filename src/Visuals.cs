/*
 * Builds the particle systems and lights the effects use. CreateSystem copies a SystemSpec into a
 * new child's main, emission, shape, size and colour modules and gives it a shared material,
 * leaving it stopped until SetPlaying starts it. The materials and their dot texture are static
 * and made lazily in a chain: the first use of GlowMaterial or SmokeMaterial builds the material,
 * which builds the texture. Every system made with the same material shares one Material object,
 * so changing that material's colour changes all of them.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    // What one particle system looks like and does; CreateSystem turns it into a system.
    public class SystemSpec
    {
        /// <summary>
        /// Start size and speed are each picked per particle between their Min and Max.
        /// </summary>
        public float MinSize;
        public float MaxSize;
        public float Lifetime;
        public float MinSpeed;
        public float MaxSpeed;
        /// <summary>
        /// Particles per second; at 0 the system emits nothing continuously.
        /// </summary>
        public float Rate = 0f;
        public float ShapeRadius;
        public float ConeAngle;
        /// <summary>
        /// Passed to the renderer's maxParticleSize, a fraction of the viewport.
        /// </summary>
        public float MaxScreenSize;
        /// <summary>
        /// Multiplier on physics gravity; 0 lets particles fly straight.
        /// </summary>
        public float Gravity;
        /// <summary>
        /// ShapeRadius, ConeAngle and ShapeScale only matter for the shapes that use them; the
        /// angle, for example, only shapes a cone.
        /// </summary>
        public ParticleSystemShapeType Shape;
        public Vector3 ShapeScale = Vector3.one;
        public bool Loop = true;
        public bool Grow;
        public bool FadeOut = true;
        public Color StartColor = Color.white;
        /// <summary>
        /// 0 or less keeps the system's default limit.
        /// </summary>
        public int MaxParticles;
    }

    /// <summary>
    /// The shared particle and light factory. Materials are generated, built on first use and cached;
    /// Unity's null check rebuilds one that was destroyed.
    /// </summary>
    public static class Visuals
    {
        private const int DotSize = 64;
        private const string TintProperty = "_TintColor";
        private const string ColorProperty = "_Color";

        /// <summary>
        /// Start of the grow curve: a particle of size 2 starts at 0.9 and reaches 2 at the end of
        /// its life.
        /// </summary>
        private const float GrowStartScale = 0.45f;

        private static Texture2D dotTexture;
        private static Material glowMaterial;
        private static Material smokeMaterial;

        /// <summary>Soft round sprite: white, alpha falling off from the centre.</summary>
        private static Texture2D DotTexture => dotTexture != null ? dotTexture : dotTexture = BuildDot();

        /// <summary>Additive particle material.</summary>
        public static Material GlowMaterial => glowMaterial != null
            ? glowMaterial
            : glowMaterial = NewParticleMaterial("Legacy Shaders/Particles/Additive");

        /// <summary>Alpha-blended particle material.</summary>
        public static Material SmokeMaterial => smokeMaterial != null
            ? smokeMaterial
            : smokeMaterial = NewParticleMaterial("Legacy Shaders/Particles/Alpha Blended");

        private static Material NewParticleMaterial(string shaderName)
        {
            Material m = new Material(Shader.Find(shaderName));
            m.mainTexture = DotTexture;
            // Both colour properties start neutral, so MeshFx.SetColor finds them.
            m.SetColor(TintProperty, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.SetColor(ColorProperty, Color.white);
            return m;
        }

        /// <summary>
        /// A child object with a stopped particle system and its renderer, set from the spec.
        /// </summary>
        public static ParticleSystem CreateSystem(Transform parent, string name, Material material, SystemSpec spec)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem system = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = system.main;
            // Not playing on awake, and stopped and cleared at the end, so a new system shows
            // nothing until SetPlaying turns it on.
            main.playOnAwake = false;
            main.loop = spec.Loop;
            main.startLifetime = spec.Lifetime;
            // Two constants give a random value between them for each particle.
            main.startSpeed = new ParticleSystem.MinMaxCurve(spec.MinSpeed, spec.MaxSpeed);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.MinSize, spec.MaxSize);
            main.startColor = spec.StartColor;
            main.gravityModifier = spec.Gravity;
            // Particles that outlive their system's move stay where they were born.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Only a positive count overrides Unity's default limit.
            if (spec.MaxParticles > 0)
                main.maxParticles = spec.MaxParticles;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = spec.Rate;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = spec.Shape;
            shape.radius = spec.ShapeRadius;
            shape.angle = spec.ConeAngle;
            shape.scale = spec.ShapeScale;

            if (spec.Grow)
            {
                ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
                size.enabled = true;
                // Curve multiplier 1, keyed from GrowStartScale at birth to 1 at death.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, GrowStartScale), new Keyframe(1f, 1f)));
            }

            if (spec.FadeOut)
            {
                Gradient fade = new Gradient();
                // White colour keys leave the start colour as it is. Alpha stays 1 until 60% of
                // the life and falls to 0 at the end, so with a 2 s lifetime a particle is opaque
                // until 1.2 s and half faded at 1.6 s.
                fade.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
                ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
                color.enabled = true;
                color.color = fade;
            }

            // Adding a ParticleSystem also adds this renderer, so it is fetched rather than added.
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = spec.MaxScreenSize;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Stopping with true also stops child systems; the clear removes anything emitted
            // while being set up.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return system;
        }

        public static void SetStartColor(ParticleSystem system, Color color)
        {
            // MainModule is a struct that writes through to the system, so assigning through the
            // copy changes the system.
            ParticleSystem.MainModule main = system.main;
            main.startColor = color;
        }

        // Called every frame by the effects, so it only touches the system when the state changes.
        public static void SetPlaying(ParticleSystem system, bool playing)
        {
            // A null or destroyed system is ignored.
            if (system == null || system.isPlaying == playing)
                return;
            // Stopping only ends emission: live particles finish their life instead of vanishing.
            if (playing)
                system.Play();
            else
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>A child point light that starts dark.</summary>
        public static Light CreateLight(Transform parent, string name, float range)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            // Starts at intensity 0, so the light is invisible until a caller raises it; shadows
            // are off.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>Quadratic ease-out: 0 at 0, 1 at 1; t is clamped, so late values stay at 1.</summary>
        public static float EaseOut(float t)
        {
            // t = 0.5 gives 0.75; values below 0 give 0 and values above 1 give 1.
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        private static Texture2D BuildDot()
        {
            Texture2D t = new Texture2D(DotSize, DotSize, TextureFormat.RGBA32, false);
            // c is the centre, 31.5, between the two middle pixels. dx and dy are scaled so the
            // edge pixel centres lie at distance 1.
            float c = (DotSize - 1) * 0.5f;
            for (int y = 0; y < DotSize; y++)
            {
                for (int x = 0; x < DotSize; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    // Alpha is (1 - d) squared: near 1 at the centre, 0.25 at half the radius and
                    // 0 at and beyond the edge, so the corners are transparent.
                    float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, falloff * falloff));
                }
            }
            // Clamp stops the opposite edge bleeding in when sampling near the border; Apply
            // uploads the pixels.
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply();
            return t;
        }
    }
}
