/*
 * Flies a camera-facing rocket sprite along its velocity, speeding it up each frame and dropping
 * spark trail particles. After a random lifetime it plays a blast sound, bursts sparks and
 * destroys itself. The material made in Start belongs to this object and is freed in OnDestroy.
 */
using UnityEngine;

namespace SteveSurvivor
{
    // Firework rocket used as a flight boost (cosmetic; boost comes from SteveGlide).
    public class SteveFirework : MonoBehaviour
    {
        public Vector3 velocity;
        private float age, life, trailAt;
        private Material mat;
        private Transform sprite;

        private void Start()
        {
            // Lifetime in seconds is (20 + 0..5 + 0..6) / 20, so 1.0 to 1.55 s, because integer
            // Random.Range excludes its upper bound.
            life = (20 + Random.Range(0, 6) + Random.Range(0, 7)) / 20f;
            SteveAudio.PlayAt("firework_launch", transform.position);
            Texture2D tex = SteveModel.Tex("item_firework_rocket.png");
            mat = tex ? SteveFx.Mat(tex, Color.white) : null;
            if (!mat) return;
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(transform, false);
            q.transform.localScale = Vector3.one * 0.5f;
            q.GetComponent<MeshRenderer>().sharedMaterial = mat;
            sprite = q.transform;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Speed grows exponentially with time. At 60 fps each frame multiplies velocity by
            // about 1.013.
            velocity *= 1f + dt * 0.8f;
            transform.position += velocity * dt;
            Camera cam = Camera.main;
            // Turns the quad to face along the camera-to-sprite line so it stays flat toward the
            // viewer.
            if (sprite && cam) sprite.rotation = Quaternion.LookRotation(sprite.position - cam.transform.position);
            if (Time.time >= trailAt)
            {
                // Caps trail emission at one spark every 0.04 s, whatever the frame rate.
                trailAt = Time.time + 0.04f;
                SteveFx.Burst("particle_spark_" + Random.Range(0, 8) + ".png", transform.position, 1, 0.6f, 0.6f, 0.2f,
                    Color.white, 0f, 0.05f);
            }
            if (age >= life)
            {
                SteveAudio.PlayAt("firework_blast", transform.position);
                SteveFx.Burst("particle_spark_" + Random.Range(0, 8) + ".png", transform.position, 12, 4f, 0.8f, 0.25f,
                    new Color(1f, 0.9f, 0.6f), -1f, 0.3f);
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // The material was made for this instance alone, so it is destroyed with the object.
            if (mat) Destroy(mat);
        }
    }
}
