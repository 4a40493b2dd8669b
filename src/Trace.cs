using System.Collections.Generic;
using MelonLoader;

namespace AtomicBreathMod
{
    // Diagnostic checkpoints in the log. Once-keys are forgotten on each scene load, so every scene logs
    // its first-frame checkpoints again.
    public static class Trace
    {
        private static readonly HashSet<string> SeenKeys = new HashSet<string>();

        public static void Event(string message)
        {
            MelonLogger.Msg("[Trace] " + message);
        }

        public static void Once(string key, string message)
        {
            if (SeenKeys.Add(key))
                Event(message);
        }

        public static void ResetScene()
        {
            SeenKeys.Clear();
        }
    }
}
