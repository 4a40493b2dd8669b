/*
 * Runs a timed area effect in two phases, advanced by calling Update each frame with the elapsed
 * time. Before the ignition time it emits fog, violet glow and mote particles over a disc that
 * widens with age, and pulses a violet light. From the first frame past ignition it flashes once
 * and starts a looping fire sound. It then emits a ring-shaped front, flames, tongues, smoke,
 * embers and ground glow, all scaled by a strength envelope, while fading the fog material and
 * dealing damage. Every particle layer and light hangs under one root object built in the
 * constructor; Dispose stops the sound and destroys that root and the cloned fog material.
 */
using BoneLib;
using LabFusion.Utilities;
using LabFusion.Voice;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AtomicBreathMod;

// Gas spills out in a widening radius, gathering into a glowing fog that stays in the air;
// at the ignition time the whole fog bursts into a wall of flame that burns for the given
// time and then smoulders out. While it burns it hurts whatever is inside it.
public class ShinSequence
{
    /// <summary>
    /// Spawn rates are particles per second, taken from the covered area (πr²) or the ring
    /// circumference and clamped. For example, a gas radius of 20 gives π·400·0.045 ≈ 56.5, which
    /// is raised to the 60 floor.
    /// </summary>
    const float GasAreaFactor = 0.045f, MinGasRate = 60f, MaxGasRate = 1000f,
        FlameAreaFactor = 0.12f, MinFlameRate = 200f, MaxFlameRate = 2600f,
        GroundGlowAreaFactor = 0.003f, MinGroundGlowRate = 4f, MaxGroundGlowRate = 40f,
        FrontPuffsPerMeter = 1.2f, MinFrontRate = 80f, MaxFrontRate = 900f;
    /// <summary>
    /// Per-frame caps on emitted particles. TakeSpawns removes the whole count from the carry
    /// before applying the cap, so any excess over the cap is dropped rather than deferred.
    /// </summary>
    const int MaxSpawnsPerFrame = 56, MaxGroundGlowSpawnsPerFrame = 4;
    /// <summary>
    /// The ground ray starts 60 above the origin and travels 200 down, so it finds floors from 60
    /// above to 140 below the origin's height. MinSpawnRadius keeps the spawn disc at 3 m or more
    /// while the eased radius is still near zero.
    /// </summary>
    const float MinSpawnRadius = 3f, StrengthEpsilon = 0.01f, GroundRayHeight = 60f, GroundRayDistance = 200f,
        FullCircleRadians = Mathf.PI * 2f, MinDirectionSqrMagnitude = 0.0001f;

    /// <summary>
    /// Each fog puff takes a random blend between this light tint and the dark tint below.
    /// </summary>
    static readonly Color GasColorLight = new Color(0.2f, 0.15f, 0.25f, 1f);
    static readonly Color GasColorDark = new Color(0.025f, 0.02f, 0.035f, 1f);
    static readonly Color GasGlowColor = new Color(0.55f, 0.2f, 1f, 1f);
    static readonly Color GasMoteColor = new Color(0.85f, 0.55f, 1f, 0.9f);
    static readonly Color GasLightColor = new Color(0.55f, 0.2f, 1f);
    /// <summary>
    /// Components above 1 multiply the fog material's base tint, so during burn-off the fog
    /// brightens toward orange instead of just darkening.
    /// </summary>
    static readonly Color GasBurnWarmTint = new Color(2.2f, 1.1f, 0.45f, 1f);
    static readonly Color FrontColor = new Color(1f, 0.95f, 0.75f, 1f);
    static readonly Color FlashColor = new Color(1f, 0.9f, 0.6f, 0.7f);
    static readonly Color FlameColorWhite = new Color(1f, 1f, 1f, 1f);
    static readonly Color FlameColorWarm = new Color(1f, 0.9f, 0.8f, 1f);
    static readonly Color GroundGlowColor = new Color(1f, 0.4f, 0.1f, 1f);
    static readonly Color FireLightColor = new Color(1f, 0.5f, 0.15f);
    static readonly Color NearLightColor = new Color(1f, 0.45f, 0.1f);
    /// <summary>
    /// Colour sets handed to each layer when it is created; the colour passed on each individual
    /// emit is a separate per-particle tint.
    /// </summary>
    static readonly Color[] NeutralTint = { Color.white, Color.white };
    static readonly Color[] FrontTint = { new Color(1f, 1f, 0.92f, 0.9f), new Color(1f, 0.78f, 0.3f, 1f), new Color(1f, 0.35f, 0.05f, 0.35f) };
    static readonly Color[] FlameTint = { new Color(1f, 1f, 1f, 0.95f), Color.white, new Color(1f, 0.8f, 0.6f, 1f), new Color(0.6f, 0.25f, 0.1f, 0.35f) };
    static readonly Color[] TongueTint = { Color.white, Color.white, new Color(0.9f, 0.6f, 0.4f, 0.5f) };
    static readonly Color[] EmberTint = { new Color(1f, 0.8f, 0.35f, 1f), new Color(1f, 0.45f, 0.1f, 1f), new Color(0.9f, 0.15f, 0.03f, 0.7f) };
    static readonly Color[] SmokeTint = { new Color(0.16f, 0.13f, 0.11f, 0.75f), new Color(0.06f, 0.055f, 0.05f, 0.7f), new Color(0.03f, 0.03f, 0.03f, 0.5f) };

