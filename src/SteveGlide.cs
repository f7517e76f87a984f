/*
 * Runs elytra flight as a character state. On entry it marks the controller as gliding and, on the
 * authority, adds one anti-gravity granter so the motor's gravity stops acting. Each fixed update
 * divides the motor velocity into Tick's units, runs Tick in steady 0.05 s steps, and writes the
 * result back, steered by aim. The state returns to main once grounded after 0.15 s or once
 * HasElytra fails. OnExit removes the granter only if this state added it.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Elytra flight: gravity is switched off and glide physics are simulated in fixed ticks, steered by aim.
    public class SteveGlide : GenericCharacterMain
    {
        private SteveController ctrl;
        /// <summary>
        /// Carries leftover time between fixed updates so Tick runs at 20 steps per second. With a
        /// 0.02 s fixed delta, Tick fires on every second or third update.
        /// </summary>
        private float acc;
        /// <summary>
        /// Lets OnExit undo only an increment this state actually made, which keeps the granter
        /// count balanced.
        /// </summary>
        private bool gravityOff;

        public override void OnEnter()
        {
            base.OnEnter();
            ctrl = GetComponent<SteveController>();
            if (ctrl)
            {
                ctrl.gliding = true;
                ctrl.glideStart = Time.time;
            }
            if (isAuthority && characterMotor)
            {
                CharacterGravityParameters gp = characterMotor.gravityParameters;
                gp.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gp;
                gravityOff = true;
                // Detaches the motor from the ground so the glide starts airborne. The 0.15 s
                // fixedAge grace in FixedUpdate covers the first frames.
                characterMotor.Motor.ForceUnground(0.1f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Sprinting is cleared on every instance, before the authority check.
            if (characterBody) characterBody.isSprinting = false;
            if (!isAuthority || !characterMotor || !characterBody) return;
            if ((characterMotor.isGrounded && fixedAge > 0.15f) || !SteveController.HasElytra(characterBody))
            {
                outer.SetNextStateToMain();
                return;
            }
            // Movement input is zeroed and air control is off, so only the velocity set below
            // steers the body.
            characterMotor.disableAirControlUntilCollision = true;
            characterMotor.moveDirection = Vector3.zero;
            // Tick works in velocity divided by 20 * SteveBlocks.B. The loop's result is
            // multiplied back before it is stored.
            float scale = 20f * SteveBlocks.B;
            Vector3 v = characterMotor.velocity / scale;
            Vector3 look = inputBank ? inputBank.aimDirection.normalized : transform.forward;
            acc += Time.fixedDeltaTime;
            while (acc >= 0.05f)
            {
                acc -= 0.05f;
                // Boost is active while the current time is before the controller's boostUntil.
                v = Tick(v, look, ctrl && Time.time < ctrl.boostUntil);
            }
            characterMotor.velocity = v * scale;
            if (characterDirection) characterDirection.moveVector = new Vector3(look.x, 0f, look.z);
        }

        public static Vector3 Tick(Vector3 v, Vector3 look, bool boost)
        {
            // Pitch is positive when looking down. For example, look.y = -0.5 gives pitch ≈ +0.52
            // rad.
            float pitch = -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f));
            float hLook = Mathf.Sqrt(look.x * look.x + look.z * look.z);
            float hVel = Mathf.Sqrt(v.x * v.x + v.z * v.z);
            float cos = Mathf.Cos(pitch), cos2 = cos * cos;
            // Gravity per tick is -0.08 when looking straight up or down (cos2 = 0) but only -0.02
            // when level (cos2 = 1).
            v.y += 0.08f * (-1f + cos2 * 0.75f);
            if (v.y < 0f && hLook > 0f)
            {
                // While falling, some vertical speed turns into horizontal speed along the look
                // direction. Level with v.y = -1, f = 0.1 is moved to horizontal and the fall
                // slows to -0.9.
                float f = v.y * -0.1f * cos2;
                v.x += look.x * f / hLook;
                v.y += f;
                v.z += look.z * f / hLook;
            }
            if (pitch < 0f && hLook > 0f)
            {
                // Looking up trades horizontal speed for climb. f grows with horizontal speed and
                // with how steeply the player looks up, and it is added 3.2 times over to vertical
                // speed.
                float f = hVel * -Mathf.Sin(pitch) * 0.04f;
                v.x += -look.x * f / hLook;
                v.y += f * 3.2f;
                v.z += -look.z * f / hLook;
            }
            if (hLook > 0f)
            {
                // Pulls horizontal velocity 10% of the way toward the aim direction, keeping the
                // current horizontal speed.
                v.x += (look.x / hLook * hVel - v.x) * 0.1f;
                v.z += (look.z / hLook * hVel - v.z) * 0.1f;
            }
            v = new Vector3(v.x * 0.99f, v.y * 0.98f, v.z * 0.99f);
            // Boost adds look * 0.1, then halves the remaining gap to look * 1.5, so velocity
            // converges on 1.5 units per tick along aim.
            if (boost) v += look * 0.1f + (look * 1.5f - v) * 0.5f;
            return v;
        }

        public override void OnExit()
        {
            if (ctrl) ctrl.gliding = false;
            if (gravityOff && characterMotor)
            {
                CharacterGravityParameters gp = characterMotor.gravityParameters;
                gp.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gp;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Skill-priority or higher interrupts can end the glide.
            return InterruptPriority.Skill;
        }
    }
}
