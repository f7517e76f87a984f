/*
 * Drives real crafting through scripted clicks and checks what the screen and state dumps print,
 * then calls SteveCrafting.Match and Load directly on recipe data. The play tests only compare
 * printed text: each `> state` or `> screen` echo marks where that command's output starts. The
 * rule tests share SteveCrafting's static recipe table, so each match reloads the shipped recipes
 * first. The load test swaps in its own file and restores the shipped one in `finally`, so later
 * in-process tests still see it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 9: crafting in the inventory's 2x2 grid and at the table's 3x3 grid (1280x720, UI scale 2:
    // hotbar slot i at 496+36i,494; 2x2 cell at 676+36x,246+36y, result 788,266; 3x3 cell at
    // 540+36x,244+36y, result 728,280).
    public class CraftingTests
    {
        /// <summary>
        /// The "wait 0.1; " prefix lets the game settle before the first scripted input. The kit
        /// goes through Play.Kit into Play.Run's second argument, the same place other tests pass
        /// config text.
        /// </summary>
        static string Run(string kit, string script) =>
            Play.Run("wait 0.1; " + script, Play.Kit(kit));

        [Fact]
        public void LogBecomesPlanksAndTheTableMakesAWoodenPickaxe()
        {
            var o = Run("oak_log,crafting_table,stick:2",
                "key I; click 496 494; click 676 246; screen; click 788 266; state; click 496 494; key I; " +
                "key 2; key I; click 496 494; click 540 244 right; click 576 244 right; click 612 244 right; click 496 494; " +
                "click 568 494; click 576 280 right; click 576 316 right; screen; click 728 280; state");
            // Icons are drawn 16 px up and left of the click point in 32x32 boxes: the log clicked
            // at 676,246 draws at 660,230 and the result at 788,266 draws at 772,250.
            Assert.Contains("texSteve_gui_inventory.png 464 194 352 332", o);
            Assert.Contains("texSteve_block_oak_log.png 660 230 32 32", o);
            Assert.Contains("texSteve_block_oak_planks.png 772 250 32 32", o);
            Assert.Contains("cursor oak_planks x4", o);
            Assert.Contains("texSteve_gui_crafting_table.png 464 194 352 332", o);
            Assert.Contains("texSteve_item_wooden_pickaxe.png 712 264 32 32", o);
            // Only the text after the last `> state` is the final state, so planks and sticks
            // printed earlier do not count.
            var end = o.Substring(o.LastIndexOf("> state"));
            Assert.Contains("screen crafting held crafting_table", end);
            Assert.Contains("cursor wooden_pickaxe x1", end);
            Assert.Contains("slot 0 oak_planks x1", end);
            // Both sticks went into the recipe, so none remain on the cursor or in any slot.
            Assert.DoesNotContain("stick", end);
        }

        [Fact]
        public void ResultNeedsAFittingCursorShiftCraftsAllAndClosingReturnsTheGrid()
        {
            // charcoal (the torch's alternative to coal) over sticks; a log on the cursor blocks the take
            var o = Run("charcoal:2,stick:3,oak_log",
                "key I; click 496 494; click 676 246; click 532 494; click 676 282; click 568 494; click 788 266; state; " +
                "click 568 494; click 788 266 shift; key I; state");
            // `mid` spans the first `> state` up to the last one, so it holds only the state
            // printed while the log blocked the take.
            var mid = o.Substring(o.IndexOf("> state"), o.LastIndexOf("> state") - o.IndexOf("> state"));
            Assert.Contains("cursor oak_log x1", mid);
            Assert.DoesNotContain("torch", mid);
            var end = o.Substring(o.LastIndexOf("> state"));
            Assert.Contains("slot 0 torch x8", end);
            Assert.Contains("slot 1 stick x1", end);
            Assert.Contains("slot 2 oak_log x1", end);
            Assert.DoesNotContain("charcoal", end);
            Assert.DoesNotContain("cursor", end);
            Assert.Contains("sound snd_pop_1.wav", end);
        }
    }

    // SteveCrafting.Match and Load, called directly on recipes.txt as the build ships it.
    [Collection("InProcess")]
    public class CraftingRuleTests
    {
        /// <summary>
        /// The grid is read from a space-separated list of size*size cells, where "-" is an empty
        /// cell and any other key is a one-item stack. The result is "none" or "key xcount", so a
        /// wrong count shows in the failure message.
        /// </summary>
        static string Match(int size, string cells)
        {
            SteveCrafting.Load(AppContext.BaseDirectory);
            var grid = cells.Split(' ').Select(k => k == "-" ? McStack.None : new McStack(McItems.Id(k), 1)).ToArray();
            var r = SteveCrafting.Match(grid, size);
            return r.Empty ? "none" : r.Item.key + " x" + r.count;
        }

        [Fact]
        public void ShapedMirroredShapelessAndAlternativesMatchAnywhereInTheGrid()
        {
            // The stick recipe sits in the bottom two cells of the right column, so shapes must
            // match at any offset.
            Assert.Equal("stick x4", Match(3, "- - - - - oak_planks - - oak_planks"));
            Assert.Equal("wooden_axe x1", Match(3, "oak_planks oak_planks - stick oak_planks - stick - -"));
            // This is the previous axe mirrored and shifted one column right, and it gives the
            // same result.
            Assert.Equal("wooden_axe x1", Match(3, "- oak_planks oak_planks - oak_planks stick - - stick"));
            Assert.Equal("oak_planks x4", Match(2, "- - - oak_log"));
            Assert.Equal("flint_and_steel x1", Match(2, "flint - - iron_ingot"));
            Assert.Equal("torch x4", Match(2, "- coal - stick"));
            // Charcoal takes coal's place, and a 2x2-sized shape also matches inside the 3x3 grid.
            Assert.Equal("torch x4", Match(3, "- - charcoal - - stick - - -"));
            Assert.Equal("bow x1", Match(3, "string stick - string - stick string stick -"));
        }

        [Fact]
        public void WrongShapesExtraItemsAndMissingItemsMatchNothing()
        {
            Assert.Equal("none", Match(2, "- - - -"));
            // The pickaxe is missing its lower stick.
            Assert.Equal("none", Match(3, "oak_planks oak_planks oak_planks - stick - - - -"));
            // The second stick is at (0,2) instead of under the first, so the extra placement
            // breaks the shape.
            Assert.Equal("none", Match(3, "oak_planks oak_planks oak_planks - stick - stick - -"));
            Assert.Equal("none", Match(2, "oak_log oak_log - -"));
            Assert.Equal("none", Match(2, "flint iron_ingot stick -"));
            Assert.Equal("none", Match(2, "- iron_ingot - -"));
            // Stick above coal is the torch upside down, and it must not match.
            Assert.Equal("none", Match(2, "stick - coal -"));
            // Two planks on a diagonal do not form the vertical stick pair.
            Assert.Equal("none", Match(2, "oak_planks - - oak_planks"));
        }

        [Fact]
        public void LoadSkipsLinesWithUnknownItemsOrWrongCellCounts()
        {
            // A unique temp folder keeps parallel runs from sharing the file.
            var dir = Path.Combine(Path.GetTempPath(), "steve-recipes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the first line is expected to count as a crafting recipe. The torch line gives
            // one cell where the stick line gives two after the same "1 2". Other lines name an
            // item McItems does not know, or have "x" where a number goes. The raw_iron|raw_gold
            // line lists two inputs for one smelt result.
            File.WriteAllText(Path.Combine(dir, "recipes.txt"), string.Join("\n",
                "shaped stick 4 1 2 oak_planks oak_planks", "shaped torch 4 1 2 coal", "shaped nothing 1 1 1 stick",
                "shapeless book 1 paper unknown_item", "shaped bread x 3 1 wheat wheat wheat",
                "smelt iron_ingot 1 raw_iron|raw_gold", "smelt nothing 1 beef", "# a comment line"));
            try
            {
                SteveCrafting.Load(dir);
                Assert.Equal(1, SteveCrafting.Count);
                // Both alternatives of the | line are registered: raw_gold maps to iron_ingot, and
                // with raw_iron that makes 2 smelt entries.
                Assert.Equal(McItems.Id("iron_ingot"), SteveCrafting.Smelt[McItems.Id("raw_gold")]);
                Assert.Equal(2, SteveCrafting.Smelt.Count);
                // Loading from a folder with no recipes.txt leaves zero recipes rather than
                // keeping the previous set.
                SteveCrafting.Load(Path.Combine(dir, "missing"));
                Assert.Equal(0, SteveCrafting.Count);
            }
            finally { SteveCrafting.Load(AppContext.BaseDirectory); Directory.Delete(dir, true); }
        }
    }
}