    /// <summary>
    /// The gas light peaks at 3.5 scaled by spread and pulse. A pulse floor of 0.55 keeps it from
    /// falling below 55% of that peak, and after ignition it fades to zero over 1.2 s.
    /// </summary>
    const float GasMinSize = 7f, GasLightIntensity = 3.5f, GasLightHeight = 3f, GasLightRangeFactor = 1.3f, MinGasLightRange = 10f,
        GasLightPulseFloor = 0.55f, GasLightFadeSeconds = 1.2f, GasPulsePeriod = 3.5f,
        FireSoundBasePitch = 0.9f, FireSoundPitchRange = 0.15f;
    /// <summary>
    /// FindTintProperty checks these names in a fixed order: _TintColor first, then _BaseColor,
    /// then _Color.
    /// </summary>
    const string TintColorProperty = "_TintColor", ColorProperty = "_Color", BaseColorProperty = "_BaseColor";
    const float GasMaxSize = 16f;
    const float GasMinLifetime = 14f, GasMaxLifetime = 20f;
    const float GasMinHeight = 0.3f, GasMaxHeight = 7f, GasHeightBias = 1.6f;
    const float GasMinOutwardSpeed = 0.15f, GasMaxOutwardSpeed = 0.8f;
    const float GasLateralDrift = 0.3f, GasMinVerticalDrift = -0.06f, GasMaxVerticalDrift = 0.1f;
    const float GasMinAlpha = 0.55f, GasMaxAlpha = 0.85f;
    const float GasSpin = 0.25f, GasTurbulence = 0.45f, GasTurbulenceFrequency = 0.06f, GasTurbulenceScroll = 0.15f, GasBuoyancy = 0.01f;
    /// <summary>
    /// Size-over-lifetime points: relative size at birth, the lifetime fraction where size peaks at
    /// 1, and relative size at death.
    /// </summary>
    const float GasSizeStart = 0.45f, GasSizePeakAt = 0.55f, GasSizeEnd = 1.1f, GasFadeIn = 0.15f;
    const float GasMaxScreenSize = 0.8f;
    /// <summary>
    /// Upper bound on live fog particles for the gas layer.
    /// </summary>
    const int GasMaxParticles = 12000;
    const float GasGlowChance = 0.15f, GasGlowMinSize = 4f, GasGlowMaxSize = 9f, GasGlowMinLifetime = 3f, GasGlowMaxLifetime = 5f;
    const float GasGlowMinHeight = 0.5f, GasGlowMaxHeight = 2.5f, GasGlowMinRise = 0.05f, GasGlowMaxRise = 0.3f;
    const float GasGlowMinAlpha = 0.05f, GasGlowMaxAlpha = 0.11f, GasGlowPulseFloor = 0.45f, GasGlowSpin = 0.3f;
    const float GasGlowTurbulence = 0.4f, GasGlowTurbulenceFrequency = 0.1f;
    const float GasGlowSizeStart = 0.6f, GasGlowSizePeakAt = 0.5f, GasGlowSizeEnd = 0.8f, GasGlowFadeIn = 0.3f;
    const int GasGlowMaxParticles = 800;
    const float GasMoteChance = 0.45f, GasMoteMinSize = 0.06f, GasMoteMaxSize = 0.18f, GasMoteMinLifetime = 4f, GasMoteMaxLifetime = 7f;
    const float GasMoteScatter = 3f, GasMoteMinHeight = 0.3f, GasMoteMaxHeight = 3f, GasMoteMinRise = 0.2f, GasMoteMaxRise = 0.8f;
    const float GasMoteLateralDrift = 0.3f, GasMoteTurbulence = 0.6f, GasMoteTurbulenceFrequency = 0.4f, GasMoteBuoyancy = 0.05f;
    const float GasMoteFadeIn = 0.15f, GasMoteMaxScreenSize = 0.015f;
    const int GasMoteMaxParticles = 1500;
    const float FrontThickness = 2f;
    const float FrontMinSize = 3f, FrontMaxSize = 7f, FrontMinLifetime = 0.5f, FrontMaxLifetime = 1f, FrontMinHeight = 0.3f, FrontMaxHeight = 2.5f;
    const float FrontMinOutwardSpeed = 3f, FrontMaxOutwardSpeed = 7f, FrontMinRise = 1.5f, FrontMaxRise = 4f, FrontMinAlpha = 0.6f, FrontMaxAlpha = 0.9f;
    const float FrontTongueChance = 0.6f, FrontTongueMinSize = 2f, FrontTongueMaxSize = 4f, FrontTongueMinRise = 6f, FrontTongueMaxRise = 10f;
    const float FrontSpin = 1.5f, FrontTurbulence = 1.2f, FrontTurbulenceFrequency = 0.3f;
    const float FrontSizeStart = 0.5f, FrontSizePeakAt = 0.3f, FrontSizeEnd = 1.2f, FrontFadeIn = 0.05f, FrontMaxScreenSize = 1f;
    const int FrontMaxParticles = 2500;
    const float FlashHeight = 5f, FlashSizeFactor = 0.6f;
    const float FlameMinSize = 3f, FlameMaxSize = 7.5f, FlameMinLifetime = 0.9f, FlameMaxLifetime = 1.7f;
    const float FlameMaxStartHeight = 1.2f, FlameLateralDrift = 0.8f, FlameMinRise = 3f, FlameMaxRise = 7.5f;
    const float FlameMinAlpha = 0.75f, FlameMaxAlpha = 1f, FlameStrengthSizeFloor = 0.6f;
    const float FlameSpin = 1.2f, FlameTurbulence = 3.2f, FlameTurbulenceFrequency = 0.5f, FlameTurbulenceScroll = 1.6f, FlameBuoyancy = 4.5f;
    const float FlameSizeStart = 0.5f, FlameSizePeakAt = 0.35f, FlameSizeEnd = 0.3f, FlameFadeIn = 0.06f, FlameMaxScreenSize = 0.5f;
    const int FlameMaxParticles = 10000;
    /// <summary>
    /// Each flame body emitted by SpawnFlames is joined by this many tongues at the same ground
    /// point.
    /// </summary>
    const int TonguesPerFlame = 3;
    const float TongueScatter = 1.4f, TongueMaxStartHeight = 0.8f, TongueLateralDrift = 0.6f;
    const float TongueMinRise = 5f, TongueMaxRise = 12f, TongueMinLifetime = 0.4f, TongueMaxLifetime = 0.85f;
    /// <summary>
    /// The tongue x axis is scaled to 45% of the height, so tongues are narrow and tall. The base
    /// lift raises a tongue's centre by 40% of its size; a size-3 tongue starts 1.2 m up.
    /// </summary>
    const float TongueMinSize = 1.2f, TongueMaxSize = 3.2f, TongueWidthToHeight = 0.45f, TongueBaseLift = 0.4f, TongueMaxTiltRadians = 0.2f;
    const float TongueMinAlpha = 0.7f, TongueMaxAlpha = 1f;
    const float TongueTurbulence = 2.4f, TongueTurbulenceFrequency = 1.1f, TongueTurbulenceScroll = 2.2f, TongueBuoyancy = 5f;
    const float TongueSizeStart = 0.6f, TongueSizePeakAt = 0.25f, TongueSizeEnd = 0.2f, TongueFadeIn = 0.08f, TongueMaxScreenSize = 0.3f;
    const int TongueMaxParticles = 7000;
    const float EmberChance = 0.35f, EmberMinSize = 0.08f, EmberMaxSize = 0.25f, EmberMinLifetime = 3f, EmberMaxLifetime = 5f;
    const float EmberMinStartHeight = 0.5f, EmberMaxStartHeight = 2f, EmberLateralSpeed = 3f, EmberMinRise = 3f, EmberMaxRise = 9f;
    const float EmberTurbulence = 2.5f, EmberTurbulenceFrequency = 0.5f, EmberTurbulenceScroll = 0.8f, EmberBuoyancy = 0.8f;
    const float EmberLengthScale = 1f, EmberVelocityScale = 0.04f, EmberFadeIn = 0.02f, EmberMaxScreenSize = 0.02f;
    const int EmberMaxParticles = 2500;
    const float SmokeChance = 0.6f, SmokeMinSize = 7f, SmokeMaxSize = 15f, SmokeMinLifetime = 5f, SmokeMaxLifetime = 8f;
    const float SmokeMinStartHeight = 2f, SmokeMaxStartHeight = 4f, SmokeLateralDrift = 1.2f, SmokeMinRise = 2f, SmokeMaxRise = 6f;
    const float SmokeMinShade = 0.7f, SmokeMaxShade = 1f, SmokeSpin = 0.4f, SmokeTurbulence = 1.4f, SmokeTurbulenceFrequency = 0.12f;
    const float SmokeTurbulenceScroll = 0.4f, SmokeBuoyancy = 0.6f;
    const float SmokeSizeStart = 0.35f, SmokeSizePeakAt = 0.6f, SmokeSizeEnd = 1.3f, SmokeFadeIn = 0.1f, SmokeMaxScreenSize = 0.8f;
    const int SmokeMaxParticles = 5000;
    const float GroundGlowMinSize = 8f, GroundGlowMaxSize = 18f, GroundGlowMinLifetime = 2.5f, GroundGlowMaxLifetime = 4f;
    const float GroundGlowMinHeight = 0.3f, GroundGlowMaxHeight = 1f, GroundGlowMinAlpha = 0.12f, GroundGlowMaxAlpha = 0.22f;
    const float GroundGlowSpin = 0.2f, GroundGlowSizeStart = 0.75f, GroundGlowSizePeakAt = 0.5f, GroundGlowSizeEnd = 1f;
    const float GroundGlowFadeIn = 0.3f, GroundGlowMaxScreenSize = 2f;
    const int GroundGlowMaxParticles = 600;
    /// <summary>
    /// Higher orders draw over lower ones, so smoke and fog sit at the bottom, glows over them,
    /// then flames, then tongues, with the ignition front on top.
    /// </summary>
    const int SmokeSortingOrder = 0, GlowSortingOrder = 1, FlameSortingOrder = 2, TongueSortingOrder = 3, FrontSortingOrder = 4;
    /// <summary>
    /// ShinFlashSeconds is both the flash particle's lifetime and the time the flash light takes to
    /// fade. IgniteSpreadSeconds governs how the fire radius grows and how long the front runs.
    /// LingerSeconds is the wait after the fire ends before Finished turns true.
    /// </summary>
    const float ShinFlashSeconds = 1.4f, FlashLightIntensity = 90f, FireLightIntensity = 6f,
        IgniteSpreadSeconds = 3f, FireFadeInSeconds = 1.5f, FireFadeOutSeconds = 5f,
        LingerSeconds = 9f,
        NearLightIntensity = 7f, NearLightRange = 28f, LightHeight = 10f,
        FireLightRangeFactor = 1.5f, LightFlickerBase = 0.8f, LightFlickerRange = 0.4f,
        FireFlickerSpeed = 9f, FireFlickerSeed = 5.1f, NearFlickerSpeed = 11f, NearFlickerSeed = 8.2f,
        NearLightSmoothing = 0.15f, NearLightHeadOffset = 2f,
        GasBurnOffSeconds = 4.5f, DamageTickSeconds = 0.5f, FireHeightLimit = 40f,
        PlayerSafeDistance = 0.6f;
    /// <summary>
    /// Caps how many colliders one damage tick processes.
    /// </summary>
    const int MaxDamageColliders = 800;

