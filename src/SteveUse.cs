/*
 * Drives Secondary. On the authority, OnEnter first tries Instant, which handles one-shot actions
 * from the aimed block and both hand stacks and ends the state if one applies. Otherwise HoldMode
 * picks a held use from the main hand, falling back to the off hand unless the main item is an
 * instant-type item, and sets the matching controller flag along with a walk slowdown. FixedUpdate
 * plays chews and finishes eating after EatTime, or fires the bow on release. OnExit clears every
 * flag, so any way out leaves the controller reset.
 */
using EntityStates;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // Secondary: instant uses (placing, opening stations, throwing, igniting) come first;
    // otherwise a held use: shield block, eating, or drawing the bow.
    public class SteveUse : BaseSkillState
    {
        SteveController ctrl;
        /// <summary>
        /// hand is 0 for the main hand and 1 for the off hand; nextChew is the fixedAge of the next
        /// chew effect.
        /// </summary>
        int mode, hand;
        float nextChew;
        public const float EatTime = 1.6f;

        public override void OnEnter()
        {
            base.OnEnter();
            ctrl = GetComponent<SteveController>();
            if (!ctrl) { outer.SetNextStateToMain(); return; }
            // Because of the short-circuit, Instant is skipped while a UI is open; either way the
            // state ends.
            if (isAuthority && (ctrl.uiOpen || Instant())) { outer.SetNextStateToMain(); return; }
            // With a null inventory HoldMode is permissive: food always counts as edible, and the
            // bow skips its arrow check.
            var inv = isAuthority ? SteveInventory.Of(characterBody) : null; // full inventory only on the authority
            var held = McItems.Get(ctrl.heldId);
            mode = HoldMode(held, inv, true);
            hand = 0;
            // An instant-type item in the main hand keeps the off hand from being used.
            if (mode == 0 && !InstantItem(held))
            {
                mode = HoldMode(McItems.Get(ctrl.offId), inv, false);
                hand = 1;
            }
            // Only the authority exits when neither hand has a hold mode.
            if (mode == 0) { if (isAuthority) outer.SetNextStateToMain(); return; }
            ctrl.useHand = hand;
            if (mode == 1) ctrl.blocking = true;
            else if (mode == 2) ctrl.eating = true;
            else if (mode == 3) ctrl.bowDraw = Time.time;
            // The slowdown is reset to 1 in OnExit.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 0.35f;
        }

        // mode: 0 = none, 1 = blocking, 2 = eating, 3 = bow draw
        static int HoldMode(McItem it, SteveInventory inv, bool main)
        {
            if (it == null) return 0;
            if (it.use == "shield")
            {
                return 1; // shield: held guard
            }
            // Example: with hunger enabled and food at 20, eating isn't offered and the check
            // falls through.
            if (it.kind == McKind.Food && (!inv || !SteveHunger.Enabled || inv.food < 20)) return 2;
            // The bow only draws from the main hand, and only when an arrow is in the inventory.
            if (it.use == "bow" && main && (!inv
                || inv.Count(McItems.Id("arrow")) > 0)) return 3;
            return 0;
        }

        // item that also uses Secondary (pearls, rockets, ignition) ignores block/food/bow
        static bool InstantItem(McItem it) => it != null
            && (it.kind == McKind.Block || it.kind == McKind.Armor || it.use == "pearl" || it.use == "rocket" || it.use == "ignite");

        /// <summary>
        /// This throttle is shared through ctrl.lastUse and records the use whenever it returns
        /// true; with the default 0.2, a second use 0.15 s later is refused.
        /// </summary>
        bool Ready(float gap = 0.2f)
        {
            if (Time.time - ctrl.lastUse < gap) return false;
            ctrl.lastUse = Time.time;
            return true;
        }

        static McStack HandStack(SteveInventory inv, int h) => h == 0 ? inv.Held : inv.offhand;
        /// <summary>
        /// The off hand is decremented directly and cleared to None when it reaches 0.
        /// </summary>
        static void TakeFrom(SteveInventory inv, int h)
        {
            if (h == 0) inv.Take(inv.selected, 1);
            else { inv.offhand.count--; if (inv.offhand.count <= 0) inv.offhand = McStack.None; }
        }

        // instant actions that use Secondary anyway (pearl, rocket, door, chest) win over block/food/bow
        bool Instant()
        {
            var body = characterBody;
            var inv = SteveInventory.Of(body);
            if (!body || !body.inputBank || !inv) return false;
            var ray = new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection);
            const float reach = 30f;
            // The ray reaches up to 30 units, but a hit only counts when it lies within
            // SteveMiner.Reach of the body's core.
            bool hit = Physics.Raycast(ray, out RaycastHit rh, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                       && (rh.point - body.corePosition).magnitude <= SteveMiner.Reach;
            float bs = SteveBlocks.B;
            // Stepping half a block into the surface selects the aimed block; placing steps half a
            // block outward instead.
            var cell = hit ? SteveBlocks.Cell(rh.point - rh.normal * bs * 0.5f) : new Vector3Int();
            var aimed = hit ? McItems.Get(SteveBlocks.At(cell)) : null;
            // A held press still returns true from the station checks, so it opens nothing but
            // also starts no hold.
            bool tap = ctrl.HeldFor("SecondarySkill") < 0.25f;

            // tamed wolf next to the aim point: Secondary gives a bone/steak,
            // or sits and stands it
            if (tap && SteveWolf.TryInteract(body, inv, ray)) 
	    return true;

            // the block you're looking at opens its UI, or plants an ignited TNT
            var gui = GetComponent<SteveGui>();
            // While sneaking the stations are skipped, so hand items such as blocks act on them
            // instead.
            if (aimed != null && !ctrl.sneaking && gui)
            {
                if (aimed.key == "crafting_table") { if (tap) gui.OpenTable(); return true; }
                if (aimed.key == "furnace" || aimed.key == "smoker") { if (tap) gui.OpenFurnace(cell); return true; }
                if (aimed.key == "enchanting_table") { if (tap) gui.OpenEnchant(cell); return true; }
                if (aimed.key == "anvil") { if (tap) gui.OpenAnvil(cell); return true; }
                if (aimed.key == "white_bed") { if (tap) SteveSleep.TryStart(body, cell); return true; }
            }
            // The main hand is checked before the off hand; during the cooldown the press is still
            // used up.
            if (aimed != null && aimed.key == "tnt")
                for (int h = 0; h < 2; h++)
                {
                    var s = HandStack(inv, h);
                    if (s.Item != null && s.Item.use == "ignite")
                    {
                        if (!Ready(0.3f)) return true;
                        // The server is asked to ignite the TNT.
                        new MsgIgnite { cell = cell, igniter = body.netId }.Send(NetworkDestination.Server);
                        SteveAudio.Play("ignite");
                        ctrl.swingStart = Time.time;
                        return true;
                    }
                }
            // everything that uses the look directly, regardless of what shape you're in
            for (int h = 0; h < 2; h++)
            {
                var stack = HandStack(inv, h);
                var it = stack.Item;
                if (it == null) continue;
                // Hands are scanned main first, so a main-hand hold item ends the scan before the
                // off hand is looked at.
                if (HoldMode(it, inv, h == 0) > 0) return false; // block/food/bow holds don't poke through
                if (it.kind == McKind.Block && hit)
                {
                    if (!Ready()) return true;
                    var place = SteveBlocks.Cell(rh.point + rh.normal * bs * 0.5f);
                    if (SteveBlocks.At(place) != 0) return true; // something is already there
                    // never place a block inside where you're standing
                    var bc = SteveBlocks.Center(place);
                    var foot = body.footPosition;
                    // The block is refused if it would overlap a box around the feet: half a block
                    // plus 0.35 sideways and 1.9 high. With B = 1, a centre within 0.85 in both x
                    // and z counts as overlapping.
                    if (Mathf.Abs(bc.x - foot.x) < bs * 0.5f + 0.35f && Mathf.Abs(bc.z - foot.z) < bs * 0.5f + 0.35f
                        && bc.y + bs * 0.5f > foot.y && bc.y - bs * 0.5f < foot.y + 1.9f) return true;
                    // Placement is requested from the server, while the item is removed locally
                    // straight away.
                    new MsgPlace { cell = place, id = it.id }.Send(NetworkDestination.Server);
                    TakeFrom(inv, h);
                    ctrl.swingStart = Time.time;
                    return true;
                }
                if (it.kind == McKind.Armor)
                {
                    if (!tap) return true; // wearing isn't a held action
                    // The worn piece and the hand stack trade places, so the previously worn piece
                    // returns to the hand.
                    var old = inv.armor[it.armorSlot];
                    inv.armor[it.armorSlot] = stack;
                    if (h == 0) inv.slots[inv.selected] = old; else inv.offhand = old;
                    return true;
                }
                if (it.use == "pearl")
                {
                    // Pearls have their own 1 s cooldown, apart from Ready.
                    if (Time.time < ctrl.pearlReady) return true;
                    ctrl.pearlReady = Time.time + 1f;
                    TakeFrom(inv, h);
                    var pr = GetAimRay();
                    Vector3 spawn = body.aimOrigin + pr.direction * 0.6f; // out in front so the thrower isn't hit
                    // The throw speed is 28 along the aim plus 2 upward.
                    SteveShots.Shoot(body, SteveShots.Pearl, spawn, pr.direction * 28f + Vector3.up * 2f, false, 0f);
                    ctrl.swingStart = Time.time;
                    return true;
                }
                if (it.use == "rocket")
                {
                    if (ctrl.gliding) // mid-flight: fires a flight boost, throwing aim doesn't matter
                    {
                        // A new boost is only allowed in the last 0.3 s of the current one.
                        if (Time.time < ctrl.boostUntil - 0.3f || !Ready()) return true;
                        TakeFrom(inv, h);
                        float durS = (20f + Random.Range(0, 6) + Random.Range(0, 7)) / 20f; // 1-1.55 s
                        // Spawn reads the boost duration from vel.x.
                        SteveShots.Shoot(body, SteveShots.Boost, body.corePosition, new Vector3(durS, 0f, 0f), false, 0f);
                        return true;
                    }
                    if (hit)
                    {
                        if (!Ready()) return true;
                        TakeFrom(inv, h);
                        // The rocket starts 0.3 off the surface and rises at 18 with a random
                        // jitter.
                        SteveShots.Shoot(body, SteveShots.Firework, rh.point + rh.normal * 0.3f,
                           Vector3.up * 18f + Random.insideUnitSphere * 1.5f, false, 0f);
                        ctrl.swingStart = Time.time;
                        return true;
                    }
                }
            }
            // Returning false lets OnEnter fall back to the hold modes.
            return false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // keep facing the aim while the use is held
            if (characterBody) characterBody.SetAimTimer(0.5f);
            if (mode == 2)
            {
                // The food is read again each tick, so eating finishes with whatever is in that
                // hand now.
                var food = McItems.Get(hand == 0 ? ctrl.heldId : ctrl.offId); // may have changed mid-eat
                if (fixedAge >= nextChew && food != null)
                {
                    // At one chew every 0.2 s, about eight chews play before EatTime.
                    nextChew = fixedAge + 0.2f;
                    var mouth = characterBody.corePosition + Vector3.up * 0.75f + characterDirection.forward * 0.3f;
                    SteveAudio.PlayAt("eat", mouth);
                    SteveFx.Burst(food.tex, mouth, 3, 1.5f, 0.5f, 0.1f, Color.white, 6f, 0.05f);
                }
                // Only the authority consumes the food, and only once EatTime of fixedAge has
                // passed.
                if (isAuthority && fixedAge >= EatTime && food != null && food.kind == McKind.Food)
                {
                    var inv = SteveInventory.Of(characterBody);
                    if (inv) { TakeFrom(inv, hand); SteveHunger.Eat(inv, food); }
                    if (!SteveHunger.Enabled) // without hunger the old survival food keeps its old healing
                        new MsgHeal { body = characterBody.netId, fraction = food.food * SteveSurvival.CurePerFood }
                            .Send(NetworkDestination.Server);
                    SteveAudio.Play("burp");
                    outer.SetNextStateToMain();
                    return;
                }
            }
            // Releasing the key ends any hold mode, and the bow fires only on release.
            if (isAuthority && !IsKeyDownAuthority())
            {
                if (mode == 3) ReleaseBow();
                outer.SetNextStateToMain();
            }
        }

        void ReleaseBow()
        {
            // Draw time is scaled by attack speed, with a floor of 0.1 on that speed.
            float raw = (Time.time - ctrl.bowDraw) * Mathf.Max(characterBody ? characterBody.attackSpeed : 1f, 0.1f);
            // bow charge curve, capped at 1
            float ch = Mathf.Min(1f, (raw * raw + raw * 2f) / 3f);
            // Resetting the draw time happens before any early return, so a cancelled shot also
            // clears it.
            ctrl.bowDraw = -1f;
            // Below 0.1 means a raw draw under about 0.14 s.
            if (ch < 0.1f) return; // a tap never fires, no arrow consumed
            var inv = SteveInventory.Of(characterBody);
            short arrow = McItems.Id("arrow");
            if (!inv || inv.Count(arrow) <= 0) return; // none gathered = nothing to fire
            string ench = inv.Held.ench;
            int power = SteveEnchant.Level(ench, "power");
            int punch = SteveEnchant.Level(ench, "punch");
            bool flame = SteveEnchant.Level(ench, "flame") > 0;
            bool infinity = SteveEnchant.Level(ench, "infinity") > 0;
            // With infinity no arrow is taken; otherwise one arrow comes from the first inventory
            // slot that holds arrows.
            if (!infinity)
                for (int i = 0; i < SteveInventory.Size; i++)
                    if (inv.slots[i].id == arrow) { inv.Take(i, 1); break; }
            var ray = GetAimRay();
            var dir = ray.direction.normalized;
            Vector3 spawn = ray.origin + dir * 0.9f; // clear of the shooter
            bool crit = ch >= 1f;
            // a full draw is a crit and gets a random bonus on top
            float dmg = ch * 6f;
            if (crit) dmg += Random.Range(0f, dmg * 0.5f + 2f);
            // power: +25% per level plus one; punch rides in the flags as knockback
            if (power > 0) dmg *= 1f + 0.25f * (power + 1);
            // Punch is clamped to 3 because it has only two bits in the flags.
            byte fl = (byte)((flame ? 1 : 0) | (Mathf.Min(punch, 3) << 1) | (infinity ? 8 : 0));
            // Arrow speed scales with the draw: 57.6 at a full draw.
            SteveShots.Shoot(characterBody, SteveShots.Arrow, spawn, dir * ch * 57.6f, crit, damageStat * dmg * SteveItems.DamagePerPoint, fl);
        }

        public override void OnExit()
        {
            // Every flag is cleared whatever the mode was, so no exit path leaves blocking or
            // eating set.
            if (ctrl) { ctrl.eating = false; ctrl.blocking = false; ctrl.bowDraw = -1f; }
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            base.OnExit();
        }

        /// <summary>
        /// PrioritySkill keeps the held use from being cut off by lower-priority states.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
