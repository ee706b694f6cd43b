using UnityEngine;

namespace TeddyGame
{
    /// <summary>A looping sound placed in the world: a synthesized machine voice (GameAudio.Synth)
    /// that falls off linearly with distance.</summary>
    public sealed class SynthLoop : MonoBehaviour
    {
        public AudioSource Source { get; private set; }
        public float hz = 220;
        public float noise = .3f;
        public float volume = .3f;
        public float range = 12;
        public bool playing = true;

        /// <summary>
        /// Settings are read once here, so changing hz, noise, range or volume later has no effect,
        /// and Source stays null until Start runs.
        /// </summary>
        private void Start()
        {
            Source = gameObject.AddComponent<AudioSource>();
            Source.clip = GameAudio.Synth(name + " loop", 2, hz, noise, true);
            Source.loop = true;
            Source.spatialBlend = 1;
            Source.rolloffMode = AudioRolloffMode.Linear;
            Source.minDistance = 1;
            // With linear rolloff the loop fades to silence at range metres.
            Source.maxDistance = range;
            Source.volume = volume;
            if (playing) Source.Play();
        }
    }
}
