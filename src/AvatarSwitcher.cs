/*
 * Each frame, Tick reads the configured key and, on the frame it goes down, calls
 * SwitchToPolyBlank. That method allows at most one attempt per second, then asks the player's rig
 * to swap to the avatar crate with the fixed barcode. Any failure is logged as a warning rather
 * than thrown.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace AtomicBreathMod
{
    public static class AvatarSwitcher
    {
        public const string PolyBlankBarcode = "c3534c5a-94b2-40a4-912a-24a8506f6c79";

        /// <summary>
        /// Starts at -10 so the first switch is never blocked, even when Time.time is still near
        /// zero.
        /// </summary>
        private static float lastSwitchTime = -10f;
        private const float RepeatGuardSeconds = 1f;

        public static void Tick()
        {
            var key = BreathSettings.PolyBlankKeyCode;
            if (key == KeyCode.None)
            {
                return;
            }

            bool pressed;
            // If the key query throws, the frame is treated as not pressed.
            try
            {
                pressed = Input.GetKeyDown(key);
            }
            catch (Exception)
            {
                return;
            }

            if (pressed)
            {
                SwitchToPolyBlank();
            }
        }

        public static void SwitchToPolyBlank()
        {
            // Example: last switch at 5.0 and now 5.4 gives 0.4 < 1, so the call is ignored.
            if (Time.time - lastSwitchTime < RepeatGuardSeconds)
            {
                return;
            }

            // Stamped before the attempt, so a failed or rig-less attempt also blocks retries for
            // a second.
            lastSwitchTime = Time.time;
            try
            {
                var rig = Player.RigManager;
                if (rig == null)
                {
                    MelonLogger.Warning("Atomic Breath: no player rig to switch avatars on.");
                    return;
                }

                rig.SwapAvatarCrate(new Barcode(PolyBlankBarcode), true, null);
                MelonLogger.Msg("Atomic Breath: switched to Poly Blank.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Atomic Breath could not switch to Poly Blank: " + e.Message);
            }
        }
    }
}
