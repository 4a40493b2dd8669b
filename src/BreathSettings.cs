/*
 * Holds every configurable value of the mod as static MelonLoader preference entries, split across
 * three categories registered by InitializeBite, Initialize and InitializeExtra. Each entry field
 * stays null until its initializer runs. The derived properties that read an entry's Value (the
 * enum casts, EffectiveBeamWidth and the key mappings) therefore work only after the matching
 * initializer has been called, while the per-style lookups survive a missing array by falling
 * back. Save writes the stored values out. ShiftHue and GetPalette turn a colour preset and a hue
 * offset into core and glow colours, with the rainbow preset animated from Time.time.
 */
using MelonLoader;
using UnityEngine;

namespace AtomicBreathMod
{
    /// <summary>
    /// Static and never instantiated, so every part of the mod reads and writes the same entry
    /// objects, and a change to an entry's Value is seen by all readers on their next access.
    /// </summary>
    public static class BreathSettings
    {
        /// <summary>
        /// Bite entries, assigned only by InitializeBite and null until it runs.
        /// </summary>
        public static MelonPreferences_Entry<bool> BiteWhenClose;
        public static MelonPreferences_Entry<float> BiteRange;
        public static MelonPreferences_Entry<float> BiteConeDegrees;
        public static MelonPreferences_Entry<float> BiteHoldSeconds;
        public static MelonPreferences_Entry<bool> BiteAutoFling;
        public static MelonPreferences_Entry<float> BiteDamage;
        public static MelonPreferences_Entry<float> BiteHoldDamagePerSecond;
        public static MelonPreferences_Entry<float> BiteFlingDamage;
        public static MelonPreferences_Entry<float> BiteShakeStrength;
        public static MelonPreferences_Entry<float> BiteFlingSpeed;
        public static MelonPreferences_Entry<float> BiteFlingLift;
        public static MelonPreferences_Entry<float> BiteFlingSpin;
        public static MelonPreferences_Entry<float> BiteMaxMass;
        public static MelonPreferences_Entry<bool> BiteHurtsPlayers;
        public static MelonPreferences_Entry<float> BitePlayerDamagePercent;
        public static MelonPreferences_Entry<float> BitePlayerPush;
        public static MelonPreferences_Entry<float> BiteCooldownSeconds;
        public static MelonPreferences_Entry<bool> BiteJawsVisible;
        public static MelonPreferences_Entry<float> BiteJawScale;
        public static MelonPreferences_Entry<float> BiteVolume;
        public static MelonPreferences_Entry<string> BiteChompSoundName;
        public static MelonPreferences_Entry<string> BiteGrowlSoundName;
        public static MelonPreferences_Entry<string> BiteFlingSoundName;

        /// <summary>
        /// MelonLoader treats the first argument of each CreateEntry as the stored key, the second
        /// as the value used when nothing is saved yet, and the third as the label shown to the
        /// user. Changing a key string leaves any previously saved value unread, and the default
        /// takes over.
        /// </summary>
        public static void InitializeBite()
        {
            // The bite settings use their own category, separate from CategoryId and the V3
            // category. InitializeBite depends only on the BuiltInSoundName constant, so it can
            // run before or after the other two initializers.
            var category = MelonPreferences.CreateCategory("AtomicBreathBite", "Atomic Breath Bite");

            BiteWhenClose = category.CreateEntry("BiteWhenClose", false, "Bite Instead Of Beam When Something Is Close");
            BiteRange = category.CreateEntry("BiteRange", 3f, "Bite Range (Meters)");
            BiteConeDegrees = category.CreateEntry("BiteConeDegrees", 50f, "Bite Cone (Degrees)");
            BiteHoldSeconds = category.CreateEntry("BiteHoldSeconds", 2.5f, "Hold In Jaws Seconds");
            BiteAutoFling = category.CreateEntry("BiteAutoFling", true, "Fling Automatically When Hold Ends");
            BiteDamage = category.CreateEntry("BiteDamage", 60f, "Chomp Damage");
            BiteHoldDamagePerSecond = category.CreateEntry("BiteHoldDamagePerSecond", 40f, "Damage Per Second While Held");
            BiteFlingDamage = category.CreateEntry("BiteFlingDamage", 40f, "Fling Damage");
            BiteShakeStrength = category.CreateEntry("BiteShakeStrength", 1f, "Shake Strength");
            BiteFlingSpeed = category.CreateEntry("BiteFlingSpeed", 28f, "Fling Speed (m/s)");
            BiteFlingLift = category.CreateEntry("BiteFlingLift", 0.45f, "Fling Upward Amount");
            BiteFlingSpin = category.CreateEntry("BiteFlingSpin", 12f, "Fling Spin");
            BiteMaxMass = category.CreateEntry("BiteMaxMass", 600f, "Heaviest Thing You Can Hold (kg)");
            BiteHurtsPlayers = category.CreateEntry("BiteHurtsPlayers", true, "Bite Hurts Other Players (Fusion)");
            // Unlike BiteDamage, the label gives this as a share of the victim's health, so 35
            // means 35 percent of health rather than 35 points.
            BitePlayerDamagePercent = category.CreateEntry("BitePlayerDamagePercent", 35f, "Bite Damage To Players (% Of Health)");
            BitePlayerPush = category.CreateEntry("BitePlayerPush", 22f, "Bite Throw On Players (m/s)");
            BiteCooldownSeconds = category.CreateEntry("BiteCooldownSeconds", 0.8f, "Bite Cooldown Seconds");
            BiteJawsVisible = category.CreateEntry("BiteJawsVisible", true, "Show Jaws");
            BiteJawScale = category.CreateEntry("BiteJawScale", 1f, "Jaw Size");
            BiteVolume = category.CreateEntry("BiteVolume", 1f, "Bite Volume");
            // All three bite sound entries default to BuiltInSoundName, the same sentinel the
            // style sound getters further down return as their fallback.
            BiteChompSoundName = category.CreateEntry("BiteChompSoundName", BuiltInSoundName, "Chomp Sound File");
            BiteGrowlSoundName = category.CreateEntry("BiteGrowlSoundName", BuiltInSoundName, "Growl Sound File");
            BiteFlingSoundName = category.CreateEntry("BiteFlingSoundName", BuiltInSoundName, "Fling Sound File");
        }
        /// <summary>
        /// Category key used only by Initialize. The bite and V3 categories pass their keys as
        /// string literals instead.
        /// </summary>
        private const string CategoryId = "AtomicBreath";

