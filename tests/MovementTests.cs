/*
 * Drives the game through Play.Run scripts to check sneaking, elytra gliding, ender pearls,
 * firework rockets and the F5 camera, then reads the printed output back. Each script ends its
 * checkpoints with `state` or `camera`. Play.States and Pos both list those `state` results in
 * script order, so index n of either array is the nth `state`. GlideTickTests calls
 * SteveGlide.Tick directly and compares single steps against exact vectors.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 19 (sneak), 20 (elytra), 21 (ender pearl), 22 (firework rocket) and 30 (first person).
    public class MovementTests
    {
        // The player's position in each `state`.
        static Vector3[] Pos(string o) => Regex.Matches(o, @"player \S+ pos (\S+) (\S+) (\S+) ")
            .Select(m => new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value))).ToArray();
        /// <summary>
        /// Parses with the invariant culture so "2.4" reads the same under any machine locale; Pos
        /// feeds each captured coordinate through it.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Elytra worn (slot 0), then Jump in the air 30 m up.
        const string Glide = "wait 0.1; aim 1 0 0; tap SecondarySkill; tp 0 30 0; wait 0.1; tap Jump; wait 1; state; ";

        [Fact]
        public void SneakingSlowsToAThirdAndStopsAtTheBlockEdge()
        {
            // The stone placed by aiming at 2.4 0 0 fills x 1.92..2.88, z 0..0.96, and the player
            // starts at its top centre (2.4, 0.96, 0.48). At 2.1 m/s, 1.5 s of diagonal walking
            // covers about 3.15 m, far more than the 0.48 m to each edge, so only the edge stop
            // keeps the feet on the block.
            var o = Play.Run("wait 0.1; aimat 2.4 0 0; tap SecondarySkill; wait 0.3; tp 2.4 0.96 0.48; wait 0.3; press UtilitySkill; press Sprint; "
                + "move 1 1; wait 1.5; state; move -1 -1; wait 2; state; release UtilitySkill; wait 1; state", Play.Kit("stone:8"));
            var s = Play.States(o);
            var p = Pos(o);
            Assert.Contains("moveSpeed 2.1 ", s[0]); // 30 % of 7, sprint held but ignored
            Assert.Contains("sneaking", s[0]);
            // on the block (x 1.92..2.88, z 0..0.96, top 0.96): stopped at its edges both ways
            Assert.Equal(0.96f, p[0].y);
            Assert.InRange(p[0].x, 2.4f, 2.88f);
            Assert.InRange(p[0].z, 0.48f, 0.96f);
            Assert.Equal(0.96f, p[1].y);
            Assert.InRange(p[1].x, 1.92f, 2.4f);
            Assert.InRange(p[1].z, 0f, 0.48f);
            // 10.15 is 1.45 times the base 7. The move -1 -1 from the second leg is still given,
            // so once sneaking ends the edge stop no longer holds the player, who walks off onto
            // the ground at y 0.
            Assert.Contains("moveSpeed 10.15 ", s[2]); // released: sprinting again, and off the block
            Assert.DoesNotContain("sneaking", s[2]);
            Assert.Equal(0f, p[2].y);
        }

        [Fact]
        public void JumpInTheAirWithElytraGlidesAndARocketBoostsIt()
        {
            // Glide leaves the elytra worn and the player gliding at 30 m (s[0]). Key 2 picks the
            // rockets in slot 1. Two taps 0.3 s apart use two rockets (s[1]), then 8 s aimed 45°
            // down bring the player to the ground (s[2]).
            var o = Play.Run(Glide + "key 2; tap SecondarySkill; wait 0.3; tap SecondarySkill; wait 0.2; state; aim 1 -1 0; wait 8; state",
                Play.Kit("elytra,firework_rocket:8"));
            var s = Play.States(o);
            var p = Pos(o);
            Assert.Contains("armor chest elytra x1", s[0]);
            Assert.Contains("gliding", s[0]);
            Assert.True(p[0].y > 29f, "no gravity while gliding: " + p[0].y);
            Assert.Contains("slot 1 firework_rocket x7", s[1]); // the second rocket came while the boost ran
            Assert.Contains("sound snd_firework_launch_", s[1]);
            // From s[0] to s[1] only 0.5 s pass, so more than 10 m forward means an average above
            // 20 m/s.
            Assert.True(p[1].x - p[0].x > 10f, "boost: " + (p[1].x - p[0].x));
            Assert.DoesNotContain("gliding", s[2]); // landed
            Assert.Equal(0f, p[2].y);
        }

        [Fact]
        public void GlideNeedsTheElytraAndEndsWhenItComesOff()
        {
            // The first air jump comes with nothing on the chest, so s[0] must not glide. The
            // SecondarySkill tap with slot 0 held puts the elytra on, and the next jump glides
            // (s[1]). Key 2 then puts the chestplate on, and the elytra goes back to slot 1
            // (s[2]).
            var o = Play.Run("wait 0.1; tp 0 60 0; wait 0.1; tap Jump; wait 0.2; tap Jump; wait 0.1; state; aim 1 0 0; tap SecondarySkill; "
                + "tap Jump; wait 0.5; state; key 2; tap SecondarySkill; wait 0.1; state; wait 0.6; state", Play.Kit("elytra,diamond_chestplate"));
            var s = Play.States(o);
            var p = Pos(o);
            Assert.DoesNotContain("gliding", s[0]);
            Assert.Contains("gliding", s[1]);
            Assert.Contains("armor chest diamond_chestplate x1", s[2]);
            Assert.Contains("slot 1 elytra x1", s[2]);
            Assert.DoesNotContain("gliding", s[2]);
            // In the 0.6 s after the elytra comes off the player must drop more than 3 m, much
            // more than a glide loses in that time.
            Assert.True(p[2].y - p[3].y > 3f, "falls again: " + (p[2].y - p[3].y));
        }

        [Fact]
        public void PearlArcsAndTeleportsWhereItLandsOncePerSecond()
        {
            // The second tap comes 0.5 s after the first and must not throw, so s[0] still shows 3
            // pearls. The tap 3.1 s after the first throw does throw (s[2]). The player's x stays
            // 0 while the pearl flies and jumps to the landing point by s[1].
            var o = Play.Run("wait 0.1; aim 1 0.3 0; tap SecondarySkill; wait 0.5; tap SecondarySkill; wait 0.1; state; wait 2; state; "
                + "wait 0.5; tap SecondarySkill; wait 0.1; state", Play.Kit("ender_pearl:4"));
            var s = Play.States(o);
            var p = Pos(o);
            Assert.Contains("slot 0 ender_pearl x3", s[0]);
            Assert.Contains("sound snd_pearl_throw_", s[0]);
            Assert.Equal(0f, p[0].x);
            // Aim (1, 0.3, 0) normalised is about (0.958, 0.287): 26.8 m/s forward and 8.0 + 2 =
            // 10 m/s up. With gravity 11 that keeps a pearl aloft about 1.8 s from ground level,
            // and a little longer from above it, which is roughly 50 m.
            Assert.InRange(p[1].x, 50f, 56f); // 28 m/s along the aim + 2 up, gravity 11
            Assert.Equal(0f, p[1].y);
            Assert.Contains("slot 0 ender_pearl x2", s[2]);
        }

        [Fact]
        public void PearlStopsInFrontOfAWallOrWhereItIsAfter4Seconds()
        {
            // Key 2 selects the stone, and the first two taps stack two blocks at cell x 2, a wall
            // whose near face is at x 1.92. Key 1 selects the pearls and the first throw hits that
            // face. After a 1 s wait for the per-second limit, a pearl thrown straight up is
            // checked at 3.9 s, still in flight, and again at 4.1 s.
            var o = Play.Run("wait 0.1; key 2; aimat 2.4 0 0.48; tap SecondarySkill; wait 0.3; aimat 2.4 0.96 0.48; tap SecondarySkill; wait 0.3; "
                + "key 1; aimat 2.88 1.4 0.48; tap SecondarySkill; wait 0.5; state; aim 0 1 0; wait 1; tap SecondarySkill; wait 3.9; state; wait 0.2; state",
                Play.Kit("ender_pearl:4,stone:2"));
            var p = Pos(o);
            Assert.InRange(p[0].x, 1.1f, 1.5f); // the wall's face at 1.92, less 0.6
            Assert.True(p[1].y < 5f);
            // 30 × 4 − 0.5 × 11 × 4² = 120 − 88 = 32 m.
            Assert.InRange(p[2].y, 30f, 36f);    // 30 m/s up for 4 s under gravity 11
        }

        [Fact]
        public void RocketUsedOnABlockLaunchesRisesAndBursts()
        {
            // The rocket is aimed 45° down at the ground beside the player. The two `effects`
            // dumps at 1.3 s and 1.7 s after the launch bracket the burst.
            var o = Play.Run("wait 0.1; aim 1 -1 0; tap SecondarySkill; wait 0.1; state; wait 1.2; effects; wait 0.4; effects",
                Play.Kit("firework_rocket:4"));
            Assert.Contains("slot 0 firework_rocket x3", o);
            Assert.Contains("sound snd_firework_launch_", o);
            Assert.Matches(@"fx SteveFx_particle_spark_\d.png .* x1[2-9]", o); // the burst: 12 sparks at once
        }

        [Fact]
        public void RocketNeedsABlockWithinReach()
        {
            // Straight up finds no block. Aim (1, −0.1, 0) drops only 0.1 per metre forward, so
            // from about eye height it meets the ground some 15 m out, beyond reach; neither tap
            // may use a rocket.
            var o = Play.Run("wait 0.1; aim 0 1 0; tap SecondarySkill; wait 0.3; aim 1 -0.1 0; tap SecondarySkill; wait 0.3; state",
                Play.Kit("firework_rocket:4"));
            Assert.Contains("slot 0 firework_rocket x4", o); // the sky, then the ground 15 m away
            Assert.DoesNotContain("firework_launch", o);
        }

        [Fact]
        public void F5SwitchesToFirstPersonWithTheHeldItemInHand()
        {
            var o = Play.Run("wait 0.1; key F5; wait 0.3; camera; key 3; wait 0.1; camera; key F5; wait 0.3; camera");
            // Skip(1) drops the output before the first `camera`, so c[i] holds the ith `camera`
            // result plus everything printed up to the next one.
            var c = o.Split("> camera").Skip(1).ToArray();
            Assert.Contains("camera at 0 1.55 0.05 first person, model shadows only 8/9", c[0]); // eyes 1.55 above the feet
            Assert.Contains("view Item tex texSteve_item_wooden_sword.png", c[0]);
            Assert.Contains("view Item tex texSteve_item_bow.png", c[1]);
            Assert.Contains("camera at 0 1.4 -8 third person, model shadows only 0/9", c[2]);
            Assert.DoesNotContain("view", c[2]);
        }

        [Fact]
        public void F5WaitsForTheScreenToCloseAndDeathReturnsToThirdPerson()
        {
            // The first F5 comes while the inventory screen (key I) is open and must be ignored.
            // F5 after closing it switches to first person. Four creepers 2 m away on each side
            // then kill the player. The `state` output falls in c[1] because it comes before the
            // last `camera`, and that is why " dead " is checked there.
            var o = Play.Run("wait 0.1; key I; key F5; wait 0.1; camera; key I; key F5; wait 0.3; camera; spawn McCreeperBody 2 0 0; "
                + "spawn McCreeperBody -2 0 0; spawn McCreeperBody 0 0 2; spawn McCreeperBody 0 0 -2; wait 2; state; camera",
                Play.Quiet + "[Fome]\nAtivar = false\n");
            var c = o.Split("> camera").Skip(1).ToArray();
            Assert.Contains("third person", c[0]);
            Assert.Contains("first person", c[1]);
            Assert.Contains(" dead ", c[1]);
            Assert.Contains("third person, model shadows only 0/9", c[2]);
            Assert.DoesNotContain("view", c[2]);
        }
    }

    // SteveGlide.Tick: one 0.05 s step of the glide, velocity in blocks per tick.
    [Collection("InProcess")]
    public class GlideTickTests
    {
        /// <summary>
        /// Passes when the difference vector is shorter than 1e-4 and prints both vectors
        /// otherwise.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) =>
            Assert.True((want - got).magnitude < 1e-4f, "want " + want.x + " " + want.y + " " + want.z + ", got " + got.x + " " + got.y + " " + got.z);

        [Fact]
        public void FallingTurnsIntoSpeedAlongTheLook()
        {
            // Every expected vector fits a raw step scaled by 0.99 horizontally and 0.98
            // vertically. The dive gives −0.08 × 0.98 = −0.0784. In the turn, z is 0.9 × 0.99 =
            // 0.891 and x is (0.1 + 0.0018) × 0.99 = 0.100782.
            Near(new Vector3(0.001782f, -0.01764f, 0f), SteveGlide.Tick(Vector3.zero, Vector3.right, false)); // level: sinks 0.02, part goes forward
            Near(new Vector3(0f, -0.0784f, 0f), SteveGlide.Tick(Vector3.zero, Vector3.down, false));            // a dive: 0.08
            Near(new Vector3(0.100782f, -0.01764f, 0.891f), SteveGlide.Tick(Vector3.forward, Vector3.right, false)); // turns 10 % toward the look
        }

        [Fact]
        public void PitchingUpTradesSpeedForLiftAndBoostPullsTowardTheLook()
        {
            var up = new Vector3(1f, 1f, 0f).normalized;
            Near(new Vector3(0.967026f, 0.042149f, 0f), SteveGlide.Tick(Vector3.right, up, false));
            // Boosting from rest along the look gives about 0.85 forward in one step, hundreds of
            // times the 0.001782 of the same step without the boost.
            Near(new Vector3(0.850891f, -0.00882f, 0f), SteveGlide.Tick(Vector3.zero, Vector3.right, true));
        }
    }
}
