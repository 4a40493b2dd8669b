/*
 * Builds and animates a nuclear-blast effect. The constructor creates one root GameObject and
 * hangs everything under it: particle systems, line renderers, two lights and the sound of the
 * shockwave. It fires the one-off bursts and starts the looping emitters at zero rate. After that,
 * Update must be called once per frame with the frame's delta time. It advances a single elapsed
 * clock, and every phase reads that clock: cap rise, smoke and fire emission, shockwave rings,
 * light pillar, lightning bolts, whiteout, and blast damage or player launch during the first
 * ShockSeconds. Optional fallout and radiation objects are updated separately and can outlive the
 * cloud, which ends at TotalSeconds or on Dispose.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace AtomicBreathMod
{
    /// <summary>
    /// Owned by a caller that keeps calling Update until IsAlive turns false. Dispose may be called
    /// at any time and also tears down the fallout and radiation parts, which DestroyAll leaves
    /// running.
    /// </summary>
    public class NukeEffect
    {
        /// <summary>
        /// Length of the shockwave, in seconds. The ground ring eases out to the full blast radius
        /// over this time, and damage ticks and the player launch only run while elapsed is below
        /// it.
        /// </summary>
        const float ShockSeconds = 2.5f;
        const float RiseSeconds = 5.5f;
        /// <summary>
        /// The cap holds at capLift for this long before it starts to rise. With RiseSeconds the
        /// rise input reaches 1 at 0.7 + 5.5 = 6.2 s.
        /// </summary>
        const float RiseDelaySeconds = 0.7f;
        /// <summary>
        /// Hard end of the cloud. At this point DestroyAll removes the root, and the fire light has
        /// already faded out at 70% of it, which is 14 s.
        /// </summary>
        const float TotalSeconds = 20f;
        /// <summary>
        /// Blast checks run at most every 0.1 s, which gives roughly 25 checks over the 2.5 s shock
        /// window.
        /// </summary>
        const float DamageTickSeconds = 0.1f;
        /// <summary>
        /// Used only by DamagePhaseSeconds, which is 2.5 + 1.5 = 4 s.
        /// </summary>
        const float DamageMarginSeconds = 1.5f;
        const float FlashSeconds = 4f;
        const float FlashRampSeconds = 0.08f;
        const float PillarSeconds = 1.6f;
        const float BoltStartSeconds = 1.5f;
        const float BoltEndSeconds = 8f;
        const float CoolStartSeconds = 1.2f;
        const float CoolSeconds = 6f;
        const float HotWhiteSeconds = 0.5f;
        const float WhiteToFireSeconds = 2.2f;
        /// <summary>
        /// Reference blast radius for scaling. Sizes and speeds are multiplied by blastRadius / 70,
        /// so a 140-unit blast doubles them and a 35-unit blast halves them.
        /// </summary>
        const float BaseRadius = 70f;
        const int RingSegments = 120;
        const int BoltCount = 5;
        const int BoltPoints = 14;
        const float RingHeightOffset = 0.6f;
        /// <summary>
        /// Distance passed to Combat.IsPlayerCollider so that colliders near the player's head are
        /// left out of the blast.
        /// </summary>
        const float PlayerSafeDistance = 1f;
        /// <summary>
        /// Launch strength at the rim as a fraction of the full push. A body at the rim gets 55% of
        /// the push; one at the centre gets 100%.
        /// </summary>
        const float MinBlastFalloff = 0.55f;
        /// <summary>
        /// Random spin torque on launched bodies, as a fraction of pushForce, scaled by the same
        /// falloff as the push.
        /// </summary>
        const float BlastSpinFactor = 0.08f;
        const float PlayerBlastFactor = 0.7f;
        const float PlayerBlastMinLift = 0.25f;
        /// <summary>
        /// Whiteout particles are only emitted during the first 2.4 s. Their alpha falls along (1 -
        /// t/2.4)^WhiteoutCurve.
        /// </summary>
        const float WhiteoutSeconds = 2.4f;
        /// <summary>
        /// The whiteout is strongest at the centre and reaches zero at radius × 3.5 from the head.
        /// </summary>
        const float WhiteoutReachFactor = 3.5f;
        const float WhiteoutEyeDistance = 0.35f;
        const float WhiteoutSize = 3f;
        /// <summary>
        /// Each whiteout sprite lives 0.08 s, so it only persists while UpdateWhiteout re-emits one
        /// every frame.
        /// </summary>
        const float WhiteoutParticleLife = 0.08f;
        const float WhiteoutAlpha = 0.45f;
        const float WhiteoutCurve = 1.8f;
        const float ScorchLifetimeSeconds = 90f;
        const float ScorchSizeFactor = 0.8f;
        const float FullCircleRadians = Mathf.PI * 2f;
        const float MinShapeRadius = 0.5f;
        /// <summary>
        /// Cap on the puffs that TakeEmitCount hands out in one frame, which bounds the cost of a
        /// long frame.
        /// </summary>
        const int MaxEmitPerFrame = 40;
        /// <summary>
        /// Render order for the three layers: smoke lowest, fire above it, the flash orb on top.
        /// </summary>
        const int SmokeSortingOrder = 0;
        const int FireSortingOrder = 1;
        const int FlashSortingOrder = 2;
        const float FlickerSpeed = 6f;
        const float FlickerSeed = 4.4f;
        /// <summary>
        /// FireTone alpha is (1 - cool) × (0.85 + 0.35 × flicker). While the fire is still hot this
        /// pushes it over 1, where it is clamped.
        /// </summary>
        const float FireHeatBase = 0.85f;
        const float FireHeatFlicker = 0.35f;
        const float DustAnchorHeight = 1f;
        const float FlashLightRangeFactor = 3f;
        const float FlashLightIntensity = 150f;
        const float FireLightRangeFactor = 1.2f;
        const float FireLightIntensity = 22f;
        /// <summary>
        /// The fire light fades linearly to zero at 0.7 × 20 = 14 s.
        /// </summary>
        const float FireLightFadeFraction = 0.7f;
        const float FireLightFlickerSpeed = 9f;
        const float FireLightFlickerSeed = 2.2f;
        const float FireLightFlickerBase = 0.85f;
        const float FireLightFlickerAmount = 0.3f;
        const int FlashOrbCount = 6;
        const float FlashOrbMinSize = 40f;
        const float FlashOrbMaxSize = 55f;
        const float FlashOrbLifetime = 1.1f;
        const int FireballBurstCount = 140;
        const float FireballBurstMinSize = 12f;
        const float FireballBurstMaxSize = 28f;
        const float FireballBurstLifetime = 3.5f;
        const float FireballBurstMinSpeed = 4f;
        const float FireballBurstMaxSpeed = 18f;
        const float FireballBurstShapeRadius = 4f;
        const float FireballBurstBuoyancy = 3f;
        const float FireballBurstSpin = 1.2f;
        const float FireballBurstTurbulence = 3f;
        const float FireTurbulenceFrequency = 0.3f;
        /// <summary>
        /// Lower bound on the fireball burst scale. A tiny blast still emits at least 140 × 0.5 =
        /// 70 burst puffs.
        /// </summary>
        const float MinBurstScale = 0.5f;
        /// <summary>
        /// The cap starts 10% of the blast radius above the ground, for example 7 units for a
        /// 70-unit blast.
        /// </summary>
        const float CapBaseLiftFactor = 0.1f;
        const float FireballCoreRadiusFactor = 0.5f;
        const float FireballCoreRate = 200f;
        /// <summary>
        /// The fireball core's emission rate falls linearly from full at 0 s to zero at 7 s.
        /// </summary>
        const float FireballCoreStopSeconds = 7f;
        const float FireballCoreMinSize = 10f;
        const float FireballCoreMaxSize = 22f;
        const float FireballCoreLifetime = 1.8f;
        const float FireballCoreMinSpeed = 1f;
        const float FireballCoreMaxSpeed = 6f;
        const float FireballCoreFlatten = 0.85f;
        const float FireballCoreSpin = 1.5f;
        const float FireballCoreTurbulence = 4f;
        /// <summary>
        /// The head ring radius is the smaller of 42% of the blast radius and 45% of the cloud
        /// height, so a short cloud gets a narrower cap.
        /// </summary>
        const float HeadRingRadiusFactor = 0.42f;
        const float HeadMaxRingToHeightFactor = 0.45f;
        const float HeadTubeFactor = 0.32f;
        const float HeadTubeVerticalScale = 0.8f;
        const float HeadTubeFillMin = 0.35f;
        /// <summary>
        /// The torus ring radius starts at 30% of headRingRadius and grows to 100% along the
        /// HeadGrowSeconds ease.
        /// </summary>
        const float HeadStartScale = 0.3f;
        const float HeadGrowSeconds = 4.5f;
        /// <summary>
        /// Head smoke ramps in from 0.6 s to 2.1 s, holds, then tapers from 6.2 s to zero at 9.2 s.
        /// </summary>
        const float HeadFormStartSeconds = 0.6f;
        const float HeadRampSeconds = 1.5f;
        const float HeadTaperStartSeconds = 6.2f;
        const float HeadStopSeconds = 9.2f;
        /// <summary>
        /// Puffs per second for the rolling torus at full head strength. The emitter is driven
        /// manually through headRollAccumulator.
        /// </summary>
        const float HeadRollRate = 150f;
        const float HeadRollSpeedFactor = 0.25f;
        const float HeadDriftSpeed = 1.2f;
        const float HeadDriftUpward = 0.5f;
        const float HeadPuffMinSize = 13f;
        const float HeadPuffMaxSize = 25f;
        const float HeadPuffLifetime = 8.5f;
        const float HeadPuffMinLifetimeFactor = 0.75f;
        const float HeadMaxScreenSize = 0.65f;
        const float HeadSpin = 0.35f;
        const float HeadTurbulence = 2.5f;
        const float HeadTurbulenceFrequency = 0.12f;
        const float HeadAlpha = 0.95f;
        /// <summary>
        /// Size-over-lifetime curve for the head and trailing smoke: start at 45%, peak at the
        /// halfway point, end at 115%.
        /// </summary>
        const float SmokeSizeStart = 0.45f;
        const float SmokeSizePeakAt = 0.5f;
        const float SmokeSizeEnd = 1.15f;
        /// <summary>
        /// Particle cap for the large smoke systems: head roll, dome, stem, linger and base skirt.
        /// </summary>
        const int HeadMaxParticles = 3000;
        const float HeadDomeRate = 70f;
        const float HeadDomeRadiusFactor = 0.8f;
        const float HeadDomeHeightFactor = 0.9f;
        const float HeadDomeFlatten = 0.5f;
        const float HeadDomeMinSpeed = 0.5f;
        const float HeadDomeMaxSpeed = 3f;
        const float HeadDomeBuoyancy = 0.4f;
        const float HeadDomeLifetime = 7.5f;
        const float HeadFireRate = 120f;
        const float HeadFireStopSeconds = 5.5f;
        const float HeadFireTubeFactor = 0.55f;
        const float HeadFireMinSize = 9f;
        const float HeadFireMaxSize = 18f;
        const float HeadFireLifetime = 1.6f;
        const float HeadFireRollFactor = 0.5f;
        const float HeadFireAlpha = 0.7f;
        const float HeadFireSpin = 1.2f;
        const float HeadFireTurbulence = 3f;
        /// <summary>
        /// The stem's base speed is set so a puff covers the full cloud height in 4.5 s. It is
        /// stored in stemSpeed.
        /// </summary>
        const float StemTravelSeconds = 4.5f;
        const float StemRate = 140f;
        const float StemRampSeconds = 1f;
        /// <summary>
        /// The stem emits fully until about 5.65 s, then fades to zero over StemTaperSeconds, which
        /// ends at about 8.15 s.
        /// </summary>
        const float StemStopSeconds = 5.6499996f;
        const float StemTaperSeconds = 2.5f;
        const float StemRadiusFactor = 0.09f;
        const float StemConeAngle = 3f;
        const float StemPuffMinSize = 9f;
        const float StemPuffMaxSize = 17f;
        const float StemMinSpeedFactor = 0.75f;
        const float StemLifetimeMinFactor = 0.95f;
        const float StemLifetimeMaxFactor = 1.3f;
        const float StemMinLifetime = 0.8f;
        const float StemMaxScreenSize = 0.55f;
        const float StemSpin = 0.5f;
        const float StemTurbulence = 2f;
        const float StemTurbulenceFrequency = 0.15f;
        const float StemSizeStart = 0.55f;
        const float StemSizePeakAt = 0.6f;
        const float StemSizeEnd = 1.25f;
        /// <summary>
        /// Stem smoke uses cool + 0.2, so it darkens ahead of the head smoke.
        /// </summary>
        const float StemCoolLead = 0.2f;
        const float StemAlpha = 0.9f;
        /// <summary>
        /// Minimum column height, which keeps the stem lifetime calculation positive while the cap
        /// is still low.
        /// </summary>
        const float MinColumnHeight = 1f;
        /// <summary>
        /// The visible column stops half a tube radius below the cap centre, so stem puffs end
        /// inside the torus.
        /// </summary>
        const float ColumnTopTubeFraction = 0.5f;
        const float StemFireRate = 80f;
        const float StemFireStopSeconds = 4f;
        const float StemFireRadiusFactor = 0.055f;
        const float StemFireMinSize = 7f;
        const float StemFireMaxSize = 13f;
        const float StemFireLifetimeFactor = 0.6f;
        const float StemFireSpin = 1.5f;
        const float StemLingerRate = 60f;
        /// <summary>
        /// Trailing smoke leaks up the column from 1.5 s until the head stops at 9.2 s.
        /// </summary>
        const float StemLingerStartSeconds = 1.5f;
        const float StemLingerRadiusFactor = 0.1f;
        const float StemLingerMinHeightFraction = 0.03f;
        const float StemLingerMinRiseSpeed = 1.5f;
        const float StemLingerMaxRiseSpeed = 4f;
        const float StemLingerJitterSpeed = 0.8f;
        const float StemLingerMinSize = 12f;
        const float StemLingerMaxSize = 22f;
        /// <summary>
        /// Trailing puffs near the top of the column are up to 40% larger than those at the base.
        /// </summary>
        const float StemLingerTopWidening = 0.4f;
        const float StemLingerMinLifetime = 6f;
        const float StemLingerMaxLifetime = 8f;
        const float BaseSkirtRate = 90f;
        /// <summary>
        /// The base skirt emits from 0.3 s to 7 s. Its disc widens from 8 × scale to 45% of the
        /// blast radius over 5 s.
        /// </summary>
        const float BaseSkirtStartSeconds = 0.3f;
        const float BaseSkirtStopSeconds = 7f;
        const float BaseSkirtStartRadius = 8f;
        const float BaseSkirtEndRadiusFactor = 0.45f;
        const float BaseSkirtGrowSeconds = 5f;
        const float BaseSkirtMinSize = 14f;
        const float BaseSkirtMaxSize = 28f;
        const float BaseSkirtLifetime = 8f;
        const float BaseSkirtMinSpeed = 2f;
        const float BaseSkirtMaxSpeed = 6f;
        const float BaseSkirtBuoyancy = 0.2f;
        const float BaseSkirtSpin = 0.3f;
        const float BaseSkirtTurbulence = 1.5f;
        const float DustWaveRate = 260f;
        const float VaporRingRate = 360f;
        /// <summary>
        /// Dust and vapour emission stops at 95% of the shock time, which is 2.375 s, just before
        /// the rings switch off.
        /// </summary>
        const float ShockEmitFraction = 0.95f;
        const float MinShockShapeRadius = 2f;
        /// <summary>
        /// radiusThickness near zero emits only from a thin band at the disc's edge. Here that band
        /// is 6% for dust and 3% for vapour, so puffs start at the moving front.
        /// </summary>
        const float DustWaveThickness = 0.06f;
        const float VaporRingThickness = 0.03f;
        const float ShockPuffSpin = 0.6f;
        const int SparkCount = 260;
        const int DebrisCount = 110;
        /// <summary>
        /// Weight of the fire colour in SmokeTone's ember shade. The other 70% is SmokeEmber.
        /// </summary>
        const float EmberFireMix = 0.3f;

        /// <summary>
        /// Warm off-white used for every whiteout sprite. Only its alpha changes per frame.
        /// </summary>
        static readonly Color WhiteoutColor = new Color(1f, 0.97f, 0.9f, 1f);
        static readonly Color DefaultFireColor = new Color(1f, 0.55f, 0.15f, 1f);
        static readonly Color SmokeEmber = new Color(0.5f, 0.32f, 0.2f, 1f);
        static readonly Color SmokeMid = new Color(0.22f, 0.2f, 0.19f, 1f);
        static readonly Color SmokeBlack = new Color(0.07f, 0.065f, 0.06f, 1f);

        /// <summary>
        /// Parent of every object this effect creates, so destroying it removes them all.
        /// </summary>
        readonly GameObject root;
        /// <summary>
        /// Moving anchor for the cap. UpdateCloud repositions it each frame, and local-space head
        /// systems ride along with it.
        /// </summary>
        readonly GameObject capRoot;
        /// <summary>
        /// Disc anchor raised DustAnchorHeight above the centre and laid flat. Dust, vapour ring
        /// and base skirt emit from it.
        /// </summary>
        readonly GameObject dustAnchor;
        /// <summary>
        /// Offset under capRoot that lifts the dome emitter to the top of the torus tube.
        /// UpdateHead resets it each frame.
        /// </summary>
        readonly GameObject headDomeAnchor;
        readonly Vector3 center;
        readonly float radius;
        readonly float damage;
        readonly float pushForce;
        readonly float cloudHeight;
        readonly float sizeScale;
        /// <summary>
        /// World-height offset of the cap above center before any rise is added.
        /// </summary>
        readonly float capLift;
        /// <summary>
        /// Full-size ring radius of the head torus. The per-frame ring radius is this times the
        /// growing mature factor.
        /// </summary>
        readonly float headRingRadius;
        /// <summary>
        /// Upward speed of stem puffs in units per second: cloudHeight / 4.5. A 90-unit cloud gives
        /// 20.
        /// </summary>
        readonly float stemSpeed;
        /// <summary>
        /// When false, ApplyBlast is skipped. The player launch and self-damage path in
        /// TryLaunchPlayer still runs.
        /// </summary>
        readonly bool dealsDamage;
        readonly Color coreColor;
        readonly Color hotColor;
        readonly Color fireColor;
        readonly ParticleSystem fireballCore;
        readonly ParticleSystem headRoll;
        readonly ParticleSystem headDome;
        readonly ParticleSystem headFire;
        readonly ParticleSystem stem;
        readonly ParticleSystem stemFire;
        readonly ParticleSystem stemLinger;
        readonly ParticleSystem baseSkirt;
        readonly ParticleSystem dust;
        readonly ParticleSystem vaporRing;
        /// <summary>
        /// One line per bolt. All of them are redrawn together whenever a new bolt pattern is due.
        /// </summary>
        readonly LineRenderer[] bolts = new LineRenderer[BoltCount];
        readonly LineRenderer ring;
        readonly LineRenderer ringEcho;
        readonly LineRenderer pillar;
        /// <summary>
        /// Shared point buffer that DrawRing fills for both rings, one after the other.
        /// </summary>
        readonly Vector3[] ringPoints = new Vector3[RingSegments];
        /// <summary>
        /// Shared buffer that UpdateBolts refills for each bolt before handing it to SetPositions.
        /// </summary>
        readonly Vector3[] boltPoints = new Vector3[BoltPoints];
        readonly Light flashLight;
        readonly Light fireLight;
        readonly FalloutEffect? fallout;
        readonly RadiationZone? radiation;
        /// <summary>
        /// Instance IDs of colliders already sent an attack. Each collider is damaged at most once
        /// per blast, even though ApplyBlast runs every tick.
        /// </summary>
        readonly HashSet<int> hitColliders = new();
        /// <summary>
        /// Instance IDs of rigidbodies already pushed, so a body with several colliders is pushed
        /// only once.
        /// </summary>
        readonly HashSet<int> pushedBodies = new();
        /// <summary>
        /// Transform of the shockwave sound. MoveShockwaveSound slides it along the ring toward the
        /// player.
        /// </summary>
        Transform? shockwaveSound;
        bool cloudFinished;
        /// <summary>
        /// Set the first time the ring reaches the player. Self-damage and launch happen at most
        /// once.
        /// </summary>
        bool playerLaunched;
        ParticleSystem? whiteout;
        readonly float playerDamage;
        float elapsed;
        float damageTimer;
        /// <summary>
        /// Elapsed time at which the bolts get their next random shape.
        /// </summary>
        float nextBoltTime;
        /// <summary>
        /// Fractional puff carry-over for the manually emitted systems. TakeEmitCount keeps these
        /// between frames so low rates still emit over time.
        /// </summary>
        float headRollAccumulator;
        float headFireAccumulator;
        float stemLingerAccumulator;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true while the cloud itself runs, or while
        /// fallout is alive, or while radiation is alive.
        /// </summary>
        public bool IsAlive => !cloudFinished && root != null && elapsed < TotalSeconds
            || (fallout != null && fallout.IsAlive)
            || (radiation != null && radiation.IsAlive);

        /// <summary>
        /// Shock time plus margin, which is 4 s.
        /// </summary>
        public static float DamagePhaseSeconds => ShockSeconds + DamageMarginSeconds;

        /// <summary>
        /// playerDamagePercent is stored and applied once, when the ring first reaches the player.
        /// </summary>
        public NukeEffect(Vector3 position, float blastRadius, float blastDamage, float blastPush, float height, Color core, Color glow, bool useBreathColor, bool damageEnabled = true, float playerDamagePercent = 0f)
        {
            Trace.Event("Nuke effect building");
            playerDamage = playerDamagePercent;
            center = position;
            // Starts the shockwave sound before anything else is built. UpdateShockwave later
            // moves its returned transform.
            shockwaveSound = BreathAudio.PlayShockwave(position, BreathSettings.SoundVolume.Value);
            // Fallout and radiation are built only if their settings are on. They get the same
            // scale factor as the visuals and are ticked independently in Update.
            if (BreathSettings.FalloutEnabled.Value)
                fallout = new FalloutEffect(position, blastRadius, height, blastRadius / BaseRadius);
            if (BreathSettings.NukeRadiationEnabled.Value)
                radiation = new RadiationZone(position, blastRadius, blastRadius / BaseRadius, damageEnabled);
            radius = blastRadius;
            damage = blastDamage;
            pushForce = blastPush;
            cloudHeight = height;
            dealsDamage = damageEnabled;
            coreColor = core;
            // With useBreathColor the glow colour tints all fire. Otherwise a fixed orange is
            // used.
            fireColor = useBreathColor ? glow : DefaultFireColor;
            // A colour halfway between the core colour and white. It is used for the flash light,
            // the first fire shade and the hot gradient stops.
            hotColor = Color.Lerp(coreColor, Color.white, 0.5f);

            root = new GameObject("AtomicNuke");
            root.transform.position = position;

            // Ratio of blast radius to BaseRadius, stored as sizeScale for per-frame emission. A
            // 105-unit blast gives 1.5.
            float scale = blastRadius / BaseRadius;
            sizeScale = scale;
            capLift = radius * CapBaseLiftFactor;
            // Example: radius 70 and height 100 give min(29.4, max(0.5, 45)) = 29.4. Height 40
            // gives min(29.4, 18) = 18. The inner max keeps the ring at least 0.5 even for a zero
            // height.
            headRingRadius = Mathf.Min(radius * HeadRingRadiusFactor, Mathf.Max(0.5f, cloudHeight * HeadMaxRingToHeightFactor));
            // A zero cloud height gives stemSpeed 0. UpdateStem then divides by Mathf.Max(1,
            // stemSpeed).
            stemSpeed = cloudHeight / StemTravelSeconds;

            var hot = Color.white;
            // Colour-over-lifetime stops for the fireball burst: white, a hot-to-fire blend, the
            // fire colour, then fire darkened 65% toward black.
            var fireGradient = new[] { hot, Color.Lerp(hotColor, fireColor, 0.25f), fireColor, Color.Lerp(fireColor, Color.black, 0.65f) };
            var fireFadeGradient = new[] { hot, new Color(1f, 0.8f, 0.6f, 0.8f), new Color(0.5f, 0.3f, 0.2f, 0.5f) };
            var smokeGradient = new[] { new Color(1f, 1f, 1f, 0.95f), new Color(0.85f, 0.85f, 0.85f, 0.9f), new Color(0.7f, 0.7f, 0.7f, 0.8f) };

            // Non-looping flash orbs at the centre. Six of them are emitted once by PlayBurst at
            // the end of the constructor.
            var orb = VisualsPlus.Create(root.transform, "FlashOrb", Visuals.GlowMaterial, new SystemSpec
            {
                MinSize = FlashOrbMinSize * scale,
                MaxSize = FlashOrbMaxSize * scale,
                Lifetime = FlashOrbLifetime,
                MinSpeed = 0f,
                MaxSpeed = 1f,
                Shape = ParticleSystemShapeType.Sphere,
                ShapeRadius = 1f,
                Loop = false,
                MaxScreenSize = 0.7f,
                StartColor = hot
            }, new[] { hot, hotColor, fireColor }, 0.04f);
            ParticleFx.SetSortingOrder(orb, FlashSortingOrder);

            // Non-looping expanding fireball. Its burst count scales with the blast size, with a
            // lower bound.
            var burst = VisualsPlus.Create(root.transform, "FireballBurst", ParticleFx.FirePuffMaterial, new SystemSpec
            {
                MinSize = FireballBurstMinSize * scale,
                MaxSize = FireballBurstMaxSize * scale,
                Lifetime = FireballBurstLifetime,
                MinSpeed = FireballBurstMinSpeed * scale,
                MaxSpeed = FireballBurstMaxSpeed * scale,
                Shape = ParticleSystemShapeType.Sphere,
                ShapeRadius = FireballBurstShapeRadius * scale,
                Loop = false,
                MaxScreenSize = 0.6f,
                StartColor = hot
            }, fireGradient, 0.03f);
            ParticleFx.AddSpin(burst, FireballBurstSpin);
            ParticleFx.AddTurbulence(burst, FireballBurstTurbulence * scale, FireTurbulenceFrequency, 0.6f);
            ParticleFx.SetBuoyancy(burst, FireballBurstBuoyancy);
            ParticleFx.SetSizeCurve(burst, 0.3f, 0.5f, 1.1f);
            ParticleFx.SetSortingOrder(burst, FireSortingOrder);

            // Hemisphere spray of tiny glowing sparks. Positive gravity pulls them back down.
            var sparks = VisualsPlus.Create(root.transform, "Sparks", Visuals.GlowMaterial, new SystemSpec
            {
                MinSize = 0.25f * scale,
                MaxSize = 0.7f * scale,
                Lifetime = 3f,
                MinSpeed = 25f * scale,
                MaxSpeed = 90f * scale,
                Gravity = 0.8f,
                Shape = ParticleSystemShapeType.Hemisphere,
                ShapeRadius = 2f * scale,
                Loop = false,
                MaxScreenSize = 0.03f,
                StartColor = hot
            }, new[] { hot, hotColor, fireColor }, 0.02f);
            ParticleFx.SetSortingOrder(sparks, FireSortingOrder);

            // Dark chunks thrown out and pulled down by gravity. AddStreaks stretches them along
            // their velocity.
            var debris = VisualsPlus.Create(root.transform, "Debris", Visuals.SmokeMaterial, new SystemSpec
            {
                MinSize = 0.8f * scale,
                MaxSize = 3f * scale,
                Lifetime = 6f,
                MinSpeed = 20f * scale,
                MaxSpeed = 80f * scale,
                Gravity = 1.5f,
                Shape = ParticleSystemShapeType.Hemisphere,
                ShapeRadius = 3f * scale,
                Loop = false,
                MaxScreenSize = 0.05f,
                StartColor = new Color(0.12f, 0.1f, 0.09f, 1f)
            }, new[] { new Color(0.3f, 0.2f, 0.12f, 1f), new Color(0.1f, 0.09f, 0.08f, 0.9f) }, 0.02f);
            AddStreaks(debris);

            // The ground wave and its vapor ring are emitted from a disc that is raised just above the
            // ground, so the billowing smoke front rolls along the actual surface around the shockwave.
            // Emitting from the epicentre origin instead would shoot the ground shell into mid-air the
            // instant it started expanding.
            dustAnchor = new GameObject("DustAnchor");
            dustAnchor.transform.SetParent(root.transform, false);
            // A circle shape lies in the system's local XY plane. Pitching the anchor 90° about X
            // lays that disc flat on the ground.
            dustAnchor.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            dustAnchor.transform.localPosition = Vector3.up * DustAnchorHeight;

            // Dust speed is set against the shock speed radius / 2.5. For radius 70 that is 28, so
            // puffs leave at 8.4 to 22.4. Rate stays 0 here because UpdateShockwave drives it.
            dust = VisualsPlus.Create(dustAnchor.transform, "DustWave", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = 7f * scale,
                MaxSize = 16f * scale,
                Lifetime = 5f,
                MinSpeed = radius / ShockSeconds * 0.3f,
                MaxSpeed = radius / ShockSeconds * 0.8f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = 4f * scale,
                Loop = true,
                MaxScreenSize = 0.45f,
                Gravity = -0.02f,
                Grow = true,
                StartColor = hot
            }, new[] { new Color(0.55f, 0.45f, 0.35f, 0.75f), new Color(0.3f, 0.27f, 0.25f, 0.5f) }, 0.1f);
            ParticleFx.AddSpin(dust, ShockPuffSpin);
            var dustShape = dust.shape;
            // The shape module is a struct view onto the system, so setting a field on this local
            // changes the system itself.
            dustShape.radiusThickness = DustWaveThickness;

            // The pale vapour ring rides the same growing disc as the dust but barely moves
            // outward on its own, which keeps it on the ring edge.
            vaporRing = VisualsPlus.Create(dustAnchor.transform, "VaporRing", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = 8f * scale,
                MaxSize = 18f * scale,
                Lifetime = 3.5f,
                MinSpeed = 0.5f,
                MaxSpeed = 3f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = 4f * scale,
                Loop = true,
                MaxScreenSize = 0.4f,
                Gravity = -0.03f,
                Grow = true,
                StartColor = hot
            }, new[] { new Color(1f, 1f, 1f, 0.55f), new Color(0.85f, 0.88f, 0.95f, 0.2f) }, 0.05f);
            ParticleFx.AddSpin(vaporRing, ShockPuffSpin);
            var vaporRingShape = vaporRing.shape;
            vaporRingShape.radiusThickness = VaporRingThickness;

            // A wide, low ground skirt that bridges the blast base and the tall rising cloud - without it
            // the column looks too narrow and too tall to really be a mushroom.
            baseSkirt = VisualsPlus.Create(dustAnchor.transform, "BaseSkirt", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = BaseSkirtMinSize * scale,
                MaxSize = BaseSkirtMaxSize * scale,
                Lifetime = BaseSkirtLifetime,
                MinSpeed = BaseSkirtMinSpeed * scale,
                MaxSpeed = BaseSkirtMaxSpeed * scale,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Circle,
                ShapeRadius = BaseSkirtStartRadius * scale,
                Loop = true,
                MaxScreenSize = HeadMaxScreenSize,
                Grow = true,
                StartColor = hot,
                MaxParticles = HeadMaxParticles
            }, new[] { new Color(0.58f, 0.48f, 0.37f, 0.85f), new Color(0.42f, 0.37f, 0.32f, 0.75f), new Color(0.32f, 0.29f, 0.27f, 0.6f) }, 0.1f);
            ParticleFx.AddSpin(baseSkirt, BaseSkirtSpin);
            ParticleFx.AddTurbulence(baseSkirt, BaseSkirtTurbulence * scale, HeadTurbulenceFrequency, 0.6f);
            ParticleFx.SetBuoyancy(baseSkirt, BaseSkirtBuoyancy);
            PrepareSmoke(baseSkirt);

            // The central stem/column that rises under the mushroom cap, emitted upward from its own
            // anchor at the blast centre.
            var stemAnchor = new GameObject("StemAnchor");
            stemAnchor.transform.SetParent(root.transform, false);
            // A cone shape emits along its local +Z axis. Pitching the anchor -90° about X turns
            // that direction straight up.
            stemAnchor.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // Lifetime 1 is only a starting value. UpdateStem overwrites the start lifetime every
            // frame so puffs die as they reach the cap.
            stem = VisualsPlus.Create(stemAnchor.transform, "Stem", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = StemPuffMinSize * scale,
                MaxSize = StemPuffMaxSize * scale,
                Lifetime = 1f,
                MinSpeed = stemSpeed * StemMinSpeedFactor,
                MaxSpeed = stemSpeed,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * StemRadiusFactor,
                ConeAngle = StemConeAngle,
                MaxScreenSize = StemMaxScreenSize,
                StartColor = hot,
                MaxParticles = HeadMaxParticles
            }, smokeGradient, 0.05f);
            ParticleFx.AddSpin(stem, StemSpin);
            ParticleFx.AddTurbulence(stem, StemTurbulence * scale, StemTurbulenceFrequency, 0.6f);
            ParticleFx.SetSizeCurve(stem, StemSizeStart, StemSizePeakAt, StemSizeEnd);
            PrepareSmoke(stem);

            // A narrower cone of fire inside the smoke stem, at the same speed. It fades out by 4
            // s.
            stemFire = VisualsPlus.Create(stemAnchor.transform, "StemFire", ParticleFx.FirePuffMaterial, new SystemSpec
            {
                MinSize = StemFireMinSize * scale,
                MaxSize = StemFireMaxSize * scale,
                Lifetime = 1f,
                MinSpeed = stemSpeed * StemMinSpeedFactor,
                MaxSpeed = stemSpeed,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * StemFireRadiusFactor,
                ConeAngle = StemConeAngle,
                MaxScreenSize = StemMaxScreenSize,
                StartColor = hot
            }, fireFadeGradient, 0.05f);
            ParticleFx.AddSpin(stemFire, StemFireSpin);
            ParticleFx.AddTurbulence(stemFire, StemTurbulence * scale, FireTurbulenceFrequency, 0.6f);
            ParticleFx.SetSortingOrder(stemFire, FireSortingOrder);

            // The smoke that trails up behind the rising cloud and lingers as it rolls away *around* the
            // rapidly-rising mushroom top.
            stemLinger = VisualsPlus.Create(root.transform, "StemLinger", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = StemLingerMinSize * scale,
                MaxSize = StemLingerMaxSize * scale,
                Lifetime = 8f,
                Rate = 0f,
                MaxScreenSize = StemMaxScreenSize,
                StartColor = hot,
                MaxParticles = HeadMaxParticles
            }, smokeGradient, 0.12f);
            ParticleFx.AddSpin(stemLinger, StemSpin);
            ParticleFx.AddTurbulence(stemLinger, StemTurbulence * scale, StemTurbulenceFrequency, 0.6f);
            ParticleFx.SetSizeCurve(stemLinger, SmokeSizeStart, SmokeSizePeakAt, SmokeSizeEnd);
            PrepareSmoke(stemLinger);

            // Holds the fireball core, head roll, head fire and dome anchor. Moving this one
            // transform carries all of them up.
            capRoot = new GameObject("CapRoot");
            capRoot.transform.SetParent(root.transform, false);
            capRoot.transform.localPosition = Vector3.up * capLift;
            // The initial core radius uses the starting head scale, 0.3. UpdateFireball resizes it
            // each frame to half the current ring radius.
            fireballCore = VisualsPlus.Create(capRoot.transform, "FireballCore", ParticleFx.FirePuffMaterial, new SystemSpec
            {
                MinSize = FireballCoreMinSize * scale,
                MaxSize = FireballCoreMaxSize * scale,
                Lifetime = FireballCoreLifetime,
                MinSpeed = FireballCoreMinSpeed * scale,
                MaxSpeed = FireballCoreMaxSpeed * scale,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Sphere,
                ShapeRadius = headRingRadius * HeadStartScale * FireballCoreRadiusFactor,
                ShapeScale = new Vector3(1f, FireballCoreFlatten, 1f),
                MaxScreenSize = HeadMaxScreenSize,
                StartColor = hot
            }, fireFadeGradient, 0.05f);
            ParticleFx.AddSpin(fireballCore, FireballCoreSpin);
            ParticleFx.AddTurbulence(fireballCore, FireballCoreTurbulence * scale, FireTurbulenceFrequency, 0.6f);
            ParticleFx.SetSizeCurve(fireballCore, 0.5f, 0.4f, 1f);
            ParticleFx.SetSortingOrder(fireballCore, FireSortingOrder);
            SetLocalSpace(fireballCore);

            // There is no shape because UpdateHead emits each puff at a sampled torus point and
            // gives it its own velocity. Local space makes those points relative to capRoot.
            headRoll = VisualsPlus.Create(capRoot.transform, "HeadRoll", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = HeadPuffMinSize * scale,
                MaxSize = HeadPuffMaxSize * scale,
                Lifetime = HeadPuffLifetime,
                Rate = 0f,
                MaxScreenSize = HeadMaxScreenSize,
                StartColor = hot,
                MaxParticles = HeadMaxParticles
            }, smokeGradient, 0.08f);
            ParticleFx.AddSpin(headRoll, HeadSpin);
            ParticleFx.AddTurbulence(headRoll, HeadTurbulence * scale, HeadTurbulenceFrequency, 0.6f);
            ParticleFx.SetSizeCurve(headRoll, SmokeSizeStart, SmokeSizePeakAt, SmokeSizeEnd);
            PrepareSmoke(headRoll);
            SetLocalSpace(headRoll);

            headDomeAnchor = new GameObject("HeadDomeAnchor");
            headDomeAnchor.transform.SetParent(capRoot.transform, false);
            // A flattened sphere emitter (Y scaled 0.5) on top of the torus. UpdateHead resizes it
            // and drives its rate.
            headDome = VisualsPlus.Create(headDomeAnchor.transform, "HeadDome", ParticleFx.SmokePuffMaterial, new SystemSpec
            {
                MinSize = HeadPuffMinSize * scale,
                MaxSize = HeadPuffMaxSize * scale,
                Lifetime = HeadDomeLifetime,
                MinSpeed = HeadDomeMinSpeed * scale,
                MaxSpeed = HeadDomeMaxSpeed * scale,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Sphere,
                ShapeRadius = headRingRadius * HeadStartScale * HeadDomeRadiusFactor,
                ShapeScale = new Vector3(1f, HeadDomeFlatten, 1f),
                MaxScreenSize = HeadMaxScreenSize,
                StartColor = hot,
                MaxParticles = HeadMaxParticles
            }, smokeGradient, 0.08f);
            ParticleFx.AddSpin(headDome, HeadSpin);
            ParticleFx.AddTurbulence(headDome, HeadTurbulence * scale, HeadTurbulenceFrequency, 0.6f);
            ParticleFx.SetBuoyancy(headDome, HeadDomeBuoyancy);
            ParticleFx.SetSizeCurve(headDome, SmokeSizeStart, SmokeSizePeakAt, SmokeSizeEnd);
            PrepareSmoke(headDome);
            SetLocalSpace(headDome);

            // Fire puffs in the inner part of the torus tube. They are placed manually in local
            // space like headRoll.
            headFire = VisualsPlus.Create(capRoot.transform, "HeadFire", ParticleFx.FirePuffMaterial, new SystemSpec
            {
                MinSize = HeadFireMinSize * scale,
                MaxSize = HeadFireMaxSize * scale,
                Lifetime = HeadFireLifetime,
                Rate = 0f,
                MaxScreenSize = HeadMaxScreenSize,
                StartColor = hot
            }, fireFadeGradient, 0.08f);
            ParticleFx.AddSpin(headFire, HeadFireSpin);
            ParticleFx.AddTurbulence(headFire, HeadFireTurbulence * scale, FireTurbulenceFrequency, 0.6f);
            ParticleFx.SetSortingOrder(headFire, FireSortingOrder);
            SetLocalSpace(headFire);

            // The ring lines are made flat by CreateRingLine. Along with the pillar and bolts,
            // they start disabled until their update enables them.
            ring = CreateRingLine("ShockRing");
            ringEcho = CreateRingLine("ShockRingEcho");
            pillar = CreateLine("LightPillar", 2);
            for (int i = 0; i < BoltCount; i++)
                bolts[i] = CreateLine("Bolt" + i, BoltPoints);

            // A cheap, short sprite burst tight to the camera whites out the view after detonation;
            // it only exists while the flash setting is on.
            if (BreathSettings.NukeFlashEnabled.Value)
            {
                // MaxParticles 16 is enough for sprites that live only 0.08 s with one emitted per
                // frame.
                whiteout = Visuals.CreateSystem(root.transform, "NukeWhiteout", Visuals.GlowMaterial, new SystemSpec
                {
                    MinSize = WhiteoutSize,
                    MaxSize = WhiteoutSize,
                    Lifetime = WhiteoutParticleLife,
                    Rate = 0f,
                    MaxScreenSize = 10f,
                    Shape = ParticleSystemShapeType.Sphere,
                    ShapeRadius = 0.001f,
                    StartColor = WhiteoutColor,
                    MaxParticles = 16
                });
                Visuals.SetPlaying(whiteout, true);
            }
            // Both lights start at zero intensity. Update sets the flash and fire levels from the
            // first frame on.
            flashLight = Visuals.CreateLight(root.transform, "NukeFlash", radius * FlashLightRangeFactor);
            flashLight.color = hotColor;
            flashLight.intensity = 0f;
            fireLight = Visuals.CreateLight(root.transform, "NukeFire", radius * FireLightRangeFactor);
            fireLight.color = fireColor;
            // The fire light starts at the cap. UpdateCloud moves it with capRoot every frame.
            fireLight.transform.position = capRoot.transform.position;
            fireLight.intensity = 0f;
            PlayBurst(orb, FlashOrbCount);
            // Example: scale 2 gives 280 burst puffs. Scale 0.3 is raised to 0.5 and gives 70.
            PlayBurst(burst, Mathf.RoundToInt(FireballBurstCount * Mathf.Max(MinBurstScale, scale)));
            PlayBurst(sparks, SparkCount);
            PlayBurst(debris, DebrisCount);
            // The looping systems start here at rate 0. Their update methods raise the rates as
            // each phase begins.
            Visuals.SetPlaying(fireballCore, true);
            Visuals.SetPlaying(headRoll, true);
            Visuals.SetPlaying(headDome, true);
            Visuals.SetPlaying(headFire, true);
            Visuals.SetPlaying(stem, true);
            Visuals.SetPlaying(stemFire, true);
            Visuals.SetPlaying(stemLinger, true);
            Visuals.SetPlaying(baseSkirt, true);
            Visuals.SetPlaying(dust, true);
            Visuals.SetPlaying(vaporRing, true);
            ImpactDecals.Scorch(center, radius * ScorchSizeFactor, coreColor, ScorchLifetimeSeconds);
        }

        public void Update(float deltaTime)
        {
            // Fallout and radiation are ticked before the cloud check, so they keep running after
            // the cloud has finished or its root is gone.
            if (fallout != null)
                fallout.Update(deltaTime);
            if (radiation != null)
                radiation.Update(deltaTime);
            // Unity's overloaded == treats a destroyed root as null. That also stops updates if
            // the root was removed from outside.
            if (cloudFinished || root == null) return;
            elapsed += deltaTime;

            // Flash intensity is 150 × (1 - t/4)² × ramp, where the ramp reaches 1 after 0.08 s.
            // At t = 1 s this gives 150 × 0.5625 ≈ 84.4. It is zero from 4 s on.
            float flashT = Mathf.Clamp01(1f - elapsed / FlashSeconds);
            float ramp = Mathf.Clamp01(elapsed / FlashRampSeconds);
            flashLight.intensity = FlashLightIntensity * flashT * flashT * ramp;
            // The Perlin sample moves along one row at speed 9. That gives a flicker multiplier of
            // roughly 0.85 to 1.15 around the fading fire level.
            float flicker = FireLightFlickerBase + FireLightFlickerAmount * Mathf.PerlinNoise(elapsed * FireLightFlickerSpeed, FireLightFlickerSeed);
            fireLight.intensity = FireLightIntensity * Mathf.Clamp01(1f - elapsed / (TotalSeconds * FireLightFadeFraction)) * flicker;

            // UpdateCloud runs first because UpdateBolts reads the capRoot position it has just
            // set.
            UpdateCloud(deltaTime);
            UpdateShockwave();
            UpdateWhiteout();
            UpdatePillar();
            UpdateBolts();

            // damageTimer starts at 0, so the first frame applies a tick. After that it ticks
            // about every 0.1 s until 2.5 s.
            if (elapsed < ShockSeconds)
            {
                damageTimer -= deltaTime;
                if (damageTimer <= 0f)
                {
                    damageTimer = DamageTickSeconds;
                    // Damage and launch use the same eased radius as the visible ring, so hits
                    // spread outward with it.
                    float currentRadius = Visuals.EaseOut(elapsed / ShockSeconds) * radius;
                    if (dealsDamage)
                        ApplyBlast(currentRadius);
                    // This is called even when dealsDamage is false. Launch and self-damage have
                    // their own gates.
                    TryLaunchPlayer(currentRadius);
                }
            }

            // After this the cloud-part checks in Update return early, while fallout and radiation
            // go on.
            if (elapsed >= TotalSeconds)
                DestroyAll();
        }

        /// <summary>
        /// Ends only the cloud. Fallout and radiation are left alive for IsAlive to report.
        /// </summary>
        void DestroyAll()
        {
            // Everything parented to this root goes down with it.
            cloudFinished = true;
            UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Full teardown. Marking the cloud finished first makes any later Update skip the cloud
        /// parts.
        /// </summary>
        public void Dispose()
        {
            cloudFinished = true;
            if (root != null)
                UnityEngine.Object.Destroy(root);
            if (fallout != null)
                fallout.Dispose();
            if (radiation != null)
                radiation.Dispose();
        }

        /// <summary>
        /// Example: at t = 3.45 s the rise input is (3.45 - 0.7) / 5.5 = 0.5, eased, then times
        /// cloudHeight. The result is added on top of capLift above center.
        /// </summary>
        void UpdateCloud(float deltaTime)
        {
            float rise = Visuals.EaseOut(Mathf.Max(0f, elapsed - RiseDelaySeconds) / RiseSeconds);
            float riseHeight = cloudHeight * rise;
            capRoot.transform.position = center + Vector3.up * (capLift + riseHeight);
            fireLight.transform.position = capRoot.transform.position;

            // The cool factor is 0 until 1.2 s and reaches 1 at 7.2 s. Fire fades and smoke
            // darkens with it.
            float cool = Mathf.Clamp01((elapsed - CoolStartSeconds) / CoolSeconds);
            // The head scale eases from 0.3 toward 1 with an input of t / 4.5. The torus tube is
            // 32% of the current ring radius.
            float mature = Mathf.Lerp(HeadStartScale, 1f, Visuals.EaseOut(elapsed / HeadGrowSeconds));
            float ringRadius = headRingRadius * mature;
            float tubeRadius = ringRadius * HeadTubeFactor;
            float flicker = Mathf.PerlinNoise(elapsed * FlickerSpeed, FlickerSeed);
            // One fire colour per frame is shared by the fireball core, head fire and stem fire,
            // so they stay in step.
            Color fire = FireTone(cool, flicker);

            UpdateFireball(ringRadius, fire);
            UpdateHead(deltaTime, cool, ringRadius, tubeRadius, fire);
            UpdateStem(deltaTime, cool, tubeRadius, fire);
            UpdateBaseSkirt();
        }

        /// <summary>
        /// Example: at 3.5 s the core emits 200 × 0.5 = 100 puffs per second. MinShapeRadius keeps
        /// the sphere at least 0.5 wide.
        /// </summary>
        void UpdateFireball(float ringRadius, Color fire)
        {
            float coreFade = 1f - Mathf.Clamp01(elapsed / FireballCoreStopSeconds);
            SetRate(fireballCore, FireballCoreRate * coreFade);
            var fireballCoreShape = fireballCore.shape;
            fireballCoreShape.radius = Mathf.Max(MinShapeRadius, ringRadius * FireballCoreRadiusFactor);
            Visuals.SetStartColor(fireballCore, fire);
        }

        /// <summary>
        /// The smoke roll uses devel × fadeOut. Example: at 1.35 s devel is 0.5 and fadeOut is 1,
        /// so about 75 puffs per second. At 7.7 s devel is 1 and fadeOut is 0.5.
        /// </summary>
        void UpdateHead(float deltaTime, float cool, float ringRadius, float tubeRadius, Color fire)
        {
            float devel = Mathf.Clamp01((elapsed - HeadFormStartSeconds) / HeadRampSeconds);
            float fadeOut = 1f - Mathf.Clamp01((elapsed - HeadTaperStartSeconds) / (HeadStopSeconds - HeadTaperStartSeconds));
            float headStrength = devel * fadeOut;

            Color smoke = SmokeTone(cool);
            smoke.a = HeadAlpha;

            // The accumulator turns a fractional rate into whole puffs across frames, so the
            // timing stays steady at any frame rate.
            int rollEmit = TakeEmitCount(ref headRollAccumulator, HeadRollRate * headStrength, deltaTime);
            for (int i = 0; i < rollEmit; i++)
            {
                SampleTorus(ringRadius, tubeRadius, out var pos, out var radial, out var roll);
                // Each puff drifts outward from the ring axis and slightly upward. On top of that
                // comes the roll velocity around the tube, so the head turns over as it grows.
                var velocity = (radial + Vector3.up * HeadDriftUpward) * HeadDriftSpeed * sizeScale;
                var rollVelocity = roll * tubeRadius * HeadRollSpeedFactor + velocity;
                // Each puff lives 75–100% of 8.5 s, between 6.4 and 8.5 s.
                float life = HeadPuffLifetime * UnityEngine.Random.Range(HeadPuffMinLifetimeFactor, 1f);
                float size = UnityEngine.Random.Range(HeadPuffMinSize, HeadPuffMaxSize) * sizeScale;
                EmitOne(headRoll, pos, rollVelocity, life, size, smoke);
            }

            // The weak dome above the back-eddy, a wider, flatter version of the top of the bubble.
            headDomeAnchor.transform.localPosition = Vector3.up * tubeRadius * HeadDomeHeightFactor;
            var headDomeShape = headDome.shape;
            headDomeShape.radius = Mathf.Max(MinShapeRadius, ringRadius * HeadDomeRadiusFactor);
            SetRate(headDome, HeadDomeRate * headStrength);
            Visuals.SetStartColor(headDome, smoke);

            // The hot core of the head: only while new fire is in the column.
            float fireDevel = Mathf.Clamp01(elapsed / HeadRampSeconds);
            // Head fire ramps in over the first 1.5 s and fades to zero at 5.5 s. At 1.5 s its
            // strength is 1 × (1 - 1.5/5.5) ≈ 0.73.
            float fireFade = 1f - Mathf.Clamp01(elapsed / HeadFireStopSeconds);
            float fireStrength = fireDevel * fireFade;
            Color ember = fire;
            ember.a *= HeadFireAlpha;
            int fireEmit = TakeEmitCount(ref headFireAccumulator, HeadFireRate * fireStrength, deltaTime);
            for (int i = 0; i < fireEmit; i++)
            {
                // Fire puffs are sampled from the inner 55% of the tube, so they stay inside the
                // smoke roll.
                SampleTorus(ringRadius, tubeRadius * HeadFireTubeFactor, out var pos, out var radial, out var roll);
                var vel = roll * tubeRadius * HeadFireRollFactor;
                float life = HeadFireLifetime * UnityEngine.Random.Range(HeadPuffMinLifetimeFactor, 1f);
                float size = UnityEngine.Random.Range(HeadFireMinSize, HeadFireMaxSize) * sizeScale;
                EmitOne(headFire, pos, vel, life, size, ember);
            }
        }

        void UpdateStem(float deltaTime, float cool, float tubeRadius, Color fire)
        {
            // The height the cloud has actually travelled sets the column length right above the blast.
            float columnHeight = Mathf.Max(MinColumnHeight, capRoot.transform.position.y - center.y - tubeRadius * ColumnTopTubeFraction);
            // Puff lifetime is the time to climb the column at stemSpeed. Example: column 50 at
            // speed 20 gives 2.5 s, so lifetimes of 2.375–3.25 s, never below 0.8 s.
            float lifetime = columnHeight / Mathf.Max(1f, stemSpeed);
            float stemRamp = Mathf.Clamp01(elapsed / StemRampSeconds);
            // The stem is full from 1 s until about 5.65 s and zero from about 8.15 s.
            float stemFade = 1f - Mathf.Clamp01((elapsed - StemStopSeconds) / StemTaperSeconds);
            SetRate(stem, StemRate * stemRamp * stemFade);
            var stemMain = stem.main;
            stemMain.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Max(StemMinLifetime, lifetime * StemLifetimeMinFactor), Mathf.Max(StemMinLifetime, lifetime * StemLifetimeMaxFactor));
            var stemColor = SmokeTone(Mathf.Clamp01(cool + StemCoolLead));
            stemColor.a = StemAlpha;
            stemMain.startColor = stemColor;

            float fireFade = 1f - Mathf.Clamp01(elapsed / StemFireStopSeconds);
            // Stem fire shares the stem ramp but fades on its own clock, reaching zero at 4 s.
            SetRate(stemFire, StemFireRate * stemRamp * fireFade);
            var stemFireMain = stemFire.main;
            // Fire lives 60% of the climb time, so it burns out partway up the column.
            float fireLife = Mathf.Max(StemMinLifetime, lifetime * StemFireLifetimeFactor);
            stemFireMain.startLifetime = new ParticleSystem.MinMaxCurve(fireLife * 0.95f, fireLife);
            stemFireMain.startColor = fire;

            // The trailing smoke behind the rising cloud, leaking up the column.
            bool lingering = (elapsed > StemLingerStartSeconds && elapsed < HeadStopSeconds);
            // Outside the linger window the rate passed is 0. Any fraction already stored stays in
            // the accumulator without producing puffs.
            int lingerEmit = TakeEmitCount(ref stemLingerAccumulator, lingering ? StemLingerRate : 0f, deltaTime);
            float trailRadius = radius * StemLingerRadiusFactor;
            for (int i = 0; i < lingerEmit; i++)
            {
                Vector2 disc = UnityEngine.Random.insideUnitCircle * trailRadius;
                // The height fraction is drawn from 0.03 to 1, so trailing puffs fill almost the
                // whole column above the ground.
                float up = UnityEngine.Random.Range(StemLingerMinHeightFraction, 1f);
                var pos = center + new Vector3(disc.x, columnHeight * up, disc.y);
                // Each puff rises at 1.5–4 × scale and gets a random jitter up to 0.8 × scale in
                // any direction.
                var vel = Vector3.up * UnityEngine.Random.Range(StemLingerMinRiseSpeed, StemLingerMaxRiseSpeed) * sizeScale
                    + UnityEngine.Random.insideUnitSphere * StemLingerJitterSpeed * sizeScale;
                float size = UnityEngine.Random.Range(StemLingerMinSize, StemLingerMaxSize) * sizeScale * (1f + StemLingerTopWidening * up);
                float life = UnityEngine.Random.Range(StemLingerMinLifetime, StemLingerMaxLifetime);
                EmitOne(stemLinger, pos, vel, life, size, stemColor);
            }
        }

        /// <summary>
        /// Example with radius 70 and scale 1: at the end of the 5 s ease the disc grows from 8 to
        /// 31.5. Emission runs only from 0.3 s to 7 s.
        /// </summary>
        void UpdateBaseSkirt()
        {
            bool on = elapsed > BaseSkirtStartSeconds && elapsed < BaseSkirtStopSeconds;
            SetRate(baseSkirt, on ? BaseSkirtRate : 0f);
            var shape = baseSkirt.shape;
            float k = Visuals.EaseOut(elapsed / BaseSkirtGrowSeconds);
            shape.radius = Mathf.Max(MinShapeRadius,
                Mathf.Lerp(BaseSkirtStartRadius * sizeScale, radius * BaseSkirtEndRadiusFactor, k));
        }

        void UpdateShockwave()
        {
            // shockT runs 0 to 1 over 2.5 s. The ring radius is the eased fraction times the blast
            // radius.
            float shockT = Mathf.Clamp01(elapsed / ShockSeconds);
            float ringRadius = Visuals.EaseOut(shockT) * radius;
            ring.enabled = shockT < 1f;
            // The echo starts 0.25 s late and is hidden when the main ring ends at 2.5 s. Its
            // echoT therefore only reaches 0.9, and it never hits its full 85% radius.
            ringEcho.enabled = shockT < 1f && elapsed > 0.25f;
            if (ring.enabled)
            {
                // The main ring widens from 2 to 14 and fades from 0.95 alpha to 0, while its
                // colour blends from core to fire.
                float thickness = 2f + 12f * shockT;
                DrawRing(ring, ringRadius, thickness, Color.Lerp(coreColor, fireColor, shockT), (1f - shockT) * 0.95f);
            }
            if (ringEcho.enabled)
            {
                float echoT = Mathf.Clamp01((elapsed - 0.25f) / ShockSeconds);
                DrawRing(ringEcho, Visuals.EaseOut(echoT) * radius * 0.85f, 1.2f + 6f * echoT, fireColor, (1f - echoT) * 0.6f);
            }

            // The sound is moved even after the ring ends. From then on it sits at the full
            // radius.
            MoveShockwaveSound(ringRadius);

            bool emitWave = shockT < ShockEmitFraction;
            SetRate(dust, emitWave ? DustWaveRate : 0f);
            SetRate(vaporRing, emitWave ? VaporRingRate : 0f);
            var dustShape = dust.shape;
            // Both emitter discs follow the ring radius, with at least 2, so new dust starts at
            // the current shock front.
            dustShape.radius = Mathf.Max(MinShockShapeRadius, ringRadius);
            var vaporRingShape = vaporRing.shape;
            vaporRingShape.radius = Mathf.Max(MinShockShapeRadius, ringRadius);
        }

        /// <summary>
        /// Places the sound on the ring at the point nearest the player horizontally. Its front
        /// then passes the listener when the ring does.
        /// </summary>
        void MoveShockwaveSound(float ringRadius)
        {
            if (shockwaveSound == null)
                return;
            var head = Player.Head;
            var horizontal = head != null
                ? Vector3.ProjectOnPlane(head.position - center, Vector3.up)
                : Vector3.forward;
            // When the player is almost straight above the centre, the projected direction is too
            // short to normalize, so a fixed forward is used.
            if (horizontal.sqrMagnitude < 0.01f)
                horizontal = Vector3.forward;
            shockwaveSound.position = center + horizontal.normalized * ringRadius + Vector3.up * RingHeightOffset;
        }

        /// <summary>
        /// Emits one short-lived bright sprite just in front of the player's head each frame, which
        /// washes out the view near the blast.
        /// </summary>
        void UpdateWhiteout()
        {
            if (whiteout == null || elapsed > WhiteoutSeconds)
                return;
            var head = Player.Head;
            if (head == null)
                return;
            // Example: radius 70 gives a reach of 245. A head 122.5 away gets proximity 0.5, and
            // one 245 or more away gets 0.
            float proximity = Mathf.Clamp01(1f - Vector3.Distance(head.position, center) / (radius * WhiteoutReachFactor));
            // At 1.2 s the fade is 0.5^1.8 ≈ 0.29, so alpha is 0.45 × 0.29 × proximity.
            float fade = Mathf.Pow(1f - elapsed / WhiteoutSeconds, WhiteoutCurve);
            float alpha = WhiteoutAlpha * fade * proximity;
            // Below 0.01 alpha the sprite would be invisible, so nothing is emitted.
            if (alpha < 0.01f)
                return;
            var emit = new ParticleSystem.EmitParams();
            emit.position = head.position + head.forward * WhiteoutEyeDistance;
            emit.velocity = Vector3.zero;
            emit.startLifetime = WhiteoutParticleLife;
            emit.startSize = WhiteoutSize;
            emit.startColor = new Color(WhiteoutColor.r, WhiteoutColor.g, WhiteoutColor.b, alpha);
            whiteout.Emit(emit, 1);
        }

        /// <summary>
        /// A vertical beam from the centre up to 2.2 × cloudHeight. It shows for the first 1.6 s.
        /// </summary>
        void UpdatePillar()
        {
            bool show = elapsed < PillarSeconds;
            pillar.enabled = show;
            if (!show) return;
            float p = elapsed / PillarSeconds;
            // Example with radius 70 at 0.8 s: p = 0.5, so the width is 70 × 0.28 × 0.5 = 9.8. The
            // last factor grows it in over the first 0.06 s.
            float w = radius * 0.28f * (1f - p) * Mathf.Clamp01(elapsed / 0.06f);
            pillar.SetPosition(0, center);
            pillar.SetPosition(1, center + Vector3.up * cloudHeight * 2.2f);
            pillar.startWidth = w;
            pillar.endWidth = w * 0.5f;
            // The beam colour shifts from white to the core colour. Its alpha drops from 1 to 0.4
            // as p runs to 1.
            Color c = Color.Lerp(Color.white, coreColor, p);
            c.a = 1f - p * 0.6f;
            VisualsPlus.SetLineColor(pillar, c);
        }

        /// <summary>
        /// Bolts show between 1.5 s and 8 s. All of them are reshaped together every 0.05–0.18 s,
        /// and in between they stay frozen.
        /// </summary>
        void UpdateBolts()
        {
            bool show = elapsed > BoltStartSeconds && elapsed < BoltEndSeconds;
            foreach (var bolt in bolts)
                bolt.enabled = show;
            if (!show || elapsed < nextBoltTime) return;
            nextBoltTime = elapsed + UnityEngine.Random.Range(0.05f, 0.18f);
            var cloudCenter = capRoot.transform.position;
            // Bolt reach is the larger of 10% of the cloud height and 30% of the blast radius.
            float span = Mathf.Max(cloudHeight * 0.1f, radius * 0.3f);
            foreach (var bolt in bolts)
            {
                var start = cloudCenter + UnityEngine.Random.insideUnitSphere * span;
                // The random direction is biased downward by 0.4 before normalizing, so more bolts
                // point below the cap.
                var outward = (UnityEngine.Random.onUnitSphere + Vector3.down * 0.4f).normalized;
                var side = Vector3.Cross(outward, UnityEngine.Random.onUnitSphere).normalized;
                float length = UnityEngine.Random.Range(span * 0.8f, span * 2f);
                for (int i = 0; i < BoltPoints; i++)
                {
                    float u = i / (BoltPoints - 1f);
                    // Sideways jitter grows with u. The bolt starts exactly at its start point and
                    // zigzags up to 8% of its length at the tip.
                    boltPoints[i] = start + outward * length * u + side * UnityEngine.Random.Range(-1f, 1f) * length * 0.08f * u;
                }
                bolt.SetPositions(boltPoints);
                // Bolt width scales with the blast like the particle sizes, ranging from 0.6 to
                // 1.8 times the scale.
                bolt.widthMultiplier = UnityEngine.Random.Range(0.6f, 1.8f) * radius / BaseRadius;
                VisualsPlus.SetLineColor(bolt, Color.Lerp(Color.white, coreColor, UnityEngine.Random.Range(0f, 0.7f)));
            }
        }

        /// <summary>
        /// The colour goes white to hot over 0.5 s, then hot to fire over the next 2.2 s, reaching
        /// fire at 2.7 s. Alpha carries the cooling and flicker, not the RGB.
        /// </summary>
        Color FireTone(float cool, float flicker)
        {
            var color = elapsed < HotWhiteSeconds
                ? Color.Lerp(Color.white, hotColor, elapsed / HotWhiteSeconds)
                : Color.Lerp(hotColor, fireColor, Mathf.Clamp01((elapsed - HotWhiteSeconds) / WhiteToFireSeconds));
            // Example: cool 0 and flicker 0.5 give 1.025, clamped to 1. Cool 0.5 and flicker 0
            // give 0.425.
            float intensity = (1f - cool) * (FireHeatBase + FireHeatFlicker * flicker);
            color.a = Mathf.Clamp01(intensity);
            return color;
        }

        /// <summary>
        /// Smoke starts as an ember shade and reaches mid grey at cool 0.5, then near black at 1.
        /// Example: cool 0.25 is halfway from ember to mid.
        /// </summary>
        Color SmokeTone(float cool)
        {
            var ember = Color.Lerp(SmokeEmber, fireColor, EmberFireMix);
            return cool < 0.5f ? Color.Lerp(ember, SmokeMid, cool * 2f)
                : Color.Lerp(SmokeMid, SmokeBlack, (cool - 0.5f) * 2f);
        }

        /// <summary>
        /// phi picks the point around the ring and theta the point around the tube. Taking the
        /// square root of 0.35–1 puts r between about 0.59 and 1 tube radius, with an even spread
        /// by area, and leaves the tube's core empty.
        /// </summary>
        static void SampleTorus(float ringRadius, float tubeRadius, out Vector3 position, out Vector3 radial, out Vector3 roll)
        {
            float phi = UnityEngine.Random.Range(0f, FullCircleRadians);
            float theta = UnityEngine.Random.Range(0f, FullCircleRadians);
            radial = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
            float r = tubeRadius * Mathf.Sqrt(UnityEngine.Random.Range(HeadTubeFillMin, 1f));
            float cosTheta = Mathf.Cos(theta);
            float sinTheta = Mathf.Sin(theta);
            // The vertical offset is squashed to 80%, so the tube's cross-section is a slightly
            // flattened ellipse.
            position = radial * (ringRadius + cosTheta * r) + Vector3.up * (sinTheta * r * HeadTubeVerticalScale);
            // roll is the tangent around the tube. At the outer edge (theta 0) it points down, at
            // the top it points outward, at the inner edge up, and at the bottom inward. The torus
            // therefore rises through its middle and rolls out over the top.
            roll = radial * sinTheta - Vector3.up * cosTheta;
        }

        /// <summary>
        /// Example: rate 150 with dt 0.011 gives 1.65, so 1 puff is emitted and 0.65 is carried
        /// over. The next frame reaches 2.3, so 2 are emitted. A negative rate counts as 0. Whole
        /// puffs above 40 are dropped, not carried.
        /// </summary>
        static int TakeEmitCount(ref float accumulator, float rate, float deltaTime)
        {
            accumulator += Mathf.Max(0f, rate) * deltaTime;
            int whole = Mathf.FloorToInt(accumulator);
            accumulator -= whole;
            return Mathf.Min(whole, MaxEmitPerFrame);
        }

        /// <summary>
        /// Emits one particle with these exact values, overriding the system's start settings for
        /// that particle.
        /// </summary>
        static void EmitOne(ParticleSystem system, Vector3 position, Vector3 velocity, float lifetime, float size, Color color)
        {
            var emit = new ParticleSystem.EmitParams();
            emit.position = position;
            emit.velocity = velocity;
            emit.startLifetime = lifetime;
            emit.startSize = size;
            emit.startColor = color;
            system.Emit(emit, 1);
        }

        /// <summary>
        /// The emission module is a struct view onto the system. Writing rateOverTime through it
        /// changes the live system.
        /// </summary>
        static void SetRate(ParticleSystem system, float rate)
        {
            var emission = system.emission;
            emission.rateOverTime = rate;
        }

        // Emit into the system's own space so particles move with the cloud as it rises, instead
        // of leaving a static trail behind at the emission point.
        static void SetLocalSpace(ParticleSystem system)
        {
            // The head systems that use this sit under capRoot, so their positions are relative to
            // the rising cap.
            var main = system.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
        }

        static void PrepareSmoke(ParticleSystem system)
        {
            // Smoke sits below the fire and flash layers, and its puffs are sorted back-to-front
            // so they occlude one another.
            ParticleFx.SetSortingOrder(system, SmokeSortingOrder);
            system.GetComponent<ParticleSystemRenderer>().sortMode = ParticleSystemSortMode.Distance;
        }

        /// <summary>
        /// t runs from 0 to 1 inclusive, so the last of the 120 points repeats the first and closes
        /// the loop. All points sit RingHeightOffset above the centre in world space.
        /// </summary>
        void DrawRing(LineRenderer line, float ringRadius, float width, Color color, float alpha)
        {
            for (int i = 0; i < RingSegments; i++)
            {
                float t = i / (RingSegments - 1f);
                float a = t * FullCircleRadians;
                ringPoints[i] = center + new Vector3(Mathf.Cos(a) * ringRadius, RingHeightOffset, Mathf.Sin(a) * ringRadius);
            }
            line.SetPositions(ringPoints);
            line.startWidth = width;
            line.endWidth = width;
            color.a = alpha;
            VisualsPlus.SetLineColor(line, color);
        }

        /// <summary>
        /// Renders each particle stretched along its motion, so fast debris reads as streaks.
        /// </summary>
        static void AddStreaks(ParticleSystem system)
        {
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 2.5f;
        }

        /// <summary>
        /// Play followed by an immediate Emit puts the whole count out in the first frame.
        /// </summary>
        static void PlayBurst(ParticleSystem system, int count)
        {
            system.Play();
            system.Emit(count);
        }

        /// <summary>
        /// TransformZ alignment makes the line face along its transform's Z axis. Pitching it 90°
        /// lays the ring's ribbon flat on the ground.
        /// </summary>
        LineRenderer CreateRingLine(string name)
        {
            var line = CreateLine(name, RingSegments);
            line.alignment = LineAlignment.TransformZ;
            line.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return line;
        }

        /// <summary>
        /// World-space points mean the ring and bolt positions are given as absolute positions,
        /// independent of this line's transform.
        /// </summary>
        LineRenderer CreateLine(string name, int points)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = points;
            VisualsPlus.StyleSoftLine(line);
            line.enabled = false;
            return line;
        }

        /// <summary>
        /// Runs every damage tick during the shock. The sphere has a minimum radius of 4, so the
        /// first ticks still catch objects at the centre.
        /// </summary>
        void ApplyBlast(float currentRadius)
        {
            var hits = Physics.OverlapSphere(center, Mathf.Max(currentRadius, 4f));
            if (hits == null) return;
            bool everything = BreathSettings.NukeBlastEverything.Value;
            var head = Player.Head;
            // Without a head, the player position falls back to the blast centre for the
            // player-collider check.
            var playerPos = head != null ? head.position : center;
            foreach (var collider in hits)
            {
                if (collider == null || Combat.IsPlayerCollider(collider, playerPos, PlayerSafeDistance))
                    continue;
                var body = collider.attachedRigidbody;
                // A body already in pushedBodies fails Add, so it is pushed once no matter how
                // many of its colliders are in range or how many ticks pass.
                if (body != null && !body.isKinematic && !Combat.IsPlayerBody(body)
                    && pushedBodies.Add(body.GetInstanceID()))
                {
                    // With the blast-everything setting, bodies get a directed launch. Otherwise
                    // they get a standard explosion force over the full radius with an upward
                    // modifier of 0.6.
                    if (everything)
                        LaunchBody(body);
                    else
                        body.AddExplosionForce(pushForce, center, radius, 0.6f, ForceMode.VelocityChange);
                }
                // The collider is damaged once. Later ticks still reach the body check above, but
                // pushedBodies stops any repeat push.
                if (!hitColliders.Add(collider.GetInstanceID()))
                    continue;
                var direction = collider.bounds.center - center;
                // A collider centred on the blast point cannot give a direction, so it is hit
                // straight up.
                var away = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.up;
                Combat.SendAttack(collider, center, away, damage);
            }
        }

        /// <summary>
        /// Pushes the body away from the blast horizontally, tilted up by the lift setting, and
        /// adds a random spin. Both are weakened toward the rim.
        /// </summary>
        void LaunchBody(Rigidbody body)
        {
            var outward = Vector3.ProjectOnPlane(body.worldCenterOfMass - center, Vector3.up);
            // A body directly above the centre gets a random horizontal direction instead.
            var horizontal = outward.sqrMagnitude > 0.001f ? outward.normalized
                : Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Vector3.up).normalized;
            var direction = (horizontal + Vector3.up * BreathSettings.NukeBlastLift.Value).normalized;
            // The throw fades toward the rim so the edge of the blast still reads as a gradient.
            float falloff = Mathf.Lerp(1f, MinBlastFalloff,
                Mathf.Clamp01(outward.magnitude / Mathf.Max(1f, radius)));
            // Any exception from these physics calls is caught and ignored, so this body is
            // skipped and the tick continues.
            try
            {
                body.WakeUp();
                body.AddForce(direction * pushForce * falloff, ForceMode.VelocityChange);
                body.AddTorque(UnityEngine.Random.onUnitSphere * pushForce * BlastSpinFactor * falloff, ForceMode.VelocityChange);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs each tick until the ring's planar radius first covers the player's head. After
        /// that, the playerLaunched flag stops further runs.
        /// </summary>
        void TryLaunchPlayer(float currentRadius)
        {
            if (playerLaunched) return;
            var head = Player.Head;
            if (head == null) return;
            var planar = Vector3.ProjectOnPlane(head.position - center, Vector3.up);
            // Distance is measured horizontally only, so height above the blast does not delay the
            // hit.
            if (planar.magnitude > currentRadius) return;
            playerLaunched = true;

            // Apply the optional AoE self-damage regardless of "blasts everything" / "blasts player",
            // which only gate the launch below.
            if (playerDamage > 0f)
                Combat.DamageLocalPlayer(playerDamage);

            // A launch needs both settings on and a positive push. Without them, only the
            // self-damage above applies.
            if (!BreathSettings.NukeBlastEverything.Value || !BreathSettings.NukeBlastPlayer.Value || pushForce <= 0f) return;
            var outward = planar.sqrMagnitude > 0.001f ? planar.normalized :
                Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            // The lift is at least 0.25, so the player always leaves the ground somewhat. Speed is
            // 70% of pushForce.
            var direction = (outward + Vector3.up * Mathf.Max(PlayerBlastMinLift, BreathSettings.NukeBlastLift.Value)).normalized;
            var velocity = direction * pushForce * PlayerBlastFactor;

            try
            {
                var physics = Player.PhysicsRig;
                if (physics == null) return;
                // The same velocity change goes to every rig body, so the feet, knee, pelvis,
                // chest and head move together and the rig does not stretch apart.
                PushRigBody(physics.rbFeet, velocity);
                PushRigBody(physics.rbKnee, velocity);
                if (physics.torso != null)
                {
                    PushRigBody(physics.torso.rbPelvis, velocity);
                    PushRigBody(physics.torso.rbChest, velocity);
                    PushRigBody(physics.torso.rbHead, velocity);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null rig parts are skipped. The others get an instant velocity change regardless of
        /// mass.
        /// </summary>
        static void PushRigBody(Rigidbody body, Vector3 velocity)
        {
            if (body == null) return;
            body.AddForce(velocity, ForceMode.VelocityChange);
        }
    }
}
