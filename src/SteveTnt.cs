/*
 * SteveTnt holds tunable blast numbers. The block component builds its cube mesh and two materials
 * in Start, hops briefly, flashes between normal and white, swells in its last 0.15 s and explodes
 * when its fuse ends. Explode plays effects on every instance. The blast attack and
 * SteveBlocks.ServerExplode run only with authority on an active server. Both materials are
 * destroyed with the object.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    public static class SteveTnt
    {
        /// <summary>
        /// Multiplies the igniter's damage stat, or a 20-point base when there is no igniter.
        /// </summary>
        public static float Damage = 25f;
        public static float Radius = 12f;
        public static float Fuse = 4f;
        public static float BlockRadius = 5f;
    }

    // Primed TNT block: cycles the atlas sides, then explodes (damage + terrain).
    public class SteveTntBlock : MonoBehaviour
    {
        /// <summary>
        /// Per-block fuse in seconds, which drives the flash speed-up, swell and explosion timing.
        /// </summary>
        public float fuse = 4f;
        public CharacterBody igniter;
        public bool authority;
        private float age;
        private Material normal, white;
        private MeshRenderer mr;
        private Vector3 basePos;

        private void Start()
        {
            basePos = transform.position;
            Texture2D atlas = SteveModel.TntAtlas();
            normal = atlas ? SteveModel.MakeMaterial(atlas, "matSteveTnt", false) : null;
            // The flash material copies the normal one and brightens emission and tint. Property
            // checks let it work with shaders lacking any of them.
            white = normal ? new Material(normal) { name = "matSteveTntFlash" } : null;
            if (white)
            {
                if (white.HasProperty("_EmColor")) white.SetColor("_EmColor", Color.white);
                if (white.HasProperty("_EmPower")) white.SetFloat("_EmPower", 1.2f);
                if (white.HasProperty("_Color")) white.SetColor("_Color", new Color(1.6f, 1.6f, 1.6f));
            }
            gameObject.AddComponent<MeshFilter>().sharedMesh = SteveModel.BlockMesh(SteveBlocks.B);
            mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = normal;
            SteveAudio.PlayAt("fuse", basePos);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // small hop that decays over the first half second
            float hop = age < 0.5f ? Mathf.Sin(age / 0.5f * Mathf.PI) * 0.25f : 0f;
            transform.position = basePos + Vector3.up * hop;
            // Flashes 4 times a second, 8 in the last second. At age 3.2 with a 4 s fuse, 3.2 * 8
            // = 25.6 repeats to 0.6, so the normal material shows.
            float rate = age > fuse - 1f ? 8f : 4f;
            if (mr && white) mr.sharedMaterial = Mathf.Repeat(age * rate, 1f) < 0.5f ? white : normal;
            // Scale grows linearly to 1 + 0.15 * 1.5 = 1.225 at the moment of explosion.
            if (age > fuse - 0.15f) transform.localScale = Vector3.one * (1f + (age - (fuse - 0.15f)) * 1.5f);
            // Destroy takes effect after this frame, so Update does not run again and Explode
            // fires once.
            if (age >= fuse) Explode();
        }

        private void Explode()
        {
            Vector3 p = basePos;
            float r = SteveTnt.Radius;
            Fx(p, r);
            if (authority && NetworkServer.active)
            {
                GameObject atkObj = igniter ? igniter.gameObject : null;
                // Without an igniter, damage is 20 * 25 = 500 scaled by the run's difficulty
                // coefficient, or by 1 with no run.
                float dmg = igniter
                    ? igniter.damage * SteveTnt.Damage
                    : 20f * SteveTnt.Damage * (Run.instance ? Run.instance.difficultyCoefficient : 1f);
                var blast = new BlastAttack
                {
                    attacker = atkObj,
                    inflictor = atkObj,
                    teamIndex = igniter && igniter.teamComponent ? igniter.teamComponent.teamIndex : TeamIndex.Player,
                    position = p,
                    radius = r,
                    baseDamage = dmg,
                    baseForce = 3000f,
                    bonusForce = Vector3.up * 1500f,
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    crit = igniter && igniter.RollCrit(),
                    damageType = DamageType.Generic
                };
                // damageSource is a field nested inside damageType, so it is set after the
                // initializer.
                blast.damageType.damageSource = DamageSource.Special;
                blast.Fire();
                SteveBlocks.ServerExplode(p, igniter);
            }
            Destroy(gameObject);
        }

        public static void Fx(Vector3 pos, float r)
        {
            // Explosion sprite count is radius * 1.2 clamped to 6..16. The default radius of 12
            // gives 14.
            int count = Mathf.Clamp(Mathf.RoundToInt(r * 1.2f), 6, 16);
            for (int i = 0; i < count; i++)
                SteveFx.Frames("particle_explosion_", 16, pos + Random.insideUnitSphere * r * 0.4f,
                    Random.Range(3f, 5.5f), 0.8f, Color.white, Vector3.up * 0.5f, i * 0.03f);
            SteveFx.Burst("particle_generic_0.png", pos, 26, 9f, 1f, 0.45f, new Color(0.6f, 0.6f, 0.6f), 2f, 1.2f);
            // Shake strength and reach scale with radius.
            SteveFx.Shake(pos, r * 0.7f, 0.7f, r * 6f);
            SteveAudio.PlayAt("explode", pos);
        }

        private void OnDestroy()
        {
            if (normal) Destroy(normal);
            if (white) Destroy(white);
        }
    }
}