    /// <summary>
    /// Age counts seconds since construction and is the clock every phase check below compares
    /// against.
    /// </summary>
    public float Age => age;
    public float IgniteSeconds => igniteSeconds;
    /// <summary>
    /// For example, with ignition at 10 and a fire time of 20, Burning covers ages 10 to 30, and
    /// Finished turns true once the age passes 39.
    /// </summary>
    public bool Finished => age > igniteSeconds + fireSeconds + LingerSeconds;
    public bool Burning => age >= igniteSeconds && age < igniteSeconds + fireSeconds;

    /// <summary>
    /// Parent of every layer and light; destroying it in Dispose removes all of them together.
    /// </summary>
    readonly GameObject root;
    /// <summary>
    /// A per-instance copy of the shared smoke-puff material, so fading its tint during burn-off
    /// changes only this fog.
    /// </summary>
    readonly Material gasMaterial;
    /// <summary>
    /// Stays null when the shader has none of the three tint names; burn-off is then skipped
    /// entirely.
    /// </summary>
    readonly string gasTintProperty;
    /// <summary>
    /// The copied material's tint at construction, kept as the reference that burn-off scales and
    /// warms.
    /// </summary>
    readonly Color gasBaseTint;
    readonly ParticleSystem gasParticles, gasGlowParticles, gasMoteParticles, frontParticles,
        flameParticles, tongueParticles, emberParticles, smokeParticles, groundGlowParticles;
    readonly Light gasLight, fireLight, nearLight;
    readonly Vector3 origin;
    readonly float radius, spreadSeconds, igniteSeconds, fireSeconds;
    readonly bool isOwner;
    /// <summary>
    /// Null until Flash starts the sound, and null again after StopFireSound.
    /// </summary>
    LoopingSound fireSound;
    float age;
    /// <summary>
    /// Fractional spawn counts carried between frames, one per spawner, so that low per-frame rates
    /// still emit over time.
    /// </summary>
    float gasCarry, frontCarry, flameCarry, groundGlowCarry;
    /// <summary>
    /// Counts down to the next owner damage tick. It starts at 0, so the first fire frame deals a
    /// tick at once.
    /// </summary>
    float damageTimer;
    /// <summary>
    /// Guards Flash so that the flash, ignition sound and fire loop happen only once.
    /// </summary>
    bool flashed;

