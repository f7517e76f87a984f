/*
 * Runs stages with a Steve and reads the blocks each `state` lists near the player, to check the
 * trees, rocks, sand and dirt placed on the ground. World builds a config with mobs off and the
 * counts for each kind. Blocks pulls the cell coordinates and key of every listed block.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 24: the blocks each stage with a Steve gets on its ground nodes.
    public class WorldTests
    {
        static string World(int trees, int rocks, int sands, int dirts) => "[Mobs]\nAtivar = false\n[Mundo]\nArvores = " + trees
            + "\nRochas = " + rocks + "\nAreia = " + sands + "\nTerra = " + dirts + "\n";

        // The blocks a `state` lists near the player: (x, y, z, key).
        static (int x, int y, int z, string key)[] Blocks(string state) => Regex.Matches(state, @"block (-?\d+) (-?\d+) (-?\d+) (\w+)")
            .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Value)).ToArray();

        [Fact]
        public void AStageGetsTreesRocksSandAndDirtAfterOneAndAHalfSecondsAndAnewOnTheNext()
        {
            // s[0] is the output before the first `state`. The checks at 1.4 s (s[1]) and 1.6 s
            // (s[2]) bracket the moment blocks appear. After `stage` the new stage is empty at
            // first (s[3]) and gets its own blocks 1.6 s later (s[4]).
            var s = Play.Run("wait 1.4; state; wait 0.2; state; stage; state; wait 1.6; state", World(60, 200, 100, 100)).Split("> state");
            Assert.Contains("blocks 0 near 0", s[1]);
            var first = Blocks(s[2]);
            foreach (var key in new[] { "oak_log", "oak_leaves", "stone", "coal_ore", "iron_ore", "sand", "dirt" })
                Assert.Contains(first, b => b.key == key);
            Assert.All(first, b => Assert.InRange(b.y, 0, 8));
            Assert.Contains("blocks 0 near 0", s[3]);
            var next = Blocks(s[4]);
            Assert.NotEmpty(next);
            Assert.NotEqual(first, next);
        }

        [Fact]
        public void NoBlocksWithGerarBlocosOffOrWithoutASteve()
        {
            Assert.Contains("blocks 0 near 0", Play.Run("wait 2; state"));
            // The first run uses the default config. The second turns blocks on but plays another
            // survivor.
            Assert.Contains("blocks 0 near 0", Play.Run("wait 2; state", World(60, 200, 100, 100), "--survivor Merc"));
        }

        [Fact]
        public void TreesAreLogColumnsUnderLeavesAtLeastTenMetresApart()
        {
            var blocks = Blocks(Play.Run("wait 1.6; state", World(300, 0, 0, 0)));
            Assert.All(blocks, b => Assert.Contains(b.key, new[] { "oak_log", "oak_leaves" }));
            // Columns well inside the listed 32 m, so their crowns are listed too.
            var trunks = blocks.Where(b => b.key == "oak_log" && Math.Sqrt(b.x * b.x + b.z * b.z) * 0.96 < 26)
                .GroupBy(b => (b.x, b.z)).ToList();
            Assert.True(trunks.Count >= 2);
            foreach (var t in trunks)
            {
                var ys = t.Select(b => b.y).OrderBy(y => y).ToArray();
                // Log heights must run 0, 1, 2… with no gaps.
                Assert.Equal(Enumerable.Range(0, ys.Length), ys);
                Assert.InRange(ys.Length, 4, 6);
                // A leaf block sits right above the top log, at y equal to the log count.
                Assert.Contains((t.Key.x, ys.Length, t.Key.z, "oak_leaves"), blocks);
                foreach (var u in trunks.Where(u => u != t))
                    Assert.True(Math.Sqrt(Math.Pow(u.Key.x - t.Key.x, 2) + Math.Pow(u.Key.z - t.Key.z, 2)) * 0.96 > 8.6);
            }
        }
    }
}
