// Stand-in for UnityEngine's drawing types (colours, textures, sprites, meshes, materials,
// shaders, renderers, lights, particles) and for UnityEngine.UI and UnityEngine.Rendering.
// Nothing is drawn: each type keeps what it is given, so the game can read it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color red => new(1, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = MathF.Max(c.r, MathF.Max(c.g, c.b)), min = MathF.Min(c.r, MathF.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max > 0f ? d / max : 0f;
            if (d <= 0f) h = 0f;
            else if (max == c.r) h = ((c.g - c.b) / d + 6f) % 6f / 6f;
            else if (max == c.g) h = ((c.b - c.r) / d + 2f) / 6f;
            else h = ((c.r - c.g) / d + 4f) / 6f;
        }

        public static Color HSVToRGB(float h, float s, float v) => HSVToRGB(h, s, v, true);

        public static Color HSVToRGB(float h, float s, float v, bool hdr)
        {
            float f(float n)
            {
                float k = (n + h * 6f) % 6f;
                return v - v * s * MathF.Max(0f, MathF.Min(k, MathF.Min(4f - k, 1f)));
            }
            var c = new Color(f(5f), f(3f), f(1f));
            return hdr ? c : new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b));
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int largura, int altura, TextureFormat formato, bool mipmaps)
        {
            width = largura;
            height = altura;
            pixels = new Color[largura * altura];
        }

        public void SetPixels(Color[] cores)
        {
            if (cores.Length != pixels.Length) throw new ArgumentException("tamanho errado");
            pixels = (Color[])cores.Clone();
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Unlike Unity, the stub keeps only the texture and discards the rect, pivot and pixels
        /// per unit.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivo, float pixelsPorUnidade) => new() { texture = tex };
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Bounds bounds;
        private int[][] triangulos = { Array.Empty<int>() };

        public int subMeshCount
        {
            get => triangulos.Length;
            // The new slots stay null, so GetTriangles on a submesh that was never set throws
            // here.
            set => Array.Resize(ref triangulos, value);
        }

        /// <summary>
        /// Unity recalculates bounds here by default. The stub leaves bounds untouched until
        /// RecalculateBounds is called.
        /// </summary>
        public void SetTriangles(int[] tris, int submalha) => triangulos[submalha] = (int[])tris.Clone();
        public int[] GetTriangles(int submalha) => (int[])triangulos[submalha].Clone();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds { center = (min + max) * 0.5f, extents = (max - min) * 0.5f };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Shader : Object
    {
        internal string[] propriedades;
        private static readonly Dictionary<string, Shader> todos = new();

        internal Shader(string nome, params string[] props)
        {
            name = nome;
            propriedades = props;
            todos[nome] = this;
        }

        static Shader()
        {
            // Find knows only these four names. Any other shader gives null, even one Unity would
            // find.
            new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_Metallic", "_Glossiness", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite");
            new Shader("Legacy Shaders/Transparent/Diffuse", "_Color", "_MainTex");
            new Shader("Sprites/Default", "_Color", "_MainTex");
            new Shader("UI/Default", "_Color", "_MainTex");
        }

        public static Shader Find(string nome) => todos.TryGetValue(nome, out var s) ? s : null;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        private readonly Dictionary<string, object> valores = new();
        private readonly HashSet<string> palavras = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material original)
        {
            name = original.name;
            shader = original.shader;
            renderQueue = original.renderQueue;
            valores = new Dictionary<string, object>(original.valores);
            palavras = new HashSet<string>(original.palavras);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string nome) => shader != null && shader.propriedades.Contains(nome);
        public void SetColor(string nome, Color c) => valores[nome] = c;
        public Color GetColor(string nome) => valores.TryGetValue(nome, out var v) ? (Color)v : Color.white;
        public void SetFloat(string nome, float v) => valores[nome] = v;
        public void SetInt(string nome, int v) => valores[nome] = (float)v;
        public void SetTexture(string nome, Texture t) => valores[nome] = t;
        public void EnableKeyword(string k) => palavras.Add(k);
        public void DisableKeyword(string k) => palavras.Remove(k);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// This is a public field, so writing into the array changes the renderer directly. Unity's
        /// property returns a copy.
        /// </summary>
        public Material[] sharedMaterials = Array.Empty<Material>();
        private bool proprios;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // Na primeira leitura o renderer ganha cópias só dele dos materiais.
        public Material[] materials
        {
            get
            {
                if (!proprios)
                {
                    // The copies keep the original name. Unity appends " (Instance)" to them.
                    sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                    proprios = true;
                }
                return (Material[])sharedMaterials.Clone();
            }
        }

        internal override void Clonado() => proprios = false;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color cor, float tempo) { color = cor; time = tempo; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alfa, float tempo) { alpha = alfa; time = tempo; }
    }

    public class Gradient
    {
        public GradientMode mode;
        private GradientColorKey[] cores = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] alfas = Array.Empty<GradientAlphaKey>();
        public GradientColorKey[] colorKeys => (GradientColorKey[])cores.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alfas.Clone();

        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a)
        {
            cores = (GradientColorKey[])c.Clone();
            alfas = (GradientAlphaKey[])a.Clone();
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    // Os módulos são structs que escrevem direto no sistema, como os do Unity.
    public class ParticleSystem : Component
    {
        internal MinMaxGradient corInicial = new(Color.white);
        internal bool vidaLigada;
        internal MinMaxGradient corNaVida = new(Color.white);

        public MainModule main => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.corInicial; set => ps.corInicial = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.vidaLigada; set => ps.vidaLigada = value; }
            public MinMaxGradient color { get => ps.corNaVida; set => ps.corNaVida = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = c; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// The stub defaults to WorldSpace. A new Canvas in Unity starts as ScreenSpaceOverlay.
        /// </summary>
        public RenderMode renderMode = RenderMode.WorldSpace;
    }

    /// <summary>
    /// Here it derives from Component and sits beside the object's Transform. In Unity it is a
    /// Transform, replacing the usual one.
    /// </summary>
    public class RectTransform : Component
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), sizeDelta = new(100, 100);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}
