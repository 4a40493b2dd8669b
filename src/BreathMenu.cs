/*
 * Builds the in-game BoneMenu settings tree for the breath mod. Build creates one root page under
 * Page.Root, adds its top-level controls, then calls each Build…Page helper to add the subpages in
 * a fixed order. Every control starts from its MelonPreferences entry's current value, and its
 * callback writes the new value back to that entry and calls BreathSettings.Save. AddFloat,
 * AddBool and AddSoundPicker hold that shared write-and-save logic, so most lines are just a
 * label, a color, an entry and, for floats, a step, minimum and maximum.
 */
using BoneLib.BoneMenu;
using UnityEngine;

namespace AtomicBreathMod;

// BONE MENU — settings you change in VR on your BoneLib watch. Each entry writes to
// its saved setting and saves right away.
public static class BreathMenu
{
    /// <summary>
    /// Each page has one UnityEngine.Color, with RGB parts from 0 to 1 and alpha left at 1 by the
    /// three-argument constructor, and every control on that page uses it. The one exception is the
    /// sound picker buttons, which always use SoundColor, even on the Bite page.
    /// </summary>
    private static readonly Color TitleColor = new(0.2f, 0.8f, 1f);
    private static readonly Color BeamColor = new(0.4f, 0.9f, 1f);
    private static readonly Color ChargeColor = new(1f, 0.9f, 0.3f);
    private static readonly Color NukeColor = new(1f, 0.5f, 0.1f);
    private static readonly Color CombatColor = new(1f, 0.3f, 0.2f);
    private static readonly Color SoundColor = new(0.7f, 0.6f, 1f);
    private static readonly Color ClashColor = new(1f, 0.4f, 0.8f);
    private static readonly Color FusionColor = new(0.4f, 1f, 0.5f);
    private static readonly Color ShinColor = new(0.75f, 0.3f, 1f);
    private static readonly Color GooColor = new(0.45f, 0.4f, 0.35f);
    private static readonly Color BiteColor = new(0.95f, 0.85f, 0.6f);

    /// <summary>
    /// Entry point for the whole menu. Each control reads its setting's value once, here, when it
    /// is created.
    /// </summary>
    public static void Build()
    {
        var root = Page.Root.CreatePage("Atomic Breath", TitleColor);

        AddBool(root, "Mod Enabled", TitleColor, BreathSettings.ModEnabled);
        // CreateEnum gets the starting value from BreathSettings.CurrentEmitterMode and hands back
        // the chosen value as an Enum. The callback casts it to EmitterMode and then to int,
        // because the saved setting holds an index rather than the enum. The Color, Beam Style,
        // Test Key, Trigger and Poly Blank Key entries below follow the same pattern, each with
        // its own enum type and index entry.
        root.CreateEnum("Fire From", TitleColor, BreathSettings.CurrentEmitterMode, value =>
        {
            BreathSettings.EmitterModeIndex.Value = (int)(EmitterMode)value;
            BreathSettings.Save();
        });
        root.CreateEnum("Color", TitleColor, BreathSettings.CurrentColor, value =>
        {
            BreathSettings.ColorIndex.Value = (int)(BreathColor)value;
            BreathSettings.Save();
        });
        root.CreateEnum("Beam Style", TitleColor, BreathSettings.CurrentBeamStyle, value => { BreathSettings.BeamStyleIndex.Value = (int)(BeamStyle)value; BreathSettings.Save(); });
        root.CreateEnum("Test Key (PC)", TitleColor, BreathSettings.CurrentTestKey, value =>
        {
            BreathSettings.TestKeyIndex.Value = (int)(TestKey)value;
            BreathSettings.Save();
        });
        // A plain button that calls AtomicBreathMain.FireNow directly each time it is pressed. It
        // changes no setting and does not save.
        root.CreateFunction("Fire Beam Now", TitleColor, AtomicBreathMain.FireNow);
        root.CreateEnum("Trigger", TitleColor, BreathSettings.CurrentTriggerMode, value =>
        {
            BreathSettings.TriggerModeIndex.Value = (int)(TriggerMode)value;
            BreathSettings.Save();
        });
        // The three numbers are the step, the minimum and the maximum. Here the hold time moves in
        // 0.1 s steps between 0.2 and 3 seconds.
        AddFloat(root, "Trigger Hold Seconds", TitleColor, BreathSettings.TriggerHoldSeconds, 0.1f, 0.2f, 3f);
        root.CreateEnum("Poly Blank Key (PC)", TitleColor, BreathSettings.CurrentPolyBlankKey, value =>
        {
            BreathSettings.PolyBlankKeyIndex.Value = (int)(AvatarKey)value;
            BreathSettings.Save();
        });
        // A direct action button like Fire Beam Now. It calls AvatarSwitcher.SwitchToPolyBlank and
        // stores nothing.
        root.CreateFunction("Switch To Poly Blank Now", TitleColor, AvatarSwitcher.SwitchToPolyBlank);

        // The subpages are created in this order: Damage, Beam, Charge Up, Nuke, Sound, Beam
        // Clash, Shin Godzilla, Man In The Suit, Bite, Fusion. Moving a call here changes where
        // that page sits in the list.
        BuildCombatPage(root);
        BuildBeamPage(root);
        BuildChargePage(root);
        BuildNukePage(root);
        BuildSoundPage(root);
        BuildClashPage(root);
        BuildShinPage(root);
        BuildGooPage(root);
        BuildBitePage(root);
        BuildFusionPage(root);
    }

