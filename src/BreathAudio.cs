using System.Collections.Generic;
using UnityEngine;

namespace AtomicBreathMod;

/// <summary>
/// Runtime-generated audio for the breath: a charging hum, a per-style beam loop, a nuclear
/// detonation with its shockwave, and the fire, black rain, geiger and clash loops it leaves
/// behind. Built-in clips are synthesized once and cached; configured custom sounds replace
/// them where present.
/// </summary>
public class BreathAudio
{
    // ---- built-in clips (rebuilt whenever gain or rate settings change) ----

    internal const int SampleRate = 22050;

    private static AudioClip? chargeClip;
    private static AudioClip? boomClip;
    private static AudioClip? fireClip;
    private static AudioClip? clashClip;
    private static AudioClip? ignitionClip;
    private static AudioClip? shockwaveClip;
    private static AudioClip? rainClip;
    private static AudioClip? geigerClip;

    private const float ChargeClipSeconds = 3f;
    private const float BeamClipSeconds = 2.5f;
    private const float BoomClipSeconds = 12f;
    private const float FireClipSeconds = 4f;
    private const float ClashClipSeconds = 2.5f;
    private const float IgnitionClipSeconds = 3f;
    private const float ShockwaveClipSeconds = 4f;

    // ---- volume / geometry balance ----
    private const float RainVolumeFactor = 0.22f;
    private const float RainClipSeconds = 4f;
    private const float GeigerVolumeFactor = 0.55f;
    private const float GeigerClipSeconds = 3f;
    private const float GeigerClicksPerSecond = 26f;
    private const float GeigerClickHz = 3200f;
    private const float GeigerClickDecay = 0.994f;
    private const float GeigerHissAmount = 0.012f;
    private const float GeigerMinDistance = 1.5f;
    private const float GeigerMaxDistance = 40f;
    private const float ShockwaveMinDistance = 15f;
    private const float ShockwaveMaxDistance = 900f;
    private const float MinPitch = 0.25f;
    private const float MaxPitch = 3f;
    private const float LoopCrossfadeSeconds = 0.08f;

    // ---- spatial settings (world-space one-shots and loops) ----

    private const float BoomMinDistance = 30f;
    private const float BoomMaxDistance = 800f;
    private const float RemoteMinDistance = 6f;
    private const float RemoteMaxDistance = 140f;
    private const float ClashMinDistance = 10f;
    private const float ClashMaxDistance = 200f;
    private const float FireMaxDistanceFactor = 4f;
    private const float TwoPi = (float)(System.Math.PI * 2);

    private readonly AudioSource chargeSource;
    private readonly AudioSource beamSource;

    /// <param name="spatial">
    /// World-space sources for a remote player's beam: the local player's sources stay
    /// fully 2D, while a remote one has to fall off with distance like the beam.
    /// </param>
    public BreathAudio(GameObject parent, bool spatial = false)
    {
        // The charge is a single non-looping ramp, while the beam loops until StopBeam.
        chargeSource = CreateSource(parent, "ChargeAudio", loop: false, spatial);
        beamSource = CreateSource(parent, "BeamAudio", loop: true, spatial);
    }

    /// <summary>
    /// Every play and start entry point checks this first. The 0.001 threshold treats a master
    /// volume at effectively zero as off.
    /// </summary>
    public static bool Audible => BreathSettings.SoundEnabled.Value && BreathSettings.SoundVolume.Value > 0.001f;

    public void PlayCharge(float chargeSeconds, float volume, BeamStyle style)
    {
        if (!Audible)
        {
            return;
        }

        // The lookup order is the style's own sound, then the global charge sound, then the
        // synthesized ramp.
        var styleCharge = BreathSettings.GetStyleChargeSound(style);
        var custom = CustomAudio.Load(styleCharge);
        if (custom == null)
        {
            custom = CustomAudio.Load(BreathSettings.ChargeSoundName.Value);
        }
        // Only the built-in ramp is skipped for a near-zero charge time; a configured custom sound
        // still plays.
        if (custom == null && chargeSeconds <= 0.05f)
        {
            return; // no charge phase configured: stay silent like the vanilla breath
        }

        if (custom == null && chargeClip == null)
        {
            chargeClip = BuildChargeClip();
        }
        // The conditional keeps Unity's overloaded null check, which also treats a destroyed
        // custom clip as null. The ?? operator would bypass that check.
        chargeSource.clip = custom != null ? custom : chargeClip;
        chargeSource.volume = Mathf.Clamp01(volume * BreathSettings.ChargeVolume.Value);
        // custom sounds play at their own pitch; the built-in ramp is stretched to the charge time
        var autoPitch = custom != null ? 1f : ChargeClipSeconds / Mathf.Max(0.05f, chargeSeconds);
        chargeSource.pitch = Mathf.Clamp(autoPitch * BreathSettings.ChargePitch.Value, MinPitch, MaxPitch);
        chargeSource.Play();
    }

    public void StopCharge() => chargeSource.Stop();

    public void StartBeam(float volume, BeamStyle style)
    {
        if (!Audible)
        {
            return;
        }

        var styleBeam = BreathSettings.GetStyleBeamSound(style);
        var custom = CustomAudio.Load(styleBeam);
        if (custom == null)
        {
            custom = CustomAudio.Load(BreathSettings.BeamSoundName.Value);
        }
        beamSource.clip = custom != null ? custom : GetBeamClip(style);
        beamSource.volume = Mathf.Clamp01(volume * BreathSettings.BeamVolume.Value);
        beamSource.pitch = Mathf.Clamp(BreathSettings.BeamPitch.Value * BreathSettings.GetStyleBeamPitch(style), MinPitch, MaxPitch);
        beamSource.Play();
    }

    public void StopBeam() => beamSource.Stop();

