// Stand-in for Unity's rendering, particle, light, sound, texture and UI types. They only hold
// their values: nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps shader property lists, material values, renderer material arrays, gradients and
    /// particle-module settings in plain fields, so tests can read back what the code under test
    /// set. Shaders are found by name among all loaded objects, and a texture's size is read from a
    /// PNG header.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private readonly List<(string name, ShaderPropertyType type)> _properties = new List<(string, ShaderPropertyType)>();

        /// <summary>Host side: a shader with its property list, found by name afterwards.</summary>
        public static Shader Create(string name, params (string, ShaderPropertyType)[] properties)
        {
            var s = new Shader { name = name };
            s._properties.AddRange(properties);
            return s;
        }

        public static Shader Find(string name)
        {
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s.name == name) return s;
            }
            return null;
        }

        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int i) => _properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => _properties[i].type;
        internal bool Has(string property) => _properties.Exists(p => p.name == property);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> v in source._values) _values[v.Key] = v.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => _values["_MainTex"] = value;
        }

        public bool HasProperty(string property) => shader != null && shader.Has(property);
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetColor(string property, Color value) => _values[property] = value;
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetInt(string property, int value) => _values[property] = (float)value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the pixels are not kept.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data is accepted. Unity's LoadImage also loads JPG, but JPG data here
            // returns false and leaves the texture's size unchanged.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            using var reader = new BinaryReader(new MemoryStream(data, 16, 8));
            tex.Resize(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(reader.ReadBytes(4)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(reader.ReadBytes(4)));
            return true;
        }
    }

    public sealed class Font : Object { }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and the sprite only takes the texture's name, unlike
        /// Unity, which builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material material
        {
            // Returns and replaces the shared material itself. Unity's material getter first gives
            // the renderer its own copy, but here a change made through material also reaches
            // every other renderer that holds the same material.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys => (GradientColorKey[])_colors.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])_alphas.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])colorKeys.Clone();
            _alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed class ParticleSystem : Component
    {
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal bool m_colorEnabled;
        internal MinMaxGradient m_color = new MinMaxGradient(Color.white);
        internal bool m_trailsEnabled;
        internal MinMaxGradient m_trailColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }

        // The modules write through to their particle system, as the engine's do.
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public MinMaxGradient startColor { get => _ps.m_startColor; set => _ps.m_startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps.m_scalingMode; set => _ps.m_scalingMode = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.m_colorEnabled; set => _ps.m_colorEnabled = value; }
            public MinMaxGradient color { get => _ps.m_color; set => _ps.m_color = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.m_trailsEnabled; set => _ps.m_trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => _ps.m_trailColor; set => _ps.m_trailColor = value; }
        }
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public sealed class Text : Behaviour
    {
        public string text { get; set; } = "";
    }

    public sealed class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();
            public void AddListener(Action call) => _listeners.Add(call);
            public void Invoke() => _listeners.ForEach(l => l());
        }
    }
}
