using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>Loads Steve's textures from disk and builds his body out of chunky cubes,
    /// so everything is box-shaped, exactly like the game.</summary>
    public static class SteveModel
    {
        /// <summary>
        /// At this scale an 8-pixel head is 0.48 world units.
        /// </summary>
        public const float PX = 0.06f;        // 1 Minecraft pixel in world units

        // texture file name -> loaded texture
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// <summary>Folder containing the texture files, set at startup.</summary>
        public static string Dir;

        public static Texture2D Tex(string file)
        {
            if (textures.TryGetValue(file, out var t)) return t;
            var path = Dir == null ? null : Path.Combine(Dir, file);
            t = null;
            if (path != null && File.Exists(path))
            {
                // LoadImage resizes this 2x2 placeholder to the file's own dimensions.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(t, File.ReadAllBytes(path));
                t.filterMode = FilterMode.Point;          // pixel art
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = "texSteve_" + file;
            }
            else if (file == "item_shield.png")
            {
                // the shield's model texture doubles as its icon - cut just the shield
                // face out of it
                var entity = Tex("entity_shield.png");
                if (entity)
                {
                    t = new Texture2D(12, 22, TextureFormat.RGBA32, false);
                    t.filterMode = FilterMode.Point;
                    t.wrapMode = TextureWrapMode.Clamp;
                    // Takes x 1..12 and top-down rows 1..22, which is exactly where ShieldMesh's
                    // board puts its front face: u+d=1, v+d=1, size 12x22. The entity texture must
                    // be at least 13 wide and 23 tall.
                    t.SetPixels(entity.GetPixels(1, entity.height - 1 - 22, 12, 22));
                    t.Apply();
                }
            }
            // A null result is cached too, so a missing file is probed on disk only once. Setting
            // Dir later does not retry it.
            textures[file] = t;                               // may be null
            return t;
        }

        /// <summary>An item icon: the image scaled up with hard,
        /// blocky edges - pixel art stays pixel art instead of blurring.</summary>
        public static Sprite SpriteOf(string file, int scale = 8)
        {
            var src = Tex(file);
            if (!src) return null;
            int w = src.width * scale, h = src.height * scale;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var sp = src.GetPixels32();
            var op = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    op[y * w + x] = sp[(y / scale) * src.width + x / scale];
            t.SetPixels32(op);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Steve's face for the selection screen: the head's front - Minecraft UV
        /// (8,8)-(16,16) - blown up 16x with hard, blocky edges.</summary>
        public static Texture2D Portrait()
        {
            var sheet = Tex("skin_steve.png");
            if (!sheet) return null;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    // Skin rows count top-down but GetPixel counts bottom-up on a 64-row sheet.
                    // For example, v=0 reads skin row 15, the chin row, at y=48, and it lands at
                    // the bottom of the portrait.
                    Color c = sheet.GetPixel(8 + u, 63 - (15 - v));           // head, front face
                    var hat = sheet.GetPixel(40 + u, 63 - (15 - v));          // hat layer
                    if (hat.a > 0.5f) c = hat;
                    // The hat layer wins only where it is mostly opaque. The result is forced
                    // opaque so transparent skin pixels don't show through.
                    c.a = 1;
                    for (int py = 0; py < 16; py++)
                        for (int px = 0; px < 16; px++)
                            t.SetPixel(u * 16 + px, v * 16 + py, c);
                }
            t.Apply();
            return t;
        }

        /// <summary>Front view of Steve for the skill guides: all six body boxes laid flat, in
        /// the skin's own (unmirrored) orientation, each pixel made opaque.</summary>
        public static Texture2D FrontDoll()
        {
            // The doll shares the file cache under a key no file uses. The truthiness check
            // rebuilds it if the texture was destroyed.
            if (textures.TryGetValue("__doll", out var cached) && cached) return cached;
            var sheet = Tex("skin_steve.png");
            if (!sheet) return null;
            var t = new Texture2D(16, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            // Gaps between the boxes stay zero, that is transparent black.
            var black = new Color[16 * 32];
            t.SetPixels(black);
            // {dst x, dst y (top-down), src u, src v (top-down), w, h, hat u, hat v}
            int[,] parts =
            {
                {  4,  0,  8,  8,  8,  8, 40,  8 },     // head
                {  4,  8, 20, 20,  8, 12, 20, 36 },     // body + jacket
                {  0,  8, 44, 20,  4, 12, 44, 36 },     // right arm
                { 12,  8, 36, 52,  4, 12, 52, 52 },     // left arm
                {  4, 20,  4, 20,  4, 12,  4, 36 },     // right leg
                {  8, 20, 20, 52,  4, 12,  4, 52 },     // left leg
            };
            for (int i = 0; i < parts.GetLength(0); i++)
                for (int v = 0; v < parts[i, 5]; v++)
                    for (int u = 0; u < parts[i, 4]; u++)
                    {
                        Color c = sheet.GetPixel(parts[i, 2] + u, 63 - (parts[i, 3] + v));       // base, front face
                        var hat = sheet.GetPixel(parts[i, 6] + u, 63 - (parts[i, 7] + v));        // hat layer
                        if (hat.a > 0.5f) c = hat;
                        c.a = 1;
                        t.SetPixel(parts[i, 0] + u, 31 - (parts[i, 1] + v), c);
                    }
            t.Apply();
            textures["__doll"] = t;
            return t;
        }

        // ---------------------------------------------------------------- boxes

        /// <summary>Appends one Minecraft cube. <paramref name="min"/> is the corner in
        /// model pixels, y up. Texture is laid out exactly like a skin, front face toward +Z.</summary>
        public static void AddBox(List<Vector3> V, List<Vector2> UV, List<int> T,
                                  Vector3 min, Vector3 size, int u, int v, float inflate,
                                  int texW = 64, int texH = 64)
        {
            // Rounding feeds only the UV rectangle. The geometry uses the unrounded size and
            // inflate.
            int w = Mathf.RoundToInt(size.x), h = Mathf.RoundToInt(size.y), d = Mathf.RoundToInt(size.z);
            // Inflate is in model pixels and grows every side, before the PX scaling. For example,
            // 0.5 on an 8-wide head gives 9 pixels, which is 0.54 world units.
            Vector3 a = (min - Vector3.one * inflate) * PX, b = (min + size + Vector3.one * inflate) * PX;
            float x = a.x, X = b.x, y = a.y, Y = b.y, z = a.z, Z = b.z;
            Face(V, UV, T, new Vector3(X, Y, Z), new Vector3(x, Y, Z), new Vector3(x, y, Z), new Vector3(X, y, Z),
                u + d, v + d, w, h, texW, texH);                                 // front
            Face(V, UV, T, new Vector3(x, Y, z), new Vector3(X, Y, z), new Vector3(X, y, z), new Vector3(x, y, z),
                u + 2 * d + w, v + d, w, h, texW, texH);                         // back
            Face(V, UV, T, new Vector3(X, Y, z), new Vector3(X, Y, Z), new Vector3(X, y, Z), new Vector3(X, y, z),
                u, v + d, d, h, texW, texH);                                     // right
            Face(V, UV, T, new Vector3(x, Y, Z), new Vector3(x, Y, z), new Vector3(x, y, z), new Vector3(x, y, Z),
                u + d + w, v + d, d, h, texW, texH);                             // left
            Face(V, UV, T, new Vector3(X, Y, z), new Vector3(x, Y, z), new Vector3(x, Y, Z), new Vector3(X, Y, Z),
                u + d, v, w, d, texW, texH);                                     // top
            Face(V, UV, T, new Vector3(X, y, Z), new Vector3(x, y, Z), new Vector3(x, y, z), new Vector3(X, y, z),
                u + d + w, v, w, d, texW, texH);                                 // bottom
        }

        /// <summary>Corners given in view order: top-left, top-right, bottom-right, bottom-left.</summary>
        private static void Face(List<Vector3> V, List<Vector2> UV, List<int> T,
                                 Vector3 tl, Vector3 tr, Vector3 br, Vector3 bl,
                                 int pu, int pv, int pw, int ph, int texW, int texH)
        {
            int i = V.Count;
            V.Add(tl); V.Add(tr); V.Add(br); V.Add(bl);
            float u0 = pu / (float)texW, u1 = (pu + pw) / (float)texW;
            // V is flipped because skin coordinates run top-down and UVs bottom-up. For example,
            // pv=8, ph=8, texH=64 gives v0=0.875 and v1=0.75.
            float v0 = 1 - pv / (float)texH, v1 = 1 - (pv + ph) / (float)texH;
            UV.Add(new Vector2(u0, v0)); UV.Add(new Vector2(u1, v0));
            UV.Add(new Vector2(u1, v1)); UV.Add(new Vector2(u0, v1));
            // Unity treats clockwise triangles as front-facing. Corners must be supplied clockwise
            // as seen from outside, or the face is culled.
            T.Add(i); T.Add(i + 1); T.Add(i + 2); T.Add(i); T.Add(i + 2); T.Add(i + 3);
        }

        public static Mesh MakeMesh(string name, List<Vector3> V, List<Vector2> UV, List<int> T)
        {
            var m = new Mesh { name = name };
            m.SetVertices(V);
            m.SetUVs(0, UV);
            m.SetTriangles(T, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Steve's held item: the texture as a thin plaque, one cube of
        /// <paramref name="pixel"/> size per opaque pixel. The pivot (in texture pixels from
        /// the image's bottom-left corner, default two in) marks the point that sits at the origin.</summary>
        public static Mesh ItemMesh(string file, float pixel, int hx = 2, int hy = 2)
        {
            var tex = Tex(file);
            if (!tex) return null;
            int W = tex.width, H = tex.height;
            var px = tex.GetPixels32();
            // Pixels outside the image count as empty, so edge pixels get side walls. Alpha must
            // be above 127 to count as solid.
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < W && y < H && px[y * W + x].a > 127;

            var V = new List<Vector3>();
            var UV = new List<Vector2>();
            var T = new List<int>();
            float half = pixel * 0.5f;

            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    if (!Solid(x, y)) continue;
                    // Each side wall maps every corner to the pixel's centre, so the wall takes
                    // that pixel's single colour.
                    Vector2 center = new Vector2((x + 0.5f) / W, (y + 0.5f) / H);
                    // The pivot pixel's corner sits at the origin. For example, pixel=0.05 and
                    // hx=2 puts column 0 at x -0.1..-0.05.
                    float px0 = (x - hx) * pixel, px1 = px0 + pixel;
                    float py0 = (y - hy) * pixel, py1 = py0 + pixel;

                    // front face follows the pixel, the back one mirrors it left-right
                    Quad(V, UV, T,
                        new Vector3(px0, py1, -half), new Vector3(px1, py1, -half), new Vector3(px1, py0, -half), new Vector3(px0, py0, -half),
                        new Vector2((float)x / W,       (y + 1f) / H), new Vector2((x + 1f) / W, (y + 1f) / H),
                        new Vector2((x + 1f) / W,       (float)y / H), new Vector2((float)x / W,       (float)y / H));
                    Quad(V, UV, T,
                        new Vector3(px1, py1, half), new Vector3(px0, py1, half), new Vector3(px0, py0, half), new Vector3(px1, py0, half),
                        new Vector2((x + 1f) / W,       (y + 1f) / H), new Vector2((float)x / W,       (y + 1f) / H),
                        new Vector2((float)x / W,       (float)y / H), new Vector2((x + 1f) / W, (float)y / H));

                    // sides only where the texture has a hole, so a row of pixels reads as one box per run
                    if (!Solid(x - 1, y)) Quad(V, UV, T, new Vector3(px0, py1, half), new Vector3(px0, py1, -half), new Vector3(px0, py0, -half), new Vector3(px0, py0, half), center, center, center, center);
                    if (!Solid(x + 1, y)) Quad(V, UV, T, new Vector3(px1, py1, -half), new Vector3(px1, py1, half), new Vector3(px1, py0, half), new Vector3(px1, py0, -half), center, center, center, center);
                    if (!Solid(x, y + 1)) Quad(V, UV, T, new Vector3(px0, py1, half), new Vector3(px1, py1, half), new Vector3(px1, py1, -half), new Vector3(px0, py1, -half), center, center, center, center);
                    if (!Solid(x, y - 1)) Quad(V, UV, T, new Vector3(px0, py0, -half), new Vector3(px1, py0, -half), new Vector3(px1, py0, half), new Vector3(px0, py0, half), center, center, center, center);
                }
            // Each solid pixel adds 8 to 24 vertices. The total must stay within 65535 for Unity's
            // default 16-bit index format.
            return MakeMesh("meshSteveItem_" + file, V, UV, T);
        }

        /// <summary>Quad from four explicit corners with explicit UVs.</summary>
        private static void Quad(List<Vector3> V, List<Vector2> UV, List<int> T,
                                 Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                                 Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            int i = V.Count;
            V.Add(a); V.Add(b); V.Add(c); V.Add(d);
            UV.Add(ua); UV.Add(ub); UV.Add(uc); UV.Add(ud);
            T.Add(i); T.Add(i + 1); T.Add(i + 2); T.Add(i); T.Add(i + 2); T.Add(i + 3);
        }

        /// <summary>A Minecraft block: one cube whose texture is three tiles along U -
        /// side, top, bottom - so a single mesh serves every cube type.</summary>
        public static Mesh BlockMesh(float size)
        {
            var V = new List<Vector3>();
            var UV = new List<Vector2>();
            var T = new List<int>();
            float s = size * 0.5f;
            Vector3 P(float x, float y, float z) => new Vector3(x * s, y * s, z * s);

            void F(Vector3 tl, Vector3 tr, Vector3 br, Vector3 bl, int tile)
            {
                // The atlas is three equal tiles along U. For example, tile 1 (top) spans u
                // 0.333..0.667.
                float u0 = tile / 3f, u1 = (tile + 1) / 3f;
                Quad(V, UV, T, tl, tr, br, bl,
                     new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0), new Vector2(u0, 0));
            }
            F(P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), P(-1, -1, 1), 0);     // front
            F(P(1, 1, -1), P(-1, 1, -1), P(-1, -1, -1), P(1, -1, -1), 0); // back
            F(P(1, 1, 1), P(1, 1, -1), P(1, -1, -1), P(1, -1, 1), 0);     // right
            F(P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), P(-1, -1, -1), 0); // left
            F(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), 1);     // top
            F(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), 2); // bottom
            // Reverses every triangle's winding. The corners above are listed in the opposite turn
            // to AddBox's faces, so without this swap the cube would show inside out under
            // back-face culling.
            for (int i = 0; i < T.Count; i += 3) { int s2 = T[i + 1]; T[i + 1] = T[i + 2]; T[i + 2] = s2; }
            return MakeMesh("meshSteveBlock", V, UV, T);
        }

        /// <summary>The TNT block texture: its side, top and bottom tiles stitched side by side.</summary>
        public static Texture2D TntAtlas()
            => CubeAtlas("block_tnt_side.png", "block_tnt_top.png", "block_tnt_bottom.png");

        /// <summary>A side/top/bottom block skin stitched for <see cref="BlockMesh"/>'s single
        /// cube - one 16x16 tile per face. A missing top takes the side, a missing bottom
        /// takes the top.</summary>
        public static Texture2D CubeAtlas(string sideFile, string topFile, string bottomFile)
        {
            // The key combines all three names, so each side/top/bottom combination is cached
            // separately.
            var key = "__atlas_" + sideFile + "|" + topFile + "|" + bottomFile;
            if (textures.TryGetValue(key, out var cached) && cached) return cached;
            var side = Tex(sideFile);
            var top = Tex(topFile);
            var bottom = Tex(bottomFile);
            // Without a side there is nothing to fall back on. A missing bottom falls back to top,
            // which may itself already be the side.
            if (!side) return null;
            if (!top) top = side;
            if (!bottom) bottom = top;
            var t = new Texture2D(48, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Only the bottom-left 16x16 of each source is copied. Larger tiles are cropped, and
            // each source must be at least 16x16.
            t.SetPixels(0, 0, 16, 16, side.GetPixels(0, 0, 16, 16));
            t.SetPixels(16, 0, 16, 16, top.GetPixels(0, 0, 16, 16));
            t.SetPixels(32, 0, 16, 16, bottom.GetPixels(0, 0, 16, 16));
            t.Apply();
            textures[key] = t;
            return t;
        }

        /// <summary>The shield: a board with a handle on its back.</summary>
        public static Mesh ShieldMesh()
        {
            var V = new List<Vector3>();
            var UV = new List<Vector2>();
            var T = new List<int>();
            // a 12x22x1 board with a 2x6x6 handle on its back, in model pixels
            AddBox(V, UV, T, new Vector3(-6, -11, -1), new Vector3(12, 22, 1), 0, 0, 0, 64, 64);
            // The board's net spans u 0..26 (2*1 + 2*12), so the handle's net starts right after
            // it. Its own net spans u 26..42 and v 0..12.
            AddBox(V, UV, T, new Vector3(-1, -3, -7), new Vector3(2, 6, 6), 26, 0, 0, 64, 64);
            return MakeMesh("meshSteveShield", V, UV, T);
        }

        public static Material Base;            // template material, set at startup
        public static Material MakeMaterial(Texture tex, string name, bool cutout)
        {
            // With no template set at startup, no material can be made.
            if (!Base) return null;
            // The copy keeps Base unchanged for later calls.
            var m = new Material(Base) { name = name };
            m.mainTexture = tex;
            // Every property is guarded because the template's shader may lack any of them.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // drop the template's normal, emission and fresnel maps; keep only a faint specular
            if (m.HasProperty("_NormalTex")) m.SetTexture("_NormalTex", null);
            if (m.HasProperty("_NormalStrength")) m.SetFloat("_NormalStrength", 0f);
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", null);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 0f);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", Color.black);
            if (m.HasProperty("_FresnelRamp")) m.SetTexture("_FresnelRamp", null);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.05f);
            if (cutout)
            {
                m.EnableKeyword("CUTOUT");
                // 0.5 matches the opacity thresholds used when building the textures.
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
                // 0 is CullMode.Off, so both sides of each face are drawn.
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);       // no culling
            }
            return m;
        }
    }
}