    /// <summary>
    /// Timings, area and damage for the Shin Godzilla mode. It only binds settings; the effects
    /// that read them live elsewhere.
    /// </summary>
    private static void BuildShinPage(Page root)
    {
        var page = root.CreatePage("Shin Godzilla", ShinColor);
        AddFloat(page, "Mouth Gas Seconds", ShinColor, BreathSettings.ShinGasSeconds, 0.1f, 0.1f, 5f);
        AddFloat(page, "Mouth Fire Seconds", ShinColor, BreathSettings.ShinFireSeconds, 0.1f, 0.1f, 5f);
        AddFloat(page, "Gas And Fire Radius", ShinColor, BreathSettings.ShinGasRadius, 10f, 10f, 300f);
        AddFloat(page, "Gas Spread Seconds", ShinColor, BreathSettings.ShinGasSpreadSeconds, 1f, 1f, 60f);
        // This is one of the few ranges whose minimum is not a multiple of the step. It starts at
        // 2 and moves in steps of 1, so the values are 2, 3, 4 and so on up to 120.
        AddFloat(page, "Ignite Delay Seconds", ShinColor, BreathSettings.ShinIgniteDelaySeconds, 1f, 2f, 120f);
        AddFloat(page, "Fire Duration Seconds", ShinColor, BreathSettings.ShinFireDurationSeconds, 5f, 5f, 300f);
        // One setting serves both targets. The label says players take it as a percentage, while
        // the value itself is a plain per-second amount from 0 to 1000.
        AddFloat(page, "Fire Damage Per Second (% for players)", ShinColor, BreathSettings.ShinFireDamagePerSecond, 5f, 0f, 1000f);
        AddBool(page, "Fire Hurts Other Players", ShinColor, BreathSettings.ShinFireHurtsPlayers);
        AddFloat(page, "Particle Density", ShinColor, BreathSettings.ShinParticleDensity, 0.25f, 0.25f, 2f);
        AddBool(page, "Tail Beam", ShinColor, BreathSettings.ShinTailEnabled);
        AddFloat(page, "Tail Beam Delay After Ignition", ShinColor, BreathSettings.ShinTailDelaySeconds, 1f, 0f, 120f);
        AddFloat(page, "Tail Beam Seconds", ShinColor, BreathSettings.ShinTailBeamSeconds, 0.5f, 1f, 30f);
    }