    /// <summary>
    /// The detonation, played at a world position as a one-shot (it has to outlive the
    /// beam that spawned it).
    /// </summary>
    public static void PlayBoom(Vector3 position, float volume)
    {
        if (!Audible)
        {
            return;
        }

        var custom = CustomAudio.Load(BreathSettings.NukeSoundName.Value);
        if (custom == null && boomClip == null)
        {
            boomClip = BuildBoomClip();
        }

        PlayOneShot("NukeBoomAudio", position, custom != null ? custom : boomClip, volume * BreathSettings.NukeVolume.Value, BoomMinDistance, BoomMaxDistance);
    }

    /// <summary>
    /// The shock wave rolling out from the detonation point. Returns its transform so the
    /// caller can move it each frame.
    /// </summary>
    public static Transform? PlayShockwave(Vector3 position, float volume)
    {
        if (!Audible || !BreathSettings.ShockwaveSoundEnabled.Value)
        {
            return null;
        }

        var custom = CustomAudio.Load(BreathSettings.ShockwaveSoundName.Value);
        if (custom == null && shockwaveClip == null)
        {
            shockwaveClip = BuildShockwaveClip();
        }

        var go = PlayOneShot("NukeShockwaveAudio", position, custom != null ? custom : shockwaveClip, volume * BreathSettings.NukeVolume.Value, ShockwaveMinDistance, ShockwaveMaxDistance);
        // The object is destroyed clip.length + 1 s after it starts, so with the built-in clip the
        // returned transform is only usable for about 5 s. It is null when the shockwave sound is
        // disabled or no clip could be played.
        return go != null ? go.transform : null;
    }

    /// <summary>
    /// Black rain, swelling as the listener gets closer. Stand near a rain cloud to hear it.
    /// </summary>
    public static LoopingSound? StartRain(Transform parent, Vector3 position, float radius)
    {
        AudioClip? clip = null;
        if (Audible)
        {
            clip = CustomAudio.Load(BreathSettings.RainSoundName.Value);
            if (clip == null && rainClip == null)
            {
                rainClip = BuildRainClip();
            }
            if (clip == null)
            {
                clip = rainClip;
            }
        }
        // The master volume is folded in here, whereas the one-shots take their volume from the
        // caller. The loop object is still created and positioned when sound is off, only with a
        // null clip. A radius of 60 gives 60 to 180 m; small clouds floor at 10 to 120 m.
        var source = new LoopingSound(parent, "BlackRainAudio", clip,
            BreathSettings.SoundVolume.Value * BreathSettings.NukeVolume.Value * RainVolumeFactor,
            Mathf.Max(10f, radius), Mathf.Max(120f, radius * 3f));
        source.SetPosition(position);
        return source;
    }

    /// <summary>
    /// Geiger counter clicks around a fallout point, getting louder as the listener closes in.
    /// </summary>
    public static LoopingSound? StartGeiger(Transform parent, Vector3 position)
    {
        AudioClip? clip = null;
        if (Audible)
        {
            // The geiger has no custom-sound setting and always uses the synthesized clip.
            if (geigerClip == null)
            {
                geigerClip = BuildGeigerClip();
            }
            clip = geigerClip;
        }
        var source = new LoopingSound(parent, "GeigerAudio", clip,
            BreathSettings.SoundVolume.Value * BreathSettings.NukeVolume.Value * GeigerVolumeFactor,
            GeigerMinDistance, GeigerMaxDistance);
        source.SetPosition(position);
        return source;
    }

    /// <summary>
    /// An electric charge swelling up and sparking out as a fire ignites.
    /// </summary>
    public static void PlayIgnition(Vector3 position, float radius, float volume)
    {
        if (!Audible)
        {
            return;
        }
        if (ignitionClip == null)
        {
            ignitionClip = BuildIgnitionClip();
        }
        // A radius of 40 gives 20 to 160 m; small fires floor at 10 to 100 m.
        PlayOneShot("IgnitionAudio", position, ignitionClip, volume * BreathSettings.FireVolume.Value,
            Mathf.Max(10f, radius * 0.5f), Mathf.Max(100f, radius * 4f));
    }

    /// <summary>
    /// Drop every built-in clip (and the per-style beam cache) so they are rebuilt with the
    /// current settings the next time they are needed.
    /// </summary>
    public static void ClearBuiltInClips()
    {
        // Only the cached references are dropped. A source that already holds a built-in clip
        // keeps playing it until it is assigned another.
        BeamClips.Clear();
        chargeClip = null;
        boomClip = null;
        fireClip = null;
        clashClip = null;
        ignitionClip = null;
        shockwaveClip = null;
        rainClip = null;
        geigerClip = null;
    }

    public static LoopingSound? StartFire(Transform parent, Vector3 position, float radius)
    {
        AudioClip? clip = null;
        if (Audible)
        {
            clip = CustomAudio.Load(BreathSettings.FireSoundName.Value);
            if (clip == null && fireClip == null)
            {
                fireClip = BuildFireClip();
            }
            if (clip == null)
            {
                clip = fireClip;
            }
        }
        // Distances scale with the fire: radius 50 gives 30 to 200 m, while radius 10 floors at 8
        // to 80 m.
        var source = new LoopingSound(parent, "FireAudio", clip,
            BreathSettings.SoundVolume.Value * BreathSettings.FireVolume.Value,
            Mathf.Max(8f, radius * 0.6f), Mathf.Max(80f, radius * FireMaxDistanceFactor));
        source.SetPosition(position);
        return source;
    }

    /// <summary>
    /// The close-up clash loop at a contact point.
    /// </summary>
    public static LoopingSound? StartClash(Transform parent, Vector3 position)
    {
        AudioClip? clip = null;
        if (Audible)
        {
            clip = CustomAudio.Load(BreathSettings.ClashSoundName.Value);
            if (clip == null && clashClip == null)
            {
                clashClip = BuildClashClip();
            }
            if (clip == null)
            {
                clip = clashClip;
            }
        }
        var source = new LoopingSound(parent, "ClashAudio", clip,
            BreathSettings.SoundVolume.Value * BreathSettings.ClashVolume.Value,
            ClashMinDistance, ClashMaxDistance);
        source.SetPosition(position);
        return source;
    }

