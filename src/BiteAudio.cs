using UnityEngine;

namespace AtomicBreathMod;

/// <summary>
/// The bite's sounds: the jaws chomping on the spot, the snap of them
/// meeting, a growl while a mouthful is held, and the throw.
///
/// They are written at load time, so there is nothing to ship. The clips are
/// mono at 22.05 kHz and sized to their length.
///
/// A configured sound file is tried first for the chomp, the growl and the
/// throw; the generated clips are used only while that file is missing. The
/// snap has no configured name.
/// </summary>
public static class BiteAudio
{
    /// <summary>
    /// At this rate the clips hold 15435, 5512, 52920 and 24255 samples; the looped growl keeps
    /// 51156 once its joined tail is dropped.
    /// </summary>
    const int Rate = 22050;

    const float ChompSeconds = 0.70f;
    const float SnapSeconds = 0.25f;
    const float GrowlSeconds = 2.40f;
    const float FlingSeconds = 1.10f;

    const float ChompMinDistance = 4f;
    const float ChompMaxDistance = 120f;
    const float GrowlMinDistance = 3f;
    const float GrowlMaxDistance = 60f;

    // The fraction of the bite volume the growl sits at.
    const float GrowlVolumeFactor = 0.6f;

    const float TwoPi = Mathf.PI * 2f;

    #region Voices

    static AudioClip chompClip;
    static AudioClip snapClip;
    static AudioClip growlClip;
    static AudioClip flingClip;

    /// <summary>
    /// The product of the global and bite volume settings, so either at 0 silences the bite.
    /// </summary>
    static float Volume => BreathSettings.SoundVolume.Value * BreathSettings.BiteVolume.Value;

    #endregion

    #region Playback

    public static void PlayChomp(Vector3 position)
    {
        // When not audible, this returns before any clip is built.
        if (!BreathAudio.Audible)
        {
            return;
        }

        // The configured file is looked up on every play. The generated clip is built once, only
        // when first needed, and then cached.
        AudioClip configChomp = CustomAudio.Load(BreathSettings.BiteChompSoundName.Value);

        if (configChomp == null && chompClip == null)
        {
            chompClip = BuildChompClip();
        }

        BreathAudio.PlayOneShot(
            "BiteChompAudio",
            position,
            configChomp != null ? configChomp : chompClip,
            Volume,
            ChompMinDistance,
            ChompMaxDistance);
    }

    public static void PlaySnap(Vector3 position)
    {
        if (!BreathAudio.Audible)
        {
            return;
        }

        if (snapClip == null)
        {
            snapClip = BuildSnapClip();
        }

        // The snap plays at 0.8 of the bite volume and reuses the chomp distances.
        BreathAudio.PlayOneShot("BiteSnapAudio", position, snapClip, Volume * 0.8f, ChompMinDistance, ChompMaxDistance);
    }

    /// <summary>The rumble while a mouthful is held; stopped with the jaws.</summary>
    public static LoopingSound StartGrowl(Transform parent)
    {
        // When not audible, the clip stays null but a LoopingSound is still returned, so the
        // caller always has something to stop.
        AudioClip configGrowl = null;

        if (BreathAudio.Audible)
        {
            configGrowl = CustomAudio.Load(BreathSettings.BiteGrowlSoundName.Value);

            // The generated growl is the fallback only: a configured file
            // replaces it entirely.
            if (configGrowl == null)
            {
                if (growlClip == null)
                {
                    growlClip = BuildGrowlClip();
                }

                configGrowl = growlClip;
            }
        }

        return new LoopingSound(
            parent,
            "BiteGrowlAudio",
            configGrowl,
            Volume * GrowlVolumeFactor,
            GrowlMinDistance,
            GrowlMaxDistance);
    }

    /// <summary>The jaws opening and the prop going the other way.</summary>
    public static void PlayFling(Vector3 position)
    {
        if (!BreathAudio.Audible)
        {
            return;
        }

        AudioClip configFlingSound = CustomAudio.Load(BreathSettings.BiteFlingSoundName.Value);

        if (configFlingSound == null && flingClip == null)
        {
            flingClip = BuildFlingClip();
        }

        BreathAudio.PlayOneShot(
            "BiteFlingAudio",
            position,
            configFlingSound != null ? configFlingSound : flingClip,
            Volume,
            ChompMinDistance,
            ChompMaxDistance);
    }

