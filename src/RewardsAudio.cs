/*
 * Plays short UI sound effects from clips loaded out of an asset bundle, routed through the SFX
 * group of the game's master mixer. Initialize indexes every AudioClip in the bundle by name and
 * resets state. Apply then resolves the mixer group; it is re-run after AudioMan.Awake and before
 * each play, so a replaced mixer is picked up. Play throttles repeats of the same clip name and
 * lazily creates one persistent AudioSource that all sounds share. Dispose destroys that source
 * and clears the caches.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace Rewards
{
    // These one-shots use the SFX group of the game's master mixer.
    internal static class RewardsAudio
    {
        /// <summary>
        /// Held as a sign that Initialize succeeded; Apply does nothing without it.
        /// </summary>
        private static AssetBundle _bundle;
        /// <summary>
        /// Variants that PlayReward picks from at random.
        /// </summary>
        private static readonly string[] RewardClips = new[]
        {
            "UI_TradingPost_TravelersLog_RewardBar_TierComplete_01",
            "UI_TradingPost_TravelersLog_RewardBar_TierComplete_02",
            "UI_TradingPost_TravelersLog_RewardBar_TierComplete_03",
        };
        private static readonly Dictionary<string, AudioClip> Clips = new();
        /// <summary>
        /// Unscaled time of the last play per clip name, used to drop repeats that fall inside the
        /// interval.
        /// </summary>
        private static readonly Dictionary<string, float> LastPlayed = new();
        /// <summary>
        /// Mixer the SFX group was last resolved from; matching it lets Apply skip the lookup until
        /// AudioMan holds a different mixer.
        /// </summary>
        private static AudioMixer _applied;
        private static AudioMixerGroup _sfx;
        private static AudioSource _source;

        internal static void Initialize(AssetBundle bundle)
        {
            if (Application.isBatchMode || !bundle) return;
            _bundle = bundle;
            // Cleared so the next Apply resolves the group again even if the mixer is the same.
            _applied = null;
            Clips.Clear();
            LastPlayed.Clear();
            // A clip with a duplicate name overwrites the earlier one.
            foreach (AudioClip clip in bundle.LoadAllAssets<AudioClip>())
                if (clip) Clips[clip.name] = clip;
            Apply();
        }

        internal static void Apply()
        {
            if (Application.isBatchMode || !_bundle || !AudioMan.instance) return;
            AudioMixer mixer = AudioMan.instance.m_masterMixer;
            if (!mixer || mixer == _applied) return;
            // FindMatchingGroups("SFX") also returns SFX/Underwater. Match the exact group.
            AudioMixerGroup sfx = null;
            foreach (AudioMixerGroup group in mixer.FindMatchingGroups("SFX"))
                if (group && group.name == "SFX") { sfx = group; break; }
            // With no exact match, _applied stays unset so a later call retries.
            if (!sfx) return;
            _sfx = sfx;
            // A source that already exists is rerouted to the newly found group.
            if (_source) _source.outputAudioMixerGroup = sfx;
            _applied = mixer;
        }

        /// <summary>
        /// With the default interval, calls at 1.00s and 1.05s for the same name play once, because
        /// 0.05 &lt; 0.08.
        /// </summary>
        internal static void Play(string name, float interval = 0.08f)
        {
            if (Application.isBatchMode || !Clips.TryGetValue(name, out AudioClip clip) || !clip) return;
            float now = Time.unscaledTime;
            if (LastPlayed.TryGetValue(name, out float last) && now - last < interval) return;
            Apply();
            // No group means no play, so the source is only ever created with a mixer group
            // assigned.
            if (!_sfx) return;
            if (!_source)
            {
                GameObject owner = new("RewardsInterfaceAudio");
                // The source outlives scene loads; only Dispose destroys it.
                Object.DontDestroyOnLoad(owner);
                _source = owner.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                _source.loop = false;
                _source.spatialBlend = 0;
                _source.ignoreListenerPause = true;
                _source.outputAudioMixerGroup = _sfx;
            }
            // Recorded only once a play happens, so blocked calls don't extend the throttle
            // window.
            LastPlayed[name] = now;
            // Volume scale: 0.8 for trading-post clips, 0.2 for SkillTree_Zoom, 0.55 for anything
            // else.
            _source.PlayOneShot(clip, name.StartsWith("UI_TradingPost") ? .8f : name == "SkillTree_Zoom" ? .2f : .55f);
        }

        internal static void PlayReward()
        {
            // The int overload excludes the upper bound, giving an index from 0 to 2.
            Play(RewardClips[Random.Range(0, RewardClips.Length)]);
        }

        internal static void Dispose()
        {
            if (_source) Object.Destroy(_source.gameObject);
            _source = null;
            _sfx = null;
            _applied = null;
            _bundle = null;
            Clips.Clear();
            LastPlayed.Clear();
        }
    }

    /// <summary>
    /// A freshly woken AudioMan may carry a new master mixer, so the SFX group is resolved again.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "Awake")]
    internal static class AudioMan_Awake_Mixer
    {
        private static void Postfix()
        {
            RewardsAudio.Apply();
        }
    }
}