    /// <summary>
    /// Inputs are clamped: radius to at least 5, spread to at least 0.5 s, fire to at least 1 s,
    /// and ignition to no earlier than the spread time. Ignition 2 with spread 4 therefore becomes
    /// 4, so the fog finishes widening before it lights.
    /// </summary>
    public ShinSequence(Vector3 origin, float radius, float spreadSeconds, float igniteSeconds, float fireSeconds, bool isOwner)
    {
        Trace.Event("Shin sequence building");
        this.origin = origin;
        this.radius = Mathf.Max(5f, radius);
        this.spreadSeconds = Mathf.Max(0.5f, spreadSeconds);
        this.igniteSeconds = Mathf.Max(this.spreadSeconds, igniteSeconds);
        this.fireSeconds = Mathf.Max(1f, fireSeconds);
        this.isOwner = isOwner;
        root = new GameObject("ShinSequence");

        // Copies the shared material with the Material copy constructor, so the gas layer's later
        // tint changes stay local.
        gasMaterial = new Material(ParticleFx.SmokePuffMaterial);
        gasTintProperty = FindTintProperty(gasMaterial);
        // The white fallback only fills the field, since a null property makes UpdateGasBurnOff
        // return early.
        gasBaseTint = gasTintProperty != null ? gasMaterial.GetColor(gasTintProperty) : Color.white;
        gasParticles = CreateLayer("Gas", gasMaterial, new SystemSpec { MinSize = GasMinSize, MaxSize = GasMaxSize, Lifetime = GasMaxLifetime, MaxScreenSize = GasMaxScreenSize, MaxParticles = GasMaxParticles }, NeutralTint, GasFadeIn, SmokeSortingOrder);
        ParticleFx.AddSpin(gasParticles, GasSpin);
        ParticleFx.AddTurbulence(gasParticles, GasTurbulence, GasTurbulenceFrequency, GasTurbulenceScroll);
        ParticleFx.SetBuoyancy(gasParticles, GasBuoyancy);
        ParticleFx.SetSizeCurve(gasParticles, GasSizeStart, GasSizePeakAt, GasSizeEnd);
        // Only the fog and smoke layers sort by distance; the other layers keep the renderer's
        // default sorting.
        SortByDistance(gasParticles);

        gasGlowParticles = CreateLayer("GasGlow", ParticleFx.FirePuffMaterial, new SystemSpec { MinSize = GasGlowMinSize, MaxSize = GasGlowMaxSize, Lifetime = GasGlowMaxLifetime, MaxScreenSize = GasMaxScreenSize, MaxParticles = GasGlowMaxParticles }, NeutralTint, GasGlowFadeIn, GlowSortingOrder);
        ParticleFx.AddSpin(gasGlowParticles, GasGlowSpin);
        ParticleFx.AddTurbulence(gasGlowParticles, GasGlowTurbulence, GasGlowTurbulenceFrequency, 0.6f);
        ParticleFx.SetSizeCurve(gasGlowParticles, GasGlowSizeStart, GasGlowSizePeakAt, GasGlowSizeEnd);

        gasMoteParticles = CreateLayer("GasMotes", Visuals.GlowMaterial, new SystemSpec { MinSize = GasMoteMinSize, MaxSize = GasMoteMaxSize, Lifetime = GasMoteMaxLifetime, MaxScreenSize = GasMoteMaxScreenSize, MaxParticles = GasMoteMaxParticles }, NeutralTint, GasMoteFadeIn, TongueSortingOrder);
        ParticleFx.AddTurbulence(gasMoteParticles, GasMoteTurbulence, GasMoteTurbulenceFrequency, 0.6f);
        ParticleFx.SetBuoyancy(gasMoteParticles, GasMoteBuoyancy);

        frontParticles = CreateLayer("IgnitionFront", ParticleFx.HotFirePuffMaterial, new SystemSpec { MinSize = FrontMinSize, MaxSize = FrontMaxSize, Lifetime = FrontMaxLifetime, MaxScreenSize = FrontMaxScreenSize, MaxParticles = FrontMaxParticles }, FrontTint, FrontFadeIn, FrontSortingOrder);
        ParticleFx.AddSpin(frontParticles, FrontSpin);
        ParticleFx.AddTurbulence(frontParticles, FrontTurbulence, FrontTurbulenceFrequency, 0.6f);
        ParticleFx.SetSizeCurve(frontParticles, FrontSizeStart, FrontSizePeakAt, FrontSizeEnd);

        flameParticles = CreateLayer("FlameBodies", ParticleFx.HotFirePuffMaterial, new SystemSpec { MinSize = FlameMinSize, MaxSize = FlameMaxSize, Lifetime = FlameMaxLifetime, MaxScreenSize = FlameMaxScreenSize, MaxParticles = FlameMaxParticles }, FlameTint, FlameFadeIn, FlameSortingOrder);
        ParticleFx.AddSpin(flameParticles, FlameSpin);
        ParticleFx.AddTurbulence(flameParticles, FlameTurbulence, FlameTurbulenceFrequency, FlameTurbulenceScroll);
        ParticleFx.SetBuoyancy(flameParticles, FlameBuoyancy);
        ParticleFx.SetSizeCurve(flameParticles, FlameSizeStart, FlameSizePeakAt, FlameSizeEnd);

        tongueParticles = CreateLayer("FlameTongues", ParticleFx.HotFlameMaterial, new SystemSpec { MinSize = TongueMinSize, MaxSize = TongueMaxSize, Lifetime = TongueMaxLifetime, MaxScreenSize = TongueMaxScreenSize, MaxParticles = TongueMaxParticles }, TongueTint, TongueFadeIn, TongueSortingOrder);
        ParticleFx.AddTurbulence(tongueParticles, TongueTurbulence, TongueTurbulenceFrequency, TongueTurbulenceScroll);
        ParticleFx.SetBuoyancy(tongueParticles, TongueBuoyancy);
        // Tongues get a tilt and a per-axis stretched size curve instead of the spin and uniform
        // size curve the puff layers use.
        ConfigureTongueShape(tongueParticles);

        emberParticles = CreateLayer("Embers", Visuals.GlowMaterial, new SystemSpec { MinSize = EmberMinSize, MaxSize = EmberMaxSize, Lifetime = EmberMaxLifetime, MaxScreenSize = EmberMaxScreenSize, MaxParticles = EmberMaxParticles }, EmberTint, EmberFadeIn, TongueSortingOrder);
        ParticleFx.AddTurbulence(emberParticles, EmberTurbulence, EmberTurbulenceFrequency, EmberTurbulenceScroll);
        ParticleFx.SetBuoyancy(emberParticles, EmberBuoyancy);
        ParticleFx.SetStretched(emberParticles, EmberLengthScale, EmberVelocityScale);

        smokeParticles = CreateLayer("FireSmoke", ParticleFx.SmokePuffMaterial, new SystemSpec { MinSize = SmokeMinSize, MaxSize = SmokeMaxSize, Lifetime = SmokeMaxLifetime, MaxScreenSize = SmokeMaxScreenSize, MaxParticles = SmokeMaxParticles }, SmokeTint, SmokeFadeIn, SmokeSortingOrder);
        ParticleFx.AddSpin(smokeParticles, SmokeSpin);
        ParticleFx.AddTurbulence(smokeParticles, SmokeTurbulence, SmokeTurbulenceFrequency, SmokeTurbulenceScroll);
        ParticleFx.SetBuoyancy(smokeParticles, SmokeBuoyancy);
        ParticleFx.SetSizeCurve(smokeParticles, SmokeSizeStart, SmokeSizePeakAt, SmokeSizeEnd);
        SortByDistance(smokeParticles);

        groundGlowParticles = CreateLayer("GroundGlow", ParticleFx.FirePuffMaterial, new SystemSpec { MinSize = GroundGlowMinSize, MaxSize = GroundGlowMaxSize, Lifetime = GroundGlowMaxLifetime, MaxScreenSize = GroundGlowMaxScreenSize, MaxParticles = GroundGlowMaxParticles }, NeutralTint, GroundGlowFadeIn, GlowSortingOrder);
        ParticleFx.AddSpin(groundGlowParticles, GroundGlowSpin);
        ParticleFx.SetSizeCurve(groundGlowParticles, GroundGlowSizeStart, GroundGlowSizePeakAt, GroundGlowSizeEnd);
        // Lie flat along the floor rather than facing the camera.
        groundGlowParticles.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;

        // Starts at the minimum range; UpdateGasLight resizes it to follow the fog each frame.
        gasLight = Visuals.CreateLight(root.transform, "ShinGasLight", MinGasLightRange);
        gasLight.color = GasLightColor;
        gasLight.transform.position = origin + Vector3.up * GasLightHeight;
        // The fire light's range is fixed at 1.5 × the clamped radius. Its intensity is forced to
        // zero on every gas-phase frame and driven by UpdateFire after ignition.
        fireLight = Visuals.CreateLight(root.transform, "ShinFireLight", this.radius * FireLightRangeFactor);
        fireLight.color = FireLightColor;
        fireLight.transform.position = origin + Vector3.up * LightHeight;
        // Follows the head; UpdateNearLight moves it and sets its intensity each frame.
        nearLight = Visuals.CreateLight(root.transform, "ShinNearLight", NearLightRange);
        nearLight.color = NearLightColor;
    }