    private static AudioClip GetBeamClip(BeamStyle style)
    {
        // The null test uses Unity's overloaded equality, so a cached clip whose native object has
        // been destroyed counts as missing and is rebuilt.
        if (BeamClips.TryGetValue(style, out var clip) && clip != null)
        {
            return clip;
        }

        clip = BuildBeamClip(style);
        BeamClips[style] = clip;
        return clip;
    }

    private static readonly Dictionary<BeamStyle, AudioClip> BeamClips = new();

    // ---- style recipes ----

    private class BeamVoice
    {
        public float BaseHz = 70f;
        public int Harmonics = 2;
        public float ToneAmount = 0.35f;
        public float Drive = 1f;
        public float VibratoHz;
        public float VibratoDepth;
        public float TremoloHz;
        public float TremoloDepth;
        public bool TremoloSquare;
        public float DetuneHz;
        public float WhineHz;
        public float WhineAmount;
        public float WhineSweep;
        public float RumbleAmount = 3.2f;
        public float HissAmount = 0.2f;
        public float PopsPerSecond;
        public float PopMinHz = 90f;
        public float PopMaxHz = 280f;
        public float PopDecay = 30f;
    }

    private static BeamVoice GetVoice(BeamStyle style)
    {
        var v = new BeamVoice();
        // A style without a case keeps the BeamVoice defaults.
        switch (style)
        {
            case BeamStyle.ShinGodzilla:
                // deep continuous roar, low bellow with a fast rasp on top
                v.BaseHz = 180f; v.Harmonics = 5; v.ToneAmount = 0.3f;
                v.VibratoHz = 6f; v.VibratoDepth = 0.03f;
                v.WhineHz = 1400f; v.WhineAmount = 0.12f; v.WhineSweep = 0.3f;
                v.RumbleAmount = 2.5f; v.HissAmount = 0.3f;
                break;
            case BeamStyle.GiganEyeLasers:
                // spinning beams: soprano whine with a helicoptery tremolo
                v.BaseHz = 520f; v.Harmonics = 6; v.ToneAmount = 0.3f;
                v.VibratoHz = 30f; v.VibratoDepth = 0.08f;
                v.TremoloHz = 14f; v.TremoloDepth = 0.4f;
                v.WhineHz = 2200f; v.WhineAmount = 0.15f; v.WhineSweep = 0.5f;
                v.RumbleAmount = 0.8f; v.HissAmount = 0.25f;
                break;
            case BeamStyle.Mechagodzilla:
                // industrial buzzsaw: dark grinding with a fast mechanical flutter
                v.BaseHz = 110f; v.Harmonics = 8; v.ToneAmount = 0.4f; v.Drive = 4f;
                v.TremoloHz = 6f; v.TremoloDepth = 0.7f; v.TremoloSquare = true;
                v.WhineHz = 900f; v.WhineAmount = 0.08f;
                v.RumbleAmount = 1.5f; v.HissAmount = 0.15f;
                break;
            case BeamStyle.KingGhidorah:
                // bone-breaking hiss with biting consonant pops
                v.BaseHz = 95f; v.Harmonics = 7; v.ToneAmount = 0.35f;
                v.VibratoHz = 50f; v.VibratoDepth = 0.15f;
                v.PopsPerSecond = 40f; v.PopMinHz = 1500f; v.PopMaxHz = 4000f; v.PopDecay = 120f;
                v.RumbleAmount = 2f; v.HissAmount = 0.35f;
                break;
            case BeamStyle.SpaceGodzilla:
                // bright detuned crystal whine
                v.BaseHz = 55f; v.Harmonics = 3; v.ToneAmount = 0.4f;
                v.DetuneHz = 7f; v.VibratoHz = 0.7f; v.VibratoDepth = 0.06f;
                v.WhineHz = 3100f; v.WhineAmount = 0.07f; v.WhineSweep = 0.2f;
                v.RumbleAmount = 3f; v.HissAmount = 0.1f;
                break;
            case BeamStyle.Destoroyah:
                // monstrous scream with an oxygen-destroyer overlay
                v.BaseHz = 48f; v.Harmonics = 10; v.ToneAmount = 0.45f; v.Drive = 6f;
                v.VibratoHz = 11f; v.VibratoDepth = 0.05f;
                v.RumbleAmount = 3.5f; v.HissAmount = 0.3f;
                break;
            case BeamStyle.HeiseiSpiralRay:
                // twisted spiral with a thick energy body
                v.BaseHz = 85f; v.Harmonics = 4; v.ToneAmount = 0.35f;
                v.VibratoHz = 4f; v.VibratoDepth = 0.02f;
                v.WhineHz = 1800f; v.WhineAmount = 0.12f; v.WhineSweep = 0.6f;
                v.RumbleAmount = 3f; v.HissAmount = 0.25f;
                break;
            case BeamStyle.Biollante:
                // wet organic gurgle: low pitch with slow bubble pops
                v.BaseHz = 40f; v.Harmonics = 2; v.ToneAmount = 0.3f;
                v.PopsPerSecond = 25f; v.PopMinHz = 90f; v.PopMaxHz = 280f; v.PopDecay = 25f;
                v.RumbleAmount = 2.5f; v.HissAmount = 0.4f;
                break;
            case BeamStyle.LegendaryGodzilla:
                // classic low atomic growl, wide and unhurried
                v.BaseHz = 60f; v.Harmonics = 3; v.ToneAmount = 0.4f; v.Drive = 2.5f;
                v.VibratoHz = 2f; v.VibratoDepth = 0.03f;
                v.WhineHz = 700f; v.WhineAmount = 0.06f;
                v.RumbleAmount = 4f; v.HissAmount = 0.2f;
                break;
            case BeamStyle.BurningGodzilla:
                // angry orange roar biting as it goes
                v.BaseHz = 55f; v.Harmonics = 6; v.ToneAmount = 0.45f; v.Drive = 5f;
                v.VibratoHz = 7f; v.VibratoDepth = 0.04f;
                v.WhineHz = 1200f; v.WhineAmount = 0.1f; v.WhineSweep = 0.4f;
                v.RumbleAmount = 4.5f; v.HissAmount = 0.35f;
                break;
            case BeamStyle.GodzillaMinusOne:
                // hellish throat-scrape: twisting dissonant whine
                v.BaseHz = 70f; v.Harmonics = 4; v.ToneAmount = 0.4f; v.Drive = 3f;
                v.VibratoHz = 3f; v.VibratoDepth = 0.02f;
                v.WhineHz = 2400f; v.WhineAmount = 0.14f; v.WhineSweep = 0.7f;
                v.RumbleAmount = 4f; v.HissAmount = 0.3f;
                break;
            case BeamStyle.GodzillaEarth:
                // bright electric energy with a high whine
                v.BaseHz = 240f; v.Harmonics = 7; v.ToneAmount = 0.35f;
                v.Drive = 2f; v.VibratoHz = 18f; v.VibratoDepth = 0.02f;
                v.WhineHz = 3200f; v.WhineAmount = 0.2f; v.WhineSweep = 0.3f;
                v.RumbleAmount = 1.5f; v.HissAmount = 0.2f;
                break;
            case BeamStyle.Mothra:
                // butterfly storm: bright gossamer fluttering
                v.BaseHz = 640f; v.Harmonics = 3; v.ToneAmount = 0.3f;
                v.VibratoHz = 24f; v.VibratoDepth = 0.05f;
                v.TremoloHz = 10f; v.TremoloDepth = 0.3f;
                v.WhineHz = 2800f; v.WhineAmount = 0.12f;
                v.RumbleAmount = 0.6f; v.HissAmount = 0.15f;
                break;
            case BeamStyle.FireRodan:
                // volcanic heat: a burning blast with a fiery crackle on top
                v.BaseHz = 150f; v.Harmonics = 5; v.ToneAmount = 0.35f;
                v.Drive = 2f; v.VibratoHz = 9f; v.VibratoDepth = 0.06f;
                v.WhineHz = 1600f; v.WhineAmount = 0.1f; v.WhineSweep = 0.5f;
                v.RumbleAmount = 2.2f; v.HissAmount = 0.3f;
                break;
            case BeamStyle.Hedorah:
                // toxic acrid hiss with a putrid low undertone
                v.BaseHz = 45f; v.Harmonics = 3; v.ToneAmount = 0.3f;
                v.Drive = 3f; v.TremoloHz = 2f; v.TremoloDepth = 0.5f;
                v.PopsPerSecond = 12f; v.PopMinHz = 60f; v.PopMaxHz = 160f; v.PopDecay = 15f;
                v.RumbleAmount = 3f; v.HissAmount = 0.45f;
                break;
            case BeamStyle.KiryuAbsoluteZero:
                // mechanical cryo: gated electric whining with a flash-freeze shimmer
                v.BaseHz = 90f; v.Harmonics = 8; v.ToneAmount = 0.4f;
                v.Drive = 2f; v.WhineHz = 2000f; v.WhineAmount = 0.18f; v.WhineSweep = 0.8f;
                v.TremoloHz = 4f; v.TremoloDepth = 0.4f; v.TremoloSquare = true;
                v.RumbleAmount = 2f; v.HissAmount = 0.5f;
                break;
            case BeamStyle.Gamera:
                // heavy slow-pulsing blast with sparse low pops
                v.BaseHz = 50f; v.Harmonics = 4; v.ToneAmount = 0.35f;
                v.Drive = 4f; v.TremoloHz = 2f; v.TremoloDepth = 0.6f;
                v.PopsPerSecond = 8f; v.PopMinHz = 80f; v.PopMaxHz = 200f; v.PopDecay = 12f;
                v.RumbleAmount = 4f; v.HissAmount = 0.3f;
                break;
            case BeamStyle.Zilla:
                // ragged grinding roar with crackling pops
                v.BaseHz = 65f; v.Harmonics = 2; v.ToneAmount = 0.2f;
                v.VibratoHz = 5f; v.VibratoDepth = 0.08f;
                v.PopsPerSecond = 30f; v.PopMinHz = 100f; v.PopMaxHz = 320f; v.PopDecay = 30f;
                v.RumbleAmount = 2.5f; v.HissAmount = 0.6f;
                break;
            case BeamStyle.MonsterX:
                // loose electric arc: lightning-bolt whine with a stepped tremolo
                v.BaseHz = 300f; v.Harmonics = 6; v.ToneAmount = 0.35f;
                v.Drive = 3f; v.TremoloHz = 16f; v.TremoloDepth = 0.6f; v.TremoloSquare = true;
                v.WhineHz = 1500f; v.WhineAmount = 0.1f;
                v.RumbleAmount = 1.8f; v.HissAmount = 0.25f;
                break;
            case BeamStyle.Battra:
                // tormented organic shriek
                v.BaseHz = 420f; v.Harmonics = 5; v.ToneAmount = 0.3f;
                v.Drive = 2f; v.VibratoHz = 20f; v.VibratoDepth = 0.06f;
                v.TremoloHz = 9f; v.TremoloDepth = 0.35f;
                v.WhineHz = 2600f; v.WhineAmount = 0.14f;
                v.RumbleAmount = 1f; v.HissAmount = 0.2f;
                break;
            case BeamStyle.Mechagodzilla2021:
                // 2021 Mechagodzilla: Siren
                v.BaseHz = 95f; v.Harmonics = 9; v.ToneAmount = 0.45f;
                v.Drive = 5f; v.TremoloHz = 7f; v.TremoloDepth = 0.6f; v.TremoloSquare = true;
                v.WhineHz = 1100f; v.WhineAmount = 0.12f; v.WhineSweep = 0.3f;
                v.RumbleAmount = 3f; v.HissAmount = 0.2f;
                break;
            case BeamStyle.ManInTheSuit:
                // frothing sludge seething with slow destructive intent
                v.BaseHz = 48f; v.Harmonics = 3; v.ToneAmount = 0.25f; v.Drive = 4f;
                v.VibratoHz = 5f; v.VibratoDepth = 0.12f;
                v.TremoloHz = 11f; v.TremoloDepth = 0.7f;
                v.RumbleAmount = 2.2f; v.HissAmount = 0.5f;
                v.PopsPerSecond = 28f; v.PopMinHz = 50f; v.PopMaxHz = 160f; v.PopDecay = 18f;
                break;
        }

        // user mix: Tone/Grit/Rumble/Hiss scale the recipe's own balance
        v.Drive = Mathf.Max(1f, v.Drive * Mathf.Max(0.1f, BreathSettings.BeamGrit.Value));
        v.ToneAmount *= Mathf.Max(0f, BreathSettings.BeamTone.Value);
        v.RumbleAmount *= Mathf.Max(0f, BreathSettings.BeamRumble.Value);
        v.HissAmount *= Mathf.Max(0f, BreathSettings.BeamHiss.Value);
        return v;
    }

