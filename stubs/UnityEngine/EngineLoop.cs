// Stand-in for the game engine's player loop: runs frames (Start, Update, LateUpdate, the camera
// renders, OnGUI, then end-of-frame destruction) and keeps Time, Application and Debug.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    /// <summary>
    /// Drives the frames. Only the start (the example) and the tests call it; the plugin never
    /// does.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<Object> Objects = new();
        private static readonly List<Object> PendingDestroy = new();
        /// <summary>Renderers drawn by each camera in the last frame.</summary>
        public static readonly Dictionary<Camera, List<Renderer>> Drawn = new();
        /// <summary>Labels of the on-screen GUI buttons drawn in the last frame.</summary>
        public static readonly List<string> GuiButtons = new();
        public static readonly List<string> SoundsStarted = new();
        internal static string PendingGuiClick;

        internal static void Register(Object value) => Objects.Add(value);
        internal static void QueueDestroy(Object value) { if (!PendingDestroy.Contains(value)) PendingDestroy.Add(value); }

        /// <summary>The on-screen GUI button whose label starts with this text reports a click in the next OnGUI.</summary>
        public static void ClickGui(string label) => PendingGuiClick = label;

        public static void Frame()
        {
            Input.BeginFrame();
            Time.Advance(FrameTime);
            List<MonoBehaviour> behaviours = Live();
            foreach (MonoBehaviour b in behaviours) if (Runs(b) && !b.Started) { b.Started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in behaviours) if (Runs(b) && b.Started) b.Call("Update");
            foreach (MonoBehaviour b in Live()) if (Runs(b) && b.Started) b.Call("LateUpdate");
            Render();
            GuiButtons.Clear();
            foreach (MonoBehaviour b in Live()) if (Runs(b) && b.Started) b.Call("OnGUI");
            PendingGuiClick = null;
            // Destruction queued during the frame happens only here, after rendering and OnGUI,
            // whereas Unity destroys objects once the update loop ends and before rendering.
            FlushDestroyed();
            Input.EndFrame();
        }

        public static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray(); PendingDestroy.Clear();
                foreach (Object value in batch)
                {
                    if (value is Component component && !(value is Transform))
                    {
                        if (component.Destroyed) continue;
                        if (component is Behaviour { enabled: true } b && component.gameObject.activeInHierarchy) b.Call("OnDisable");
                        if (component.Awake) component.Call("OnDestroy");
                        component.Destroyed = true;
                        component.gameObject.Components.Remove(component);
                    }
                    else if (value is Transform t) t.gameObject.DestroyNow();
                    else value.DestroyNow();
                }
            }
            Objects.RemoveAll(o => o.Destroyed);
        }

        /// <summary>Destroys every object and forgets all state, so a test can start a new world.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToList()) Object.Destroy(go);
            FlushDestroyed();
            Objects.Clear(); Drawn.Clear(); GuiButtons.Clear(); SoundsStarted.Clear(); PendingGuiClick = null;
            Camera.ResetCallbacks();
            Input.Reset(); Time.Reset();
        }

        private static List<MonoBehaviour> Live()
            => Objects.OfType<GameObject>().Where(go => go && go.activeInHierarchy).SelectMany(go => go.Components.ToList()).OfType<MonoBehaviour>().ToList();
        private static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        private static void Render()
        {
            Drawn.Clear();
            var renderers = Objects.OfType<GameObject>().Where(go => go && go.activeInHierarchy).SelectMany(go => go.Components).OfType<Renderer>().ToList();
            foreach (Camera camera in Objects.OfType<GameObject>().Where(go => go && go.activeInHierarchy).SelectMany(go => go.Components).OfType<Camera>().Where(c => c && c.enabled).OrderBy(c => c.depth).ToList())
            {
                Camera.onPreCull?.Invoke(camera);
                // Every enabled renderer counts as drawn by every camera, with no frustum or
                // culling-mask test such as Unity applies.
                Drawn[camera] = renderers.Where(r => r && r.enabled && !r.forceRenderingOff).ToList();
                Camera.onPostRender?.Invoke(camera);
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// No time scale exists here, so unscaled time always equals time, while in Unity they
        /// differ when Time.timeScale isn't 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; } = EngineLoop.FrameTime;
        public static float unscaledDeltaTime => deltaTime;
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; }
        internal static void Reset() { frameCount = 0; time = 0f; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isBatchMode => false;
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// A fixed string here, where Unity gives the version set in the player build.
        /// </summary>
        public static string version => "0.221.4";
        public static string unityVersion => "6000.0.stand-in";
        internal static void Log(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogException(Exception error) => Application.Log(error.ToString(), LogType.Exception);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size here, unlike Unity, which reports the current screen or window resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