    /// <summary>
    /// Range, stick time and burn rates for the goo. The player burn is a per-second percentage and
    /// the NPC burn is a per-second amount, which is why their ranges differ.
    /// </summary>
    private static void BuildGooPage(Page root)
    {
        var page = root.CreatePage("Man In The Suit", GooColor);
        AddFloat(page, "Goo Reach (Meters)", GooColor, BreathSettings.GooRange, 0.5f, 1f, 10f);
        AddFloat(page, "Goo Sticks For Seconds", GooColor, BreathSettings.GooStickSeconds, 5f, 5f, 120f);
        AddFloat(page, "Goo Burn Damage To You (%/s)", GooColor, BreathSettings.GooPlayerBurnPerSecond, 1f, 0f, 50f);
        AddFloat(page, "Goo Burn Damage To NPCs (/s)", GooColor, BreathSettings.GooNpcBurnPerSecond, 25f, 0f, 1000f);
    }

    private static void BuildBitePage(Page root)
    {
        var page = root.CreatePage("Bite", BiteColor);
        // A button whose action is empty, so it works as a line of help text; pressing it does
        // nothing. The same trick is used on the Fusion, Beam Voice and Per Style Sounds pages.
        page.CreateFunction("Select Beam Style: Bite to bite instead of breathe", BiteColor, () => { });
        AddBool(page, "Bite When Something Is Close (any style)", BiteColor, BreathSettings.BiteWhenClose);
        AddFloat(page, "Bite Range (Meters)", BiteColor, BreathSettings.BiteRange, 0.5f, 1f, 10f);
        AddFloat(page, "Bite Cone (Degrees)", BiteColor, BreathSettings.BiteConeDegrees, 10f, 20f, 180f);
        AddFloat(page, "Hold In Jaws Seconds", BiteColor, BreathSettings.BiteHoldSeconds, 0.5f, 0.5f, 15f);
        AddBool(page, "Fling Automatically When Hold Ends", BiteColor, BreathSettings.BiteAutoFling);
        AddFloat(page, "Shake Strength", BiteColor, BreathSettings.BiteShakeStrength, 0.25f, 0f, 4f);
        AddFloat(page, "Chomp Damage", BiteColor, BreathSettings.BiteDamage, 10f, 0f, 1000f);
        AddFloat(page, "Damage Per Second While Held", BiteColor, BreathSettings.BiteHoldDamagePerSecond, 10f, 0f, 1000f);
        AddFloat(page, "Fling Damage", BiteColor, BreathSettings.BiteFlingDamage, 10f, 0f, 1000f);
        AddFloat(page, "Fling Speed (m/s)", BiteColor, BreathSettings.BiteFlingSpeed, 2f, 2f, 120f);
        AddFloat(page, "Fling Upward Amount", BiteColor, BreathSettings.BiteFlingLift, 0.1f, 0f, 2f);
        AddFloat(page, "Fling Spin", BiteColor, BreathSettings.BiteFlingSpin, 2f, 0f, 60f);
        // The only range here in 50 kg steps. It starts at 10, so values run 10, 60, 110 and so
        // on.
        AddFloat(page, "Heaviest Thing You Can Hold (kg)", BiteColor, BreathSettings.BiteMaxMass, 50f, 10f, 5000f);
        AddBool(page, "Bite Hurts Other Players (Fusion)", BiteColor, BreathSettings.BiteHurtsPlayers);
        AddFloat(page, "Bite Damage To Players (% Health)", BiteColor, BreathSettings.BitePlayerDamagePercent, 5f, 0f, 100f);
        AddFloat(page, "Bite Throw On Players (m/s)", BiteColor, BreathSettings.BitePlayerPush, 2f, 0f, 80f);
        AddFloat(page, "Bite Cooldown Seconds", BiteColor, BreathSettings.BiteCooldownSeconds, 0.25f, 0f, 10f);
        AddBool(page, "Show Jaws", BiteColor, BreathSettings.BiteJawsVisible);
        AddFloat(page, "Jaw Size", BiteColor, BreathSettings.BiteJawScale, 0.25f, 0.25f, 5f);
        AddFloat(page, "Bite Volume", BiteColor, BreathSettings.BiteVolume, 0.1f, 0f, 1f);
        // These three pickers cycle through the same list of sounds as the Sound page, but each
        // one writes its own bite setting.
        AddSoundPicker(page, "Chomp Sound", BreathSettings.BiteChompSoundName);
        AddSoundPicker(page, "Growl Sound", BreathSettings.BiteGrowlSoundName);
        AddSoundPicker(page, "Fling Sound", BreathSettings.BiteFlingSoundName);
    }

