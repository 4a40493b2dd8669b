/*
 * Lazily generates and caches procedural assets: a soft noise texture, a radial crack decal, a
 * tiling streak band, and a unit quad, sphere and open-tube mesh. Each public property builds its
 * asset on first read and keeps it in a static field. The texture builders draw from
 * UnityEngine.Random, so each rebuild looks different. For the crack texture, BuildCracks fans out
 * random-walk cracks through the recursive DrawCrack, which writes them into a float buffer via
 * Stamp, then blends that buffer with a radial bloom. The material helpers clone
 * Visuals.GlowMaterial or Visuals.SmokeMaterial, and CreateMeshObject wraps a mesh and material in
 * an unlit child object.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    /// <summary>
    /// The procedural-asset factory for the effect's meshes and textures.
    ///
    /// Nothing below loads a real *.shader file or an image off disk. Every
    /// asset is a generated texture or mesh, built on first use and cached.
    /// </summary>
    public static class MeshFx
    {
        private const int NoiseSize = 128;
        private const int CrackSize = 256;
        private const int StreakWidth = 256;
        private const int StreakHeight = 64;
        /// <summary>
        /// Gaussian exponent for the streak band. At the band's edge (v = ±1) the envelope is
        /// exp(-4.5), about 0.011.
        /// </summary>
        private const float StreakFalloff = 4.5f;

        /// <summary>
        /// The grid keeps a duplicate seam column, giving 19 × 29 = 551 vertices and 18 × 28 × 6 =
        /// 3024 triangle indices.
        /// </summary>
        private const int SphereRings = 18, SphereSegments = 28;
        /// <summary>
        /// The tube has 9 × 33 = 297 vertices and 8 × 32 × 6 = 1536 triangle indices.
        /// </summary>
        private const int TubeSegments = 32, TubeRings = 8;

        /// <summary>
        /// Main cracks are spread 45 degrees apart. A branch may spawn every 16th step, and each
        /// step advances 1.4 pixels.
        /// </summary>
        private const int CrackCount = 8;
        private const int CrackBranchEvery = 16;
        private const float CrackStep = 1.4f;

        /// <summary>Peak alpha of the soft scorch bloom under the cracks.</summary>
        private const float ScorchStrength = 0.6f;

        /// <summary>
        /// The getters test these fields with Unity's overloaded !=, so an asset that has been
        /// destroyed reads as null and is rebuilt on the next access.
        /// </summary>
        private static Texture2D noiseTexture;
        private static Texture2D crackTexture;
        private static Texture2D streakTexture;
        private static Mesh quadMesh;
        private static Mesh sphereMesh;
        private static Mesh tubeMesh;

        /// <summary>Soft, mirror-wrapped additive noise.</summary>
        public static Texture2D NoiseTexture => noiseTexture != null ? noiseTexture : noiseTexture = BuildNoise();

        /// <summary>
        /// Branching cracks radiating from the center over a soft scorch bloom.
        /// Clamp wrap mode on purpose: the decal is not meant to tile.
        /// </summary>
        public static Texture2D CrackTexture => crackTexture != null ? crackTexture : crackTexture = BuildCracks();

        /// <summary>Tint-independent wavy hot streak. Repeat wrap.</summary>
        public static Texture2D StreakTexture => streakTexture != null ? streakTexture : streakTexture = BuildStreaks();

        /// <summary>Unit XY quad.</summary>
        public static Mesh QuadMesh => quadMesh != null ? quadMesh : quadMesh = BuildQuad();

        /// <summary>Unit-diameter sphere shell.</summary>
        public static Mesh SphereMesh => sphereMesh != null ? sphereMesh : sphereMesh = BuildSphere();

        /// <summary>Open tube, axis +Y.</summary>
        public static Mesh TubeMesh => tubeMesh != null ? tubeMesh : tubeMesh = BuildTube();

        /// <summary>
        /// A new instance of the glow material with the given texture.
        /// </summary>
        public static Material NewAdditive(Texture2D texture)
        {
            // The copy takes the template's shader and properties, so each call returns a separate
            // material that the caller owns and can retint without affecting other users.
            Material m = new Material(Visuals.GlowMaterial);
            m.mainTexture = texture;
            return m;
        }

        /// <summary>
        /// Same pattern as NewAdditive, but uses Visuals.SmokeMaterial as the template.
        /// </summary>
        public static Material NewAlpha(Texture2D texture)
        {
            Material m = new Material(Visuals.SmokeMaterial);
            m.mainTexture = texture;
            return m;
        }

        private const string TintProperty = "_TintColor";
        private const string ColorProperty = "_Color";

        // Each property is only written when the material's shader has it.
        public static void SetColor(Material material, Color color)
        {
            // A null material is ignored rather than throwing.
            if (material == null)
            {
                return;
            }

            if (material.HasProperty(TintProperty))
            {
                // Multiplying a Color by a scalar scales all four channels, alpha included. For
                // example, (1, 0.6, 0.2, 1) becomes (0.5, 0.3, 0.1, 0.5).
                material.SetColor(TintProperty, color * 0.5f);
            }

            if (material.HasProperty(ColorProperty))
            {
                material.SetColor(ColorProperty, color);
            }
        }

        /// <summary>
        /// Creates a child object rendering the given mesh and material with
        /// no shadow casting, no shadow receiving, and no light/reflection
        /// probe sampling.
        /// </summary>
        public static GameObject CreateMeshObject(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            // Passing false for worldPositionStays keeps the new object at the parent's origin,
            // with no rotation or scale offset.
            go.transform.SetParent(parent, false);

            MeshFilter f = go.AddComponent<MeshFilter>();
            // The mesh is assigned as shared, so editing it changes every object that uses the
            // same cached mesh.
            f.sharedMesh = mesh;

            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            return go;
        }

        private static Texture2D BuildNoise()
        {
            Texture2D t = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBA32, false);

            // The random offsets move each build to a different region of the Perlin plane.
            float seedX = Random.Range(0f, 100f), seedY = Random.Range(0f, 100f);
            for (int y = 0; y < NoiseSize; y++)
            {
                for (int x = 0; x < NoiseSize; x++)
                {
                    float nx = x / (float)NoiseSize, ny = y / (float)NoiseSize;

                    // Four-octave fBm.
                    float v = 0f, amp = 0.5f, freq = 3f;
                    // Octave amplitudes are 0.5, 0.25, 0.125 and 0.0625, which sum to 0.9375.
                    // Frequencies are 3, 6, 12 and 24.
                    for (int o = 0; o < 4; o++)
                    {
                        v += amp * Mathf.PerlinNoise(seedX + nx * freq, seedY + ny * freq);
                        amp *= 0.5f;
                        freq *= 2f;
                    }

                    // Rescaled so there's real contrast.
                    v = Mathf.Clamp01((v - 0.2f) * 1.6f);
                    // With the rescale, v = 0.2 maps to 0, v = 0.5 maps to 0.48, and anything from
                    // 0.825 up clamps to 1.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, v));
                }
            }

            // The noise is not periodic over the texture, so mirroring hides the hard seam that
            // Repeat would show at tile edges.
            t.wrapMode = TextureWrapMode.Mirror;
            // Apply uploads the SetPixel writes to the GPU. Without it, the texture stays
            // unchanged on screen.
            t.Apply();
            return t;
        }

        private static Texture2D BuildCracks()
        {
            const int n = CrackSize;
            // c = 127.5 is the exact pixel-space center of the 256-pixel grid.
            float c = (n - 1) * 0.5f;

            // Holds each pixel's strongest crack intensity, from 0 to 1, before it is composited
            // with the bloom.
            float[] crackBuffer = new float[n * n];
            float baseAngle = Random.Range(0f, Mathf.PI * 2f);

            for (int i = 0; i < CrackCount; i++)
            {
                // For example, crack 2 points at baseAngle + 90 degrees, jittered by up to about
                // 17 degrees either way.
                float angle = baseAngle + i * (Mathf.PI * 2f / CrackCount) + Random.Range(-0.3f, 0.3f);
                // Lengths range from about 79 to 121 pixels, so cracks stop short of the rim.
                float length = Random.Range(0.62f, 0.95f) * c;
                float width = 2.6f;
                // Depth 2 allows branches, and branches of those branches, but no deeper.
                DrawCrack(crackBuffer, x: c, y: c, angle: angle, length: length, width: width, depth: 2);
            }

            Texture2D scorch = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // nx and ny run from -1 to 1. Corner pixels lie farther than 1 from the
                    // center, so their falloff is 0.
                    float nx = (x - c) / c, ny = (y - c) / c;

                    // Smoothstep bloom falling off to 0 at the texture's edge;
                    // cracks fade out toward the rim with it.
                    float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    // Smoothstep of the falloff. For example, falloff 0.5 gives 0.6 × 0.25 × 2 =
                    // 0.3.
                    float bloom = ScorchStrength * falloff * falloff * (3f - 2f * falloff);
                    // The falloff × 4 factor keeps cracks at full strength out to a normalized
                    // radius of 0.75, then fades them linearly to 0 at the rim.
                    float crack = Mathf.Clamp01(crackBuffer[y * n + x]) * Mathf.Clamp01(falloff * 4f);
                    float strength = Mathf.Max(crack, bloom);
                    // Pixels with only bloom get the dark tint 0.18, while a full-strength crack
                    // is white.
                    float tint = Mathf.Lerp(0.18f, 1f, crack);
                    scorch.SetPixel(x, y, new Color(tint, tint, tint, strength));
                }
            }

            scorch.wrapMode = TextureWrapMode.Clamp;
            scorch.Apply();
            return scorch;
        }

        private static void DrawCrack(float[] buffer, float x, float y, float angle, float length, float width, int depth)
        {
            // The loop runs ceil(length / 1.4) steps. For example, a length of 100 takes 72 steps.
            float traveled = 0f;
            int step = 0;
            while (traveled < length)
            {
                // Jittering the heading on every step turns the line into a random walk.
                angle += Random.Range(-0.35f, 0.35f);
                x += Mathf.Cos(angle) * CrackStep;
                y += Mathf.Sin(angle) * CrackStep;
                traveled += CrackStep;
                step++;

                // Width tapers from the starting width down to 0.7, and stamp strength fades from
                // 1 to 0.5 along the length.
                float w = Mathf.Lerp(width, 0.7f, traveled / length);
                Stamp(buffer, x, y, w, 1f - 0.5f * traveled / length);

                // Branching needs depth left, every 16th step, and a 75% roll.
                if (depth > 0 && step % CrackBranchEvery == 0 && Random.value < 0.75f)
                {
                    // A branch swings 0.5 to 1.1 radians to a randomly chosen side.
                    float branchAngle = angle + (Random.value < 0.5f ? -1f : 1f) * Random.Range(0.5f, 1.1f);
                    // A branch gets 30–70% of the remaining length and 70% of the current width.
                    // Decrementing depth is what ends the recursion.
                    DrawCrack(buffer, x, y, branchAngle, (length - traveled) * Random.Range(0.3f, 0.7f), w * 0.7f, depth - 1);
                }
            }
        }

        private static void Stamp(float[] buffer, float x, float y, float radius, float strength)
        {
            // The bounding box is clipped to the buffer. A point fully off the texture yields min
            // > max, so the loops do nothing.
            int minX = Mathf.Max(0, Mathf.FloorToInt(x - radius - 1f));
            int maxX = Mathf.Min(CrackSize - 1, Mathf.CeilToInt(x + radius + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(y - radius - 1f));
            int maxY = Mathf.Min(CrackSize - 1, Mathf.CeilToInt(y + radius + 1f));

            for (int py = minY; py <= maxY; py++)
            {
                for (int px = minX; px <= maxX; px++)
                {
                    float d = Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                    // A stamp is full strength within 0.4 × radius and falls linearly to 0. For
                    // radius 2.6 it is full out to 1.04 and zero at 2.6. The 0.5 floor on the
                    // divisor widens the edge for thin tips: at radius 0.7 it reaches zero at
                    // 0.78, not 0.7.
                    float contribution = Mathf.Clamp01(1f - (d - radius * 0.4f) / Mathf.Max(0.5f, radius * 0.6f)) * strength;
                    int idx = py * CrackSize + px;
                    // Taking the maximum means overlapping stamps along a crack don't pile up
                    // beyond a single stamp's value.
                    if (contribution > buffer[idx])
                    {
                        buffer[idx] = contribution;
                    }
                }
            }
        }

        private static Texture2D BuildStreaks()
        {
            Texture2D t = new Texture2D(StreakWidth, StreakHeight, TextureFormat.RGBA32, false);

            // halfHeight is 31.5, so v runs from -1 on the bottom row to 1 on the top.
            float halfHeight = (StreakHeight - 1) * 0.5f;
            for (int y = 0; y < StreakHeight; y++)
            {
                float v = (y - halfHeight) / halfHeight;

                // Gaussian envelope: strongest along the centerline
                // (v = 0), falling off to near-zero by the band's edge.
                float envelope = Mathf.Exp(-v * v * StreakFalloff);
                // A narrow extra core. It adds 0.5 at v = 0 but only about 0.006 at v = 0.5.
                float centerBoost = Mathf.Exp(-v * v * 18f) * 0.5f;

                for (int x = 0; x < StreakWidth; x++)
                {
                    float u = x / (float)StreakWidth;

                    // Five streak lobes across the width, broken up by
                    // noise sampled on a circle so the texture tiles in U.
                    float wobbleX = Mathf.Cos(u * Mathf.PI * 2f) * 2.5f + 10f;
                    float wobbleY = Mathf.Sin(u * Mathf.PI * 2f) * 2.5f + 10f;
                    float laneNoise = Mathf.PerlinNoise(wobbleX, wobbleY + v * 1.5f);
                    // Five whole sine periods over u keep the phase matched at the wrap, and the
                    // noise term bends the lobes.
                    float streakiness = 0.5f + 0.5f * Mathf.Sin(u * Mathf.PI * 2f * 5f + laneNoise * 6f + v * 2f);
                    // Cubing sharpens the lobes, and the mask stays between 0.4 and 1.
                    float lateralMask = 0.4f + 0.6f * streakiness * streakiness * streakiness;

                    // On the centerline, 1 × mask + 0.5 often clamps to 1. At the edges alpha
                    // stays at about 0.011 or below.
                    float alpha = Mathf.Clamp01(envelope * lateralMask + centerBoost);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            t.wrapMode = TextureWrapMode.Repeat;
            t.Apply();
            return t;
        }

        private static Mesh BuildQuad()
        {
            Mesh m = new Mesh();
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // These windings are clockwise when seen from -Z, so the quad's front faces -Z. A
            // camera looking along +Z sees it.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh BuildSphere()
        {
            int rings = SphereRings, segments = SphereSegments;
            Vector3[] verts = new Vector3[(rings + 1) * (segments + 1)];
            Vector2[] uvs = new Vector2[(rings + 1) * (segments + 1)];

            for (int r = 0; r <= rings; r++)
            {
                // phi runs from 0 at the top pole (y = +0.5) to π at the bottom pole.
                float phi = r / (float)rings * Mathf.PI;
                float sy = Mathf.Sin(phi), cy = Mathf.Cos(phi);
                for (int s = 0; s <= segments; s++)
                {
                    float theta = s / (float)segments * Mathf.PI * 2f;
                    int i = r * (segments + 1) + s;
                    // Scaling by 0.5 gives diameter 1. The first and last rows collapse to a pole
                    // point, so the triangles touching the poles have zero area.
                    verts[i] = new Vector3(sy * Mathf.Cos(theta), cy, sy * Mathf.Sin(theta)) * 0.5f;
                    // u runs from 0 to 2, so the texture repeats twice around the sphere. The seam
                    // column at s = segments repeats s = 0's position with u = 2, so the texture
                    // doesn't jump back to 0.
                    uvs[i] = new Vector2(s / (float)segments * 2f, 1f - r / (float)rings);
                }
            }

            int[] tris = new int[rings * segments * 6];
            int t = 0;
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // a is a vertex on the current ring, and b is the same segment on the next
                    // ring down.
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    // With rows running downward, the order a, a + 1, b makes the front faces
                    // point outward.
                    tris[t++] = a;
                    tris[t++] = a + 1;
                    tris[t++] = b;
                    tris[t++] = a + 1;
                    tris[t++] = b + 1;
                    tris[t++] = b;
                }
            }

            Mesh m = new Mesh { vertices = verts, uv = uvs, triangles = tris };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh BuildTube()
        {
            Vector3[] verts = new Vector3[(TubeRings + 1) * (TubeSegments + 1)];
            Vector2[] uvs = new Vector2[verts.Length];

            for (int r = 0; r <= TubeRings; r++)
            {
                // Rings go from y = -0.5 up to 0.5, giving unit height and radius 0.5. No caps are
                // added.
                float y = r / (float)TubeRings - 0.5f;
                for (int s = 0; s <= TubeSegments; s++)
                {
                    float theta = s / (float)TubeSegments * Mathf.PI * 2f;
                    int i = r * (TubeSegments + 1) + s;
                    verts[i] = new Vector3(Mathf.Cos(theta) * 0.5f, y, Mathf.Sin(theta) * 0.5f);
                    // u wraps twice around the tube, and v goes from 0 at the bottom ring to 1 at
                    // the top.
                    uvs[i] = new Vector2(s / (float)TubeSegments * 2f, r / (float)TubeRings);
                }
            }

            int[] tris = new int[TubeRings * TubeSegments * 6];
            int t = 0;
            for (int r = 0; r < TubeRings; r++)
            {
                for (int s = 0; s < TubeSegments; s++)
                {
                    int a = r * (TubeSegments + 1) + s, b = a + TubeSegments + 1;
                    // Rows here run upward, so the order a, b, a + 1 is reversed from the sphere's
                    // and still faces outward.
                    tris[t++] = a;
                    tris[t++] = b;
                    tris[t++] = a + 1;
                    tris[t++] = a + 1;
                    tris[t++] = b;
                    tris[t++] = b + 1;
                }
            }

            Mesh m = new Mesh { vertices = verts, uv = uvs, triangles = tris };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
