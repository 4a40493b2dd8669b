using UnityEngine;

namespace AtomicBreathMod
{
    /// <summary>
    /// Tinted particle systems and the beam line style, on top of Visuals.
    /// </summary>
    public static class VisualsPlus
    {
        // The energy textures crawl along the beam, in opposite directions for the two layers.
        private const float EnergyScrollA = -2.2f;
        private const float EnergyScrollB = 1.3f;

        private static Material softLineMaterial;
        private static Material energyMaterialA;
        private static Material energyMaterialB;

        /// <summary>The outer beam line: streaks.</summary>
        public static Material EnergyMaterialA => energyMaterialA != null
            ? energyMaterialA
            : energyMaterialA = MeshFx.NewAdditive(MeshFx.StreakTexture);

        /// <summary>The middle beam line: noise.</summary>
        public static Material EnergyMaterialB => energyMaterialB != null
            ? energyMaterialB
            : energyMaterialB = MeshFx.NewAdditive(MeshFx.NoiseTexture);

        private static Material SoftLineMaterial => softLineMaterial != null
            ? softLineMaterial
            : softLineMaterial = MeshFx.NewAdditive(Texture2D.whiteTexture);

        /// <summary>
        /// CreateSystem plus a colour over lifetime: the tint colours spread evenly over the life (white
        /// without a tint), fading in over the first fadeIn of it and out at the end when the spec fades.
        /// </summary>
        public static ParticleSystem Create(Transform parent, string name, Material material, SystemSpec spec, Color[] tint, float fadeIn)
        {
            ParticleSystem system = Visuals.CreateSystem(parent, name, material, spec);
            Color[] colors = tint != null && tint.Length > 0 ? tint : new[] { Color.white };
            int count = Mathf.Min(colors.Length, 6);

            GradientColorKey[] colorKeys = new GradientColorKey[count];
            for (int i = 0; i < count; i++)
                colorKeys[i] = new GradientColorKey(colors[i], count == 1 ? 0f : i / (float)(count - 1));

            float fadeEnd = Mathf.Clamp(fadeIn, 0.001f, 0.9f);
            Color last = colors[count - 1];
            GradientAlphaKey[] alphaKeys =
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(colors[0].a, fadeEnd),
                new GradientAlphaKey(spec.FadeOut ? 0f : last.a, 1f)
            };

            Gradient gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            color.color = gradient;
            return system;
        }

        public static void SetLineColor(LineRenderer line, Color color)
        {
            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>
        /// The default beam line: soft additive material, facing the camera, rounded ends, no shadows.
        /// </summary>
        public static void StyleSoftLine(LineRenderer line)
        {
            line.sharedMaterial = SoftLineMaterial;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.widthMultiplier = 1f;
        }

        /// <summary>Once a frame, after the beams are drawn: scrolls the energy textures.</summary>
        public static void Tick(float time)
        {
            if (energyMaterialA != null)
                energyMaterialA.mainTextureOffset = new Vector2(Mathf.Repeat(time * EnergyScrollA, 1f), 0f);
            if (energyMaterialB != null)
                energyMaterialB.mainTextureOffset = new Vector2(Mathf.Repeat(time * EnergyScrollB, 1f), 0f);
        }
    }
}
