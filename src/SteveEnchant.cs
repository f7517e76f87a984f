/*
 * Encodes enchantments as a "key:level,key:level" string on a stack and works with them through a
 * fixed table of definitions. Parse and Format convert between that string and an ordered list of
 * key/level pairs, while Level, Name and Label read it for lookup and display. Enchanting-table
 * options come from two steps: Costs rolls up to three prices from the bookshelf count, then
 * Generate turns one chosen price into weighted, level-scaled enchantments. Combine merges a
 * right-hand stack's enchantments into the left one for the anvil. Applies is the shared gate that
 * decides which definitions fit which item.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SteveSurvivor
{
    // ---------------------------------------------------- SteveEnchant

    /// <summary>
    /// Minecraft-style enchantments, rolled at the enchanting table and merged on the
    /// anvil. The stack's `ench` field carries them as "key:level,key:level".
    /// </summary>
    public static class SteveEnchant
    {
        /// <summary>
        /// One enchantment type: the key stored in stack strings, a display name, a pipe-separated
        /// target group list, the highest level, and a positive weight for the table's weighted
        /// draw.
        /// </summary>
        public class Def
        {
            public string key, name, target;
            public int max, weight;
        }

        // target: pipe-separated group of sword|axe|pickaxe|tool|bow|armor|boots
        public static readonly List<Def> Defs = new List<Def>
        {
            new Def { key = "sharpness", name = "Afiacao", max = 5, target = "sword|axe", weight = 10 },
            new Def { key = "knockback", name = "Repulsao", max = 2, target = "sword", weight = 5 },
            new Def { key = "fire_aspect", name = "Aspecto Flamejante", max = 2, target = "sword", weight = 2 },
            new Def { key = "sweeping_edge", name = "Corte Arrebatador", max = 3, target = "sword", weight = 2 },
            new Def { key = "efficiency", name = "Eficiencia", max = 5, target = "tool", weight = 10 },
            new Def { key = "fortune", name = "Fortuna", max = 3, target = "pickaxe", weight = 2 },
            new Def { key = "power", name = "Forca", max = 5, target = "bow", weight = 10 },
            new Def { key = "punch", name = "Impacto", max = 2, target = "bow", weight = 2 },
            new Def { key = "flame", name = "Chama", max = 1, target = "bow", weight = 2 },
            new Def { key = "infinity", name = "Infinidade", max = 1, target = "bow", weight = 1 },
            new Def { key = "protection", name = "Protecao", max = 4, target = "armor", weight = 10 },
            new Def { key = "feather_falling", name = "Peso-Pena", max = 4, target = "boots", weight = 5 },
        };

        /// <summary>
        /// Index equals level, so levels 1 to 5 map straight to a numeral.
        /// </summary>
        static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };

        /// <summary>
        /// Linear scan of Defs; an unknown key gives null, which callers treat as "skip".
        /// </summary>
        public static Def Get(string key) { for (int i = 0; i < Defs.Count; i++) if (Defs[i].key == key) return Defs[i]; return null; }

        public static bool Applies(Def d, McItem it)
        {
            if (it == null || d == null) return false;
            // Plain and enchanted books accept every definition, so any enchantment can be put on
            // or moved through a book.
            if (it.key == "book" || it.key == "enchanted_book") return true;
            string[] groups = d.target.Split('|');
            for (int g = 0; g < groups.Length; g++)
            {
                string t = groups[g];
                if (t == "sword" && it.kind == McKind.Sword) return true;
                if (t == "axe" && it.toolType == "axe") return true;
                if (t == "pickaxe" && it.toolType == "pickaxe") return true;
                if (t == "tool" && (it.toolType == "pickaxe" || it.toolType == "axe" || it.toolType == "shovel")) return true;
                if (t == "bow" && it.use == "bow") return true;
                // The armor group covers every armor piece except the elytra material.
                if (t == "armor" && it.kind == McKind.Armor && it.armorMat != "elytra") return true;
                // Slot 3 is the only armor slot the boots group accepts.
                if (t == "boots" && it.kind == McKind.Armor && it.armorSlot == 3) return true;
            }
            return false;
        }

        // ---- Parsing "key:level,key:level"

        public static List<KeyValuePair<string, int>> Parse(string ench)
        {
            var list = new List<KeyValuePair<string, int>>();
            // Null or empty input gives an empty list, never null.
            if (string.IsNullOrEmpty(ench)) return list;
            string[] parts = ench.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] kv = parts[i].Split(':');
                int lv;
                // A part is silently dropped unless it has exactly one colon and a positive
                // integer level. "sharpness:0" and "x" are discarded, and duplicate keys are kept
                // in order.
                if (kv.Length == 2 && int.TryParse(kv[1], out lv) && lv > 0)
                    list.Add(new KeyValuePair<string, int>(kv[0], lv));
            }
            return list;
        }

        public static string Format(List<KeyValuePair<string, int>> list)
        {
            // An empty list formats to null rather than an empty string, so removing every
            // enchantment clears the stack's field.
            if (list == null || list.Count == 0) return null;
            var sb = new StringBuilder();
            foreach (var kv in list)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static int Level(string ench, string key)
        {
            // The ordinal substring test is a quick reject. It only skips parsing when the key
            // cannot appear anywhere, and the exact key match below is what decides.
            if (string.IsNullOrEmpty(ench) || ench.IndexOf(key, StringComparison.Ordinal) < 0) return 0;
            foreach (var kv in Parse(ench)) if (kv.Key == key) return kv.Value;
            return 0;
        }

        public static string Name(string key, int lv)
        {
            Def d = Get(key);
            // Levels inside the numeral table print as numerals, and any other level, including
            // negatives, prints as plain digits. An unknown key falls back to the raw key as its
            // name.
            return (d != null ? d.name : key) + " " + (lv >= 0 && lv < Roman.Length ? Roman[lv] : lv.ToString());
        }

        // ---- Names / looks

        public static string Label(McStack st)
        {
            McItem it = st.Item;
            if (it == null) return "";
            // Unenchanted stacks show the bare item name; enchanted ones get a parenthesized,
            // comma-separated list such as "Item (Name III, Name II)".
            if (!st.Enchanted) return it.name;
            var sb = new StringBuilder(it.name).Append(" (");
            bool first = true;
            foreach (var kv in Parse(st.ench))
            {
                if (!first) sb.Append(", ");
                sb.Append(Name(kv.Key, kv.Value));
                first = false;
            }
            return sb.Append(')').ToString();
        }

        // ---------- the classical enchanting table

        /// <summary>Three option costs for an item with `shelves` bookshelves
        /// (0..15) around the table; 0 means the option is unavailable.</summary>
        public static int[] Costs(McItem it, int shelves, int seed)
        {
            var costs = new int[3];
            if (it == null || it.enchantability <= 0) return costs;
            // Mixing the item id into the seed gives each item its own costs under the same seed,
            // while repeating the same seed and item repeats the costs.
            System.Random rng = new System.Random(seed + it.id * 31);
            shelves = Mathf.Clamp(shelves, 0, 15);
            for (int slot = 0; slot < 3; slot++)
            {
                // The base is 1..8 plus half the shelves plus 0..shelves. At 15 shelves it spans
                // 8..30; at 0 shelves it spans 1..8.
                int c = rng.Next(1, 9) + (shelves >> 1) + rng.Next(0, shelves + 1);
                costs[slot] = slot == 0 ? Mathf.Max(c / 3, 1) : slot == 1 ? c * 2 / 3 + 1 : Mathf.Max(c, shelves * 2);
                // A slot is unavailable when its cost falls below its number (1, 2, 3). With no
                // shelves and a base of 1, slot 1 costs 1*2/3+1 = 1, which is under 2, so it
                // becomes 0. Slot 2 costs max(1, 0) = 1, which is under 3, so it also becomes 0.
                if (costs[slot] < slot + 1) costs[slot] = 0;
            }
            return costs;
        }

        /// <summary>The enchantments an option grants; each level scales with the
        /// rolled power, between 1 and the enchantment's maximum.</summary>
        public static List<KeyValuePair<string, int>> Generate(McItem it, int cost, int seed)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (it == null || cost <= 0) return result;
            System.Random rng = new System.Random(seed);
            int ench = Mathf.Max(1, it.enchantability);
            // Power is the cost plus 1, plus two rolls of 0..enchantability/4. Enchantability is
            // raised to at least 1 so items without it still roll.
            float power = cost + 1 + rng.Next(0, ench / 4 + 1) + rng.Next(0, ench / 4 + 1);
            // This scales power by a factor between 0.85 and 1.15, weighted toward 1 because it
            // sums two uniform draws, and never lets power drop below 1.
            power = Mathf.Max(1, power * (1 + ((float)rng.NextDouble() + (float)rng.NextDouble() - 1f) * 0.15f));

            // candidates: every def the item accepts
            var pool = new List<Def>();
            for (int i = 0; i < Defs.Count; i++) if (Applies(Defs[i], it)) pool.Add(Defs[i]);

            bool book = it.key == "book";
            while (pool.Count > 0)
            {
                int total = 0;
                foreach (var d in pool) total += d.weight;
                int r = rng.Next(0, total);
                Def chosen = pool[0];
                // Walks cumulative weights until r goes negative. pool[0] is only the starting
                // value, and the weights always total more than r, so the loop sets chosen.
                foreach (var d in pool) { r -= d.weight; if (r < 0) { chosen = d; break; } }
                // Removing the pick means an enchantment appears at most once per result.
                pool.Remove(chosen);

                // The level is power's share of 30 applied to the maximum. Power 12 on a max-5
                // enchantment gives ceil(2.0) = 2; power 30 or more reaches the maximum.
                int lv = Mathf.Clamp(Mathf.CeilToInt(power * chosen.max / 30f), 1, chosen.max);
                result.Add(new KeyValuePair<string, int>(chosen.key, lv));

                // books take a single enchantment; items keep rolling while the chance holds
                if (book || rng.NextDouble() > (power + 1f) / 50f) break;
                // Halving power makes each extra enchantment both rarer and lower in level.
                power /= 2f;
            }
            return result;
        }

        /// <summary>Combine left (the item or book) with right on the anvil: returns
        /// the result and the XP cost, or item None when nothing applies.</summary>
        public static McStack Combine(McStack left, McStack right, out int cost)
        {
            cost = 0;
            McItem li = left.Item, ri = right.Item;
            if (li == null || ri == null) return McStack.None;
            bool ebook = ri.key == "enchanted_book";
            // The right stack must be an enchanted book or an identical item id.
            if (!ebook && ri.id != li.id) return McStack.None;   // same item, or a book
            if (!right.Enchanted) return McStack.None;
            // A plain book on the left is refused, so blank books only get enchantments at the
            // table.
            if (li.key == "book") return McStack.None;           // use the enchanting table

            var list = Parse(left.ench);
            bool changed = false;
            foreach (var kv in Parse(right.ench))
            {
                Def d = Get(kv.Key);
                // Enchantments that don't fit the left item are ignored rather than rejecting the
                // whole combine.
                if (d == null || !Applies(d, li)) continue;

                int idx = list.FindIndex(x => x.Key == kv.Key);
                int lv = kv.Value;
                if (idx >= 0)
                {
                    int cur = list[idx].Value;
                    // Equal levels step up by one, capped at the maximum; unequal levels keep the
                    // higher one. For example, 3 and 3 give 4, 3 and 5 give 5, and 5 and 5 on a
                    // max-5 enchantment stay at 5.
                    lv = cur == kv.Value ? Mathf.Min(cur + 1, d.max) : Mathf.Max(cur, kv.Value);
                    if (lv == cur) continue;               // level maxed: skipped
                    list[idx] = new KeyValuePair<string, int>(kv.Key, lv);
                }
                else list.Add(new KeyValuePair<string, int>(kv.Key, lv));

                changed = true;
                // levels from a matching item cost twice as much as from a book
                cost += lv * (ebook ? 1 : 2);
            }
            // If nothing raised or added a level, no result is offered. Otherwise the cost is at
            // least 1. Sharpness 3 plus a book with sharpness 3 yields level 4 at a cost of 4;
            // from a matching sword the cost would be 8.
            if (!changed) return McStack.None;
            cost = Mathf.Max(1, cost);
            // The result keeps the left item's id at a count of 1 and carries the merged list.
            return new McStack(left.id, 1, Format(list));
        }
    }
}
