/*
 * Provides the combat, audio and fallout pieces behind a breath and nuke effect, plus plain data
 * classes. Combat keeps instance-ID sets of the local rig's colliders and bodies, which Tick
 * rebuilds once a second. It also damages, pushes and moves the local player. A Harmony prefix
 * installed by InstallPatches blocks player damage while a protection window is open, except
 * during Combat's own DamageLocalPlayer call. CustomAudio lists and loads user audio files through
 * a loader found by reflection and caches the clips by file name. FalloutEffect builds layered
 * particle systems, a light and a rain sound under one root, and each Update ramps them until the
 * effect disposes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace AtomicBreathMod;

/// <summary>
/// All state is static and shared by every caller. The ID sets are a snapshot, so anything added to
/// the rig after the last refresh is missed for up to a second.
/// </summary>
public static class Combat
{
    /// <summary>
    /// Seconds between rebuilds of the cached collider and body ID sets in Tick.
    /// </summary>
    private const float RefreshIntervalSeconds = 1f;
    /// <summary>
    /// Used when the rig reports a non-positive max health, so the percentage is taken of 1.
    /// </summary>
    private const float DefaultMaxHealth = 1f;

    /// <summary>
    /// Filled only by RefreshPlayerColliders from every collider under the rig, inactive ones
    /// included. Lookups compare GetInstanceID values, not references.
    /// </summary>
    private static readonly HashSet<int> PlayerColliderIds = new();
    private static readonly HashSet<int> PlayerBodyIds = new();

    /// <summary>
    /// Starts at zero, so the first Tick refreshes at once.
    /// </summary>
    private static float refreshTimer;
    /// <summary>
    /// A Time.time deadline; protection lasts while the clock is below it.
    /// </summary>
    private static float protectedUntil;

    // Flips on only while our own code deals the percentage damage so that protection blocks
    // natural ragdoll and environment damage, but never the damage we intentionally apply.
    private static bool bypassProtection;

    public static bool PlayerProtected => Time.time < protectedUntil;

    /// <summary>
    /// Only ever extends the window, because Mathf.Max keeps a later deadline. Example: with
    /// protectedUntil 10, Time.time 8 and seconds 1, the candidate is 9 and 10 stays. With the
    /// setting off nothing changes, but a window already open still runs out normally.
    /// </summary>
    public static void ProtectPlayerFor(float seconds)
    {
        if (!BreathSettings.ProtectPlayer.Value)
        {
            return;
        }

        protectedUntil = Mathf.Max(protectedUntil, Time.time + seconds);
    }

    /// <summary>
    /// Counts the timer down and refreshes once it reaches zero or below. Any overshoot is
    /// discarded by the reset to the full interval, so late frames never cause back-to-back
    /// refreshes.
    /// </summary>
    public static void Tick(float deltaTime)
    {
        refreshTimer -= deltaTime;
        if (refreshTimer > 0f)
        {
            return;
        }

        refreshTimer = RefreshIntervalSeconds;
        RefreshPlayerColliders();
    }

    /// <summary>
    /// Both sets are cleared before the rig check, so with no rig they stay empty and IsPlayerBody
    /// answers false for everything.
    /// </summary>
    public static void RefreshPlayerColliders()
    {
        PlayerColliderIds.Clear();
        PlayerBodyIds.Clear();

        RigManager rig = Player.RigManager;
        if (rig == null)
        {
            return;
        }

        foreach (Collider collider in rig.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null)
            {
                PlayerColliderIds.Add(collider.GetInstanceID());
            }
        }

        foreach (Rigidbody body in rig.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body != null)
            {
                PlayerBodyIds.Add(body.GetInstanceID());
            }
        }
    }

    /// <summary>
    /// Checks run from cheapest to costliest: the two hash lookups, then two parent searches, then
    /// a distance test. Bounds.SqrDistance is zero inside the box, so it is compared with the
    /// squared radius. Example: safeDistance 1.5 accepts any collider whose box lies within 1.5
    /// units of the head point, since 2.25 is the squared limit.
    /// </summary>
    public static bool IsPlayerCollider(Collider collider, Vector3 headPosition, float safeDistance)
    {
        if (PlayerColliderIds.Contains(collider.GetInstanceID()))
        {
            return true;
        }

        Rigidbody body = collider.attachedRigidbody;
        if (body != null && PlayerBodyIds.Contains(body.GetInstanceID()))
        {
            return true;
        }

        if (collider.GetComponentInParent<RigManager>() != null)
        {
            return true;
        }

        if (collider.GetComponentInParent<PlayerDamageReceiver>() != null)
        {
            return true;
        }

        // Backstop for the local player if the rig hierarchy is missed.
        return collider.bounds.SqrDistance(headPosition) < safeDistance * safeDistance;
    }

    /// <summary>
    /// Uses only the cached body set, with none of the hierarchy or distance fallbacks of
    /// IsPlayerCollider. Null gives false.
    /// </summary>
    public static bool IsPlayerBody(Rigidbody body)
    {
        return body != null && PlayerBodyIds.Contains(body.GetInstanceID());
    }

    /// <summary>
    /// Takes a percentage on a 0 to 100 scale of the rig's max health. It returns false on a
    /// non-positive percentage, a missing rig or health, or any exception, which is logged. It
    /// returns true once TAKEDAMAGE has been called.
    /// </summary>
    public static bool DamageLocalPlayer(float percentOfMaxHealth)
    {
        if (percentOfMaxHealth <= 0f)
        {
            return false;
        }

        try
        {
            RigManager rig = Player.RigManager;
            if (rig == null || rig.health == null)
            {
                return false;
            }

            float maxHealth = rig.health.max_Health;
            if (maxHealth <= 0f)
            {
                maxHealth = DefaultMaxHealth;
            }

            // Example: max health 100 and 25 percent give 100 × 25 × 0.01 = 25 damage.
            float amount = maxHealth * percentOfMaxHealth * 0.01f;

            // Raised only around this call so the AllowDamage prefix lets it through even while
            // PlayerProtected is true. The finally block lowers it again even if TAKEDAMAGE
            // throws, so protection is not left open.
            bypassProtection = true;
            try
            {
                rig.health.TAKEDAMAGE(amount);
            }
            finally
            {
                bypassProtection = false;
            }

            return true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Atomic Breath could not damage the local player: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Looks for ImpactProperties on the collider first, then on its parents, and does nothing when
    /// neither has one. The attack is tagged as an explosion with its normal facing back along the
    /// direction. A failure inside ReceiveAttack is logged and swallowed.
    /// </summary>
    public static void SendAttack(Collider hit, Vector3 origin, Vector3 direction, float damage)
    {
        ImpactProperties impact = hit.GetComponent<ImpactProperties>();
        if (impact == null)
        {
            impact = hit.GetComponentInParent<ImpactProperties>();
        }

        if (impact == null)
        {
            return;
        }

        Il2CppSLZ.Marrow.Combat.Attack attack = new()
        {
            damage = damage,
            origin = origin,
            direction = direction,
            normal = -direction,
            collider = hit,
            attackType = Il2CppSLZ.Marrow.Data.AttackType.Explosion
        };

        try
        {
            impact.ReceiveAttack(attack);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Atomic Breath attack failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Changes whose squared length is under 0.000001, meaning a length under 0.001, are ignored.
    /// ForceMode.VelocityChange ignores mass, so each rig body gets the same velocity delta.
    /// Missing bodies are skipped, and any exception is silently dropped.
    /// </summary>
    public static void PushLocalPlayer(Vector3 velocityChange)
    {
        if (velocityChange.sqrMagnitude < 0.000001f)
        {
            return;
        }

        try
        {
            PhysicsRig physics = Player.PhysicsRig;
            if (physics == null)
            {
                return;
            }

            // Add the velocity change to every player physics body.
            PushRigBody(physics.rbFeet, velocityChange);
            PushRigBody(physics.rbKnee, velocityChange);

            if (physics.torso != null)
            {
                PushRigBody(physics.torso.rbPelvis, velocityChange);
                PushRigBody(physics.torso.rbChest, velocityChange);
                PushRigBody(physics.torso.rbHead, velocityChange);
            }
        }
        catch (Exception)
        {
            // Ignore if the player rig is not available.
        }
    }

    /// <summary>
    /// Sets every rig body to one velocity aimed at closing the chest's gap to the target within a
    /// single step. The player is therefore moved as a block, not pulled by the chest alone.
    /// </summary>
    public static void DragLocalPlayerTo(Vector3 target, float deltaTime, float maxSpeed)
    {
        try
        {
            PhysicsRig physics = Player.PhysicsRig;
            if (physics == null || physics.torso == null || physics.torso.rbChest == null)
            {
                return;
            }

            // The step is floored at 0.02 s so a tiny deltaTime cannot blow the speed up. Example:
            // a 1 m gap with deltaTime 0.01 uses 0.02 and gives 50 m/s. With maxSpeed 10 this is
            // then clamped to 10 m/s along the same direction.
            Vector3 desiredVelocity = (target - physics.torso.rbChest.position) / Mathf.Max(deltaTime, 0.02f);
            if (desiredVelocity.sqrMagnitude > maxSpeed * maxSpeed)
            {
                desiredVelocity = desiredVelocity.normalized * maxSpeed;
            }

            // The torso and chest were checked above, so only the individual body references can
            // be null here, and SetRigBodyVelocity skips those.
            SetRigBodyVelocity(physics.rbFeet, desiredVelocity);
            SetRigBodyVelocity(physics.rbKnee, desiredVelocity);
            SetRigBodyVelocity(physics.torso.rbPelvis, desiredVelocity);
            SetRigBodyVelocity(physics.torso.rbChest, desiredVelocity);
            SetRigBodyVelocity(physics.torso.rbHead, desiredVelocity);
        }
        catch (Exception)
        {
            // Ignore if the player rig is not available.
        }
    }

    // Sets the same velocity on every player physics body.
    public static void SetLocalPlayerVelocity(Vector3 velocity)
    {
        // Unlike DragLocalPlayerTo, a missing torso still lets the feet and knee bodies be set.
        // Any exception is dropped with no log.
        try
        {
            PhysicsRig physics = Player.PhysicsRig;
            if (physics == null)
            {
                return;
            }

            SetRigBodyVelocity(physics.rbFeet, velocity);
            SetRigBodyVelocity(physics.rbKnee, velocity);

            if (physics.torso != null)
            {
                SetRigBodyVelocity(physics.torso.rbPelvis, velocity);
                SetRigBodyVelocity(physics.torso.rbChest, velocity);
                SetRigBodyVelocity(physics.torso.rbHead, velocity);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Overwrites the velocity outright, discarding whatever motion the body had.
    /// </summary>
    private static void SetRigBodyVelocity(Rigidbody body, Vector3 velocity)
    {
        if (body == null)
        {
            return;
        }

        body.velocity = velocity;
    }

    /// <summary>
    /// Adds to the body's existing velocity instead of replacing it, which separates pushes from
    /// the Set and Drag methods.
    /// </summary>
    private static void PushRigBody(Rigidbody body, Vector3 velocityChange)
    {
        if (body == null)
        {
            return;
        }

        body.AddForce(velocityChange, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Looks up the private AllowDamage method by name as a Harmony prefix and applies it to three
    /// damage entry points across two types. A Harmony prefix that returns false skips the original
    /// method, which is how damage gets blocked.
    /// </summary>
    public static void InstallPatches(HarmonyLib.Harmony harmony)
    {
        HarmonyLib.HarmonyMethod prefix = new(
            typeof(Combat).GetMethod("AllowDamage", BindingFlags.Static | BindingFlags.NonPublic));

        PatchByName(
            harmony,
            typeof(Player_Health),
            prefix,
            "TAKEDAMAGE",
            "ApplyKillDamage");

        PatchByName(
            harmony,
            typeof(PlayerDamageReceiver),
            prefix,
            "ReceiveAttack");
    }

    /// <summary>
    /// Patches every public instance method declared directly on the type whose name is in the
    /// list, so each overload with that name is patched. A name with no match is silently skipped.
    /// A failure on one method is logged, and the remaining methods are still patched.
    /// </summary>
    private static void PatchByName(
        HarmonyLib.Harmony harmony,
        Type type,
        HarmonyLib.HarmonyMethod prefix,
        params string[] names)
    {
        foreach (MethodInfo method in type.GetMethods(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (Array.IndexOf(names, method.Name) < 0)
            {
                continue;
            }

            try
            {
                harmony.Patch(method, prefix: prefix);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not patch " + type.Name + "." + method.Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns false, so the patched call is skipped, only while protection is open and no
    /// DamageLocalPlayer call is in progress.
    /// </summary>
    private static bool AllowDamage()
    {
        return bypassProtection || !PlayerProtected;
    }
}

/// <summary>
/// Clips are loaded on demand and kept by file name until ClearCache.
/// </summary>
public static class CustomAudio
{
    /// <summary>
    /// Matched against lowercased extensions, so ".WAV" also counts.
    /// </summary>
    private static readonly string[] Extensions = new[] { ".wav", ".mp3", ".ogg", ".flac" };
    /// <summary>
    /// Keys are bare file names inside Folder, not full paths.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Cache = new();

    private static MethodInfo loadMethod;
    /// <summary>
    /// Set on the first search whether or not it succeeds, so the assembly scan runs at most once.
    /// An assembly loaded after that is never picked up.
    /// </summary>
    private static bool searchedForLoader;

    /// <summary>
    /// Recomputed on each access from MelonLoader's user-data directory.
    /// </summary>
    public static string Folder
    {
        get { return Path.Combine(MelonEnvironment.UserDataDirectory, "AtomicBreath", "Audio"); }
    }

    // The built-in choice plus whatever audio files the user has dropped into the folder.
    public static List<string> GetChoices()
    {
        List<string> choices = new() { BreathSettings.BuiltInSoundName };

        try
        {
            Directory.CreateDirectory(Folder);
            choices.AddRange(Directory.GetFiles(Folder)
                .Where(path => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                .Select(Path.GetFileName)
                .OrderBy(n => n));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Atomic Breath could not read the audio folder: " + ex.Message);
        }

        return choices;
    }

    /// <summary>
    /// Returns null for the built-in name or an empty name, for a missing file, for a missing
    /// loader, or for a failed load. A cached clip is reused only while Unity still reports it as
    /// alive, since a destroyed clip compares equal to null and is loaded again.
    /// </summary>
    public static AudioClip Load(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName == BreathSettings.BuiltInSoundName)
        {
            return null;
        }

        if (Cache.TryGetValue(fileName, out AudioClip cached) && cached != null)
        {
            return cached;
        }

        string path = Path.Combine(Folder, fileName);
        if (!File.Exists(path))
        {
            MelonLogger.Warning("Atomic Breath could not find " + fileName + " in " + Folder);
            return null;
        }

        if (!FindLoader())
        {
            return null;
        }

        try
        {
            // Matches whichever signature was found: a one-parameter method gets only the path,
            // and any other gets the path followed by false.
            object[] args = loadMethod.GetParameters().Length == 1 ? new object[] { path } : new object[] { path, false };
            AudioClip clip = loadMethod.Invoke(null, args) as AudioClip;

            if (clip != null)
            {
                // Only successful loads are cached, so a failed file is tried again on the next
                // call.
                Cache[fileName] = clip;
            }

            return clip;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Atomic Breath could not load " + fileName + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Drops the references only; the clips themselves are not destroyed here. The next Load reads
    /// each file from disk again.
    /// </summary>
    public static void ClearCache()
    {
        Cache.Clear();
    }

    // Custom sounds are loaded through AudioImportLib at runtime rather than linked against.
    private static bool FindLoader()
    {
        if (loadMethod != null)
        {
            return true;
        }

        if (searchedForLoader)
        {
            return false;
        }

        searchedForLoader = true;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "AudioImportLib")
            {
                continue;
            }

            Type api = assembly.GetType("AudioImportLib.API");
            loadMethod = api?.GetMethod("LoadAudioClip", BindingFlags.Public | BindingFlags.Static);
            break;
        }

        if (loadMethod == null)
        {
            MelonLogger.Warning("Atomic Breath: AudioImportLib not found, custom sounds are unavailable.");
        }

        return loadMethod != null;
    }
}

/// <summary>
/// Each layer is a particle system on its own anchor under a single root, created with zero
/// emission. Update drives the emission rates from the elapsed time, and Dispose removes
/// everything. Callers should keep calling Update until IsAlive turns false, because Update
/// disposes the effect itself at that point.
/// </summary>
public class FalloutEffect
{
    // Timing, relative to a blast of the settings' configured length.
    private const float SootStartSeconds = 6f;
    private const float RainStartSeconds = 11f;
    private const float RampSeconds = 6f;
    /// <summary>
    /// Length of the fade-out that starts once totalSeconds has passed.
    /// </summary>
    private const float TaperSeconds = 10f;
    /// <summary>
    /// Extra time after the taper ends, so particles already emitted can finish before the root is
    /// destroyed.
    /// </summary>
    private const float MaxParticleLifetime = 26f;
    /// <summary>
    /// Only used to work out how long a rain drop needs to reach the ground.
    /// </summary>
    private const float Gravity = 9.81f;

    // Soot: the dark column of smoke rising over the blast.
    private const float SootHeightFactor = 0.62f;
    private const float SootRadiusFactor = 1.15f;

    /// <summary>
    /// Peak rates; Update multiplies these by the soot level, which runs from 0 to 1.
    /// </summary>
    private const float SootRate = 22f;
    private const float SootMinSize = 16f;
    private const float SootMaxSize = 34f;
    private const float SootLifetime = 16f;
    private const float SootSpin = 0.25f;
    private const float SootTurbulence = 1.2f;
    private const float SootFrequency = 0.08f;

    // Haze: a denser wall filling the interior to black.
    private const float HazeHeight = 2.5f;
    private const float HazeRadiusFactor = 1.5f;
    private const float HazeRate = 26f;
    private const float HazeMinSize = 8f;
    private const float HazeMaxSize = 18f;
    private const float HazeLifetime = 12f;

    // Ash: small flakes that settle near the ground.
    private const float AshHeightFactor = 0.5f;
    private const float AshRadiusFactor = 1.35f;
    private const float AshRate = 70f;
    private const float AshMinSize = 0.12f;
    private const float AshMaxSize = 0.32f;
    private const float AshGravity = 0.035f;
    private const float AshTurbulence = 0.9f;
    private const float AshFrequency = 0.35f;

    // Rain: thin dark streaks falling.
    private const float RainHeightFactor = 0.55f;
    private const float RainRadiusFactor = 1.3f;
    /// <summary>
    /// Scaled by the rain-amount setting clamped to 0–3, so the effective peak runs from 0 to 1950
    /// per second.
    /// </summary>
    private const float RainBaseRate = 650f;
    private const float RainMinSize = 0.05f;
    private const float RainMaxSize = 0.11f;
    private const float RainGravity = 1.7f;
    private const float RainStretch = 4f;
    private const float RainVelocityStretch = 0.12f;
    private const int RainMaxParticles = 7000;

    // The smoke layers draw behind other transparent effects.
    private const int SootSortingOrder = -2;

    // Ground fire, once the drop reaches the ground.
    private const float FireStartSeconds = 1.5f;
    private const float FireHeight = 0.4f;
    private const float FireRadiusFactor = 0.9f;
    private const float FireBaseRate = 110f;
    private const float FireMinSize = 2.5f;
    private const float FireMaxSize = 6.5f;
    private const float FireLifetime = 1.5f;
    private const float FireMinRise = 2f;
    private const float FireMaxRise = 5.5f;
    // Negative lift is buoyancy: the puffs refuse to sink back into the crater.
    private const float FireBuoyancy = -0.45f;
    private const float FireSpin = 1.5f;
    private const float FireTurbulence = 2.6f;
    private const float FireFrequency = 0.5f;
    private const float FireScroll = 1.5f;
    private const int FireMaxParticles = 3000;

    // Embers: small sparks rising from the ground fire.
    private const float EmberBaseRate = 160f;
    private const float EmberMinSize = 0.04f;
    private const float EmberMaxSize = 0.12f;
    private const float EmberLifetime = 3f;
    private const float EmberMinRise = 3f;
    private const float EmberMaxRise = 9f;
    private const float EmberBuoyancy = -0.12f;
    private const float EmberTurbulence = 1.6f;
    private const float EmberFrequency = 0.6f;
    private const int EmberMaxParticles = 2500;

    // A flickering light kept above the ground fire.
    private const float FireLightHeight = 4f;
    private const float FireLightRangeFactor = 1.4f;
    private const float FireLightIntensity = 5f;
    private const float FireFlickerSpeed = 9f;
    private const float FireFlickerRange = 0.35f;

    /// <summary>
    /// The light's colour stays fixed; Update only changes its intensity.
    /// </summary>
    private static readonly Color FireLightColor = new(1f, 0.5f, 0.15f);

    // White first: the fire texture carries the colour. The third band runs toward char
    // for the late stage.
    private static readonly Color[] FireTint =
    {
        Color.white,
        Color.white,
        new Color(0.7f, 0.35f, 0.15f, 0.4f)
    };

    // Hot yellow to deep red over the ember's life.
    private static readonly Color[] EmberTint =
    {
        new Color(1f, 0.85f, 0.4f, 1f),
        new Color(1f, 0.45f, 0.1f, 1f),
        new Color(0.8f, 0.12f, 0.02f, 0.6f)
    };

    // Dark smoke colors, built as a gradient over lifetime rather than a single grey overlay.
    private static readonly Color SootStart = new(0.13f, 0.12f, 0.11f, 0.6f);
    private static readonly Color SootEnd = new(0.05f, 0.05f, 0.05f, 0f);

    private static readonly Color HazeStart = new(0.1f, 0.095f, 0.09f, 0.45f);
    private static readonly Color HazeEnd = new(0.06f, 0.06f, 0.06f, 0f);

    private static readonly Color AshColor = new(0.3f, 0.29f, 0.27f, 0.85f);
    private static readonly Color RainColor = new(0.03f, 0.03f, 0.035f, 0.95f);

    private readonly GameObject root;
    private readonly ParticleSystem soot;
    private readonly ParticleSystem haze;
    private readonly ParticleSystem ash;
    private readonly ParticleSystem rain;
    private readonly Material rainMaterial;
    private readonly ParticleSystem fire;
    private readonly ParticleSystem embers;
    private readonly Light fireLight;
    private readonly LoopingSound rainSound;

    /// <summary>
    /// Never below 17 seconds, whatever the setting says.
    /// </summary>
    private readonly float totalSeconds;
    private readonly float rainRate;
    /// <summary>
    /// At least 1, and it only multiplies the fire and ember rates. The sizes use the raw
    /// sizeScale, so a small blast gets smaller puffs but not a lower fire rate.
    /// </summary>
    private readonly float blastScale;
    private float elapsed;
    private bool disposed;

    /// <summary>
    /// Example: with totalSeconds 17, the effect stays alive until elapsed reaches 17 + 10 + 26 =
    /// 53 seconds, unless it is disposed earlier.
    /// </summary>
    public bool IsAlive => !disposed && elapsed < totalSeconds + TaperSeconds + MaxParticleLifetime;

    /// <summary>
    /// Every layer is built with Rate 0 and set playing, so nothing appears until Update raises the
    /// rates. The fire, embers and light exist only when the fires setting is on at construction;
    /// otherwise those fields stay null.
    /// </summary>
    public FalloutEffect(Vector3 center, float radius, float cloudHeight, float sizeScale)
    {
        totalSeconds = Mathf.Max(
            17f,
            BreathSettings.FalloutSeconds.Value);

        // Example: a setting of 5 clamps to 3 for a rate of 1950, and a negative setting gives 0,
        // which means no rain at all.
        rainRate = RainBaseRate * Mathf.Clamp(BreathSettings.FalloutRainAmount.Value, 0f, 3f);

        // Every anchor and the light are parented under this object, so destroying it in Dispose
        // removes them all together.
        root = new GameObject("AtomicFallout");
        root.transform.position = center;

        // Puff sizes follow the blast's scale; emission rates never drop below the base.
        blastScale = Mathf.Max(1f, sizeScale);

        // The soot is the column of cloud: puffs that grow and churn, with the darkest first.
        soot = CreateLayer(
            "SootCloud",
            cloudHeight * SootHeightFactor,
            radius * SootRadiusFactor,
            ParticleFx.SmokePuffMaterial,
            new SystemSpec
            {
                MinSize = SootMinSize * sizeScale,
                MaxSize = SootMaxSize * sizeScale,
                Lifetime = SootLifetime,
                MinSpeed = 0.4f * sizeScale,
                MaxSpeed = 2.2f * sizeScale,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * SootRadiusFactor,
                Loop = true,
                MaxScreenSize = 0.5f,
                Gravity = -0.004f,
                Grow = true,
                StartColor = Color.white,
                MaxParticles = 1500
            },
            new[] { SootStart, SootEnd },
            0.15f,
            emitUpward: true);

        // Spin, turbulence and sorting are applied after creation, on top of whatever
        // VisualsPlus.Create set up from the spec.
        ParticleFx.AddSpin(soot, SootSpin);

        ParticleFx.AddTurbulence(soot, SootTurbulence, SootFrequency, 0.6f);
        // Both smoke layers share this order.
        ParticleFx.SetSortingOrder(soot, SootSortingOrder);

        // The haze thickens the volume into the blackness it reads as.
        haze = CreateLayer(
            "SootHaze",
            HazeHeight,
            radius * HazeRadiusFactor,
            ParticleFx.SmokePuffMaterial,
            new SystemSpec
            {
                MinSize = HazeMinSize * sizeScale,
                MaxSize = HazeMaxSize * sizeScale,
                Lifetime = HazeLifetime,
                MinSpeed = 0.2f,
                MaxSpeed = 1.2f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * HazeRadiusFactor,
                Loop = true,
                MaxScreenSize = 0.45f,
                Gravity = 0.002f,
                Grow = true,
                StartColor = Color.white,
                MaxParticles = 1200
            },
            new[] { HazeStart, HazeEnd },
            0.2f,
            emitUpward: true);

        ParticleFx.AddSpin(haze, SootSpin);
        // The same helper as the soot, with weaker strength and a higher frequency than the soot's
        // values.
        ParticleFx.AddTurbulence(haze, 0.72f, 0.16f, 0.6f);
        ParticleFx.SetSortingOrder(haze, SootSortingOrder);

        // Ash is small and drifts down toward the ground instead of billowing up.
        ash = CreateLayer(
            "AshFall",
            cloudHeight * AshHeightFactor,
            radius * AshRadiusFactor,
            ParticleFx.SmokePuffMaterial,
            new SystemSpec
            {
                MinSize = AshMinSize,
                MaxSize = AshMaxSize,
                Lifetime = MaxParticleLifetime,
                MinSpeed = 0f,
                MaxSpeed = 0.3f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * AshRadiusFactor,
                Loop = true,
                MaxScreenSize = 0.03f,
                Gravity = AshGravity,
                StartColor = AshColor,
                MaxParticles = 2500
            },
            null,
            0.3f);

        // The ash gets no sorting order and no colour gradient: the tint argument was null and
        // AshColor is its start colour.
        ParticleFx.AddSpin(ash, 1.5f);
        ParticleFx.AddTurbulence(ash, AshTurbulence, AshFrequency, 0.6f);

        // Each drop lives long enough to fall from the cloud to the ground.
        float dropHeight = cloudHeight * RainHeightFactor;
        // Free-fall time t = √(2h / g) with gravity scaled by RainGravity, plus 1.5 s of margin.
        // Example: cloudHeight 100 gives a 55 m drop and 2 × 55 / 16.677 ≈ 6.60. The square root
        // of that is ≈ 2.57, for a lifetime of ≈ 4.07 s. The drops start with zero speed, so
        // gravity alone moves them.
        float fallSeconds = Mathf.Sqrt(2f * dropHeight / (Gravity * RainGravity)) + 1.5f;

        // The assignment inside the argument list stores the new material, so Dispose can destroy
        // it.
        rain = CreateLayer(
            "BlackRain",
            dropHeight,
            radius * RainRadiusFactor,
            // Always the streak texture, whatever the shared style is on.
            rainMaterial = MeshFx.NewAlpha(MeshFx.StreakTexture),
            new SystemSpec
            {
                MinSize = RainMinSize,
                MaxSize = RainMaxSize,
                Lifetime = fallSeconds,
                MinSpeed = 0f,
                MaxSpeed = 0f,
                Rate = 0f,
                Shape = ParticleSystemShapeType.Cone,
                ShapeRadius = radius * RainRadiusFactor,
                Loop = true,
                MaxScreenSize = 0.02f,
                Gravity = RainGravity,
                FadeOut = false,
                StartColor = RainColor,
                MaxParticles = RainMaxParticles
            },
            null,
            0.05f);

        // Stretches each drop along its motion, so the falling particles are drawn as streaks.
        ParticleFx.SetStretched(rain, RainStretch, RainVelocityStretch);

        // The ground response: churning fire plus buoyant embers, both confined to the
        // scorched patch.
        if (BreathSettings.FalloutFiresEnabled.Value)
        {
            // When this block is skipped, fire, embers and fireLight stay null. Update tests only
            // fire before using all three.
            fire = CreateLayer(
                "GroundFire",
                FireHeight,
                radius * FireRadiusFactor,
                ParticleFx.HotFirePuffMaterial,
                new SystemSpec
                {
                    MinSize = FireMinSize * sizeScale,
                    MaxSize = FireMaxSize * sizeScale,
                    Lifetime = FireLifetime,
                    MinSpeed = FireMinRise,
                    MaxSpeed = FireMaxRise,
                    Rate = 0f,
                    Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = radius * FireRadiusFactor,
                    Loop = true,
                    MaxScreenSize = 0.5f,
                    Gravity = FireBuoyancy,
                    StartColor = Color.white,
                    MaxParticles = FireMaxParticles
                },
                FireTint,
                0.05f,
                emitUpward: true);

            // The size curve set after this shapes each puff's size over its life on top of the
            // spec's size range.
            ParticleFx.AddSpin(fire, FireSpin);
            ParticleFx.AddTurbulence(fire, FireTurbulence, FireFrequency, FireScroll);

            // Bigger through the middle of its life, gone at the end: the flame builds and
            // breaks up instead of every puff being one size for its whole life.
            ParticleFx.SetSizeCurve(fire, 0.5f, 0.35f, 0.3f);

            // One sprite, so the hot core comes from the colours alone.
            embers = CreateLayer(
                "GroundEmbers",
                FireHeight,
                radius * FireRadiusFactor,
                Visuals.GlowMaterial,
                new SystemSpec
                {
                    MinSize = EmberMinSize,
                    MaxSize = EmberMaxSize,
                    Lifetime = EmberLifetime,
                    MinSpeed = EmberMinRise,
                    MaxSpeed = EmberMaxRise,
                    Rate = 0f,
                    Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = radius * FireRadiusFactor,
                    Loop = true,
                    MaxScreenSize = 0.015f,
                    Gravity = EmberBuoyancy,
                    StartColor = Color.white,
                    MaxParticles = EmberMaxParticles
                },
                EmberTint,
                0.05f,
                emitUpward: true);

            // Turbulence so the sparks dart instead of drifting.
            ParticleFx.AddTurbulence(
                embers,
                EmberTurbulence,
                EmberFrequency,
                0.6f);

            // Stretched along their velocity, so the sparks read as streaks instead of dots.
            ParticleFx.SetStretched(embers, 2f, 0.08f);
            // Parented to the root so it is destroyed with it; its range follows the blast radius.
            fireLight = Visuals.CreateLight(
                root.transform,
                "FalloutFireLight",
                radius * FireLightRangeFactor);
            fireLight.transform.localPosition = Vector3.up * FireLightHeight;
            fireLight.color = FireLightColor;
            // Starts dark; Update sets the real intensity every frame from the firestorm level.
            fireLight.intensity = 0f;

            // Playing with a zero rate emits nothing, so the ramp in Update decides when each
            // layer actually shows.
            Visuals.SetPlaying(fire, true);
            Visuals.SetPlaying(embers, true);
        }

        Visuals.SetPlaying(soot, true);
        Visuals.SetPlaying(haze, true);
        Visuals.SetPlaying(ash, true);
        Visuals.SetPlaying(rain, true);

        // Placed 2.5 units above the centre. Update and Dispose both check this for null before
        // using it.
        rainSound = BreathAudio.StartRain(
            root.transform,
            center + Vector3.up * 2.5f,
            radius * RainRadiusFactor);
    }

    /// <summary>
    /// Advances the clock, disposes once IsAlive turns false, and otherwise sets each rate from its
    /// layer's level. Example: at elapsed 9, the soot level is (9 − 6) / 6 = 0.5, while rain is
    /// still at 0 because its start is 11.
    /// </summary>
    public void Update(float deltaTime)
    {
        if (disposed)
        {
            return;
        }

        elapsed += deltaTime;

        if (!IsAlive)
        {
            Dispose();
            return;
        }

        float sootLevel = Level(SootStartSeconds);
        float rainLevel = Level(RainStartSeconds);

        SetRate(soot, SootRate * sootLevel);
        SetRate(haze, HazeRate * sootLevel);
        SetRate(ash, AshRate * sootLevel);
        SetRate(rain, rainRate * rainLevel);

        if (fire != null)
        {
            // The firestorm burns out as the rain saturates the patch.
            float firestorm = Level(FireStartSeconds)
                * Mathf.Clamp01(1f - rainLevel * 0.65f);

            // Example with totalSeconds 17 at elapsed 20: the fire ramp is 1 and the taper is (27
            // − 20) / 10 = 0.7. The rain level is also 0.7, so firestorm = 0.7 × (1 − 0.455) ≈
            // 0.38. That gives a fire rate of about 42 per second at blastScale 1.
            SetRate(fire, FireBaseRate * firestorm * blastScale);
            SetRate(embers, EmberBaseRate * firestorm * blastScale);

            // A steady flame would read as a bulb; it flickers at all times once burning,
            // simply weaker with the firestorm rather than with the bare ramp.
            float flicker = 1f - FireFlickerRange
                * Mathf.PerlinNoise(elapsed * FireFlickerSpeed, 0.37f);

            // The flicker factor ranges from about 0.65 to 1, because up to 35 percent is taken
            // off by the noise.
            fireLight.intensity = FireLightIntensity * firestorm * flicker;
        }

        if (rainSound != null)
        {
            // The sound level follows the rain level, so it ramps and fades together with the
            // rain.
            rainSound.SetLevel(rainLevel);
        }
    }

    /// <summary>
    /// Safe to call more than once because of the flag. It stops the rain sound, then destroys the
    /// root along with every layer and the light.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;

        if (rainSound != null)
        {
            rainSound.Stop();
        }

        if (root != null)
        {
            UnityEngine.Object.Destroy(root);
        }

        // The rain's own material is not freed with the root.
        UnityEngine.Object.Destroy(rainMaterial);
    }

    // Ramps a layer in from nothing and fades the whole stack out near the end.
    private float Level(float startSeconds)
    {
        // Rises linearly from 0 at startSeconds to 1 RampSeconds later. Example: a start of 6
        // gives 0.5 at elapsed 9 and 1 from elapsed 12 on.
        float ramp = Mathf.Clamp01((elapsed - startSeconds) / RampSeconds);
        // Falls from 1 at totalSeconds to 0 at totalSeconds + 10. Example: with totalSeconds 17,
        // elapsed 22 gives 0.5.
        float taper = Mathf.Clamp01((totalSeconds + TaperSeconds - elapsed) / TaperSeconds);

        // Taking the minimum lets the taper cut off a layer even while it is still ramping in.
        return Mathf.Min(ramp, taper);
    }

    /// <summary>
    /// Gives each layer its own anchor at a local height under the root, then builds the system on
    /// it. The cone's disc radius is overwritten after creation.
    /// </summary>
    private ParticleSystem CreateLayer(
        string name,
        float height,
        float discRadius,
        Material material,
        SystemSpec spec,
        Color[] tint,
        float fadeIn,
        bool emitUpward = false)
    {
        GameObject anchor = new(name + "Anchor");
        anchor.transform.SetParent(root.transform, false);
        anchor.transform.localPosition = Vector3.up * height;

        // Puffs go up from the disc; rain comes down from it.
        anchor.transform.localRotation = Quaternion.Euler(emitUpward ? -90f : 90f, 0f, 0f);

        ParticleSystem system = VisualsPlus.Create(anchor.transform, name, material, spec, tint, fadeIn);

        ParticleSystem.ShapeModule shape = system.shape;
        shape.radius = discRadius;
        // A thickness of 1 spawns particles across the whole disc instead of only on its rim.
        shape.radiusThickness = 1f;

        return system;
    }

    /// <summary>
    /// The emission module is a handle onto the live system, so writing to the local copy changes
    /// the system itself.
    /// </summary>
    private static void SetRate(ParticleSystem system, float rate)
    {
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = rate;
    }
}

/// <summary>
/// A plain data holder for a beam. The three arrays are readonly with length 4, so their size
/// cannot change, and Count is kept apart from those lengths.
/// </summary>
public class BeamPacket
{
    public byte Sender;
    public byte Phase;
    public byte Style;      // firing style, so every client builds the same kind of beam
    public Color Core;
    public Color Glow;
    public float WidthScale;

    public int Count;
    public readonly Vector3[] Starts = new Vector3[4];
    public readonly Vector3[] Ends = new Vector3[4];
    public readonly float[] Widths = new float[4];

    // Bolt length, sent on its own rather than derived from the end points.
    public float BeamLength;
    public float AuraLevel;
    public float PlayerDamage;
    public float PlayerPush;
    public Vector3 Chest;
}

/// <summary>
/// A plain data holder for a nuke; its colour fields sit alongside the UseBreathColor flag.
/// </summary>
public class NukePacket
{
    public byte Sender;
    public Vector3 Position;
    public float Radius;
    public float Height;
    public float Push;
    public float PlayerDamage;
    public Color Core;
    public Color Glow;
    public bool UseBreathColor;
}

/// <summary>
/// A plain data holder with an origin, a radius and three durations in seconds.
/// </summary>
public class ShinPacket
{
    public Vector3 Origin;
    public float Radius;
    public float SpreadSeconds;
    public float IgniteSeconds;
    public float FireSeconds;
}

/// <summary>
/// A plain data holder whose Stage field takes one of the three constants below.
/// </summary>
public class BitePacket
{
    // Stages of a bite.
    public const byte StageRelease = 0;
    public const byte StageHold = 1;
    public const byte StageFling = 2;

    /// <summary>
    /// Sender and Victim are single bytes, like the sender fields in the other packets.
    /// </summary>
    public byte Sender;
    public byte Victim;
    public byte Stage;
    public Vector3 Target;
    public Vector3 Direction;
    public float Damage;
    public float Push;

    public float HoldDamagePerSecond;
}

/// <summary>
/// A plain data holder with three byte fields and one point.
/// </summary>
public class ClashPacket
{
    public byte Low;
    public byte High;
    public byte Winner;
    public Vector3 Point;
}
