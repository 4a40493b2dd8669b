using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(AtomicBreathMod.AtomicBreathMain), "AtomicBreath", "4.0.0", "Ultimate Godzilla Avatar Pack")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace AtomicBreathMod
{
    /// <summary>
    /// Each frame, moves one local beam through Idle, Charging, Firing, optionally Tail, and
    /// Cooldown. Also mirrors remote beams from Fusion packets and renders local, remote and dummy
    /// beams together.
    /// </summary>
    public class AtomicBreathMain : MelonMod
    {
        // ==================== states and slots ==================== //

        private enum BreathState
        {
            Idle,
            Charging,
            Firing,
            Tail,       // the backwards tail beam of the Shin sequence
            Cooldown
        }

        private enum Slot
        {
            Mouth,
            LeftHand,
            RightHand,
            Belly,
            Crotch,
            Butt,
            LeftEye,
            RightEye
        }

        private const float DamageTickSeconds = 0.1f;
        private const float DamageRadius = 1.2f;
        private const float DamageOverreach = 2f;
        private const float MouthDownOffset = 0.1f;
        private const float GooFlightSeconds = 0.55f;
        private const float GooSimStepSeconds = 0.04f;
        private const int GooSimSteps = 40;
        private const float GooMinSpeed = 1.5f;
        private const float HeadSafeDistance = 0.6f;
        private const float BeamTaperSeconds = 0.6f;

        // How long the charge glow takes to fade after the beam ends.
        private const float AuraFadeSeconds = 1.5f;

        // Fallback chest position below the head.
        private const float ChestDownOffset = 0.45f;

        // How far we search for the ground for the nuke and the Shin gas.
        private const float GroundSearchHeight = 3f;
        private const float GroundSearchDistance = 400f;

        private const float ProtectionPaddingSeconds = 1.5f;

        // Distance ahead of the head where multiple beams converge.
        private const float ConvergeDistance = 60f;

        // How much the hand emitter is in front of the hand position.
        private const float HandForwardOffset = 0.12f;

        // Belly beam is in front and down of the chest.
        private const float BellyForwardOffset = 0.3f;
        private const float BellyDownOffset = 0.2f;

        // Hit radius of remote beams against the local player.
        private const float RemoteHitRadius = 0.8f;
        private const float RemoteHitWidthFactor = 0.55f;

        // Crotch and butt: at the hips, a bit below them.
        private const float LowerBodyDropOffset = 0.55f;
        private const float CrotchForwardOffset = 0.18f;
        private const float ButtBackOffset = 0.2f;

        // Estimated shoulder, used to aim hand beams along the arm.
        private const float ShoulderSideOffset = 0.2f;
        private const float ShoulderUpOffset = 0.15f;

        // Minimum arm length before the arm direction is used.
        private const float MinArmPointDistance = 0.2f;
        private const float MinDirectionSqrMagnitude = 0.01f;

        // Blend time between the Shin stages.
        private const float ShinBlendSeconds = 0.35f;

        private const float ShinMinStageSeconds = 0.1f;
        private const float ShinSimpleBlendLimit = 0.5f;

        // Colour distance at which a glow no longer counts as the Shin fire stage.
        private const float ShinFireColorTolerance = 0.5f;

        // Eyes sit in front of the head, a little apart.
        private const float EyeForwardOffset = 0.12f;
        private const float EyeSideOffset = 0.035f;
        private const float EyeUpOffset = 0.02f;
        private const float MultiMouthWidth = 1f;
        private const float MultiHandWidth = 0.55f;
        private const float MultiBellyWidth = 0.8f;

        // Network send interval and remote beam timeouts.
        private const float SendIntervalSeconds = 0.05f;
        private const float RemoteTimeoutSeconds = 1f;
        private const float RemoteForgetSeconds = 10f;
        private const float RemoteExtendSeconds = 0.35f;

        // When your beam is cut by a clash you wait a bit extra.
        private const float InterruptCooldownExtraSeconds = 1f;
        private const byte DummyId = 250;
        private const float DummySeconds = 40f;
        private const float DummyDistance = 14f;
        private const float DummyStopShort = 2f;
        private const float DummyMinDistance = 3f;

        // Recoil strength, scaled by the square root of the beam width.
        private const float RecoilKickVelocity = 1.6f;   // one initial shove
        private const float RecoilAcceleration = 5.5f;   // continuous push against the beam
        private const float RecoilVerticalFactor = 0.45f;
        private const float MinRecoilWidth = 0.25f;

        // ==================== state ==================== //

        private static AtomicBreathMain instance;

        // The local beam; remote ones are kept by sender id.
        private BeamActor local;
        private readonly List<NukeEffect> nukes = new List<NukeEffect>();

        // All beams of the frame: local, remote and dummy.
        private readonly List<BeamActor> actors = new List<BeamActor>();
        private readonly Dictionary<byte, BeamActor> remotes = new Dictionary<byte, BeamActor>();
        private readonly List<byte> forgetList = new List<byte>();
        private readonly List<Slot> activeSlots = new List<Slot>();
        private readonly BreathInput input = new BreathInput();
        private readonly BiteAttack bite = new BiteAttack();
        private BeamActor dummy;
        private float dummyEndTime;

        private BreathState state = BreathState.Idle;
        private float stateTimer;
        private float nukeTimer = -1f;
        private float damageTimer;
        private float sendTimer;
        /// <summary>
        /// Phase values: 0 off, 1 charging, 2 firing.
        /// </summary>
        private int lastSentPhase;
        private bool skipNuke;
        private bool wasEnabled = true;
        private Vector3 pendingNukePoint;

        // Smoothed beam direction and per-hand directions for FollowEmitter.
        private Vector3 smoothedDirection = Vector3.forward;
        /// <summary>
        /// One entry per Slot value, indexed by (int)slot.
        /// </summary>
        private readonly Vector3[] followDirections = new Vector3[8];

        // Length of the current beam, for the extend and taper timing.
        private float firingTotalSeconds = 4f;

        // Last frame time, used to smooth the arm directions.
        private float frameDelta = 0.016f;
        // Shin Godzilla stages: gas, fire, final beam.
        private static readonly Color[] ShinCores =
        {
            new Color(0.80f, 0.78f, 0.85f, 1f),   // 0 gas - pale violet
            new Color(1f, 0.95f, 0.6f, 1f),       // 1 fire - warm gold
            new Color(1f, 0.9f, 1f, 1f)           // 2 final - white with a purple tint
        };
        private static readonly Color[] ShinGlows =
        {
            new Color(0.40f, 0.35f, 0.50f, 1f),
            new Color(1f, 0.40f, 0.05f, 1f),
            new Color(0.65f, 0.12f, 1f, 1f)
        };
        private static readonly float[] ShinIntensities = { 0.30f, 0.9f, 1.4f };
        private static readonly float[] ShinWidths = { 0.9f, 1.25f, 0.35f };

        // The gas starts ahead of the player; the tail beam goes backwards and slightly up.
        private const float ShinOriginForward = 6f;
        private const float TailRiseFactor = 0.3f;
        private const float TailWidthFactor = 0.6f;

        private bool damageAllowed = true;

        // When the tail should start by itself - or -1 for not waiting.
        private float shinTailTime = -1f;
        private readonly List<ShinSequence> shins = new List<ShinSequence>();

        // No network sends right after a scene load.
        private float networkReadyTime;
        private const float NetworkGraceSeconds = 6f;

        // ==================== setup ==================== //

        public override void OnInitializeMelon()
        {
            Trace.Event("OnInitializeMelon start");
            instance = this;
            BreathSettings.Initialize();
            BreathSettings.InitializeExtra();
            BreathSettings.InitializeBite();
            Combat.InstallPatches(HarmonyInstance);

            local = new BeamActor { IsLocal = true };
            // Clash results are forwarded over Fusion. An interrupted local beam ends through
            // OnLocalBeamInterrupted.
            ClashManager.ResultDecided += FusionBridge.SendClash;
            ClashManager.LocalBeamInterrupted += OnLocalBeamInterrupted;
            Trace.Event("OnInitializeMelon done");
        }

        public override void OnLateInitializeMelon()
        {
            Trace.Event("OnLateInitializeMelon start");
            FusionBridge.Initialize(LoggerInstance);
            Trace.Event("Fusion bridge initialized");
            // A failing menu build only logs a warning, and the mod keeps running without its
            // page.
            try
            {
                BreathMenu.Build();
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not build BoneMenu page: " + ex.Message);
            }
            Trace.Event("OnLateInitializeMelon done");
        }

        // Level changed: I toss out the beams and the nukes.
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            Trace.ResetScene();
            Trace.Event("Scene initialized: " + sceneName);
            bite.Reset();
            BiteVictim.Release();
            local.ClearAfterSceneChange();
            foreach (BeamActor remote in remotes.Values)
                remote.ClearAfterSceneChange();
            remotes.Clear();
            dummy = null;
            nukes.Clear();
            ImpactDecals.Clear();
            GooPuddles.Clear();
            ClearShins();
            ClashManager.Reset();
            state = BreathState.Idle;
            nukeTimer = -1f;
            lastSentPhase = BeamActor.PhaseOff;
            Combat.RefreshPlayerColliders();
            // Network sends wait 6 s after each scene load.
            networkReadyTime = Time.time + NetworkGraceSeconds;
            Trace.Event("Scene setup done");
        }

        // ==================== public tools ==================== //

        // Starts an attack from outside, if the player is idle.
        public static void FireNow()
        {
            if (instance == null || !BreathSettings.ModEnabled.Value) return;
            Transform head = Player.Head;
            // A busy bite blocks a new attack just as a non-Idle state does.
            if (head == null || instance.state != BreathState.Idle || instance.bite.IsBusy) return;

            instance.StartAttack(head);
        }

        private void StartAttack(Transform head)
        {
            // With BiteWhenClose, any style becomes a bite when the bite reports a target.
            bool biteStyle = BreathSettings.CurrentBeamStyle == BeamStyle.Bite
                || (BreathSettings.BiteWhenClose.Value && bite.HasTarget(head));
            if (biteStyle)
                bite.Start(head, local);
            else
                BeginCharge(head);
        }

        // Spawns a test beam aimed at the player.
        public static void SpawnTestDummy()
        {
            if (instance != null) instance.StartDummy();
        }

        // ==================== main loop ==================== //

        public override void OnUpdate()
        {
            AvatarSwitcher.Tick();

            if (!BreathSettings.ModEnabled.Value)
            {
                // ShutDown runs once on the on-to-off switch, not on every disabled frame.
                if (wasEnabled) ShutDown();
                wasEnabled = false;
                DrainNetwork(false);   // drain queued packets so they are not applied later
                return;
            }

            wasEnabled = true;

            Transform head = Player.Head;
            if (head == null) return;
            Trace.Once("scene.update", "First update with player head");
            float deltaTime = Time.deltaTime;
            frameDelta = deltaTime;   // kept for the arm direction smoothing
            Combat.Tick(deltaTime);   // runs even when no beam is active
            Trace.Once("scene.combat", "Combat tick ok");

            // The local id follows the network state.
            local.Id = FusionBridge.IsNetworked ? FusionBridge.LocalId : (byte)0;
            // Packets are applied after the local id is set, so the echo check in ApplyBeamPacket
            // uses this frame's id.
            DrainNetwork(true);
            UpdateRemotes(deltaTime);
            UpdateDummy(head);
            Trace.Once("scene.network", "Network/remotes ok");

            // While a bite is active, the trigger flings the victim.
            bool triggered = BreathTriggered();
            if (bite.IsActive)
            {
                if (triggered) bite.RequestFling();
            }
            else if (state == BreathState.Idle && !bite.IsBusy && triggered)
            {
                StartAttack(head);
            }

            bite.Update(head, deltaTime, local);
            BiteVictim.Update(deltaTime);

            Trace.Once("scene.input", "Input ok");
            switch (state)
            {
                case BreathState.Charging:
                    TickCharging(head, deltaTime);
                    break;
                case BreathState.Firing:
                    TickFiring(head, deltaTime);
                    break;
                case BreathState.Tail:
                    TickTail(head, deltaTime);
                    break;
                case BreathState.Cooldown:
                    stateTimer -= deltaTime;
                    local.AuraLevel = Mathf.Max(0f, local.AuraLevel - deltaTime / AuraFadeSeconds);
                    if (stateTimer <= 0f) state = BreathState.Idle;
                    break;
                case BreathState.Idle:
                default:
                    local.AuraLevel = Mathf.Max(0f, local.AuraLevel - deltaTime / AuraFadeSeconds);
                    break;
            }

            // Chest is set after the state tick and before the clash check and rendering read it.
            local.Chest = GetChestPosition(head);

            // I put the beams (mine + from others + dummy) in one list.
            actors.Clear();
            // Rebuilt every frame so the clash check and rendering see remotes added or removed
            // this frame. Local comes first.
            actors.Add(local);
            foreach (BeamActor remote in remotes.Values)
                actors.Add(remote);
            if (dummy != null)
                actors.Add(dummy);

            ClashManager.Update(actors, deltaTime);
            Trace.Once("scene.clash", "Clash update ok");

            // Local damage only while the local beam is out.
            if (state == BreathState.Firing || state == BreathState.Tail)
                DealLocalDamage(head, deltaTime);
            DealRemoteBeamDamage(head, deltaTime);

            UpdateShins(head, deltaTime);
            Trace.Once("scene.damage", "Damage/shins ok");

            // I build everyone's mesh and glow, once.
            float now = Time.time;
            foreach (BeamActor actor in actors)
                actor.Render(now);
            Trace.Once("scene.render", "Render ok");

            VisualsPlus.Tick(now);
            ImpactDecals.Update(now);
            GooPuddles.Update(now);

            SendNetworkState(deltaTime);
            UpdateNukes(deltaTime);
            Trace.Once("scene.frame", "First full frame ok");
        }

        // ==================== charging ==================== //

        private void BeginCharge(Transform head)
        {
            Trace.Event("Charge start: " + BreathSettings.CurrentBeamStyle);
            StyleDefinition style = BeamStyles.Get(BreathSettings.CurrentBeamStyle);

            BreathSettings.GetPalette(BreathSettings.CurrentColor, out Color core, out Color glow);

            if (StyleOverridesColor(style))
            {
                core = style.Core;
                glow = style.Glow;
            }
            else
            {
                core = BreathSettings.ShiftHue(core, BreathSettings.HueShift.Value);
                glow = BreathSettings.ShiftHue(glow, BreathSettings.HueShift.Value);
            }

            local.Core = core;
            local.Glow = glow;
            local.Look.CopyFrom(style.Look);
            local.Style = BreathSettings.CurrentBeamStyle;
            local.BeamLength = EffectiveBeamLength(style);

            BuildActiveSlots();
            local.Count = activeSlots.Count;

            ComputeEmitters(head, head.forward, findEnds: false, widthFactor: 1f);

            state = BreathState.Charging;
            // Each style scales the charge time.
            stateTimer = BreathSettings.ChargeSeconds.Value * style.ChargeScale;
            local.AuraLevel = 0f;
            local.Extend = 0f;
            local.Phase = BeamActor.PhaseCharging;
            local.Intensity = 1f;
            local.Simple = false;
            local.ForceSmoke = false;
            local.FlameJet = 0f;
            damageAllowed = BreathSettings.CurrentBeamStyle != BeamStyle.ShinGodzilla;   // Shin opens with its harmless gas

            // Clearing the follow directions makes each hand beam start from its current arm
            // direction, not from the last attack's.
            for (int i = 0; i < followDirections.Length; i++)
                followDirections[i] = Vector3.zero;

            skipNuke = false;
        }

        private void TickCharging(Transform head, float deltaTime)
        {
            stateTimer -= deltaTime;
            float total = Mathf.Max(0.01f, BreathSettings.ChargeSeconds.Value * BeamStyles.Get(BreathSettings.CurrentBeamStyle).ChargeScale);
            // The aura rises linearly from 0 to 1: a 2 s charge with 0.5 s left gives 0.75. The
            // 0.01 floor avoids dividing by zero when the charge time is 0.
            local.AuraLevel = Mathf.Clamp01(1f - stateTimer / total);

            // The rainbow not only glows brighter, it also goes through the colors.
            RefreshRainbow();

            // While charging, the emitters follow the head.
            ComputeEmitters(head, head.forward, findEnds: false, widthFactor: 1f);

            if (stateTimer > 0f) return;

            Trace.Event("Beam start");

            state = BreathState.Firing;
            // Shin beams get the gas and fire time on top, so the final stage still lasts
            // BeamSeconds.
            firingTotalSeconds = BreathSettings.BeamSeconds.Value + ShinExtraSeconds();
            stateTimer = firingTotalSeconds;
            damageTimer = 0f;
            // Snapping to head forward stops the new beam from swinging in from the last beam's
            // direction.
            smoothedDirection = head.forward;
            local.Phase = BeamActor.PhaseFiring;

            // The Shin Godzilla style starts its gas sequence.
            if (BreathSettings.CurrentBeamStyle == BeamStyle.ShinGodzilla)
                StartShinSequence(head);
            local.Extend = 0f;

            // Initial recoil kick when the beam starts.
            ApplyRecoil(head.forward, deltaTime, kick: true);
        }

        // ==================== beam ==================== //

        private void TickFiring(Transform head, float deltaTime)
        {
            stateTimer -= deltaTime;
            damageTimer -= deltaTime;
            local.AuraLevel = 1f;
            // The player is protected while the beam is out.
            Combat.ProtectPlayerFor(ProtectionPaddingSeconds);

            // The beam follows the head smoothly.
            smoothedDirection = SmoothDirection(smoothedDirection, head.forward, deltaTime);

            // The beam extends out of the emitter first.
            float elapsed = firingTotalSeconds - stateTimer;
            float extendTime = Mathf.Max(0.01f, BreathSettings.BeamExtendSeconds.Value);
            local.Extend = Visuals.EaseOut(elapsed / extendTime);

            // The beam tapers off at the end.
            float widthFactor = Mathf.Max(0.05f, Mathf.Clamp01(stateTimer / BeamTaperSeconds));
            ApplyBeamStyle(elapsed, ref widthFactor);

            // Every frame recomputes emitters, ends and the recoil direction.
            ComputeEmitters(head, smoothedDirection, findEnds: true, widthFactor);

            // Scaling the time by the width factor makes the continuous recoil fade out together
            // with the taper.
            ApplyRecoil(smoothedDirection, deltaTime * widthFactor, kick: false);

            if (stateTimer > 0f) return;
            EndBeam(interrupted: false);
        }

        // ==================== recoil ==================== //

        // I keep pushing you the other way, based on the beam width.
        private void ApplyRecoil(Vector3 beamDirection, float deltaTime, bool kick)
        {
            if (!BreathSettings.RecoilEnabled.Value || beamDirection.sqrMagnitude < MinDirectionSqrMagnitude) return;

            // Recoil grows with the square root of the width, and widths under 0.25 count as 0.25.
            // Width 4 gives twice the force of width 1, and width 0.1 gives half.
            float strength = BreathSettings.RecoilForce.Value * Mathf.Sqrt(Mathf.Max(MinRecoilWidth, BreathSettings.EffectiveBeamWidth));
            Vector3 push = -beamDirection.normalized;
            push.y *= RecoilVerticalFactor;   // less vertical push

            try
            {
                PhysicsRig rig = Player.PhysicsRig;
                if (rig == null) return;

                PushBody(rig.rbFeet, push, strength, deltaTime, kick);
                PushBody(rig.rbKnee,push, strength, deltaTime, kick);

                if (rig.torso != null)
                {
                    PushBody(rig.torso.rbPelvis, push, strength, deltaTime, kick);
                    PushBody(rig.torso.rbChest,push, strength, deltaTime, kick);
                }
            }
            catch (Exception)
            {
                // The API may not be ready, and one failed frame does not ruin anything.
            }
        }

        // Velocity changes ignore the body's mass.
        private static void PushBody(Rigidbody body, Vector3 push, float strength, float deltaTime, bool kick)
        {
            if (body == null) return;
            if (kick)
                body.AddForce(push * RecoilKickVelocity * strength, ForceMode.VelocityChange);
            // On the kick frame both the one-off shove and the per-frame push are applied.
            body.AddForce(push * RecoilAcceleration * strength * deltaTime, ForceMode.VelocityChange);
        }

        // ==================== Shin Godzilla sequence ==================== //

        // The gas sequence starts on the ground 6 m ahead.
        private void StartShinSequence(Transform head)
        {
            Trace.Event("Shin sequence start");
            Vector3 origin = FindGround(head.position + FlatForward(head, head.forward) * ShinOriginForward);
            float radius = BreathSettings.ShinGasRadius.Value;
            float spread = BreathSettings.ShinGasSpreadSeconds.Value;
            // Ignition can never come before the gas has finished spreading.
            float ignite = Mathf.Max(spread, BreathSettings.ShinIgniteDelaySeconds.Value);
            float fire = BreathSettings.ShinFireDurationSeconds.Value;

            shins.Add(new ShinSequence(origin, radius, spread, ignite, fire, isOwner: true));
            FusionBridge.SendShin(origin, radius, spread, ignite, fire);

            // The tail time counts from the sequence start, but UpdateShins also waits for Idle.
            shinTailTime = BreathSettings.ShinTailEnabled.Value
                ? Time.time + ignite + BreathSettings.ShinTailDelaySeconds.Value
                : -1f;
        }

        private void ClearShins()
        {
            foreach (ShinSequence s in shins) s.Dispose();
            shins.Clear();
            shinTailTime = -1f;
            tailMode = false;
        }

        /// <summary>
        /// The tail only starts from Idle, so a pending tail waits out firing and cooldown, and a
        /// new charge started first delays it further. The removal loop runs backwards for
        /// RemoveAt.
        /// </summary>
        private void UpdateShins(Transform head, float deltaTime)
        {
            for (int i = shins.Count - 1; i >= 0; i--)
            {
                shins[i].Update(head, deltaTime);
                if (shins[i].Finished)
                {
                    shins[i].Dispose();
                    shins.RemoveAt(i);
                }
            }
            // The tail beam starts by itself once the player is idle.
            if (shinTailTime > 0 && Time.time >= shinTailTime && state == BreathState.Idle)
            {
                shinTailTime = -1f;
                BeginTail(head);
            }
        }

        // ==================== end and nuke ==================== //

        // True while the tail beam fires backwards.
        private bool tailMode;

        // A single beam from the rear, in the final Shin colours.
        private void BeginTail(Transform head)
        {
            activeSlots.Clear();
            activeSlots.Add(Slot.Butt);
            tailMode = true;
            // The tail never ends in a blast. skipNuke is cleared only by BeginCharge.
            skipNuke = true;
            damageAllowed = true;
            local.Core = ShinCores[2];
            local.Glow = ShinGlows[2];
            local.Intensity = ShinIntensities[2];
            local.Simple = false;
            local.ForceSmoke = false;
            local.FlameJet = 0f;
            local.Style = BeamStyle.ShinGodzilla;
            local.BeamLength = BreathSettings.BeamLength.Value;
            local.Count = 1;

            ComputeEmitters(head, head.forward, findEnds: false, widthFactor: 1f);

            firingTotalSeconds = Mathf.Max(1f, BreathSettings.ShinTailBeamSeconds.Value);
            state = BreathState.Tail;
            stateTimer = firingTotalSeconds;
            damageTimer = 0f;
            local.AuraLevel = 1f;
            local.Extend = 0f;
            local.Phase = BeamActor.PhaseFiring;
        }

        // Like TickFiring, but narrower, without smoothing and without a nuke.
        private void TickTail(Transform head, float deltaTime)
        {
            stateTimer -= deltaTime;
            damageTimer -= deltaTime;
            local.AuraLevel = 1f;
            // Refreshed every frame, so protection lasts 1.5 s past the last tail frame.
            Combat.ProtectPlayerFor(ProtectionPaddingSeconds);

            float elapsed = firingTotalSeconds - stateTimer;
            local.Extend = Visuals.EaseOut(elapsed / Mathf.Max(0.01f, BreathSettings.BeamExtendSeconds.Value));
            // The tail is 0.6 of a normal beam width and tapers the same way.
            float widthFactor = Mathf.Max(0.05f, Mathf.Clamp01(stateTimer / BeamTaperSeconds)) * TailWidthFactor;
            ComputeEmitters(head, head.forward, findEnds: true, widthFactor);
            // The tail aims backwards, so its recoil is taken from the emitter span and pushes the
            // player forward.
            if (local.Count > 0)
                ApplyRecoil(local.Ends[0] - local.Starts[0], deltaTime * widthFactor, kick: false);

            if (stateTimer > 0f) return;
            EndBeam(interrupted: false);
            // tailMode is cleared after EndBeam. ChooseDirection reads it only while emitters are
            // computed.
            tailMode = false;
        }

        // interrupted=true means a clash cut you off - no nuke and a longer cooldown.
        private void EndBeam(bool interrupted)
        {
            Trace.Event("Beam end" + (interrupted ? " (interrupted)" : ""));
            state = BreathState.Cooldown;
            stateTimer = BreathSettings.CooldownSeconds.Value + (interrupted ? InterruptCooldownExtraSeconds : 0f);
            local.Phase = BeamActor.PhaseOff;

            // No blast after a clash cut, after the tail, when disabled, or with no emitters.
            // Count is checked because the end of emitter 0 is read below.
            if (interrupted || skipNuke || !BreathSettings.NukeEnabled.Value || local.Count == 0)
                return;

            // The cloud spawns at the clash point or the beam end, optionally snapped to the ground.
            Vector3 end = local.Clashing ? local.ClashPoint : local.GetVisibleEnd(0);
            // With NukeAtBeamEnd the raw end point is kept, even in mid-air. Otherwise it is
            // dropped to the surface below.
            pendingNukePoint = BreathSettings.NukeAtBeamEnd.Value ? end : FindGround(end);

            nukeTimer = BreathSettings.NukeDelaySeconds.Value;
            // Protection covers the delay plus the damage phase of the player's own blast.
            Combat.ProtectPlayerFor(BreathSettings.NukeDelaySeconds.Value + NukeEffect.DamagePhaseSeconds);
        }

        // The clash ended my beam - I stop it without a nuke.
        private void OnLocalBeamInterrupted()
        {
            // skipNuke is set even outside the beam states, and the next BeginCharge clears it.
            skipNuke = true;
            if (state == BreathState.Charging || state == BreathState.Firing || state == BreathState.Tail)
            {
                EndBeam(interrupted: true);
                tailMode = false;
            }
            Combat.ProtectPlayerFor(NukeEffect.DamagePhaseSeconds);
        }

        // When the mod is turned off: remove all beams, effects and clashes.
        private void ShutDown()
        {
            state = BreathState.Idle;
            nukeTimer = -1f;
            bite.ForceRelease(local);
            BiteVictim.Release();
            local.ForceOff();
            local.Dispose();
            foreach (BeamActor remote in remotes.Values) remote.Dispose();
            remotes.Clear();
            if (dummy != null) dummy.Dispose();
            foreach (NukeEffect nuke in nukes) nuke.Dispose();
            nukes.Clear();
            ClearShins();
            ImpactDecals.Clear();
            GooPuddles.Clear();
            dummy = null;
            ClashManager.Reset();
            SendNetworkState(0f, forceOff: true);
        }

        // ==================== beam count and direction ==================== //

        private void BuildActiveSlots()
        {
            activeSlots.Clear();
            switch (BreathSettings.CurrentEmitterMode)
            {
                case EmitterMode.RightHand:
                    activeSlots.Add(Slot.RightHand);
                    break;
                case EmitterMode.LeftHand:
                    activeSlots.Add(Slot.LeftHand);
                    break;
                case EmitterMode.BothHands:
                    activeSlots.Add(Slot.LeftHand);
                    activeSlots.Add(Slot.RightHand);
                    break;
                case EmitterMode.Belly:
                    activeSlots.Add(Slot.Belly);
                    break;
                case EmitterMode.Crotch:
                    activeSlots.Add(Slot.Crotch);
                    break;
                case EmitterMode.Butt:
                    activeSlots.Add(Slot.Butt);
                    break;
                case EmitterMode.Everything:
                    activeSlots.Add(Slot.Mouth);
                    activeSlots.Add(Slot.LeftHand);
                    activeSlots.Add(Slot.RightHand);
                    activeSlots.Add(Slot.Belly);
                    break;
                case EmitterMode.Mouth:
                default:
                    activeSlots.Add(Slot.Mouth);
                    break;
            }

            // The style can replace the emitter slots.
            EmitterOverride emitterOverride = BeamStyles.Get(BreathSettings.CurrentBeamStyle).Emitters;
            // The style's emitter choice wins over the emitter mode setting.
            if (emitterOverride == EmitterOverride.Eyes)
            {
                activeSlots.Clear();
                activeSlots.Add(Slot.LeftEye);
                activeSlots.Add(Slot.RightEye);
            }
            else if (emitterOverride == EmitterOverride.ThreeHeads)
            {
                activeSlots.Clear();
                activeSlots.Add(Slot.Mouth);
                activeSlots.Add(Slot.LeftHand);
                activeSlots.Add(Slot.RightHand);
            }
        }

        // Whether the style's own colours replace the chosen palette.
        private static bool StyleOverridesColor(StyleDefinition style)
        {
            return style.HasOwnColor && BreathSettings.StyleUsesOwnColor.Value;
        }

        // Goo styles are limited to the goo range.
        private static float EffectiveBeamLength(StyleDefinition style)
        {
            float userLength = BreathSettings.BeamLength.Value;
            // A Goo value above 0.5 counts as on. ComputeEmitters uses the same threshold.
            if (style.Look.Goo <= 0.5f) return userLength;
            return Mathf.Min(userLength, BreathSettings.GooRange.Value);
        }

        // Computes where each beam starts and ends, and its width.
        private void ComputeEmitters(Transform head, Vector3 aimDirection, bool findEnds, float widthFactor)
        {
            // Beams converge on a point far along the aim direction.
            Vector3 convergePoint = head.position + aimDirection * ConvergeDistance;

            StyleDefinition style = BeamStyles.Get(BreathSettings.CurrentBeamStyle);
            float length = EffectiveBeamLength(style);
            bool goo = style.Look.Goo > 0.5f;

            for (int i = 0; i < activeSlots.Count; i++)
            {
                Slot slot = activeSlots[i];
                Vector3 origin = GetSlotPosition(slot, head, aimDirection);
                Vector3 direction = ChooseDirection(slot, head, origin, aimDirection, convergePoint);

                local.Starts[i] = origin;

                Vector3 end;
                // Without findEnds (charging, tail start) there are no raycasts: goo shows at most
                // 1 m and beams show their full length.
                if (goo)
                    // Gel falls down along an arc.
                    end = findEnds ? FindGooLanding(head, origin, direction, length) : origin + direction * Mathf.Min(1f, length);
                else
                    end = findEnds ? FindBeamEnd(head, origin, direction, length) : origin + direction * length;
                local.Ends[i] = end;

                // With one slot the width is always 1. With several, the mouth keeps 1, the belly
                // 0.8 and every other slot, the eyes included, 0.55.
                float emitterWidth = (activeSlots.Count == 1) ? 1f
                    : slot == Slot.Mouth ? MultiMouthWidth
                    : slot == Slot.Belly ? MultiBellyWidth
                    : MultiHandWidth;

                // Final width = global width × emitter share × taper and style factor.
                local.WidthScales[i] = BreathSettings.EffectiveBeamWidth * emitterWidth * widthFactor;
            }
        }

        // The aim direction without pitch.
        private static Vector3 FlatForward(Transform head, Vector3 aimDirection)
        {
            Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            // Aiming straight up or down leaves no horizontal part, so head forward is tried, then
            // world forward.
            if (flat.sqrMagnitude < MinDirectionSqrMagnitude) flat = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (flat.sqrMagnitude < MinDirectionSqrMagnitude) return Vector3.forward;
            return flat.normalized;
        }

        // The beam direction of the emitter.
        private Vector3 ChooseDirection(Slot slot, Transform head, Vector3 origin, Vector3 aimDirection, Vector3 target)
        {
            bool follow = BreathSettings.FollowEmitter.Value;
            // The tail direction below, minus flat forward plus 0.3 up, rises about 17 degrees
            // above level.
            Vector3 converge = (target - origin).normalized;

            // The tail beam points backwards and slightly up.
            if (tailMode && slot == Slot.Butt)
                return (-FlatForward(head, aimDirection) + Vector3.up * TailRiseFactor).normalized;

            switch (slot)
            {
                case Slot.Mouth:
                    return aimDirection;

                // When following, the butt beam stays level. Otherwise x and z are mirrored and
                // the pitch is kept, so looking up also sends it up.
                case Slot.Butt:
                    // Backwards: flat when following, otherwise the mirrored aim.
                    return follow
                        ? -FlatForward(head, aimDirection)
                        : new Vector3(-aimDirection.x, aimDirection.y, -aimDirection.z).normalized;

                case Slot.LeftEye:
                case Slot.RightEye:
                    // Eyes aim at the convergence point.
                    return converge;

                case Slot.Belly:
                case Slot.Crotch:
                    // Following keeps the beam level; otherwise it converges.
                    return follow ? FlatForward(head, aimDirection) : converge;

                default:
                    if (!follow) return converge;

                    Hand hand = slot == Slot.LeftHand ? Player.LeftHand : Player.RightHand;
                    if (hand == null) return converge;

                    // Estimated shoulder: beside and above the chest.
                    float sideSign = slot == Slot.LeftHand ? -ShoulderSideOffset : ShoulderSideOffset;
                    // The shoulder is guessed 0.2 m to the side of and 0.15 m above the chest.
                    Vector3 shoulder = GetChestPosition(head) + head.right * sideSign + Vector3.up * ShoulderUpOffset;
                    Vector3 armDirection = hand.transform.position - shoulder;

                    // Hand too close to the shoulder: use the convergence direction.
                    if (armDirection.magnitude < MinArmPointDistance) return converge;

                    armDirection.Normalize();

                    // Each hand has its own smoothed direction.
                    int index = (int)slot;
                    if (followDirections[index].sqrMagnitude < MinDirectionSqrMagnitude)
                        followDirections[index] = armDirection;

                    followDirections[index] = SmoothDirection(followDirections[index], armDirection, frameDelta);
                    return followDirections[index];
            }
        }

        // How close a glow colour is to the Shin fire stage.
        private static float ShinFireLikeness(Color glow)
        {
            Color shin = ShinGlows[1];
            float dr = glow.r - shin.r;
            float dg = glow.g - shin.g;
            float db = glow.b - shin.b;
            // Likeness falls linearly from 1 at the exact fire glow to 0 at an RGB distance of
            // 0.5. The gas and final glows are both more than 0.5 away (the gas red alone differs
            // by 0.6), so only the fire stage and its blends give a nonzero value.
            return Mathf.Clamp01(1f - Mathf.Sqrt(dr * dr + dg * dg + db * db) / ShinFireColorTolerance);
        }

        // Extra beam time for the Shin gas and fire stages.
        private static float ShinExtraSeconds()
        {
            if (BreathSettings.CurrentBeamStyle != BeamStyle.ShinGodzilla) return 0f;
            // Must match the stage lengths in ApplyBeamStyle, including the 0.1 s floors, or the
            // final beam gets cut short or runs long. With BeamSeconds 4, gas 2 and fire 1.5 the
            // beam lasts 7.5 s and the final stage gets the last 4 s.
            return Mathf.Max(ShinMinStageSeconds, BreathSettings.ShinGasSeconds.Value)
                + Mathf.Max(ShinMinStageSeconds, BreathSettings.ShinFireSeconds.Value);
        }

        // Updates the rainbow colours each frame.
        private void RefreshRainbow()
        {
            if (BreathSettings.CurrentColor != BreathColor.Rainbow) return;
            if (StyleOverridesColor(BeamStyles.Get(BreathSettings.CurrentBeamStyle))) return;

            BreathSettings.GetPalette(BreathColor.Rainbow, out Color core, out Color glow);
            local.Core = core;
            local.Glow = glow;
        }

        // Applies the style's width and intensity; Shin Godzilla blends through its three stages.
        private void ApplyBeamStyle(float elapsed, ref float widthFactor)
        {
            local.Simple = false;
            local.ForceSmoke = false;
            local.FlameJet = 0f;
            local.Intensity = 1f;
            damageAllowed = true;

            StyleDefinition style = BeamStyles.Get(BreathSettings.CurrentBeamStyle);
            local.Look.CopyFrom(style.Look);

            if (BreathSettings.CurrentBeamStyle != BeamStyle.ShinGodzilla)
            {
                widthFactor = widthFactor * style.Width;
                local.Intensity = style.Intensity;
                RefreshRainbow();
                return;
            }

            // Stages: gas, then fire, then the final beam.
            float gas = Mathf.Max(ShinMinStageSeconds, BreathSettings.ShinGasSeconds.Value);
            float fire = Mathf.Max(ShinMinStageSeconds, BreathSettings.ShinFireSeconds.Value);
            int from, to;
            float blend;
            // Stage 0 holds until the gas ends, then blends toward the fire over 0.35 s and holds.
            // At gas + fire it blends on to the final beam. With gas 2 and fire 1.5, blend is 0.5
            // at 2.175 s and the final beam is fully in at 3.85 s.
            if (elapsed < gas) { from = 0; to = 0; blend = 0f; }                     // gas
            else if (elapsed < gas + fire) { from = 0; to = 1; blend = Mathf.Clamp01((elapsed - gas) / ShinBlendSeconds); }
            else { from = 1; to = 2; blend = Mathf.Clamp01((elapsed - gas - fire) / ShinBlendSeconds); }

            local.Core = Color.Lerp(ShinCores[from], ShinCores[to], blend);
            local.Glow = Color.Lerp(ShinGlows[from], ShinGlows[to], blend);
            local.Intensity = Mathf.Lerp(ShinIntensities[from], ShinIntensities[to], blend);
            widthFactor = widthFactor * Mathf.Lerp(ShinWidths[from], ShinWidths[to], blend);
            // Simple only during the gas and the first half of the gas-to-fire blend, which is
            // until 0.175 s after the gas ends.
            local.Simple = from == 0 && blend < ShinSimpleBlendLimit;
            local.ForceSmoke = elapsed < gas + fire;            // smoke during gas and fire
            // The flame jet ramps up as the fire comes in and back down as the final beam takes
            // over. It sits at 1 while the fire stage is held.
            local.FlameJet = from == 0 ? blend : 1f - blend;

            // DealLocalDamage checks this flag, so the gas stage shows a beam but hurts nothing.
            damageAllowed = elapsed >= gas;                     // gas does not deal damage
        }

        private static Vector3 GetSlotPosition(Slot slot, Transform head, Vector3 aimDirection)
        {
            switch (slot)
            {
                case Slot.LeftHand:
                    return HandPosition(Player.LeftHand, head, aimDirection);
                case Slot.RightHand:
                    return HandPosition(Player.RightHand, head, aimDirection);
                case Slot.Belly:
                    Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                    return GetChestPosition(head) + flat * BellyForwardOffset + Vector3.down * BellyDownOffset;
                case Slot.LeftEye:
                    // The eyes sit 7 cm apart, 12 cm in front of and 2 cm above the head position.
                    return head.position + head.forward * EyeForwardOffset - head.right * EyeSideOffset + head.up * EyeUpOffset;
                case Slot.RightEye:
                    return head.position + head.forward * EyeForwardOffset + head.right * EyeSideOffset + head.up * EyeUpOffset;
                case Slot.Crotch:
                    return GetChestPosition(head) + FlatForward(head, aimDirection) * CrotchForwardOffset + Vector3.down * LowerBodyDropOffset;
                case Slot.Butt:
                    return GetChestPosition(head) - FlatForward(head, aimDirection) * ButtBackOffset + Vector3.down * LowerBodyDropOffset;
                case Slot.Mouth:
                default:
                    return head.position + aimDirection * BreathSettings.MouthForwardOffset.Value - head.up * MouthDownOffset;
            }
        }

        private static Vector3 HandPosition(Hand hand, Transform head, Vector3 aimDirection)
        {
            // Without a hand the beam starts at the mouth's forward offset, without the mouth's
            // downward offset.
            if (hand == null) return head.position + aimDirection * BreathSettings.MouthForwardOffset.Value;
            return hand.transform.position + aimDirection * HandForwardOffset;
        }

        private static Vector3 GetChestPosition(Transform head)
        {
            Transform chest = Player.Chest;
            if (chest != null) return chest.position;
            return head.position - head.up * ChestDownOffset;
        }

        // ==================== the damage of other people's beams ==================== //

        // Remote beams can damage and push the local player.
        private void DealRemoteBeamDamage(Transform head, float deltaTime)
        {
            if (!BreathSettings.PlayerDamageEnabled.Value || remotes.Count == 0) return;

            // Check the head, the chest and two points below it.
            Vector3 chest = GetChestPosition(head);
            // Probe points: head, chest, and 0.55 m and 1.1 m below the chest.
            Vector3 lowerA = chest + Vector3.down * LowerBodyDropOffset;
            Vector3 lowerB = lowerA + Vector3.down * LowerBodyDropOffset;

            foreach (BeamActor remote in remotes.Values)
            {
                if (!remote.IsFiring || remote.IsDummy) continue;   // the dummy does not damage you
                if (remote.PlayerDamage <= 0f && remote.PlayerPush <= 0f) continue;

                // Remote damage is scaled per frame by deltaTime, unlike the 0.1 s ticks of the
                // local beam.
                float amount = remote.PlayerDamage * deltaTime;

                for (int i = 0; i < remote.Count; i++)
                {
                    Vector3 start = remote.Starts[i];
                    Vector3 end = remote.GetVisibleEnd(i);
                    Vector3 span = end - start;
                    if (span.sqrMagnitude < MinDirectionSqrMagnitude) continue;

                    // The hit zone reaches a bit past the visible end.
                    Vector3 probe = end + span.normalized * DamageOverreach;
                    // The hit radius grows with the sender's width: width 1 gives 0.8 + 0.55 =
                    // 1.35 m.
                    float radius = RemoteHitRadius + remote.WidthScales[i] * RemoteHitWidthFactor;

                    bool hit = NearSegment(head.position, start, probe, radius)
                        || NearSegment(chest, start, probe, radius)
                        || NearSegment(lowerA, start, probe, radius)
                        || NearSegment(lowerB, start, probe, radius);

                    if (hit)
                    {
                        Combat.DamageLocalPlayer(amount);
                        if (remote.PlayerPush > 0f)
                            Combat.PushLocalPlayer(span.normalized * remote.PlayerPush * deltaTime);
                        // Returning here ends the whole check, so at most one remote beam hurts
                        // and pushes the player per frame.
                        return;  // once is enough per frame
                    }
                }
            }
        }

        // Whether a point lies within the radius of the segment.
        private static bool NearSegment(Vector3 point, Vector3 start, Vector3 end, float radius)
        {
            return DistanceToSegment(point, start, end) <= radius;
        }

        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float lengthSqr = segment.sqrMagnitude;
            // A near-zero segment is treated as a point, which avoids dividing by zero below.
            if (lengthSqr < 0.0001f) return Vector3.Distance(point, start);

            // The projection is clamped to the segment, so points beyond either end measure to the
            // nearer endpoint.
            float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSqr);
            return Vector3.Distance(point, start + segment * t);
        }

        // The local beam deals damage in ticks, not every frame.
        private void DealLocalDamage(Transform head, float deltaTime)
        {
            // The tick timer restarts even when damage is off or suppressed, so ticks stay 0.1 s
            // apart. damageTimer is zeroed at beam start, so the first tick lands on the first
            // firing frame.
            if (damageTimer > 0f) return;
            damageTimer = DamageTickSeconds;

            if (!BreathSettings.DamageEnabled.Value || !local.IsFiring || !damageAllowed) return;

            for (int i = 0; i < local.Count; i++)
            {
                Vector3 end = local.GetVisibleEnd(i);
                Vector3 direction = (end - local.Starts[i]).normalized;
                ApplyBeamDamage(head, local.Starts[i], direction, end);
            }
        }

        // ==================== finding the end of the beam ==================== //

        // I find the end with rays, but I ignore the player's own colliders.
        private static Vector3 FindBeamEnd(Transform head, Vector3 start, Vector3 direction, float length)
        {
            // RaycastAll returns hits in no set order, so the nearest non-player hit is searched
            // for. With no usable hit the beam keeps its full length.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(start, direction, length, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = length;

            if (hits != null)
            {
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    // The player's own colliders are skipped so a beam starting inside the avatar
                    // does not end at once.
                    if (Combat.IsPlayerCollider(hit.collider, head.position, HeadSafeDistance)) continue;
                    if (hit.distance < bestDistance) bestDistance = hit.distance;
                }
            }

            return start + direction * bestDistance;
        }

        private static Vector3 FindGooLanding(Transform head, Vector3 start, Vector3 aim, float reach)
        {
            // The launch speed is chosen so that, without gravity, the gel would cover the reach
            // in 0.55 s. A reach of 10 gives about 18.2 m/s. The minimum keeps very short reaches
            // moving. 40 steps of 0.04 s simulate 1.6 s of flight.
            float speed = Mathf.Max(GooMinSpeed, reach / GooFlightSeconds);
            Vector3 velocity = aim * speed;
            Vector3 point = start;

            for (int step = 0; step < GooSimSteps; step++)
            {
                Vector3 next = point + velocity * GooSimStepSeconds;
                Vector3 span = next - point;
                float length = span.magnitude;
                if (length > 0.001f)
                {
                    Vector3 hit = FindBeamEnd(head, point, span / length, length);
                    // FindBeamEnd returns the full step when nothing is hit, so a shorter result
                    // means this step struck something. The small tolerance absorbs float error.
                    if ((hit - point).sqrMagnitude < length * length - 0.0001f)
                        return hit;
                }
                point = next;
                velocity += Physics.gravity * GooSimStepSeconds;
            }

            // No contact within 1.6 s of flight, so the landing drops straight down from the last
            // simulated point.
            return FindGround(point);
        }

        // We look for the ground from above - the closest hit, except for your own body.
        private static Vector3 FindGround(Vector3 point)
        {
            Transform head = Player.Head;
            // Casting from 3 m above and keeping the nearest hit picks the highest surface under
            // the point, not necessarily the floor. With no usable hit the point comes back
            // unchanged.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(point + Vector3.up * GroundSearchHeight, Vector3.down,
                GroundSearchDistance, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 result = point;

            if (hits != null)
            {
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    if (Combat.IsPlayerCollider(hit.collider, head != null ? head.position : point, HeadSafeDistance)) continue;
                    if (hit.distance < best)
                    {
                        best = hit.distance;
                        result = hit.point;
                    }
                }
            }

            return result;
        }

        // ==================== area damage ==================== //

        private static void ApplyBeamDamage(Transform head, Vector3 start, Vector3 direction, Vector3 end)
        {
            // I make the capsule a little longer than the visible beam.
            Vector3 capsuleEnd = end + direction * DamageOverreach;
            Il2CppReferenceArray<Collider> hits = Physics.OverlapCapsule(start, capsuleEnd, DamageRadius);

            if (hits == null) return;

            // Values are per tick: 50 damage per second becomes 5 per 0.1 s tick.
            float damage = BreathSettings.DamagePerSecond.Value * DamageTickSeconds;
            float push = BreathSettings.PushForce.Value * DamageTickSeconds;

            // A body with several colliders is pushed only once per tick, but the attack is still
            // sent for every collider.
            HashSet<int> handledBodies = new HashSet<int>();
            foreach (Collider col in hits)
            {
                if (col == null) continue;
                if (Combat.IsPlayerCollider(col, head.position, HeadSafeDistance)) continue;

                Rigidbody body = col.attachedRigidbody;
                // Kinematic bodies and the player's own bodies are not pushed.
                if (body != null && !body.isKinematic && !Combat.IsPlayerBody(body)
                    && handledBodies.Add(body.GetInstanceID()))
                {
                    body.AddForce(direction * push, ForceMode.VelocityChange);
                }

                // The attack is sent for every non-player collider, with or without a rigidbody.
                Combat.SendAttack(col, start, direction, damage);
            }
        }

        // ==================== receiving beams over Fusion ==================== //

        // I empty what came from the network: put them into beams and clashes.
        // While the mod is off I still empty the queues, so nothing is applied later.
        private void DrainNetwork(bool apply)
        {
            while (FusionBridge.IncomingBeams.TryDequeue(out BeamPacket packet))
            {
                if (apply) ApplyBeamPacket(packet);
            }
            while (FusionBridge.IncomingNukes.TryDequeue(out NukePacket nuke))
            {
                if (!apply) continue;
                // Remote blasts get 0 as the third argument and damage off. Only the sent player
                // damage is passed on.
                nukes.Add(new NukeEffect(nuke.Position, nuke.Radius, 0f, nuke.Push, nuke.Height,
                    nuke.Core, nuke.Glow, nuke.UseBreathColor, damageEnabled: false, nuke.PlayerDamage));
                BreathAudio.PlayBoom(nuke.Position, BreathSettings.SoundVolume.Value);
            }
            while (FusionBridge.IncomingShins.TryDequeue(out ShinPacket shin))
            {
                if (!apply) continue;
                shins.Add(new ShinSequence(shin.Origin, shin.Radius, shin.SpreadSeconds,
                    shin.IgniteSeconds, shin.FireSeconds, isOwner: false));
            }
            while (FusionBridge.IncomingClashes.TryDequeue(out ClashPacket clash))
            {
                if (apply) ClashManager.ReceiveResult(clash.Low, clash.High, clash.Winner, clash.Point);
            }
            while (FusionBridge.IncomingBites.TryDequeue(out BitePacket bite))
            {
                if (apply) BiteVictim.Receive(bite);
            }
        }

        private void ApplyBeamPacket(BeamPacket packet)
        {
            // Offline the local id is 0, and packets are not skipped by id.
            if (packet.Sender == local.Id && FusionBridge.IsNetworked) return; // my own, it came back over

            if (!remotes.TryGetValue(packet.Sender, out BeamActor actor))
            {
                actor = new BeamActor { Id = packet.Sender };
                remotes[packet.Sender] = actor;
            }

            // A beam that just started firing extends from the start.
            if (packet.Phase == BeamActor.PhaseFiring && actor.Phase != BeamActor.PhaseFiring)
                actor.Extend = 0f;
            // The extend reset above compares against the previous phase, so it must run before
            // the phase is overwritten.
            actor.Phase = packet.Phase;
            // Unknown style numbers fall back to Default instead of being cast to an undefined
            // enum value.
            actor.Style = packet.Style < Enum.GetValues(typeof(BeamStyle)).Length ? (BeamStyle)packet.Style : BeamStyle.Default;
            StyleDefinition style = BeamStyles.Get(actor.Style);
            actor.Look.CopyFrom(style.Look);
            // Remote Shin beams use a fixed brightness of 1 instead of the style's intensity.
            actor.Intensity = actor.Style == BeamStyle.ShinGodzilla ? 1f : style.Intensity;
            actor.Count = packet.Count;
            actor.Core = packet.Core;
            actor.Glow = packet.Glow;
            // For a remote Shin beam the flame jet is recovered from the received glow colour,
            // because ShinFireLikeness peaks when the glow matches the fire stage.
            actor.FlameJet = actor.Style == BeamStyle.ShinGodzilla && packet.Phase == BeamActor.PhaseFiring
                ? ShinFireLikeness(packet.Glow) : 0f;
            actor.BeamLength = packet.BeamLength;
            actor.Chest = packet.Chest;
            actor.LastReceivedTime = Time.time;

            // The aura level comes from the packet while charging; it is full while firing.
            if (packet.Phase == BeamActor.PhaseCharging) actor.AuraLevel = packet.AuraLevel;

            actor.PlayerDamage = packet.PlayerDamage;
            actor.PlayerPush = packet.PlayerPush;
            // In phase 2 the aura is always full. In phase 1 the sent aura level is used.
            if (packet.Phase == BeamActor.PhaseFiring) actor.AuraLevel = 1f;

            // Four entries are copied because four is the most slots BuildActiveSlots produces
            // (Everything). Count says how many are in use.
            for (int i = 0; i < BeamActor.MaxEmitters; i++)
            {
                actor.Starts[i] = packet.Starts[i];
                actor.Ends[i] = packet.Ends[i];
                actor.WidthScales[i] = packet.Widths[i];
            }
        }

        // Until new data comes, a remote beam is out - then stops or falls off.
        private void UpdateRemotes(float deltaTime)
        {
            forgetList.Clear();

            foreach (KeyValuePair<byte, BeamActor> pair in remotes)
            {
                BeamActor actor = pair.Value;
                // A remote silent for 1 s drops to phase 0 and fades out. After 10 s of silence in
                // phase 0 it is disposed and removed.
                float silence = Time.time - actor.LastReceivedTime;

                // No new data: charge/fire stops instead of freezing.
                if (actor.Phase != BeamActor.PhaseOff && silence > RemoteTimeoutSeconds) actor.Phase = BeamActor.PhaseOff;

                // Remote beams extend over 0.35 s here, because packets only reset the extend to 0
                // and never set it.
                if (actor.Phase == BeamActor.PhaseFiring) actor.Extend = Mathf.Min(1f, actor.Extend + deltaTime / RemoteExtendSeconds);
                if (actor.Phase == BeamActor.PhaseOff) actor.AuraLevel = Mathf.Max(0f, actor.AuraLevel - deltaTime / AuraFadeSeconds);

                if (actor.Phase == BeamActor.PhaseOff && silence > RemoteForgetSeconds) forgetList.Add(pair.Key);
            }

            // Removal happens after the loop because a Dictionary cannot change while it is being
            // enumerated.
            foreach (byte key in forgetList)
            {
                remotes[key].Dispose();
                remotes.Remove(key);
            }
        }

        // I send my phase when it changed, and while active about 20 times per second.
        private void SendNetworkState(float deltaTime, bool forceOff = false)
        {
            // No sends before the lobby is ready.
            if (!FusionBridge.IsNetworked || Time.time < networkReadyTime || !FusionBridge.IsLobbyReady)
            {
                // Resetting the last phase makes the first send after the lobby is ready count as
                // a change.
                lastSentPhase = BeamActor.PhaseOff;
                return;
            }

            // Forcing phase 0 turns this send into a change, so others see the beam stop.
            if (forceOff) local.Phase = BeamActor.PhaseOff;

            // Phase changes go out at once. Phase 0 is sent only on the change, and active phases
            // repeat every 0.05 s (20 per second).
            bool changed = local.Phase != lastSentPhase;
            sendTimer -= deltaTime;

            // Remote copies time out after 1000 ms; keepalive must stay ahead of that limit.
            if (!changed && (local.Phase == BeamActor.PhaseOff || sendTimer > 0f)) return;

            sendTimer = SendIntervalSeconds;
            lastSentPhase = local.Phase;
            FusionBridge.SendBeam(local, changed);
        }

        // ==================== test dummy beam ==================== //

        private void StartDummy()
        {
            Trace.Event("Dummy start");
            Transform head = Player.Head;
            if (head == null) return;

            Vector3 flat = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            // A zero vector stays zero after normalizing, so looking straight up or down falls
            // back to world forward.
            if (flat.sqrMagnitude < MinDirectionSqrMagnitude) flat = Vector3.forward;

            // A second press ends the running dummy before the new one is made.
            if (dummy != null)
            {
                dummy.ForceOff();
                dummy.Dispose();
            }

            dummy = new BeamActor
            {
                Id = DummyId,
                IsDummy = true,
                Count = 1,
                Phase = BeamActor.PhaseFiring,
            };
            BreathSettings.GetPalette(BreathColor.BurningRed, out dummy.Core, out dummy.Glow);
            // It starts 14 meters away in front.
            dummy.Starts[0] = head.position + flat * DummyDistance;
            dummy.WidthScales[0] = BreathSettings.EffectiveBeamWidth;
            dummyEndTime = Time.time + DummySeconds;
        }

        private void UpdateDummy(Transform head)
        {
            if (dummy == null) return;

            if (Time.time > dummyEndTime)
            {
                dummy.ForceOff();
                dummy.Dispose();
                dummy = null;
                return;
            }

            // Always points at the player's head, stopping 2 meters short; only updated when more than 3 meters away.
            Vector3 toPlayer = head.position - dummy.Starts[0];
            float distance = toPlayer.magnitude;
            // Inside 3 m the dummy keeps its last end point instead of re-aiming.
            if (distance < DummyMinDistance) return;

            // The beam stops 2 m short of the head: at 14 m it is 12 m long.
            dummy.Ends[0] = dummy.Starts[0]
                + (toPlayer / distance) * (distance - DummyStopShort);
            dummy.Extend = 1f;
            dummy.BeamLength = BreathSettings.BeamLength.Value;
            dummy.Phase = BeamActor.PhaseFiring;
        }

        // ==================== nukes ==================== //

        private void UpdateNukes(float deltaTime)
        {
            // nukeTimer is -1 while no blast is pending. A delay of 0 spawns it in the same frame
            // the beam ends, because UpdateNukes runs after the state tick.
            if (nukeTimer >= 0f)
            {
                nukeTimer -= deltaTime;
                if (nukeTimer < 0f) SpawnNuke();
            }

            // The loop runs backwards so RemoveAt does not skip the next item.
            for (int i = nukes.Count - 1; i >= 0; i--)
            {
                nukes[i].Update(deltaTime);
                if (!nukes[i].IsAlive) nukes.RemoveAt(i);
            }
        }

        // The cloud is out now - and it goes to others too.
        private void SpawnNuke()
        {
            Trace.Event("Nuke spawn");
            nukeTimer = -1f;
            // Protect the player from their own cloud.
            Combat.ProtectPlayerFor(NukeEffect.DamagePhaseSeconds);

            float radius = BreathSettings.NukeRadius.Value;
            float height = BreathSettings.NukeCloudHeight.Value;
            bool useBreath = BreathSettings.NukeUsesBreathColor.Value;

            // The local blast passes 0 as the last argument, where remote blasts pass the sent
            // player damage.
            nukes.Add(new NukeEffect(pendingNukePoint,
                radius,
                BreathSettings.NukeDamage.Value,
                BreathSettings.NukePushForce.Value,
                height,
                local.Core, local.Glow, useBreath, damageEnabled: true, 0f));

            BreathAudio.PlayBoom(pendingNukePoint, BreathSettings.SoundVolume.Value);

            FusionBridge.SendNuke(pendingNukePoint, radius, height, local.Core, local.Glow, useBreath);
        }

        // ==================== small math ==================== //

        // Turns the beam smoothly toward the target direction.
        private static Vector3 SmoothDirection(Vector3 current, Vector3 target, float deltaTime)
        {
            float smoothing = BreathSettings.BeamSmoothing.Value;
            // Smoothing near zero snaps straight to the target.
            if (smoothing <= 0.001f) return target;

            // Frame-rate independent exponential smoothing.
            float alpha = 1f - Mathf.Exp(-deltaTime / smoothing);
            // Frame-rate independent: with smoothing 0.1 s and a 16 ms frame, alpha is about
            // 0.148.
            return Vector3.Slerp(current, target, alpha).normalized;
        }

        // ==================== input ==================== //

        private bool BreathTriggered()
        {
            if (TestKeyPressed()) return true;
            return input.Triggered(BreathSettings.CurrentTriggerMode, BreathSettings.TriggerHoldSeconds.Value);
        }

        // Optional keyboard test key.
        private static bool TestKeyPressed()
        {
            KeyCode key = BreathSettings.TestKeyCode;
            if (key == KeyCode.None) return false;
            try
            {
                return Input.GetKeyDown(key);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
