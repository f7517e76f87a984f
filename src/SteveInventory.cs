using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>A full Minecraft stack: 0 = empty.</summary>
    public struct McStack
    {
        public short id;
        public int count;
        /// <summary>
        /// Default struct: id 0, count 0, no enchantment.
        /// </summary>
        public static readonly McStack None = new McStack();
        /// <summary>Enchantment spec; null or empty = not enchanted.</summary>
        public string ench;
        /// <summary>
        /// A stack with count 0 or less is empty whatever its id.
        /// </summary>
        public bool Empty => id == 0 || count <= 0;
        public McItem Item => McItems.Get(id);
        public bool Enchanted => !string.IsNullOrEmpty(ench);
        public McStack(short id, int count) { this.id = id; this.count = count; ench = null; }
        public McStack(short id, int count, string ench) { this.id = id; this.count = count; this.ench = ench; }
    }

    /// <summary>36 slots: 0-8 hotbar, 9-35 storage. Holds food/saturation and selects one hotbar slot.</summary>
    public class SteveInventory : MonoBehaviour
    {
        public const int Size = 36;
        public readonly McStack[] slots = new McStack[Size];

        public int selected;                 // hotbar index 0-8
        public McStack cursor;
        public readonly McStack[] armor = new McStack[4];  // helmet chest legs boots
        public McStack offhand;              // shield
        public int food = 20;
        public float saturation = 5;
        public float exhaustion;             // Minecraft exhaustion: every 4 points => -1 saturation, then -1 hunger

        // progression + enchanting
        public int xpLevel;
        public float xpPoints;               // progress toward the next level
        /// <summary>The enchantment seed for the table's offers (drawn in Awake: Unity forbids Random in a field initializer).</summary>
        public int enchantSeed;
        private void Awake() => enchantSeed = Random.Range(1, int.MaxValue);
        /// <summary>XP needed to go from the current level to the next (Minecraft Java curve).</summary>
        public int XpToNext => xpLevel >= 30 ? 9 * xpLevel - 158 : (xpLevel >= 15 ? 5 * xpLevel - 38 : 2 * xpLevel + 7);

        /// <summary>Add XP. Returns true if a milestone (multiple of 5) was crossed so the caller can play the chime.</summary>
        public bool AddXp(float amount)
        {
            var before = xpLevel;
            xpPoints += amount;
            // XpToNext is re-read after each level-up, so one large amount can cross several
            // levels and the remainder stays in xpPoints.
            while (xpPoints >= XpToNext)
            {
                xpPoints -= XpToNext;
                xpLevel++;
            }
            // Compares level fifths: 4 -> 5 returns true, 5 -> 9 returns false, and 3 -> 12
            // returns true once.
            return xpLevel / 5 > before / 5;
        }
        public int ArmorPoints()
        {
            var ap = 0;
            foreach (var a in armor) if (!a.Empty) ap += a.Item.armorPoints;
            return ap;
        }

        /// <summary>Modded-character start kit: a comma-separated item list, each entry "key" or "key:count".</summary>
        public static string StartKit = "bread:6,wooden_sword,bow,arrow:48";

        /// <summary>The first non-food item of the start kit.</summary>
        public static short FirstKitTool()
        {
            // Counts in the kit are ignored here; returns 0 when the kit has no known non-food
            // item.
            foreach (var part in StartKit.Split(','))
            {
                var item = McItems.Get(part.Split(':')[0].Trim());
                if (item != null && item.kind != McKind.Food) return item.id;
            }
            return 0;
        }

        /// <summary>The body's inventory, created on first touch with the start kit.</summary>
        public static SteveInventory Of(CharacterBody body)
        {
            // The inventory is a component on the master rather than the body, so it outlives the
            // body it was created for.
            var master = body ? body.master : null;
            if (!master) return null;
            var inv = master.GetComponent<SteveInventory>();
            if (!inv)
            {
                inv = master.gameObject.AddComponent<SteveInventory>();
                foreach (var part in StartKit.Split(','))
                {
                    var kv = part.Split(':');
                    var item = McItems.Get(kv[0].Trim());
                    var cnt = 1;
                    // A count that doesn't parse falls back to 1; zero or negative counts are
                    // skipped below.
                    if (kv.Length > 1 && !int.TryParse(kv[1].Trim(), out cnt)) cnt = 1;
                    if (item != null && cnt > 0) inv.Add(item.id, cnt);
                }
                // Selects the first non-food hotbar slot. With the default kit bread lands in slot
                // 0 and the sword in slot 1, so slot 1 is selected.
                for (var i = 0; i < 9; i++) if (!inv.slots[i].Empty && inv.slots[i].Item.kind != McKind.Food) { inv.selected = i; break; }
            }
            return inv;
        }

        /// <summary>
        /// The clamp keeps an out-of-range selection reading a hotbar slot.
        /// </summary>
        public McStack Held => slots[Mathf.Clamp(selected, 0, 8)];

        /// <summary>Merge into existing + empty slots; returns the leftover count that didn't fit.</summary>
        public int Add(short id, int count)
        {
            var item = McItems.Get(id);
            if (item == null) return 0;
            for (var i = 0; i < Size && count > 0; i++)
                if (slots[i].id == id && !slots[i].Enchanted && slots[i].count < item.maxStack)
                {
                    var take = Mathf.Min(count, item.maxStack - slots[i].count);
                    slots[i].count += take;
                    count -= take;
                }
            for (var i = 0; i < Size && count > 0; i++)
                if (slots[i].Empty)
                {
                    var take = Mathf.Min(count, item.maxStack);
                    slots[i] = new McStack(id, take);
                    count -= take;
                }
            return count;
        }

        public int Count(short id)
        {
            var n = 0;
            // Enchanted stacks are counted too.
            foreach (var st in slots) if (st.id == id) n += st.count;
            return n;
        }

        public McStack Take(int slot, int count)
        {
            var st = slots[slot];
            if (st.Empty) return McStack.None;
            var take = Mathf.Min(count, st.count);
            st.count -= take;
            // An emptied slot is reset to None; the returned stack keeps the enchantment.
            slots[slot] = st.count > 0 ? st : McStack.None;
            return new McStack(st.id, take, st.ench);
        }

        /// <summary>Place a whole stack (keeps enchantments) in an empty slot; returns what didn't fit.</summary>
        public int Add(McStack st)
        {
            if (st.Empty) return 0;
            if (!st.Enchanted) return Add(st.id, st.count);
            // Enchanted stacks never merge: the whole stack goes into the first empty slot, or all
            // of it is returned.
            for (var i = 0; i < Size; i++)
                if (slots[i].Empty) { slots[i] = st; return 0; }
            return st.count;
        }
    }

    /// <summary>Saturation-based hunger with the classic Minecraft exhaustion rules + regeneration.</summary>
    public static class SteveHunger
    {
        public static bool Enabled = true;
        public static float ExhaustionScale = 0.5f; // gentle
        /// <summary>
        /// These statics hold a single body's previous-tick state.
        /// </summary>
        static Vector3 lastPos;
        static bool lastGrounded = true;
        static float lastHp = -1;
        static bool hasLast;

        public static void Exhaust(SteveInventory inv, float amount, bool scaled = true)
        {
            if (!Enabled || !inv) return;
            // Capped at 40 exhaustion, which is 10 rounds of the 4-point rule below. Scaled calls
            // use ExhaustionScale: 0.1 becomes 0.05.
            inv.exhaustion = Mathf.Min(40, inv.exhaustion + amount * (scaled ? ExhaustionScale : 1));
        }

        public static void Eat(SteveInventory inv, McItem food)
        {
            if (!inv || food == null) return;
            inv.food = Mathf.Min(20, inv.food + food.food);
            // Saturation can't exceed the new food level: at food 18, cooked beef gives 20 food
            // and saturation up to 20.
            inv.saturation = Mathf.Min(inv.food, inv.saturation + food.saturation);
        }

        static float regenTimer;
        public static void Tick(CharacterBody body, SteveInventory inv, SteveController ctrl, float dt)
        {
            if (!Enabled || !body || !inv) return;
            var hc = body.healthComponent;
            // Resetting on death keeps the next life's first tick from comparing against pre-death
            // position and health.
            if (!hc || !hc.alive) { hasLast = false; lastHp = -1; return; }

            // movement exhaustion
            var pos = body.footPosition;
            if (hasLast)
            {
                var flat = pos - lastPos; flat.y = 0;
                var d = flat.magnitude;
                // Steps of 5 or more are ignored, so teleports cost nothing. Sprinting costs 0.1
                // per unit moved, before scaling.
                if (d < 5f && body.isSprinting) Exhaust(inv, 0.1f * d);
            }
            lastPos = pos; hasLast = true;

            var motor = body.characterMotor;
            var grounded = !motor || motor.isGrounded;
            // A jump is the step from grounded to airborne with upward speed above 1.
            if (lastGrounded && !grounded && motor && motor.velocity.y > 1f) Exhaust(inv, body.isSprinting ? 0.2f : 0.05f);
            lastGrounded = grounded;

            // Losing more than 0.5 combined health since the last tick costs 0.1.
            if (lastHp >= 0 && hc.combinedHealth < lastHp - 0.5f) Exhaust(inv, 0.1f);
            lastHp = hc.combinedHealth;

            // exhaustion => one point of saturation, else one point of food
            while (inv.exhaustion >= 4)
            {
                inv.exhaustion -= 4;
                if (inv.saturation > 0) inv.saturation = Mathf.Max(0, inv.saturation - 1);
                else inv.food = Mathf.Max(0, inv.food - 1);
            }

            // regeneration: full food + saturation > 0 heals fast by draining the saturation pool;
            // >= 18 food heals slowly; empty food drains HP instead.
            var wounded = hc.health < hc.fullHealth - 0.01f;
            regenTimer += dt;
            if (inv.food >= 20 && inv.saturation > 0 && wounded)
            {
                if (regenTimer >= 0.5f)
                {
                    regenTimer = 0;
                    // With saturation at 6 or more each half second sends a fraction of 6 / 6 / 20
                    // = 0.05 and costs 6 unscaled exhaustion, which is 1.5 saturation. With 3
                    // saturation it is 0.025 and 3.
                    var tick = Mathf.Min(inv.saturation, 6f);
                    Heal(body, tick / 6f / 20f);
                    Exhaust(inv, tick, false);
                }
            }
            else if (inv.food >= 18 && wounded)
            {
                if (regenTimer >= 4f)
                {
                    regenTimer = 0;
                    Heal(body, 1f / 20f);
                    // Unscaled: six exhaustion per slow heal.
                    Exhaust(inv, 6f, false);
                }
            }
            else if (inv.food <= 0)
            {
                // starvation stops at 10 % HP
                if (regenTimer >= 4f)
                {
                    regenTimer = 0;
                    // A negative fraction drains health; it stops once the combined fraction is at
                    // or below 0.1.
                    if (hc.combinedHealthFraction > 0.1f) Heal(body, -1f / 20f);
                }
            }
            else regenTimer = Mathf.Min(regenTimer, 4f);

            // low hunger (<= 6 food) forces walking
            var noSprint = inv.food <= 6;
            // Stats are marked dirty only when the flag actually changes.
            if (ctrl && ctrl.noSprint != noSprint)
            {
                ctrl.noSprint = noSprint;
                body.MarkAllStatsDirty();
            }
        }

        static void Heal(CharacterBody b, float frac)
        {
            // Healing goes to the server as a message carrying the body's netId and the fraction.
            new MsgHeal { body = b.netId, fraction = frac }.Send(NetworkDestination.Server);
        }

    }
}
