/*
 * Plays short interface sound cues through one persistent AudioSource. Shared returns the live
 * instance or creates a new object that is kept across scene loads. Awake destroys any second copy
 * and sets up the source so cues still play while the listener is paused. Clips come either from
 * Configure or, on the first Play, from the content resolver. Each Play sets the volume from the
 * stored interface volume and then plays the clip one-shot, so overlapping cues don't cut each
 * other off.
 */
using Garrovan.Game.Client.Content;
using Garrovan.Game.UI.Settings;
using UnityEngine;

namespace Garrovan.Game.UI.Feedback
{
    public sealed class GarrovanUiAudioService : MonoBehaviour
    {
        private static GarrovanUiAudioService instance;
        private AudioSource source;
        [SerializeField] private AudioClip hover;
        [SerializeField] private AudioClip click;
        [SerializeField] private AudioClip open;
        [SerializeField] private AudioClip close;
        [SerializeField] private AudioClip error;
        [SerializeField] private AudioClip equip;
        [SerializeField] private AudioClip unequip;
        /// <summary>
        /// Once true, the content resolver is never consulted again, so clips passed to Configure
        /// before the first Play stay as given.
        /// </summary>
        private bool defaultsResolved;

        public static GarrovanUiAudioService Shared
        {
            get
            {
                // Unity's overloaded null check treats a destroyed instance as null, so a
                // destroyed service is replaced by a fresh one here.
                if (instance != null) return instance;
                var go = new GameObject("GarrovanUiAudioService");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GarrovanUiAudioService>();
                return instance;
            }
        }

        private void Awake()
        {
            // Only the first instance survives; a duplicate destroys its own GameObject and
            // returns before its source is set.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            source = GetComponent<AudioSource>();
            if (source == null) source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Ignoring listener pause keeps cues audible while AudioListener.pause is on.
            source.ignoreListenerPause = true;
        }

        public void Configure(AudioClip hoverClip, AudioClip clickClip, AudioClip openClip, AudioClip closeClip, AudioClip errorClip, AudioClip equipClip, AudioClip unequipClip)
        {
            hover = hoverClip; click = clickClip; open = openClip; close = closeClip; error = errorClip; equip = equipClip; unequip = unequipClip;
            // Later Play calls skip resolution, so a null argument stays null and that sound stays
            // silent.
            defaultsResolved = true;
        }

        public void Play(GarrovanUiSound sound)
        {
            ResolveDefaultsIfNeeded();
            // An enum value with no case leaves clip null, and nothing plays.
            AudioClip clip = null;
            switch (sound)
            {
                case GarrovanUiSound.Hover: clip = hover; break;
                case GarrovanUiSound.Click: clip = click; break;
                case GarrovanUiSound.Open: clip = open; break;
                case GarrovanUiSound.Close: clip = close; break;
                case GarrovanUiSound.Error: clip = error; break;
                case GarrovanUiSound.Equip: clip = equip; break;
                case GarrovanUiSound.Unequip: clip = unequip; break;
            }
            if (clip != null && source != null)
            {
                // The stored interface volume; the listener volume on top is the master volume.
                source.volume = GameSettingsApplier.UiVolume;
                source.PlayOneShot(clip);
            }
        }

        private void ResolveDefaultsIfNeeded()
        {
            if (defaultsResolved) return;
            // The flag is set before the lookups, so they run at most once even if one throws.
            defaultsResolved = true;
            var assets = ContentAssetResolver.Shared;
            // Each lookup gets a key, a resource path and the current clip, and its result
            // replaces the field.
            hover = assets.ResolveAudio("ui.audio.hover", "Garrovan/UI/Audio/Hover", hover);
            click = assets.ResolveAudio("ui.audio.click", "Garrovan/UI/Audio/Click", click);
            open = assets.ResolveAudio("ui.audio.open", "Garrovan/UI/Audio/Open", open);
            close = assets.ResolveAudio("ui.audio.close", "Garrovan/UI/Audio/Close", close);
            error = assets.ResolveAudio("ui.audio.error", "Garrovan/UI/Audio/Error", error);
            equip = assets.ResolveAudio("ui.audio.equip", "Garrovan/UI/Audio/Equip", equip);
            unequip = assets.ResolveAudio("ui.audio.unequip", "Garrovan/UI/Audio/Unequip", unequip);
        }
    }
}