        // Rainbow cycles this many times per second.
        private const float RainbowCyclesPerSecond = 0.35f;

        /// <summary>
        /// Stored as an int and cast to BreathColor by CurrentColor. The cast does no range check,
        /// so a stored number that matches no member reaches GetPalette's default case.
        /// </summary>
        public static MelonPreferences_Entry<int> ColorIndex;
        /// <summary>
        /// Saved under the key "TriggerMode" rather than the field's name, and read through
        /// CurrentTriggerMode.
        /// </summary>
        public static MelonPreferences_Entry<int> TriggerModeIndex;
        public static MelonPreferences_Entry<float> DamagePerSecond;
        public static MelonPreferences_Entry<float> PushForce;

        /// <summary>
        /// Core beam, effect, nuke and sound entries, assigned only by Initialize.
        /// </summary>
        public static MelonPreferences_Entry<bool> DamageEnabled;
        public static MelonPreferences_Entry<bool> ProtectPlayer;
        public static MelonPreferences_Entry<float> BeamLength;
        /// <summary>
        /// The entry can hold any saved number. EffectiveBeamWidth is the clamped view of it,
        /// bounded by MinBeamWidth and MaxBeamWidth.
        /// </summary>
        public static MelonPreferences_Entry<float> BeamWidth;
        public static MelonPreferences_Entry<float> BeamSeconds;
        public static MelonPreferences_Entry<float> BeamExtendSeconds;
        public static MelonPreferences_Entry<float> BeamSmoothing;
        public static MelonPreferences_Entry<float> MouthForwardOffset;
        public static MelonPreferences_Entry<float> CooldownSeconds;

        public static MelonPreferences_Entry<bool> SpiralsEnabled;
        public static MelonPreferences_Entry<bool> SmokeEnabled;
        public static MelonPreferences_Entry<bool> ChargeGlowEnabled;
        public static MelonPreferences_Entry<float> ChargeSeconds;
        public static MelonPreferences_Entry<float> ChargeGlowStrength;

        public static MelonPreferences_Entry<bool> NukeEnabled;
        public static MelonPreferences_Entry<float> NukeDamage;
        public static MelonPreferences_Entry<float> NukeRadius;
        public static MelonPreferences_Entry<float> NukeCloudHeight;
        public static MelonPreferences_Entry<float> NukePushForce;
        public static MelonPreferences_Entry<float> NukeDelaySeconds;
        public static MelonPreferences_Entry<bool> NukeUsesBreathColor;

        public static MelonPreferences_Entry<bool> SoundEnabled;
        public static MelonPreferences_Entry<float> SoundVolume;

        // "Built-in" means: no external sound file, use the built-in clip.
        public const string BuiltInSoundName = "Built-in";
        /// <summary>
        /// Public, while the matching minimum below is private and read only by EffectiveBeamWidth.
        /// </summary>
        public const float MaxBeamWidth = 20f;
        private const float MinBeamWidth = 0.25f;