    private static void BuildClashPage(Page root)
    {
        var page = root.CreatePage("Beam Clash", ClashColor);
        AddBool(page, "Beam Clash", ClashColor, BreathSettings.ClashEnabled);
        // Min and max clash times are separate settings with overlapping ranges. Nothing on this
        // page stops the minimum from being set above the maximum.
        AddFloat(page, "Clash Min Seconds", ClashColor, BreathSettings.ClashMinSeconds, 0.5f, 1f, 30f);
        AddFloat(page, "Clash Max Seconds", ClashColor, BreathSettings.ClashMaxSeconds, 0.5f, 1f, 60f);
        // This value is a probability from 0 to 1, changed in 0.05 steps, for example 0.35 means
        // 35%.
        AddFloat(page, "Clash Explosion Chance", ClashColor, BreathSettings.ClashExplosionChance, 0.05f, 0f, 1f);
        // Calls AtomicBreathMain.SpawnTestDummy so a clash can be tried without a second player.
        page.CreateFunction("Spawn Test Opponent Beam", ClashColor, AtomicBreathMain.SpawnTestDummy);
    }

    private static void BuildFusionPage(Page root)
    {
        var page = root.CreatePage("Fusion", FusionColor);
        AddBool(page, "Fusion Sync", FusionColor, BreathSettings.FusionSyncEnabled);
        // The label is picked once, when the menu is built, from FusionBridge.IsInstalled. If that
        // later changes, the text stays as it was, and pressing the button does nothing.
        page.CreateFunction(
            FusionBridge.IsInstalled ? "Fusion: connected to module system" : "Fusion: not detected",
            FusionColor, () => { });
    }

    // A button that steps through your sound files - no typing needed. It remembers
    // each choice, and you see which sound is on it right away.
    private static void AddSoundPicker(Page page, string label, MelonLoader.MelonPreferences_Entry<string> entry)
    {
        // The variable is declared and set to null first so the lambda can refer to the button it
        // belongs to. It is only assigned after CreateFunction returns, but the lambda only runs
        // on a press, by which time it is set.
        FunctionElement? element = null;
        element = page.CreateFunction(label + ": " + entry.Value, SoundColor, () =>
        {
            // The list of choices is fetched again on every press, so a sound file that appears in
            // the list after the menu was built can still be chosen.
            var choices = CustomAudio.GetChoices();
            // IndexOf returns -1 when the saved name is not in the list. The next line then gives
            // (-1 + 1) % Count = 0, which picks the first choice.
            int position = choices.IndexOf(entry.Value);
            // Moves to the next choice and wraps around at the end. For example, with choices [A,
            // B, C] and the current value C at index 2, (2 + 1) % 3 = 0, so the value becomes A.
            entry.Value = choices[(position + 1) % choices.Count];
            BreathSettings.Save();
            // Renames the button so the label always shows the value that was just saved.
            element.ElementName = label + ": " + entry.Value;
        });
    }