    /// <summary>
    /// The head may be null; that turns off the near light's movement, the local player damage and
    /// the whole owner damage path.
    /// </summary>
    public void Update(Transform head, float deltaTime)
    {
        // After Dispose destroys the root, Unity's overloaded null check makes root compare equal
        // to null, so later calls do nothing.
        if (root == null) return;
        age += deltaTime;
        // Fraction of the full radius reached, eased by Visuals.EaseOut over spreadSeconds.
        float spread = Visuals.EaseOut(age / spreadSeconds);
        float currentRadius = radius * spread;

        if (age < igniteSeconds)
        {
            // For a radius of 30, π·900·0.045 ≈ 127 puffs per second at density 1. At 60 fps that
            // is about 2.1 wanted per frame, which is handed to SpawnGas.
            float gasRate = Mathf.Clamp(Mathf.PI * currentRadius * currentRadius * GasAreaFactor, MinGasRate, MaxGasRate) * BreathSettings.ShinParticleDensity.Value;
            SpawnGas(Mathf.Max(MinSpawnRadius, currentRadius), gasRate * deltaTime);
            // Keeps the fire light dark for the whole gas phase.
            fireLight.intensity = 0f;
        }
        else
        {
            // Runs on the first frame at or past ignition, even if a long frame skipped past the
            // exact moment.
            if (!flashed) Flash();
            UpdateFire(head, deltaTime);
        }

        // Both lights update in every phase: the gas light fades after ignition, and the near
        // light only brightens while Burning.
        UpdateGasLight(currentRadius, spread, deltaTime);
        UpdateNearLight(head);
    }

    /// <summary>
    /// Stops the sound first, then destroys the material and root. StopFireSound clears the field
    /// and Unity's null check fails on destroyed objects, so a second call finds nothing left to
    /// act on.
    /// </summary>
    public void Dispose()
    {
        StopFireSound();
        if (gasMaterial != null) Object.Destroy(gasMaterial);
        if (root != null) Object.Destroy(root);
    }

    /// <summary>
    /// Parents the new system under root, sets its draw order and starts it playing. Particles
    /// still come only from the explicit Emit calls below.
    /// </summary>
    ParticleSystem CreateLayer(string name, Material material, SystemSpec spec, Color[] tint, float fadeIn, int sortingOrder)
    {
        ParticleSystem system = VisualsPlus.Create(root.transform, name, material, spec, tint, fadeIn);
        ParticleFx.SetSortingOrder(system, sortingOrder);
        Visuals.SetPlaying(system, true);
        return system;
    }

    // The fog stays up for a while, so it needs to know which parts are near you.
    static void SortByDistance(ParticleSystem system) =>
        system.GetComponent<ParticleSystemRenderer>().sortMode = ParticleSystemSortMode.Distance;

    // Different particle shaders expose their tint under different property names.
    static string FindTintProperty(Material material)
    {
        if (material.HasProperty(TintColorProperty)) return TintColorProperty;
        if (material.HasProperty(BaseColorProperty)) return BaseColorProperty;
        if (material.HasProperty(ColorProperty)) return ColorProperty;
        return null;
    }

    /// <summary>
    /// Adds the wanted amount, returns its whole part and keeps the fraction. A carry of 0.4 plus
    /// 2.12 wanted gives 2.52, so 2 spawns are returned and 0.52 is kept. A count of 70 with a
    /// budget of 56 returns 56 and loses the other 14.
    /// </summary>
    static int TakeSpawns(ref float carry, float wanted, int budget)
    {
        carry += wanted;
        int count = Mathf.FloorToInt(carry);
        carry -= count;
        return Mathf.Min(budget, count);
    }

    /// <summary>
    /// Emits one fog puff per counted spawn at a snapped ground point. Each puff drifts slowly
    /// outward from the origin with small random drift, and may add a glow or a mote beside it.
    /// </summary>
    void SpawnGas(float currentRadius, float wanted)
    {
        int count = TakeSpawns(ref gasCarry, wanted, MaxSpawnsPerFrame);
        // Sampled once per frame, so every glow emitted in this frame shares the same pulse.
        float pulse = GasPulse();
        for (int i = 0; i < count; i++)
        {
            Vector3 ground = RandomGroundPoint(currentRadius);
            Vector3 outward = HorizontalDirectionFromOrigin(ground);
            // Raising the random value to the power 1.6 biases heights low. A value of 0.5 becomes
            // about 0.33, giving a height of 0.3 + 6.7·0.33 ≈ 2.5 m.
            float height = Mathf.Lerp(GasMinHeight, GasMaxHeight, Mathf.Pow(Random.value, GasHeightBias));
            Vector3 velocity = outward * Random.Range(GasMinOutwardSpeed, GasMaxOutwardSpeed) + new Vector3(Random.Range(-GasLateralDrift, GasLateralDrift), Random.Range(GasMinVerticalDrift, GasMaxVerticalDrift), Random.Range(-GasLateralDrift, GasLateralDrift));
            Color tint = Color.Lerp(GasColorLight, GasColorDark, Random.value);
            tint.a = Random.Range(GasMinAlpha, GasMaxAlpha);
            EmitOne(gasParticles, ground + Vector3.up * height, velocity, Random.Range(GasMinLifetime, GasMaxLifetime), Random.Range(GasMinSize, GasMaxSize), tint);

            // The glow and mote rolls are independent, so one puff can bring both, one of them, or
            // neither.
            if (Random.value < GasGlowChance) EmitGasGlow(ground, pulse);
            if (Random.value < GasMoteChance) EmitGasMote(ground);
        }
    }

    // A soft violet flicker hovering in the air around the edge of the fog — the glow the
    // fog gives off while it waits.
    void EmitGasGlow(Vector3 ground, float pulse)
    {
        Color tint = GasGlowColor;
        // At the pulse trough the alpha drops to 45% of its rolled value, and at the crest it
        // keeps the full value.
        tint.a = Random.Range(GasGlowMinAlpha, GasGlowMaxAlpha) * Mathf.Lerp(GasGlowPulseFloor, 1f, pulse);
        Vector3 position = ground + Vector3.up * Random.Range(GasGlowMinHeight, GasGlowMaxHeight);
        Vector3 velocity = Vector3.up * Random.Range(GasGlowMinRise, GasGlowMaxRise);
        EmitOne(gasGlowParticles, position, velocity, Random.Range(GasGlowMinLifetime, GasGlowMaxLifetime), Random.Range(GasGlowMinSize, GasGlowMaxSize), tint);
    }