        /// <summary>
        /// Must run before anything reads CurrentColor or CurrentTriggerMode, because those
        /// dereference ColorIndex and TriggerModeIndex without a null check.
        /// </summary>
        public static void Initialize()
        {
            var category = MelonPreferences.CreateCategory(CategoryId, "Atomic Breath");

            ColorIndex = category.CreateEntry("ColorIndex", 0, "Color Preset");
            TriggerModeIndex = category.CreateEntry("TriggerMode", 0, "Trigger Mode");
            DamagePerSecond = category.CreateEntry("DamagePerSecond", 5000f, "Damage Per Second");
            PushForce = category.CreateEntry("PushForce", 60f, "Push Force");
            DamageEnabled = category.CreateEntry("DamageEnabled", true, "Damage Enabled");
            ProtectPlayer = category.CreateEntry("ProtectPlayer", true, "Protect Player While Breathing");
            BeamLength = category.CreateEntry("BeamLength", 120f, "Beam Length");
            BeamWidth = category.CreateEntry("BeamWidth", 1f, "Beam Width");
            BeamSeconds = category.CreateEntry("BeamSeconds", 4f, "Beam Seconds");
            BeamExtendSeconds = category.CreateEntry("BeamExtendSeconds", 0.35f, "Beam Extend Seconds");
            BeamSmoothing = category.CreateEntry("BeamSmoothing", 0.12f, "Beam Smoothing");
            MouthForwardOffset = category.CreateEntry("MouthForwardOffset", 0.5f, "Mouth Forward Offset");
            CooldownSeconds = category.CreateEntry("CooldownSeconds", 2f, "Cooldown Seconds");

            SpiralsEnabled = category.CreateEntry("SpiralsEnabled", true, "Spiral Energy");
            SmokeEnabled = category.CreateEntry("SmokeEnabled", true, "Smoke Enabled");
            ChargeGlowEnabled = category.CreateEntry("ChargeGlowEnabled", true, "Charge Glow");
            ChargeSeconds = category.CreateEntry("ChargeSeconds", 2f, "Charge Seconds");
            ChargeGlowStrength = category.CreateEntry("ChargeGlowStrength", 1f, "Charge Glow Strength");

            NukeEnabled = category.CreateEntry("NukeEnabled", false, "Nuke Enabled");
            // This raw damage default of one million is separate from the nuke's damage to
            // players. That is a percentage entry created in InitializeExtra.
            NukeDamage = category.CreateEntry("NukeDamage", 1000000f, "Nuke Damage");
            NukeRadius = category.CreateEntry("NukeRadius", 70f, "Nuke Radius");
            NukeCloudHeight = category.CreateEntry("NukeCloudHeight", 90f, "Nuke Cloud Height");
            NukePushForce = category.CreateEntry("NukePushForce", 60f, "Nuke Push Force");
            NukeDelaySeconds = category.CreateEntry("NukeDelaySeconds", 0.6f, "Nuke Delay Seconds");
            NukeUsesBreathColor = category.CreateEntry("NukeUsesBreathColor", true, "Nuke Uses Breath Color");

            SoundEnabled = category.CreateEntry("SoundEnabled", true, "Sound Enabled");
            SoundVolume = category.CreateEntry("SoundVolume", 0.8f, "Sound Volume");
        }

        /// <summary>
        /// Saving is global: MelonPreferences.Save writes every registered category, not only the
        /// three created in this class.
        /// </summary>
        public static void Save()
        {
            MelonPreferences.Save();
        }

        /// <summary>
        /// Both enum properties read the entry on each access with no caching, so a changed setting
        /// applies on the next read.
        /// </summary>
        public static BreathColor CurrentColor => (BreathColor)ColorIndex.Value;
        public static TriggerMode CurrentTriggerMode => (TriggerMode)TriggerModeIndex.Value;

        /// <summary>
        /// Spins the hue of a colour without changing its saturation or brightness.
        /// Alpha is preserved.
        /// </summary>
        public static Color ShiftHue(Color color, float degrees)
        {
            // Offsets under half a degree in either direction return the input unchanged and skip
            // the HSV round trip. A zero shift falls into this case.
            if (Mathf.Abs(degrees) < 0.5f)
            {
                return color;
            }

            Color.RGBToHSV(color, out float h, out float s, out float v);
            // Degrees become a fraction of the hue wheel, and Mathf.Repeat wraps the sum into 0..1
            // in both directions. For example, h 0.9 plus 72 degrees gives 1.1, which wraps to
            // 0.1, and h 0.1 minus 72 degrees gives -0.1, which wraps to 0.9.
            Color shifted = Color.HSVToRGB(Mathf.Repeat(h + degrees / 360f, 1f), s, v);
            // The HSV conversion carries no alpha and returns an opaque colour, so the original
            // alpha is copied back here. Without this, a translucent input would come back fully
            // opaque.
            shifted.a = color.a;
            return shifted;
        }

