/*
 * Turns controller button state from both hands into one yes/no trigger decision for the chosen
 * TriggerMode. Triggered reads the press flags once per call and routes them to a double-tap,
 * hold, two-hand or same-hand check. The double-tap and hold checks keep timers in fields across
 * calls. Either controller may be missing, and gestures that need both hands then return false.
 */
#nullable enable
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AtomicBreathMod;

public class BreathInput
{
    private const float DoubleTapWindowSeconds = 0.35f;
    /// <summary>
    /// Sentinel far enough in the past that the first press can never count as a second tap, since
    /// the gap from any non-negative time exceeds the window.
    /// </summary>
    private const float NoTapTime = -10f;

    private float lastStickTapTime = NoTapTime;
    private float lastBTapTime = NoTapTime;
    private float lastATapTime = NoTapTime;
    private float lastMenuTapTime = NoTapTime;

    /// <summary>
    /// One hold timer is shared by all hold modes, so it tracks whichever button the current mode
    /// reads.
    /// </summary>
    private float holdStartTime = NoTapTime;
    private bool holdFired = false;

    public bool Triggered(TriggerMode mode, float holdSeconds)
    {
        BaseController? left = Player.LeftController;
        BaseController? right = Player.RightController;

        if (left == null && right == null) return false;

        bool stickPressed = Any(left, right, c => c.GetThumbStickDown());
        bool bPressed = Any(left, right, c => c.GetBButtonDown());
        bool aPressed = Any(left, right, c => c.GetAButtonDown());
        bool menuPressed = Any(left, right, c => c.GetMenuButtonDown());

        switch (mode)
        {
            case TriggerMode.ThumbstickAndDoubleTapB:
                // The non-short-circuiting | runs both checks, so each tap timer records its press
                // even when the other already fired.
                return (stickPressed && IsDoubleTap(ref lastStickTapTime))
                    | (bPressed && IsDoubleTap(ref lastBTapTime));

            case TriggerMode.ThumbstickOnly:
                return stickPressed && IsDoubleTap(ref lastStickTapTime);

            case TriggerMode.DoubleTapBOnly:
                return bPressed && IsDoubleTap(ref lastBTapTime);

            case TriggerMode.DoubleTapA:
                return aPressed && IsDoubleTap(ref lastATapTime);

            case TriggerMode.DoubleTapMenu:
                return menuPressed && IsDoubleTap(ref lastMenuTapTime);

            case TriggerMode.HoldB:
                return HoldFired(Any(left, right, c => c.GetBButton()), holdSeconds);

            case TriggerMode.HoldA:
                return HoldFired(Any(left, right, c => c.GetAButton()), holdSeconds);

            case TriggerMode.HoldThumbstick:
                return HoldFired(Any(left, right, c => c.GetThumbStick()), holdSeconds);

            case TriggerMode.BothThumbsticks:
                return Together(left, right, c => c.GetThumbStickDown(), c => c.GetThumbStick());

            case TriggerMode.BothBButtons:
                return Together(left, right, c => c.GetBButtonDown(), c => c.GetBButton());

            case TriggerMode.AAndBTogether:
                return SameHand(left) || SameHand(right);

            case TriggerMode.Everything:
                // Menu taps and holds are not part of this combined mode.
                return (stickPressed && IsDoubleTap(ref lastStickTapTime))
                    | (bPressed && IsDoubleTap(ref lastBTapTime))
                    | (aPressed && IsDoubleTap(ref lastATapTime))
                    | Together(left, right, c => c.GetThumbStickDown(), c => c.GetThumbStick())
                    | Together(left, right, c => c.GetBButtonDown(), c => c.GetBButton());

            default: return false;
        }
    }

    private static bool IsDoubleTap(ref float lastTapTime)
    {
        // Example: a tap at 5.00 finds the sentinel, stores 5.00 and returns false; a tap at 5.30
        // gives 0.30 <= 0.35 and returns true.
        bool isDoubleTap = Time.time - lastTapTime <= DoubleTapWindowSeconds;
        if (isDoubleTap)
        {
            // Resetting after a hit makes a third quick tap start a new pair instead of firing
            // again.
            lastTapTime = NoTapTime;
        }
        else
        {
            lastTapTime = Time.time;
        }
        return isDoubleTap;
    }

    private bool HoldFired(bool held, float holdSeconds)
    {
        if (!held)
        {
            holdStartTime = NoTapTime;
            holdFired = false;
            return false;
        }
        // A negative start marks that no hold is in progress.
        if (holdStartTime < 0f) holdStartTime = Time.time;
        // Fires once per continuous hold. With holdSeconds 1 and a press at 3.0, it is true on the
        // first frame at or after 4.0, then false until release.
        if (holdFired || Time.time - holdStartTime < holdSeconds) return false;
        holdFired = true;
        return true;
    }

    private static bool Any(BaseController? left, BaseController? right,
                            System.Func<BaseController, bool> read)
    {
        return (left != null && read(left)) || (right != null && read(right));
    }

    private static bool Together(BaseController? left, BaseController? right,
                                 System.Func<BaseController, bool> down,
                                 System.Func<BaseController, bool> held)
    {
        if (left == null || right == null) return false;
        // One hand must press this frame while the other is already held, in either order.
        return (down(left) && held(right)) || (down(right) && held(left));
    }

    private static bool SameHand(BaseController? controller)
    {
        if (controller == null) return false;
        // Needs one button newly pressed while the other on the same controller is held.
        return (controller.GetAButtonDown() && controller.GetBButton())
            || (controller.GetBButtonDown() && controller.GetAButton());
    }
}
