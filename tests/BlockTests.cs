/*
 * These tests drive the game with script strings passed to Play.Run along with a start kit from
 * Play.Kit (and sometimes an extra config section), then check substrings of the printed state
 * texts, which Play.States returns indexed by the order of the `state` commands in the script.
 * Each BlockTests script first places blocks by tapping SecondarySkill at aimed points, then
 * mines, places, opens or ignites them, and asserts on the block, drop, slot, screen and health
 * lines; Health pulls one body's health out of a state text. BreakRuleTests instead calls
 * SteveBlocks.BreakTime and CanHarvest directly on McItems entries, with no play script.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 6, 7, 8 and 23: mining, placing blocks, stations and TNT, played from the start kit.
    public class BlockTests
    {

        // The text each `state` printed, in order.

        static float Health(string state, string body) => float.Parse(Regex.Match(state,
            "body " + body + @"\S* team \w+ health ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void MiningStoneWithAWoodenPickaxeCracksItAndDropsCobblestone()
        {
            // The stone is placed at cell 2 0 0 and then mined with the wooden pickaxe, which
            // needs 1.125 s by BreakRuleTests. So at 0.5 s the block still stands, outlined and
            // showing a crack; at 1.0 s it still stands; by 1.3 s, when the button is released, it
            // is gone and cobblestone has dropped.
            var s = Play.States(Play.Run("wait 0.1; key 1; aimat 2 0 0.48; tap SecondarySkill; wait 0.3; key 2; aimat 2.4 0.5 0.48; "
                + "press PrimarySkill; wait 0.5; state; wait 0.5; state; wait 0.3; release PrimarySkill; state; move 1 0; wait 1; state",
                Play.Kit("stone,wooden_pickaxe")));
            Assert.Contains("outline 2 0 0", s[0]);
            Assert.Contains("crack 2 0 0 destroy_4.png", s[0]);
            Assert.Contains("block 2 0 0 stone", s[1]);
            Assert.Contains("blocks 0 near 0", s[2]);
            Assert.Contains("drop cobblestone x1", s[2]);
            // Slot 0 held the only stone, which was placed, so walking over the drop for 1 s puts
            // the picked-up cobblestone back into the empty slot 0.
            Assert.Contains("slot 0 cobblestone x1", s[3]);
        }

        [Fact]
        public void DropsFollowTheHarvestLevelAndTheBlocksDropRule()
        {
            // Bookshelf by hand, iron ore with a wooden then a stone pickaxe, lapis ore with a stone pickaxe.
            var s = Play.States(Play.Run("wait 0.1; key 1; aimat 2 0 0.48; tap SecondarySkill; wait 0.3; aimat -2 0 0.48; tap SecondarySkill; wait 0.3; "
                + "key 2; aimat 0.48 0 2; tap SecondarySkill; wait 0.3; key 3; aimat 0.48 0 -2; tap SecondarySkill; wait 0.3; "
                + "aimat 0.48 0.5 -2.4; press PrimarySkill; wait 2.4; key 4; aimat 2.4 0.5 0.48; wait 7.6; key 5; aimat -2.4 0.5 0.48; "
                + "wait 1.2; aimat 0.48 0.5 2.4; wait 1.2; release PrimarySkill; wait 1.5; state",
                Play.Kit("iron_ore:2,lapis_ore,bookshelf,wooden_pickaxe,stone_pickaxe")))[0];
            // All four blocks are gone, but only three drop lines are allowed. The first iron ore
            // is mined with the wooden pickaxe for 7.6 s, which covers the 7.5 s BreakRuleTests
            // gives for that pair, and the test expects it to yield nothing, as with CanHarvest's
            // false case for iron ore at pickaxe level 0.
            Assert.Contains("blocks 0 near 0", s);
            Assert.Contains("drop book x3", s);
            Assert.Contains("drop raw_iron x1", s);
            Assert.Matches(@"drop lapis_lazuli x[4-9] ", s);
            Assert.Equal(3, Regex.Matches(s, "drop ").Count);
            Assert.Matches(@"points [2-5]/7", s);
        }

        [Fact]
        public void EfficiencyShortensMiningAndFortuneMultipliesOreDrops()
        {
            // Six coal ores, each mined for 0.25 s with a diamond pickaxe (0.56 s without efficiency).
            var script = "seed 7; wait 0.1; give diamond_pickaxe 1 efficiency:5,fortune:3; key 1";
            // Each pair of points places one coal ore on the floor and then a second on top of it
            // by aiming at its upper face, so the six ores form three stacks of two.
            foreach (var p in new[] { "2 0 0.48", "2.4 0.96 0.48", "-2 0 0.48", "-2.4 0.96 0.48", "0.48 0 2", "0.48 0 -2" })
                script += "; aimat " + p + "; tap SecondarySkill; wait 0.3";
            script += "; key 2; press PrimarySkill";
            // The y values pick the cell to mine, since a cell is 0.96 high: 1.44 / 0.96 = 1.5
            // falls in cell 1 and 0.48 falls in cell 0. That way the upper ore of each stack is
            // mined before the one under it, each within its 0.25 s window.
            foreach (var p in new[] { "2.4 1.44 0.48", "2.4 0.48 0.48", "-2.4 1.44 0.48", "-2.4 0.48 0.48", "0.48 0.48 2.4", "0.48 0.48 -2.4" })
                script += "; aimat " + p + "; wait 0.25";
            var s = Play.States(Play.Run(script + "; release PrimarySkill; wait 0.1; state", Play.Kit("coal_ore:6")))[0];
            Assert.Contains("blocks 0 near 0", s);
            // The coal counts over all drop lines are summed. At least 7 means fortune gave at
            // least one ore more than one coal, and the upper bound of 24 is four per ore.
            Assert.InRange(Regex.Matches(s, @"coal x(\d+)").Sum(m => int.Parse(m.Groups[1].Value)), 7, 24);
        }

        [Fact]
        public void PlacingPutsTheBlockInFrontOfTheAimedFaceUsingOne()
        {
            // The first stone goes to cell 2 0 0. Aiming at y 0.96, its top face, puts the second
            // stone at 2 1 0. Aiming at x 1.92, its near face, puts the third at 1 0 0, so all
            // three stones leave slot 0.
            var s = Play.States(Play.Run("wait 0.1; key 1; aimat 2 0 0.48; tap SecondarySkill; wait 0.3; state; aimat 2.4 0.96 0.48; "
                + "tap SecondarySkill; wait 0.3; aimat 1.92 0.3 0.48; tap SecondarySkill; wait 0.3; state", Play.Kit("stone:3")));
            Assert.Contains("slot 0 stone x2", s[0]);
            Assert.Contains("block 2 0 0 stone", s[0]);
            foreach (var b in new[] { "block 2 0 0 stone", "block 2 1 0 stone", "block 1 0 0 stone", "blocks 3 " })
                Assert.Contains(b, s[1]);
            // With all three stones placed the stack is used up, so no slot 0 line should be
            // printed at all.
            Assert.DoesNotContain("slot 0", s[1]);
        }

        [Fact]
        public void NoBlockIsPlacedInsideThePlayerOrBeyondReach()
        {
            // The point 0.3 0 0.3 lies in the player's own cell and 6 0 0.48 lies in cell 6, which
            // the test takes as out of reach. Both taps must leave the world empty and the stack
            // at three.
            var s = Play.States(Play.Run("wait 0.1; key 1; aimat 0.3 0 0.3; tap SecondarySkill; wait 0.3; aimat 6 0 0.48; tap SecondarySkill; "
                + "wait 0.3; state", Play.Kit("stone:3")))[0];
            Assert.Contains("blocks 0 near 0", s);
            Assert.Contains("slot 0 stone x3", s);
        }

        [Fact]
        public void CraftingTableOpensOnATapAndSneakingPlacesTheHeldBlock()
        {
            // A plain tap on the table opens the crafting screen and leaves the stone in slot 1.
            // After Escape, holding UtilitySkill (sneaking) turns the same tap into placement, so
            // the stone lands on the table's near face at 1 0 0.
            var s = Play.States(Play.Run("wait 0.1; key 1; aimat 2 0 0.48; tap SecondarySkill; wait 0.3; key 2; aimat 2.4 0.5 0.48; wait 0.1; "
                + "tap SecondarySkill; wait 0.1; state; key Escape; wait 0.1; press UtilitySkill; wait 0.2; tap SecondarySkill; wait 0.3; "
                + "state", Play.Kit("crafting_table,stone")));
            Assert.Contains("screen crafting", s[0]);
            Assert.Contains("slot 1 stone x1", s[0]);
            Assert.Contains("screen none", s[1]);
            Assert.Contains("block 1 0 0 stone", s[1]);
            Assert.Contains("block 2 0 0 crafting_table", s[1]);
        }

        [Fact]
        public void EachStationOpensItsOwnScreenAndTheBedSleeps()
        {
            // The five stations are placed one per hotbar slot, on four sides and at the diagonal
            // cell 2 0 2, so that each can be aimed at separately.
            var script = "wait 0.1; key 1; aimat 2 0 0.48; tap SecondarySkill; wait 0.3; key 2; aimat -2 0 0.48; tap SecondarySkill; wait 0.3; "
                + "key 3; aimat 0.48 0 2; tap SecondarySkill; wait 0.3; key 4; aimat 0.48 0 -2; tap SecondarySkill; wait 0.3; "
                + "key 5; aimat 2 0 2; tap SecondarySkill; wait 0.3";
            // Each station is tapped, its state is printed, and Escape closes whatever opened. The
            // results arrive in placement order: furnace, smoker, enchanting table, anvil, bed.
            foreach (var p in new[] { "2.4 0.48 0.48", "-2.4 0.48 0.48", "0.48 0.3 2.4", "0.48 0.48 -2.4", "2.4 0.5 2.4" })
                script += "; aimat " + p + "; wait 0.1; tap SecondarySkill; wait 0.1; state; key Escape; wait 0.3";
            var s = Play.States(Play.Run(script, Play.Kit("furnace,smoker,enchanting_table,anvil,white_bed")));
            Assert.Contains("screen furnace", s[0]);
            Assert.Contains("screen smoker", s[1]);
            Assert.Contains("screen enchanting", s[2]);
            Assert.Contains("screen anvil", s[3]);
            // The bed opens no screen; instead the state line shows the player sleeping.
            Assert.Contains("screen none held none sleeping", s[4]);
        }

        // TNT at cell 2 (x 1.92-2.88), stone at 3 and another TNT at 4 beside it; a lemurian next to them.
        const string Tnt = "wait 0.1; key 1; aimat 4.2 0 0.48; tap SecondarySkill; wait 0.3; key 2; aimat 3.1 0 0.48; tap SecondarySkill; "
            + "wait 0.3; key 1; aimat 2.2 0 0.48; tap SecondarySkill; wait 0.3; spawn LemurianBody 3.5 0 2; key 3; aimat 2.4 0.48 0.48; "
            + "wait 0.1; tap SecondarySkill; wait 0.1; state; wait 1; state";

        [Fact]
        public void FlintAndSteelPrimesTntThatBlowsUpMonstersBlocksAndOtherTnt()
        {
            // With [TNT] Pavio set to 1, the state taken 0.1 s after ignition shows the TNT
            // removed as a block and primed at x 2.4. The state taken 1 s later shows the blast,
            // which drops cobblestone from the stone at 3, kills the lemurian and primes the
            // second TNT at cell 4, whose centre is 4 x 0.96 + 0.48 = 4.32. After 2 more seconds
            // that TNT has gone off too, and nothing primed is left.
            var s = Play.States(Play.Run(Tnt + "; wait 2; state", Play.Kit("tnt:2,stone,flint_and_steel", "[TNT]\nPavio = 1\n")));
            Assert.DoesNotContain("block 2 0 0", s[0]);
            Assert.Contains("primed tnt at 2.4", s[0]);
            Assert.Contains("block 3 0 0 stone", s[0]);
            Assert.Contains("sound snd_explode_1.wav", s[1]);
            Assert.Contains("blocks 0 near 0", s[1]);
            Assert.Contains("drop cobblestone x1", s[1]);
            Assert.Contains("health 0/80", s[1]);
            Assert.Contains("primed tnt at 4.32", s[1]);
            Assert.Contains("sound snd_explode_1.wav", s[2]);
            Assert.DoesNotContain("primed tnt", s[2]);
        }

        [Fact]
        public void TheBlastReachesRaioForDamageAndRaioDeBlocosForBlocks()
        {
            // The stone at 3 0 0 is 1 cell away (always inside 0.7 x 3), the one at 2 0 -3 is 3 cells away.
            var script = "wait 0.1; key 2; aimat 2.4 0 -2.4; tap SecondarySkill; wait 0.3; spawn BeetleBody 12 0 0.5; " + Tnt;
            // The beetle at x 12 is about 9.6 m from the TNT at x 2.4, beyond the Raio of 8, so
            // its health must stay at 80. RaioDeBlocos 3 spares the stone at 2 0 -3 but takes the
            // one at 3 0 0, and the lemurian's loss must fall between 22 and 24.5 with Dano 2.
            var s = Play.States(Play.Run(script, Play.Kit("tnt:2,stone:2,flint_and_steel", "[TNT]\nPavio = 1\nDano = 2\nRaio = 8\nRaioDeBlocos = 3\n")));
            Assert.Contains("block 2 0 -3 stone", s[1]);
            Assert.DoesNotContain("block 3 0 0", s[1]);
            Assert.InRange(80f - Health(s[1], "LemurianBody"), 22f, 24.5f);
            Assert.Equal(80f, Health(s[1], "BeetleBody"));
        }
    }

    // BreakTime and CanHarvest are pure rules over the item registry.
    [Collection("InProcess")]
    public class BreakRuleTests
    {
        /// <summary>
        /// Each row gives a block, the held item (null for bare hands), an efficiency level and the
        /// expected seconds. The rows cover bare hands, the right tool, a tool too weak to harvest
        /// (iron ore with the wooden pickaxe takes 7.5 s, as long as stone by hand), a sword on
        /// leaves, and near-instant TNT.
        /// </summary>
        [Theory]
        [InlineData("stone", "wooden_pickaxe", 0, 1.125f)]
        [InlineData("stone", null, 0, 7.5f)]
        [InlineData("stone", "iron_pickaxe", 2, 0.2045f)]
        [InlineData("coal_ore", "golden_pickaxe", 0, 0.375f)]
        [InlineData("obsidian", "diamond_pickaxe", 0, 9.375f)]
        [InlineData("iron_ore", "wooden_pickaxe", 0, 7.5f)]
        [InlineData("oak_leaves", "iron_sword", 3, 0.2f)]
        [InlineData("dirt", "stone_shovel", 0, 0.1875f)]
        [InlineData("oak_log", null, 0, 3f)]
        [InlineData("tnt", null, 0, 0.05f)]
        public void BreakTimeFollowsToolLevelHarvestAndEfficiency(string block, string held, int efficiency, float seconds)
        {
            var time = SteveBlocks.BreakTime(McItems.Get(block), held == null ? null : McItems.Get(held), efficiency);
            // Comparing to 3 decimal places lets rounded figures such as 0.2045 pass.
            Assert.Equal(seconds, time, 3);
        }

        [Theory]
        [InlineData("iron_ore", "pickaxe", 1, true)]
        [InlineData("iron_ore", "pickaxe", 0, false)]
        [InlineData("stone", "axe", 3, false)]
        [InlineData("oak_leaves", null, -1, true)]
        public void CanHarvestNeedsTheBlocksToolAndLevel(string block, string tool, int level, bool ok)
        {
            // The rows show the two rules the method keeps: the tool kind must match (stone fails
            // with an axe even at level 3) and the level must be high enough (iron ore passes at 1
            // and fails at 0). Leaves pass with no tool at level -1.
            Assert.Equal(ok, SteveBlocks.CanHarvest(McItems.Get(block), tool, level));
        }
    }
}