        /// <summary>
        /// Every branch assigns both out parameters, including the default branch used for unlisted
        /// or out-of-range presets. Each core is a near-white tint and each glow a strongly
        /// coloured hue, and all results have alpha 1.
        /// </summary>
        public static void GetPalette(BreathColor preset, out Color core, out Color glow)
        {
            switch (preset)
            {
                case BreathColor.BurningRed:
                    core = new Color(1f, 0.9f, 0.8f, 1f);
                    glow = new Color(1f, 0.15f, 0.05f, 1f);
                    break;
                case BreathColor.ToxicGreen:
                    core = new Color(0.9f, 1f, 0.85f, 1f);
                    glow = new Color(0.2f, 1f, 0.15f, 1f);
                    break;
                case BreathColor.Purple:
                    core = new Color(0.95f, 0.85f, 1f, 1f);
                    glow = new Color(0.6f, 0.15f, 1f, 1f);
                    break;
                case BreathColor.Orange:
                    core = new Color(1f, 0.95f, 0.8f, 1f);
                    glow = new Color(1f, 0.5f, 0.05f, 1f);
                    break;
                case BreathColor.Gold:
                    core = new Color(1f, 1f, 0.85f, 1f);
                    glow = new Color(1f, 0.8f, 0.1f, 1f);
                    break;
                case BreathColor.Pink:
                    core = new Color(1f, 0.9f, 0.95f, 1f);
                    glow = new Color(1f, 0.3f, 0.7f, 1f);
                    break;
                case BreathColor.Rainbow:
                {
                    // Rainbow is the only preset that depends on time. The hue advances by
                    // RainbowCyclesPerSecond for each second of Time.time, so one full cycle takes
                    // about 2.86 seconds; at Time.time 2 the hue is 0.7. The colours animate only
                    // if the caller requests the palette again each frame.
                    float hue = Mathf.Repeat(Time.time * RainbowCyclesPerSecond, 1f);
                    // Core starts from a low-saturation version of the hue and is then pulled 40
                    // percent of the way toward white. This keeps it far paler than the glow,
                    // which uses 0.95 saturation.
                    core = Color.Lerp(Color.HSVToRGB(hue, 0.35f, 1f), Color.white, 0.4f);
                    glow = Color.HSVToRGB(hue, 0.95f, 1f);
                    break;
                }
                case BreathColor.RealisticPlasma:
                    // A believable plasma-shot look: warm white-yellow core, deep orange glow.
                    core = new Color(1f, 0.97f, 0.85f, 1f);
                    glow = new Color(1f, 0.42f, 0.06f, 1f);
                    break;
                case BreathColor.CyanBlast:
                    core = new Color(0.85f, 1f, 1f, 1f);
                    glow = new Color(0.0f, 1f, 0.9f, 1f);
                    break;
                case BreathColor.LimeBlast:
                    core = new Color(0.95f, 1f, 0.8f, 1f);
                    glow = new Color(0.65f, 1f, 0.1f, 1f);
                    break;
                case BreathColor.Magenta:
                    core = new Color(1f, 0.85f, 1f, 1f);
                    glow = new Color(1f, 0.1f, 0.9f, 1f);
                    break;
                case BreathColor.Crimson:
                    core = new Color(1f, 0.8f, 0.8f, 1f);
                    glow = new Color(0.8f, 0.02f, 0.1f, 1f);
                    break;
                case BreathColor.Teal:
                    core = new Color(0.85f, 1f, 0.95f, 1f);
                    glow = new Color(0.05f, 0.7f, 0.6f, 1f);
                    break;
                case BreathColor.White:
                    core = new Color(1f, 1f, 1f, 1f);
                    glow = new Color(0.75f, 0.85f, 1f, 1f);
                    break;
                // Reached for any value not handled above, including ints from ColorIndex that
                // match no BreathColor member.
                default:
                    core = new Color(0.9f, 1f, 1f, 1f);
                    glow = new Color(0.1f, 0.6f, 1f, 1f);
                    break;
            }
        }

        /// <summary>
        /// Depends on BeamStyleIndex, which InitializeExtra creates, so this property needs that
        /// initializer first. The cast is unchecked like the other enum properties.
        /// </summary>
        public static BeamStyle CurrentBeamStyle => (BeamStyle)BeamStyleIndex.Value;
        /// <summary>
        /// Clamps instead of using the stored width directly. For example, 0.1 becomes 0.25, 50
        /// becomes 20, and 1 passes unchanged.
        /// </summary>
        public static float EffectiveBeamWidth => Mathf.Clamp(BeamWidth.Value, MinBeamWidth, MaxBeamWidth);

