// Stand-in for the game and for BepInEx's chain loader: loads the plug-ins under
// <game folder>/BepInEx/plugins, builds a scene with the items asked for, runs frames and
// prints what the caption panel shows each time it changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

static class Program {
    const float Frame = 1f / 30f;

    static int Main(string[] args) {
        if (args.Length < 2) {
            Console.Error.WriteLine("usage: Host <game folder> <seconds> <video|sound|oneshot>:<clip name>:<clip length in s>[:<distance>[:<start s>]]...");
            return 2;
        }
        string bepinex = Path.Combine(Path.GetFullPath(args[0]), "BepInEx");
        Paths.ConfigPath = Path.Combine(bepinex, "config");
        // Plug-ins start in file order here, while the BepInEx chain loader first sorts them by
        // their dependencies.
        foreach (var dll in Directory.GetFiles(Path.Combine(bepinex, "plugins"), "*.dll", SearchOption.AllDirectories))
            foreach (var type in Assembly.LoadFrom(dll).GetTypes()) {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Location = dll };
                // Each plug-in gets its own object here, while the BepInEx chain loader adds every
                // plug-in to one shared manager object.
                new GameObject(meta.Name).AddComponent(type);
            }

        StartOfRound.Instance = new StartOfRound { activeCamera = new GameObject("Camera").AddComponent<Camera>() };
        var chat = new GameObject("ChatText").AddComponent<TextMeshProUGUI>();
        chat.font = new TMP_FontAsset { name = "HUD font" };
        HUDManager.Instance = new HUDManager { chatText = chat };
        var starts = new List<KeyValuePair<float, Action>>();
        foreach (var item in args.Skip(2)) {
            var p = item.Split(':');
            float length = Number(p[2]);
            bool placed = p.Length > 3 && p[3] != "";
            var go = new GameObject(item);
            // In front of the camera, which looks down z from the origin.
            go.transform.position = new Vector3(0f, 0f, placed ? Number(p[3]) : 0f);
            Action play;
            if (p[0] == "video") {
                var vp = go.AddComponent<VideoPlayer>();
                vp.clip = new VideoClip { name = p[1], length = length };
                play = vp.Play;
            } else {
                var src = go.AddComponent<AudioSource>();
                var clip = new AudioClip { name = p[1], length = length };
                if (placed) src.spatialBlend = 1f;
                if (p[0] == "oneshot") play = () => src.PlayOneShot(clip);
                else { src.clip = clip; play = src.Play; }
            }
            starts.Add(new KeyValuePair<float, Action>(p.Length > 4 ? Number(p[4]) : 0f, play));
        }

        string last = null;
        for (float seconds = Number(args[1]); Time.unscaledTime < seconds;) {
            foreach (var s in starts.Where(s => s.Key <= Time.unscaledTime).ToList()) { s.Value(); starts.Remove(s); }
            Engine.Step(Frame);
            var panel = GameObject.Find("KasetAltyaziCanvas/Panel");
            string now = "hidden";
            if (panel != null) {
                var label = GameObject.Find("KasetAltyaziCanvas/Panel/Text").GetComponent<TextMeshProUGUI>();
                now = "\"" + label.text.Replace("\n", "\\n") + "\" (height " +
                    panel.GetComponent<RectTransform>().sizeDelta.y.ToString("0.#", CultureInfo.InvariantCulture) +
                    ", font: " + (label.font != null ? label.font.name : "default") + ")";
            }
            if (now != last) Console.WriteLine(Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture) + " s: caption " + now);
            last = now;
        }
        return 0;
    }

    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
}