    /// <summary>
    /// Settings for damage and push on NPCs and players. The player values are in percent, either
    /// per second or per nuke, and this page builds the menu's largest ranges.
    /// </summary>
    private static void BuildCombatPage(Page root)
    {
        var page = root.CreatePage("Damage", CombatColor);
        AddBool(page, "Damage Enabled", CombatColor, BreathSettings.DamageEnabled);
        AddBool(page, "Hurt Me From Other Players Beams", CombatColor, BreathSettings.PlayerDamageEnabled);
        AddFloat(page, "My Beam Dmg To Players %/s", CombatColor, BreathSettings.BeamPlayerDamagePerSecond, 50f, 0f, 5000f);
        AddFloat(page, "My Beam Push On Players", CombatColor, BreathSettings.BeamPlayerPush, 5f, 0f, 200f);
        AddFloat(page, "My Nuke Dmg To Players %", CombatColor, BreathSettings.NukePlayerDamagePercent, 100f, 0f, 10000f);
        // This is a separate setting from the "My Beam Dmg To Players" entry above it, with its
        // own range and step.
        AddFloat(page, "Old-Version Beam Dmg %/s", CombatColor, BreathSettings.PlayerDamagePerSecond, 5f, 0f, 500f);
        AddBool(page, "Protect Player While Breathing", CombatColor, BreathSettings.ProtectPlayer);
        // With a step of 1000 and a range up to 1,000,000, this slider is meant for large, coarse
        // changes.
        AddFloat(page, "Damage Per Second", CombatColor, BreathSettings.DamagePerSecond, 1000f, 0f, 1000000f);
        AddFloat(page, "Push Force", CombatColor, BreathSettings.PushForce, 10f, 0f, 1000f);
    }

    private static void BuildBeamPage(Page root)
    {
        var page = root.CreatePage("Beam", BeamColor);
        AddFloat(page, "Beam Length", BeamColor, BreathSettings.BeamLength, 10f, 10f, 500f);
        // The top of the range comes from BreathSettings.MaxBeamWidth instead of a fixed number,
        // so this slider's limit moves with that value.
        AddFloat(page, "Beam Width", BeamColor, BreathSettings.BeamWidth, 0.5f, 0.25f, BreathSettings.MaxBeamWidth);
        AddFloat(page, "Beam Seconds", BeamColor, BreathSettings.BeamSeconds, 0.5f, 0.5f, 30f);
        // A minimum of 0 is allowed here, and the slider moves in 0.05 s steps up to 3 seconds.
        AddFloat(page, "Beam Extend Seconds", BeamColor, BreathSettings.BeamExtendSeconds, 0.05f, 0f, 3f);
        AddFloat(page, "Beam Smoothing", BeamColor, BreathSettings.BeamSmoothing, 0.05f, 0f, 1.5f);
        AddFloat(page, "Mouth Forward Offset", BeamColor, BreathSettings.MouthForwardOffset, 0.1f, 0f, 3f);
        AddFloat(page, "Cooldown Seconds", BeamColor, BreathSettings.CooldownSeconds, 0.5f, 0f, 30f);
        AddBool(page, "Spiral Energy", BeamColor, BreathSettings.SpiralsEnabled);
        AddBool(page, "Smoke Enabled", BeamColor, BreathSettings.SmokeEnabled);
        AddBool(page, "Follow Emitter Direction", BeamColor, BreathSettings.FollowEmitter);
        AddBool(page, "Realistic Heat", BeamColor, BreathSettings.RealisticHeat);
        AddBool(page, "Style Uses Its Own Color", BeamColor, BreathSettings.StyleUsesOwnColor);
        // Hue shift in degrees, changed in 15° steps from 0 to 360.
        AddFloat(page, "Hue Shift", BeamColor, BreathSettings.HueShift, 15f, 0f, 360f);
        AddBool(page, "Beam Pulses", BeamColor, BreathSettings.BeamPulsesEnabled);
        AddFloat(page, "Beam Pulse Speed", BeamColor, BreathSettings.BeamPulseSpeed, 0.25f, 0.25f, 4f);
        AddFloat(page, "Beam Wobble", BeamColor, BreathSettings.BeamWobble, 0.25f, 0f, 4f);
        AddBool(page, "Lightning", BeamColor, BreathSettings.LightningEnabled);
        AddBool(page, "Impact Rings", BeamColor, BreathSettings.ImpactRingsEnabled);
        AddBool(page, "Floor Cracks", BeamColor, BreathSettings.FloorCracksEnabled);
        AddFloat(page, "Crack Lifetime Seconds", BeamColor, BreathSettings.CrackLifetimeSeconds, 5f, 5f, 120f);
        AddBool(page, "Recoil (Pushed Back While Firing)", BeamColor, BreathSettings.RecoilEnabled);
        AddFloat(page, "Recoil Strength", BeamColor, BreathSettings.RecoilForce, 0.25f, 0.25f, 5f);
    }

