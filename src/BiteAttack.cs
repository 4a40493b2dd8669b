/*
 * Runs a bite as a small state machine over one shared BeamActor. Start looks for the nearest
 * target in a cone with FindTarget and moves from Idle to Holding (a light prop or an identified
 * player) or to Pulse (a miss, a heavy or fixed prop, or a player with no id). Update then
 * advances the current stage each frame. While Holding, UpdateHold either drives the prop's
 * velocity toward a shaking point ahead of the mouth or streams hold packets for the player, and
 * Fling ends the hold. Every finished path goes through Finish, which turns the actor off and
 * starts a Cooldown before Idle again.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AtomicBreathMod;

/// <summary>
/// BITE: turns the breath's ray into a single strike. A hit on a prop grabs
/// it in the mouth, and it is thrown when the timer runs out or a throw is
/// requested. A hit on a player holds them over the network and throws them
/// at the end. A miss is a short pulse.
///
/// Holding is driven by dragging the prop toward a point in front of the
/// mouth, so the jaws push against whatever is in them and the shaking reads
/// as a struggle. Throwing aims a new velocity. The client that made the bite
/// keeps taking ownership of the prop while it is held.
/// </summary>
public class BiteAttack
{
    /// <summary>
    /// Only Idle accepts Start. Holding and Pulse count as active, and Cooldown just counts down to
    /// Idle.
    /// </summary>
    private enum Stage
    {
        Idle,
        Holding,
        Pulse,
        Cooldown
    }

    const float MouthDownOffset = 0.1f;
    /// <summary>
    /// Inside this distance the cone test is skipped, so anything against the face can be bitten.
    /// </summary>
    const float MinTargetDistance = 0.3f;
    const float HoldForward = 0.45f;
    /// <summary>
    /// Caps the pull velocity UpdateHold computes, in metres per second.
    /// </summary>
    const float MaxPullSpeed = 40f;
    const float AngularDamping = 0.6f;
    const float ShakeHz = 8f;
    const float ShakeSideAmplitude = 0.3f;
    const float ShakeUpAmplitude = 0.18f;
    /// <summary>
    /// Prop hold damage is dealt in ticks of this length, each worth a quarter of the per-second
    /// setting.
    /// </summary>
    const float DamageTickSeconds = 0.25f;

    const float PlayerPulseSeconds = 0.45f;
    /// <summary>
    /// Update's Pulse branch re-aims the end only while the width is below this, so the player
    /// pulse keeps its end fixed past the target.
    /// </summary>
    const float PulseWidth = 5f;
    const float ChompOnlySeconds = 0.30f;
    const float MissSeconds = 0.30f;
    const float HoldSegmentLength = 0.5f;
    const float SearchPadding = 0.3f;
    const float HoldSendIntervalSeconds = 0.05f;
    const float OwnershipIntervalSeconds = 0.5f;

    /// <summary>Share of the player damage percent sent on the chomp and the throw.</summary>
    const float ChompShareOfPlayerDamage = 0.5f;

    Stage stage;
    /// <summary>
    /// One countdown whose meaning depends on the stage: hold time, pulse time or cooldown.
    /// </summary>
    float stageTimer;
    float damageTimer;
    /// <summary>
    /// Used only while holding a player, to space the unreliable hold packets.
    /// </summary>
    float sendTimer;
    /// <summary>
    /// Also spaces the presence check while a player is held.
    /// </summary>
    float ownershipTimer;

    /// <summary>The held prop, when the bite hit one.</summary>
    Rigidbody heldBody;
    Collider heldCollider;

    /// <summary>True while the grab is on a player.</summary>
    bool holdingPlayer;
    /// <summary>
    /// Sent as the victim in every bite packet, including the release.
    /// </summary>
    byte heldPlayerId;
    bool flingRequested;

    public bool IsActive => stage == Stage.Holding || stage == Stage.Pulse;
    public bool IsBusy => stage != Stage.Idle;

    /// <summary>The bite's origin, a little below where the breath starts.</summary>
    public static Vector3 GetMouth(Transform head)
    {
        return head.position + head.forward * BreathSettings.MouthForwardOffset.Value
            - head.up * MouthDownOffset;
    }

    /// <summary>Checks for a target without starting the bite.</summary>
    public bool HasTarget(Transform head)
    {
        // Runs the same search as Start and discards the results. A true here can still become a
        // chomp-only pulse, because the mass limit is checked only in Start.
        return FindTarget(
            head,
            GetMouth(head),
            head.forward,
            out Collider _,
            out RigManager _);
    }

    public void Start(Transform head, BeamActor local)
    {
        // A bite in progress or cooling down ignores further Start calls.
        if (stage != Stage.Idle)
        {
            return;
        }

        Vector3 mouth = GetMouth(head);
        Vector3 aim = head.forward;

        flingRequested = false;
        holdingPlayer = false;
        // A full tick, so the first hold damage comes 0.25 s after the chomp damage.
        damageTimer = DamageTickSeconds;

        if (!FindTarget(head, mouth, aim, out Collider target, out RigManager playerRig))
        {
            Trace.Event("Bite: missed");
            // A miss uses width 0 and hit false, so the actor shows at zero intensity for 0.3 s.
            stage = Stage.Pulse;
            stageTimer = MissSeconds;
            SetActor(local, mouth, mouth + aim * HoldSegmentLength, 0f, 0f, 0f, false);
            return;
        }

        if (playerRig != null)
        {
            BitePlayer(head, local, mouth, aim, target, playerRig);
            return;
        }

        Trace.Event($"Bite: chomped {target.name}");

        heldCollider = target;
        heldBody = target.attachedRigidbody;

        // Hit it the moment it is caught.
        Combat.SendAttack(target, mouth, aim, BreathSettings.BiteDamage.Value);

        // A prop with no rigidbody, a kinematic one, or one heavier than BiteMaxMass keeps only
        // the chomp damage already sent and becomes a short pulse.
        if (heldBody == null || heldBody.isKinematic || heldBody.mass > BreathSettings.BiteMaxMass.Value)
        {
            heldBody = null;
            heldCollider = null;

            stage = Stage.Pulse;
            stageTimer = ChompOnlySeconds;
        }
        else
        {
            stage = Stage.Holding;
            stageTimer = BreathSettings.BiteHoldSeconds.Value;
            ownershipTimer = OwnershipIntervalSeconds;

            // Ownership is taken at once, then refreshed every 0.5 s by UpdateHold and again in
            // Fling.
            FusionBridge.TakeOwnership(heldBody);
        }

        SetActor(local, mouth, mouth + aim * HoldSegmentLength, 0f, 0f, 0f, true);
    }

    /// <summary>Ends the hold and throws what is in the jaws.</summary>
    public void RequestFling()
    {
        // Outside Holding the request is dropped. The flag is read on the next UpdateHold.
        if (stage == Stage.Holding)
        {
            flingRequested = true;
        }
    }

    /// <summary>
    /// Idle has no case, so nothing happens until Start.
    /// </summary>
    public void Update(Transform head, float deltaTime, BeamActor local)
    {
        switch (stage)
        {
            case Stage.Holding:
                UpdateHold(head, deltaTime, local);
                break;

            case Stage.Pulse:
                stageTimer -= deltaTime;
                // The pulse start follows the head each frame.
                local.Starts[0] = GetMouth(head);

                if (local.WidthScales[0] < PulseWidth)
                {
                    local.Ends[0] = local.Starts[0] + head.forward * HoldSegmentLength;
                }

                if (stageTimer <= 0f)
                {
                    Finish(local);
                }
                break;

            case Stage.Cooldown:
                stageTimer -= deltaTime;
                if (stageTimer <= 0f)
                {
                    stage = Stage.Idle;
                }
                break;
        }
    }

    /// <summary>On quit, or when the action is lost while this is running.</summary>
    public void ForceRelease(BeamActor local)
    {
        // Only a player hold needs a release message. It goes reliably to heldPlayerId.
        if (holdingPlayer)
        {
            SendBite(BitePacket.StageRelease, Vector3.zero, Vector3.zero, 0f, 0f, 0f, true);
        }

        heldBody = null;
        heldCollider = null;
        holdingPlayer = false;

        // Finish sets Cooldown, but the line after overrides it with Idle, so a forced release
        // skips the cooldown.
        if (stage != Stage.Idle)
        {
            Finish(local);
        }

        stage = Stage.Idle;
    }

    /// <summary>
    /// Unlike ForceRelease, this leaves the actor and all timers as they are.
    /// </summary>
    public void Reset()
    {
        heldBody = null;
        heldCollider = null;
        holdingPlayer = false;
        stage = Stage.Idle;
    }

    void UpdateHold(Transform head, float deltaTime, BeamActor local)
    {
        stageTimer -= deltaTime;
        damageTimer -= deltaTime;
        sendTimer -= deltaTime;
        ownershipTimer -= deltaTime;

        Vector3 mouth = GetMouth(head);
        Vector3 aim = head.forward;

        // The struggle: a lateral wag with a vertical bob, so even a face-on
        // view reads as something being shaken rather than held still.
        float shake = BreathSettings.BiteShakeStrength.Value;
        // At 8 Hz the side wag makes 8 cycles a second. The bob uses |sin(phase/2)|, which also
        // peaks 8 times a second but always lifts, from 0 to 0.18 times the strength.
        float phase = Time.time * ShakeHz * Mathf.PI * 2f;

        // Looking straight up or down makes the cross product zero, and its normalized form is
        // zero, so only the bob remains.
        Vector3 shakeOffset =
            Vector3.Cross(aim, Vector3.up).normalized * (Mathf.Sin(phase) * ShakeSideAmplitude) * shake +
            Vector3.up * (Mathf.Abs(Mathf.Sin(phase * 0.5f)) * ShakeUpAmplitude) * shake;

        Vector3 mouthPoint = mouth + aim * HoldForward + shakeOffset;

        if (holdingPlayer)
        {
            // Presence is checked on the ownership interval. A missing player ends the bite
            // without a release or fling packet.
            if (ownershipTimer <= 0f)
            {
                ownershipTimer = OwnershipIntervalSeconds;

                if (!FusionBridge.IsPlayerPresent(heldPlayerId))
                {
                    Trace.Event("Bite: held player left");
                    holdingPlayer = false;
                    Finish(local);
                    return;
                }
            }

            // Unreliable packets every 0.05 s carry the moving hold point. The chomp damage went
            // only in BitePlayer's reliable packet.
            if (sendTimer <= 0f)
            {
                sendTimer = HoldSendIntervalSeconds;
                SendBite(
                    BitePacket.StageHold,
                    mouthPoint,
                    Vector3.zero,
                    0f,
                    0f,
                    BreathSettings.BiteHoldDamagePerSecond.Value,
                    reliable: false);
            }
        }
        else
        {
            // Unity's null test also catches a destroyed object.
            if (heldBody == null || heldCollider == null)
            {
                Trace.Event("Bite: held object vanished");
                heldBody = null;
                heldCollider = null;
                Finish(local);
                return;
            }

            if (ownershipTimer <= 0f)
            {
                ownershipTimer = OwnershipIntervalSeconds;
                FusionBridge.TakeOwnership(heldBody);
            }

            // The velocity that would close the gap in one frame, with deltaTime floored at 0.02.
            // A 1 m gap at dt 0.01 gives 1 / 0.02 = 50 m/s, which is clamped to 40.
            Vector3 pull = (mouthPoint - heldBody.position) / Mathf.Max(deltaTime, 0.02f);

            if (pull.sqrMagnitude > MaxPullSpeed * MaxPullSpeed)
            {
                pull = pull.normalized * MaxPullSpeed;
            }

            heldBody.velocity = pull;
            // Applied every frame. After ten frames about 0.6^10 ≈ 0.006 of the spin is left.
            heldBody.angularVelocity *= AngularDamping;

            if (damageTimer <= 0f)
            {
                damageTimer = DamageTickSeconds;
                // With 20 per second, each 0.25 s tick sends 5 damage.
                Combat.SendAttack(
                    heldCollider,
                    mouth,
                    aim,
                    BreathSettings.BiteHoldDamagePerSecond.Value * DamageTickSeconds);
            }
        }

        // The drawn segment stays a fixed 0.5 m from the mouth, not at the shaken hold point.
        local.Starts[0] = mouth;
        local.Ends[0] = mouth + aim * HoldSegmentLength;

        // With auto-fling off, the timer running out does nothing. The hold lasts until
        // RequestFling, ForceRelease, or the target being lost.
        bool autoFling = BreathSettings.BiteAutoFling.Value && stageTimer <= 0f;

        if (flingRequested || autoFling)
        {
            Fling(head, local, mouth);
        }
    }

    void Fling(Transform head, BeamActor local, Vector3 mouth)
    {
        Vector3 direction = FlingDirection(head);

        Trace.Event("Bite: fling");

        if (holdingPlayer)
        {
            // Half here and half on the chomp add up to the full setting. For example, 40 percent
            // becomes 20 on each.
            float damage = BreathSettings.BitePlayerDamagePercent.Value * ChompShareOfPlayerDamage;

            SendBite(
                BitePacket.StageFling,
                mouth,
                direction,
                damage,
                BreathSettings.BitePlayerPush.Value,
                0f,
                reliable: true);

            holdingPlayer = false;
        }
        else
        {
            if (heldBody != null)
            {
                FusionBridge.TakeOwnership(heldBody);

                heldBody.velocity = direction * BreathSettings.BiteFlingSpeed.Value;
                // A random spin axis at the configured speed on each throw.
                heldBody.angularVelocity = Random.onUnitSphere * BreathSettings.BiteFlingSpin.Value;
            }

            if (heldCollider != null)
            {
                Combat.SendAttack(heldCollider, mouth, direction, BreathSettings.BiteFlingDamage.Value);
            }
        }

        // Clears the hold before Finish moves to Cooldown.
        heldBody = null;
        heldCollider = null;
        Finish(local);
    }

    void BitePlayer(
        Transform head,
        BeamActor local,
        Vector3 mouth,
        Vector3 aim,
        Collider target,
        RigManager playerRig)
    {
        float damagePercent = BreathSettings.BitePlayerDamagePercent.Value * ChompShareOfPlayerDamage;

        // Without a network id, the player is hit by a wide pulse instead of being held.
        if (FusionBridge.TryGetPlayerId(playerRig, out byte victim))
        {
            Trace.Event($"Bite: holding player {victim}");

            holdingPlayer = true;
            heldPlayerId = victim;
            stage = Stage.Holding;
            stageTimer = BreathSettings.BiteHoldSeconds.Value;
            // The first hold packet is sent reliably below, so the next unreliable one waits a
            // full interval.
            sendTimer = HoldSendIntervalSeconds;
            ownershipTimer = OwnershipIntervalSeconds;

            // The snap starts now, not on the first hold tick, so the jaws
            // close at the moment of the bite.
            Vector3 holdPoint = mouth + aim * HoldForward;

            SendBite(
                BitePacket.StageHold,
                holdPoint,
                Vector3.zero,
                damagePercent,
                0f,
                BreathSettings.BiteHoldDamagePerSecond.Value,
                reliable: true);

            SetActor(local, mouth, mouth + aim * HoldSegmentLength, 0f, 0f, 0f, true);
        }
        else
        {
            Trace.Event("Bite: player (no id, pulse)");

            Vector3 direction = FlingDirection(head);

            // The pulse ends 1.5 m past the target's bounds centre along the throw direction, at
            // width 5.
            Vector3 targetCenter = target.bounds.center;
            stage = Stage.Pulse;
            stageTimer = PlayerPulseSeconds;

            // The pulse carries the full damage and push, spread over its length.
            float damage = BreathSettings.BitePlayerDamagePercent.Value / PlayerPulseSeconds;
            float push = BreathSettings.BitePlayerPush.Value / PlayerPulseSeconds;

            SetActor(local, mouth, targetCenter + direction * 1.5f, PulseWidth, damage, push, true);
        }
    }

    void SendBite(
        byte stage,
        Vector3 target,
        Vector3 direction,
        float damage,
        float push,
        float holdDamagePerSecond,
        bool reliable)
    {
        // Victim is always heldPlayerId, the last player held, whatever the stage.
        var packet = new BitePacket
        {
            Victim = heldPlayerId,
            Stage = stage,
            Target = target,
            Direction = direction,
            Damage = damage,
            Push = push,
            HoldDamagePerSecond = holdDamagePerSecond
        };

        FusionBridge.SendBite(packet, reliable);
    }

    /// <summary>Forward plus the configured lift, so a throw always arcs a little.</summary>
    static Vector3 FlingDirection(Transform head)
    {
        // With lift 0.5 and a level head, the direction is (1, 0.5) normalized, about 26.6 degrees
        // up.
        return (head.forward + Vector3.up * BreathSettings.BiteFlingLift.Value).normalized;
    }

    /// <summary>
    /// Writes every actor field a single bite beam uses. Count 1 means only index 0 is read.
    /// </summary>
    static void SetActor(
        BeamActor local,
        Vector3 start,
        Vector3 end,
        float width,
        float playerDamage,
        float playerPush,
        bool hit)
    {
        local.Style = BeamStyle.Bite;
        local.Phase = BeamActor.PhaseFiring;
        local.Count = 1;

        local.Starts[0] = start;
        local.Ends[0] = end;
        local.WidthScales[0] = width;

        // Stays on until Finish clears it together with the damage and push.
        local.OverrideNetworkDamage = true;
        local.PlayerDamage = playerDamage;
        local.PlayerPush = playerPush;

        local.Intensity = hit ? 1f : 0f;
        local.Extend = 1f;
        local.AuraLevel = 0f;

        local.Simple = true;
        local.FlameJet = 0f;
        local.ForceSmoke = false;
        local.Clashing = false;
    }

    /// <summary>
    /// Leaves heldBody and heldCollider as they are, so callers clear them first. The cooldown
    /// length is read from settings each time.
    /// </summary>
    void Finish(BeamActor local)
    {
        local.Phase = BeamActor.PhaseOff;
        local.OverrideNetworkDamage = false;
        local.PlayerDamage = 0f;
        local.PlayerPush = 0f;

        flingRequested = false;
        holdingPlayer = false;

        stage = Stage.Cooldown;
        stageTimer = BreathSettings.BiteCooldownSeconds.Value;
    }

    /// <summary>
    /// Overlap search for the nearest grabbable thing in the cone. Player
    /// bodies come back with their RigManager, because a player is held over
    /// the network rather than grabbed.
    /// </summary>
    static bool FindTarget(
        Transform head,
        Vector3 mouth,
        Vector3 aim,
        out Collider best,
        out RigManager playerRig)
    {
        best = null;
        playerRig = null;

        float range = BreathSettings.BiteRange.Value;
        // A 60 degree cone gives a half angle of 30 degrees, so cosHalf is about 0.866.
        float cosHalf = Mathf.Cos(BreathSettings.BiteConeDegrees.Value * 0.5f * Mathf.Deg2Rad);

        RigManager localRig = BoneLib.Player.RigManager;
        bool hurtPlayers = BreathSettings.BiteHurtsPlayers.Value;

        // The sphere is centred halfway along the range with radius 0.6 × range + 0.3. For a range
        // of 2, it sits 1 m ahead with radius 1.5, so it covers up to 2.5 m out, and the distance
        // test trims the excess.
        Collider[] overlaps = Physics.OverlapSphere(
            mouth + aim * (range * 0.5f),
            range * 0.6f + SearchPadding,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);

        if (overlaps == null)
        {
            return false;
        }

        float bestScore = float.MaxValue;

        foreach (Collider col in overlaps)
        {
            if (col == null)
            {
                continue;
            }

            // Distance to the collider's axis-aligned bounds box, which is zero when the mouth is
            // inside it.
            Vector3 toPoint = col.bounds.ClosestPoint(mouth) - mouth;
            float distance = toPoint.magnitude;

            if (distance > range)
            {
                continue;
            }

            // A point at the mouth counts as dead ahead.
            float cos = distance > 0.001f ? Vector3.Dot(toPoint / distance, aim) : 1f;

            // Something touching the face still counts as being in front.
            if (distance > MinTargetDistance && cos < cosHalf)
            {
                continue;
            }

            Rigidbody body = col.attachedRigidbody;
            RigManager rig = col.GetComponentInParent<RigManager>();

            // A collider under a RigManager is a player candidate whether or not it has a
            // rigidbody.
            if (rig != null)
            {
                if (!hurtPlayers)
                {
                    continue;
                }

                // Never bite yourself.
                if (localRig != null && rig == localRig)
                {
                    continue;
                }
            }
            else
            {
                // Non-player colliders need a non-kinematic rigidbody. Heavy ones still pass here
                // and are turned down by Start.
                if (Combat.IsPlayerBody(body) || body == null || body.isKinematic)
                {
                    continue;
                }
            }

            // A lower score is better. A target 1 m dead ahead scores 0.3, and one 0.5 m away at
            // cos 0.866 scores about 0.22, so a nearer off-axis target can win. Zero distance
            // always scores 0.
            float score = distance * (1.3f - cos);

            if (score < bestScore)
            {
                bestScore = score;
                best = col;
                playerRig = rig;
            }
        }

        // Returns false when nothing passed, leaving best and playerRig null.
        return best != null;
    }
}
