/*
 * Keeps one bite hold at a time in static state for the local player. Receive applies packets
 * addressed to the local id and updates the biter, target, damage rate and lastHoldTime. Update
 * must run every frame: it drags the player toward the target, deals tick damage and releases once
 * holds stop arriving. Release only clears the held flag.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    // Victim side of the networked Bite skill. While the bite holds, the biter sends its jaw
    // target; the local body is dragged toward it and takes damage over time. Holds that stop
    // arriving time out, so a dropped stop still clears.
    public static class BiteVictim
    {
        private const float HoldTimeoutSeconds = 0.6f;
        private const float MaxDragSpeed = 25f;
        private const float DamageTickSeconds = 0.25f;

        /// <summary>
        /// biter is the sender id of the current hold, and target is the last jaw position it sent.
        /// </summary>
        private static bool held;
        private static byte biter;
        private static Vector3 target;
        private static float lastHoldTime;
        private static float holdDamagePerSecond;
        private static float damageTimer;

        public static bool IsHeld => held;

        public static void Receive(BitePacket packet)
        {
            if (packet.Victim != FusionBridge.LocalId)
            {
                return;
            }
            switch (packet.Stage)
            {
                // hold
                case BitePacket.StageHold:
                    // A new hold, or one from a different sender, takes over and applies the
                    // packet's initial damage once. Repeat holds from the same biter only refresh
                    // the target, damage rate and timestamp.
                    if (!held || biter != packet.Sender)
                    {
                        Trace.Event("Bitten by player " + packet.Sender);
                        held = true;
                        biter = packet.Sender;
                        // A full tick is loaded so the first damage-over-time tick lands 0.25s
                        // later, not in the same frame as the initial damage.
                        damageTimer = DamageTickSeconds;
                        if (packet.Damage > 0f)
                        {
                            Combat.DamageLocalPlayer(packet.Damage);
                        }
                    }
                    target = packet.Target;
                    holdDamagePerSecond = packet.HoldDamagePerSecond;
                    lastHoldTime = Time.time;
                    break;
                // fling
                case BitePacket.StageFling:
                    // A fling from the current biter sets the player's velocity directly. From
                    // anyone else, only a positive push is passed to PushLocalPlayer.
                    if (held && biter == packet.Sender)
                    {
                        Trace.Event("Flung by player " + packet.Sender);
                        Combat.SetLocalPlayerVelocity(packet.Direction * packet.Push);
                    }
                    else if (packet.Push > 0f)
                    {
                        Combat.PushLocalPlayer(packet.Direction * packet.Push);
                    }
                    if (packet.Damage > 0f)
                    {
                        Combat.DamageLocalPlayer(packet.Damage);
                    }
                    // Another player's fling leaves the biter's hold in place.
                    if (biter == packet.Sender)
                    {
                        Release();
                    }
                    break;
                // stop
                case BitePacket.StageRelease:
                    // A stop from a player who is not the current biter is ignored.
                    if (held && biter == packet.Sender)
                    {
                        Release();
                    }
                    break;
            }
        }

        public static void Update(float deltaTime)
        {
            if (!held)
            {
                return;
            }
            // the biter stopped sending holds: let go
            if (Time.time - lastHoldTime > HoldTimeoutSeconds)
            {
                Release();
                return;
            }
            Combat.DragLocalPlayerTo(target, deltaTime, MaxDragSpeed);
            damageTimer -= deltaTime;
            // Damage comes in 0.25s chunks, so at 20 per second each tick deals 5. Any leftover
            // from a long frame is dropped when the timer resets.
            if (damageTimer <= 0f)
            {
                damageTimer = DamageTickSeconds;
                if (holdDamagePerSecond > 0f)
                {
                    Combat.DamageLocalPlayer(holdDamagePerSecond * DamageTickSeconds);
                }
            }
        }

        /// <summary>
        /// Leaves biter and target as they were; only held changes.
        /// </summary>
        public static void Release()
        {
            held = false;
        }
    }
}
