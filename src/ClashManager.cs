using System.Collections.Generic;
using UnityEngine;
namespace AtomicBreathMod;

// When two breaths meet head-on they stop and fight instead: a flashing,
// sputtering clash that lasts a random few seconds, after which either both
// beams are knocked out by an explosion at the contact point, or one beam wins
// and pushes the contact point back to the loser's muzzle, where a smaller
// explosion goes off and the loser is knocked out.
//
// Two firing beams (neither of them a bite) start a clash when their first
// segments point back at each other and each beam's start lies close to the
// other's line. The contact point is held briefly through short losses of
// contact and smoothed over time.
//
// The lower id of the pair decides the result for everyone, so every viewer
// agrees on which beam won or whether it exploded: it rolls once for an
// explosion, otherwise a second roll picks the winner. The result is announced
// through ResultDecided and adopted elsewhere through ReceiveResult. A clash
// against a dummy is decided locally and never announced. A viewer that never
// hears a result falls back to an explosion after the longest clash time plus
// a few seconds.
//
// A knocked-out beam stays suppressed briefly so it cannot restart at once, and
// LocalBeamInterrupted fires when the knocked-out beam is the local one.
public static class ClashManager
{
    private enum Stage { Clashing, Pushing }

    private class ClashPair
    {
        public BeamActor Low;
        public BeamActor High;
        public Stage Stage;
        public float Elapsed;
        public float Duration;
        public float LostTimer;
        public float PushTimer;
        public bool DecideHere;
        public Vector3 Point;
        public Vector3 PushFrom;
        /// <summary>
        /// Holds the winning beam's id, or ExplosionWinner when both beams explode.
        /// </summary>
        public byte Winner;
        public ClashEffect Effect;
    }

    private const float StartRadius = 3.5f;
    private const float HoldRadius = 6f;
    private const float FacingDot = -0.6f;
    private const float LostSeconds = 0.6f;
    private const float PushSeconds = 1.1f;
    private const float SuppressSeconds = 2.2f;
    private const float RetriggerCooldownSeconds = 4f;
    private const float PointSmoothing = 12f;
    private const float FallbackExtraSeconds = 5f;
    private const float ExplosionRadius = 32f;
    private const float ExplosionHeight = 40f;
    private const float LoserBlastRadius = 14f;
    private const float LoserBlastHeight = 18f;
    private const float BoomVolumeScale = 0.7f;
    /// <summary>
    /// A winner of 255 means both beams explode rather than a push.
    /// </summary>
    private const byte ExplosionWinner = 255;
    /// <summary>
    /// Ids are bytes, so low × 256 + high is unique per ordered pair: ids 3 and 7 give key 775.
    /// </summary>
    private const int PairKeyMultiplier = 256;

    private static readonly Dictionary<int, ClashPair> Pairs = new Dictionary<int, ClashPair>();
    private static readonly Dictionary<int, float> Cooldowns = new Dictionary<int, float>();
    private static readonly List<NukeEffect> Blasts = new List<NukeEffect>();
    /// <summary>
    /// Keys to end are gathered here first, because EndPair removes entries from Pairs and Pairs
    /// cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<int> Scratch = new List<int>();

    // Raised when this client rolls the result of a clash it decides, so the
    // result can be sent to the other players (see ReceiveResult).
    public static event System.Action<byte, byte, byte, Vector3> ResultDecided;

    // Fires when a clash knocks out the local beam, so it can be cancelled.
    public static event System.Action LocalBeamInterrupted;

    public static void Reset()
    {
        foreach (ClashPair pair in Pairs.Values)
        {
            pair.Effect?.Destroy();
        }
        Pairs.Clear();
        Cooldowns.Clear();
        foreach (NukeEffect blast in Blasts)
        {
            blast.Dispose();
        }
        Blasts.Clear();
    }

