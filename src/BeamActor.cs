/*
 * Holds one breather's state, which is written from outside: phase, emitter count, start and end
 * points, colours and look. Render runs each frame and brings each emitter's BreathEffect in line
 * with that state. The appliedPhase array records what each effect was last told, so ApplyPhase
 * runs only on a real transition and handles its side effects: audio on emitter 0, smoke timers
 * and colours. ForceOff, Dispose and ClearAfterSceneChange are the three teardown paths, and they
 * differ in whether the Unity objects are released. The Bite style skips emitter beams and drives
 * a single BiteEffect instead.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    // One breather's attacks, drawn through up to four emitters.
    public class BeamActor
    {
        /// <summary>
        /// Count is used as a loop bound over these arrays, so it must stay between 0 and this
        /// value.
        /// </summary>
        public const int MaxEmitters = 4;

        public const int PhaseOff = 0;
        public const int PhaseCharging = 1;
        public const int PhaseFiring = 2;

        /// <summary>
        /// When an emitter leaves firing and smoke is enabled, it smokes for this long.
        /// </summary>
        private const float SmokeSeconds = 3.5f;
        private const float DefaultBeamLength = 100f;

        public byte Id;
        public bool IsLocal;
        public bool IsDummy;

        /// <summary>
        /// One of the Phase constants above. Render compares it against appliedPhase[i] to detect
        /// transitions.
        /// </summary>
        public int Phase;
        public int Count;
        public readonly Vector3[] Starts = new Vector3[MaxEmitters];
        public readonly Vector3[] Ends = new Vector3[MaxEmitters];
        public readonly float[] WidthScales = new float[MaxEmitters];
        public Vector3 Chest;
        public float AuraLevel;
        public float PlayerDamage;
        public float PlayerPush;
        public bool OverrideNetworkDamage;
        public float LastReceivedTime;
        /// <summary>
        /// While Time.time is below this, a firing beam counts as not firing and is drawn as off.
        /// </summary>
        public float SuppressedUntil;

        public BeamStyle Style;
        public Color Core = Color.white;
        public Color Glow = Color.cyan;
        /// <summary>
        /// Scales the drawn length from each start, so 0.5 draws the beam half way to its end.
        /// </summary>
        public float Extend = 1f;
        public float BeamLength = DefaultBeamLength;
        public float Intensity = 1f;
        public bool Simple;
        public bool ForceSmoke;
        public readonly BeamLook Look = new BeamLook();
        public float FlameJet;    // Shin Godzilla only: the flame at the muzzle

        // Clash with another beam or an impact: every emitter ends at this point instead
        // of at its own end. Cleared when the breather is forced off.
        public bool Clashing;
        public Vector3 ClashPoint;

        private readonly BreathEffect[] effects = new BreathEffect[MaxEmitters];
        /// <summary>
        /// The last phase pushed to each effect; ApplyPhase uses it as the "old" phase.
        /// </summary>
        private readonly int[] appliedPhase = new int[MaxEmitters];
        /// <summary>
        /// Time at which post-fire smoke stops; 0 means no smoke is pending.
        /// </summary>
        private readonly float[] smokeUntil = new float[MaxEmitters];
        /// <summary>
        /// Cached so SetColors is called only when Core or Glow actually changes.
        /// </summary>
        private readonly Color[] appliedCore = new Color[MaxEmitters];
        private readonly Color[] appliedGlow = new Color[MaxEmitters];
        /// <summary>
        /// The ForceSmoke value last pushed to each firing effect.
        /// </summary>
        private readonly bool[] forcedSmoke = new bool[MaxEmitters];
        private BiteEffect biteEffect;

        /// <summary>
        /// Requires at least one emitter, so firing with Count 0 is never reported.
        /// </summary>
        public bool IsFiring => Phase == PhaseFiring && Time.time >= SuppressedUntil && Count > 0;

        /// <summary>
        /// Example: start (0,0,0), end (0,0,10), Extend 0.5 gives (0,0,5). While clashing,
        /// ClashPoint replaces the end, so all emitters converge on it.
        /// </summary>
        public Vector3 GetVisibleEnd(int index)
        {
            var target = Clashing ? ClashPoint : Ends[index];
            return Starts[index] + (target - Starts[index]) * Extend;
        }

        public void Render(float time)
        {
            // Bite mode draws one mouth instead of any emitter beams.
            var bite = Style == BeamStyle.Bite;
            if (!bite)
            {
                // Effects are created only for emitters below Count. Ones above Count keep their
                // effect but are driven to off further down.
                for (int i = 0; i < Count; i++)
                {
                    EnsureEffect(i);
                }
            }

            // A suppressed beam is not shown while firing.
            var shown = Phase == PhaseFiring && !IsFiring ? PhaseOff : Phase;
            if (bite)
            {
                shown = PhaseOff;
            }

            for (int i = 0; i < MaxEmitters; i++)
            {
                var effect = effects[i];
                if (effect == null)
                {
                    continue;
                }
                // A destroyed effect is dropped here and recreated by EnsureEffect on a later
                // frame if it is still below Count.
                if (!effect.IsValid)
                {
                    effects[i] = null;
                    appliedPhase[i] = PhaseOff;
                    continue;
                }

                var phase = i < Count ? shown : PhaseOff;
                if (phase != appliedPhase[i])
                {
                    ApplyPhase(i, phase);
                    // ApplyPhase sets smoke itself on every transition, so the forced state is
                    // cleared to make it be pushed again.
                    forcedSmoke[i] = false;
                }

                if (phase != PhaseOff)
                {
                    if (Core != appliedCore[i] || Glow != appliedGlow[i])
                    {
                        appliedCore[i] = Core;
                        appliedGlow[i] = Glow;
                        effect.SetColors(Core, Glow);
                    }
                    // Unlike the colours, the look is pushed every frame without any change check.
                    effect.SetLook(Intensity, Simple, Look);
                }

                if (phase == PhaseFiring)
                {
                    if (ForceSmoke != forcedSmoke[i])
                    {
                        forcedSmoke[i] = ForceSmoke;
                        effect.SetSmoke(ForceSmoke);
                    }

                    var end = GetVisibleEnd(i);
                    var emitterDir = end - Starts[i];
                    // Skips orientation for a near-zero direction, where LookRotation has no
                    // defined result.
                    if (emitterDir.sqrMagnitude > 0.0001f)
                    {
                        effect.FollowMouth(Starts[i], Quaternion.LookRotation(emitterDir));
                    }

                    effect.SetFlameJet(Style == BeamStyle.ShinGodzilla ? FlameJet : 0f, WidthScales[i]);
                    effect.UpdateBeam(Starts[i], end, time, WidthScales[i]);
                }
                else if (phase == PhaseCharging)
                {
                    effect.FollowMouth(Starts[i], Quaternion.identity);
                    effect.SetChargeLevel(AuraLevel);
                }

                // The smoke timer runs whatever the current phase is, so smoke started on leaving
                // firing is still switched off while charging or off.
                if (smokeUntil[i] > 0f && Time.time > smokeUntil[i])
                {
                    smokeUntil[i] = 0f;
                    effect.SetSmoke(false);
                }
            }

            // The body charge is one glow around the whole breather, not one per emitter.
            var root = effects[0];
            // Only emitter 0 carries the aura. It is set to 0 when the glow setting is off or in
            // Bite mode.
            if (root != null && root.IsValid)
            {
                root.SetAura(BreathSettings.ChargeGlowEnabled.Value && !bite ? AuraLevel : 0f, Chest, BreathSettings.ChargeGlowStrength.Value);
            }

            // The jaw closes only while Bite is the style and the beam is actually firing, which
            // respects suppression.
            RenderBite(time, bite && IsFiring);
        }

        private void RenderBite(float time, bool closed)
        {
            if (biteEffect != null && !biteEffect.IsValid)
            {
                biteEffect = null;
            }

            if (biteEffect == null)
            {
                // The bite effect is created lazily on the first close. Once created it keeps
                // being updated so it can open again.
                if (!closed)
                {
                    return;
                }
                biteEffect = new BiteEffect();
            }

            // The bite uses only emitter 0's start and its direction toward its end.
            var dir = Ends[0] - Starts[0];
            biteEffect.Update(closed, Starts[0], dir, time, BreathSettings.BiteJawScale.Value, Intensity > 0.5f);
        }

        public void ForceOff()
        {
            // Effects are kept and only driven to off, so leaving firing still starts smoke
            // through ApplyPhase. Only the bite effect is disposed.
            Phase = PhaseOff;
            AuraLevel = 0f;
            Clashing = false;
            for (int i = 0; i < MaxEmitters; i++)
            {
                if (effects[i] != null && effects[i].IsValid && appliedPhase[i] != PhaseOff)
                {
                    ApplyPhase(i, PhaseOff);
                }
            }
            if (biteEffect != null) biteEffect.Dispose();
            biteEffect = null;
        }

        public void Dispose()
        {
            // Releases every effect; the next Render creates fresh ones through EnsureEffect.
            for (int i = 0; i < MaxEmitters; i++)
            {
                effects[i]?.Dispose();
                effects[i] = null;
                appliedPhase[i] = PhaseOff;
            }
            if (biteEffect != null) biteEffect.Dispose();
            biteEffect = null;
        }

        // Scene load destroys the Unity objects, so the wrappers are dropped
        // without being disposed.
        public void ClearAfterSceneChange()
        {
            for (int i = 0; i < MaxEmitters; i++)
            {
                effects[i] = null;
                appliedPhase[i] = PhaseOff;
                smokeUntil[i] = 0f;
            }
            Phase = PhaseOff;
            Clashing = false;
            biteEffect = null;
        }

        /// <summary>
        /// Index 0 is created as the root, which is the only effect ApplyPhase uses for audio and
        /// Render uses for the aura.
        /// </summary>
        private void EnsureEffect(int index)
        {
            if (effects[index] != null && effects[index].IsValid)
            {
                return;
            }
            Trace.Event("Creating effect " + index + (IsLocal ? " (local)" : ""));
            effects[index] = new BreathEffect(IsLocal, index == 0);
            appliedPhase[index] = PhaseOff;
            Trace.Event("Effect " + index + " created");
        }

        /// <summary>
        /// First undoes the old phase, then enters the new one, so charging to firing stops the
        /// charge before the beam starts. appliedPhase is updated first, so the record matches even
        /// if a later step throws.
        /// </summary>
        private void ApplyPhase(int index, int newPhase)
        {
            var effect = effects[index];
            var old = appliedPhase[index];
            appliedPhase[index] = newPhase;

            var isRoot = index == 0;

            if (old == PhaseCharging)
            {
                effect.SetCharging(false);
                if (isRoot) effect.Audio.StopCharge();
            }

            if (old == PhaseFiring)
            {
                effect.SetFiring(false, BeamLength);
                if (isRoot) effect.Audio.StopBeam();
                if (BreathSettings.SmokeEnabled.Value)
                {
                    effect.SetSmoke(true);
                    smokeUntil[index] = Time.time + SmokeSeconds;
                }
            }

            if (newPhase == PhaseCharging)
            {
                effect.SetColors(Core, Glow);
                effect.SetSmoke(false);
                smokeUntil[index] = 0f;
                effect.SetCharging(true);
                // Charge audio length is ChargeSeconds times the style's ChargeScale; for example
                // 2 s at 1.6 plays for 3.2 s.
                if (isRoot) effect.Audio.PlayCharge(BreathSettings.ChargeSeconds.Value * BeamStyles.Get(Style).ChargeScale, BreathSettings.SoundVolume.Value, Style);
            }
            else if (newPhase == PhaseFiring)
            {
                effect.SetColors(Core, Glow);
                effect.SetSmoke(false);
                smokeUntil[index] = 0f;
                effect.SetFiring(true, BeamLength);
                if (isRoot)
                {
                    effect.Audio.StopCharge();
                    effect.Audio.StartBeam(BreathSettings.SoundVolume.Value, Style);
                }
            }
        }
    }
}