    // Tiny motes of light drifting up through the fog.
    void EmitGasMote(Vector3 ground)
    {
        // Motes scatter up to 3 m sideways from the fog puff's ground point and are not snapped to
        // the ground themselves.
        Vector3 position = ground + new Vector3(Random.Range(-GasMoteScatter, GasMoteScatter), Random.Range(GasMoteMinHeight, GasMoteMaxHeight), Random.Range(-GasMoteScatter, GasMoteScatter));
        Vector3 velocity = new Vector3(Random.Range(-GasMoteLateralDrift, GasMoteLateralDrift), Random.Range(GasMoteMinRise, GasMoteMaxRise), Random.Range(-GasMoteLateralDrift, GasMoteLateralDrift));
        EmitOne(gasMoteParticles, position, velocity, Random.Range(GasMoteMinLifetime, GasMoteMaxLifetime), Random.Range(GasMoteMinSize, GasMoteMaxSize), GasMoteColor);
    }

    // A slow, steady pulse for as long as the fog is holding.
    float GasPulse() => 0.5f + 0.5f * Mathf.Sin(age * FullCircleRadians / GasPulsePeriod);

    /// <summary>
    /// Before ignition the range follows the fog: a radius of 5 gives 6.5, which is raised to the
    /// 10 floor. Afterwards the intensity falls by about 2.9 per second, so a full 3.5 reaches zero
    /// in 1.2 s.
    /// </summary>
    void UpdateGasLight(float gasRadius, float spread, float deltaTime)
    {
        if (age < igniteSeconds)
        {
            gasLight.range = Mathf.Max(MinGasLightRange, gasRadius * GasLightRangeFactor);
            gasLight.intensity = GasLightIntensity * spread * Mathf.Lerp(GasLightPulseFloor, 1f, GasPulse());
        }
        else
        {
            gasLight.intensity = Mathf.MoveTowards(gasLight.intensity, 0f, GasLightIntensity / GasLightFadeSeconds * deltaTime);
        }
    }

    /// <summary>
    /// Changes the tint of the cloned material itself, so every live fog particle fades together
    /// over the first 4.5 s of fire.
    /// </summary>
    void UpdateGasBurnOff(float fireAge)
    {
        if (gasTintProperty == null || fireAge > GasBurnOffSeconds) return;
        float t = Mathf.Clamp01(fireAge / GasBurnOffSeconds);
        float burnOff = 1f - Mathf.SmoothStep(0f, 1f, t);
        // Half a sine wave, so warmth peaks mid-way. At fireAge 2.25, t is 0.5: the tint is fully
        // warm while the alpha is smoothstepped to half.
        float flareCurve = Mathf.Sin(t * Mathf.PI);
        Color warmGas = new Color(gasBaseTint.r * GasBurnWarmTint.r, gasBaseTint.g * GasBurnWarmTint.g, gasBaseTint.b * GasBurnWarmTint.b, gasBaseTint.a);
        Color tint = Color.Lerp(gasBaseTint, warmGas, flareCurve);
        tint.a = gasBaseTint.a * burnOff;
        gasMaterial.SetColor(gasTintProperty, tint);
    }

    /// <summary>
    /// Emits one large front particle, sized at 60% of the radius and hanging 5 m above the origin,
    /// and plays the ignition sound. The fire loop starts at level 0 so that UpdateFireSound can
    /// bring it in with the strength envelope.
    /// </summary>
    void Flash()
    {
        flashed = true;
        EmitOne(frontParticles, origin + Vector3.up * FlashHeight, Vector3.zero, ShinFlashSeconds, radius * FlashSizeFactor, FlashColor);
        BreathAudio.PlayIgnition(origin, radius, BreathSettings.SoundVolume.Value);
        fireSound = BreathAudio.StartFire(root.transform, origin, radius);
        fireSound.SetLevel(0f);
    }

    /// <summary>
    /// Strength is the smaller of a 1.5 s fade-in and a 5 s fade-out toward the end of the fire.
    /// With a fire time of 20, fireAge 0.75 gives 0.5 and fireAge 17.5 also gives 0.5. The light
    /// adds a 90-intensity flash that fades over 1.4 s on top of the flickering fire light.
    /// </summary>
    void UpdateFire(Transform head, float deltaTime)
    {
        float fireAge = age - igniteSeconds;
        float fadeIn = Mathf.Clamp01(fireAge / FireFadeInSeconds);
        float fadeOut = Mathf.Clamp01((fireSeconds - fireAge) / FireFadeOutSeconds);
        float strength = Mathf.Min(fadeIn, fadeOut);
        // A hard cut once the fire's time is up.
        if (fireAge > fireSeconds) strength = 0f;
        // Fire radius eases out from the origin over the first 3 s of fire, independently of the
        // gas spread.
        float fireRadius = radius * Visuals.EaseOut(fireAge / IgniteSpreadSeconds);

        // Perlin noise in roughly 0 to 1 yields a multiplier of about 0.8 to 1.2; it is shared
        // with the ground glow alpha.
        float flicker = LightFlickerBase + LightFlickerRange * Mathf.PerlinNoise(Time.time * FireFlickerSpeed, FireFlickerSeed);
        float flashFade = Mathf.Clamp01(1f - fireAge / ShinFlashSeconds);
        fireLight.intensity = FireLightIntensity * strength * flicker + FlashLightIntensity * flashFade;

        UpdateGasBurnOff(fireAge);
        UpdateFireSound(fireAge, strength);

        float effectDensity = BreathSettings.ShinParticleDensity.Value;
        // The front ring only runs during the first 3 s, tracking the growing fire radius.
        if (fireAge < IgniteSpreadSeconds) SpawnIgnitionFront(Mathf.Max(MinSpawnRadius, fireRadius), effectDensity, deltaTime);

        if (strength > StrengthEpsilon && fireAge < fireSeconds)
        {
            float flameRadius = Mathf.Max(MinSpawnRadius, fireRadius);
            // The area uses the unfloored radius, but the spawn disc uses the floored one. A fire
            // radius of 10 gives an area of about 314, so 314·0.12 ≈ 38 flames per second, raised
            // to the 200 floor.
            float area = Mathf.PI * fireRadius * fireRadius;
            float flameRate = Mathf.Clamp(area * FlameAreaFactor, MinFlameRate, MaxFlameRate) * effectDensity * strength;
            SpawnFlames(flameRadius, flameRate * deltaTime, strength);
            float glowRate = Mathf.Clamp(area * GroundGlowAreaFactor, MinGroundGlowRate, MaxGroundGlowRate) * effectDensity * strength;
            SpawnGroundGlow(flameRadius, glowRate * deltaTime, flicker);
        }

        // Damage stops at the end of the fire time, before the smoulder and linger.
        if (fireAge < fireSeconds) ApplyFireDamage(head, fireRadius, deltaTime);
    }