    /// <summary>
    /// Three controls for the glow shown while the beam charges. Charge Seconds can be set to 0.
    /// </summary>
    private static void BuildChargePage(Page root)
    {
        var page = root.CreatePage("Charge Up", ChargeColor);
        AddBool(page, "Charge Glow", ChargeColor, BreathSettings.ChargeGlowEnabled);
        AddFloat(page, "Charge Seconds", ChargeColor, BreathSettings.ChargeSeconds, 0.25f, 0f, 10f);
        AddFloat(page, "Charge Glow Strength", ChargeColor, BreathSettings.ChargeGlowStrength, 0.25f, 0.25f, 5f);
    }

    /// <summary>
    /// Everything for the nuke: damage and reach, shockwave, flash, fallout and radiation. The
    /// booleans switch effects on or off, and the floats set their strength and timing.
    /// </summary>
    private static void BuildNukePage(Page root)
    {
        var page = root.CreatePage("Nuke", NukeColor);
        AddBool(page, "Nuke Enabled", NukeColor, BreathSettings.NukeEnabled);
        AddBool(page, "Nuke Uses Breath Color", NukeColor, BreathSettings.NukeUsesBreathColor);
        AddBool(page, "Nuke At Beam End (off = floor)", NukeColor, BreathSettings.NukeAtBeamEnd);
        // Steps of 100,000 over a range of 0 to 100,000,000. This is the coarsest control in the
        // menu.
        AddFloat(page, "Nuke Damage", NukeColor, BreathSettings.NukeDamage, 100000f, 0f, 100000000f);
        AddFloat(page, "Nuke Radius", NukeColor, BreathSettings.NukeRadius, 10f, 10f, 300f);
        // Cloud height starts at 20 but moves in steps of 10, giving 20, 30, 40 and so on up to
        // 300.
        AddFloat(page, "Nuke Cloud Height", NukeColor, BreathSettings.NukeCloudHeight, 10f, 20f, 300f);
        AddFloat(page, "Nuke Push Force", NukeColor, BreathSettings.NukePushForce, 10f, 0f, 500f);
        AddBool(page, "Shockwave Blows Everything Away", NukeColor, BreathSettings.NukeBlastEverything);
        AddBool(page, "Shockwave Launches You", NukeColor, BreathSettings.NukeBlastPlayer);
        AddFloat(page, "Shockwave Lift", NukeColor, BreathSettings.NukeBlastLift, 0.1f, 0f, 1f);
        AddFloat(page, "Nuke Delay Seconds", NukeColor, BreathSettings.NukeDelaySeconds, 0.25f, 0f, 10f);
        AddBool(page, "Shockwave Sound", NukeColor, BreathSettings.ShockwaveSoundEnabled);
        AddBool(page, "Blinding Whiteout Flash", NukeColor, BreathSettings.NukeFlashEnabled);
        AddBool(page, "Fallout (Soot, Ash, Black Rain)", NukeColor, BreathSettings.FalloutEnabled);
        AddBool(page, "Firestorm Under Fallout", NukeColor, BreathSettings.FalloutFiresEnabled);
        // Fallout lasts at least 20 seconds and moves in 5 s steps, so the values are 20, 25, 30
        // and so on.
        AddFloat(page, "Fallout Seconds", NukeColor, BreathSettings.FalloutSeconds, 5f, 20f, 180f);
        AddFloat(page, "Black Rain Amount", NukeColor, BreathSettings.FalloutRainAmount, 0.25f, 0f, 3f);
        AddBool(page, "Radiation Zone (Deadly!)", NukeColor, BreathSettings.NukeRadiationEnabled);
        AddFloat(page, "Radiation Seconds", NukeColor, BreathSettings.RadiationSeconds, 10f, 10f, 600f);
        AddFloat(page, "Radiation Dmg To You %/s", NukeColor, BreathSettings.RadiationPlayerDamagePerSecond, 1f, 0f, 100f);
        AddFloat(page, "Radiation Dmg To NPCs /s", NukeColor, BreathSettings.RadiationNpcDamagePerSecond, 50f, 0f, 100000f);
    }

