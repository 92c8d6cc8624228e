// Stand-in for Unity's engine: materials, shaders, renderers, meshes, cameras, the screen and
// Graphics, as plain data the scripts read back. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader here, made on first request and cached per name; Unity's
            // Shader.Find gives null for an unknown shader.
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; }

        protected internal override Object CloneObject() { return new Material(this); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        T Get<T>(string n, T d) { return props.TryGetValue(n, out var v) && v is T t ? t : d; }
        /// <summary>
        /// True only for names set on or copied into this material; Unity answers from the shader's
        /// declared properties.
        /// </summary>
        public bool HasProperty(string n) { return props.ContainsKey(n); }
        public Color GetColor(string n) { return Get(n, Color.white); }
        public void SetColor(string n, Color v) { props[n] = v; }
        public float GetFloat(string n) { return Get(n, 0f); }
        public void SetFloat(string n, float v) { props[n] = v; }
        public Texture GetTexture(string n) { return Get<Texture>(n, null); }
        public void SetTexture(string n, Texture v) { props[n] = v; }
        public Vector2 GetTextureOffset(string n) { return Get(n + "_ST.offset", Vector2.zero); }
        public void SetTextureOffset(string n, Vector2 v) { props[n + "_ST.offset"] = v; }
        public Vector2 GetTextureScale(string n) { return Get(n + "_ST.scale", Vector2.one); }
        public void SetTextureScale(string n, Vector2 v) { props[n + "_ST.scale"] = v; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.props) props[kv.Key] = kv.Value;
            renderQueue = mat.renderQueue;
        }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])shared.Clone(); } set { shared = (Material[])value.Clone(); } }

        // As in Unity, the first read of material(s) gives this renderer its own copies.
        public Material material
        {
            get { MakeOwn(); return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }
        public Material[] materials
        {
            get { MakeOwn(); return sharedMaterials; }
            set { sharedMaterials = value; instanced = true; }
        }
        void MakeOwn()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
        }

        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var s = transform.lossyScale;
                // Rotation is ignored: the size is only multiplied by the absolute scale, while
                // Unity's bounds is the world axis-aligned box around the rotated mesh.
                return new Bounds(transform.TransformPoint(b.center), new Vector3(b.size.x * Math.Abs(s.x), b.size.y * Math.Abs(s.y), b.size.z * Math.Abs(s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            // Gives the shared mesh itself; Unity's mesh getter gives this filter its own copy of
            // a shared mesh.
            get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }

        protected internal override Object CloneObject()
        {
            return new Mesh { verts = vertices, triangles = (int[])triangles.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), colors = (Color[])colors.Clone(), bounds = bounds };
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    // A camera looking down its forward axis; the screen is Screen.width x Screen.height pixels.
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                var all = FindObjectsOfType<Camera>();
                // Falls back to a camera named Main Camera, then to any camera; Unity's
                // Camera.main gives null when no enabled camera is tagged MainCamera.
                return all.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera")) ?? all.FirstOrDefault(c => c.name == "Main Camera") ?? all.FirstOrDefault();
            }
        }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        // Half the view height at distance z in front of the camera.
        float HalfHeight(float z) { return orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * Math.PI / 360.0); }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float hh = HalfHeight(p.z);
            var local = new Vector3((p.x / pixelWidth * 2f - 1f) * hh * aspect, (p.y / pixelHeight * 2f - 1f) * hh, p.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float hh = HalfHeight(local.z);
            return new Vector3((local.x / (hh * aspect) + 1f) * 0.5f * pixelWidth, (local.y / hh + 1f) * 0.5f * pixelHeight, local.z);
        }
    }

    // The phone's screen: a 1080x1920 portrait display.
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 by 1920, with a safe area covering all of it; Unity reports the real
        /// screen and its real safe area.
        /// </summary>
        public static int width => 1080;
        public static int height => 1920;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public enum GraphicsTier { Tier1, Tier2, Tier3 }

    public static class Graphics
    {
        public static GraphicsTier activeTier { get; set; } = GraphicsTier.Tier3;
        // Copies the source pixels, scaled, into the destination; with no destination there is no screen to draw to.
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.CopyScaled(source); }
    }
}