    /// <summary>
    /// Follows strength for volume and pitch, rising from 0.9 to 1.05, and stops the loop for good
    /// once the fire time is over.
    /// </summary>
    void UpdateFireSound(float fireAge, float strength)
    {
        if (fireSound == null) return;
        if (fireAge >= fireSeconds)
        {
            StopFireSound();
            return;
        }
        fireSound.SetLevel(strength);
        fireSound.SetPitch(FireSoundBasePitch + FireSoundPitchRange * strength);
    }

    void StopFireSound()
    {
        if (fireSound == null) return;
        fireSound.Stop();
        fireSound = null;
    }

    // The wall of flame punching out as the gas touches off — bright puffs thrown outward and
    // up, with tongues among them.
    void SpawnIgnitionFront(float ringRadius, float density, float deltaTime)
    {
        // The rate follows the ring's circumference. A ring of 10 gives 2π·10·1.2 ≈ 75, which is
        // raised to the 80 floor.
        float ignitionRate = Mathf.Clamp(FullCircleRadians * ringRadius * FrontPuffsPerMeter, MinFrontRate, MaxFrontRate) * density;
        int count = TakeSpawns(ref frontCarry, ignitionRate * deltaTime, MaxSpawnsPerFrame);
        for (int i = 0; i < count; i++)
        {
            float angle = Random.value * FullCircleRadians;
            // Jitters each puff up to 1 m either side of the ring, and never inside the origin.
            float distance = Mathf.Max(0f, ringRadius + Random.Range(-FrontThickness, FrontThickness) * 0.5f);
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 ground = SnapToGround(origin + direction * distance);
            Color tint = FrontColor;
            tint.a = Random.Range(FrontMinAlpha, FrontMaxAlpha);
            Vector3 velocity = direction * Random.Range(FrontMinOutwardSpeed, FrontMaxOutwardSpeed) + Vector3.up * Random.Range(FrontMinRise, FrontMaxRise);
            EmitOne(frontParticles, ground + Vector3.up * Random.Range(FrontMinHeight, FrontMaxHeight), velocity, Random.Range(FrontMinLifetime, FrontMaxLifetime), Random.Range(FrontMinSize, FrontMaxSize), tint);
            // EmitTongue takes the rise speed first and the size second, so the front's tongues
            // rise at 6 to 10 and are 2 to 4 in size.
            if (Random.value < FrontTongueChance) EmitTongue(ground, Random.Range(FrontTongueMinRise, FrontTongueMaxRise), Random.Range(FrontTongueMinSize, FrontTongueMaxSize));
        }
    }

    /// <summary>
    /// Each counted spawn gives one body, three tongues, a 60% chance of smoke and a 35% chance of
    /// an ember, all at one ground point. As strength falls, sizes shrink toward 60%.
    /// </summary>
    void SpawnFlames(float currentRadius, float wanted, float strength)
    {
        int count = TakeSpawns(ref flameCarry, wanted, MaxSpawnsPerFrame);
        float sizeScale = Mathf.Lerp(FlameStrengthSizeFloor, 1f, strength);
        for (int i = 0; i < count; i++)
        {
            Vector3 ground = RandomGroundPoint(currentRadius);
            EmitFlameBody(ground, sizeScale);
            for (int t = 0; t < TonguesPerFlame; t++)
                EmitTongue(ground, Random.Range(TongueMinRise, TongueMaxRise), Random.Range(TongueMinSize, TongueMaxSize) * sizeScale);
            if (Random.value < SmokeChance) EmitSmoke(ground, sizeScale);
            if (Random.value < EmberChance) EmitEmber(ground);
        }
    }

    void EmitFlameBody(Vector3 ground, float sizeScale)
    {
        Color tint = Color.Lerp(FlameColorWhite, FlameColorWarm, Random.value);
        tint.a = Random.Range(FlameMinAlpha, FlameMaxAlpha);
        Vector3 velocity = new Vector3(Random.Range(-FlameLateralDrift, FlameLateralDrift), Random.Range(FlameMinRise, FlameMaxRise), Random.Range(-FlameLateralDrift, FlameLateralDrift));
        EmitOne(flameParticles, ground + Vector3.up * Random.Range(0f, FlameMaxStartHeight), velocity, Random.Range(FlameMinLifetime, FlameMaxLifetime), Random.Range(FlameMinSize, FlameMaxSize) * sizeScale, tint);
    }

    /// <summary>
    /// Per-axis sizing multiplies one shared curve by 0.45 on x and by 1 on y and z. The start
    /// rotation tilts each tongue up to 0.2 rad either way.
    /// </summary>
    static void ConfigureTongueShape(ParticleSystem system)
    {
        // A tongue needs a slight lean, not a full spin applied to the whole puff.
        ParticleSystem.MainModule main = system.main;
        main.startRotation = new ParticleSystem.MinMaxCurve(-TongueMaxTiltRadians, TongueMaxTiltRadians);
        AnimationCurve shape = new AnimationCurve();
        shape.AddKey(0f, TongueSizeStart);
        shape.AddKey(TongueSizePeakAt, 1f);
        shape.AddKey(1f, TongueSizeEnd);
        ParticleSystem.SizeOverLifetimeModule sizeModule = system.sizeOverLifetime;
        sizeModule.enabled = true;
        sizeModule.separateAxes = true;
        sizeModule.x = new ParticleSystem.MinMaxCurve(TongueWidthToHeight, shape);
        sizeModule.y = new ParticleSystem.MinMaxCurve(1f, shape);
        sizeModule.z = new ParticleSystem.MinMaxCurve(1f, shape);
    }

    /// <summary>
    /// The height argument is also the particle's start size, and it sets how far the base is
    /// lifted.
    /// </summary>
    void EmitTongue(Vector3 ground, float riseSpeed, float height)
    {
        Vector3 offset = new Vector3(Random.Range(-TongueScatter, TongueScatter), Random.Range(0f, TongueMaxStartHeight), Random.Range(-TongueScatter, TongueScatter));
        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
        {
            position = ground + offset + Vector3.up * (height * TongueBaseLift),
            velocity = new Vector3(Random.Range(-TongueLateralDrift, TongueLateralDrift), riseSpeed, Random.Range(-TongueLateralDrift, TongueLateralDrift)),
            startLifetime = Random.Range(TongueMinLifetime, TongueMaxLifetime),
            startSize = height,
            startColor = new Color(1f, 1f, 1f, Random.Range(TongueMinAlpha, TongueMaxAlpha))
        };
        tongueParticles.Emit(emitParams, 1);
    }

    void EmitSmoke(Vector3 ground, float sizeScale)
    {
        // One shade for all three channels gives a grey multiplier with alpha 1; the layer's
        // colour set supplies the smoke colours.
        float shade = Random.Range(SmokeMinShade, SmokeMaxShade);
        Vector3 velocity = new Vector3(Random.Range(-SmokeLateralDrift, SmokeLateralDrift), Random.Range(SmokeMinRise, SmokeMaxRise), Random.Range(-SmokeLateralDrift, SmokeLateralDrift));
        EmitOne(smokeParticles, ground + Vector3.up * Random.Range(SmokeMinStartHeight, SmokeMaxStartHeight), velocity, Random.Range(SmokeMinLifetime, SmokeMaxLifetime), Random.Range(SmokeMinSize, SmokeMaxSize) * sizeScale, new Color(shade, shade, shade, 1f));
    }

