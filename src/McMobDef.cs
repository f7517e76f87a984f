/*
 * Plain data holder for one mob type: combat stats, texture size and face rectangle, three sound
 * strings, and the body, master and spawn card built for it.
 */
using BepInEx;
using R2API;
using R2API.ContentManagement;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // Definições dos mobs Minecraft.
    public class McMobDef
    {
        public McMobKind kind;
        public string key, name, tex;
        /// <summary>
        /// Only range, texture size and model scale have defaults; every other stat starts at zero
        /// until set.
        /// </summary>
        public float hp, damage, speed, armor, range = 30f;
        public int texW = 64, texH = 32;
        public bool hostile, humanoidBase;
        public float modelScale = 1f;
        public string say, hurt, death;
        // rosto clássico
        public int faceU, faceV, faceW, faceH;
        public UnityEngine.GameObject body, master;
        public RoR2.CharacterSpawnCard card;
    }
}
