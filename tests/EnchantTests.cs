/*
 * Calls SteveEnchant's enchanting-table and anvil rules in-process with item and stack values
 * built by two helpers. Costs and Generate take a seed, so those tests loop over many seeds and
 * assert bounds that must hold for every one.
 */
using System.Linq;
using Xunit;

namespace SteveSurvivor.Tests
{
    // The enchanting table's and anvil's rules (SteveEnchant), called directly.
    [Collection("InProcess")]
    public class EnchantTests
    {
        static McItem It(string key) => McItems.Get(key);
        /// <summary>
        /// The ench string lists "name:level" pairs separated by commas; null means no
        /// enchantments.
        /// </summary>
        static McStack St(string key, string ench = null) => new McStack(McItems.Id(key), 1, ench);

        [Fact]
        public void CostsGrowWithShelvesAndZeroWhatAnOptionCantReach()
        {
            // A stick gets three zero costs even at 15, so an item that cannot be enchanted offers
            // nothing.
            Assert.Equal(new int[3], SteveEnchant.Costs(It("stick"), 15, 7));
            for (int seed = 1; seed < 300; seed++)
            {
                var c = SteveEnchant.Costs(It("iron_sword"), 0, seed);
                // At 0, option 1 costs 1 or 2. Options 2 and 3 are either closed (0) or at least 2
                // and 3.
                Assert.InRange(c[0], 1, 2);
                Assert.True(c[1] == 0 || c[1] >= 2, "option 2 below 2");
                Assert.True(c[2] == 0 || c[2] >= 3, "option 3 below 3");
                Assert.Equal(30, SteveEnchant.Costs(It("iron_sword"), 15, seed)[2]);
                // xUnit compares the arrays element by element: a bow at 40 costs the same as at
                // 15, so values above 15 add nothing.
                Assert.Equal(SteveEnchant.Costs(It("bow"), 15, seed), SteveEnchant.Costs(It("bow"), 40, seed));
            }
        }

        [Fact]
        public void GenerateGivesOneForABookAndOnlyFittingLevelsForAnItem()
        {
            // Power 0 yields an empty list.
            Assert.Empty(SteveEnchant.Generate(It("iron_sword"), 0, 5));
            for (int seed = 1; seed < 300; seed++)
            {
                Assert.Single(SteveEnchant.Generate(It("book"), 30, seed));
                var g = SteveEnchant.Generate(It("iron_sword"), 30, seed);
                // The first generated entry is at its enchantment's max level; this also requires
                // the list to be non-empty.
                Assert.Equal(SteveEnchant.Get(g[0].Key).max, g[0].Value);   // power 30+ gives the max
                Assert.Equal(g.Count, g.Select(kv => kv.Key).Distinct().Count());
                foreach (var kv in g)
                {
                    // Only sword enchantments may appear on an iron sword, each at a level from 1
                    // to its max.
                    Assert.Contains(kv.Key, new[] { "sharpness", "knockback", "fire_aspect", "sweeping_edge" });
                    Assert.InRange(kv.Value, 1, SteveEnchant.Get(kv.Key).max);
                }
            }
        }

        /// <summary>
        /// Rows: equal sharpness 3 on both sides rises to 4 for 8. A book upgrades sharpness to 4,
        /// keeps knockback and drops protection, which does not apply, for 4. The null rows change
        /// nothing: both at max, a lower level on the right, a non-fitting book, nothing to add, a
        /// different item, or a book on the left.
        /// </summary>
        [Theory]
        [InlineData("iron_sword", "sharpness:3", "iron_sword", "sharpness:3", "sharpness:4", 8)]
        [InlineData("iron_sword", "knockback:1,sharpness:2", "enchanted_book", "sharpness:4,protection:2", "knockback:1,sharpness:4", 4)]
        [InlineData("iron_sword", null, "enchanted_book", "sharpness:1", "sharpness:1", 1)]
        [InlineData("iron_sword", "sharpness:5", "iron_sword", "sharpness:5", null, 0)]
        [InlineData("iron_sword", "sharpness:4", "iron_sword", "sharpness:2", null, 0)]
        [InlineData("iron_sword", null, "enchanted_book", "protection:2", null, 0)]
        [InlineData("iron_sword", null, "iron_sword", null, null, 0)]
        [InlineData("iron_sword", null, "diamond_sword", "sharpness:1", null, 0)]
        [InlineData("book", null, "enchanted_book", "sharpness:1", null, 0)]
        public void CombineMergesOnlyWhatChanges(string left, string le, string right, string re, string result, int cost)
        {
            var r = SteveEnchant.Combine(St(left, le), St(right, re), out int c);
            // An empty stack maps to null so no-result rows compare cleanly.
            Assert.Equal(result, r.Empty ? null : r.ench);
            // Rows with no result stop here and leave the cost unchecked.
            if (result == null) return;
            // The result keeps the left item's id with count 1.
            Assert.Equal((McItems.Id(left), 1, cost), (r.id, r.count, c));
        }
    }
}