    // Reconcile the set of clash pairs with the actors that currently exist.
    public static void Update(List<BeamActor> actors, float deltaTime)
    {
        bool enabled;

        // Every beam is cleared first, and TickPair sets the flag again only for beams still in a
        // live pair.
        foreach (BeamActor actor in actors)
        {
            actor.Clashing = false;
        }

        UpdateBlasts(deltaTime);

        enabled = BreathSettings.ClashEnabled.Value;
        for (int outerIndex = 0; outerIndex < actors.Count; outerIndex++)
        {
            for (int innerIndex = outerIndex + 1; innerIndex < actors.Count; innerIndex++)
            {
                BeamActor first = actors[outerIndex];
                BeamActor second = actors[innerIndex];
                BeamActor low = first.Id <= second.Id ? first : second;
                BeamActor high = ReferenceEquals(low, first) ? second : first;
                int key = low.Id * PairKeyMultiplier + high.Id;
                bool firing = low.IsFiring && high.IsFiring && low.Style != BeamStyle.Bite && high.Style != BeamStyle.Bite;

                ClashPair pair;
                if (Pairs.TryGetValue(key, out pair))
                {
                    // Only a clash still in its Clashing stage ends when a beam stops firing; a
                    // push in progress runs to its explosion. Turning the setting off does not end
                    // running pairs.
                    if (!firing && pair.Stage == Stage.Clashing)
                    {
                        EndPair(key, pair, false);
                    }
                    else
                    {
                        TickPair(key, pair, deltaTime);
                    }
                }
                else if (enabled && firing && !IsOnCooldown(key))
                {
                    // A new clash needs the two beams lined up against each
                    // other within the tighter starting radius.
                    Vector3 point;
                    if (TryGetPoint(low, high, StartRadius, out point))
                    {
                        StartPair(key, low, high, point);
                    }
                }
            }
        }

        // A beam can leave the actor list (its owner went away) with its clash
        // still in progress.
        Scratch.Clear();
        foreach (KeyValuePair<int, ClashPair> entry in Pairs)
        {
            if (!actors.Contains(entry.Value.Low) || !actors.Contains(entry.Value.High))
            {
                Scratch.Add(entry.Key);
            }
        }
        foreach (int key in Scratch)
        {
            // EndPair also writes a short cooldown, so the same pair cannot restart right away.
            EndPair(key, Pairs[key], false);
        }
    }

    // The lower id has already decided; adopt it wherever we have the two beams.
    public static void ReceiveResult(byte lowId, byte highId, byte winner, Vector3 point)
    {
        // This key must match the one built in Update, or the result finds no pair.
        int key = lowId * PairKeyMultiplier + highId;
        ClashPair pair;
        // A result that arrives after the pair ended or was already resolved is ignored, so a
        // repeated message cannot start a second push.
        if (!Pairs.TryGetValue(key, out pair) || pair.Stage != Stage.Clashing)
        {
            return;
        }
        Resolve(key, pair, winner, point);
    }

    // Begin a clash between two beams at their contact point.
    private static void StartPair(int key, BeamActor low, BeamActor high, Vector3 point)
    {
        // Example: settings of 0.5 and 0.2 become 1 and 1, so a clash always lasts at least one
        // second.
        float minimum = Mathf.Max(1f, BreathSettings.ClashMinSeconds.Value);
        float maximum = Mathf.Max(minimum, BreathSettings.ClashMaxSeconds.Value);
        ClashPair pair = new ClashPair
        {
            Low = low,
            High = high,
            Stage = Stage.Clashing,
            Duration = Random.Range(minimum, maximum),
            DecideHere = low.IsLocal || low.IsDummy || high.IsDummy,
            Point = point,
            Effect = new ClashEffect()
        };
        // A viewer that does not decide waits out the longest possible clash plus 5 s before
        // falling back to an explosion.
        if (!pair.DecideHere)
        {
            pair.Duration = maximum + FallbackExtraSeconds;
        }
        pair.Effect.SetColors(low.Core, low.Glow, high.Core, high.Glow);
        pair.Effect.SetActive(true);
        Pairs[key] = pair;
    }

