/*
 * These tests fire the bow through Shoot, which gives a bow with the named enchantments, selects
 * slot 2, spawns a lemurian 8 m ahead, aims at it and prints a first state before the draw script
 * runs. The start kit puts five arrows in slot 0. Arrows reads the slot 0 arrow count from every
 * state, and Read.Loss measures health lost since that first state. The stuck-arrow and skeleton
 * tests call Play.Run directly.
 */
using System.Linq;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 17 (bow and arrows) with the SteveArrow it fires, and the skeleton's arrows of job 28.
    public class BowTests
    {
        // The bow from `give` lands in slot 2, after 5 arrows; a lemurian 8 m ahead (80 hp, armor 0, 1 hp/s regen).
        static string Shoot(string ench, string draws) => Play.Run("give bow 1 " + ench + "; key 2; spawn LemurianBody 0 0 8; aimat 0 1.8 8; wait 0.1; state; "
            + draws, Play.Quiet + "[Inventario]\nKitInicial = arrow:5\n");
        /// <summary>
        /// Read.All with "slot 0" and "arrow x" captures the number after "arrow x", one value per
        /// printed state; a line such as "slot 0 arrow x5" gives 5.
        /// </summary>
        static float[] Arrows(string o) => Read.All(o, "slot 0", "arrow x");

        [Fact]
        public void FullDrawHitsTheMonsterWithACritAndUsesOneArrow()
        {
            // The three states fall before the draw, after 1.2 s of drawing, and after the
            // release, so the arrow is taken only when the shot leaves.
            var o = Shoot("", "press SecondarySkill; wait 1.2; state; release SecondarySkill; wait 0.6; state");
            Assert.Contains("held bow", o);
            Assert.Equal(new[] { 5f, 5f, 4f }, Arrows(o));
            Assert.True(Read.Loss(o, "LemurianBody", 2) > 70f); // (6 + up to 5) x 12 x 0.5, doubled by the crit
            Assert.Contains("sound snd_crit_1.wav", o);
        }

        [Fact]
        public void DrawTimeSetsTheShotAndATapFiresNothing()
        {
            // The 0.1 s tap neither spends an arrow nor deals damage, so only the later 0.5 s draw
            // counts. That is why the count goes 5, 5, 4 and the state after the tap shows zero
            // loss.
            var o = Shoot("", "press SecondarySkill; wait 0.1; release SecondarySkill; wait 0.6; state; press SecondarySkill; wait 0.5; release SecondarySkill; wait 0.6; state");
            Assert.Equal(new[] { 5f, 5f, 4f }, Arrows(o));
            Assert.Equal(0f, Read.Loss(o, "LemurianBody", 1));
            Assert.InRange(Read.Loss(o, "LemurianBody", 2), 14.4f, 15f); // 0.5 s: (0.25 + 1) / 3 x 6 x 12 x 0.5
            Assert.DoesNotContain("crit", o);
        }

        [Theory]
        [InlineData("power:5", 35.9f, 36.5f, 9f, 4)]   // x (1 + 0.25 x 6)
        [InlineData("punch:2", 13.4f, 14f, 12f, 4)]     // 400 + 2 x 1500 force
        [InlineData("flame:1", 15.7f, 16.3f, 9f, 4)]    // burns
        [InlineData("infinity:1", 13.4f, 14f, 9f, 5)]   // no arrow used
        public void EnchantedBowShot(string ench, float min, float max, float z, int arrows)
        {
            var o = Shoot(ench, "press SecondarySkill; wait 0.5; release SecondarySkill; wait 1.6; state");
            Assert.InRange(Read.Loss(o, "LemurianBody", 1), min, max);
            // The pattern skips two numbers after "pos" and captures the third, the z coordinate.
            // Only the punch row, with threshold 12, requires the lemurian pushed past its
            // threshold; the other rows use 9 and require it to stay at or below 9 from its start
            // at 8.
            Assert.True((Read.All(o, "LemurianBody", "pos \\S+ \\S+")[1] > z) == (z > 10f));
            Assert.Equal(arrows, Arrows(o)[1]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("infinity:1")]
        public void ArrowStuckInAWallIsPickedUpUnlessInfinity(string ench)
        {
            // A stone block at cell 0 0 3 (its face at z 2.88), shot at, then walked to.
            var o = Play.Run("give bow 1 " + ench + "; key 2; aimat 0.5 0 3; wait 0.1; tap SecondarySkill; wait 0.3; key 3; aimat 0.5 0.5 2.88; wait 0.1; "
                + "press SecondarySkill; wait 1.2; release SecondarySkill; wait 0.5; state; move 0 1; wait 0.4; move 0 0; wait 0.3; state",
                Play.Quiet + "[Inventario]\nKitInicial = arrow:5,stone\n");
            Assert.Contains("block 0 0 3 stone", o);
            Assert.Contains("sound snd_hit_stone_1.wav", o);
            // The arrow sticks in the stone's face at z 2.88. Without infinity it shows as a stuck
            // drop, and walking to it returns it, so the count goes from 4 back to 5 with a pop
            // sound. With infinity no arrow was spent, so none is left to pick up.
            bool pickup = ench == "";
            Assert.Equal(pickup, o.Contains("drop arrow x1 at 0.5 0.48 2.88 stuck"));
            Assert.Equal(pickup ? new[] { 4f, 5f } : new[] { 5f, 5f }, Arrows(o));
            Assert.Equal(pickup, o.Contains("sound snd_pop_1.wav"));
        }

        [Fact]
        public void SkeletonArrowHurtsThePlayer()
        {
            // Ten states 0.5 s apart give the skeleton 5 s to shoot from 12 m away. Since the
            // player starts at 130, any health below 125 in those states shows that an arrow hurt
            // them.
            var o = Play.Run("wait 0.1; spawn McSkeletonBody 0 0 12" + string.Concat(Enumerable.Repeat("; wait 0.5; state", 10)), Read.NoHunger);
            Assert.Contains("sound snd_pearl_throw_1.wav", o);
            Assert.True(Read.All(o, "player SteveBody").Min() < 125f);
        }
    }
}