    #endregion

    #region Synthesis

    /// <summary>
    /// The snap: a falling click of the jaws closing, a low knock of weight
    /// behind it, and short voiced blips under it.
    /// </summary>
    static AudioClip BuildChompClip()
    {
        int sampleRate = Rate;
        int count = (int)(sampleRate * ChompSeconds);
        var data = new float[count];
        // The fixed seed makes the clip identical on every load.
        var random = new System.Random(77);

        float low = 0f;
        float middle = 0f;
        float toneEnv = 0f;
        float tonePhase = 0f;
        float toneFrequency = 0f;
        float clickPhase = 0f;

        for (int i = 0; i < count; i++)
        {
            float t = (float)i / sampleRate;
            float noise = (float)random.NextDouble() * 2f - 1f;

            // The click falls from 160 Hz to 45 Hz almost at once.
            float clickFrequency = Mathf.Lerp(160f, 45f, Mathf.Clamp01(t * 12f));
            // Phase is accumulated rather than computed from t, so the sweep changes pitch without
            // jumps. The fall is complete after about 83 ms.
            clickPhase += TwoPi * clickFrequency / sampleRate;
            float click = Mathf.Sin(clickPhase) * Mathf.Exp(-t * 9f) * 1.2f;

            // A noise burst under it: the sharp edge of the two jaws meeting.
            float mouth = Mathf.Exp(-t * 180f) * noise * 1.5f;

            // The weight comes up a beat later and dies away, which is what
            // keeps the snap from ringing.
            low += 0.08f * (noise - low);
            // Two one-pole low-passes. Their difference keeps a band of the noise.
            middle += 0.30f * (noise - middle);
            // The gate ramps up over 25 ms, then decays.
            float gate = Mathf.Clamp01(t * 40f) * Mathf.Exp(-t * 5f);
            float knock = (middle - low) * gate * 1.4f;

            // Short random tones under it all.
            if (t < 0.5f && random.NextDouble() < 60.0 / sampleRate)
            {
                // New tones start on average 60 times a second, and only in the first 0.5 s.
                toneFrequency = 300f + (float)random.NextDouble() * 900f;
                toneEnv = 0.4f + 0.6f * (float)random.NextDouble();
                tonePhase = 0f;
            }

            float voice = 0f;

            if (toneEnv > 0.001f)
            {
                tonePhase += TwoPi * toneFrequency / sampleRate;
                voice = Mathf.Sin(tonePhase) * toneEnv;
                // At 0.996 per sample, a tone starting at 0.4 to 1.0 falls below 0.001 after about
                // 70 to 80 ms.
                toneEnv *= 0.996f;
            }

            // Tanh soft-clips the sum, so the output stays within ±0.9.
            data[i] = (float)System.Math.Tanh((click + mouth + knock + voice * 0.6f) * 1.1f) * 0.9f;
        }

        return BreathAudio.MakeClip("BiteChomp", data);
    }

    /// <summary>Just the click, for the sound of them meeting in the air.</summary>
    static AudioClip BuildSnapClip()
    {
        int sampleRate = Rate;
        int count = (int)(sampleRate * SnapSeconds);
        var data = new float[count];
        var random = new System.Random(78);

        float phase = 0f;

        for (int i = 0; i < count; i++)
        {
            float t = (float)i / sampleRate;
            float noise = (float)random.NextDouble() * 2f - 1f;

            float frequency = Mathf.Lerp(220f, 70f, Mathf.Clamp01(t * 20f));
            phase += TwoPi * frequency / sampleRate;

            float tone = Mathf.Sin(phase) * Mathf.Exp(-t * 18f);
            float crack = Mathf.Exp(-t * 220f) * noise * 1.6f;

            // Bounded to ±0.8 by the tanh.
            data[i] = (float)System.Math.Tanh(tone + crack) * 0.8f;
        }

        return BreathAudio.MakeClip("BiteSnap", data);
    }