    private static void TickPair(int key, ClashPair pair, float deltaTime)
    {
        pair.Elapsed += deltaTime;

        if (pair.Stage == Stage.Clashing)
        {
            Vector3 fresh;
            // Holding uses a wider radius than starting (6 against 3.5), so a clash that began
            // near the limit survives small wobbles.
            if (TryGetPoint(pair.Low, pair.High, HoldRadius, out fresh))
            {
                pair.LostTimer = 0f;
                // Exponential smoothing independent of frame rate: at 60 fps each frame moves
                // about 18% of the way, 1 − e^−0.2.
                pair.Point = Vector3.Lerp(pair.Point, fresh, 1f - Mathf.Exp(-PointSmoothing * deltaTime));
            }
            else
            {
                pair.LostTimer += deltaTime;
                // Contact lost for more than 0.6 s ends the clash with no result and only the
                // short cooldown.
                if (pair.LostTimer > LostSeconds)
                {
                    EndPair(key, pair, false);
                    return;
                }
            }

            if (pair.DecideHere && pair.Elapsed >= pair.Duration)
            {
                Decide(key, pair);
            }
            else if (!pair.DecideHere && pair.Elapsed >= pair.Duration)
            {
                // Fallback only, so a lost packet cannot leave a clash stuck open:
                // without a result the clash ends in an explosion.
                Resolve(key, pair, ExplosionWinner, pair.Point);
            }
            // An explosion has ended the pair and destroyed its effect.
            if (!Pairs.ContainsKey(key))
            {
                return;
            }
        }
        else
        {
            pair.PushTimer += deltaTime;
            float unit = Mathf.Clamp01(pair.PushTimer / PushSeconds);
            BeamActor loser = pair.Winner == pair.Low.Id ? pair.High : pair.Low;
            // Squaring the time eases the push in: halfway through, the point has covered only a
            // quarter of the distance to the loser's muzzle.
            pair.Point = Vector3.Lerp(pair.PushFrom, loser.Starts[0], unit * unit);
            if (unit >= 1f)
            {
                // Where the two meet, the loser's whole power lets go.
                Blast(loser.Starts[0], LoserBlastRadius, LoserBlastHeight, loser);
                Knockout(loser);
                EndPair(key, pair, true);
                return;
            }
        }

        Vector3 direction = pair.High.Starts[0] - pair.Low.Starts[0];
        // Strength climbs from 0 to 1 over the longest clash time, at least 1 s, and keeps
        // climbing through the push because Elapsed keeps counting.
        float strength = Mathf.Clamp01(pair.Elapsed / Mathf.Max(1f, BreathSettings.ClashMaxSeconds.Value));
        pair.Effect.Tick(pair.Point, direction, strength, Time.time);
        // These are written every tick because Update clears Clashing on all beams before ticking.
        pair.Low.Clashing = true;
        pair.High.Clashing = true;
        pair.Low.ClashPoint = pair.Point;
        pair.High.ClashPoint = pair.Point;
    }

    // Decide the result, then announce it: the announcement follows the
    // decision, so a received result only repeats what was decided here.
    private static void Decide(int key, ClashPair pair)
    {
        byte winner;
        // With an explosion chance of 0.3, both beams explode 30% of the time and each side wins
        // 35%.
        if (Random.value < BreathSettings.ClashExplosionChance.Value)
        {
            winner = ExplosionWinner;
        }
        else
        {
            // Only the low id's client reaches this roll, so no two clients can pick different
            // winners.
            winner = Random.value < 0.5f ? pair.Low.Id : pair.High.Id;
        }

        if (!pair.Low.IsDummy && !pair.High.IsDummy)
        {
            ResultDecided?.Invoke(pair.Low.Id, pair.High.Id, winner, pair.Point);
        }
        Resolve(key, pair, winner, pair.Point);
    }

    private static void Resolve(int key, ClashPair pair, byte winner, Vector3 point)
    {
        // The announced point replaces the local one, so every viewer's blast and push start at
        // the same spot.
        pair.Point = point;

        if (winner == ExplosionWinner)
        {
            // The explosion takes its colours from the low beam.
            Blast(point, ExplosionRadius, ExplosionHeight, pair.Low);
            Knockout(pair.Low);
            Knockout(pair.High);
            EndPair(key, pair, true);
        }
        else
        {
            pair.Winner = winner;
            pair.Stage = Stage.Pushing;
            pair.PushTimer = 0f;
            pair.PushFrom = point;
        }
    }

    private static void Blast(Vector3 position, float radius, float height, BeamActor source)
    {
        Blasts.Add(new NukeEffect(position, radius, 0f, 0f, height, source.Core, source.Glow, true, false, 0f));
        BreathAudio.PlayBoom(position, BreathSettings.SoundVolume.Value * BoomVolumeScale);
    }

