/*
 * Body state for resting in a bed. TryStart refuses during cooldown or with a hostile mob within 8
 * units, and otherwise queues this state on the Body machine with the bed center. While in the
 * state the body is held still; movement, a jump or lost health ends it early, and staying for
 * Duration asks the server for a full heal and starts the cooldown.
 */
using BepInEx;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace SteveSurvivor
{
    /// <summary>Entra nela, fica parada; ao recuperar liberta.</summary>
    public class SteveSleep : BaseState
    {
        public static float Cooldown = 120f;
        public static float Duration = 3f;

        SteveController ctrl;
        float startHp;
        Vector3 bed;
        bool done;

        /// <summary>
        /// Returns true whenever the request was handled, including refusals shown as toasts; false
        /// only when there is no controller or no Body state machine.
        /// </summary>
        public static bool TryStart(CharacterBody body, Vector3Int cell)
        {
            SteveController c = body ? body.GetComponent<SteveController>() : null;
            if (!c) return false;
            if (Time.time < c.nextSleep)
            {
                SteveGui.Toast("Voce so pode descansar de novo em " + Mathf.CeilToInt(c.nextSleep - Time.time) + " s");
                return true;
            }
            // proíbe se há monstro hostil perto (pacíficos não contam)
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            {
                CharacterBody o = tc ? tc.body : null;
                if (!o || !o.healthComponent || !o.healthComponent.alive) continue;
                McMob m = o.GetComponent<McMob>();
                // Bodies without McMob or without a definition count as hostile; peaceful ones
                // count only when angry.
                if (m && m.Def != null && !m.Def.hostile && !m.angry) continue;
                // 64 is 8 squared, so only monsters closer than 8 units block rest.
                if ((o.corePosition - body.corePosition).sqrMagnitude >= 64f) continue;
                SteveGui.Toast("Voce nao pode descansar agora; ha monstros por perto");
                return true;
            }
            EntityStateMachine sm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (!sm) return false;
            sm.SetNextState(new SteveSleep { bed = SteveBlocks.Center(cell) });
            return true;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            ctrl = GetComponent<SteveController>();
            if (ctrl) { ctrl.sleeping = true; ctrl.sleepStart = Time.time; }
            startHp = healthComponent ? healthComponent.combinedHealth : 0f;
            // A zero bed skips the teleport; otherwise the body lands a tenth of a block above the
            // bed center.
            if (isAuthority && characterBody && bed != Vector3.zero)
                TeleportHelper.TeleportBody(characterBody, bed + Vector3.up * (SteveBlocks.B * 0.1f));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Horizontal velocity is zeroed every tick while downward speed is kept, so the body
            // can't drift but still falls.
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f); }
            // acordou?
            bool moved = (inputBank && (inputBank.moveVector.sqrMagnitude > 0.1f || inputBank.jump.justPressed))
                      || (healthComponent && healthComponent.combinedHealth < startHp - 0.5f);
            // In the first 0.3 s neither input nor damage wakes the body.
            if (moved && fixedAge > 0.3f)
            {
                SteveGui.Toast("Voce acordou");
                outer.SetNextStateToMain();
                return;
            }
            // done stops the heal from being sent twice before the state change takes effect.
            if (!done && fixedAge >= Duration)
            {
                done = true;
                new MsgHeal { body = characterBody.netId, fraction = 1f }.Send(NetworkDestination.Server);
                // The cooldown starts only after a full rest; waking early leaves it untouched.
                if (ctrl) ctrl.nextSleep = Time.time + Cooldown;
                SteveGui.Toast("Voce descansou e recuperou a vida");
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (ctrl) ctrl.sleeping = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