    /// <summary>
    /// Master mute, volumes from 0 to 1, and one picker for each effect's sound. It also creates
    /// two nested subpages, with the folder button placed between them.
    /// </summary>
    private static void BuildSoundPage(Page root)
    {
        var page = root.CreatePage("Sound", SoundColor);
        // This is a separate switch from the volume sliders. Turning it off mutes the sound
        // without changing any volume value.
        AddBool(page, "Sound Enabled (off = muted)", SoundColor, BreathSettings.SoundEnabled);
        AddFloat(page, "Sound Volume", SoundColor, BreathSettings.SoundVolume, 0.1f, 0f, 1f);
        AddFloat(page, "Charge Volume", SoundColor, BreathSettings.ChargeVolume, 0.1f, 0f, 1f);
        AddFloat(page, "Beam Volume", SoundColor, BreathSettings.BeamVolume, 0.1f, 0f, 1f);
        AddFloat(page, "Nuke Volume", SoundColor, BreathSettings.NukeVolume, 0.1f, 0f, 1f);
        AddFloat(page, "Fire Volume", SoundColor, BreathSettings.FireVolume, 0.1f, 0f, 1f);
        AddFloat(page, "Clash Volume", SoundColor, BreathSettings.ClashVolume, 0.1f, 0f, 1f);
        AddSoundPicker(page, "Charge Sound", BreathSettings.ChargeSoundName);
        AddSoundPicker(page, "Beam Sound", BreathSettings.BeamSoundName);
        AddSoundPicker(page, "Nuke Sound", BreathSettings.NukeSoundName);
        AddSoundPicker(page, "Fire Sound", BreathSettings.FireSoundName);
        AddSoundPicker(page, "Clash Sound", BreathSettings.ClashSoundName);
        AddSoundPicker(page, "Shockwave Sound", BreathSettings.ShockwaveSoundName);
        AddSoundPicker(page, "Black Rain Sound", BreathSettings.RainSoundName);
        // Creates the Beam Voice subpage inside the Sound page, not under the root.
        BuildBeamVoicePage(page);
        page.CreateFunction("Open Audio Folder", SoundColor, OpenAudioFolder);
        BuildStyleSoundPage(page);
    }

    // Shapes the built-in beam sounds; tone changes clear the cached built-in clips.
    private static void BuildBeamVoicePage(Page soundPage)
    {
        // The two pitch sliders below pass no callback, so changing them only saves the setting.
        // Only the four shaping sliders after them clear the cached clips.
        var page = soundPage.CreatePage("Beam Voice", SoundColor);
        page.CreateFunction("Shapes the built-in beam sounds (not custom files)", SoundColor, () => { });
        AddFloat(page, "Beam Pitch", SoundColor, BreathSettings.BeamPitch, 0.05f, 0.25f, 3f);
        AddFloat(page, "Charge Pitch", SoundColor, BreathSettings.ChargePitch, 0.05f, 0.25f, 3f);
        // ClearBuiltInClips is passed as onChanged, so AddFloat runs it after the new value has
        // been saved.
        AddFloat(page, "Grit (Distortion)", SoundColor, BreathSettings.BeamGrit, 0.25f, 0.25f, 6f, BreathAudio.ClearBuiltInClips);
        AddFloat(page, "Tone (Hum)", SoundColor, BreathSettings.BeamTone, 0.25f, 0f, 4f, BreathAudio.ClearBuiltInClips);
        AddFloat(page, "Rumble (Bass)", SoundColor, BreathSettings.BeamRumble, 0.25f, 0f, 4f, BreathAudio.ClearBuiltInClips);
        AddFloat(page, "Hiss (Air)", SoundColor, BreathSettings.BeamHiss, 0.25f, 0f, 4f, BreathAudio.ClearBuiltInClips);
        // Sets all six voice values back to 1, saves once, and only then clears the cached clips,
        // so the clips are made again from the values just reset.
        page.CreateFunction("Reset Voice", SoundColor, () =>
        {
            BreathSettings.BeamPitch.Value = 1f;
            BreathSettings.ChargePitch.Value = 1f;
            BreathSettings.BeamGrit.Value = 1f;
            BreathSettings.BeamTone.Value = 1f;
            BreathSettings.BeamRumble.Value = 1f;
            BreathSettings.BeamHiss.Value = 1f;
            BreathSettings.Save();
            BreathAudio.ClearBuiltInClips();
        });
    }

