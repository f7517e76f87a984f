/*
 * Turns a mob definition into a rigged hierarchy of box meshes under a model object. Build makes
 * one cutout material and a "McRig" child, adds a McMobAnimator, then picks a layout by mob kind.
 * Each joint is a Part placed at a pivot, and its child renderer's mesh is assembled by AddMesh
 * from nine-number box records through SteveModel.AddBox. The animator receives the transforms it
 * drives: head, body, arms or wings, legs, and for some kinds item, mane, tail or bodyX. Extra
 * layers such as sheep wool and the wolf collar reuse AddMesh with their own materials on the same
 * parts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>Builds part-based models (joint pivots) for the Minecraft-accurate mobs, rigged like Steve.</summary>
    public static class McMobModels
    {
        /// <summary>
        /// Creates a pivot transform under parent on the parent's layer, and adds a mesh child only
        /// when box data is given, so an empty params array yields a bare joint.
        /// </summary>
        static Transform Part(Transform parent, string name, float px, float py, float pz, Material mat,
                              int tw, int th, params float[] b)
        {
            var go = new GameObject(name); go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            // Pivots use y-down units from a top at 24, with x and z negated: (-5, 2, 0) lands at
            // local (5, 22, 0) times SteveModel.PX, and a leg at py 12 sits 12 units above the rig
            // origin.
            go.transform.localPosition = new Vector3(-px, 24f - py, -pz) * SteveModel.PX;
            if (b.Length > 0) AddMesh(go.transform, mat, tw, th, b);
            return go.transform;
        }

        /// <summary>Adds a renderer (underneath a part) that draws the boxes with the selected texture.
        /// Each box = {textureU, textureV, ox, oy, oz, w, h, d, inflate} in units (x negated, y down-flipped at build time).</summary>
        public static void AddMesh(Transform part, Material mat, int tw, int th, float[] b, string name = null)
        {
            // All boxes of one call go into a single mesh, so a base box and its overlay draw with
            // one renderer.
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // Steps nine floats at a time; a trailing group shorter than nine is ignored rather
            // than read past the end.
            for (int i = 0; i + 8 < b.Length; i += 9)
            {
                float ox = b[i + 2], oy = b[i + 3], oz = b[i + 4], sx = b[i + 5], sy = b[i + 6], sz = b[i + 7];
                // The flip takes the far corner: a head box with offset (-4, -8, -4) and size 8
                // gets min corner (-4, 0, -4), spanning 0 to 8 upward from the pivot. UV origins
                // are truncated to int and the ninth value is the inflate amount.
                SteveModel.AddBox(verts, uvs, tris, new Vector3(-(ox + sx), -(oy + sy), -(oz + sz)),
                                  new Vector3(sx, sy, sz), (int)b[i], (int)b[i + 1], b[i + 8], tw, th);
            }
            var go = new GameObject(name ?? (part.name + "Mesh")); go.layer = part.gameObject.layer;
            go.transform.SetParent(part, false);
            go.AddComponent<MeshFilter>().sharedMesh = SteveModel.MakeMesh("meshMc" + part.name, verts, uvs, tris);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Each call adds a further animator and rig to model; kinds the switch does not handle get
        /// both but no parts.
        /// </summary>
        public static void Build(McMobDef d, GameObject model)
        {
            // One material from the definition's texture serves every part, and texW and texH give
            // the sheet size used for UVs.
            var mat = SteveModel.MakeMaterial(SteveModel.Tex(d.tex), "matMc" + d.key, cutout: true);
            var rig = new GameObject("McRig"); rig.layer = model.layer; rig.transform.SetParent(model.transform, false);
            // The rig takes the inverse of modelScale, so 2 gives 0.5; exactly 1 leaves it
            // untouched.
            if (d.modelScale != 1f) rig.transform.localScale = Vector3.one / d.modelScale;
            var anim = model.AddComponent<McMobAnimator>(); anim.kind = d.kind; anim.rig = rig.transform;

            var R = rig.transform;
            int tw = d.texW, th = d.texH;
            switch (d.kind)
            {
                // Head, body, right arm and right leg each carry a second same-sized box from
                // another UV origin with inflate 0.5 or 0.25, layered over the base; the left arm
                // and leg have only the base box.
                case McMobKind.Zombie:
                    anim.head = Part(R, "Head", 0, 0, 0, mat, tw, th,
                        0, 0, -4, -8, -4, 8, 8, 8, 0,  32, 0, -4, -8, -4, 8, 8, 8, .5f);
                    anim.body = Part(R, "Body", 0, 0, 0, mat, tw, th,
                        16, 16, -4, 0, -2, 8, 12, 4, 0,  16, 32, -4, 0, -2, 8, 12, 4, .25f);
                    anim.armR = Part(R, "ArmR", -5, 2, 0, mat, tw, th,
                        40, 16, -3, -2, -2, 4, 12, 4, 0,  40, 32, -3, -2, -2, 4, 12, 4, .25f);
                    anim.armL = Part(R, "ArmL", 5, 2, 0, mat, tw, th,
                        40, 16, -1, -2, -2, 4, 12, 4, 0);
                    anim.legs = new[] {
                        Part(R, "LegR", -1.9f, 12, 0, mat, tw, th,
                            0, 16, -2, 0, -2, 4, 12, 4, 0,  0, 32, -2, 0, -2, 4, 12, 4, .25f),
                        Part(R, "LegL", 1.9f, 12, 0, mat, tw, th, 0, 16, -2, 0, -2, 4, 12, 4, 0) };
                    break;
                case McMobKind.Skeleton:
                    anim.head = Part(R, "Head", 0, 0, 0, mat, tw, th, 0, 0, -4, -8, -4, 8, 8, 8, 0);
                    anim.body = Part(R, "Body", 0, 0, 0, mat, tw, th, 16, 16, -4, 0, -2, 8, 12, 4, 0);
                    anim.armR = Part(R, "ArmR", -5, 2, 0, mat, tw, th, 40, 16, -1, -2, -1, 2, 12, 2, 0);
                    anim.armL = Part(R, "ArmL", 5, 2, 0, mat, tw, th, 40, 16, -1, -2, -1, 2, 12, 2, 0);
                    anim.legs = new[] {
                        Part(R, "LegR", -2, 12, 0, mat, tw, th, 0, 16, -1, 0, -1, 2, 12, 2, 0),
                        Part(R, "LegL", 2, 12, 0, mat, tw, th, 0, 16, -1, 0, -1, 2, 12, 2, 0) };
                    // The bow is attached only when SteveItems finds it; otherwise anim.item stays
                    // unset.
                    if (SteveItems.Get("item_bow.png", out var bowMesh, out var bowMat))
                    {
                        // Bow held in the right arm.
                        var weapon = new GameObject("Bow"); weapon.layer = rig.layer;
                        weapon.transform.SetParent(anim.armR, false);
                        // Set 9.5 units down the arm from its shoulder pivot in the arm's local
                        // space, so it swings with the arm.
                        weapon.transform.localPosition = new Vector3(0f, -9.5f, 0.5f) * SteveModel.PX;
                        weapon.transform.localRotation = SteveItems.BowRotation;
                        weapon.AddComponent<MeshFilter>().sharedMesh = bowMesh;
                        weapon.AddComponent<MeshRenderer>().sharedMaterial = bowMat;
                        anim.item = weapon.transform;
                    }
                    break;
                case McMobKind.Creeper:
                    // Head and body pivots at py 6 sit 18 units up, on 6-unit legs whose pivots at
                    // py 18 sit 6 units up, so the feet reach the rig origin.
                    anim.head = Part(R, "Head", 0, 6, 0, mat, tw, th, 0, 0, -4, -8, -4, 8, 8, 8, 0);
                    anim.body = Part(R, "Body", 0, 6, 0, mat, tw, th, 16, 16, -4, 0, -2, 8, 12, 4, 0);
                    anim.legs = new[] {
                        Part(R, "LegRH", -2, 18, 4, mat, tw, th, 0, 16, -2, 0, -2, 4, 6, 4, 0),
                        Part(R, "LegLH", 2, 18, 4, mat, tw, th, 0, 16, -2, 0, -2, 4, 6, 4, 0),
                        Part(R, "LegRF", -2, 18, -4, mat, tw, th, 0, 16, -2, 0, -2, 4, 6, 4, 0),
                        Part(R, "LegLF", 2, 18, -4, mat, tw, th, 0, 16, -2, 0, -2, 4, 6, 4, 0) };
                    break;
                case McMobKind.Spider:
                    anim.head = Part(R, "Head", 0, 15, -3, mat, tw, th, 32, 4, -4, -4, -8, 8, 8, 8, 0);
                    // The neck is built but not handed to the animator, so it only follows the
                    // rig.
                    Part(R, "Neck", 0, 15, 0, mat, tw, th, 0, 0, -3, -3, -3, 6, 6, 6, 0);
                    anim.body = Part(R, "Body", 0, 15, 9, mat, tw, th, 0, 12, -5, -4, -6, 10, 8, 12, 0);
                    anim.legs = new Transform[8];
                    // Per-index z pivots shared in pairs: 2, 2, 1, 1, 0, 0, -1, -1, which Part
                    // negates into local z.
                    float[] legOri = { 2, 2, 1, 1, 0, 0, -1, -1 };
                    for (int i = 0; i < 8; i++)
                    {
                        // Even indices get px -4 (local x 4) and offset -15, so the 16-unit box
                        // spans local x -1 to 15; odd ones mirror to -15 to 1, each leg reaching
                        // outward from its pivot.
                        bool left = i % 2 == 0;
                        anim.legs[i] = Part(R, "Leg" + i, left ? -4 : 4, 15, legOri[i], mat, tw, th,
                            18, 0, left ? -15 : -1, -1, -1, 16, 2, 2, 0);
                    }
                    break;
                case McMobKind.Pig:
                    // The second box, 4 by 3 by 1 from UV (16, 16), lies at local z 8 to 9, just
                    // past the head box's 0 to 8.
                    anim.head = Part(R, "Head", 0, 12, -6, mat, tw, th,
                        0, 0, -4, -4, -8, 8, 8, 8, 0, 16, 16, -2, 0, -9, 4, 3, 1, 0);
                    anim.body = Part(R, "Body", 0, 11, 2, mat, tw, th, 28, 8, -5, -10, -7, 10, 16, 8, 0);
                    // The body box is modelled 16 units long along y; bodyX passes a quarter turn
                    // to the animator for it, as for the cow, sheep, wolf and chicken.
                    anim.bodyX = Mathf.PI / 2;
                    // With y 18 and height 6 the pivots sit 6 units up and each leg box spans -6
                    // to 0 below them, ending at the rig origin.
                    anim.legs = Quad(R, mat, tw, th, 3, 18, 7, -5, 6); // attached from above, hanging down
                    break;
                case McMobKind.Cow:
                    // Besides the face, the head carries two 1 by 3 by 1 boxes from UV (22, 0) at
                    // x offsets -5 and 4, one per side.
                    anim.head = Part(R, "Head", 0, 4, -8, mat, tw, th,
                        0, 0, -4, -4, -6, 8, 8, 6, 0, 22, 0, -5, -5, -4, 1, 3, 1, 0, 22, 0, 4, -5, -4, 1, 3, 1, 0);
                    anim.body = Part(R, "Body", 0, 5, 2, mat, tw, th,
                        18, 4, -6, -10, -7, 12, 18, 10, 0, 52, 0, -2, 2, -8, 4, 6, 1, 0);
                    anim.bodyX = Mathf.PI / 2;
                    // Pivots 12 units up with 12-unit legs, again ending at the rig origin; the
                    // front pair sits at pz -6.
                    anim.legs = Quad(R, mat, tw, th, 4, 12, 7, -6, 12);
                    break;
                case McMobKind.Sheep:
                {
                    anim.head = Part(R, "Head", 0, 6, -8, mat, tw, th, 0, 0, -3, -4, -6, 6, 6, 8, 0);
                    anim.body = Part(R, "Body", 0, 5, 2, mat, tw, th, 28, 8, -4, -10, -7, 8, 16, 6, 0);
                    anim.bodyX = Mathf.PI / 2;
                    anim.legs = Quad(R, mat, tw, th, 3, 12, 7, -5, 12);
                    // Wool has its own texture and a fixed 64 by 32 sheet size instead of d.texW
                    // and d.texH; its meshes are extra children of parts already built, so they
                    // move with them.
                    var wMat = SteveModel.MakeMaterial(SteveModel.Tex("mob_sheep_wool.png"), "matMcSheepWool", cutout: true);
                    AddMesh(anim.head, wMat, 64, 32, new float[] { 0, 0, -3, -4, -4, 6, 6, 6, .6f });
                    AddMesh(anim.body, wMat, 64, 32, new float[] { 28, 8, -4, -10, -7, 8, 16, 6, 1.75f });
                    // Leg wool is 6 units tall from the pivot down, so on the 12-unit sheep legs
                    // it covers only the upper half.
                    foreach (var l in anim.legs) AddMesh(l, wMat, 64, 32, new float[] { 0, 16, -2, 0, -2, 4, 6, 4, .5f });
                    break;
                }
                case McMobKind.Wolf:
                {
                    anim.head = Part(R, "Head", -1, 13.5f, -7, mat, tw, th,
                        0, 0, -2, -3, -2, 6, 6, 4, 0, 16, 14, -2, -5, 0, 2, 2, 1, 0, 16, 14, 2, -5, 0, 2, 2, 1, 0,
                        0, 10, -.5f, 0, -5, 3, 3, 4, 0);
                    anim.body = Part(R, "Body", 0, 14, 2, mat, tw, th,
                        18, 14, -3, -2, -3, 6, 9, 6, 0);
                    // Mane and tail are their own parts, given to the animator as mane and tail.
                    anim.mane = Part(R, "Mane", -1, 14, -3, mat, tw, th,
                        21, 0, -3, -3, -3, 8, 6, 7, 0);
                    anim.tail = Part(R, "Tail", -1, 12, 8, mat, tw, th,
                        9, 18, 0, 0, -1, 2, 8, 2, 0);
                    anim.bodyX = Mathf.PI / 2;
                    anim.legs = new[] {
                        Part(R, "LegRH", -2.5f, 16, 7, mat, tw, th, 0, 18, 0, 0, -1, 2, 8, 2, 0),
                        Part(R, "LegLH", .5f, 16, 7, mat, tw, th, 0, 18, 0, 0, -1, 2, 8, 2, 0),
                        Part(R, "LegRF", -2.5f, 16, -4, mat, tw, th, 0, 18, 0, 0, -1, 2, 8, 2, 0),
                        Part(R, "LegLF", .5f, 16, -4, mat, tw, th, 0, 18, 0, 0, -1, 2, 8, 2, 0) };
                    // Collar: the wolf's own shape at +0.05, recoloured red, drawn over the head/mane/body.
                    var collarMat = SteveModel.MakeMaterial(SteveModel.Tex("mob_wolf_collar.png"), "matMcWolfCollar", cutout: true);
                    // The tint is applied only if the shader exposes _Color; otherwise the collar
                    // texture draws uncoloured.
                    if (collarMat.HasProperty("_Color")) collarMat.SetColor("_Color", new Color(.69f, .18f, .15f));
                    // Each collar mesh is named "Collar" and reuses the UV origin and box of the
                    // part it wraps.
                    AddMesh(anim.head, collarMat, 64, 32, new float[] { 0, 0, -2, -3, -2, 6, 6, 4, .05f }, "Collar");
                    AddMesh(anim.mane, collarMat, 64, 32, new float[] { 21, 0, -3, -3, -3, 8, 6, 7, .05f }, "Collar");
                    AddMesh(anim.body, collarMat, 64, 32, new float[] { 18, 14, -3, -2, -3, 6, 9, 6, .05f }, "Collar");
                    break;
                }
                case McMobKind.Chicken:
                    // The head mesh combines the 4 by 6 by 3 head with two smaller boxes from UV
                    // (14, 0) and (14, 4).
                    anim.head = Part(R, "Head", 0, 15, -4, mat, tw, th,
                        0, 0, -2, -6, -2, 4, 6, 3, 0, 14, 0, -2, -4, -4, 4, 2, 2, 0, 14, 4, -1, -2, -3, 2, 2, 2, 0);
                    anim.body = Part(R, "Body", 0, 16, 0, mat, tw, th,
                        0, 9, -3, -4, -3, 6, 8, 6, 0);
                    anim.bodyX = Mathf.PI / 2;
                    anim.legs = new[] {
                        Part(R, "LegR", -2, 19, 1, mat, tw, th, 26, 0, -1, 0, -3, 3, 5, 3, 0),
                        Part(R, "LegL", 1, 19, 1, mat, tw, th, 26, 0, -1, 0, -3, 3, 5, 3, 0) };
                    // Wings fill the animator's arm slots, so they are driven through the same
                    // fields as other mobs' arms.
                    anim.armR = Part(R, "WingR", -4, 13, 0, mat, tw, th, 24, 13, 0, 0, -3, 1, 4, 6, 0);
                    anim.armL = Part(R, "WingL", 4, 13, 0, mat, tw, th, 24, 13, -1, 0, -3, 1, 4, 6, 0);
                    break;
            }
        }

        /// <summary>
        /// Builds four identical legs from UV (0, 16), in the order LegRH, LegLH, LegRF, LegLF, at
        /// -x and x and at zBack or zFront; y is the pivot in Part's y-down units and h the box
        /// height.
        /// </summary>
        static Transform[] Quad(Transform R, Material mat, int tw, int th, float x, float y, float zBack, float zFront, int h) =>
            new[] { Part(R, "LegRH", -x, y, zBack, mat, tw, th, 0, 16, -2, 0, -2, 4, h, 4, 0),
                    Part(R, "LegLH", x, y, zBack, mat, tw, th, 0, 16, -2, 0, -2, 4, h, 4, 0),
                    Part(R, "LegRF", -x, y, zFront, mat, tw, th, 0, 16, -2, 0, -2, 4, h, 4, 0),
                    Part(R, "LegLF", x, y, zFront, mat, tw, th, 0, 16, -2, 0, -2, 4, h, 4, 0) };
    }
}
