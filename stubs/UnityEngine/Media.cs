// Engine stand-in for Unity's audio, rendering and canvas types: no sound or pixels, they only record what they are given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        // Seconds; a blank placeholder clip has none unless the host's part sets it.
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        float playedAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, which reports the real playback state, this only checks whether less than
        /// clip.length seconds of Time.unscaledTime have passed since the last Play, so a clip of
        /// zero length never reads as playing.
        /// </summary>
        public bool isPlaying { get { return clip != null && Time.unscaledTime - playedAt < clip.length; } }
        public void Play() { playedAt = Time.unscaledTime; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Material source) { name = source.name; foreach (var kv in source.colors) colors[kv.Key] = kv.Value; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : Color.white; }
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get { return (Material[])shared.Clone(); } set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = false; } }
        // As in Unity, reading material or materials gives this renderer its own copies.
        public Material[] materials
        {
            get
            {
                if (!instanced) { shared = Array.ConvertAll(shared, m => m != null ? new Material(m) : new Material()); instanced = true; }
                return (Material[])shared.Clone();
            }
            set { sharedMaterials = value; }
        }
        public Material material
        {
            get { if (shared.Length == 0) shared = new Material[1]; return materials[0]; }
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = false; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public enum TextureFormat { RGB24 = 3 }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        // Nothing is rendered: the screen reads back as black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < source.height && destY + y < height; y++)
                for (int x = 0; x < source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = Color.black;
        }
        public void Apply() { }
        /// <summary>
        /// The miplevel argument is ignored, and mipChain was never kept, so every level gives the
        /// same full-size pixel copy.
        /// </summary>
        public Color[] GetPixels(int miplevel) { return (Color[])pixels.Clone(); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture { }

    public class Light : Behaviour { }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// This does nothing here, whereas Unity rebuilds the layout of its canvases on this call.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class Font : Object
    {
        public bool dynamic { get; set; } = true;
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public enum FontStyle { Normal }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleRight }

    public class GUIStyle { }
    public class GUISkin : ScriptableObject { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }

    public static class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;
    }
}
