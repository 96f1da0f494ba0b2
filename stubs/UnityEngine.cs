// Stand-in for UnityEngine (with .UI and .Video): the objects, components and frame loop that
// the plug-in and the host use, and no more. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public enum HideFlags { HideAndDontSave }
    public enum RenderMode { ScreenSpaceOverlay }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static float Distance(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Bounds { public Vector3 center; }

    public static class Mathf {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    // Both clocks are moved on by Engine.Step.
    public static class Time {
        public static float unscaledTime;
        public static float realtimeSinceStartup;
    }

    public class Object {
        public string name;
        public HideFlags hideFlags;

        // There are no scene loads here, so every object already survives them.
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, only the components of active objects are found.
        public static T[] FindObjectsOfType<T>() where T : Object {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        bool active = true;

        public GameObject(string name) {
            // Unity gives a new object a plain Transform, not a RectTransform.
            this.name = name;
            all.Add(this);
            // Every object here is laid out on a canvas, so its transform is a RectTransform.
            transform = AddComponent<RectTransform>();
        }

        public bool activeInHierarchy {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        // Creates the component and calls its Awake, as Unity does.
        public Component AddComponent(Type type) {
            // Only Awake runs here, while Unity also calls OnEnable, and Start before the
            // component's first Update.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Call("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Finds an active object by its path of names from the root, such as "Canvas/Panel".
        public static GameObject Find(string path) {
            Transform at = null;
            foreach (var part in path.Split('/')) {
                // Every part must match from the root here, so a bare name finds only a root
                // object, while Unity's Find searches the whole hierarchy for it.
                var go = all.Find(g => g.name == part && g.transform.parent == at && g.activeInHierarchy);
                if (go == null) return null;
                at = go.transform;
            }
            return at.gameObject;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal void Call(string method) {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal virtual void Advance(float seconds) { }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component {
        public Vector3 position;
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored and position is never recomputed, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) { this.parent = parent; }
    }

    public class RectTransform : Transform {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Camera : Component {
        /// <summary>
        /// A plain field here, null unless assigned, while Unity's Camera.main is a read-only
        /// property that finds the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main;
    }

    public class Renderer : Component {
        public Bounds bounds => new Bounds { center = transform.position };
    }

    public class Canvas : Component {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class AudioClip : Object {
        public float length;
    }

    public class AudioSource : Component {
        public AudioClip clip;
        public float pitch = 1f, volume = 1f, spatialBlend, maxDistance = 500f, time;
        public bool mute, isPlaying;

        public void Play() { time = 0f; isPlaying = true; }

        // Not inlined, so that a patch of either overload is always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        internal override void Advance(float seconds) {
            if (!isPlaying) return;
            time += seconds * pitch;
            if (clip == null || time >= clip.length) { isPlaying = false; time = 0f; }
        }
    }

    // The engine's frame loop, stepped by the host.
    public static class Engine {
        public static void Step(float seconds) {
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            foreach (var c in Object.FindObjectsOfType<Component>()) c.Advance(seconds);
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>()) b.Call("Update");
        }

        // Unloads everything, for a new scene.
        public static void Clear() { GameObject.all.Clear(); }
    }
}

namespace UnityEngine.UI {
    public class Image : Component {
        public Color color;
        public bool raycastTarget = true;
    }

    public class CanvasScaler : Component {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }
}

namespace UnityEngine.Video {
    public class VideoClip : Object {
        public double length;
    }

    public class VideoPlayer : Component {
        public VideoClip clip;
        public Renderer targetMaterialRenderer;
        public double time;
        public bool isPlaying;

        public void Play() { isPlaying = true; }

        internal override void Advance(float seconds) {
            if (!isPlaying) return;
            time += seconds;
            if (clip == null || time >= clip.length) { isPlaying = false; time = 0; }
        }
    }
}
