using Garrovan.Game.Client.Content;
using Garrovan.Game.Client.World.Ports;
using Garrovan.Game.UI.Settings;
using UnityEngine;

namespace Garrovan.Game.Audio
{
    /// <summary>
    /// Music and ambience by world state: the menu theme outside the world, the world theme and its
    /// ambience inside. Volumes follow the audio settings every frame; a clip the content does not
    /// provide stays silent.
    /// </summary>
    public sealed class GameAudioManager : MonoBehaviour
    {
        private static GameAudioManager instance;
        private IWorldLifecyclePort world;
        private AudioSource music;
        private AudioSource ambience;
        /// <summary>Null until the first Update, so the first frame always picks the music.</summary>
        private bool? playingWorld;

        public static GameAudioManager EnsureCreated(IWorldLifecyclePort worldLifecycle)
        {
            if (instance == null)
            {
                var host = new GameObject("GameAudioManager");
                DontDestroyOnLoad(host);
                instance = host.AddComponent<GameAudioManager>();
            }
            instance.world = worldLifecycle;
            return instance;
        }

        private void Awake()
        {
            music = CreateSource();
            ambience = CreateSource();
        }

        private AudioSource CreateSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            return source;
        }

        private void Update()
        {
            bool inWorld = world != null && world.IsInWorld;
            if (playingWorld != inWorld)
            {
                playingWorld = inWorld;
                var assets = ContentAssetResolver.Shared;
                Play(music, inWorld
                    ? assets.ResolveAudio("audio.music.world", "Garrovan/Audio/Music/World", null)
                    : assets.ResolveAudio("audio.music.menu", "Garrovan/Audio/Music/Menu", null));
                Play(ambience, inWorld
                    ? assets.ResolveAudio("audio.ambience.world", "Garrovan/Audio/Ambience/World", null)
                    : null);
            }
            music.volume = GameSettingsApplier.MusicVolume;
            ambience.volume = GameSettingsApplier.EffectsVolume;
        }

        private static void Play(AudioSource source, AudioClip clip)
        {
            if (source.clip == clip) return;
            source.Stop();
            source.clip = clip;
            if (clip != null) source.Play();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