    void EmitEmber(Vector3 ground)
    {
        // White per-particle colour leaves the ember colours to the layer's colour set; embers are
        // stretched along their velocity.
        Vector3 velocity = new Vector3(Random.Range(-EmberLateralSpeed, EmberLateralSpeed), Random.Range(EmberMinRise, EmberMaxRise), Random.Range(-EmberLateralSpeed, EmberLateralSpeed));
        EmitOne(emberParticles, ground + Vector3.up * Random.Range(EmberMinStartHeight, EmberMaxStartHeight), velocity, Random.Range(EmberMinLifetime, EmberMaxLifetime), Random.Range(EmberMinSize, EmberMaxSize), Color.white);
    }

    // A soft orange glow lying low over the burning ground, flickering with the fire light.
    void SpawnGroundGlow(float currentRadius, float wanted, float flicker)
    {
        // At most 4 per frame. Each alpha is scaled by the same flicker that drives the fire light
        // and clamped to 0–1.
        int count = TakeSpawns(ref groundGlowCarry, wanted, MaxGroundGlowSpawnsPerFrame);
        for (int i = 0; i < count; i++)
        {
            Vector3 ground = RandomGroundPoint(currentRadius);
            Color tint = GroundGlowColor;
            tint.a = Mathf.Clamp01(Random.Range(GroundGlowMinAlpha, GroundGlowMaxAlpha) * flicker);
            EmitOne(groundGlowParticles, ground + Vector3.up * Random.Range(GroundGlowMinHeight, GroundGlowMaxHeight), Vector3.zero, Random.Range(GroundGlowMinLifetime, GroundGlowMaxLifetime), Random.Range(GroundGlowMinSize, GroundGlowMaxSize), tint);
        }
    }

    /// <summary>
    /// Brightens only while Burning and while the head is inside the full radius, not the current
    /// fire radius. Each call closes 15% of the gap to the target.
    /// </summary>
    void UpdateNearLight(Transform head)
    {
        float target = head != null && Burning && IsInside(head.position, radius)
            ? NearLightIntensity * (LightFlickerBase + LightFlickerRange * Mathf.PerlinNoise(Time.time * NearFlickerSpeed, NearFlickerSeed))
            : 0f;
        nearLight.intensity = Mathf.Lerp(nearLight.intensity, target, NearLightSmoothing);
        if (head != null) nearLight.transform.position = head.position + Vector3.up * NearLightHeadOffset;
    }

    /// <summary>
    /// Tests a vertical cylinder: a horizontal distance under the zone radius and a height within
    /// 40 of the origin. A point 30 above the origin and 3 out from it counts as inside a zone of
    /// radius 5.
    /// </summary>
    bool IsInside(Vector3 position, float zoneRadius)
    {
        float dx = position.x - origin.x;
        float dz = position.z - origin.z;
        return dx * dx + dz * dz < zoneRadius * zoneRadius
            && position.y < origin.y + FireHeightLimit
            && position.y > origin.y - FireHeightLimit;
    }

    // The fire hurts while it burns.
    void ApplyFireDamage(Transform head, float fireRadius, float deltaTime)
    {
        // An opponent's fire can sear your player body while you are inside it. The owner's own
        // fire hits everything else inside it, sparing the owner's body.
        if (!isOwner && BreathSettings.ShinFireHurtsPlayers.Value
            && head != null
            && IsInside(head.position, fireRadius))
        {
            Combat.DamageLocalPlayer(BreathSettings.ShinFireDamagePerSecond.Value * deltaTime);
        }

        // The owner path needs the head, because the head position is what lets player colliders
        // be skipped.
        if (!isOwner || !BreathSettings.DamageEnabled.Value || head == null) return;
        damageTimer -= deltaTime;
        if (damageTimer > 0f) return;
        damageTimer = DamageTickSeconds;
        // Damage per second turned into a per-tick amount: 10 per second gives 5 every 0.5 s.
        float share = BreathSettings.ShinFireDamagePerSecond.Value * DamageTickSeconds;
        // A sphere query around the origin, unlike the cylinder test used for the local player.
        Il2CppReferenceArray<Collider> colliders = Physics.OverlapSphere(origin, fireRadius);
        if (colliders == null) return;
        int hit = 0;
        foreach (Collider collider in colliders)
        {
            if (collider == null) continue;
            // Counts only non-null colliders, and ends the whole tick after the 800th.
            if (++hit > MaxDamageColliders) return;
            // Skips colliders that Combat.IsPlayerCollider matches against the head position
            // within 0.6.
            if (Combat.IsPlayerCollider(collider, head.position, PlayerSafeDistance)) continue;
            Combat.SendAttack(collider, collider.bounds.center + Vector3.down, Vector3.up, share);
        }
    }

    /// <summary>
    /// If the point sits almost exactly above the origin, a random horizontal direction is returned
    /// instead of normalising a near-zero vector.
    /// </summary>
    Vector3 HorizontalDirectionFromOrigin(Vector3 position)
    {
        Vector3 direction = new Vector3(position.x - origin.x, 0f, position.z - origin.z);
        if (direction.sqrMagnitude > MinDirectionSqrMagnitude) return direction.normalized;
        float angle = Random.value * FullCircleRadians;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
    }

    Vector3 RandomGroundPoint(float zoneRadius)
    {
        float angle = Random.value * FullCircleRadians;
        // The square root spreads points evenly by area. A value of 0.25 lands at half the radius
        // rather than a quarter.
        float distance = Mathf.Sqrt(Random.value) * zoneRadius;
        Vector3 point = new Vector3(origin.x + Mathf.Cos(angle) * distance, origin.y, origin.z + Mathf.Sin(angle) * distance);
        return SnapToGround(point);
    }

    Vector3 SnapToGround(Vector3 point)
    {
        // Hits any layer but ignores triggers; if nothing is hit, the point is kept at the
        // origin's height.
        if (Physics.Raycast(new Vector3(point.x, origin.y + GroundRayHeight, point.z), Vector3.down, out RaycastHit hit, GroundRayDistance, ~0, QueryTriggerInteraction.Ignore))
            return hit.point;
        return new Vector3(point.x, origin.y, point.z);
    }

    /// <summary>
    /// Emits a single particle with its own position, velocity, lifetime, size and colour.
    /// </summary>
    static void EmitOne(ParticleSystem system, Vector3 position, Vector3 velocity, float lifetime, float size, Color color)
    {
        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
        {
            position = position,
            velocity = velocity,
            startLifetime = lifetime,
            startSize = size,
            startColor = color
        };
        system.Emit(emitParams, 1);
    }
}