    private static AudioClip BuildBeamClip(BeamStyle style)
    {
        var voice = GetVoice(style);

        var sampleCount = (int)(SampleRate * BeamClipSeconds);
        var data = new float[sampleCount];
        // Seeding from the style makes every rebuild of a style produce identical samples, and
        // gives each style its own noise and pop pattern.
        var rng = new System.Random(22 + (int)style);
        float noiseState = 0f, airState = 0f;
        float phase = 0f, detunePhase = 0f, popPhase = 0f;
        float popEnv = 0f, popHz = 0f;
        float harmonicNorm = 0f;
        for (int h = 1; h <= voice.Harmonics; h++) harmonicNorm += 1f / h;

        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float white = (float)rng.NextDouble() * 2f - 1f;
            noiseState += 0.03f * (white - noiseState);   // slow tooth grinding
            airState += 0.35f * (white - airState);       // bright atmospheric swirl

            float vibrato = voice.VibratoHz > 0f
                ? Mathf.Sin(TwoPi * voice.VibratoHz * t) * voice.VibratoDepth
                : 0f;
            float fundamental = voice.BaseHz * (1f + vibrato);
            phase += TwoPi * fundamental / SampleRate;

            float tone = 0f;
            for (int h = 1; h <= voice.Harmonics; h++)
            {
                tone += Mathf.Sin(phase * h) / h;
            }
            // The harmonics fall off as 1/h, so their sum can reach 1 + 1/2 + ... + 1/Harmonics.
            // Dividing by that keeps the tone within -1..1 before drive and mixing. For five
            // harmonics the divisor is 2.283.
            tone /= harmonicNorm;
            if (voice.DetuneHz > 0f)
            {
                detunePhase += TwoPi * (fundamental + voice.DetuneHz) / SampleRate;
                // The extra sine sits DetuneHz above the fundamental, so the 60/40 mix beats
                // DetuneHz times a second (7 for the SpaceGodzilla recipe).
                tone = tone * 0.6f + Mathf.Sin(detunePhase) * 0.4f;
            }
            if (voice.Drive > 1f)
            {
                // Dividing by SoftClip(Drive) keeps full scale at full scale: with Drive 4 a peak
                // of 1 maps to tanh(4)/tanh(4) = 1, while smaller values are pushed up, which is
                // where the grit comes from. A Drive of exactly 1 skips this stage.
                tone = SoftClip(tone * voice.Drive) / SoftClip(voice.Drive);
            }
            float tremolo = 1f;
            if (voice.TremoloHz > 0f)
            {
                float lfo = Mathf.Sin(TwoPi * voice.TremoloHz * t);
                float shaped = voice.TremoloSquare ? (lfo > 0f ? 1f : 0f) : 0.5f + 0.5f * lfo;
                // A square tremolo switches between full level and 1 - TremoloDepth, so depth 0.7
                // gives either 1 or 0.3. A sine tremolo glides between the same two levels.
                tremolo = 1f - voice.TremoloDepth * (1f - shaped);
            }
            float whine = 0f;
            if (voice.WhineAmount > 0f)
            {
                // each style carries its pitch movement inside the looped clip, so
                // it stays seamless while still varying over a charge
                float sweep = 1f + voice.WhineSweep * 0.15f * Mathf.Sin(TwoPi * 0.4f * t)
                                 + 0.01f * Mathf.Sin(TwoPi * 9f * t);
                // The 0.4 Hz sweep completes exactly one cycle in the 2.5 s clip (0.4 × 2.5 = 1).
                // A WhineSweep of 0.5 moves the whine by up to ±7.5%, on top of the ±1% wobble at
                // 9 Hz.
                whine = Mathf.Sin(TwoPi * voice.WhineHz * sweep * t) * voice.WhineAmount;
            }
            float pop = 0f;
            if (voice.PopsPerSecond > 0f)
            {
                // Testing once per sample with probability PopsPerSecond / SampleRate gives
                // PopsPerSecond pops a second on average. A new pop restarts the envelope and
                // phase even if the previous pop is still ringing.
                if (rng.NextDouble() < voice.PopsPerSecond / SampleRate)
                {
                    popHz = voice.PopMinHz + (float)rng.NextDouble() * (voice.PopMaxHz - voice.PopMinHz);
                    popEnv = 0.5f + 0.5f * (float)rng.NextDouble();
                    popPhase = 0f;
                }
                if (popEnv > 0.001f)
                {
                    popPhase += TwoPi * popHz / SampleRate;
                    pop = Mathf.Sin(popPhase) * popEnv;
                    // A per-sample factor of 1 - PopDecay / SampleRate approximates exp(-PopDecay
                    // * t). PopDecay 30 falls to about 37% in 33 ms; PopDecay 120 does so in about
                    // 8 ms. Once the envelope is below 0.001 the pop adds nothing.
                    popEnv *= 1f - voice.PopDecay / SampleRate;
                }
            }

            float sample = (
                tone * voice.ToneAmount
                + noiseState * voice.RumbleAmount
                + (white - airState) * voice.HissAmount
                + whine
                + pop * 0.5f
            ) * tremolo;
            // The 1.2 make-up gain is followed by a hard clamp to the -1..1 range that AudioClip
            // samples use.
            data[i] = Mathf.Clamp(sample * 1.2f, -1f, 1f);
        }

