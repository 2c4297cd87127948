// Stand-in for UnityEngine (the engine that hosts the game): objects, components, maths, time,
// input and a small physics of box colliders. Only what the plug-in and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string nome = "";
        public virtual string name { get => nome; set => nome = value; }

        internal static readonly List<(Object obj, float quando)> agendados = new();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame, a zero delay removes the
        /// object at once, so it is gone for any code that runs later in the same frame.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { agendados.Add((obj, Time.time + t)); return; }
            if (obj is GameObject go)
            {
                // The stub calls OnDestroy on every MonoBehaviour in the tree, including those on
                // inactive objects. Unity only calls it on objects that have previously been
                // active.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    mb.GetType().GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(mb, null);
                go.transform.SetParent(null);
                GameObject.cena.Remove(go);
            }
            else if (obj is Component c && c.gameObject != null) c.gameObject.componentes.Remove(c);
        }

        // Chamado a cada quadro: apaga o que chegou a hora.
        internal static void DestruirAgendados()
        {
            foreach (var a in agendados.Where(a => a.quando <= Time.time).ToList())
            {
                agendados.Remove(a);
                Destroy(a.obj);
            }
        }

        public static GameObject Instantiate(GameObject prefab, Vector3 posicao, Quaternion rotacao)
        {
            var novo = GameObject.Clonar(prefab, null);
            novo.name = prefab.name + "(Clone)";
            novo.transform.position = posicao;
            novo.transform.rotation = rotacao;
            GameObject.cena.Add(novo);
            return novo;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
        internal T Copia<T>() where T : ScriptableObject => (T)MemberwiseClone();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> cena = new();
        internal readonly List<Component> componentes = new();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string nome = "")
        {
            name = nome;
            transform = AddComponent<Transform>();
            cena.Add(this);
        }

        /// <summary>
        /// The stub only sets the flag. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool valor) => activeSelf = valor;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo, true);
            c.gameObject = this;
            componentes.Add(c);
            return c;
        }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var lista = new List<T>();
            Juntar(this, lista, includeInactive);
            return lista.ToArray();
        }

        private static void Juntar<T>(GameObject go, List<T> lista, bool inativos)
        {
            if (!inativos && !go.activeSelf) return;
            lista.AddRange(go.componentes.OfType<T>());
            foreach (var f in go.transform.filhos) Juntar(f.gameObject, lista, inativos);
        }

        // Cópia de um objeto com seus componentes e filhos (como o Instantiate), fora da cena.
        internal static GameObject Clonar(GameObject orig, Transform pai)
        {
            var novo = new GameObject(orig.name) { layer = orig.layer, activeSelf = orig.activeSelf };
            cena.Remove(novo);
            novo.transform.position = orig.transform.position;
            novo.transform.rotation = orig.transform.rotation;
            foreach (var c in orig.componentes)
            {
                if (c is Transform) continue;
                var k = (Component)c.MemberwiseCloneDoComponente();
                k.gameObject = novo;
                novo.componentes.Add(k);
            }
            foreach (var k in novo.componentes) k.Clonado();
            novo.transform.SetParent(pai);
            foreach (var f in orig.transform.filhos) Clonar(f.gameObject, novo.transform);
            return novo;
        }

        // Tira da cena: vira um prefab, que só serve de modelo.
        internal GameObject ComoPrefab()
        {
            cena.Remove(this);
            return this;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal object MemberwiseCloneDoComponente() => MemberwiseClone();
        // Depois de copiado pelo Instantiate: o que não pode ficar dividido com o original.
        internal virtual void Clonado() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> filhos = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// In this stub a plain field holds the position, independent of the parent, so moving a
        /// parent does not move its children, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform pai)
        {
            parent?.filhos.Remove(this);
            parent = pai;
            pai?.filhos.Add(this);
            if (pai != null) GameObject.cena.Remove(gameObject);
        }

        /// <summary>
        /// The stub matches only a direct child's exact name. Unity also accepts slash-separated
        /// paths.
        /// </summary>
        public Transform Find(string nome) => filhos.FirstOrDefault(f => f.name == nome);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// This is a separate field that never follows the transform, unlike Unity, where the two
        /// stay in sync.
        /// </summary>
        public Vector3 position;
        public Vector3 linearVelocity;
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The stub holds only what is assigned here and is null otherwise. Unity looks up the
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator /(Vector3 a, float k) => new(a.x / k, a.y / k, a.z / k);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        // Só a rotação em torno do eixo vertical, que é a única que o jogo usa.
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = y * MathF.PI / 360f;
            return new Quaternion(0, MathF.Sin(r), 0, MathF.Cos(r));
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Asin(float v) => MathF.Asin(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Abs(float v) => MathF.Abs(v);
        public static float Floor(float v) => MathF.Floor(v);
    }

    // O tempo só anda quando o jogo roda quadros.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { None, Q, E, R, F, G, T, Z, X, C, V, Tab, Space, Escape }

    public static class Input
    {
        internal static KeyCode apertada;
        public static bool GetKeyDown(KeyCode tecla) => tecla != KeyCode.None && tecla == apertada;
    }

    public static class Random
    {
        internal static System.Random gerador = new();
        /// <summary>
        /// NextDouble never reaches 1, so max is never returned, unlike Unity's float Range, which
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)gerador.NextDouble() * (max - min);
        public static int Range(int min, int max) => gerador.Next(min, max);
        public static float value => (float)gerador.NextDouble();
    }

    public struct LayerMask
    {
        /// <summary>
        /// A layer's bit is its index in this fixed list, for example "piece" is bit 3 (mask 8).
        /// Names outside the list add nothing.
        /// </summary>
        internal static readonly string[] Nomes = { "Default", "static_solid", "terrain", "piece", "character" };

        public static int GetMask(params string[] nomes)
        {
            int mascara = 0;
            foreach (var n in nomes)
            {
                int i = Array.IndexOf(Nomes, n);
                if (i >= 0) mascara |= 1 << i;
            }
            return mascara;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        // Raio contra as caixas da cena, cada uma no espaço do seu próprio transform; vale a mais perto.
        public static bool Raycast(Vector3 origem, Vector3 direcao, out RaycastHit hit, float distancia, int mascara)
        {
            hit = default;
            bool achou = false;
            direcao = direcao.normalized;
            // Only root objects in cena are tested, and only by activeSelf. Parented objects are
            // left out, and scale is ignored. Because entra starts at 0, an origin inside a box
            // hits at distance 0, whereas Unity does not report colliders that contain the ray's
            // origin.
            foreach (var go in GameObject.cena)
            {
                if ((mascara & (1 << go.layer)) == 0 || !go.activeSelf) continue;
                var caixa = go.GetComponent<BoxCollider>();
                if (caixa == null) continue;
                var inversa = Quaternion.Inverse(go.transform.rotation);
                var o = inversa * (origem - go.transform.position) - caixa.center;
                var d = inversa * direcao;
                float entra = 0f, sai = distancia;
                var meio = caixa.size * 0.5f;
                float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, ms = { meio.x, meio.y, meio.z };
                bool cruza = true;
                for (int i = 0; i < 3 && cruza; i++)
                {
                    if (MathF.Abs(ds[i]) < 1e-6f) { cruza = MathF.Abs(os[i]) <= ms[i]; continue; }
                    float t1 = (-ms[i] - os[i]) / ds[i], t2 = (ms[i] - os[i]) / ds[i];
                    entra = MathF.Max(entra, MathF.Min(t1, t2));
                    sai = MathF.Min(sai, MathF.Max(t1, t2));
                    cruza = entra <= sai;
                }
                if (!cruza || (achou && entra >= hit.distance)) continue;
                achou = true;
                hit = new RaycastHit { distance = entra, point = origem + direcao * entra };
            }
            return achou;
        }

        /// <summary>
        /// This is empty because Raycast reads transforms directly.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