    /// <summary>
    /// A long growl: a low sawtooth on a slightly wandering pitch, through a
    /// saturation tank, with a slow swell. Filtered noise adds the gravel.
    /// Made seamless so it can be played on a loop.
    /// </summary>
    static AudioClip BuildGrowlClip()
    {
        int sampleRate = Rate;
        int count = (int)(sampleRate * GrowlSeconds);
        var data = new float[count];
        var random = new System.Random(79);

        float phaseLow = 0f;
        float phaseHigh = 0f;
        float gravel = 0f;

        for (int i = 0; i < count; i++)
        {
            float t = (float)i / sampleRate;
            float noise = (float)random.NextDouble() * 2f - 1f;

            // A very slow one-pole low-pass, so the gravel is a low rumble rather than hiss.
            gravel += 0.02f * (noise - gravel);

            // A slow wobble on the pitch.
            float wobble = 1f +
                0.050f * Mathf.Sin(TwoPi * 5.5f * t) +
                0.020f * Mathf.Sin(TwoPi * 13f * t);

            // 71 Hz is not a multiple of 48 Hz, so the two voices beat against each other.
            phaseLow += TwoPi * 48f * wobble / sampleRate;
            phaseHigh += TwoPi * 71f * wobble / sampleRate;

            float saw = 0f;

            // Seven harmonics at 1/h make a band-limited sawtooth. At 48 Hz the top harmonic is
            // 336 Hz.
            for (int h = 1; h <= 7; h++)
            {
                saw += Mathf.Sin(phaseLow * h) / h;
            }

            saw = saw / 2.6f + Mathf.Sin(phaseHigh) * 0.25f;

            // The tank: saturate hard so the timbre stops tracking the pitch.
            float tank = (float)System.Math.Tanh(saw * 3.5f) * 0.7f;

            // The chuckle: a slow swell, never fully off.
            float swell = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(TwoPi * 11f * t));

            data[i] = ((tank * swell) + gravel * 2.2f) * 0.8f;
        }

        // Over 2.4 s the 5.5, 13 and 11 Hz cycles do not finish whole (13.2, 31.2 and 26.4). The
        // raw ends would not meet, so they are joined here before looping.
        BreathAudio.MakeSeamless(ref data);

        return BreathAudio.MakeClip("BiteGrowl", data);
    }

    /// <summary>A rush of air with a short roar under it as the jaws open.</summary>
    static AudioClip BuildFlingClip()
    {
        int sampleRate = Rate;
        int count = (int)(sampleRate * FlingSeconds);
        var data = new float[count];
        var random = new System.Random(80);

        float low = 0f;
        float middle = 0f;
        float phase = 0f;

        for (int i = 0; i < count; i++)
        {
            float t = (float)i / sampleRate;
            float noise = (float)random.NextDouble() * 2f - 1f;

            // Air rushing out: a filter pair swept from low to high.
            float frequency = Mathf.Lerp(250f, 3200f, Mathf.Clamp01(t * 2.2f));
            // This is the one-pole coefficient for the swept cutoff. It is about 0.069 at 250 Hz
            // and 0.60 at 3200 Hz, and the sweep ends near 0.45 s.
            float alpha = 1f - Mathf.Exp(-TwoPi * frequency / sampleRate);
            low += alpha * (noise - low);
            // The second pole is slower, so low minus middle removes the lowest part of the noise.
            middle += alpha * 0.3f * (low - middle);

            // The gate opens over 100 ms, then fades.
            float gate = Mathf.Clamp01(t * 10f) * Mathf.Exp(-t * 3.2f);
            float whoosh = (low - middle) * gate * 2.2f;

            // And a second, lower voice coming up under it as the mouth
            // opens, so the fling reads as the dragon and not the wind.
            float toneFrequency = Mathf.Lerp(90f, 140f, Mathf.Clamp01(t * 3f)) *
                (1f + 0.04f * Mathf.Sin(TwoPi * 7f * t));

            // The pitch rises from 90 to 140 Hz over the first 0.33 s, with a 4% wobble at 7 Hz.
            phase += TwoPi * toneFrequency / sampleRate;

            float voice = 0f;

            for (int h = 1; h <= 6; h++)
            {
                voice += Mathf.Sin(phase * h) / h;
            }

            voice = (float)System.Math.Tanh(voice * 2f) *
                Mathf.Clamp01(t * 20f) * Mathf.Exp(-t * 4f) * 0.8f;

            // Tanh bounds the mix to ±0.9.
            data[i] = (float)System.Math.Tanh(whoosh + voice) * 0.9f;
        }

        return BreathAudio.MakeClip("BiteFling", data);
    }

    #endregion
}
