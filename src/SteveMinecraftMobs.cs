/*
 * Carries experience over the network and shows it as floating orbs. MsgXp packs a master id, an
 * amount and a position, and on receipt hands them to SteveXp.ClientGive. SteveXpOrb scatters
 * briefly, homes in on its target and, when it is the owning instance, credits its value through
 * SteveXp.Collect before destroying itself.
 */
using System;
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates;

namespace SteveSurvivor
{
    public class MsgXp : INetMessage, ISerializableObject
    {
        public NetworkInstanceId master;
        public short amount;
        public Vector3 pos;

        /// <summary>
        /// Deserialize must read in this same order: network id, 16-bit amount, position.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(master); w.Write(amount); w.Write(pos); }
        public void Deserialize(NetworkReader r) { master = r.ReadNetworkId(); amount = r.ReadInt16(); pos = r.ReadVector3(); }

        public void OnReceived()
        {
            SteveXp.ClientGive(master, amount, pos);
        }
    }

    public class SteveXpOrb : MonoBehaviour
    {
        public Transform target;
        public int value;
        public bool owner;
        float age;
        Vector3 vel;
        Material mat;
        Transform quad;

        void Start()
        {
            vel = new Vector3(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(3f, 5f), UnityEngine.Random.Range(-2f, 2f));
            // cristal: textura atlas 64x16, fatia por valor
            Texture2D t = SteveModel.Tex("xp_orb.png");
            mat = t ? SteveFx.Mat(t, Color.white) : null;
            // Without the texture no quad is built, but Update still moves the orb and collects
            // it.
            if (!mat) return;
            // The slot picks a quarter-sized atlas cell: value 10 gives slot 3 and offset (0.75,
            // 0.75); any value below 3 gives slot 1.
            int slot = value >= 17 ? 4 : value >= 7 ? 3 : value >= 3 ? 2 : 1;
            mat.mainTextureScale = new Vector2(0.25f, 0.25f);
            mat.mainTextureOffset = new Vector2(slot % 4 * 0.25f, 1f - (slot / 4 + 1) * 0.25f);
            // quad sempre de frente pra câmera
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(transform, false);
            q.transform.localScale = Vector3.one * 0.35f;
            q.GetComponent<MeshRenderer>().sharedMaterial = mat;
            quad = q.transform;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (!target) { Destroy(gameObject); return; }
            Vector3 to = target.position + Vector3.up * 0.8f;
            // For the first 0.35 s the orb flies freely under a downward pull of 15 units/s².
            if (age < 0.35f)
            {   // espalha antes de ir
                vel += Vector3.down * 15f * dt;
                transform.position += vel * dt;
            }
            else
            {
                // Homing speed grows with age: at 1 s the orb moves 26 units per second.
                transform.position = Vector3.MoveTowards(transform.position, to, (6f + age * 20f) * dt);
                // 0.25 is 0.5 squared, so pickup happens within half a unit of the point above the
                // target.
                if ((transform.position - to).sqrMagnitude < 0.25f)
                {
                    // Only an instance with owner set credits the value; the others just show and
                    // remove the orb.
                    if (owner) SteveXp.Collect(target.GetComponent<CharacterBody>(), value);
                    Destroy(gameObject);
                    return;
                }
            }
            if (age > 4f)
            {   // muito longe: pega à distância (não perde xp)
                if (owner) SteveXp.Collect(target.GetComponent<CharacterBody>(), value);
                Destroy(gameObject);
                return;
            }
            Camera c = Camera.main;
            if (quad && c) quad.rotation = Quaternion.LookRotation(quad.position - c.transform.position);
            if (mat)
            {
                // p cycles from 0 to 1 about once a second, moving the color from pure green to
                // near yellow.
                float p = (Mathf.Sin(age * 6f) + 1f) * 0.5f;
                mat.color = new Color(p, 1f, p * 0.1f);  // pulsa brilhante
            }
        }

        void OnDestroy() { if (mat) Destroy(mat); }
    }
}
