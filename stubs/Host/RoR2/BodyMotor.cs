// Stand-in for the game's code (RoR2): CharacterMotor (gravity, walking, collision with the world
// layer's boxes, landing, fall damage), InputBankTest, CharacterDirection.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity()
            => channeledAntiGravityGranterCount <= 0 && (environmentalAntiGravityGranterCount <= 0 || antiGravityNeutralizerCount > 0);
    }

    public class CharacterMotor : MonoBehaviour
    {
        public const float gravity = -30f;
        // Landing faster than this (m/s) hurts: the excess over 30 m/s more costs the whole health.
        public const float safeFallSpeed = 38f, lethalFallExcess = 30f;
        const float skin = 0.001f, maxSubstep = 0.2f;

        public Vector3 velocity, moveDirection;
        public int jumpCount;
        public float walkSpeedPenaltyCoefficient = 1f;
        public float mass = 100f, airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public CharacterGravityParameters gravityParameters;
        public bool isGrounded { get; private set; }

        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public void ApplyForce(Vector3 force, bool alwaysApply = false) => velocity += force / Mathf.Max(1f, mass);

        int steppedFrame = -1;
        // The motor moves once per frame, before the body's state machines run their states, so a
        // velocity a state sets this frame takes effect on the next step.
        internal void StepOnce()
        {
            if (steppedFrame == Time.frameCount) return;
            steppedFrame = Time.frameCount;
            Simulate(Time.fixedDeltaTime);
        }

        void FixedUpdate() => StepOnce();

        void Simulate(float dt)
        {
            var b = body;
            if (isGrounded || !disableAirControlUntilCollision)
            {
                float speed = (b ? b.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
                var target = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
                var h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target,
                    (b ? b.acceleration : 80f) * (isGrounded ? 1f : airControl) * dt);
                velocity.x = h.x; velocity.z = h.z;
            }
            if (gravityParameters.CheckShouldUseGravity()) velocity.y += gravity * dt;
            Move(dt);
        }

        void Move(float dt)
        {
            var b = body;
            float r, height; Vector3 off;
            if (b) b.Capsule(out r, out height, out off);
            else { r = 0.5f; height = 1.8f; off = new Vector3(0f, 0.9f, 0f); }
            var half = new Vector3(r, height * 0.5f, r);
            var center = transform.position + off;
            var boxes = WorldBoxes();
            bool wasGrounded = isGrounded, below = false, above = false, sideX = false, sideZ = false;
            float impact = -velocity.y;

            // Standing in the top of a box (spawned at ground level, a step): lifted onto it.
            foreach (var bx in boxes)
                if (Overlaps(center, half, bx.min, bx.max))
                {
                    float lift = bx.max.y - (center.y - half.y);
                    if (lift > 0f && lift <= half.y + 0.01f) { center.y += lift + skin; below = true; }
                }

            var delta = velocity * dt;
            int n = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / maxSubstep));
            var step = delta / n;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 3; k++)
                {
                    int axis = k == 0 ? 1 : k == 1 ? 0 : 2;
                    float d = step[axis];
                    if (d == 0f) continue;
                    var before = center;
                    center[axis] += d;
                    foreach (var bx in boxes)
                    {
                        if (!Overlaps(center, half, bx.min, bx.max) || Overlaps(before, half, bx.min, bx.max)) continue;
                        center[axis] = d > 0f ? bx.min[axis] - half[axis] - skin : bx.max[axis] + half[axis] + skin;
                        if (axis == 1) { if (d < 0f) below = true; else above = true; }
                        else if (axis == 0) sideX = true; else sideZ = true;
                        step[axis] = 0f;
                    }
                }
            transform.position = center - off;

            if (sideX) velocity.x = 0f;
            if (sideZ) velocity.z = 0f;
            if (sideX || sideZ) disableAirControlUntilCollision = false;
            if (below || above) velocity.y = 0f;
            isGrounded = below;
            if (below)
            {
                jumpCount = 0;
                disableAirControlUntilCollision = false;
                if (!wasGrounded && impact > safeFallSpeed) FallDamage(impact);
            }
        }

        void FallDamage(float impact)
        {
            var hc = body ? body.healthComponent : null;
            if (!hc || !UnityEngine.Networking.NetworkServer.active) return;
            hc.TakeDamage(new DamageInfo
            {
                damage = hc.fullHealth * Mathf.Min(1f, (impact - safeFallSpeed) / lethalFallExcess),
                position = body.footPosition,
                damageType = DamageType.FallDamage,
                procCoefficient = 0f
            });
        }

        static bool Overlaps(Vector3 c, Vector3 half, Vector3 min, Vector3 max)
            => c.x - half.x < max.x && c.x + half.x > min.x && c.y - half.y < max.y && c.y + half.y > min.y
            && c.z - half.z < max.z && c.z + half.z > min.z;

        // Enabled BoxColliders on the world layer, axis-aligned, gathered once per frame.
        static readonly List<(Vector3 min, Vector3 max)> boxes = new List<(Vector3, Vector3)>();
        static readonly List<BoxCollider> boxColliders = new List<BoxCollider>();
        static int boxesFrame = -1;
        /// <summary>
        /// RoR2's motor moves through the KinematicCharacterMotor against the scene's colliders of
        /// every shape. This stub collides only with these boxes, and it ignores each box's
        /// rotation.
        /// </summary>
        static List<(Vector3 min, Vector3 max)> WorldBoxes()
        {
            bool stale = boxesFrame != Time.frameCount;
            foreach (var c in boxColliders) if (!c) { stale = true; break; }
            if (!stale) return boxes;
            boxesFrame = Time.frameCount;
            boxes.Clear(); boxColliders.Clear();
            int world = LayerIndex.world.intVal;
            foreach (var c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!c.enabled || c.gameObject.layer != world) continue;
                var t = c.transform;
                var s = t.lossyScale;
                var mid = t.position + Vector3.Scale(c.center, s);
                var ext = Vector3.Scale(c.size, s) * 0.5f;
                ext = new Vector3(Mathf.Abs(ext.x), Mathf.Abs(ext.y), Mathf.Abs(ext.z));
                boxes.Add((mid - ext, mid + ext));
                boxColliders.Add(c);
            }
            return boxes;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;

        bool aimSet;
        Vector3 _aim;
        public Vector3 aimDirection
        {
            get => aimSet ? _aim : transform.forward;
            set { if (value.sqrMagnitude > 1e-8f) { _aim = value.normalized; aimSet = true; } }
        }

        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // The body's facing: turns toward moveVector and rotates the model to it.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        float _yaw;
        bool yawSet;

        public float yaw
        {
            get { if (!yawSet) { var f = transform.forward; _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; yawSet = true; } return _yaw; }
            set { _yaw = value; yawSet = true; Apply(); }
        }

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { if (value.x * value.x + value.z * value.z > 1e-8f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; }
        }

        void FixedUpdate()
        {
            if (moveVector.x * moveVector.x + moveVector.z * moveVector.z > 1e-6f)
            {
                float target = Mathf.Atan2(moveVector.x, moveVector.z) * Mathf.Rad2Deg;
                float d = Mathf.DeltaAngle(yaw, target);
                float max = turnSpeed * Time.fixedDeltaTime;
                _yaw = yaw + Mathf.Clamp(d, -max, max);
            }
            Apply();
        }

        void Apply()
        {
            var t = targetTransform;
            if (!t)
            {
                var ml = GetComponent<ModelLocator>();
                t = ml ? (ml.modelBaseTransform ? ml.modelBaseTransform : ml.modelTransform) : null;
            }
            if (t) t.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
