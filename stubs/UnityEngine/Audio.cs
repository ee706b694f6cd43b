// Stand-in for Unity's audio: sources and clips as plain state. Clips hold their samples;
// nothing is mixed or heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public static class AudioSettings
    {
        // The audio clock: here it plays as the frames run, so a clip lasts its length in game time.
        public static double dspTime => EngineHost.frameClock;
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels;
            int n = Mathf.Min(values.Length, data.Length - at);
            if (n <= 0) return false;
            System.Array.Copy(values, 0, data, at, n);
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        // Playing from Play until Stop, or until a clip that doesn't loop has played its length;
        // as in Unity, a source without a clip doesn't start.
        public bool isPlaying => playing && (loop || AudioSettings.dspTime < endsAt);

        private bool playing;
        private double endsAt;

        public void Play() { PlayScheduled(AudioSettings.dspTime); }
        public void PlayScheduled(double when)
        {
            playing = clip != null;
            if (playing) endsAt = when + (double)clip.samples / clip.frequency;
        }
        public void Stop() { playing = false; }

        // A one-shot sounds over whatever plays and leaves isPlaying alone.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }
}
