/*
 * On the authority, exchanges the stack in the selected hotbar slot with the offhand stack. It
 * leaves the state on entry, and Any priority lets anything interrupt it.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Swap item: swaps the selected hotbar slot with offhand.
    public class SteveSwap : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;
            SteveInventory inv = SteveInventory.Of(characterBody);
            if (inv)
            {
                McStack t = inv.slots[inv.selected];
                inv.slots[inv.selected] = inv.offhand;
                inv.offhand = t;
            }
            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
