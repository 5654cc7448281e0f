// Part of the engine stand-in: audio components (values only, nothing is played).
namespace UnityEngine
{
    /// <summary>
    /// Audio settings are plain values; Play, PlayOneShot and Stop do nothing, unlike Unity, which
    /// plays sound.
    /// </summary>
    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool loop { get; set; }

        public void PlayOneShot(AudioClip clip) { }
        public void Play() { }
        public void Stop() { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