    // Its own beam/charge sound and pitch for every style.
    private static void BuildStyleSoundPage(Page soundPage)
    {
        // Creates one beam picker, one charge picker and one pitch slider for each beam style.
        var page = soundPage.CreatePage("Per Style Sounds", SoundColor);
        page.CreateFunction("Built-in = global file, else that style's own voice", SoundColor, () => { });
        // Enum.GetNames returns names in order of their values, so names[i] is matched to the
        // setting arrays by position. The loop stops at whichever is shorter, the names or
        // StyleBeamSoundNames. It expects StyleChargeSoundNames and StyleBeamPitches to be at
        // least as long as StyleBeamSoundNames, because it indexes them with the same i.
        var names = System.Enum.GetNames(typeof(BeamStyle));
        for (int i = 0; i < names.Length && i < BreathSettings.StyleBeamSoundNames.Length; i++)
        {
            AddSoundPicker(page, names[i] + " Beam", BreathSettings.StyleBeamSoundNames[i]);
            AddSoundPicker(page, names[i] + " Charge", BreathSettings.StyleChargeSoundNames[i]);
            AddFloat(page, names[i] + " Pitch", SoundColor, BreathSettings.StyleBeamPitches[i], 0.05f, 0.25f, 3f);
        }
    }

    // Opens the custom audio folder so you can drop sound files in.
    private static void OpenAudioFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so the folder is there
            // before Explorer is asked to open it.
            System.IO.Directory.CreateDirectory(CustomAudio.Folder);
            CustomAudio.ClearCache(); // a new file shows up without a restart
            // Starts Windows Explorer with the folder path as its argument.
            System.Diagnostics.Process.Start("explorer.exe", CustomAudio.Folder);
        }
        catch (System.Exception ex)
        {
            // Any error from the three steps above, such as a failure to create the folder or
            // start the process, is logged as a warning and not thrown again. This keeps a failed
            // button press from breaking the menu.
            MelonLoader.MelonLogger.Warning("Could not open audio folder: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared float control. It starts from the entry's current value, and on each change it stores
    /// the value, saves, and then runs the optional onChanged callback. The order matters: the
    /// callback runs after the save, so it sees the new value. Leaving onChanged null, as most
    /// calls do, skips that last step.
    /// </summary>
    private static void AddFloat(Page page, string label, Color color,
        MelonLoader.MelonPreferences_Entry<float> entry,
        float increment, float min, float max, System.Action onChanged = null)
    {
        page.CreateFloat(label, color, entry.Value, increment, min, max, value =>
        {
            entry.Value = value;
            BreathSettings.Save();
            if (onChanged != null) onChanged();
        });
    }

    /// <summary>
    /// Shared on/off control that works like AddFloat but has no extra callback. Each toggle stores
    /// the value and saves it right away.
    /// </summary>
    private static void AddBool(Page page, string label, Color color,
        MelonLoader.MelonPreferences_Entry<bool> entry)
    {
        page.CreateBool(label, color, entry.Value, value =>
        {
            entry.Value = value;
            BreathSettings.Save();
        });
    }
}
