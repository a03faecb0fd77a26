/*
 * Say filters and queues clip names, Tick must be called repeatedly to dequeue and play one line
 * at a time, and Clear drops waiting lines and stops playback; all three share the static queue,
 * last-said times and one audio source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    public static class Radio
    {
        public static bool  Enabled = true;
        public static float Volume  = 0.8f;

        private static AudioSource _src;
        private static readonly List<string> _queue = new();
        private static readonly Dictionary<string, float> _last = new();
        private static float _freeAt;

        public static void Say(string line, float repeatAfter = 20f)
        {
            if (!Enabled || string.IsNullOrEmpty(line)) return;
            float now = Time.time;
            // Throttled per line text: with repeatAfter 20, a line said at time 5 is ignored until
            // time 25.
            if (_last.TryGetValue(line, out float at) && now - at < repeatAfter) return;
            if (_queue.Contains(line)) return;
            // Dropping the oldest entry keeps at most three lines waiting.
            if (_queue.Count >= 3) _queue.RemoveAt(0);
            _last[line] = now;
            _queue.Add(line);
        }

        public static void Tick()
        {
            // _freeAt is the previous start plus clip length plus half a second, which makes the
            // pause between lines.
            if (_queue.Count == 0 || Time.time < _freeAt) return;
            if (_src != null && _src.isPlaying) return;
            var line = _queue[0]; _queue.RemoveAt(0);
            var clip = AssetLoader.LoadWavFile(line + ".wav");
            // The line was already dequeued, so a missing file drops it.
            if (clip == null) return;
            if (_src == null)
            {
                var go = new GameObject("TripodRadio");
                Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                _src = go.AddComponent<AudioSource>();
                _src.spatialBlend = 0f;
                _src.playOnAwake = false;
                _src.priority = 20;
            }
            _src.clip = clip;
            _src.volume = Volume;
            _src.Play();
            _freeAt = Time.time + clip.length + 0.5f;
        }

        public static void Clear()
        {
            _queue.Clear();
            if (_src != null) _src.Stop();
        }
    }
}