        MakeSeamless(ref data);
        return MakeClip("AtomicBeam_" + style, data);
    }

    private static AudioClip BuildChargeClip()
    {
        var sampleCount = (int)(SampleRate * ChargeClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(11);
        float phase = 0f, noiseState = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            // u runs from 0 to 1 over the clip. The squared sweep rises slowly at first: 45 Hz at
            // the start, 175 Hz halfway through, 565 Hz at the end.
            float u = (float)i / SampleRate / ChargeClipSeconds; // 0..1 through the charge
            // rising low hum that sweeps from a grumble up to a high whine over the charge
            float hz = 45f + 520f * u * u;
            phase += TwoPi * hz / SampleRate;

            // growing charge-up crackle
            noiseState += 0.08f * ((float)rng.NextDouble() * 2f - 1f - noiseState);
            float crackle = noiseState * 1.2f;

            // The outer u fades the whole ramp in from silence. The third harmonic is weighted by
            // u a second time, so it only emerges late in the charge.
            data[i] = (Mathf.Sin(phase) * 0.45f + Mathf.Sin(phase * 3f) * 0.12f * u + crackle) * u;
        }
        return MakeClip("AtomicCharge", data);
    }

    private static AudioClip BuildBoomClip()
    {
        var sampleCount = (int)(SampleRate * BoomClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(33);
        float body = 0f;            // filtered noise blast
        float rumbleFilter = 0f;    // slow tail
        float airState = 0f;        // pressure turbulence lowpass
        float airDrift = 0f;        // very slow wander of the wind
        float debris = 0f;          // late random debris crackle
        float boomPhase = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;

            // blast hits in the first instant
            float blast = Mathf.Exp(-t * 28f) * noise * 1.6f;
            // The blast decays with a time constant of about 36 ms. The cutoff closes along a
            // square-root curve from 1500 Hz to 45 Hz over 4 s, so most of the darkening happens
            // early; at 1 s it is already about 772 Hz. After 4 s it holds at 45 Hz.
            float blastCut = Mathf.Clamp01(t / 4f);              // lowpass closes over time
            float cutoff = Mathf.Lerp(1500f, 45f, Mathf.Sqrt(blastCut));
            // This is a one-pole lowpass coefficient for the current cutoff; 1500 Hz gives about
            // 0.35. rumbleFilter runs a second identical stage over body for a steeper slope.
            float alpha = 1f - Mathf.Exp(-TwoPi * cutoff / SampleRate);
            body += alpha * (noise - body);
            rumbleFilter += alpha * (body - rumbleFilter);

            // rolling rumble tail coming in almost at once, then fading
            float rumbleEnv = Mathf.Clamp01(t * 12f) * Mathf.Exp(-t * 0.45f);
            float tail = rumbleFilter * 9f * rumbleEnv;

            // descending sub-boom: the fireball lifting off
            float boomHz = Mathf.Lerp(70f, 22f, Mathf.Clamp01(t / 1.5f));
            boomPhase += TwoPi * boomHz / SampleRate;
            float subBoom = Mathf.Sin(boomPhase) * Mathf.Exp(-t * 0.5f) * 0.9f;

            // lowpassed wind roaring in, gusting with a slow drift
            airState += 0.006f * (noise - airState);
            airDrift += 0.00004f * (noise - airDrift);
            float gust = 0.6f + 0.4f * Mathf.Sin(t * 1.7f + airDrift * 400f);
            float air = airState * 14f * gust * Mathf.Exp(-t * 0.28f) * Mathf.Clamp01(t * 2f);

            // debris crackle after the first moments
            if (t > 0.8f && t < 6f && rng.NextDouble() < 25.0 / SampleRate)
            {
                // Debris can only start between 0.8 s and 6 s, at about 25 bursts a second. Each
                // burst decays by 0.995 per sample, a time constant of about 200 samples (9 ms).
                debris = (float)rng.NextDouble() * 0.6f;
            }
            debris *= 0.995f;
            float crackle = debris * noise;

            float sample = blast + tail + subBoom + air + crackle;
            // soft clip with headroom to spare
            data[i] = Mathf.Clamp(SoftClip(sample * 1.3f), -1f, 1f);
        }
        return MakeClip("AtomicBoom", data);
    }

    /// <summary>
    /// The shock wave: a sharp crack at the wavefront and rolling pressure sound
    /// filtering down to a deep rumble as it expands.
    /// </summary>
    private static AudioClip BuildShockwaveClip()
    {
        var sampleCount = (int)(SampleRate * ShockwaveClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(44);
        float body = 0f;
        float low = 0f;
        float sub = 0f;
        float air = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;

            // the wavefront sweeps outward: highs first, the deep rumble last
            float pass = Mathf.Clamp01(t / (ShockwaveClipSeconds * 0.65f));
            // pass reaches 1 at 2.6 s (0.65 × 4 s). The 0.7 power drops the cutoff faster early
            // on, from 4200 Hz toward 120 Hz, where it holds for the last 1.4 s.
            float cutoff = Mathf.Lerp(4200f, 120f, Mathf.Pow(pass, 0.7f));
            float alpha = 1f - Mathf.Exp(-TwoPi * cutoff / SampleRate);
            body += alpha * (noise - body);
            low += alpha * (body - low);

            // a slower stage under it, leaving the band that rolls down with the wavefront
            float subAlpha = 1f - Mathf.Exp(-TwoPi * cutoff * 0.35f / SampleRate);
            sub += subAlpha * (low - sub);
            // Subtracting a lowpass at 0.35 × cutoff leaves the band between roughly 0.35 × cutoff
            // and the cutoff, for example 42 to 120 Hz once the sweep has ended.
            float band = low - sub;

            air += 0.008f * (noise - air);

            // the passing wave: swelling in over 0.6 s, easing out after 0.9 s
            float crack = Mathf.Clamp01(t / 0.6f) * Mathf.Exp(-Mathf.Max(0f, t - 0.9f) * 0.9f);
            // The initial crack decays with a time constant of about 22 ms.
            float attack = Mathf.Exp(-t * 45f) * noise;
            float sub2 = Mathf.Sin(TwoPi * Mathf.Lerp(60f, 24f, pass) * t) * Mathf.Exp(-t * 0.8f) * 0.6f;

            float sample = band * 6f * crack
                           + attack
                           + sub2
                           + air * 10f * crack;
            data[i] = Mathf.Clamp(SoftClip(sample), -1f, 1f);
        }
        return MakeClip("AtomicShockwave", data);
    }

    /// <summary>
    /// Black rain for the fallout clouds: a continuous seamless wash of drops with heavier
    /// drops landing on top of it now and then.
    /// </summary>
    private static AudioClip BuildRainClip()
    {
        var sampleCount = (int)(SampleRate * RainClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(55);
        float noiseState = 0f;
        float cascade = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            float white = (float)rng.NextDouble() * 2f - 1f;
            // Subtracting this fast lowpass from white leaves only the upper band for the wash.
            noiseState += 0.5f * (white - noiseState);
            // Drops arrive at about 900 a second on average. Each drop's sign follows the current
            // white sample, and at 0.93 per sample it fades within about 14 samples (0.6 ms).
            if (rng.NextDouble() < 900.0 / SampleRate)
            {
                cascade = (0.4f + 0.6f * (float)rng.NextDouble()) * (white > 0f ? 1f : -1f);
            }
            cascade *= 0.93f;
            data[i] = Mathf.Clamp((white - noiseState) * 0.18f + cascade * 0.45f, -1f, 1f);
        }

        MakeSeamless(ref data);
        return MakeClip("AtomicBlackRain", data);
    }

    /// <summary>
    /// The geiger track as one steady seamless loop: random clicks, each a 3200 Hz sine
    /// decaying from a fresh 0.55..1.0 amplitude, over a faint hiss floor.
    /// </summary>
    private static AudioClip BuildGeigerClip()
    {
        var sampleCount = (int)(SampleRate * GeigerClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(77);
        float clickEnv = 0f;
        float phase = 0f;
        var clickPhaseIncrement = TwoPi * GeigerClickHz / SampleRate;
        for (int i = 0; i < sampleCount; i++)
        {
            // At 26 clicks a second the 3 s clip holds about 78 clicks on average. Each new click
            // restarts the sine at zero phase.
            if (rng.NextDouble() < (double)GeigerClicksPerSecond / SampleRate)
            {
                clickEnv = 0.55f + 0.45f * (float)rng.NextDouble();
                phase = 0f;
            }
            phase += clickPhaseIncrement;
            // At 0.994 per sample a click halves in about 115 samples, roughly 5 ms at 22050 Hz.
            clickEnv *= GeigerClickDecay;
            var hiss = ((float)rng.NextDouble() * 2f - 1f) * GeigerHissAmount;
            data[i] = Mathf.Clamp(clickEnv * Mathf.Sin(phase) + hiss, -1f, 1f);
        }

        MakeSeamless(ref data);
        return MakeClip("AtomicGeiger", data);
    }

    /// <summary>
    /// The fire: a crackle and a flame roar with sporadic flare-up pops, swelling and easing
    /// on slow overlapping cycles so the loop breathes instead of droning flat.
    /// </summary>
    private static AudioClip BuildFireClip()
    {
        var sampleCount = (int)(SampleRate * FireClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(44);
        float crackle = 0f, roar = 0f, gas = 0f, pop = 0f, breath = 1f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            crackle += 0.02f * (noise - crackle);
            roar += 0.12f * (noise - roar);
            // The product of the 0.5 Hz and 1.3 Hz sines keeps breath within 0.5..1.0.
            breath = 0.75f + 0.25f * Mathf.Sin(TwoPi * 0.5f * t) * Mathf.Sin(TwoPi * 1.3f * t + 1f);
            if (rng.NextDouble() < 18.0 / SampleRate)
            {
                pop = 0.4f + 0.6f * (float)rng.NextDouble();
            }
            // Flare noise is only added while a flare is above 0.001.
            gas = pop > 0.001f ? noise * pop : 0f;
            pop *= 1f - 220f / SampleRate; // each flare damps within a few ms
            data[i] = Mathf.Clamp((crackle * 3.5f + roar * 0.9f + gas * 0.8f) * breath, -1f, 1f);
        }
        MakeSeamless(ref data);
        return MakeClip("AtomicFire", data);
    }

    /// <summary>
    /// The ignition: a charge swelling up and sparking out, then a short low electric buzz.
    /// </summary>
    private static AudioClip BuildIgnitionClip()
    {
        var sampleCount = (int)(SampleRate * IgnitionClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(55);
        float sparkTail = 0f;
        float lowAir = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;

            // the charge collecting: rising brightness and noise over the first stretch,
            // then easing off into a low buzz after ignition
            float gather = Mathf.Clamp01(t / 0.6f);
            // brightness is the lowpass coefficient, opening from 0.05 to 0.45 over the first 0.6
            // s so the spark noise brightens as it gathers.
            float brightness = 0.05f + 0.4f * gather;
            sparkTail += brightness * (noise - sparkTail);
            lowAir += 0.015f * (noise - lowAir);

            float swell = Mathf.Clamp01(t / 0.5f) * Mathf.Exp(-Mathf.Max(0f, t - 0.6f) * 1.6f);
            // The 38 Hz buzz is gated in between 0.4 s and 0.45 s and decays after 0.45 s.
            float buzz = Mathf.Sin(TwoPi * 38f * t) * Mathf.Exp(-Mathf.Max(0f, t - 0.45f) * 2.2f)
                         * Mathf.Clamp01((t - 0.4f) * 20f);

            data[i] = Mathf.Clamp(sparkTail * 1.4f * swell + lowAir * 4f * swell + buzz * 0.8f, -1f, 1f);
        }
        return MakeClip("AtomicIgnition", data);
    }

    /// <summary>
    /// The clash: a growling low body with close metallic sparks over it.
    /// </summary>
    private static AudioClip BuildClashClip()
    {
        var sampleCount = (int)(SampleRate * ClashClipSeconds);
        var data = new float[sampleCount];
        var rng = new System.Random(66);
        float body = 0f, spark = 0f;
        float rumbleSine = 0f, sparkPhase = 0f, sparkHz = 0f;
        float popEnv = 0f;
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / SampleRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            body += 0.025f * (noise - body);   // proximity rumble
            spark += 0.3f * (noise - spark);   // close scrape

            // The rumble swings 62 Hz by ±8%, about 57 to 67 Hz, seven times a second.
            float rumbleHz = 62f * (1f + 0.08f * Mathf.Sin(TwoPi * 7f * t));
            rumbleSine += TwoPi * rumbleHz / SampleRate;
            // harmonic growl: nine sine partials at 1/n amplitude, soft-clipped
            float growl = 0f;
            for (int h = 1; h <= 9; h++)
            {
                growl += Mathf.Sin(rumbleSine * h) / h;
            }
            // Unnormalized, the nine partials can sum to about 2.83; tanh after the 1.5 gain
            // bounds the growl to ±1.
            growl = SoftClip(growl * 1.5f);

            // sparse bright pops: little metallic spits
            if (rng.NextDouble() < 30.0 / SampleRate)
            {
                popEnv = 0.5f + 0.5f * (float)rng.NextDouble();
                sparkHz = 900f + 3000f * (float)rng.NextDouble();
                sparkPhase = 0f;
            }
            sparkPhase += TwoPi * sparkHz / SampleRate;
            float pop = popEnv > 0.001f ? (Mathf.Sin(sparkPhase) * 0.6f + noise * 0.4f) * popEnv : 0f;
            popEnv *= 1f - 90f / SampleRate; // each spark damps in ~11 ms

            // The flutter scales the mix between 0.6 and 1.0, eleven times a second.
            float flutter = 0.8f + 0.2f * Mathf.Sin(TwoPi * 11f * t);
            data[i] = Mathf.Clamp((growl * 0.3f + body * 3.5f + (noise - spark) * 0.25f + pop * 0.5f) * flutter, -1f, 1f);
        }
        MakeSeamless(ref data);
        return MakeClip("AtomicClash", data);
    }

    private static float SoftClip(float value)
    {
        return (float)System.Math.Tanh(value);
    }

    /// <summary>
    /// Crossfades in place: the first fade samples blend from the values at Length - fade toward
    /// their own values by the end of the window. The fade is the smaller of a quarter of the clip
    /// and 0.08 s; for the 2.5 s beam clip that is min(13781, 1764) = 1764 samples. The head now
    /// holds those last fade samples, so they are dropped and the loop runs from the kept end
    /// straight into the head. Arrays shorter than four samples get a zero-length fade and are left
    /// unchanged.
    /// </summary>
    internal static void MakeSeamless(ref float[] data)
    {
        // crossfade the tail into the head so loops wrap without a pop
        var fade = Mathf.Min(data.Length / 4, (int)(SampleRate * LoopCrossfadeSeconds));
        for (int i = 0; i < fade; i++)
        {
            float w = (float)i / fade;
            int tail = data.Length - fade + i;
            data[i] = data[i] * w + data[tail] * (1f - w);
        }
        System.Array.Resize(ref data, data.Length - fade);
    }

    internal static AudioClip MakeClip(string name, float[] data)
    {
        // The clip is mono, at SampleRate, and not streamed. Its length in samples equals
        // data.Length, so clip.length is data.Length / 22050 s.
        var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Play a clip from a throwaway GameObject at a world position; it destroys itself
    /// once the clip has played.
    /// </summary>
    internal static GameObject? PlayOneShot(string name, Vector3 position, AudioClip? clip, float volume, float minDistance, float maxDistance)
    {
        // No GameObject is created without a clip, so callers must handle a null result.
        if (clip == null)
        {
            return null;
        }

        var go = new GameObject(name)
        {
            transform = { position = position }
        };
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Mathf.Clamp01(volume);
        // Only the 0.85 3D share follows the linear rolloff down to zero at maxDistance. The 0.15
        // 2D share is not attenuated by distance, so a faint part of the sound reaches listeners
        // beyond maxDistance.
        source.spatialBlend = 0.85f; // spatialized in the world...
        source.rolloffMode = AudioRolloffMode.Linear; // ...and audible far out
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        // Doppler is off, so moving the source every frame, as PlayShockwave's caller does, never
        // shifts the pitch.
        source.dopplerLevel = 0f;
        source.Play();
        // clip.length is the duration at pitch 1, which is what this source plays at; the extra
        // second is margin past the end.
        UnityEngine.Object.Destroy(go, clip.length + 1f);
        return go;
    }

    private static AudioSource CreateSource(GameObject parent, string name, bool loop, bool spatial)
    {
        var go = new GameObject(name);
        // Passing false keeps the zero local offset, so the source sits at the parent's position.
        go.transform.SetParent(parent.transform, false);
        var source = go.AddComponent<AudioSource>();
        // With playOnAwake off, the source stays silent until PlayCharge or StartBeam assigns a
        // clip and plays it.
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = spatial ? 1f : 0f; // 0 = fully 2D for the firing player's own ears
        source.dopplerLevel = 0f;
        if (spatial)
        {
            // remote players' beams come from a world position away from the listener -
            // the sound has to fall off with distance like the beam does
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = RemoteMinDistance;
            source.maxDistance = RemoteMaxDistance;
        }
        return source;
    }
}