        // ----------------------------------------------------------------------
        // Extra customization
        // ----------------------------------------------------------------------
        public static MelonPreferences_Entry<int> BeamStyleIndex;
        /// <summary>
        /// Entries from here down are assigned only by InitializeExtra and are null before it runs.
        /// </summary>
        public static MelonPreferences_Entry<bool> FollowEmitter;
        public static MelonPreferences_Entry<bool> RealisticHeat;
        public static MelonPreferences_Entry<float> ShinGasSeconds;
        public static MelonPreferences_Entry<float> ShinFireSeconds;
        public static MelonPreferences_Entry<bool> PlayerDamageEnabled;
        public static MelonPreferences_Entry<float> PlayerDamagePerSecond;
        public static MelonPreferences_Entry<float> BeamPlayerDamagePerSecond;
        public static MelonPreferences_Entry<float> BeamPlayerPush;
        public static MelonPreferences_Entry<float> NukePlayerDamagePercent;
        public static MelonPreferences_Entry<bool> FloorCracksEnabled;
        public static MelonPreferences_Entry<float> CrackLifetimeSeconds;
        public static MelonPreferences_Entry<float> ShinParticleDensity;
        public static MelonPreferences_Entry<float> ShinGasRadius;
        public static MelonPreferences_Entry<float> ShinGasSpreadSeconds;
        public static MelonPreferences_Entry<float> ShinIgniteDelaySeconds;
        public static MelonPreferences_Entry<float> ShinFireDurationSeconds;
        public static MelonPreferences_Entry<float> ShinFireDamagePerSecond;
        public static MelonPreferences_Entry<bool> ShinFireHurtsPlayers;
        public static MelonPreferences_Entry<bool> ShinTailEnabled;
        public static MelonPreferences_Entry<float> ShinTailDelaySeconds;
        public static MelonPreferences_Entry<float> ShinTailBeamSeconds;
        /// <summary>
        /// Both indices are stored as ints and translated to Unity KeyCodes by TestKeyCode and
        /// PolyBlankKeyCode.
        /// </summary>
        public static MelonPreferences_Entry<int> TestKeyIndex;
        public static MelonPreferences_Entry<int> PolyBlankKeyIndex;
        public static MelonPreferences_Entry<float> TriggerHoldSeconds;
        public static MelonPreferences_Entry<bool> StyleUsesOwnColor;
        public static MelonPreferences_Entry<bool> BeamPulsesEnabled;
        public static MelonPreferences_Entry<float> BeamPulseSpeed;
        public static MelonPreferences_Entry<bool> ImpactRingsEnabled;
        public static MelonPreferences_Entry<float> BeamWobble;
        public static MelonPreferences_Entry<bool> LightningEnabled;
        public static MelonPreferences_Entry<float> HueShift;
        public static MelonPreferences_Entry<bool> ModEnabled;
        public static MelonPreferences_Entry<int> EmitterModeIndex;
        public static MelonPreferences_Entry<float> GlowIntensity;
        public static MelonPreferences_Entry<bool> ClashEnabled;
        public static MelonPreferences_Entry<float> ClashMinSeconds;
        public static MelonPreferences_Entry<float> ClashMaxSeconds;
        public static MelonPreferences_Entry<float> ClashExplosionChance;
        public static MelonPreferences_Entry<bool> FusionSyncEnabled;
        public static MelonPreferences_Entry<float> ChargeVolume;
        public static MelonPreferences_Entry<float> BeamVolume;
        public static MelonPreferences_Entry<float> NukeVolume;
        public static MelonPreferences_Entry<string> ChargeSoundName;
        public static MelonPreferences_Entry<string> BeamSoundName;
        public static MelonPreferences_Entry<string> NukeSoundName;
        public static MelonPreferences_Entry<string> FireSoundName;
        public static MelonPreferences_Entry<string> ClashSoundName;
        public static MelonPreferences_Entry<float> FireVolume;
        public static MelonPreferences_Entry<float> ClashVolume;
        /// <summary>
        /// Sized in InitializeExtra to the number of BeamStyle names, with one entry per style. The
        /// getters below index them by the style's numeric value.
        /// </summary>
        public static MelonPreferences_Entry<string>[] StyleBeamSoundNames;
        public static MelonPreferences_Entry<string>[] StyleChargeSoundNames;
        public static MelonPreferences_Entry<bool> RecoilEnabled;
        public static MelonPreferences_Entry<float> RecoilForce;
        public static MelonPreferences_Entry<bool> NukeAtBeamEnd;
        public static MelonPreferences_Entry<bool> NukeFlashEnabled;
        public static MelonPreferences_Entry<bool> FalloutFiresEnabled;
        public static MelonPreferences_Entry<bool> NukeBlastEverything;
        public static MelonPreferences_Entry<bool> NukeBlastPlayer;
        public static MelonPreferences_Entry<float> NukeBlastLift;
        public static MelonPreferences_Entry<bool> FalloutEnabled;
        public static MelonPreferences_Entry<float> FalloutSeconds;
        public static MelonPreferences_Entry<float> FalloutRainAmount;
        public static MelonPreferences_Entry<bool> NukeRadiationEnabled;
        public static MelonPreferences_Entry<float> RadiationSeconds;
        public static MelonPreferences_Entry<float> RadiationPlayerDamagePerSecond;
        public static MelonPreferences_Entry<float> RadiationNpcDamagePerSecond;
        public static MelonPreferences_Entry<float> GooRange;
        public static MelonPreferences_Entry<float> GooStickSeconds;
        public static MelonPreferences_Entry<float> GooPlayerBurnPerSecond;
        public static MelonPreferences_Entry<float> GooNpcBurnPerSecond;
        public static MelonPreferences_Entry<bool> ShockwaveSoundEnabled;
        public static MelonPreferences_Entry<string> ShockwaveSoundName;
        public static MelonPreferences_Entry<string> RainSoundName;
        public static MelonPreferences_Entry<float> BeamPitch;
        public static MelonPreferences_Entry<float> ChargePitch;
        public static MelonPreferences_Entry<float> BeamGrit;
        public static MelonPreferences_Entry<float> BeamTone;
        public static MelonPreferences_Entry<float> BeamRumble;
        public static MelonPreferences_Entry<float> BeamHiss;
        /// <summary>
        /// Parallel to StyleBeamSoundNames and read through GetStyleBeamPitch, which falls back to
        /// 1 when no entry matches.
        /// </summary>
        public static MelonPreferences_Entry<float>[] StyleBeamPitches;

        // Maps the stored avatar-swap key selection to the game's KeyCode.
        public static KeyCode PolyBlankKeyCode
        {
            // Maps each listed AvatarKey to the KeyCode with the same name. Any stored value
            // without a case yields KeyCode.None, so a bad index produces no usable key rather
            // than an exception.
            get
            {
                switch (CurrentPolyBlankKey)
                {
                    case AvatarKey.F1: return KeyCode.F1;
                    case AvatarKey.F2: return KeyCode.F2;
                    case AvatarKey.F4: return KeyCode.F4;
                    case AvatarKey.F6: return KeyCode.F6;
                    case AvatarKey.F7: return KeyCode.F7;
                    case AvatarKey.F8: return KeyCode.F8;
                    case AvatarKey.F10: return KeyCode.F10;
                    case AvatarKey.F11: return KeyCode.F11;
                    case AvatarKey.F12: return KeyCode.F12;
                    case AvatarKey.Home: return KeyCode.Home;
                    case AvatarKey.End: return KeyCode.End;
                    case AvatarKey.Insert: return KeyCode.Insert;
                    case AvatarKey.PageUp: return KeyCode.PageUp;
                    case AvatarKey.PageDown: return KeyCode.PageDown;
                    default: return KeyCode.None;
                }
            }
        }


