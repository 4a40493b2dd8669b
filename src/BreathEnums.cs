/*
 * Declares the mod's option enums: beam style, breath colour, trigger mode, test key, avatar key,
 * where the breath is emitted from and an emitter override. The first member of each, value 0, is
 * what a new or zeroed setting holds.
 */
namespace AtomicBreathMod
{
    // Every enum here is saved as its int value and indexes per-style arrays, so the values run 0, 1,
    // 2… with no gaps and members are only ever added at the end.

    public enum BeamStyle
    {
        Default,
        ShinGodzilla,
        GiganEyeLasers,
        Mechagodzilla,
        KingGhidorah,
        SpaceGodzilla,
        Destoroyah,
        HeiseiSpiralRay,
        Biollante,
        LegendaryGodzilla,
        BurningGodzilla,
        GodzillaMinusOne,
        GodzillaEarth,
        Mothra,
        FireRodan,
        Hedorah,
        KiryuAbsoluteZero,
        Gamera,
        Zilla,
        MonsterX,
        Battra,
        Mechagodzilla2021,
        Bite,
        ManInTheSuit
    }

    public enum BreathColor
    {
        AtomicBlue,
        BurningRed,
        ToxicGreen,
        Purple,
        Orange,
        Gold,
        Pink,
        Rainbow,
        RealisticPlasma,
        CyanBlast,
        LimeBlast,
        Magenta,
        Crimson,
        Teal,
        White
    }

    public enum TriggerMode
    {
        ThumbstickAndDoubleTapB,
        ThumbstickOnly,
        DoubleTapBOnly,
        DoubleTapA,
        DoubleTapMenu,
        HoldB,
        HoldA,
        HoldThumbstick,
        BothThumbsticks,
        BothBButtons,
        AAndBTogether,
        Everything
    }

    public enum TestKey
    {
        /// <summary>
        /// The key members are positions 0 to 6, not KeyCode values. F3 is 1 here, so a value
        /// cannot be cast straight to KeyCode.
        /// </summary>
        None,
        F3,
        F5,
        F9,
        RightBracket,
        LeftBracket,
        Backslash
    }

    public enum AvatarKey
    {
        /// <summary>
        /// None is 0, so an unset key means no key; F1 is 1, again not a KeyCode value.
        /// </summary>
        None,
        F1,
        F2,
        F4,
        F6,
        F7,
        F8,
        F10,
        F11,
        F12,
        Home,
        End,
        Insert,
        PageUp,
        PageDown
    }

    public enum EmitterMode
    {
        Mouth,
        RightHand,
        LeftHand,
        BothHands,
        Belly,
        Crotch,
        Butt,
        Everything
    }

    public enum EmitterOverride
    {
        /// <summary>
        /// None, value 0, applies no override.
        /// </summary>
        None,
        Eyes,
        ThreeHeads
    }
}
