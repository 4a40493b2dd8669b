/*
 * Checks the nuke stage of the breath: one scripted host run follows the whole chain from beam to
 * blast, and the other tests drive NukeEffect, FalloutEffect and RadiationZone directly with fixed
 * frame steps. In the direct tests, NukeSettings first resets the shared BreathSettings values,
 * Npc and DamageTests.Rig then build the targets, and a try/finally disposes the effect and
 * destroys every GameObject made. Each direct test builds around its own far-off centre (3000,
 * 3200 or 3400 on x), so its colliders lie outside the other tests' zones.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class NukeTests
    {
        // An NPC as the host makes it: a standing box with a body and health 100.
        private static ImpactProperties Npc(Vector3 at)
        {
            GameObject go = new GameObject("TestNpc");
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 1.8f, 0.6f);
            box.center = new Vector3(0f, 0.9f, 0f);
            go.AddComponent<Rigidbody>().mass = 70f;
            return go.AddComponent<ImpactProperties>();
        }

        /// <summary>
        /// Puts the shared settings in a known state for a direct run: the DamageTests baseline
        /// first, then sound, floor cracks, fallout and nuke radiation off, so only the blast acts
        /// on the targets. Lift 0.5 sets the upward share of a push: every pushed velocity asserted
        /// here has a y of half its outward part.
        /// </summary>
        private static void NukeSettings(bool everything, bool launchPlayer)
        {
            DamageTests.Settings();
            BreathSettings.SoundEnabled.Value = false;
            BreathSettings.FloorCracksEnabled.Value = false;
            BreathSettings.FalloutEnabled.Value = false;
            BreathSettings.NukeRadiationEnabled.Value = false;
            BreathSettings.NukeBlastEverything.Value = everything;
            BreathSettings.NukeBlastPlayer.Value = launchPlayer;
            BreathSettings.NukeBlastLift.Value = 0.5f;
        }

        [Fact]
        public void NukeAtTheBeamEndHitsAndPushesEachColliderOnce()
        {
            // The beam stops on the wall around z 30, the NPC stands 20 m to the side at the same
            // depth, and the crate stands 10 m past the wall.
            string output = HostRun.Run(HostRun.NewFolder(),
                "menu Atomic Breath/Charge Up/Charge Seconds 0; menu Atomic Breath/Beam/Beam Seconds 1; "
                + "menu Atomic Breath/Nuke/Nuke Enabled true; menu Atomic Breath/Nuke/Nuke Damage 50; menu Atomic Breath/Nuke/Nuke Delay Seconds 3; "
                + "wall Wall 0 2 30 10 4 1; npc Near 20 0 30; prop Crate 0 0.25 40 5; "
                + "key F3; wait 2.8; hurt 30; wait 1.25; dump AtomicNuke; wait 3; hurt 30; wait 1; status");

            Assert.Contains("AtomicNuke at (0.00, 1.60, 29.50)", output);
            Assert.Contains("sound AtomicBoom", output);
            // The crate's two colliders are attacked once each, the NPC once; each body is pushed once.
            Assert.Equal(2, DamageTests.Count(output, "Crate took 50$"));
            Assert.Equal(1, DamageTests.Count(output, "Near took 50$"));
            // Both pushes keep y at half the outward part, from the 0.5 lift. The crate, straight
            // beyond the centre, goes along +z. The NPC, off to the side, goes along +x, with only
            // a small z because it stands 0.5 m past the centre's depth.
            Assert.Contains("velocity (0.00, 25.02, 50.04)", output);
            Assert.Contains("velocity (46.75, 23.38, 1.17)", output);
            // Launched by the front; the hurts in the delay and in the damage phase are blocked.
            Assert.Matches(@"player health 100/100 .* chest velocity \(0\.00, 18\.78, -37\.57\)", output);
        }

        [Fact]
        public void ShockwaveFrontReachesEachColliderInTurnAndLaunchesThePlayer()
        {
            NukeSettings(everything: true, launchPlayer: true);
            Vector3 center = new Vector3(3000f, 0f, 0f);
            RigManager rig = DamageTests.Rig(center + new Vector3(0f, 0f, -30f));
            Rigidbody chest = rig.physicsRig.torso.rbChest;
            ImpactProperties[] npcs = { Npc(center + new Vector3(20f, 0f, 0f)), Npc(center + new Vector3(0f, 0f, 60f)), Npc(center + new Vector3(100f, 0f, 0f)) };
            NukeEffect nuke = new NukeEffect(center, 70f, 50f, 60f, 90f, Color.white, Color.white, false);
            // Each slot stays -1 until the first frame at which that NPC loses health or the chest
            // starts moving, so a target the front never reaches keeps -1.
            float[] hitAt = { -1f, -1f, -1f };
            float launchedAt = -1f;
            try
            {
                for (float t = 0f; t < 3f; t += 1f / 60f)
                {
                    nuke.Update(1f / 60f);
                    for (int i = 0; i < npcs.Length; i++)
                        if (hitAt[i] < 0f && npcs[i].health < 100f) hitAt[i] = t;
                    if (launchedAt < 0f && chest.velocity.sqrMagnitude > 0f) launchedAt = t;
                }

                // The eased front reaches 20 m at about 0.4 s, the player at 30 m at 0.6 s, 60 m at 1.5 s; 100 m never.
                Assert.InRange(hitAt[0], 0.3f, 0.5f);
                Assert.InRange(launchedAt, 0.55f, 0.75f);
                Assert.InRange(hitAt[1], 1.4f, 1.7f);
                Assert.Equal(-1f, hitAt[2]);
                Assert.Equal(new[] { 50f, 50f, 100f }, new[] { npcs[0].health, npcs[1].health, npcs[2].health });
                // Out and up, once, fading toward the rim.
                Vector3 pushed = npcs[0].GetComponent<Rigidbody>().velocity;
                // At 20 m of a 70 m radius the push fades to Lerp(1, 0.55, 0.286) = 0.871 of 60,
                // about 52.3 m/s.
                Assert.Equal(60f * Mathf.Lerp(1f, 0.55f, 20f / 70f), pushed.magnitude, 2);
                Assert.Equal(0.5f, pushed.y / pushed.x, 3);
                Assert.True(chest.velocity.z < 0f && chest.velocity.y > 0f);
                // The chest reaches 60 × 0.7 = 42 m/s, the same speed as the chest velocity in the
                // scripted run above.
                Assert.Equal(60f * 0.7f, chest.velocity.magnitude, 2);

                // Launch off: the player stays. Blow-away off: the explosion force, falling to nothing at the radius.
                nuke.Dispose();
                chest.velocity = Vector3.zero;
                npcs[0].GetComponent<Rigidbody>().velocity = Vector3.zero;
                NukeSettings(everything: true, launchPlayer: false);
                nuke = new NukeEffect(center, 70f, 0f, 60f, 90f, Color.white, Color.white, false);
                for (int i = 0; i < 60; i++) nuke.Update(1f / 60f);
                Assert.Equal(Vector3.zero, chest.velocity);
                nuke.Dispose();
                npcs[0].GetComponent<Rigidbody>().velocity = Vector3.zero;
                NukeSettings(everything: false, launchPlayer: true);
                nuke = new NukeEffect(center, 70f, 0f, 60f, 90f, Color.white, Color.white, false);
                for (int i = 0; i < 60; i++) nuke.Update(1f / 60f);
                Assert.Equal(Vector3.zero, chest.velocity);
                // With blow-away off, the force is measured from 0.6 m below the centre. The NPC
                // at (20, 0, 0) is then √400.36 ≈ 20.01 m away, so its speed is 60 × (1 −
                // 20.01/70) ≈ 42.85 m/s.
                Vector3 offset = npcs[0].transform.position - (center - Vector3.up * 0.6f);
                Assert.Equal(60f * (1f - offset.magnitude / 70f), npcs[0].GetComponent<Rigidbody>().velocity.magnitude, 2);
            }
            finally
            {
                nuke.Dispose();
                Object.DestroyImmediate(rig.gameObject);
                foreach (ImpactProperties npc in npcs) Object.DestroyImmediate(npc.gameObject);
            }
        }

        [Fact]
        public void FalloutSmokeAndFireRiseWhileAshAndRainFall()
        {
            NukeSettings(everything: true, launchPlayer: true);
            BreathSettings.FalloutFiresEnabled.Value = true;
            FalloutEffect fallout = new FalloutEffect(new Vector3(3400f, 0f, 0f), 20f, 100f, 1f);
            try
            {
                GameObject root = GameObject.RootObjects.Last(g => g.name == "AtomicFallout");
                string[] rising = { "SootCloud", "SootHaze", "GroundFire", "GroundEmbers" };
                // Passing true includes inactive children. The check runs both ways: a system in
                // the rising list must face up (forward.y > 0), and every other one must not.
                foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
                    Assert.True(system.transform.forward.y > 0f == rising.Contains(system.name), system.name + " faces " + system.transform.forward);
            }
            finally
            {
                fallout.Dispose();
            }
        }

        [Fact]
        public void RadiationFallsOffFromTheCentreToTheRim()
        {
            NukeSettings(everything: true, launchPlayer: true);
            BreathSettings.DamageEnabled.Value = true;
            BreathSettings.RadiationSeconds.Value = 100f;
            BreathSettings.RadiationPlayerDamagePerSecond.Value = 10f;
            BreathSettings.RadiationNpcDamagePerSecond.Value = 100f;
            Vector3 center = new Vector3(3200f, 0f, 0f);
            RigManager rig = DamageTests.Rig(center + new Vector3(0f, 0f, -50f));
            // Radius 10 x 1.15 = 11.5: half way the dose is 0.65; one straddling the rim is outside.
            ImpactProperties half = Npc(center + new Vector3(5.75f, 0f, 0f));
            ImpactProperties rim = Npc(center + new Vector3(0f, 0f, 11.6f));
            // The zone gets radius 10. The assertions read its reach as 11.5 and its dose as 1 at
            // the centre, falling linearly to 0.3 at the rim, so half way it is 1 − 0.7 × 0.5 =
            // 0.65, and the half-way NPC loses 100 × 0.65 × 0.5 = 32.5 in the first 2 s step.
            RadiationZone zone = new RadiationZone(center, 10f, 1f, true);
            try
            {
                zone.Update(2f);   // ramped to full; the player outside takes nothing
                Assert.Equal(100f, rig.health.curr_Health);
                Assert.Equal(100f * 0.65f * 0.5f, 100f - half.health, 2);
                Assert.Equal(100f, rim.health);

                // Moves the rig so that the point 1.7 m above its root lies at the offset, steps
                // the zone half a second and returns the health lost. The losses stay small, so
                // health never nears zero across the calls.
                float Loss(Vector3 offset)
                {
                    rig.transform.position = center + offset - new Vector3(0f, 1.7f, 0f);
                    float before = rig.health.curr_Health;
                    zone.Update(0.5f);
                    return before - rig.health.curr_Health;
                }
                Assert.Equal(5f, Loss(Vector3.zero), 3);                            // 10 %/s at the centre
                Assert.Equal(5f * 0.65f, Loss(new Vector3(5.75f, 0f, 0f)), 3);
                // At 11.49, just inside 11.5, the rim factor gives 5 × 0.3 = 1.5. At 11.6, just
                // outside, the player loses nothing.
                Assert.Equal(5f * 0.3f, Loss(new Vector3(0f, 0f, 11.49f)), 2);      // the rim keeps 0.3
                Assert.Equal(0f, Loss(new Vector3(0f, 0f, 11.6f)));
                Assert.Equal(0f, Loss(new Vector3(0f, 41f, 0f)));                   // above the zone
                Assert.Equal(100f, rim.health);
            }
            finally
            {
                zone.Dispose();
                Object.DestroyImmediate(rig.gameObject);
                Object.DestroyImmediate(half.gameObject);
                Object.DestroyImmediate(rim.gameObject);
            }
        }
    }
}
