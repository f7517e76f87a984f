/*
 * Replaces the main character state while Utility is held. Entering sets the controller's sneaking
 * flag and marks stats dirty, exiting clears both, and every tick forces sprinting off on all
 * peers. On the authority, EdgeGuard probes the ground one step ahead on each horizontal axis of
 * movement and zeroes that axis of input and velocity when nothing is below. It runs both after
 * HandleMovements and in FixedUpdate.
 */
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Utility held: the sneak. No sprinting, and you don't step off the edge of a block.
    public class SteveSneak : EntityStates.GenericCharacterMain
    {
        SteveController ctrl;

        public override void OnEnter()
        {
            base.OnEnter();
            ctrl = GetComponent<SteveController>();
            if (ctrl) ctrl.sneaking = true;
            // Marking stats dirty lets the next recalculation see the changed sneaking flag.
            if (characterBody) characterBody.MarkAllStatsDirty();
        }

        // no sprinting while sneaking; releasing Utility ends the sneak
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This runs before the authority check, so sprinting is cleared on every peer.
            if (characterBody) characterBody.isSprinting = false;
            if (!isAuthority) return;
            // A missing input bank also ends the sneak.
            if (!inputBank || !inputBank.skill3.down) { outer.SetNextStateToMain(); return; }
            // never step off a block: while grounded, cancel horizontal movement toward an edge
            if (characterMotor && characterMotor.isGrounded) EdgeGuard();
        }

        public override void HandleMovements()
        {
            base.HandleMovements();
            if (isAuthority && characterMotor && characterMotor.isGrounded && characterBody)
                EdgeGuard(); // same frame, before the move reaches the edge
        }

        void EdgeGuard()
        {
            // The probe starts 0.3 above the foot point and casts 0.3 + 0.65 blocks down, so it
            // finds ground up to 0.65 blocks below foot level, 0.4 units ahead.
            var foot = characterBody.footPosition;
            // is there solid ground one step along an axis, from just above the foot?
            bool Ground(Vector3 off)
            {
                Vector3 o = foot + off + Vector3.up * 0.3f;
                return Physics.Raycast(o, Vector3.down, 0.3f + SteveBlocks.B * 0.65f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
            var d = characterMotor.moveDirection;
            var v = characterMotor.velocity;
            // Each axis is checked separately, so you can still slide along an edge; moving
            // diagonally toward a corner loses both axes.
            if (Mathf.Abs(d.x) > 0.01f && !Ground(new Vector3(Mathf.Sign(d.x) * 0.4f, 0f, 0f)))
            { d.x = 0f; v.x = 0f; }
            if (Mathf.Abs(d.z) > 0.01f && !Ground(new Vector3(0f, 0f, Mathf.Sign(d.z) * 0.4f)))
            { d.z = 0f; v.z = 0f; }
            // The changed direction and velocity are written back to the motor, since they were
            // edited on local copies.
            characterMotor.moveDirection = d;
            characterMotor.velocity = v;
        }

        public override void OnExit()
        {
            // The flag is cleared before base.OnExit, and stats are marked dirty again so the
            // sneak effects wear off.
            if (ctrl) ctrl.sneaking = false;
            if (characterBody) characterBody.MarkAllStatsDirty();
            base.OnExit();
        }
    }
}
