/*
 * Handles incoming damage on the server. Fall damage is first reduced by the feather_falling level
 * read from armorEnch[3], whether or not the player is blocking. While the controller reports
 * blocking, hits from within 90 degrees of horizontal aim are rejected, or halved for champions
 * and bosses, and a 0.2 s buff is applied. Update watches that buff to play the block sound.
 */
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Active shield: negates incoming hits that come from the front arc.
    public class SteveGuard : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        public static BuffDef BlockedBuff;
        private CharacterBody body;
        private SteveController ctrl;
        private int lastBlocked;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            ctrl = GetComponent<SteveController>();
        }

        public void OnIncomingDamageServer(DamageInfo info)
        {
            if (info != null && !info.rejected && ctrl && (info.damageType & DamageType.FallDamage) != 0 && ctrl.armorEnch != null)
            {
                int ff = SteveEnchant.Level(ctrl.armorEnch[3], "feather_falling");
                // Each level removes 12% of fall damage, floored at zero. Level 3 leaves 64%.
                if (ff > 0) info.damage *= Mathf.Max(0f, 1f - 0.12f * ff);
            }
            if (!ctrl || !ctrl.blocking || info == null || info.rejected || !body) return;
            // Damage-over-time ticks and fall damage are never blocked.
            if (info.dotIndex != DotController.DotIndex.None || (info.damageType & DamageType.FallDamage) != 0) return;
            CharacterBody atk = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            Vector3 dir = (atk ? atk.corePosition : info.position) - body.corePosition;
            dir.y = 0f;
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            // Sources closer than 0.5 units horizontally (squared 0.25) skip the angle test and
            // are always blocked.
            if (dir.sqrMagnitude > 0.25f && Vector3.Angle(aim, dir) > 90f) return;

            if (atk && (atk.isChampion || atk.isBoss)) info.damage *= 0.5f;
            else info.rejected = true;
            // Knockback is cut to 20% for both rejected and halved hits.
            info.force *= 0.2f;

            if (BlockedBuff) body.AddTimedBuff(BlockedBuff, 0.2f);
        }

        private void Update()
        {
            int blocked = (body && BlockedBuff && body.HasBuff(BlockedBuff)) ? 1 : 0;
            // Sound plays only when the buff goes from absent to present, not on every frame it
            // lasts.
            if (blocked > lastBlocked) SteveAudio.PlayAt("shield_block", body.corePosition);
            lastBlocked = blocked;
        }
    }
}
