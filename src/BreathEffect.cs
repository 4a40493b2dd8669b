/*
 * Builds and runs the visuals for one breath attack. There is a charging stage at the mouth, then
 * either a layered energy beam or, when the look's Goo value is above 0.5, a sagging black goo
 * stream, plus an optional aura and a flame jet. The constructor creates every line renderer,
 * particle system and light under one root object and a separate aura root, with all lines
 * disabled. Callers then use the setters: SetColors and SetLook store the appearance, FollowMouth
 * places the root, SetCharging and SetChargeLevel run the wind-up, and SetFiring switches the
 * beam. UpdateBeam must then be called every frame to rebuild the geometry. Dispose destroys both
 * roots, after which IsValid is false and the guarded methods return early.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    public class BreathEffect
    {
        /// <summary>
        /// Point counts for the beam layers, the spiral strands and each lightning arc. The buffers
        /// below are sized from these and always passed whole to SetPositions, so CreateLine gives
        /// each line the same positionCount.
        /// </summary>
        private const int BeamSegments = 32;
        private const int SpiralSegments = 90;
        private const int ArcCount = 3;
        private const int ArcPoints = 14;

        /// <summary>
        /// Lightning is redrawn at most 20 times a second. Between refreshes each arc keeps its
        /// last random shape.
        /// </summary>
        private const float ArcRefreshSeconds = 0.05f;
        /// <summary>
        /// Wisps have equal minimum and maximum speed. This lets SetFiring set their lifetime to
        /// beam length divided by this speed, so each wisp dies at the impact point.
        /// </summary>
        private const float BeamParticleSpeed = 70f;
        private const float HaloBeamWidth = 1.3f;
        private const float OuterBeamWidth = 0.5f;
        private const float MidBeamWidth = 0.26f;
        private const float CoreBeamWidth = 0.1f;
        private const float SpiralLineWidth = 0.06f;
        /// <summary>
        /// The two spiral strands sit 0.3 units off the beam axis, scaled by look.Spirals and the
        /// width. They wind seven full turns along the beam and spin at 9 radians per second.
        /// </summary>
        private const float SpiralRadius = 0.3f;
        private const float SpiralTurns = 7f;
        private const float SpiralSpinSpeed = 9f;
        private const float ArcSpread = 0.9f;
        /// <summary>
        /// Beam wobble peaks at 0.12 per width unit at the beam's middle. It is sampled from Perlin
        /// noise spanning 9 noise units along the beam, with the time axis scrolled at 22 per
        /// second.
        /// </summary>
        private const float WiggleAmount = 0.12f;
        private const float WiggleSpeed = 22f;
        private const float WiggleScale = 9f;
        private const float AuraMaxLightIntensity = 9f;
        private const float AuraMaxRate = 320f;
        /// <summary>
        /// These cap the screen size of the charge orb and the muzzle flare. The constructor picks
        /// the smaller cap when the effect belongs to the local player.
        /// </summary>
        private const float LocalMuzzleScreenCap = 0.09f;
        private const float RemoteMuzzleScreenCap = 0.22f;
        /// <summary>
        /// A 33-point ring has its last point at angle 2π, on top of the first, so 32 segments
        /// close the loop.
        /// </summary>
        private const int RingPoints = 33;
        private const float RingCycleSeconds = 0.45f;
        private const float RingMaxRadius = 2.6f;
        private const float RingMinRadius = 0.3f;
        /// <summary>
        /// The pulse curve has 17 width keys carrying six bright bands along the beam. A
        /// look.PulseHz of zero or less falls back to 2.5 Hz.
        /// </summary>
        private const int PulseKeys = 17;
        private const float PulseWaves = 6f;
        private const float DefaultPulseHz = 2.5f;
        /// <summary>
        /// With look.Stutter above zero, glow is dimmed during the negative half of each sine cycle
        /// at 9 Hz.
        /// </summary>
        private const float StutterHz = 9f;
        /// <summary>
        /// The zig-zag is a square wave with ten steps along the beam. Its phase moves at 18
        /// radians per second, and its amplitude is 0.35 per width unit times look.ZigZag.
        /// </summary>
        private const float ZigZagWaves = 10f;
        private const float ZigZagSpeed = 18f;
        private const float ZigZagAmount = 0.35f;
        /// <summary>
        /// With RealisticHeat on, wobble is multiplied by 1.8 and both lights by 1.4, and the glow
        /// colour is pulled 15% toward white.
        /// </summary>
        private const float HeatWiggleBoost = 1.8f;
        private const float HeatLightBoost = 1.4f;
        private const float HeatBrightenAmount = 0.15f;
        /// <summary>
        /// Four rings, each a 21-point closed loop, slide from mouth to impact at 42 units per
        /// second. They are spaced a quarter of the beam apart.
        /// </summary>
        private const int TravelRingCount = 4;
        private const int TravelRingPoints = 21;
        private const float TravelRingSpeed = 42f;
        private const float TravelRingRadius = 0.62f;
        private const float TravelRingWidth = 0.07f;
        private const float MuzzleRingCycleSeconds = 0.28f;
        private const float MuzzleRingMaxRadius = 1.1f;
        /// <summary>
        /// |sin(time·11π)| repeats eleven times a second, so the impact orb size and impact light
        /// pulse at that rate.
        /// </summary>
        private const float ImpactStrobeHz = 11f;
        /// <summary>
        /// This is the minimum gap between ImpactDecals.Touch calls. nextDecalTime holds the next
        /// allowed time.
        /// </summary>
        private const float DecalIntervalSeconds = 0.08f;
        private const float ChargeOrbBaseSize = 0.35f;
        /// <summary>
        /// Charge emission is lerped from 90 to 320 per second by charge level, so level 0.5 gives
        /// 205.
        /// </summary>
        private const float ChargeMinRate = 90f;
        private const float ChargeMaxRate = 320f;
        /// <summary>
        /// Embers are emitted at 4 per metre of beam, times the width floored at 0.5, and never
        /// more than 420 per second.
        /// </summary>
        private const float EmberRatePerMeter = 4f;
        private const float EmberMaxRate = 420f;
        /// <summary>
        /// Flame jet tuning. Emission rates are multiplied by flameJetLevel. Sizes and nozzle
        /// radius are multiplied by the width scale, floored at JetMinWidthScale. The negative
        /// buoyancy is passed as the system's Gravity value.
        /// </summary>
        private const float JetFireRate = 240f;
        private const float JetSmokeRate = 100f;
        private const float JetFireMinSize = 2.2f;
        private const float JetFireMaxSize = 5.5f;
        private const float JetFireLifetime = 1.6f;
        private const float JetFireMinSpeed = 18f;
        private const float JetFireMaxSpeed = 32f;
        private const float JetFireBuoyancy = -0.25f;
        private const float JetFireConeAngle = 10f;
        private const float JetFireNozzleRadius = 0.35f;
        private const float JetFireSpin = 2f;
        private const float JetFireTurbulence = 3f;
        private const float JetFireFrequency = 0.35f;
        private const float JetFireScroll = 1.5f;
        private const float JetFireMaxScreenSize = 0.8f;
        private const int JetFireMaxParticles = 1200;

        /// <summary>
        /// Middle colour key for the impact chunks and shards.
        /// </summary>
        static readonly Color MoltenColor = new Color(1f, 0.55f, 0.15f, 1f);

        static readonly Color GooBlack = new Color(0.015f, 0.012f, 0.01f, 1f);
        /// <summary>
        /// Lazily created and static, so every instance shares one goo line material.
        /// </summary>
        private static Material gooLineMaterial;
        /// <summary>
        /// The goo stream is a 26-point quadratic curve. Its control point sits 55% of the
        /// horizontal distance ahead and sags by 10% of the straight-line length. Wobble and strand
        /// offsets grow from zero at the mouth toward the far end.
        /// </summary>
        private const int GooRibbonSegments = 26;
        private const int GooWidthKeys = 9;
        private const float GooRibbonWidth = 0.2f;
        private const float GooStrandWidth = 0.08f;
        private const float GooControlForward = 0.55f;
        private const float GooSag = 0.1f;
        private const float GooWobble = 0.05f;
        private const float GooWobbleScale = 5f;
        private const float GooWobbleSpeed = 3f;
        private const float GooStrandOffset = 0.06f;
        private const float GooSplashRate = 45f;
        private const float GooSplatIntervalSeconds = 0.08f;
        private const float GooDripRate = 14f;
        private const float GooFiringDripRate = 30f;

        /// <summary>
        /// Creates the material on first use and then returns the same one. A destroyed material
        /// compares equal to null in Unity, so it would be recreated.
        /// </summary>
        private static Material GooLineMaterial
        {
            get
            {
                if (gooLineMaterial == null)
                    gooLineMaterial = MeshFx.NewAlpha(Texture2D.whiteTexture);
                return gooLineMaterial;
            }
        }

        private readonly LineRenderer gooRibbon;
        private readonly LineRenderer gooStrand;
        private readonly ParticleSystem gooSplash;
        private readonly ParticleSystem gooDrips;
        /// <summary>
        /// Filled in place on every goo update and handed whole to the goo lines.
        /// </summary>
        private readonly Vector3[] gooPoints = new Vector3[GooRibbonSegments];
        private readonly Vector3[] gooStrandPoints = new Vector3[GooRibbonSegments];
        /// <summary>
        /// Passed on to GooPuddles.Touch with each splat.
        /// </summary>
        private readonly bool ownedByLocalPlayer;
        /// <summary>
        /// Records which mode SetGooMode last applied; it is true while goo visuals replace the
        /// beam. SetFiring clears it so its SetGooMode call is not skipped as unchanged.
        /// </summary>
        private bool gooApplied;
        private const float JetSmokeMinSize = 2.5f;
        private const float JetSmokeMaxSize = 7f;
        private const float JetSmokeLifetime = 4f;
        private const float JetSmokeMinSpeed = 12f;
        private const float JetSmokeMaxSpeed = 24f;
        private const float JetSmokeBuoyancy = -0.15f;
        private const float JetSmokeConeAngle = 14f;
        private const float JetSmokeNozzleRadius = 0.45f;
        private const float JetSmokeSpin = 0.8f;
        private const float JetSmokeTurbulence = 1.6f;
        private const float JetSmokeFrequency = 0.2f;
        private const float JetSmokeMaxScreenSize = 0.9f;
        private const int JetSmokeMaxParticles = 800;
        /// <summary>
        /// The jet's width factor never drops below 0.5. The jet adds up to 26 intensity and 14
        /// range to the mouth light at full level.
        /// </summary>
        private const float JetMinWidthScale = 0.5f;
        private const float JetLightIntensity = 26f;
        private const float JetLightRange = 14f;
        /// <summary>
        /// Colour keys handed to VisualsPlus.Create for the jet fire. The last key is a dark,
        /// mostly transparent red.
        /// </summary>
        static readonly Color[] JetFireTint =
        {
            Color.white,
            new Color(1f, 0.85f, 0.5f, 1f),
            new Color(1f, 0.45f, 0.1f, 0.9f),
            new Color(0.45f, 0.12f, 0.03f, 0.3f)
        };
        static readonly Color[] JetSmokeTint =
        {
            new Color(0.25f, 0.2f, 0.18f, 0.55f),
            new Color(0.05f, 0.045f, 0.04f, 0.8f),
            new Color(0.02f, 0.02f, 0.02f, 0.5f)
        };
        /// <summary>
        /// Static, so it is shared by every instance. UpdateBeam writes it before its own BeamPoint
        /// calls, and the static BeamPoint reads it.
        /// </summary>
        static float zigZag;

        private readonly GameObject root;
        private readonly GameObject auraRoot;
        private readonly LineRenderer haloLine;
        private readonly LineRenderer outerLine;
        private readonly LineRenderer midLine;
        private readonly LineRenderer coreLine;
        private readonly LineRenderer spiralA;
        private readonly LineRenderer spiralB;
        private readonly LineRenderer impactRing;
        private readonly LineRenderer muzzleRing;

        /// <summary>
        /// One renderer per lightning arc and per travelling ring. Both sets are built in the
        /// constructor.
        /// </summary>
        private readonly LineRenderer[] arcs = new LineRenderer[ArcCount];
        private readonly LineRenderer[] travelRings = new LineRenderer[TravelRingCount];

        private readonly ParticleSystem chargeParticles;
        private readonly ParticleSystem chargeOrb;
        private readonly ParticleSystem auraParticles;
        private readonly ParticleSystem beamWisps;
        private readonly ParticleSystem beamEmbers;
        private readonly ParticleSystem muzzleFlare;
        private readonly ParticleSystem muzzleSparks;
        private readonly ParticleSystem impactOrb;
        private readonly ParticleSystem impactSparks;
        private readonly ParticleSystem impactChunks;
        private readonly ParticleSystem impactSmoke;
        private readonly ParticleSystem impactFire;
        private readonly ParticleSystem impactDebris;
        private readonly ParticleSystem impactShards;
        private readonly ParticleSystem smokeParticles;
        private readonly ParticleSystem flameJet;
        private readonly ParticleSystem flameJetSmoke;

        /// <summary>
        /// The mouth, impact and aura lights. Only the aura light lives under auraRoot.
        /// </summary>
        private readonly Light mouthLight;
        private readonly Light impactLight;
        private readonly Light auraLight;

        /// <summary>
        /// Reused point buffers. ringPoints is shared by the impact and muzzle rings because
        /// DrawRing copies it into each line before it is refilled.
        /// </summary>
        private readonly Vector3[] beamPoints = new Vector3[BeamSegments];
        private readonly Vector3[] spiralPointsA = new Vector3[SpiralSegments];
        private readonly Vector3[] spiralPointsB = new Vector3[SpiralSegments];
        private readonly Vector3[] arcPoints = new Vector3[ArcPoints];
        private readonly Vector3[] ringPoints = new Vector3[RingPoints];
        private readonly Vector3[] travelPoints = new Vector3[TravelRingPoints];

        /// <summary>
        /// Appearance values read during updates. Goo above 0.5 selects goo mode, and Stutter,
        /// Wobble, ZigZag, Spirals, Lightning and the pulse values shape the beam.
        /// </summary>
        private readonly BeamLook look = new BeamLook();
        /// <summary>
        /// The root's instance ID. It keys this emitter in decal and puddle calls, and its low ten
        /// bits seed the goo noise.
        /// </summary>
        private readonly int emitterKey;
        /// <summary>
        /// Lines, rings and arcs read these every frame. Particle systems and lights only receive
        /// colours when SetColors runs.
        /// </summary>
        private Color coreColor = Color.white;
        private Color glowColor = Color.cyan;
        /// <summary>
        /// Set by SetLook. It scales the glow, sets the core alpha (capped at 1) and scales the goo
        /// splash rate (floored at 0.3).
        /// </summary>
        private float intensity = 1f;
        /// <summary>
        /// Deadlines compared with the time argument passed to UpdateBeam. SetFiring resets
        /// nextDecalTime to 0 so the first update places a decal.
        /// </summary>
        private float nextArcTime;
        private float nextDecalTime;
        /// <summary>
        /// UpdateBeam does nothing unless this is set.
        /// </summary>
        private bool firing;
        /// <summary>
        /// When true, UpdateBeam skips spirals, lightning, zig-zag, pulses, travelling rings,
        /// impact and muzzle rings, and embers.
        /// </summary>
        private bool simple;
        /// <summary>
        /// Clamped jet amount from SetFlameJet, also added into the mouth light's intensity and
        /// range.
        /// </summary>
        private float flameJetLevel;

        public BreathAudio Audio { get; private set; }

        /// <summary>
        /// Unity's null comparison turns true once the destroyed root is gone, so this turns false
        /// after Dispose.
        /// </summary>
        public bool IsValid => root != null;

        public BreathEffect(bool isLocal, bool withAura)
        {
            // root must exist before any CreateLine call, since each line is parented under it.
            // auraRoot is separate, so the aura is positioned by SetAura and can be hidden without
            // affecting the mouth effects.
            root = new GameObject("AtomicBreathEffect");
            auraRoot = new GameObject("AtomicAura");
            emitterKey = root.GetInstanceID();
            Audio = new BreathAudio(root, !isLocal);

            haloLine = CreateLine("BeamHalo", BeamSegments);
            outerLine = CreateLine("BeamOuter", BeamSegments, VisualsPlus.EnergyMaterialA);
            midLine = CreateLine("BeamMid", BeamSegments, VisualsPlus.EnergyMaterialB);
            coreLine = CreateLine("BeamCore", BeamSegments);
            impactRing = CreateLine("ImpactRing", RingPoints);
            muzzleRing = CreateLine("MuzzleRing", RingPoints);
            spiralA = CreateLine("SpiralA", SpiralSegments);
            spiralB = CreateLine("SpiralB", SpiralSegments);
            for (int i = 0; i < ArcCount; i++)
                arcs[i] = CreateLine("Arc" + i, ArcPoints);
            for (int i = 0; i < TravelRingCount; i++)
                travelRings[i] = CreateLine("TravelRing" + i, TravelRingPoints);

            // The local player's own charge orb and muzzle flare get the tighter screen-size cap
            // of 0.09 instead of 0.22.
            float muzzleScreenCap = isLocal ? LocalMuzzleScreenCap : RemoteMuzzleScreenCap;

            // With negative start speeds, particles spawned on the sphere travel inward, so the
            // charge converges on the mouth. SetChargeLevel makes them faster as the level rises.
            chargeParticles = Visuals.CreateSystem(root.transform, "Charge", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.06f, MaxSize = 0.22f, Lifetime = 0.55f,
                    MinSpeed = -1.9f, MaxSpeed = -1.1f, Rate = ChargeMinRate, Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.95f, MaxScreenSize = 0.04f });
            // A radiusThickness of 0.15 emits only from the outer 15% of the sphere's radius.
            var chargeParticlesShape = chargeParticles.shape;
            chargeParticlesShape.radiusThickness = 0.15f;

            chargeOrb = Visuals.CreateSystem(root.transform, "ChargeOrb", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.28f, MaxSize = 0.35f, Lifetime = 0.12f,
                    MinSpeed = 0f, MaxSpeed = 0.05f, Rate = 40f, Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.01f, MaxScreenSize = muzzleScreenCap });

            // Starts at rate 0. SetAura sets the rate from the level and strength.
            auraParticles = Visuals.CreateSystem(auraRoot.transform, "Aura", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.15f, MaxSize = 0.5f, Lifetime = 1.1f,
                    MinSpeed = 0.2f, MaxSpeed = 0.9f, Rate = 0f, Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.45f, MaxScreenSize = 0.06f, Gravity = -0.08f });

            // A narrow 1.5° cone firing at BeamParticleSpeed lays the wisps along the beam axis.
            beamWisps = Visuals.CreateSystem(root.transform, "BeamWisps", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.2f, MaxSize = 0.5f, Lifetime = 1f, MinSpeed = BeamParticleSpeed,
                    MaxSpeed = BeamParticleSpeed, Rate = 260f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.1f, ConeAngle = 1.5f, MaxScreenSize = 0.035f });

            // Starts at rate 0. UpdateBeam stretches the box to the beam length and sets the rate.
            beamEmbers = Visuals.CreateSystem(root.transform, "BeamEmbers", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.04f, MaxSize = 0.13f, Lifetime = 1.3f, MinSpeed = 0.6f,
                    MaxSpeed = 2.4f, Rate = 0f, Gravity = 0.35f, Shape = ParticleSystemShapeType.Box,
                    ShapeScale = new Vector3(0.6f, 0.6f, 10f), MaxScreenSize = 0.02f });
            // This rotation lays the ember box's Y extent along the root's forward axis, which
            // UpdateBeam then sizes to the beam length.
            beamEmbers.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            muzzleFlare = Visuals.CreateSystem(root.transform, "MuzzleFlare", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 1.1f, MaxSize = 1.8f, Lifetime = 0.14f,
                    MinSpeed = 0f, MaxSpeed = 0.2f, Rate = 45f, Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.02f, MaxScreenSize = muzzleScreenCap });

            muzzleSparks = Visuals.CreateSystem(root.transform, "MuzzleSparks", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.03f, MaxSize = 0.09f, Lifetime = 0.55f,
                    MinSpeed = 3f, MaxSpeed = 9f, Rate = 90f, Gravity = 0.5f,
                    Shape = ParticleSystemShapeType.Cone, ShapeRadius = 0.05f, ConeAngle = 65f, MaxScreenSize = 0.015f });

            impactOrb = Visuals.CreateSystem(root.transform, "ImpactOrb", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 2.2f, MaxSize = 3.6f, Lifetime = 0.16f, MinSpeed = 0f,
                    MaxSpeed = 0.3f, Rate = 40f, Shape = ParticleSystemShapeType.Sphere, ShapeRadius = 0.05f,
                    MaxScreenSize = 0.3f });

            impactSparks = Visuals.CreateSystem(root.transform, "ImpactSparks", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.06f, MaxSize = 0.18f, Lifetime = 1.4f, MinSpeed = 8f,
                    MaxSpeed = 32f, Rate = 320f, Gravity = 0.9f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.2f, ConeAngle = 45f, MaxScreenSize = 0.02f });

            impactChunks = VisualsPlus.Create(root.transform, "ImpactChunks", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.14f, MaxSize = 0.4f, Lifetime = 2.2f, MinSpeed = 8f,
                    MaxSpeed = 24f, Rate = 140f, Gravity = 1.5f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.25f, ConeAngle = 60f, MaxScreenSize = 0.03f },
                new[] { Color.white, MoltenColor, new Color(0.5f, 0.12f, 0.02f, 0.8f) }, 0.02f);
            // Chunks render stretched along their velocity, lengthened by 0.03 per unit of speed
            // on top of a 1.6 length scale.
            ParticleSystemRenderer chunkRenderer = impactChunks.GetComponent<ParticleSystemRenderer>();
            chunkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            chunkRenderer.velocityScale = 0.03f;
            chunkRenderer.lengthScale = 1.6f;

            impactSmoke = Visuals.CreateSystem(root.transform, "ImpactSmoke", Visuals.SmokeMaterial,
                new SystemSpec { MinSize = 1.2f, MaxSize = 3.2f, Lifetime = 4.5f, MinSpeed = 1.5f,
                    MaxSpeed = 4.5f, Rate = 90f, Gravity = -0.08f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.4f, ConeAngle = 55f, MaxScreenSize = 0.2f, Grow = true,
                    StartColor = new Color(0.12f, 0.11f, 0.1f, 0.8f) });
            ParticleFx.AddSpin(impactSmoke, 0.6f);
            ParticleFx.AddTurbulence(impactSmoke, 1.2f, 0.25f, 0.6f);

            impactFire = VisualsPlus.Create(root.transform, "ImpactFire", ParticleFx.HotFirePuffMaterial,
                new SystemSpec { MinSize = 0.9f, MaxSize = 2.4f, Lifetime = 1.1f, MinSpeed = 2f,
                    MaxSpeed = 6f, Rate = 110f, Gravity = -0.5f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.35f, ConeAngle = 60f, MaxScreenSize = 0.25f, StartColor = Color.white },
                new[] { Color.white, Color.white, new Color(0.7f, 0.35f, 0.15f, 0.4f) }, 0.05f);
            ParticleFx.AddSpin(impactFire, 1.5f);
            ParticleFx.AddTurbulence(impactFire, 2.5f, 0.6f, 1.5f);
            ParticleFx.SetSizeCurve(impactFire, 0.5f, 0.35f, 0.3f);

            impactDebris = VisualsPlus.Create(root.transform, "ImpactDebris", ParticleFx.SmokePuffMaterial,
                new SystemSpec { MinSize = 0.12f, MaxSize = 0.45f, Lifetime = 3f, MinSpeed = 6f,
                    MaxSpeed = 20f, Rate = 90f, Gravity = 1.8f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.3f, ConeAngle = 65f, MaxScreenSize = 0.04f, FadeOut = false,
                    StartColor = new Color(0.1f, 0.09f, 0.08f, 1f) },
                null, 0.02f);
            ParticleFx.AddSpin(impactDebris, 6f);
            ParticleFx.SetStretched(impactDebris, 1.2f, 0.02f);

            impactShards = VisualsPlus.Create(root.transform, "ImpactShards", Visuals.GlowMaterial,
                new SystemSpec { MinSize = 0.03f, MaxSize = 0.08f, Lifetime = 2.5f, MinSpeed = 10f, MaxSpeed = 40f,
                    Rate = 260f, Gravity = 1.2f, Shape = ParticleSystemShapeType.Cone, ShapeRadius = 0.2f,
                    ConeAngle = 75f, MaxScreenSize = 0.012f },
                new[] { Color.white, MoltenColor, new Color(0.6f, 0.1f, 0.02f, 0.6f) }, 0.02f);
            ParticleFx.SetStretched(impactShards, 3f, 0.08f);

            smokeParticles = Visuals.CreateSystem(root.transform, "Smoke", Visuals.SmokeMaterial,
                new SystemSpec { MinSize = 0.3f, MaxSize = 0.9f, Lifetime = 3f, MinSpeed = 0.25f, MaxSpeed = 0.9f,
                    Rate = 35f, Shape = ParticleSystemShapeType.Cone, ShapeRadius = 0.04f, ConeAngle = 20f,
                    MaxScreenSize = 0.1f, Gravity = -0.03f, Grow = true,
                    StartColor = new Color(0.45f, 0.45f, 0.5f, 0.28f) });

            // The flame jet and its smoke start at rate 0. Only SetFlameJet gives them emission.
            flameJet = VisualsPlus.Create(root.transform, "ShinFlameJet", ParticleFx.HotFirePuffMaterial,
                new SystemSpec { MinSize = JetFireMinSize, MaxSize = JetFireMaxSize, Lifetime = JetFireLifetime, MinSpeed = JetFireMinSpeed,
                    MaxSpeed = JetFireMaxSpeed, Rate = 0f, Gravity = JetFireBuoyancy, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = JetFireNozzleRadius, ConeAngle = JetFireConeAngle, MaxScreenSize = JetFireMaxScreenSize, StartColor = Color.white,
                    MaxParticles = JetFireMaxParticles },
                JetFireTint, 0.04f);
            ParticleFx.AddSpin(flameJet, JetFireSpin);
            ParticleFx.AddTurbulence(flameJet, JetFireTurbulence, JetFireFrequency, JetFireScroll);
            ParticleFx.SetSizeCurve(flameJet, 0.35f, 0.45f, 1.1f);

            flameJetSmoke = VisualsPlus.Create(root.transform, "ShinFlameJetSmoke", ParticleFx.SmokePuffMaterial,
                new SystemSpec { MinSize = JetSmokeMinSize, MaxSize = JetSmokeMaxSize, Lifetime = JetSmokeLifetime,
                    MinSpeed = JetSmokeMinSpeed, MaxSpeed = JetSmokeMaxSpeed, Rate = 0f, Gravity = JetSmokeBuoyancy,
                    Shape = ParticleSystemShapeType.Cone, ShapeRadius = JetSmokeNozzleRadius, ConeAngle = JetSmokeConeAngle,
                    MaxScreenSize = JetSmokeMaxScreenSize, Grow = true, StartColor = Color.white,
                    MaxParticles = JetSmokeMaxParticles },
                JetSmokeTint, 0.1f);
            ParticleFx.AddSpin(flameJetSmoke, JetSmokeSpin);
            ParticleFx.AddTurbulence(flameJetSmoke, JetSmokeTurbulence, JetSmokeFrequency, 0.6f);

            // Goo lines come from CreateLine, so they start disabled until SetGooMode enables
            // them.
            gooRibbon = CreateGooLine("GooRibbon");
            gooStrand = CreateGooLine("GooStrand");
            gooSplash = VisualsPlus.Create(root.transform, "GooSplash", GooPuddles.BlobMaterial,
                new SystemSpec { MinSize = 0.08f, MaxSize = 0.24f, Lifetime = 0.9f, MinSpeed = 0.8f,
                    MaxSpeed = 2.2f, Rate = 0f, Gravity = 1.2f, Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.1f, ConeAngle = 55f, MaxScreenSize = 0.1f, FadeOut = false,
                    StartColor = Color.white, MaxParticles = 200 },
                GooPuddles.DropTint, 0.01f);
            ParticleFx.AddSpin(gooSplash, 3f);
            gooDrips = VisualsPlus.Create(root.transform, "GooDrips", GooPuddles.BlobMaterial,
                new SystemSpec { MinSize = 0.05f, MaxSize = 0.13f, Lifetime = 1.4f, MinSpeed = 0.05f,
                    MaxSpeed = 0.4f, Rate = GooDripRate, Gravity = 1f, Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.07f, MaxScreenSize = 0.08f, FadeOut = false, StartColor = Color.white,
                    MaxParticles = 120 },
                GooPuddles.DropTint, 0.01f);
            ParticleFx.SetStretched(gooDrips, 1.8f, 0.12f);

            ownedByLocalPlayer = isLocal;

            // Light intensities are left to SetCharging, SetFiring and the update methods.
            mouthLight = Visuals.CreateLight(root.transform, "MouthGlow", 7f);
            impactLight = Visuals.CreateLight(root.transform, "ImpactGlow", 22f);
            auraLight = Visuals.CreateLight(auraRoot.transform, "AuraGlow", 4f);

            // An inactive aura root makes SetAura return at once for this instance.
            if (!withAura)
                auraRoot.SetActive(false);
        }

        /// <summary>
        /// Destroying root also destroys every child line, particle system and the mouth and impact
        /// lights. auraRoot is separate, so it needs its own call.
        /// </summary>
        public void Dispose()
        {
            if (root != null)
                Object.Destroy(root);
            if (auraRoot != null)
                Object.Destroy(auraRoot);
        }

        /// <summary>
        /// Stores the two colours for the per-frame line colouring and pushes mixes of them to
        /// particle systems and lights once. Call it before firing for the particles to match.
        /// </summary>
        public void SetColors(Color core, Color glow)
        {
            coreColor = core;
            glowColor = glow;
            // Mixes 60% of the way from glow toward core. The charge orb and muzzle flare use it.
            Color molten = Color.Lerp(glow, core, 0.6f);
            Visuals.SetStartColor(chargeParticles, glow);
            Visuals.SetStartColor(chargeOrb, molten);
            Visuals.SetStartColor(auraParticles, glow);
            Visuals.SetStartColor(beamWisps, glow);
            Visuals.SetStartColor(beamEmbers, Color.Lerp(glow, core, 0.35f));
            Visuals.SetStartColor(muzzleFlare, molten);
            Visuals.SetStartColor(muzzleSparks, core);
            Visuals.SetStartColor(impactOrb, Color.Lerp(glow, core, 0.5f));
            Visuals.SetStartColor(impactSparks, core);
            Visuals.SetStartColor(impactChunks, Color.Lerp(core, glow, 0.3f));
            Visuals.SetStartColor(impactShards, Color.Lerp(Color.white, glow, 0.4f));
            mouthLight.color = glow;
            impactLight.color = glow;
            auraLight.color = glow;
        }

        /// <summary>
        /// Particle systems and lights are children of root and move with it. The beam lines use
        /// world-space points, so they only move when UpdateBeam rebuilds them.
        /// </summary>
        public void FollowMouth(Vector3 position, Quaternion aim)
        {
            if (!IsValid)
                return;
            root.transform.position = position;
            root.transform.rotation = aim;
        }

        /// <summary>
        /// Example: level 0.5 and strength 1 give 160 particles per second, a light range of 4.5
        /// and an intensity of 0.25·9·flicker, where flicker runs between 0.8 and 1.0 at 14 radians
        /// per second.
        /// </summary>
        public void SetAura(float level, Vector3 position, float strength)
        {
            if (!IsValid || auraRoot == null || !auraRoot.activeSelf)
                return;
            auraRoot.transform.position = position;
            // Emission stops once level is 0.01 or below. The light intensity still follows the
            // formula.
            Visuals.SetPlaying(auraParticles, level > 0.01f);
            var auraParticlesEmission = auraParticles.emission;
            auraParticlesEmission.rateOverTime = level * strength * AuraMaxRate;
            float flicker = 0.9f + 0.1f * Mathf.Sin(Time.time * 14f);
            // Squaring the level keeps the light dim at low levels; level 0.5 gives a quarter of
            // full brightness.
            auraLight.intensity = level * level * strength * AuraMaxLightIntensity * flicker;
            auraLight.range = 2f + level * strength * 5f;
        }

        /// <summary>
        /// Turns the charge systems on or off and resets the mouth light. When activating, it
        /// applies charge level 0 at once.
        /// </summary>
        public void SetCharging(bool active)
        {
            if (!IsValid)
                return;
            Visuals.SetPlaying(chargeParticles, active);
            Visuals.SetPlaying(chargeOrb, active);
            // Drips are always stopped here. The SetChargeLevel(0) call below restarts them when
            // the look is in goo mode.
            Visuals.SetPlaying(gooDrips, false);
            mouthLight.intensity = active ? 4f : 0f;
            if (active)
                SetChargeLevel(0f);
        }

        /// <summary>
        /// The level is clamped to 0–1. In goo mode the charge systems are swapped for dripping goo
        /// and the mouth light goes dark. Otherwise the orb, inward particles and light grow with
        /// the level.
        /// </summary>
        public void SetChargeLevel(float level)
        {
            if (!IsValid)
                return;
            level = Mathf.Clamp01(level);
            if (look.Goo > 0.5f)
            {
                Visuals.SetPlaying(chargeParticles, false);
                Visuals.SetPlaying(chargeOrb, false);
                Visuals.SetPlaying(gooDrips, true);
                var gooDripsEmission = gooDrips.emission;
                // Drip rate is 14 × (0.3 + 1.5·level): about 4.2 per second at level 0 and 25.2 at
                // level 1.
                gooDripsEmission.rateOverTime = GooDripRate * (0.3f + 1.5f * level);
                mouthLight.intensity = 0f;
                return;
            }
            // The wobble swings ±12% and quickens with the level, from 10 radians per second at
            // level 0 to 30 at level 1.
            float wobble = 1f + 0.12f * Mathf.Sin(Time.time * (10f + 20f * level));
            var main = chargeOrb.main;
            // At level 0.5 the orb size is 0.35 × 1.15 ≈ 0.40 before wobble. Start sizes are
            // picked between 80% of that and the full value.
            float size = ChargeOrbBaseSize * (0.35f + 1.6f * level) * wobble;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size);
            var chargeParticlesEmission = chargeParticles.emission;
            chargeParticlesEmission.rateOverTime = Mathf.Lerp(ChargeMinRate, ChargeMaxRate, level);
            var chargeParticlesMain = chargeParticles.main;
            // Both speeds are negative, so the particles head inward. At level 0.5 they range from
            // −3.15 to −1.85.
            chargeParticlesMain.startSpeed = new ParticleSystem.MinMaxCurve(-1.9f - 2.5f * level, -1.1f - 1.5f * level);
            // At level 1 the intensity is 2 + 12·wobble, between about 12.6 and 15.4, with range
            // 10. At level 0 it is 2 with range 4.
            mouthLight.intensity = 2f + 12f * level * level * wobble;
            mouthLight.range = 4f + 6f * level;
        }

        /// <summary>
        /// Turns all beam lines and particle systems on or off together and stops the flame jet. It
        /// then reapplies goo mode so goo visuals replace the beam when the look asks for them.
        /// </summary>
        public void SetFiring(bool active, float beamLength)
        {
            if (!IsValid)
                return;
            firing = active;
            if (active)
            {
                var beamWispsMain = beamWisps.main;
                // Example: a 35-unit beam gives 35/70 = 0.5 s, so wisps at constant speed 70 die
                // at the impact point.
                beamWispsMain.startLifetime = beamLength / BeamParticleSpeed;
                nextDecalTime = 0f;
            }
            Visuals.SetPlaying(beamWisps, active);
            Visuals.SetPlaying(beamEmbers, active);
            Visuals.SetPlaying(muzzleFlare, active);
            Visuals.SetPlaying(muzzleSparks, active);
            Visuals.SetPlaying(impactOrb, active);
            Visuals.SetPlaying(impactSparks, active);
            Visuals.SetPlaying(impactChunks, active);
            Visuals.SetPlaying(impactSmoke, active);
            Visuals.SetPlaying(impactFire, active);
            Visuals.SetPlaying(impactDebris, active);
            Visuals.SetPlaying(impactShards, active);
            Visuals.SetPlaying(flameJet, active);
            Visuals.SetPlaying(flameJetSmoke, active);
            // Each firing change starts with the jet at zero. Amount 0 stops both jet emissions
            // and returns before any resize.
            SetFlameJet(0f, 1f);
            haloLine.enabled = active;
            outerLine.enabled = active;
            midLine.enabled = active;
            coreLine.enabled = active;
            // The spiral and impact-ring settings are read here, and UpdateBeam re-reads them each
            // frame.
            bool spirals = active && BreathSettings.SpiralsEnabled.Value;
            spiralA.enabled = spirals;
            spiralB.enabled = spirals;
            foreach (var arc in arcs)
                arc.enabled = active;
            foreach (var ring in travelRings)
                ring.enabled = active;
            bool rings = active && BreathSettings.ImpactRingsEnabled.Value;
            impactRing.enabled = rings;
            muzzleRing.enabled = rings;
            mouthLight.intensity = active ? 14f : 0f;
            impactLight.intensity = active ? 18f : 0f;
            // Forgetting the applied mode makes SetGooMode act if goo is requested. If goo is not
            // requested, it returns at once and keeps the states set above.
            gooApplied = false;
            SetGooMode(look.Goo > 0.5f);
        }

        /// <summary>
        /// Switches between beam visuals and goo visuals, and does nothing when the requested mode
        /// is already applied. Beam parts run only while firing without goo, and goo parts only
        /// while firing with goo. Entering goo mode also darkens both lights.
        /// </summary>
        private void SetGooMode(bool goo)
        {
            if (goo == gooApplied)
                return;
            gooApplied = goo;
            bool beam = firing && !goo;
            Visuals.SetPlaying(beamWisps, beam);
            Visuals.SetPlaying(beamEmbers, beam);
            Visuals.SetPlaying(muzzleFlare, beam);
            Visuals.SetPlaying(muzzleSparks, beam);
            Visuals.SetPlaying(impactOrb, beam);
            Visuals.SetPlaying(impactSparks, beam);
            Visuals.SetPlaying(impactChunks, beam);
            Visuals.SetPlaying(impactSmoke, beam);
            Visuals.SetPlaying(impactFire, beam);
            Visuals.SetPlaying(impactDebris, beam);
            Visuals.SetPlaying(impactShards, beam);
            haloLine.enabled = beam;
            outerLine.enabled = beam;
            midLine.enabled = beam;
            coreLine.enabled = beam;
            bool spirals = beam && BreathSettings.SpiralsEnabled.Value;
            spiralA.enabled = spirals;
            spiralB.enabled = spirals;
            foreach (var arc in arcs)
                arc.enabled = beam;
            foreach (var ring in travelRings)
                ring.enabled = beam;
            bool rings = beam && BreathSettings.ImpactRingsEnabled.Value;
            impactRing.enabled = rings;
            muzzleRing.enabled = rings;
            bool strand = firing && goo;
            gooRibbon.enabled = strand;
            gooStrand.enabled = strand;
            Visuals.SetPlaying(gooSplash, strand);
            Visuals.SetPlaying(gooDrips, strand);
            var gooDripsEmission = gooDrips.emission;
            // While the stream is flowing, drips use the higher firing rate of 30 per second
            // instead of the charge-level rate.
            if (strand)
                gooDripsEmission.rateOverTime = GooFiringDripRate;
            if (goo)
            {
                mouthLight.intensity = 0f;
                impactLight.intensity = 0f;
            }
        }

        /// <summary>
        /// Draws the goo stream as a wobbling quadratic curve from mouth to hit point, with a
        /// thinner strand twisting around it. It also aims the splash at the landing point and
        /// leaves a puddle touch at most every 0.08 s.
        /// </summary>
        private void UpdateGoo(Vector3 start, Vector3 end, float time, float widthScale)
        {
            Vector3 span = end - start;
            float length = span.magnitude;
            Vector3 horizontal = Vector3.ProjectOnPlane(span, Vector3.up);
            float horizontalLength = horizontal.magnitude;
            // A near-vertical span has no usable horizontal direction, so the root's forward
            // flattened onto the ground is used. If that is also near zero (aiming straight down),
            // world forward is used.
            Vector3 forward = horizontalLength > 0.05f
                ? horizontal / horizontalLength
                : Vector3.ProjectOnPlane(root.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();
            // Example: start (0,2,0) and end (10,0,0) give horizontal length 10 and length ≈10.2,
            // so the control point is (5.5, 0.98, 0) and the stream bows downward.
            Vector3 control = start + forward * (horizontalLength * GooControlForward)
                - Vector3.up * (length * GooSag);
            Vector3 side = Vector3.Cross(forward, Vector3.up);
            float widen = Mathf.Max(0.5f, widthScale);
            // Masking with 1023 keeps the value between 0 and 1023 even for negative instance IDs,
            // giving a seed offset from 0 to about 378. Separate emitters therefore sample
            // different noise.
            float seed = (emitterKey & 1023) * 0.37f;
            for (int i = 0; i < GooRibbonSegments; i++)
            {
                float t = i / (float)(GooRibbonSegments - 1);
                float u = 1f - t;
                // Standard quadratic Bézier. At t = 0 it is exactly start and at t = 1 exactly
                // end.
                Vector3 basePoint = u * u * start + 2f * u * t * control + t * t * end;
                // Perlin noise is centred on zero and multiplied by t, so the mouth end never
                // wobbles and the far end wobbles most.
                float lateral = (Mathf.PerlinNoise(t * GooWobbleScale + seed, time * GooWobbleSpeed) - 0.5f)
                    * GooWobble * widen * t;
                float vertical = (Mathf.PerlinNoise(seed + 7f, t * GooWobbleScale - time * GooWobbleSpeed) - 0.5f)
                    * GooWobble * widen * t;
                gooPoints[i] = basePoint + side * lateral + Vector3.up * vertical;
                // The strand mixes the ribbon's own offsets, swapped and doubled, with a
                // travelling sine, and is lifted less where the sine is large. This makes it wind
                // around the ribbon.
                float strandWave = Mathf.Sin(t * 9f + time * 6f + seed) * GooStrandOffset * widen * t;
                gooStrandPoints[i] = basePoint + side * (strandWave + vertical * 2f)
                    + Vector3.up * (lateral * 2f - Mathf.Abs(strandWave) * 0.5f);
            }
            gooRibbon.SetPositions(gooPoints);
            gooRibbon.widthMultiplier = GooRibbonWidth * widen;
            // Each line gets a different time scale and seed, so the ribbon and strand thicken at
            // different places.
            gooRibbon.widthCurve = BuildGooWidthCurve(time, seed);
            gooStrand.SetPositions(gooStrandPoints);
            gooStrand.widthMultiplier = GooStrandWidth * widen;
            gooStrand.widthCurve = BuildGooWidthCurve(time * 1.3f + 5f, seed + 11f);
            // The arrival direction is the last leg of the curve, from control point to end. It
            // falls back to the whole span when the two points coincide.
            Vector3 arrival = end - control;
            if (arrival.sqrMagnitude < 0.0001f)
                arrival = span;
            arrival.Normalize();
            // Up minus the arrival direction tilts the splash back toward the mouth. A stream
            // falling straight down splashes straight up; a horizontal one splashes at 45°.
            Vector3 splashNormal = (Vector3.up - arrival).normalized;
            gooSplash.transform.position = end;
            gooSplash.transform.rotation = Quaternion.LookRotation(splashNormal);
            var gooSplashEmission = gooSplash.emission;
            // Example: intensity 1 and width 1 give 45 blobs per second. An intensity below 0.3 is
            // treated as 0.3.
            gooSplashEmission.rateOverTime = GooSplashRate * Mathf.Max(0.3f, intensity) * widen;
            var gooSplashMain = gooSplash.main;
            gooSplashMain.startSize = new ParticleSystem.MinMaxCurve(0.08f * widen, 0.24f * widen);
            mouthLight.intensity = 0f;
            impactLight.intensity = 0f;
            // Shares the decal deadline with UpdateBeam and passes the raw width scale, not the
            // floored one.
            if (time >= nextDecalTime)
            {
                nextDecalTime = time + GooSplatIntervalSeconds;
                GooPuddles.Touch(emitterKey, end, arrival, widthScale, ownedByLocalPlayer);
            }
        }

        /// <summary>
        /// Builds a nine-key width curve. Noise gives each key a factor of roughly 0.7 to 1.2, and
        /// a taper rises from 0.85 at the mouth to 1 at a quarter of the way, then falls to 0.6 at
        /// the end. Example: the key at t = 0.5 has taper 0.8.
        /// </summary>
        private static AnimationCurve BuildGooWidthCurve(float time, float seed)
        {
            AnimationCurve curve = new AnimationCurve();
            for (int i = 0; i < GooWidthKeys; i++)
            {
                float t = i / (float)(GooWidthKeys - 1);
                float wobble = 0.7f + 0.5f * Mathf.PerlinNoise(t * 4f + seed, time * 2.5f);
                float taper = Mathf.Lerp(0.85f, 1f, Mathf.Clamp01(t * 4f)) * (1f - 0.4f * t);
                curve.AddKey(t, wobble * taper);
            }
            return curve;
        }

        /// <summary>
        /// Goo lines face the camera, have rounded caps and corners, are solid near-black and cast
        /// or receive no shadows.
        /// </summary>
        private LineRenderer CreateGooLine(string name)
        {
            LineRenderer line = CreateLine(name, GooRibbonSegments, GooLineMaterial);
            line.alignment = LineAlignment.View;
            line.numCapVertices = 6;
            line.numCornerVertices = 4;
            line.startColor = GooBlack;
            line.endColor = GooBlack;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Only stores the values; they take effect at the next SetChargeLevel, SetFiring or
        /// UpdateBeam. Unlike most setters, it does not check IsValid.
        /// </summary>
        public void SetLook(float newIntensity, bool newSimple, BeamLook newLook)
        {
            intensity = newIntensity;
            simple = newSimple;
            look.CopyFrom(newLook);
        }

        /// <summary>
        /// Scales both jet emissions by the clamped amount. When the amount is above about zero it
        /// also resizes the particles and nozzle to the width scale.
        /// </summary>
        public void SetFlameJet(float amount, float widthScale)
        {
            if (!IsValid)
                return;
            flameJetLevel = Mathf.Clamp01(amount);
            var flameJetEmission = flameJet.emission;
            flameJetEmission.rateOverTime = JetFireRate * flameJetLevel;
            var flameJetSmokeEmission = flameJetSmoke.emission;
            flameJetSmokeEmission.rateOverTime = JetSmokeRate * flameJetLevel;
            // At zero the sizes and radii from the previous call are left unchanged.
            if (flameJetLevel <= 0.001f)
                return;
            // Example: widthScale 0.2 is raised to 0.5, giving fire sizes 1.1–2.75 and a nozzle
            // radius of 0.175.
            float scale = Mathf.Max(JetMinWidthScale, widthScale);
            var flameJetMain = flameJet.main;
            flameJetMain.startSize = new ParticleSystem.MinMaxCurve(JetFireMinSize * scale, JetFireMaxSize * scale);
            var flameJetShape = flameJet.shape;
            flameJetShape.radius = JetFireNozzleRadius * scale;
            var flameJetSmokeMain = flameJetSmoke.main;
            flameJetSmokeMain.startSize = new ParticleSystem.MinMaxCurve(JetSmokeMinSize * scale, JetSmokeMaxSize * scale);
            var flameJetSmokeShape = flameJetSmoke.shape;
            flameJetSmokeShape.radius = JetSmokeNozzleRadius * scale;
        }

        public void SetSmoke(bool active)
        {
            if (!IsValid)
                return;
            Visuals.SetPlaying(smokeParticles, active);
        }

        /// <summary>
        /// Per-frame rebuild while firing. It reapplies goo mode first and hands off to UpdateGoo
        /// when goo is active. Otherwise it derives the glow and a frame basis, lays out the shared
        /// beam points, then updates spirals, arcs, travelling rings, layer widths and colours,
        /// particle shapes, lights, impact placement, rings and decals.
        /// </summary>
        public void UpdateBeam(Vector3 start, Vector3 end, float time, float widthScale)
        {
            if (!IsValid || !firing)
                return;

            // The look can change between frames, so the mode is checked every update; SetGooMode
            // returns early when nothing changed.
            SetGooMode(look.Goo > 0.5f);
            if (gooApplied)
            {
                UpdateGoo(start, end, time, widthScale);
                return;
            }

            // Example: look.Stutter 0.6 multiplies glow by 0.4 during every negative half of the 9
            // Hz sine, and by 1 otherwise.
            float glowPulse = look.Stutter > 0f && Mathf.Sin(time * StutterHz * Mathf.PI * 2f) < 0f ? 1f - look.Stutter : 1f;
            float glow = BreathSettings.GlowIntensity.Value * intensity * glowPulse;
            bool realisticHeat = BreathSettings.RealisticHeat.Value;
            // Both statics must be set before the BeamPoint calls below.
            wiggleBoost = (realisticHeat ? HeatWiggleBoost : 1f) * look.Wobble * BreathSettings.BeamWobble.Value;
            zigZag = simple ? 0f : look.ZigZag;

            // Spirals and arcs are re-enabled each frame from the settings and the look,
            // overriding what SetFiring set.
            bool spiralsNow = BreathSettings.SpiralsEnabled.Value && !simple && look.Spirals > 0.01f;
            spiralA.enabled = spiralsNow;
            spiralB.enabled = spiralsNow;

            bool lightning = !simple && BreathSettings.LightningEnabled.Value && look.Lightning > 0.01f;
            foreach (var arc in arcs)
                arc.enabled = lightning;

            AnimationCurve pulse = BuildPulseCurve(time);

            Vector3 span = end - start;
            float beamLength = span.magnitude;
            // Builds a frame around the beam. right is perpendicular to the beam and world up,
            // with world right as the fallback for a vertical beam, and up completes the frame.
            // For a horizontal beam, up comes out as world up.
            Vector3 direction = beamLength > 0.01f ? span / beamLength : Vector3.forward;
            Vector3 right = Vector3.Cross(direction, Vector3.up);
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, direction);

            // All four beam layers share these points and differ only in width and colour.
            for (int i = 0; i < BeamSegments; i++)
            {
                float lerpAmount = i / (float)(BeamSegments - 1);
                beamPoints[i] = BeamPoint(start, span, right, up, lerpAmount, time, widthScale);
            }
            haloLine.SetPositions(beamPoints);
            outerLine.SetPositions(beamPoints);
            midLine.SetPositions(beamPoints);
            coreLine.SetPositions(beamPoints);

            if (spiralA.enabled)
                UpdateSpirals(start, span, right, up, time, widthScale);
            if (lightning)
                UpdateArcs(start, span, right, up, time, widthScale);

            // Called every frame because the rings enable or disable themselves from the beam
            // length.
            UpdateTravelRings(start, span, right, up, time, widthScale, beamLength, glow);

            // The plain flicker is about 0.9 to 1.1. Realistic heat swaps in a faster, wider 0.8
            // to 1.2 noise for the width, and pulls the core halfway to white.
            float flicker = 0.9f + 0.2f * Mathf.PerlinNoise(time * 30f, 3.7f);
            float brighten = realisticHeat ? 0.8f + 0.4f * Mathf.PerlinNoise(time * 47f, 11.3f) : flicker;
            Color glowNow = realisticHeat ? Color.Lerp(glowColor, Color.white, HeatBrightenAmount) : glowColor;
            Color coreNow = realisticHeat ? Color.Lerp(coreColor, Color.white, 0.5f) : coreColor;

            // Layers from widest to narrowest: the halo is faint at 0.2·glow, the outer and middle
            // layers are stronger, and the core's alpha ignores the settings glow and caps at 1.
            SetBeamLayer(haloLine, HaloBeamWidth, widthScale * brighten, glowNow, 0.2f * glow, 0.5f, pulse);
            SetBeamLayer(outerLine, OuterBeamWidth, widthScale * brighten, glowNow, 0.75f * glow, 0.75f, pulse);
            SetBeamLayer(midLine, MidBeamWidth, widthScale * brighten, Color.Lerp(glowNow, coreNow, 0.6f), 0.95f * glow, 0.85f, pulse);
            SetBeamLayer(coreLine, CoreBeamWidth, widthScale * brighten, coreNow, Mathf.Min(1f, intensity * glowPulse), 0.8f, pulse);

            var beamWispsShape = beamWisps.shape;
            beamWispsShape.radius = 0.1f * widthScale;
            var beamEmbersShape = beamEmbers.shape;
            // The box spans the beam length, at least 0.5, and is centred halfway along it.
            beamEmbersShape.scale = new Vector3(0.7f * widthScale, Mathf.Max(0.5f, beamLength), 0.7f * widthScale);
            beamEmbers.transform.localPosition = new Vector3(0f, 0f, beamLength * 0.5f);
            var beamEmbersEmission = beamEmbers.emission;
            // Example: a 30-unit beam at width 1 gives 120 embers per second. A 120-unit beam
            // would give 480, capped to 420.
            beamEmbersEmission.rateOverTime = simple ? 0f : Mathf.Min(EmberMaxRate, beamLength * EmberRatePerMeter * Mathf.Max(0.5f, widthScale));
            var muzzleFlareMain = muzzleFlare.main;
            muzzleFlareMain.startSize = new ParticleSystem.MinMaxCurve(1.1f * widthScale * glow, 1.8f * widthScale * glow);

            float strobe = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(time * ImpactStrobeHz * Mathf.PI));
            var impactOrbMain = impactOrb.main;
            impactOrbMain.startSize = new ParticleSystem.MinMaxCurve(2.4f * widthScale * glow * strobe, 3.8f * widthScale * glow * strobe);

            var impactChunksShape = impactChunks.shape;
            impactChunksShape.radius = 0.25f * widthScale;
            var impactSmokeShape = impactSmoke.shape;
            impactSmokeShape.radius = 0.4f * widthScale;
            var impactFireShape = impactFire.shape;
            impactFireShape.radius = 0.35f * widthScale;
            var impactFireMain = impactFire.main;
            impactFireMain.startSize = new ParticleSystem.MinMaxCurve(0.9f * widthScale, 2.4f * widthScale);
            var impactDebrisShape = impactDebris.shape;
            impactDebrisShape.radius = 0.3f * widthScale;

            // Beam and jet light add together. At glow 1, no heat and a full jet, intensity is
            // about (14 + 26)·flicker and range is 21.
            mouthLight.intensity = 14f * flicker * glow * (realisticHeat ? HeatLightBoost : 1f) + JetLightIntensity * flameJetLevel * flicker;
            mouthLight.range = 7f + JetLightRange * flameJetLevel;
            impactLight.intensity = 34f * flicker * glow * strobe * (realisticHeat ? HeatLightBoost : 1f);
            impactLight.range = 22f + 10f * widthScale;

            // Each frame the impact systems and light are moved to the hit point and turned to
            // face back along the beam.
            PlaceImpact(end, direction);
            UpdateImpactRing(end, direction, right, up, time, widthScale);
            UpdateMuzzleRing(start, direction, right, up, time, widthScale);
            // At most one decal touch every 0.08 s, using the same deadline the goo path uses.
            if (time >= nextDecalTime)
            {
                nextDecalTime = time + DecalIntervalSeconds;
                ImpactDecals.Touch(emitterKey, end, direction, widthScale, glowColor);
            }
        }

        /// <summary>
        /// Returns null when pulses are off, the look is simple or PulseAmount is tiny;
        /// SetBeamLayer then falls back to a plain taper. Otherwise the keys carry cubed sine bands
        /// that travel along the beam. Example: PulseAmount 1 at t = 0.5 gives 0.8 in a trough and
        /// 1.6 at a peak.
        /// </summary>
        private AnimationCurve BuildPulseCurve(float time)
        {
            if (!BreathSettings.BeamPulsesEnabled.Value || simple || look.PulseAmount <= 0.01f)
                return null;

            float hz = (look.PulseHz > 0f ? look.PulseHz : DefaultPulseHz) * BreathSettings.BeamPulseSpeed.Value;
            AnimationCurve curve = new AnimationCurve();
            for (int i = 0; i < PulseKeys; i++)
            {
                float t = i / (float)(PulseKeys - 1);
                float wave = 0.5f + 0.5f * Mathf.Sin((t * PulseWaves - time * hz) * Mathf.PI * 2f);
                // Cubing narrows the bands: a half-bright wave of 0.5 becomes 0.125.
                float shaped = wave * wave * wave;
                float value = Mathf.Lerp(0.6f, 1f, t) * (1f + look.PulseAmount * shaped);
                curve.AddKey(t, value);
            }
            return curve;
        }

        /// <summary>
        /// Here direction is the full start-to-end span, which BeamPoint expects. The rings are
        /// hidden for simple looks and for beams of 1.5 units or less.
        /// </summary>
        private void UpdateTravelRings(Vector3 start, Vector3 direction, Vector3 right, Vector3 up,
            float time, float widthScale, float length, float glow)
        {
            bool show = !simple && length > 1.5f;
            for (int i = 0; i < TravelRingCount; i++)
            {
                LineRenderer line = travelRings[i];
                line.enabled = show;
                if (!show)
                    continue;

                // Each ring crosses the beam in length/42 seconds, offset by a quarter cycle per
                // ring. Example: an 84-unit beam takes 2 s, with rings 0.5 s apart.
                float progress = Mathf.Repeat(time * TravelRingSpeed / length + i / (float)TravelRingCount, 1f);
                // Fade is zero at both ends of the beam and full in the middle, so rings appear
                // and vanish smoothly as they wrap.
                float fade = Mathf.Sin(progress * Mathf.PI);
                Vector3 point = BeamPoint(start, direction, right, up, progress, time, widthScale);
                // Radius pulses between 0.4 and 1.1 times 0.62·width. The ring index shifts the
                // phase so rings pulse out of step.
                float radius = TravelRingRadius * widthScale * (0.75f + 0.35f * Mathf.Sin(time * 9f + i));
                for (int j = 0; j < TravelRingPoints; j++)
                {
                    float angle = j / (float)(TravelRingPoints - 1) * Mathf.PI * 2f;
                    travelPoints[j] = point + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                }
                line.SetPositions(travelPoints);
                line.widthMultiplier = TravelRingWidth * widthScale;
                Color tint = Color.Lerp(glowColor, coreColor, 0.5f);
                VisualsPlus.SetLineColor(line, new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(0.85f * fade * glow)));
            }
        }

        /// <summary>
        /// Expanding shock ring 0.2 units before the hit point, repeating every 0.45 s. Its radius
        /// interpolates from 0.3 to 2.6 times the width by Visuals.EaseOut of the phase, while
        /// alpha falls linearly from 0.9 to 0.
        /// </summary>
        private void UpdateImpactRing(Vector3 end, Vector3 forward, Vector3 right, Vector3 up, float time, float widthScale)
        {
            bool show = BreathSettings.ImpactRingsEnabled.Value && !simple;
            impactRing.enabled = show;
            if (!show)
                return;
            float phase = Mathf.Repeat(time, RingCycleSeconds) / RingCycleSeconds;
            float radius = Mathf.Lerp(RingMinRadius, RingMaxRadius, Visuals.EaseOut(phase)) * widthScale;
            DrawRing(impactRing, end - forward * 0.2f, right, up, radius, 0.12f * widthScale, glowColor, (1f - phase) * 0.9f);
        }

        /// <summary>
        /// Ring at the mouth repeating every 0.28 s. It slides forward from 0.15 to 0.65 units
        /// ahead of the start while growing from 0.12 toward 1.1 times the width, and alpha falls
        /// from 0.8 to 0.
        /// </summary>
        private void UpdateMuzzleRing(Vector3 start, Vector3 forward, Vector3 right, Vector3 up, float time, float widthScale)
        {
            bool show = BreathSettings.ImpactRingsEnabled.Value && !simple;
            muzzleRing.enabled = show;
            if (!show)
                return;
            float phase = Mathf.Repeat(time, MuzzleRingCycleSeconds) / MuzzleRingCycleSeconds;
            float radius = Mathf.Lerp(0.12f, MuzzleRingMaxRadius, Visuals.EaseOut(phase)) * widthScale;
            DrawRing(muzzleRing, start + forward * (0.15f + 0.5f * phase), right, up, radius,
                TravelRingWidth * widthScale, Color.Lerp(glowColor, coreColor, 0.4f), (1f - phase) * 0.8f);
        }

        /// <summary>
        /// Writes a closed circle in the plane of right and up into the shared ring buffer, then
        /// sets the width and a colour with its alpha clamped to 0–1.
        /// </summary>
        private void DrawRing(LineRenderer line, Vector3 center, Vector3 right, Vector3 up, float radius, float width, Color color, float alpha)
        {
            for (int i = 0; i < RingPoints; i++)
            {
                float angle = i / (float)(RingPoints - 1) * Mathf.PI * 2f;
                ringPoints[i] = center + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
            }
            line.SetPositions(ringPoints);
            line.widthMultiplier = width;
            VisualsPlus.SetLineColor(line, new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha)));
        }

        /// <summary>
        /// Moves every impact system to the hit point and aims the directional ones back toward the
        /// mouth. The orb is a sphere, so only its position is set.
        /// </summary>
        private void PlaceImpact(Vector3 end, Vector3 forward)
        {
            Quaternion backwards = Quaternion.LookRotation(-forward);
            impactOrb.transform.position = end;
            impactSparks.transform.position = end;
            impactSparks.transform.rotation = backwards;
            impactChunks.transform.position = end;
            impactChunks.transform.rotation = backwards;
            impactSmoke.transform.position = end;
            impactSmoke.transform.rotation = backwards;
            impactFire.transform.position = end;
            impactFire.transform.rotation = backwards;
            impactDebris.transform.position = end;
            impactDebris.transform.rotation = backwards;
            impactShards.transform.position = end;
            impactShards.transform.rotation = backwards;
            // The light sits 0.6 units back along the beam from the hit point.
            impactLight.transform.position = end - forward * 0.6f;
        }

        /// <summary>
        /// Two strands 180° apart wrap around the wiggling beam axis from BeamPoint, so they follow
        /// the beam's wobble. Here direction is the full span.
        /// </summary>
        private void UpdateSpirals(Vector3 start, Vector3 direction, Vector3 right, Vector3 up, float time, float widthScale)
        {
            for (int i = 0; i < SpiralSegments; i++)
            {
                float lerpAmount = i / (float)(SpiralSegments - 1);
                Vector3 axisPoint = BeamPoint(start, direction, right, up, lerpAmount, time, widthScale);
                float angle = lerpAmount * SpiralTurns * Mathf.PI * 2f + time * SpiralSpinSpeed;
                // clamp01(t·6) ramps the radius from zero at the mouth to full at one sixth of the
                // beam length.
                float radius = SpiralRadius * look.Spirals * widthScale * Mathf.Clamp01(lerpAmount * 6f);
                spiralPointsA[i] = axisPoint + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                spiralPointsB[i] = axisPoint + (right * Mathf.Cos(angle + Mathf.PI) + up * Mathf.Sin(angle + Mathf.PI)) * radius;
            }
            spiralA.SetPositions(spiralPointsA);
            spiralB.SetPositions(spiralPointsB);
            spiralA.widthMultiplier = SpiralLineWidth * widthScale;
            spiralB.widthMultiplier = SpiralLineWidth * widthScale;
            VisualsPlus.SetLineColor(spiralA, new Color(glowColor.r, glowColor.g, glowColor.b, 0.9f));
            VisualsPlus.SetLineColor(spiralB, new Color(coreColor.r, coreColor.g, coreColor.b, 0.85f));
        }

        /// <summary>
        /// Redraws all arcs at most every 0.05 s. Each is a jagged 14-point run covering 8–30% of
        /// the beam, starting somewhere in its first 70%, with random offsets from
        /// UnityEngine.Random.
        /// </summary>
        private void UpdateArcs(Vector3 start, Vector3 direction, Vector3 right, Vector3 up, float time, float widthScale)
        {
            if (time < nextArcTime)
                return;
            nextArcTime = time + ArcRefreshSeconds;

            foreach (var arc in arcs)
            {
                float startAt = Random.Range(0f, 0.7f);
                float span = Random.Range(0.08f, 0.3f);
                for (int i = 0; i < ArcPoints; i++)
                {
                    // An arc starting at 0.7 with span 0.3 just reaches 1; the clamp keeps every
                    // point on the beam.
                    float t = Mathf.Clamp01(startAt + span * i / (ArcPoints - 1));
                    Vector3 axisPoint = BeamPoint(start, direction, right, up, t, time, widthScale);
                    // End points jitter only 15% of the spread, while inner points get 30–100%.
                    // Each arc is therefore pinned near the axis at both ends.
                    float box = ArcSpread * widthScale * (i == 0 || i == ArcPoints - 1 ? 0.15f : Random.Range(0.3f, 1f));
                    arcPoints[i] = axisPoint + right * Random.Range(-box, box) + up * Random.Range(-box, box);
                }
                arc.SetPositions(arcPoints);
                // Width grows with look.Lightning but never falls below half the base width. The
                // alpha is a random 0.4–1, times Lightning capped at 1.
                arc.widthMultiplier = 0.04f * widthScale * Mathf.Max(0.5f, look.Lightning);
                VisualsPlus.SetLineColor(arc, new Color(coreColor.r, coreColor.g, coreColor.b, Random.Range(0.4f, 1f) * Mathf.Min(1f, look.Lightning)));
            }
        }

        /// <summary>
        /// Sets one beam layer's width and colour. With a pulse curve, the curve times the width
        /// shapes the layer. Without one, the layer tapers from 60% width at the mouth to full
        /// width at the end. The end alpha keeps endAlpha of the start alpha plus 40% of the rest.
        /// </summary>
        private static void SetBeamLayer(LineRenderer line, float baseWidth, float widthScale, Color color, float alpha, float endAlpha, AnimationCurve pulse)
        {
            float width = baseWidth * widthScale;
            if (pulse != null)
            {
                line.widthMultiplier = width;
                line.widthCurve = pulse;
            }
            else
            {
                line.widthMultiplier = 1f;
                line.startWidth = width * 0.6f;
                line.endWidth = width;
            }
            float a = Mathf.Clamp01(alpha);
            line.startColor = new Color(color.r, color.g, color.b, a);
            // Example: start alpha a with endAlpha 0.5 gives an end alpha of 0.5a + 0.2a = 0.7a;
            // with endAlpha 0.8 it is 0.88a.
            line.endColor = new Color(color.r, color.g, color.b, a * endAlpha + (1f - endAlpha) * 0.4f * a);
        }

        /// <summary>
        /// Static and shared like zigZag. UpdateBeam sets it each frame from the heat setting,
        /// look.Wobble and the BeamWobble setting.
        /// </summary>
        private static float wiggleBoost = 1f;

        /// <summary>
        /// Returns the point at fraction t of the beam, where direction must be the full
        /// start-to-end span so that t = 1 lands on end. Noise wiggle and the zig-zag offset it in
        /// the right/up plane.
        /// </summary>
        private static Vector3 BeamPoint(Vector3 start, Vector3 direction, Vector3 right, Vector3 up, float t, float time, float widthScale)
        {
            // sin(tπ) is zero at both ends, so the noise wiggle leaves the mouth and impact points
            // in place and is strongest mid-beam.
            float wave = Mathf.Sin(t * Mathf.PI);
            float lateral = wave * WiggleAmount * widthScale * wiggleBoost;
            // Perlin output is about 0 to 1 and is remapped to about −1 to 1. The +40 offset
            // decorrelates the vertical wiggle from the horizontal one.
            float wiggleX = (Mathf.PerlinNoise(t * WiggleScale, time * WiggleSpeed) - 0.5f) * 2f;
            float wiggleY = (Mathf.PerlinNoise(t * WiggleScale + 40f, time * WiggleSpeed) - 0.5f) * 2f;
            // Sign of a sine gives a square wave of ±1. Its amplitude is 30% at the ends and rises
            // to 100% mid-beam, so unlike the wiggle it also shifts the end points sideways.
            float zigOffset = zigZag > 0f
                ? Mathf.Sign(Mathf.Sin((t * ZigZagWaves - time * ZigZagSpeed / (Mathf.PI * 2f)) * Mathf.PI * 2f))
                    * zigZag * ZigZagAmount * widthScale * (0.3f + 0.7f * Mathf.Sin(t * Mathf.PI))
                : 0f;
            return start + direction * t + right * (wiggleX * lateral + zigOffset) + up * wiggleY * lateral;
        }

        /// <summary>
        /// Makes a disabled line under root with a fixed point count and the shared soft style. A
        /// material override is applied only when one is given.
        /// </summary>
        private LineRenderer CreateLine(string name, int segments, Material material = null)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root.transform, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            // World-space points mean moving root does not move the line; its points only change
            // when the update methods write them.
            line.useWorldSpace = true;
            line.positionCount = segments;
            VisualsPlus.StyleSoftLine(line);
            if (material != null)
                line.material = material;
            line.enabled = false;
            return line;
        }
    }
}
