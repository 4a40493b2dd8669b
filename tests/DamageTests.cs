/*
 * Checks the beam's damage and push, and the player's protection from damage, both through the
 * example host and in process. The in-process tests share the mod's static settings, which
 * Settings creates once. Rig builds a rig, installs it as the player's and registers its colliders
 * with Combat. ClearProtection zeroes Combat's private protection deadline by reflection, so a
 * window set by one test cannot block damage in the next. Each in-process test places its rig
 * thousands of metres away and destroys it in a finally block.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class DamageTests
    {
        /// <summary>
        /// No charge, a 1 s beam and no cooldown, so each F3 fires at once and a later step can
        /// fire again.
        /// </summary>
        private const string QuickBeam = "menu Atomic Breath/Charge Up/Charge Seconds 0; menu Atomic Breath/Beam/Beam Seconds 1; "
            + "menu Atomic Breath/Beam/Cooldown Seconds 0; ";

        private static string F(string format, params object[] values) => string.Format(CultureInfo.InvariantCulture, format, values);

        internal static int Count(string output, string pattern) => Regex.Matches(output, pattern, RegexOptions.Multiline).Count;

        // The settings once per process; each test sets the values it reads.
        internal static void Settings()
        {
            if (BreathSettings.ModEnabled != null) return;
            BreathSettings.Initialize();
            BreathSettings.InitializeExtra();
            BreathSettings.InitializeBite();
        }

        // A rig of its own: health 100 of 100 and one collider with a body, made the player's rig.
        internal static RigManager Rig(Vector3 at)
        {
            GameObject root = new GameObject("TestRig");
            root.transform.position = at;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Player_Health>();
            GameObject part = new GameObject("TestChest");
            part.transform.SetParent(root.transform, false);
            part.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            Rigidbody body = part.AddComponent<Rigidbody>();
            rig.physicsRig = root.AddComponent<PhysicsRig>();
            rig.physicsRig.torso = new PhysTorso { rbChest = body };
            GameObject head = new GameObject("TestHead");
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            Player.RigManager = rig;
            Player.PhysicsRig = rig.physicsRig;
            Player.Head = head.transform;
            Combat.RefreshPlayerColliders();
            return rig;
        }

        private static void ClearProtection() =>
            typeof(Combat).GetField("protectedUntil", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);

        [Fact]
        public void BeamHurtsAndPushesWhatItHitsOncePerTick()
        {
            // The beam goes along +z through Target, Crate and the kinematic Fixed. It then goes
            // along -x into the wall with Hidden behind it, and finally, with damage off, along -z
            // at Spared. Side stands 3 m off the first line.
            string output = HostRun.Run(HostRun.NewFolder(), QuickBeam
                + "menu Atomic Breath/Damage/Damage Per Second 10; menu Atomic Breath/Damage/Push Force 1; "
                + "npc Target 0 0 10; npc Side 3 0 8; prop Crate 1 1.4 6 10; prop Fixed -1 1.4 7 0; "
                + "wall Wall -12 1 0 1 4 4; npc Hidden -16 0 0; npc Spared 0 0 -10; "
                + "key F3; wait 1.5; look -1 0 0; key F3; wait 1.5; "
                + "menu Atomic Breath/Damage/Damage Enabled false; look 0 0 -1; key F3; wait 1.5; status");

            Assert.Equal(3, Count(output, "Beam start"));
            // One attack of DPS x 0.1 per tick, and one push of Push Force x 0.1 along the beam.
            int ticks = Count(output, "Target took 1$");
            // A 1 s beam gives 5 to 10 ticks, each taking 1 health and adding 0.1 of z velocity.
            // So 8 ticks leave Target at 92 health and velocity 0.80.
            Assert.InRange(ticks, 5, 10);
            Assert.Matches(F(@"npc Target health {0} at .* velocity \(0\.00, 0\.00, {1:0.00}\)", 100 - ticks, ticks * 0.1f), output);
            // Two colliders: attacked twice per tick, pushed once.
            int crateHits = Count(output, "Crate took 1$");
            Assert.True(crateHits >= 10 && crateHits % 2 == 0, "crate hits " + crateHits);
            // crateHits is twice the tick count, so crateHits × 0.05 equals one 0.1 push per tick.
            Assert.Matches(F(@"prop Crate .* velocity \(0\.00, 0\.00, {0:0.00}\)", crateHits * 0.05f), output);
            // Kinematic: attacked, not pushed.
            Assert.True(Count(output, "Fixed took 1$") >= 10);
            Assert.Matches(@"prop Fixed .* velocity \(0\.00, 0\.00, 0\.00\)", output);
            // Beside the beam, behind the wall, and with damage off: untouched.
            Assert.DoesNotMatch("(Side|Hidden|Spared) took", output);
            // The player's own beam neither hurts nor pushes them.
            Assert.Matches(@"player health 100/100 .* chest velocity \(0\.00, 0\.00, 0\.00\)", output);
        }

        [Fact]
        public void PlayerIsProtectedWhileBreathingAndBrieflyAfter()
        {
            string output = HostRun.Run(HostRun.NewFolder(), QuickBeam
                + "key F3; wait 0.5; hurt 30; status; wait 1.7; hurt 30; status; wait 0.6; hurt 30; status; "
                + "menu Atomic Breath/Damage/Protect Player While Breathing false; key F3; wait 0.5; hurt 30; status");

            // Health from each status line in order. The waits put the hurts at 0.5, 2.2 and 2.8 s
            // after the first key, and the last one 0.5 s into a new beam.
            string[] health = Regex.Matches(output, "player health (\\S+)/").Select(m => m.Groups[1].Value).ToArray();
            // During the beam and 1.2 s after it: blocked; 1.8 s after: lands; with the setting off: lands.
            Assert.Equal(new[] { "100", "100", "70", "40" }, health);
        }

        [Fact]
        public void ProtectionBlocksTheGamesDamageButNotTheModsOwn()
        {
            Settings();
            BreathSettings.ProtectPlayer.Value = true;
            ClearProtection();
            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("DamageTests");
            // The patches make the game's own damage calls honour the protection window. The
            // finally block removes them so later tests run unpatched.
            Combat.InstallPatches(harmony);
            RigManager rig = Rig(new Vector3(0f, 0f, -3000f));
            PlayerDamageReceiver receiver = rig.physicsRig.torso.rbChest.gameObject.AddComponent<PlayerDamageReceiver>();
            try
            {
                Time.time = 1000f;
                // Starting at time 1000, the window runs to 1002.
                Combat.ProtectPlayerFor(2f);
                Combat.ProtectPlayerFor(0.5f);   // a shorter request keeps the longer window
                // One second in, direct damage, an attack on the chest's receiver and kill damage
                // are all blocked.
                Time.time = 1001f;
                rig.health.TAKEDAMAGE(30f);
                receiver.ReceiveAttack(new Attack { damage = 30f });
                rig.health.ApplyKillDamage();
                Assert.Equal(100f, rig.health.curr_Health);

                // The mod's own damage call gets through the window and reports that it landed.
                Assert.True(Combat.DamageLocalPlayer(25f));
                Assert.Equal(75f, rig.health.curr_Health);

                // Just past 1002 the window has ended.
                Time.time = 1002.1f;
                rig.health.TAKEDAMAGE(30f);
                Assert.Equal(45f, rig.health.curr_Health);

                BreathSettings.ProtectPlayer.Value = false;
                // With protection off, asking for a new window has no effect.
                Combat.ProtectPlayerFor(10f);
                rig.health.TAKEDAMAGE(30f);
                Assert.Equal(15f, rig.health.curr_Health);
            }
            finally
            {
                harmony.UnpatchAll("DamageTests");
                BreathSettings.ProtectPlayer.Value = true;
                ClearProtection();
                Object.DestroyImmediate(rig.gameObject);
            }
        }

        [Fact]
        public void PlayerCollidersAreKnownByTheRigTheReceiverOrNearness()
        {
            Settings();
            RigManager rig = Rig(new Vector3(0f, 0f, -3100f));
            Rigidbody chest = rig.physicsRig.torso.rbChest;
            Collider part = chest.GetComponent<Collider>();
            Vector3 head = Player.Head.position;
            GameObject late = new GameObject("TestLatePart");
            GameObject loose = new GameObject("TestLooseReceiver");
            GameObject stranger = new GameObject("TestStranger");
            try
            {
                // The third argument is the safe distance from the head. At 0, only rig membership
                // decides.
                Assert.True(Combat.IsPlayerCollider(part, head, 0f));
                Assert.True(Combat.IsPlayerBody(chest));

                // A part that leaves the rig stays the player's until the next refresh.
                chest.transform.SetParent(null, true);
                Assert.True(Combat.IsPlayerCollider(part, head, 0f));
                Combat.RefreshPlayerColliders();
                Assert.False(Combat.IsPlayerCollider(part, head, 0f));
                Assert.False(Combat.IsPlayerBody(chest));

                // Added after the refresh: known by its rig; a damage receiver outside the rig counts too.
                late.transform.SetParent(rig.transform, false);
                Assert.True(Combat.IsPlayerCollider(late.AddComponent<BoxCollider>(), head, 0f));
                loose.transform.position = head + Vector3.right * 50f;
                loose.AddComponent<PlayerDamageReceiver>();
                Assert.True(Combat.IsPlayerCollider(loose.AddComponent<BoxCollider>(), head, 0f));

                // Anything else only within the safe distance of the head.
                stranger.transform.position = head + Vector3.forward * 0.5f;
                BoxCollider box = stranger.AddComponent<BoxCollider>();
                box.size = new Vector3(0.1f, 0.1f, 0.1f);
                // The stranger's centre is 0.5 m from the head and its box 0.1 m wide, so a safe
                // distance of 0.6 m includes it and 0.4 m does not.
                Assert.True(Combat.IsPlayerCollider(box, head, 0.6f));
                Assert.False(Combat.IsPlayerCollider(box, head, 0.4f));
            }
            finally
            {
                // The chest is listed on its own because it was detached. The late part goes with
                // the rig.
                foreach (GameObject go in new[] { rig.gameObject, chest.gameObject, loose, stranger })
                    Object.DestroyImmediate(go);
            }
        }
    }
}