    private static void Knockout(BeamActor actor)
    {
        // The knocked-out beam stays suppressed for 2.2 s.
        actor.SuppressedUntil = Time.time + SuppressSeconds;
        if (actor.IsLocal)
        {
            LocalBeamInterrupted?.Invoke();
        }
    }

    private static void EndPair(int key, ClashPair pair, bool resolved)
    {
        pair.Effect?.Destroy();
        pair.Low.Clashing = false;
        pair.High.Clashing = false;
        Pairs.Remove(key);
        // After a result the pair waits 4 s before it can clash again; after lost contact, only
        // 1.2 s.
        Cooldowns[key] = Time.time + (resolved ? RetriggerCooldownSeconds : 1.2f);
    }

    private static bool IsOnCooldown(int key)
    {
        float until;
        return Cooldowns.TryGetValue(key, out until) && Time.time < until;
    }

    private static void UpdateBlasts(float deltaTime)
    {
        // Walking backwards lets RemoveAt drop dead blasts without skipping the next one.
        for (int index = Blasts.Count - 1; index >= 0; index--)
        {
            Blasts[index].Update(deltaTime);
            if (!Blasts[index].IsAlive)
            {
                Blasts.RemoveAt(index);
            }
        }
    }

    // The contact point between the two beams, when they are fired at each
    // other: both point back toward one another, each beam's start lies within
    // the radius of the other's line, and together the beams are long enough
    // to bridge the gap between their starts.
    private static bool TryGetPoint(BeamActor a, BeamActor b, float radius, out Vector3 point)
    {
        point = Vector3.zero;
        if (a.Count == 0 || b.Count == 0)
        {
            return false;
        }

        Vector3 startA = a.Starts[0];
        Vector3 startB = b.Starts[0];
        Vector3 spanA = a.Ends[0] - startA;
        Vector3 spanB = b.Ends[0] - startB;
        float lengthA = spanA.magnitude;
        float lengthB = spanB.magnitude;
        // Beams shorter than 1 unit do not count, which also keeps the division below well away
        // from zero.
        if (lengthA < 1f || lengthB < 1f)
        {
            return false;
        }

        Vector3 directionA = spanA / lengthA;
        Vector3 directionB = spanB / lengthB;

        // Beams that do not point back toward each other are not fighting.
        if (Vector3.Dot(directionA, directionB) > FacingDot)
        {
            return false;
        }

        // Project each beam's start onto the other's line: enough for beams
        // that are both straight and nearly anti-parallel once the facing test
        // above has passed.
        Vector3 toB = startB - startA;
        float gap = toB.magnitude;
        // Sources closer than 1.5 units cannot hold a clash between them.
        if (gap < 1.5f)
        {
            return false;
        }
        float reachingB = Vector3.Dot(toB, directionA);
        float reachingA = Vector3.Dot(-toB, directionB);
        // Each source must lie ahead along the other beam's direction, not behind it.
        if (reachingB <= 0f || reachingA <= 0f)
        {
            return false;
        }

        // Perpendicular distances of each source from the other beam's line.
        float offsetBFromA = (startB - (startA + directionA * reachingB)).magnitude;
        float offsetAFromB = (startA - (startB + directionB * reachingA)).magnitude;
        if (Mathf.Max(offsetBFromA, offsetAFromB) > radius)
        {
            return false;
        }

        // If the combined reach of both beams cannot bridge the gap between the
        // two sources, the beams never meet. Without this, beams far out of
        // each other's reach still pass the facing and closeness tests above
        // whenever they sit on the same line, and would "clash" mid-air.
        if (lengthA + lengthB < gap)
        {
            return false;
        }

        // The contact point sits between the two nearest points of the lines,
        // clamped back onto the real segments, averaged rather than treated as
        // a single exact intersection since these are ray-shaped beams rather
        // than true lines.
        float alongA = Mathf.Clamp(gap * 0.5f, Mathf.Max(0f, gap - lengthB), lengthA);
        Vector3 nearestOnA = startA + directionA * alongA;
        // B's distance is the gap minus A's, which holds because the beams face nearly opposite
        // each other.
        Vector3 nearestOnB = startB + directionB * (gap - alongA);
        point = (nearestOnA + nearestOnB) * 0.5f;
        return true;
    }
}
