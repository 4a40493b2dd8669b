/*
 * Wraps one looping, fully 3D AudioSource on a child object of the owner. It starts playing at
 * zero volume, SetLevel fades it as a fraction of the clamped base volume, and Stop destroys the
 * child. Every method checks the source, so a null clip or a stopped sound turns all calls into
 * no-ops.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    // A positional loop parented to its owner. Its level scales a fixed base volume, so the owner
    // can fade it without touching the source.
    public class LoopingSound
    {
        private readonly AudioSource source;
        private readonly float baseVolume;

        public LoopingSound(Transform parent, string name, AudioClip clip, float volume,
            float minDistance, float maxDistance)
        {
            // With no clip, no object is created and source stays null.
            if (clip == null)
            {
                return;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.clip = clip;
            // The sound is fully positional, fading linearly between the min and max distance,
            // with no Doppler pitch shift.
            source.spatialBlend = 1f;
            source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            baseVolume = Mathf.Clamp01(volume);
            // The loop starts silent; it is only heard once the owner calls SetLevel.
            source.volume = 0f;
            source.Play();
        }

        public void SetPosition(Vector3 position)
        {
            if (source != null)
            {
                // Sets the world position; the object stays parented, so afterwards it moves with
                // its parent at that offset.
                source.transform.position = position;
            }
        }

        // 0..1 on top of the configured base level
        public void SetLevel(float level)
        {
            if (source != null)
            {
                // Example: with a base of 0.6, a level of 0.5 gives 0.3, and a level of 1.5 is
                // clamped to 1, giving 0.6.
                source.volume = baseVolume * Mathf.Clamp01(level);
            }
        }

        public void SetPitch(float pitch)
        {
            if (source != null)
            {
                source.pitch = pitch;
            }
        }

        public void Stop()
        {
            if (source == null)
            {
                return;
            }
            source.Stop();
            // Destroying the object ends this instance for good, so callers must drop their
            // reference, as BiteEffect does with its growl.
            Object.Destroy(source.gameObject);
        }
    }
}
