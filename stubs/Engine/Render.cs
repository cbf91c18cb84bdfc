// Stand-in for Unity's rendering-side components (renderers, particles, canvases, cameras), IMGUI and asset bundles; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingLayerID, sortingOrder;
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public Material material = new Material();
        /// <summary>
        /// material and sharedMaterial are one object here, so a change through either shows in
        /// both; in Unity, reading material makes a per-renderer copy of the shared material.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        /// <summary>
        /// Here this is true whenever the renderer is enabled and its object is active in the
        /// hierarchy; Unity's isVisible also needs some camera to see the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class Material
    {
        public Color color = Color.white;
    }

    public class Sprite : Object { }
    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        /// <summary>
        /// Coordinates index the flat array directly, so an x past the width lands on another row
        /// and anything past the end throws; Unity clamps or repeats out-of-range coordinates by
        /// the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class SpriteMask : Renderer
    {
        public int frontSortingLayerID, backSortingLayerID;
        public Sprite sprite;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        private Color startMin = Color.white, startMax = Color.white;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() { }

        /// <summary>A view onto its system: its setters write through, as Unity's modules do.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor
            {
                get => new MinMaxGradient(system.startMin, system.startMax);
                set { system.startMin = value.colorMin; system.startMax = value.colorMax; }
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }
            public MinMaxGradient(Color color) { colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public static class SortingLayer
    {
        private static readonly List<string> names = new List<string> { "Default", "Background", "Player1", "Player2", "Player3", "Player4", "Front", "MostFront", "UI" };
        public static int NameToID(string name) { int i = names.IndexOf(name); return i <= 0 ? 0 : 1000 + i; }
        public static string IDToName(int id) => id == 0 ? "Default" : id > 1000 && id - 1000 < names.Count ? names[id - 1000] : "<unknown layer>";
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingLayerID, sortingOrder;
        public Camera worldCamera;
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
    }

    /// <summary>An orthographic camera looking down -z; the screen is Screen.width x Screen.height pixels.</summary>
    public class Camera : Behaviour
    {
        public float orthographicSize = 20f;
        public bool orthographic = true;
        /// <summary>
        /// Takes the first Camera that FindObjectsOfType returns, whatever its tag; Unity's
        /// Camera.main needs the MainCamera tag.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
        private float Scale => orthographicSize / (Screen.height / 2f);
        /// <summary>
        /// Always maps orthographically, whatever orthographic holds. Scale is world units per
        /// pixel: size 20 on a 1080-pixel screen gives 20/540 ≈ 0.037, and the screen centre maps
        /// to the camera position.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x - Screen.width / 2f) * Scale, c.y + (p.y - Screen.height / 2f) * Scale, c.z + p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3((p.x - c.x) / Scale + Screen.width / 2f, (p.y - c.y) / Scale + Screen.height / 2f, p.z - c.z);
        }
    }

    public enum EventType { MouseDown, MouseUp, KeyDown = 4, Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize = 12;
        public bool richText, wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        /// <summary>A fixed-pitch estimate: 0.6 em per character, 1.2 em per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = lines.Max(l => System.Text.RegularExpressions.Regex.Replace(l, richText ? "<[^>]*>" : "$^", "").Length);
            return new Vector2(longest * fontSize * 0.6f + padding.horizontal, lines.Length * fontSize * 1.2f + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly List<string> frame = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The labels of the last frame that drew any, for the host to show.</summary>
        public static string[] LastDrawn { get; private set; } = new string[0];
        internal static void BeginFrame() => frame.Clear();
        /// <summary>
        /// Position and style are ignored. The text is only added to this frame's list and
        /// republished as LastDrawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);
        public static void Label(Rect position, string text)
        {
            frame.Add(text);
            LastDrawn = frame.ToArray();
        }
        public static void Box(Rect position, string text) => Label(position, text);
    }

    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }

    public struct BuildCompression
    {
        internal bool lz4;
        public static BuildCompression LZ4Runtime => new BuildCompression { lz4 = true };
        public static BuildCompression Uncompressed => new BuildCompression();
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; private set; }
        public string humanReadableResult { get; private set; }
        internal void Finish(bool ok, string result)
        {
            success = ok;
            humanReadableResult = result;
            Complete();
        }
    }

    /// <summary>A bundle is its bytes; a recompressed file is "LZ4R" followed by the deflated bytes.</summary>
    public class AssetBundle : Object
    {
        private static readonly byte[] Magic = { (byte)'L', (byte)'Z', (byte)'4', (byte)'R' };
        public byte[] bytes;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return new AssetBundle { bytes = Unpack(ms.ToArray()) };
        }

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path), bytes = Unpack(File.ReadAllBytes(path)) } : null;

        private static byte[] Unpack(byte[] data)
        {
            if (data.Length < 4 || !data.Take(4).SequenceEqual(Magic))
                return data;
            using var z = new DeflateStream(new MemoryStream(data, 4, data.Length - 4), CompressionMode.Decompress);
            var ms = new MemoryStream();
            z.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Runs synchronously and has finished before it returns. method, expectedCRC and priority
        /// are ignored, so the output is always the LZ4R header plus deflated bytes.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC, ThreadPriority priority)
        {
            var op = new AssetBundleRecompressOperation();
            try
            {
                byte[] raw = Unpack(File.ReadAllBytes(inputPath));
                using (var f = File.Create(outputPath))
                {
                    f.Write(Magic, 0, 4);
                    using var z = new DeflateStream(f, CompressionLevel.Fastest);
                    z.Write(raw, 0, raw.Length);
                }
                op.Finish(true, "OK");
            }
            catch (IOException e)
            {
                op.Finish(false, e.Message);
            }
            return op;
        }

        /// <summary>
        /// unloadAllLoadedObjects is ignored; only the bundle itself is passed to DestroyImmediate.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