        /// <summary>
        /// Both key properties cast the stored index without checking it. The switches in
        /// TestKeyCode and PolyBlankKeyCode absorb values that have no case.
        /// </summary>
        public static TestKey CurrentTestKey => (TestKey)TestKeyIndex.Value;
        public static AvatarKey CurrentPolyBlankKey => (AvatarKey)PolyBlankKeyIndex.Value;

        public static KeyCode TestKeyCode
        {
            get
            {
                // Follows the same pattern as PolyBlankKeyCode over a different set of keys. Which
                // key the default index 1 selects depends on the member order of TestKey.
                switch (CurrentTestKey)
                {
                    case TestKey.F3: return KeyCode.F3;
                    case TestKey.F5: return KeyCode.F5;
                    case TestKey.F9: return KeyCode.F9;
                    case TestKey.RightBracket: return KeyCode.RightBracket;
                    case TestKey.LeftBracket: return KeyCode.LeftBracket;
                    case TestKey.Backslash: return KeyCode.Backslash;
                    default: return KeyCode.None;
                }
            }
        }

        // Pitch saved for a style's beam sound (1 when none is stored).
        public static float GetStyleBeamPitch(BeamStyle style)
        {
            // Uses the style's numeric value as the array position. This matches the order in
            // which InitializeExtra created the entries only while the BeamStyle members run 0, 1,
            // 2 and so on, because Enum.GetNames lists members by value.
            int index = (int)style;
            // A null array (before InitializeExtra) or an index outside it returns a neutral pitch
            // of 1. For example, index 7 with five styles returns 1.
            if (StyleBeamPitches == null || index < 0 || index >= StyleBeamPitches.Length)
            {
                return 1f;
            }
            return StyleBeamPitches[index].Value;
        }

        // Sound selected for a style (falls back to built-in).
        public static string GetStyleBeamSound(BeamStyle style)
        {
            // Uses the same guard as the pitch lookup, but the fallback is BuiltInSoundName.
            // Callers therefore get the built-in clip before initialization or for an unknown
            // style.
            int index = (int)style;
            if (StyleBeamSoundNames == null || index < 0 || index >= StyleBeamSoundNames.Length)
            {
                return BuiltInSoundName;
            }
            return StyleBeamSoundNames[index].Value;
        }

        /// <summary>
        /// Charge-sound counterpart of GetStyleBeamSound, with the same guard and the same built-in
        /// fallback.
        /// </summary>
        public static string GetStyleChargeSound(BeamStyle style)
        {
            int index = (int)style;
            if (StyleChargeSoundNames == null || index < 0 || index >= StyleChargeSoundNames.Length)
            {
                return BuiltInSoundName;
            }
            return StyleChargeSoundNames[index].Value;
        }

        /// <summary>
        /// Reads EmitterModeIndex, so it also requires InitializeExtra to have run.
        /// </summary>
        public static EmitterMode CurrentEmitterMode => (EmitterMode)EmitterModeIndex.Value;

