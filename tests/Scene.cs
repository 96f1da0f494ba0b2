using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using KasetAltyazi;
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

// The tests share the plug-in's and the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A new scene for each test, with a camera at the origin, started as the host starts the plug-in:
// on a temporary folder of .alt files, with what it logs kept.
public abstract class Scene : IDisposable {
    protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter log = new StringWriter();

    protected Scene() {
        Engine.Clear();
        new Harmony("soltavio.kasetaltyazi").UnpatchAll("soltavio.kasetaltyazi");
        Console.SetOut(log);
        Paths.ConfigPath = Dir;
        StartOfRound.Instance = new StartOfRound { activeCamera = new GameObject("Camera").AddComponent<Camera>() };
        HUDManager.Instance = null;
    }

    public void Dispose() { Directory.Delete(Dir, true); }

    protected void Write(string file, params string[] lines) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, file)));
        File.WriteAllLines(Path.Combine(Dir, file), lines);
    }

    protected void StartPlugin() {
        Chainloader.PluginInfos["soltavio.kasetaltyazi"] = new PluginInfo { Location = Path.Combine(Dir, "KasetAltyazi.dll") };
        new GameObject("Kaset Altyazi").AddComponent<Plugin>();
    }

    // Frames of 1/32 s, so that the clocks add up exactly.
    protected void Run(float seconds) {
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) Engine.Step(1f / 32f);
    }

    protected string Log { get { return log.ToString(); } }

    protected TextMeshProUGUI Label {
        get { var go = GameObject.Find("KasetAltyaziCanvas/Panel/Text"); return go != null ? go.GetComponent<TextMeshProUGUI>() : null; }
    }

    protected string Caption { get { return Label != null ? Label.text : null; } }

    // In front of the camera, which stands at the origin.
    protected static GameObject At(string name, float distance) {
        var go = new GameObject(name);
        go.transform.position = new Vector3(0f, 0f, distance);
        return go;
    }

    protected static void Video(string name, double length, float distance) {
        var vp = At(name, distance).AddComponent<VideoPlayer>();
        vp.clip = new VideoClip { name = name, length = length };
        vp.Play();
    }

    // A 3D sound, not yet playing.
    protected static AudioSource Sound(string name, float length, float distance) {
        var src = At(name, distance).AddComponent<AudioSource>();
        src.clip = new AudioClip { name = name, length = length };
        src.spatialBlend = 1f;
        return src;
    }
}
