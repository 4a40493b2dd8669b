/*
 * BeamLook holds the numbers a beam's shader look is driven by, and StyleDefinition bundles a look
 * with colours, width, intensity, charge scale and an optional emitter override. BeamStyles.Get
 * builds a definition the first time a style is asked for and caches it in a static dictionary.
 * Every later call for that style returns the same instance, so anything written to it is seen by
 * all callers. Build fills in the per-style values, and its Set helper writes the shared colour
 * and size fields in one step. Styles that never call Set keep white and cyan and are marked as
 * having no colour of their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AtomicBreathMod
{
    // Shader look parameters for a beam.
    public class BeamLook
    {
        /// <summary>
        /// The first three fields default to 1 and the rest to 0, so a case that sets nothing gets
        /// those values.
        /// </summary>
        public float Wobble = 1f;
        public float Spirals = 1f;
        public float Lightning = 1f;

        public float PulseAmount;
        public float PulseHz;
        public float Stutter;
        public float ZigZag;
        public float Goo;

        /// <summary>
        /// Copies all eight fields, so the receiver ends up with equal values without sharing this
        /// instance.
        /// </summary>
        public void CopyFrom(BeamLook other)
        {
            Wobble = other.Wobble;
            Spirals = other.Spirals;
            Lightning = other.Lightning;
            PulseAmount = other.PulseAmount;
            PulseHz = other.PulseHz;
            Stutter = other.Stutter;
            ZigZag = other.ZigZag;
            Goo = other.Goo;
        }
    }

    // Everything one style defines for its beam. Built lazily and cached.
    public class StyleDefinition
    {
        /// <summary>
        /// True only after Set runs. Styles built without Set keep the white and cyan defaults with
        /// this left false.
        /// </summary>
        public bool HasOwnColor;
        public Color Core = Color.white;
        public Color Glow = Color.cyan;
        public float Width = 1f;
        public float Intensity = 1f;
        /// <summary>
        /// BeamActor multiplies the configured charge time by this when it starts the charge sound.
        /// </summary>
        public float ChargeScale = 1f;
        public readonly BeamLook Look = new BeamLook();
        /// <summary>
        /// Left at its default unless a case assigns Eyes or ThreeHeads.
        /// </summary>
        public EmitterOverride Emitters;
    }

    public static class BeamStyles
    {
        /// <summary>
        /// Keyed by style, with at most one definition per style for the life of the process.
        /// </summary>
        private static readonly Dictionary<BeamStyle, StyleDefinition> Cache = new Dictionary<BeamStyle, StyleDefinition>();

        public static StyleDefinition Get(BeamStyle style)
        {
            if (Cache.TryGetValue(style, out var cached))
            {
                return cached;
            }

            // Built once; later calls take the TryGetValue path above.
            var built = Build(style);
            Cache[style] = built;
            return built;
        }

        /// <summary>
        /// Each case starts from a fresh definition, so any field a case leaves alone keeps the
        /// class default.
        /// </summary>
        private static StyleDefinition Build(BeamStyle style)
        {
            var d = new StyleDefinition();
            switch (style)
            {
                // No Set call, so this style keeps white and cyan with width, intensity and charge
                // scale at 1 and only its look changed. BeamActor also passes a muzzle flame-jet
                // value only for this style.
                case BeamStyle.ShinGodzilla:
                    d.Look.Wobble = 1.2f;
                    d.Look.Spirals = 0.6f;
                    d.Look.Lightning = 1f;
                    d.Look.PulseAmount = 0.25f;
                    d.Look.PulseHz = 3f;
                    break;
                case BeamStyle.GiganEyeLasers:
                    // Set's arguments are core, glow, width, intensity and chargeScale. Here a
                    // narrow 0.3 width and a short 0.4 charge scale are paired with eye emitters.
                    Set(d, new Color(1f, 0.9f, 0.9f), new Color(1f, 0.05f, 0.05f), 0.3f, 1.7f, 0.4f);
                    d.Emitters = EmitterOverride.Eyes;
                    d.Look.Wobble = 0.12f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0.3f;
                    d.Look.PulseAmount = 0.15f;
                    d.Look.PulseHz = 8f;
                    break;
                case BeamStyle.Mechagodzilla:
                    Set(d, new Color(0.9f, 1f, 1f), new Color(0.2f, 0.75f, 1f), 0.9f, 1.3f, 0.8f);
                    d.Look.Wobble = 0.3f;
                    d.Look.Spirals = 0.5f;
                    d.Look.Lightning = 1.6f;
                    // Stutter is 0 by default, so only the styles that assign it here get a
                    // non-zero value.
                    d.Look.Stutter = 0.6f;
                    d.Look.PulseAmount = 0.5f;
                    d.Look.PulseHz = 6f;
                    break;
                case BeamStyle.KingGhidorah:
                    Set(d, new Color(1f, 1f, 0.85f), new Color(1f, 0.8f, 0.1f), 0.7f, 1.2f, 0.9f);
                    // The only style that asks for three head emitters. It uses ZigZag instead of
                    // a pulse, so PulseAmount stays 0.
                    d.Emitters = EmitterOverride.ThreeHeads;
                    d.Look.Wobble = 0.4f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 2f;
                    d.Look.ZigZag = 1f;
                    break;
                case BeamStyle.SpaceGodzilla:
                    Set(d, new Color(1f, 0.85f, 1f), new Color(0.6f, 0.1f, 1f), 1.3f, 1.4f, 1.2f);
                    d.Look.Wobble = 1.5f;
                    d.Look.Spirals = 1.4f;
                    d.Look.Lightning = 2f;
                    d.Look.PulseAmount = 0.4f;
                    d.Look.PulseHz = 2f;
                    break;
                case BeamStyle.Destoroyah:
                    Set(d, new Color(1f, 0.85f, 0.9f), new Color(0.75f, 0.05f, 0.35f), 1.5f, 1.3f, 1.3f);
                    d.Look.Wobble = 1.8f;
                    d.Look.Spirals = 0.8f;
                    d.Look.Lightning = 0.8f;
                    d.Look.PulseAmount = 0.3f;
                    d.Look.PulseHz = 2f;
                    break;
                case BeamStyle.HeiseiSpiralRay:
                    Set(d, new Color(1f, 0.95f, 0.85f), new Color(1f, 0.2f, 0.05f), 1.2f, 1.5f, 1.4f);
                    d.Look.Wobble = 0.6f;
                    d.Look.Spirals = 2.2f;
                    d.Look.Lightning = 1f;
                    d.Look.PulseAmount = 0.3f;
                    d.Look.PulseHz = 3f;
                    break;
                case BeamStyle.Biollante:
                    Set(d, new Color(0.9f, 1f, 0.8f), new Color(0.3f, 1f, 0.15f), 1.4f, 0.9f, 1f);
                    // The largest Wobble among these cases, paired with very little lightning.
                    d.Look.Wobble = 2.5f;
                    d.Look.Spirals = 0.3f;
                    d.Look.Lightning = 0.2f;
                    d.Look.PulseAmount = 0.6f;
                    d.Look.PulseHz = 3f;
                    break;
                case BeamStyle.LegendaryGodzilla:
                    Set(d, new Color(0.9f, 1f, 1f), new Color(0.15f, 0.55f, 1f), 1.1f, 1.5f, 1.6f);
                    d.Look.Wobble = 0.8f;
                    d.Look.Spirals = 1f;
                    d.Look.Lightning = 1.2f;
                    d.Look.PulseAmount = 0.8f;
                    d.Look.PulseHz = 4f;
                    break;
                case BeamStyle.BurningGodzilla:
                    Set(d, new Color(1f, 0.95f, 0.8f), new Color(1f, 0.22f, 0.04f), 1.35f, 1.7f, 1.1f);
                    d.Look.Wobble = 1.3f;
                    d.Look.Spirals = 1.6f;
                    d.Look.Lightning = 1.4f;
                    d.Look.PulseAmount = 0.5f;
                    d.Look.PulseHz = 3f;
                    break;
                case BeamStyle.GodzillaMinusOne:
                    // Charge scale 1.9 almost doubles the charge time; for example a 2 s setting
                    // becomes 3.8 s.
                    Set(d, new Color(0.95f, 0.98f, 1f), new Color(0.2f, 0.5f, 1f), 0.95f, 1.9f, 1.9f);
                    d.Look.Wobble = 0.45f;
                    d.Look.Spirals = 0.3f;
                    d.Look.Lightning = 1.6f;
                    d.Look.PulseAmount = 0.9f;
                    d.Look.PulseHz = 5f;
                    break;
                case BeamStyle.GodzillaEarth:
                    // Wide glow at 2.1 intensity but only 0.45 width, with the highest Lightning
                    // and fastest pulse of the non-eye styles here.
                    Set(d, new Color(0.9f, 0.85f, 1f), new Color(0.35f, 0.2f, 1f), 0.45f, 2.1f, 1.4f);
                    d.Look.Wobble = 0.1f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 2.5f;
                    d.Look.Stutter = 0.2f;
                    d.Look.PulseAmount = 0.3f;
                    d.Look.PulseHz = 9f;
                    break;
                case BeamStyle.Mothra:
                    Set(d, new Color(0.9f, 1f, 0.9f), new Color(0.2f, 1f, 0.5f), 0.35f, 1.25f, 0.6f);
                    d.Emitters = EmitterOverride.Eyes;
                    d.Look.Wobble = 0.2f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0.5f;
                    d.Look.PulseAmount = 0.3f;
                    d.Look.PulseHz = 10f;
                    break;
                case BeamStyle.FireRodan:
                    Set(d, new Color(1f, 0.9f, 1f), new Color(0.8f, 0.2f, 1f), 0.8f, 1.3f, 0.9f);
                    d.Look.Wobble = 1f;
                    d.Look.Spirals = 0.8f;
                    d.Look.Lightning = 1.2f;
                    d.Look.PulseAmount = 0.35f;
                    d.Look.PulseHz = 2.5f;
                    break;
                case BeamStyle.Hedorah:
                    Set(d, new Color(1f, 0.8f, 0.7f), new Color(0.9f, 0.1f, 0.05f), 0.4f, 1.3f, 0.7f);
                    d.Emitters = EmitterOverride.Eyes;
                    d.Look.Wobble = 0.5f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0.6f;
                    d.Look.PulseAmount = 0.45f;
                    d.Look.PulseHz = 2f;
                    break;
                case BeamStyle.KiryuAbsoluteZero:
                    // The longest charge scale, 2, and the widest beam, 1.6.
                    Set(d, new Color(1f, 1f, 1f), new Color(0.6f, 0.9f, 1f), 1.6f, 1.35f, 2f);
                    d.Look.Wobble = 0.15f;
                    d.Look.Spirals = 1.2f;
                    d.Look.Lightning = 0.8f;
                    d.Look.Stutter = 0.3f;
                    d.Look.PulseAmount = 0.6f;
                    d.Look.PulseHz = 1.5f;
                    break;
                case BeamStyle.Gamera:
                    Set(d, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.45f, 0.05f), 1.4f, 1.4f, 0.8f);
                    d.Look.Wobble = 0.7f;
                    d.Look.Spirals = 0.4f;
                    d.Look.Lightning = 0.5f;
                    // PulseAmount 1 is the strongest pulse set in any case.
                    d.Look.PulseAmount = 1f;
                    d.Look.PulseHz = 2f;
                    break;
                case BeamStyle.Zilla:
                    Set(d, new Color(1f, 1f, 0.8f), new Color(0.5f, 1f, 0.1f), 1.2f, 1f, 0.5f);
                    d.Look.Wobble = 2f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0.3f;
                    d.Look.PulseAmount = 0.2f;
                    d.Look.PulseHz = 4f;
                    break;
                // This eye style, like the three-head one, uses ZigZag and sets no pulse.
                case BeamStyle.MonsterX:
                    Set(d, new Color(1f, 1f, 0.9f), new Color(1f, 0.85f, 0.2f), 0.5f, 1.4f, 0.7f);
                    d.Emitters = EmitterOverride.Eyes;
                    d.Look.Wobble = 0.3f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 2.2f;
                    d.Look.ZigZag = 1f;
                    break;
                case BeamStyle.Battra:
                    Set(d, new Color(1f, 0.85f, 1f), new Color(0.7f, 0.15f, 1f), 0.45f, 1.3f, 0.75f);
                    d.Emitters = EmitterOverride.Eyes;
                    d.Look.Wobble = 0.35f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 1.5f;
                    d.Look.ZigZag = 0.5f;
                    d.Look.PulseAmount = 0.3f;
                    d.Look.PulseHz = 6f;
                    break;
                case BeamStyle.Mechagodzilla2021:
                    Set(d, new Color(1f, 0.9f, 0.8f), new Color(1f, 0.3f, 0.05f), 1.2f, 1.7f, 1.2f);
                    d.Look.Wobble = 0.25f;
                    d.Look.Spirals = 0.6f;
                    d.Look.Lightning = 1.8f;
                    d.Look.Stutter = 0.5f;
                    d.Look.PulseAmount = 0.6f;
                    d.Look.PulseHz = 7f;
                    break;
                // Bite zeroes the three look values that default to 1. BeamActor draws a mouth
                // instead of beams for this style, but colours are still set.
                case BeamStyle.Bite:
                    Set(d, new Color(0.93f, 0.89f, 0.76f), new Color(0.6f, 0.05f, 0.05f), 1f, 1f, 1f);
                    d.Look.Wobble = 0f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0f;
                    break;
                case BeamStyle.ManInTheSuit:
                    // Very dark colours with Goo set to 1, the only case that sets it. The motion
                    // values are zeroed and charge time is cut to 0.6.
                    Set(d, new Color(0.1f, 0.09f, 0.08f), new Color(0.03f, 0.025f, 0.02f), 1f, 1f, 0.6f);
                    d.Look.Goo = 1f;
                    d.Look.Wobble = 0f;
                    d.Look.Spirals = 0f;
                    d.Look.Lightning = 0f;
                    break;
                // Any style without a case, including values added later, gets only a mild pulse
                // and keeps the default colours with HasOwnColor false.
                default:
                    d.Look.PulseAmount = 0.35f;
                    d.Look.PulseHz = 2.5f;
                    break;
            }
            return d;
        }

        /// <summary>
        /// Always sets HasOwnColor, so every style built through Set is treated as having its own
        /// colours.
        /// </summary>
        private static void Set(StyleDefinition d, Color core, Color glow, float width, float intensity, float chargeScale)
        {
            d.Core = core;
            d.Glow = glow;
            d.HasOwnColor = true;
            d.Width = width;
            d.Intensity = intensity;
            d.ChargeScale = chargeScale;
        }
    }
}