        /// <summary>
        /// Besides its fixed entries, this builds one beam sound, one charge sound and one pitch
        /// entry for every BeamStyle member, each keyed by the member's name. Adding a style
        /// therefore creates new saved entries, and renaming one leaves its old saved values
        /// unread.
        /// </summary>
        public static void InitializeExtra()
        {
            var category = MelonPreferences.CreateCategory("AtomicBreathV3", "Atomic Breath V3");

            ModEnabled = category.CreateEntry("ModEnabled", true, "Mod Enabled");
            // Both hotkey indices default to 1. That index is resolved to an actual key through
            // the TestKey and AvatarKey enums, in TestKeyCode and PolyBlankKeyCode.
            TestKeyIndex = category.CreateEntry("TestKeyIndex", 1, "Test Key");
            PolyBlankKeyIndex = category.CreateEntry("PolyBlankKeyIndex", 1, "Poly Blank Hotkey (PC)");
            TriggerHoldSeconds = category.CreateEntry("TriggerHoldSeconds", 0.7f, "Trigger Hold Seconds (Hold Modes)");
            StyleUsesOwnColor = category.CreateEntry("StyleUsesOwnColor", true, "Style Uses Its Own Color");
            BeamPulsesEnabled = category.CreateEntry("BeamPulsesEnabled", true, "Beam Pulses");
            BeamPulseSpeed = category.CreateEntry("BeamPulseSpeed", 1f, "Beam Pulse Speed");
            ImpactRingsEnabled = category.CreateEntry("ImpactRingsEnabled", true, "Impact Rings");
            BeamWobble = category.CreateEntry("BeamWobble", 1f, "Beam Wobble");
            LightningEnabled = category.CreateEntry("LightningEnabled", true, "Lightning");
            HueShift = category.CreateEntry("HueShift", 0f, "Hue Shift");
            ShinParticleDensity = category.CreateEntry("ShinParticleDensity", 1f, "Shin Particle Density");
            ShinGasRadius = category.CreateEntry("ShinGasRadius", 80f, "Shin Gas And Fire Radius");
            ShinGasSpreadSeconds = category.CreateEntry("ShinGasSpreadSeconds", 8f, "Shin Gas Spread Seconds");
            ShinIgniteDelaySeconds = category.CreateEntry("ShinIgniteDelaySeconds", 10f, "Shin Ignite Delay Seconds");
            ShinFireDurationSeconds = category.CreateEntry("ShinFireDurationSeconds", 30f, "Shin Fire Duration Seconds");
            ShinFireDamagePerSecond = category.CreateEntry("ShinFireDamagePerSecond", 15f, "Shin Fire Damage Per Second");
            ShinFireHurtsPlayers = category.CreateEntry("ShinFireHurtsPlayers", true, "Shin Fire Hurts Other Players");
            ShinTailEnabled = category.CreateEntry("ShinTailEnabled", true, "Shin Tail Beam");
            ShinTailDelaySeconds = category.CreateEntry("ShinTailDelaySeconds", 6f, "Shin Tail Beam Delay After Ignition");
            ShinTailBeamSeconds = category.CreateEntry("ShinTailBeamSeconds", 5f, "Shin Tail Beam Seconds");
            // Player damage is given as a percentage of the victim's own health.
            PlayerDamageEnabled = category.CreateEntry("PlayerDamageEnabled", true, "Take Damage From Other Players' Beams");
            // Like the two entries after it, this is a percentage of health per second, so 40
            // removes 40 percent of health each second.
            PlayerDamagePerSecond = category.CreateEntry("PlayerDamagePerSecond", 40f, "Fallback Damage From Old-Version Beams (% per second)");
            // 400 percent of health per second amounts to a full health bar every 0.25 seconds.
            BeamPlayerDamagePerSecond = category.CreateEntry("BeamPlayerDamagePerSecond", 400f, "My Beam Damage To Other Players (% of health per second)");
            // Labelled as a speed change per second (m/s per second) rather than a one-off push.
            BeamPlayerPush = category.CreateEntry("BeamPlayerPush", 30f, "My Beam Push On Other Players (m/s per second)");
            // Given as one amount rather than a rate: 1000 percent is ten times the victim's
            // health.
            NukePlayerDamagePercent = category.CreateEntry("NukePlayerDamagePercent", 1000f, "My Nuke Damage To Other Players Caught In The Shockwave (% of health)");
            FloorCracksEnabled = category.CreateEntry("FloorCracksEnabled", true, "Floor Cracks");
            CrackLifetimeSeconds = category.CreateEntry("CrackLifetimeSeconds", 25f, "Crack Lifetime Seconds");

            // Backs CurrentBeamStyle.
            BeamStyleIndex = category.CreateEntry("BeamStyleIndex", 0, "Beam Style");
            FollowEmitter = category.CreateEntry("FollowEmitter", false, "Follow Emitter Direction");
            RealisticHeat = category.CreateEntry("RealisticHeat", true, "Realistic Heat");
            ShinGasSeconds = category.CreateEntry("ShinGasSeconds", 1.2f, "Shin Gas Seconds");
            ShinFireSeconds = category.CreateEntry("ShinFireSeconds", 1.2f, "Shin Fire Seconds");
            EmitterModeIndex = category.CreateEntry("EmitterModeIndex", 0, "Emitter Mode");
            GlowIntensity = category.CreateEntry("GlowIntensity", 1.5f, "Glow Intensity");

            ClashEnabled = category.CreateEntry("ClashEnabled", true, "Beam Clash");
            ClashMinSeconds = category.CreateEntry("ClashMinSeconds", 4f, "Clash Min Seconds");
            ClashMaxSeconds = category.CreateEntry("ClashMaxSeconds", 9f, "Clash Max Seconds");
            ClashExplosionChance = category.CreateEntry("ClashExplosionChance", 0.35f, "Clash Explosion Chance");

            FusionSyncEnabled = category.CreateEntry("FusionSyncEnabled", true, "Fusion Sync");

            ChargeVolume = category.CreateEntry("ChargeVolume", 1f, "Charge Volume");
            BeamVolume = category.CreateEntry("BeamVolume", 1f, "Beam Volume");
            NukeVolume = category.CreateEntry("NukeVolume", 1f, "Nuke Volume");

            ChargeSoundName = category.CreateEntry("ChargeSoundName", BuiltInSoundName, "Charge Sound File");
            BeamSoundName = category.CreateEntry("BeamSoundName", BuiltInSoundName, "Beam Sound File");
            NukeSoundName = category.CreateEntry("NukeSoundName", BuiltInSoundName, "Nuke Sound File");
            FireSoundName = category.CreateEntry("FireSoundName", BuiltInSoundName, "Fire Sound File");
            ClashSoundName = category.CreateEntry("ClashSoundName", BuiltInSoundName, "Clash Sound File");
            FireVolume = category.CreateEntry("FireVolume", 1f, "Fire Volume");
            ClashVolume = category.CreateEntry("ClashVolume", 1f, "Clash Volume");

            // Per-style beam and charge sound entries.
            var beamStyleNames = System.Enum.GetNames(typeof(BeamStyle));
            // Both arrays take their length from the same name list, which keeps them parallel
            // with each other and with StyleBeamPitches.
            StyleBeamSoundNames = new MelonPreferences_Entry<string>[beamStyleNames.Length];
            StyleChargeSoundNames = new MelonPreferences_Entry<string>[beamStyleNames.Length];
            for (int i = 0; i < beamStyleNames.Length; i++)
            {
                // Keys join a fixed prefix to the member name, so each style keeps its own saved
                // sound. Every one starts as BuiltInSoundName.
                StyleBeamSoundNames[i] = category.CreateEntry("BeamSound_" + beamStyleNames[i], BuiltInSoundName, beamStyleNames[i] + " Beam Sound File");
                StyleChargeSoundNames[i] = category.CreateEntry("ChargeSound_" + beamStyleNames[i], BuiltInSoundName, beamStyleNames[i] + " Charge Sound File");
            }
            // Off by default, like FollowEmitter and NukeRadiationEnabled in this category, while
            // most other toggles here default to on.
            RecoilEnabled = category.CreateEntry("RecoilEnabled", false, "Recoil (Pushed Back While Firing)");
            RecoilForce = category.CreateEntry("RecoilForce", 1f, "Recoil Strength");
            NukeFlashEnabled = category.CreateEntry("NukeFlashEnabled", true, "Nuke Blinding Whiteout Flash");
            FalloutFiresEnabled = category.CreateEntry("FalloutFiresEnabled", true, "Nuke Leaves A Firestorm Burning Under The Fallout");
            NukeAtBeamEnd = category.CreateEntry("NukeAtBeamEnd", true, "Nuke Spawns Exactly Where The Beam Ends (off = dropped to the floor)");
            NukeBlastEverything = category.CreateEntry("NukeBlastEverything", true, "Shockwave Blows Everything Away (props, NPCs, players)");
            NukeBlastPlayer = category.CreateEntry("NukeBlastPlayer", true, "Shockwave Launches You Too");
            // The label describes a 0 to 1 blend between a flat push and a straight-up launch, and
            // the default 0.5 sits halfway between them.
            NukeBlastLift = category.CreateEntry("NukeBlastLift", 0.5f, "Shockwave Lift (0 = flat push, 1 = straight up)");
            FalloutEnabled = category.CreateEntry("FalloutEnabled", true, "Nuke Fallout (Soot Clouds, Ash, Black Rain)");
            FalloutSeconds = category.CreateEntry("FalloutSeconds", 45f, "Fallout Seconds");
            FalloutRainAmount = category.CreateEntry("FalloutRainAmount", 1f, "Black Rain Amount");
            NukeRadiationEnabled = category.CreateEntry("NukeRadiationEnabled", false, "Nuke Leaves A Deadly Radiation Zone");
            RadiationSeconds = category.CreateEntry("RadiationSeconds", 90f, "Radiation Seconds");
            // Units differ between this entry and the next: players take a percentage of health
            // per second, while NPCs take raw damage per second, both measured at the centre per
            // the labels.
            RadiationPlayerDamagePerSecond = category.CreateEntry("RadiationPlayerDamagePerSecond", 6f, "Radiation Damage To You (% Of Health Per Second At The Center)");
            RadiationNpcDamagePerSecond = category.CreateEntry("RadiationNpcDamagePerSecond", 300f, "Radiation Damage To NPCs Per Second At The Center");
            // Saved under the key GooReach although the field is named GooRange. The key is what
            // the preferences file uses, so renaming the field keeps saved values, but changing
            // the string loses them.
            GooRange = category.CreateEntry("GooReach", 3f, "Man In The Suit Goo Reach (Meters)");
            GooStickSeconds = category.CreateEntry("GooStickSeconds", 20f, "Man In The Suit Goo Sticks For Seconds");
            GooPlayerBurnPerSecond = category.CreateEntry("GooPlayerBurnPerSecond", 8f, "Goo Burn Damage To Players (% Of Health Per Second)");
            GooNpcBurnPerSecond = category.CreateEntry("GooNpcBurnPerSecond", 150f, "Goo Burn Damage To NPCs Per Second");
            ShockwaveSoundEnabled = category.CreateEntry("ShockwaveSoundEnabled", true, "Nuke Shockwave Sound");
            ShockwaveSoundName = category.CreateEntry("ShockwaveSoundName", BuiltInSoundName, "Shockwave Sound File");
            RainSoundName = category.CreateEntry("RainSoundName", BuiltInSoundName, "Black Rain Sound File");
            BeamPitch = category.CreateEntry("BeamPitch", 1f, "Beam Sound Pitch");
            ChargePitch = category.CreateEntry("ChargePitch", 1f, "Charge Sound Pitch");
            BeamGrit = category.CreateEntry("BeamGrit", 1f, "Beam Sound Grit");
            BeamTone = category.CreateEntry("BeamTone", 1f, "Beam Sound Tone");
            BeamRumble = category.CreateEntry("BeamRumble", 1f, "Beam Sound Rumble");
            BeamHiss = category.CreateEntry("BeamHiss", 1f, "Beam Sound Hiss");

            // One pitch entry per beam style (parallel to StyleBeamSoundNames).
            StyleBeamPitches = new MelonPreferences_Entry<float>[beamStyleNames.Length];
            // Built from the same beamStyleNames as the sound arrays, so index i here refers to
            // the same style as index i there.
            for (int i = 0; i < beamStyleNames.Length; i++)
            {
                // Each entry starts at 1, the same neutral value GetStyleBeamPitch returns when an
                // entry is missing.
                StyleBeamPitches[i] = category.CreateEntry("BeamPitch_" + beamStyleNames[i], 1f, beamStyleNames[i] + " Beam Pitch");
            }
        }
    }
}
