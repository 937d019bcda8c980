// Stand-in for the game engine's UI: rect transforms laid out on an overlay canvas, graphics,
// buttons, sliders, the event system with its UI raycast, and TextMeshPro labels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100), anchoredPosition;
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { Vector2 offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += new Vector2(offset.x * (1 - pivot.x), offset.y * (1 - pivot.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set { Vector2 offset = value - offsetMax; sizeDelta += offset; anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y); }
        }
        /// <summary>The rectangle in its own units, around the pivot.</summary>
        public Rect rect { get { Rect screen = ScreenRect(out float scale); return new Rect(-pivot.x * screen.width / scale, -pivot.y * screen.height / scale, screen.width / scale, screen.height / scale); } }
        /// <summary>A point of the rect (in its own units) on the screen, in pixels.</summary>
        public new Vector3 TransformPoint(Vector3 point)
        {
            Rect screen = ScreenRect(out float scale);
            return new Vector3(screen.x + pivot.x * screen.width + point.x * scale, screen.y + pivot.y * screen.height + point.y * scale, 0f);
        }
        /// <summary>Where the rect lies on the screen, in pixels from the bottom left.</summary>
        public Rect ScreenRect(out float scale)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas && !(parent is RectTransform)) { scale = canvas.ScaleFactor; return new Rect(0, 0, Screen.width, Screen.height); }
            if (!(parent is RectTransform owner)) { scale = 1f; return new Rect(anchoredPosition.x, anchoredPosition.y, sizeDelta.x, sizeDelta.y); }
            Rect area = owner.ScreenRect(out scale);
            Vector2 low = new(area.x + anchorMin.x * area.width, area.y + anchorMin.y * area.height), high = new(area.x + anchorMax.x * area.width, area.y + anchorMax.y * area.height);
            Vector2 size = new(high.x - low.x + sizeDelta.x * scale, high.y - low.y + sizeDelta.y * scale);
            Vector2 at = new(low.x + (high.x - low.x) * pivot.x + anchoredPosition.x * scale, low.y + (high.y - low.y) * pivot.y + anchoredPosition.y * scale);
            return new Rect(at.x - pivot.x * size.x, at.y - pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>
    /// The camera argument is ignored in this stub, unlike Unity, which projects the point through
    /// a camera that is passed in; the two agree only when no camera is given.
    /// </summary>
    public static class RectTransformUtility
    {
        /// <summary>Without a camera (an overlay canvas) a UI point already is a screen point.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// In this stub's layout, renderMode and worldCamera are not read, and every root canvas
        /// covers the whole screen, as a screen-space overlay canvas does in Unity.
        /// </summary>
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        internal float ScaleFactor
        {
            get
            {
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                if (!scaler || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
                double w = Math.Log2(Screen.width / scaler.referenceResolution.x), h = Math.Log2(Screen.height / scaler.referenceResolution.y);
                return (float)Math.Pow(2, w + (h - w) * scaler.matchWidthOrHeight);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }
    public class GraphicRaycaster : Behaviour { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
    public class Image : Graphic { public Sprite sprite; }

    public struct Navigation { public enum Mode { None } public Mode mode; }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new();
            public void AddListener(Action listener) => _listeners.Add(listener);
            public void Invoke() { foreach (Action listener in _listeners.ToList()) listener(); }
        }
        /// <summary>
        /// Nothing in this stub invokes onClick when a pointer clicks the button, unlike Unity's
        /// Button, which invokes it on a click while the button is interactable; here only a direct
        /// Invoke calls the listeners.
        /// </summary>
        public ButtonClickedEvent onClick { get; } = new();
    }

    public class Slider : Selectable
    {
        public class SliderEvent
        {
            private readonly List<Action<float>> _listeners = new();
            public void AddListener(Action<float> listener) => _listeners.Add(listener);
            public void Invoke(float value) { foreach (Action<float> listener in _listeners.ToList()) listener(value); }
        }
        private float _value;
        public float minValue, maxValue = 1f;
        public RectTransform handleRect;
        public SliderEvent onValueChanged { get; } = new();
        public float value { get => _value; set { float clamped = Mathf.Clamp(value, minValue, maxValue); if (clamped == _value) return; _value = clamped; onValueChanged.Invoke(clamped); } }
        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp(input, minValue, maxValue);
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class PointerEventData : BaseEventData { public Vector2 position; public PointerEventData(EventSystem eventSystem) : base(eventSystem) { } }
    public struct RaycastResult { public GameObject gameObject; }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        private void OnEnable() { current = this; }
        private void OnDisable() { if (current == this) current = null; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>Every raycast-target graphic under the point on an active canvas, top-most first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.enabled && c.GetComponent<GraphicRaycaster>()).OrderByDescending(c => c.sortingOrder))
            {
                var graphics = canvas.GetComponentsInChildren<Graphic>().Where(g => g.enabled && g.raycastTarget && g.transform is RectTransform r && r.ScreenRect(out _).Contains(eventData.position)).ToList();
                graphics.Reverse();
                foreach (Graphic graphic in graphics) raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject });
            }
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, MidlineLeft }
    public class TMP_FontAsset : UnityEngine.Object { }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Default" }; }
    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
