// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): textures (PNG via StbImageSharp),
// sprites, meshes, shaders, materials, renderers, camera, animator. Nothing is drawn: these keep the data
// their callers set and read back. Arrays handed out or taken in are copies, and stored arrays are
// replaced rather than changed in place, so objects copied field by field never share edits.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are kept as 8-bit RGBA, rows counted from the bottom.
    public class Texture2D : Texture
    {
        Color32[] px;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // Only the format value is kept: pixels are always stored as RGBA bytes and mipChain
            // is ignored, so an RGB24 or Alpha8 texture reads back every channel it was given,
            // whereas Unity drops the channels the format lacks (an RGB24 pixel reads back with
            // alpha 1).
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("negative texture size");
            w = width; h = height; px = new Color32[width * height];
            return true;
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "white" };
                    var p = new Color32[16];
                    for (int i = 0; i < 16; i++) p[i] = new Color32(255, 255, 255, 255);
                    white.SetPixels32(p);
                }
                return white;
            }
        }

        int Index(int x, int y)
        {
            if (w == 0 || h == 0) throw new InvalidOperationException("empty texture");
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            else { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return y * w + x;
        }

        void CheckBlock(int x, int y, int bw, int bh, int len)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h) throw new ArgumentException("Texture rectangle is out of bounds");
            if (len >= 0 && len != bw * bh) throw new ArgumentException("Array size does not match the rectangle");
        }

        public Color GetPixel(int x, int y) => px[Index(x, y)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }

        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight, -1);
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = px[(y + j) * w + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors.Length);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors)
        {
            CheckBlock(0, 0, w, h, colors.Length);
            px = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Does nothing; with makeNoLongerReadable true Unity discards the CPU copy of the pixels
        /// so later GetPixels calls fail, but here the pixels stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // Decodes a PNG (or anything StbImageSharp reads) into tex, resized to the image; false on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored; in Unity true leaves the loaded texture unreadable from
            // script afterwards.
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            int iw = img.Width, ih = img.Height;
            var p = new Color32[iw * ih];
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    int s = ((ih - 1 - y) * iw + x) * 4;   // image rows run top-down, texture rows bottom-up
                    p[y * iw + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Reinitialize(iw, ih);
            tex.SetPixels32(p);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }          // in pixels from the rect's bottom-left, as the engine reports it
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }
        /// <summary>
        /// Any index is stored here; Unity refuses a triangle array whose indices point past the
        /// vertex array and keeps the old triangles.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set { tris = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetUVs(int channel, List<Vector2> v)
        {
            // Unity keeps UV channels 0 to 7; this stub throws for any channel other than 0.
            if (channel != 0) throw new NotSupportedException("only UV channel 0 is kept");
            uv = v.ToArray();
        }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            // Unity supports several submeshes through subMeshCount; here any submesh other than 0
            // throws.
            if (submesh != 0) throw new NotSupportedException("only submesh 0 is kept");
            triangles = t;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex (engine order: clockwise triangles face the viewer).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Unity gives Shader no public constructor, since shaders come from Shader.Find or assets;
        /// here a shader is built directly from its name and the property names it reports.
        /// </summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties ?? new string[0]);
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> setNames = new HashSet<string>(), keywords = new HashSet<string>();
        int queue = -1;
        internal Renderer instanceOwner;   // the renderer whose .material made this copy

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            values = new Dictionary<string, object>(source.values);
            setNames = new HashSet<string>(source.setNames);
            keywords = new HashSet<string>(source.keywords);
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }

        /// <summary>
        /// Unity answers HasProperty from the shader alone; here a name stored through any Set call
        /// also counts, even when the shader lacks it.
        /// </summary>
        public bool HasProperty(string name) => (shader && shader.properties.Contains(name)) || setNames.Contains(name);

        void Set(string n, object v) { values[n] = v; setNames.Add(n); }
        T Get<T>(string n) => values.TryGetValue(n, out var v) && v is T t ? t : default;

        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInt(string name, int value) => Set(name, (float)value);
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public float GetFloat(string name) => Get<float>(name);
        public int GetInt(string name) => (int)Get<float>(name);
        public Color GetColor(string name) => Get<Color>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        // The main texture slot; setting it does not by itself make the shader have "_MainTex".
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => values["_MainTex"] = value; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var a = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; a[0] = value; mats = a; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }

        // First use copies each shared material into one owned by this renderer, as the engine does.
        public Material material
        {
            get { var a = materials; return a.Length > 0 ? a[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                var a = (Material[])mats.Clone(); bool changed = false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] && a[i].instanceOwner != this)
                    {
                        a[i] = new Material(a[i]) { name = a[i].name + " (Instance)", instanceOwner = this };
                        changed = true;
                    }
                if (changed) mats = a;
                return (Material[])a.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => pts.Length;
            set { var a = new Vector3[Math.Max(0, value)]; Array.Copy(pts, a, Math.Min(pts.Length, a.Length)); pts = a; }
        }
        public void SetPositions(Vector3[] positions)
        {
            var a = (Vector3[])pts.Clone();
            Array.Copy(positions, a, Math.Min(positions.Length, a.Length));
            pts = a;
        }
        public void SetPosition(int index, Vector3 p) { var a = (Vector3[])pts.Clone(); a[index] = p; pts = a; }
        public Vector3 GetPosition(int index) => pts[index];
    }

    public class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        // First use copies the shared mesh into one owned by this filter.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh && sharedMesh == own) return own;
                if (!sharedMesh) return null;
                var m = new Mesh { name = sharedMesh.name + " Instance", vertices = sharedMesh.vertices, normals = sharedMesh.normals,
                    uv = sharedMesh.uv, colors = sharedMesh.colors, triangles = sharedMesh.triangles };
                own = m; sharedMesh = m;
                return m;
            }
            set { sharedMesh = value; own = value; }
        }
    }

    public class Camera : Behaviour
    {
        static Camera mainCamera;
        // The host (or the camera rig) sets the main camera; it reads as null once destroyed or disabled.
        public static Camera main
        {
            get => mainCamera && mainCamera.enabled && mainCamera.gameObject.activeInHierarchy ? mainCamera : null;
            // Unity's Camera.main is read-only and finds the first enabled camera tagged
            // MainCamera; here it returns only the camera assigned through this setter.
            set => mainCamera = value;
        }
        public float fieldOfView { get; set; } = 60f;
    }

    public class Animator : Behaviour { }
}
