// Stand-in for the game engine's rendering: cameras, renderers with material slots and property
// blocks, materials, shaders, textures, sprites, particle systems and the immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum RenderMode { ScreenSpaceOverlay }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPostRender;
        public float fieldOfView = 60f, nearClipPlane = .3f, depth;
        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        internal static void ResetCallbacks() { onPreCull = null; onPostRender = null; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> Known = new();
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; } }
        /// <summary>
        /// Any name gives a shader in this stub, made on the first request and shared after that,
        /// unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { lock (Known) { if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name }; return shader; } }
    }

    public class Texture : Object { public virtual int width { get; protected set; } public virtual int height { get; protected set; } }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        /// <summary>
        /// The format and mipChain arguments are ignored here, and the texture is only a width, a
        /// height and an array of colours, unlike Unity, which creates the texture in the requested
        /// format, with a mipmap chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; Pixels = new Color[width * height]; }
        internal Color[] Pixels;
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", Pixels = Enumerable.Repeat(Color.white, 16).ToArray() };
        internal void Resize(int w, int h, Color[] pixels) { width = w; height = h; Pixels = pixels; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an 8-bit RGB or RGBA PNG (no interlace) into the texture.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only 8-bit RGB or RGBA PNG data without interlace loads in this stub, and
            // markNonReadable is ignored; JPG data and the other kinds of PNG, which Unity loads,
            // return false here.
            try
            {
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                if (data == null || data.Length < 8 || !data.Take(8).SequenceEqual(signature)) return false;
                int position = 8, width = 0, height = 0, channels = 0;
                var compressed = new MemoryStream();
                while (position + 8 <= data.Length)
                {
                    int length = BigEndian(data, position); string type = System.Text.Encoding.ASCII.GetString(data, position + 4, 4);
                    if (length < 0 || position + 12 + length > data.Length) return false;
                    if (type == "IHDR")
                    {
                        width = BigEndian(data, position + 8); height = BigEndian(data, position + 12);
                        int depth = data[position + 16], colour = data[position + 17];
                        if (depth != 8 || data[position + 20] != 0) return false;
                        channels = colour == 6 ? 4 : colour == 2 ? 3 : 0;
                        if (channels == 0) return false;
                    }
                    else if (type == "IDAT") compressed.Write(data, position + 8, length);
                    else if (type == "IEND") break;
                    position += 12 + length;
                }
                if (width <= 0 || height <= 0) return false;
                compressed.Position = 0;
                using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
                var raw = new MemoryStream(); inflate.CopyTo(raw);
                byte[] bytes = raw.ToArray(); int stride = width * channels;
                if (bytes.Length != height * (stride + 1)) return false;
                var pixels = new Color[width * height]; var previous = new byte[stride]; var line = new byte[stride];
                for (int y = 0; y < height; y++)
                {
                    int filter = bytes[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = bytes[y * (stride + 1) + 1 + i], a = i >= channels ? line[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                        line[i] = (byte)(filter switch { 0 => x, 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + Paeth(a, b, c), _ => throw new InvalidDataException() });
                    }
                    for (int px = 0; px < width; px++)
                        pixels[(height - 1 - y) * width + px] = new Color(line[px * channels] / 255f, line[px * channels + 1] / 255f, line[px * channels + 2] / 255f, channels == 4 ? line[px * channels + 3] / 255f : 1f);
                    (previous, line) = (line, previous);
                }
                texture.Resize(width, height, pixels);
                return true;
            }
            catch (InvalidDataException) { return false; }
        }
        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        private static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored in this stub, unlike Unity,
        /// which uses them to set the sprite's area of the texture, its origin and its size.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, name = texture ? texture.name : "" };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; foreach (var pair in source._properties) _properties[pair.Key] = pair.Value; }
        /// <summary>
        /// Only properties that were set on this material, or copied from another, count in this
        /// stub, unlike Unity, where HasProperty answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(Shader.PropertyToID(property));
        public Color GetColor(int property) => _properties.TryGetValue(property, out object value) && value is Color c ? c : default;
        public Color GetColor(string property) => GetColor(Shader.PropertyToID(property));
        public void SetColor(string property, Color color) => _properties[Shader.PropertyToID(property)] = color;
        public void SetTexture(string property, Texture texture) => _properties[Shader.PropertyToID(property)] = texture;
        public Color color => GetColor("_Color");
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colours can be held in this stub's block.
        /// </summary>
        internal readonly Dictionary<int, Color> Colors = new();
        public bool isEmpty => Colors.Count == 0;
        public void SetColor(int property, Color color) => Colors[property] = color;
        public void Clear() => Colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { Colors.Clear(); if (other != null) foreach (var pair in other.Colors) Colors[pair.Key] = pair.Value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        [SerializeField] private bool m_Enabled = true;
        private readonly MaterialPropertyBlock _block = new();
        private readonly Dictionary<int, MaterialPropertyBlock> _slotBlocks = new();
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(_block);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => block.CopyFrom(_slotBlocks.TryGetValue(materialIndex, out var slot) ? slot : null);
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null || block.isEmpty) { _slotBlocks.Remove(materialIndex); return; }
            if (!_slotBlocks.TryGetValue(materialIndex, out var slot)) _slotBlocks[materialIndex] = slot = new MaterialPropertyBlock();
            slot.CopyFrom(block);
        }
        /// <summary>
        /// The colour a slot is drawn with. A slot's own property block replaces the renderer's
        /// block for that slot; a value neither block holds comes from the material.
        /// </summary>
        public Color DrawnColor(int materialIndex, string property = "_Color")
        {
            int id = Shader.PropertyToID(property);
            MaterialPropertyBlock block = _slotBlocks.TryGetValue(materialIndex, out var slot) ? slot : _block;
            if (block.Colors.TryGetValue(id, out Color c)) return c;
            Material material = materialIndex < m_Materials.Length ? m_Materials[materialIndex] : null;
            return material ? material.GetColor(id) : default;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class ParticleSystem : Component { }

    public class GUIStyleState { public Color textColor = Color.white; }
    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }
    public class GUISkin { public GUIStyle button = new() { fontSize = 12, alignment = TextAnchor.MiddleCenter }; }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Draws a button this frame; true when the player clicked it.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            // Position and style are ignored here: the label is recorded, and a click counts when
            // the pending click text begins the label, unlike Unity, which tests the mouse against
            // the button's rectangle.
            EngineLoop.GuiButtons.Add(text);
            if (EngineLoop.PendingGuiClick == null || !text.StartsWith(EngineLoop.PendingGuiClick, StringComparison.Ordinal)) return false;
            EngineLoop.PendingGuiClick = null;
            return true;
        }
    }
}
