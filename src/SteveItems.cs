/*
 * Holds a fixed table of sword names, texture files and damage, a few tuning constants, and a
 * cache that turns an item texture file into a mesh and material built by SteveModel. Get looks up
 * or builds the pair, giving bow textures a different grip point. Only a built mesh is cached, so
 * a failed build is retried on the next call. The returned bool says whether a mesh exists, while
 * the material can still be null if the texture failed to load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SteveSurvivor
{
    // Armas empunhadas
    public static class SteveItems
    {
        public struct Sword
        {
            public string name, file;
            public float damage;
        }

        public static readonly Sword[] Swords =
        {
            new Sword { name = "Espada de Madeira", file = "item_wooden_sword.png",   damage = 4 },
            new Sword { name = "Espada de Ouro",    file = "item_golden_sword.png",    damage = 4 },
            new Sword { name = "Espada de Pedra",   file = "item_stone_sword.png",     damage = 5 },
            new Sword { name = "Espada de Ferro",   file = "item_iron_sword.png",      damage = 6 },
            new Sword { name = "Espada de Diamante",file = "item_diamond_sword.png",   damage = 7 },
            new Sword { name = "Espada de Netherite",file = "item_netherite_sword.png",damage = 8 },
        };

        public static int DefaultTier = 0;
        public const float SwordCooldown = 0.625f;

        // cache de mesh/material por arquivo de textura
        private static readonly Dictionary<string, (Mesh, Material)> cache = new Dictionary<string, (Mesh, Material)>();

        // ângulo da empunhadura do arco: de lado, inclinado 45°
        public static readonly Quaternion BowRotation =
            Quaternion.AngleAxis(180f, Vector3.forward) * Quaternion.Euler(0f, -90f, -45f);

        public static float DamagePerPoint = 0.5f; // meio coração

        public static bool Get(string file, out Mesh mesh, out Material mat)
        {
            if (!cache.TryGetValue(file, out var e))
            {
                Mesh m = file.StartsWith("item_bow")
                    ? SteveModel.ItemMesh(file, 1f / 16f / 3f, 5, 9)   // pega no punho
                    : SteveModel.ItemMesh(file, 1f / 16f / 3f, 2, 2);
                var t = SteveModel.Tex(file);
                e = (m, t ? SteveModel.MakeMaterial(t, "matSteveItem_" + file, true) : null);
                if (m) cache[file] = e; // mesh ainda não existe → tenta de novo mais tarde
            }
            (mesh, mat) = e;
            // A true result does not guarantee a material, which is null whenever the texture
            // failed to load.
            return mesh;
        }
    }
}
