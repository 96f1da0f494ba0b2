/*
 * Shows on-screen subtitles for videos and sounds by loading cue files at startup and then, every
 * frame, picking the nearest playing source whose cues cover its current time. Plugin.Awake reads
 * .alt files into Track objects. It splits them into video tracks keyed by clip name and sound
 * tracks grouped by sound name, and hands both to a Runner that survives scene loads. Sounds
 * started through AudioSource.PlayOneShot are caught by a Harmony prefix and timed from the call,
 * while VideoPlayers and AudioSources with an assigned clip are found by periodic scene scans.
 * Runner.Update feeds the chosen text to one overlay panel, which is built on first use and hidden
 * when nothing applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace KasetAltyazi {
    [BepInPlugin("soltavio.kasetaltyazi", "Kaset Altyazi", "1.2.1")]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Assigned in Awake and read by Runner for all logging, so it is null until the plugin has
        /// woken.
        /// </summary>
        internal static ManualLogSource Log;

        void Awake() {
            Log = Logger;
            string dir = Path.GetDirectoryName(Info.Location);
            // Shared by both LoadAll calls and compared by file name without case, so a file in
            // the plugin folder shadows a same-named file in the subfolder.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tracks = Track.LoadAll(dir, seen);
            tracks.AddRange(Track.LoadAll(Path.Combine(dir, "altyazilar"), seen));
            var tapes = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
            var bySound = new Dictionary<string, List<Track>>(StringComparer.OrdinalIgnoreCase);
            int sounds = 0;
            foreach (var t in tracks) {
                // Tape tracks keep one entry per key, and a later one overwrites an earlier one.
                // Sound tracks may share a name and differ only by @length, so they are kept as
                // lists.
                if (!t.Sound) { tapes[t.Key] = t; continue; }
                List<Track> list;
                if (!bySound.TryGetValue(t.Key, out list)) bySound[t.Key] = list = new List<Track>();
                list.Add(t);
                sounds++;
            }
            Log.LogInfo("Loaded subtitles for " + tapes.Count + " tapes and " + sounds + " sounds from " + dir);
            var go = new GameObject("KasetAltyaziRunner");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            // AddComponent runs Runner.Awake at once, so the static instance is set before the
            // patches below can call into it.
            var runner = go.AddComponent<Runner>();
            runner.Tracks = tapes;
            runner.Sounds = bySound;
            // Read only once here, so changing the setting needs a restart.
            runner.Dumping = Config.Bind("Debug", "DumpSounds", false,
                "Log the name and length of every one-shot sound, subtitled or not.").Value;

            // The patch is installed only when there is something to subtitle or log. The prefix
            // returns void, so PlayOneShot itself still runs, and Harmony binds its __instance and
            // clip parameters by name.
            if (bySound.Count > 0 || runner.Dumping) {
                var harmony = new Harmony("soltavio.kasetaltyazi");
                var hook = new HarmonyMethod(typeof(Runner).GetMethod("OnPlayOneShot"));
                harmony.Patch(AccessTools.Method(typeof(AudioSource), "PlayOneShot",
                    new Type[] { typeof(AudioClip) }), prefix: hook);
                harmony.Patch(AccessTools.Method(typeof(AudioSource), "PlayOneShot",
                    new Type[] { typeof(AudioClip), typeof(float) }), prefix: hook);
            }
        }
    }

    public class Cue {
        public double Start;
        public double End;
        public string Text;
    }

    public class Track {
        public string Key;
        public bool Sound;
        public double Length = -1;
        public List<Cue> Cues = new List<Cue>();

        // An .alt is a list of cues (start|end|text) plus optional directives:
        //   @length=<seconds>  only match a clip of about this length
        //   @sound=<name>      for a sound: the clip name to look for
        public static List<Track> LoadAll(string dir, HashSet<string> seen) {
            var list = new List<Track>();
            if (!Directory.Exists(dir)) return list;
            foreach (var file in Directory.GetFiles(dir, "*.alt")) {
                // A file name already loaded from an earlier folder is skipped entirely.
                if (!seen.Add(Path.GetFileName(file))) continue;
                var t = new Track();
                string key = Path.GetFileNameWithoutExtension(file);
                // Directives apply to the whole file wherever they appear: a later @sound replaces
                // the key, and the last @length wins. A malformed number makes double.Parse throw,
                // which propagates out of LoadAll and Plugin.Awake.
                foreach (var raw in File.ReadAllLines(file)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("@length=")) {
                        t.Length = double.Parse(line.Substring(8), CultureInfo.InvariantCulture);
                        continue;
                    }
                    if (line.StartsWith("@sound=")) { t.Sound = true; key = line.Substring(7); continue; }
                    // Splitting into at most three parts lets the text itself contain '|'. Lines
                    // with fewer than two bars are ignored, and a literal backslash-n in the text
                    // becomes a line break.
                    var parts = line.Split(new char[] { '|' }, 3);
                    if (parts.Length < 3) continue;
                    t.Cues.Add(new Cue {
                        Start = double.Parse(parts[0], CultureInfo.InvariantCulture),
                        End = double.Parse(parts[1], CultureInfo.InvariantCulture),
                        Text = parts[2].Replace("\\n", "\n")
                    });
                }
                t.Key = key;
                list.Add(t);
            }
            return list;
        }

        public bool Matches(double length) {
            // The tolerance is strict. With Length 30, a clip of 31.2 s matches (diff 1.2), but a
            // 31.5 s clip does not.
            return Length < 0 || Math.Abs(length - Length) < 1.5;
        }

        public static Track Find(Dictionary<string, List<Track>> tracks, AudioClip clip) {
            List<Track> candidates;
            if (clip == null || tracks == null || !tracks.TryGetValue(clip.name, out candidates)) return null;
            Track best = null;
            double bestDiff = double.MaxValue;
            foreach (var t in candidates) {
                if (!t.Matches(clip.length)) continue;
                // A track without @length counts as a fixed diff of 1.4, so an explicit length
                // wins only when it is closer than that. For a 31.45 s clip, a 30 s track (diff
                // 1.45) loses to a length-less one (1.4), while a 30.5 s clip picks the 30 s track
                // (0.5).
                double diff = t.Length < 0 ? 1.4 : Math.Abs(clip.length - t.Length);
                if (diff < bestDiff) { best = t; bestDiff = diff; }
            }
            return best;
        }

        /// <summary>
        /// Each cue covers the half-open range [Start, End). All cues covering the time are joined
        /// with newlines in file order, and null means none covers it.
        /// </summary>
        public string TextAt(double time) {
            string shown = null;
            for (int j = 0; j < Cues.Count; j++)
                if (time >= Cues[j].Start && time < Cues[j].End)
                    shown = shown == null ? Cues[j].Text : shown + "\n" + Cues[j].Text;
            return shown;
        }
    }

    // A one-shot sound being played. It keeps the time it started at, so two
    // copies of one clip can overlap without sharing one position.
    public class OneShot {
        public AudioSource Source;
        public AudioClip Clip;
        public Track Track;
        public float Start;
        public float Pitch;
    }

    public class Runner : MonoBehaviour {
        /// <summary>
        /// Limits only videos; sounds use their own falloff in Audible.
        /// </summary>
        const float MaxDistance = 50f;

        public Dictionary<string, Track> Tracks;       // tape name -> cues
        public Dictionary<string, List<Track>> Sounds; // sound name -> cues
        /// <summary>
        /// Lets the static Harmony prefix reach the live component.
        /// </summary>
        static Runner instance;
        public bool Dumping;
        float nextScan;
        float nextSoundScan;
        readonly List<VideoPlayer> players = new List<VideoPlayer>();
        readonly List<AudioSource> voices = new List<AudioSource>();
        readonly List<OneShot> oneShots = new List<OneShot>();
        /// <summary>
        /// One set gates all once-per-name logging. Video entries use the bare clip name, and sound
        /// entries are prefixed with "Sound".
        /// </summary>
        readonly HashSet<string> logged = new HashSet<string>();
        GameObject panel;
        RectTransform panelRect;
        TextMeshProUGUI label;
        /// <summary>
        /// The text last passed to Show, compared so that the UI is only touched on change.
        /// </summary>
        string shown;

        void Awake() { instance = this; }

        public static void OnPlayOneShot(AudioSource __instance, AudioClip clip) {
            Runner runner = instance;
            if (runner == null || clip == null || __instance == null) return;
            Track track = Track.Find(runner.Sounds, clip);
            // With dumping on, every one-shot is logged once per clip name, even one without
            // subtitles.
            if (runner.Dumping) runner.LogPlay("Sound", clip.name, clip.length);
            if (track == null) return;
            float now = Time.realtimeSinceStartup;
            // Both overloads can be hit for one play, so a repeat of the same clip
            // on the same source within a moment is skipped.
            foreach (var already in runner.oneShots)
                if (already.Source == __instance && already.Clip == clip && now - already.Start < 0.2f) return;
            runner.oneShots.Add(new OneShot {
                Source = __instance, Clip = clip, Track = track,
                Start = now, Pitch = Mathf.Abs(__instance.pitch) < 0.01f ? 1f : Mathf.Abs(__instance.pitch)
            });
            runner.LogPlay("Sound", clip.name, clip.length);
        }

        void LogPlay(string kind, string name, double length) {
            if (logged.Add(kind + name))
                Plugin.Log.LogInfo(kind + " playing: '" + name + "' (" +
                    length.ToString("0.0", CultureInfo.InvariantCulture) + " s)");
        }

        void Update() {
            // Searching the scene once a second rather than every frame; the list is rebuilt each
            // time and keeps only videos whose clip has a tape track, while each playing video is
            // logged once.
            if (Time.unscaledTime >= nextScan && Tracks != null && Tracks.Count > 0) {
                nextScan = Time.unscaledTime + 1f;
                players.Clear();
                foreach (var vp in FindObjectsOfType<VideoPlayer>()) {
                    if (vp.clip == null) continue;
                    bool has = Tracks.ContainsKey(vp.clip.name);
                    if (has) players.Add(vp);
                    if (vp.isPlaying && logged.Add(vp.clip.name))
                        Plugin.Log.LogInfo("Video playing: '" + vp.clip.name + "' (" +
                            vp.clip.length.ToString("0.0", CultureInfo.InvariantCulture) + " s), subtitles: " + (has ? "yes" : "no"));
                }
            }
            // Rescans every half second for sources whose assigned clip has a sound track;
            // CurrentText then checks them every frame.
            if (Time.unscaledTime >= nextSoundScan && Sounds != null && Sounds.Count > 0) {
                nextSoundScan = Time.unscaledTime + 0.5f;
                voices.Clear();
                foreach (var src in FindObjectsOfType<AudioSource>())
                    if (src.clip != null && Sounds.ContainsKey(src.clip.name)) {
                        voices.Add(src);
                        if (src.isPlaying) LogPlay("Sound", src.clip.name, src.clip.length);
                    }
            }
            // Runs every frame; Show returns early when the text has not changed.
            Show(CurrentText());
        }

        /// <summary>
        /// Picks the closest source that has text now, checking videos, then sources, then
        /// one-shots. Only a strictly smaller distance replaces the choice, so a tie keeps the
        /// earlier one. Mostly 2D sounds report distance 0 and beat any positional source.
        /// </summary>
        string CurrentText() {
            Vector3 ear;
            if (!TryGetEye(out ear)) return null;
            string best = null;
            float bestDist = float.MaxValue;
            Track track;
            foreach (var vp in players) {
                if (vp == null || !vp.isPlaying || vp.clip == null) continue;
                if (!Tracks.TryGetValue(vp.clip.name, out track) || !track.Matches(vp.clip.length)) continue;
                // The screen's renderer centre is used when there is one, since the player object
                // may sit elsewhere.
                Vector3 at = vp.targetMaterialRenderer != null
                    ? vp.targetMaterialRenderer.bounds.center : vp.transform.position;
                float dist = Vector3.Distance(ear, at);
                // A nearer video with no cue at this moment does not block a farther one that has
                // text.
                if (dist > MaxDistance || dist >= bestDist) continue;
                string text = track.TextAt(vp.time);
                if (text != null) { best = text; bestDist = dist; }
            }
            foreach (var src in voices) {
                if (src == null || !src.isPlaying || src.clip == null) continue;
                // Find is repeated each frame so that the @length choice follows the source's
                // current clip.
                track = Track.Find(Sounds, src.clip);
                float dist;
                if (track == null || !Audible(src, ear, out dist) || dist >= bestDist) continue;
                string text = track.TextAt(src.time);
                if (text != null) { best = text; bestDist = dist; }
            }
            // One-shots: timed from when they were played.
            float now = Time.realtimeSinceStartup;
            // Walking backwards lets RemoveAt drop finished shots without skipping the next entry.
            for (int i = oneShots.Count - 1; i >= 0; i--) {
                var shot = oneShots[i];
                // Pitch makes the clip play faster or slower, so scale the time by it.
                double at = (now - shot.Start) * shot.Pitch;
                // A shot is removed once its source or clip is destroyed or its scaled time passes
                // the clip length.
                if (shot.Source == null || shot.Clip == null || at > shot.Clip.length) { oneShots.RemoveAt(i); continue; }
                float dist;
                if (!Audible(shot.Source, ear, out dist) || dist >= bestDist) continue;
                string text = shot.Track.TextAt(at);
                if (text != null) { best = text; bestDist = dist; }
            }
            return best;
        }

        // Sounds are gated by their volume and their own falloff distance;
        // mostly 2D sounds always count as audible.
        static bool Audible(AudioSource s, Vector3 ear, out float dist) {
            dist = 0f;
            // Muted or near-silent sources never show text.
            if (s.mute || s.volume <= 0.01f) return false;
            if (s.spatialBlend < 0.5f) return true;
            dist = Vector3.Distance(ear, s.transform.position);
            // The range never drops below 5: with maxDistance 2, a listener 4 units away still
            // counts as hearing it.
            return dist <= Mathf.Max(s.maxDistance, 5f);
        }

        /// <summary>
        /// The game's active camera is preferred over Camera.main. With neither, CurrentText
        /// returns null and the panel hides.
        /// </summary>
        static bool TryGetEye(out Vector3 eye) {
            eye = Vector3.zero;
            if (StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null) {
                eye = StartOfRound.Instance.activeCamera.transform.position;
                return true;
            }
            if (Camera.main != null) { eye = Camera.main.transform.position; return true; }
            return false;
        }

        void Show(string text) {
            // Null hides the panel but keeps it for reuse.
            if (text == shown) return;
            shown = text;
            if (text == null) {
                if (panel != null) panel.SetActive(false);
                return;
            }
            if (panel == null) Build();
            panel.SetActive(true);
            label.text = text;
            // Forcing the mesh update makes preferredHeight reflect the new text before the panel
            // is resized to fit it.
            label.ForceMeshUpdate();
            panelRect.sizeDelta = new Vector2(panelRect.sizeDelta.x, label.preferredHeight + 18f);
        }

        /// <summary>
        /// Sort order 400 draws above overlay canvases with a lower order, and the scaler sizes the
        /// panel in 1920x1080 reference units.
        /// </summary>
        void Build() {
            var canvasGo = new GameObject("KasetAltyaziCanvas");
            canvasGo.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 400;
            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            panel = new GameObject("Panel");
            panel.transform.SetParent(canvasGo.transform, false);
            var bg = panel.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.6f);
            bg.raycastTarget = false;
            panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0f);
            panelRect.anchorMax = new Vector2(0.5f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0f);
            // Anchored and pivoted at the bottom centre, 150 units up, so taller text grows the
            // panel upward.
            panelRect.anchoredPosition = new Vector2(0f, 150f);
            panelRect.sizeDelta = new Vector2(1300f, 80f);

            var textGo = new GameObject("Text");
            textGo.transform.SetParent(panel.transform, false);
            label = textGo.AddComponent<TextMeshProUGUI>();
            // The game's own HUD font, when it is available.
            if (HUDManager.Instance != null && HUDManager.Instance.chatText != null)
                label.font = HUDManager.Instance.chatText.font;
            label.fontSize = 30;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Insets the text 20 units at the sides and 8 at the top and bottom inside the panel.
            textRect.offsetMin = new Vector2(20f, 8f);
            textRect.offsetMax = new Vector2(-20f, -8f);
        }
    }
}
