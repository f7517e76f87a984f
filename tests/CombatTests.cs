/*
 * Read turns the text printed by `state` into numbers, and the CombatTests use it to measure how
 * much health a body loses between states. Most tests start from Two, which spawns a lemurian in
 * front and a beetle beside it and prints a baseline state. Index 0 of every series is therefore
 * that baseline, and each later index matches the next state in the script. The tests check swing
 * charge, sweeps, crits, knockback, enchantments, the shield and feather falling through those
 * losses, together with sounds and positions.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Reads the printed `state`s: health (or another number after a word) of every line of a body, in order.
    static class Read
    {
        /// <summary>
        /// The name may run on in non-space characters, then the shortest stretch up to `what` is
        /// skipped and the following number, possibly negative, is captured. With the default
        /// "health" this yields one body's health in each state where it appears.
        /// </summary>
        public static float[] All(string o, string who, string what = "health") =>
            Regex.Matches(o, who + @"\S* .*?" + what + @" ?(-?[\d.]+)").Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        /// <summary>
        /// Index 0 is the first state in which the body appears, so Loss(o, who, i) is the health
        /// lost between that state and the i-th.
        /// </summary>
        public static float Loss(string o, string who, int i) => All(o, who)[0] - All(o, who)[i];
        public const string NoHunger = Play.Quiet + "[Fome]\nAtivar = false\n";
    }

    // Jobs 5 (attack with Primary) and 16 (shield).
    public class CombatTests
    {
        // Lemurian (80 hp, armor 0, 1 hp/s regen) in front, a beetle beside it; damageStat 12, wooden sword 4 points x 0.5.
        const string Two = "wait 0.1; spawn LemurianBody 0 0 1.5; spawn BeetleBody 2.2 0 1.5; aimat 0 1 1.5; wait 0.1; state; ";

        [Fact]
        public void TapSwingsAtOnceHitsAndSweepsTheMonsterBeside()
        {
            // The baseline state comes before the tap, so index 1 holds the single swing's damage,
            // with Cansaco 40 scaling the hunger cost enough to show up in saturation.
            var o = Play.Run(Two + "tap PrimarySkill; wait 0.1; state", Play.Quiet + "[Fome]\nCansaco = 40\n");
            Assert.InRange(Read.Loss(o, "LemurianBody", 1), 35.5f, 36.1f); // 12 x 4 x 0.5 + sweep 12 x 0.5 x (1 + 4 x 0.25)
            Assert.InRange(Read.Loss(o, "BeetleBody", 1), 11.5f, 12.1f);
            Assert.Contains("sound snd_sweep_1.wav", o);
            Assert.Equal(new[] { 5f, 4f }, Read.All(o, "food 20", "saturation")); // 0.1 exhaustion x 40
        }

        [Fact]
        public void ChargeRefillsBetweenSwingsAndAHeldButtonWaitsForIt()
        {
            var o = Play.Run(Two + "tap PrimarySkill; wait 0.2; screen; wait 0.1; state; tap PrimarySkill; wait 0.1; state");
            Assert.Contains("texSteve_gui_attack_progress.png 624 378 10.24 8", o); // 0.2 s of 0.625 s under the crosshair
            // 0.32 s after the first: 24 x (0.2 + 0.8 x 0.512^2), no sweep
            Assert.InRange(Read.Loss(o, "LemurianBody", 2) - Read.Loss(o, "LemurianBody", 1), 9.6f, 10.1f);
            // Between the second and third states the beetle only regenerates 0.1 hp at 1 hp/s,
            // which proves the weak second swing did not sweep.
            Assert.Equal(Read.All(o, "BeetleBody")[1] + 0.1f, Read.All(o, "BeetleBody")[2], 1);

            o = Play.Run(Two + "press PrimarySkill; wait 0.4; state; wait 0.4; state; wait 0.2; state");
            var hp = Read.All(o, "LemurianBody");
            Assert.Equal(hp[1] + 0.4f, hp[2], 1); // the held swing waits for 95 % of the charge
            Assert.InRange(hp[2] - hp[3], 33.8f, 34.6f); // 24 x (0.2 + 0.8 x 0.95^2) + sweep 12
        }

        [Theory]
        [InlineData("tp 0 2 0; wait 0.2", "crit", 36f)]             // falling: x1.5
        [InlineData("press Sprint; move 0 1; wait 0.2", "knockback", 24f)]
        [InlineData("press UtilitySkill; wait 0.2", "strong", 24f)]    // sneaking: no sweep
        public void FullSwingChoosesCritKnockbackOrNoSweep(string setup, string sound, float loss)
        {
            // States are taken 0.06 s and 0.36 s after the tap. Damage is read from the first,
            // while the z position in the later state shows how far the lemurian was pushed.
            var o = Play.Run(Two + setup + "; aim 0 -0.3 1; tap PrimarySkill; wait 0.06; state; wait 0.3; state");
            Assert.InRange(Read.Loss(o, "LemurianBody", 1), loss - 0.5f, loss + 0.1f);
            Assert.Contains("sound snd_" + sound + "_1.wav", o);
            Assert.Equal(80f, Read.All(o, "BeetleBody")[1]);
            var z = Read.All(o, "LemurianBody", "pos \\S+ \\S+");
            // Only the sprint setup may push the lemurian more than 2 m; both the crit and the
            // sneak swing must leave it in place.
            Assert.True(z[2] - z[0] > 2f == (sound == "knockback"), "pushed to " + z[2]);
        }

        [Fact]
        public void NoSwingAtAnAimedBlockOrWithTheInventoryOpen()
        {
            // A stone is placed at 0 0 2 with the lemurian behind it. Aiming at the stone must not
            // swing, and a tap with the inventory (key I) open must not swing either. Only after
            // Escape does a tap bring its health below 70.
            var o = Play.Run("wait 0.1; key 2; aimat 0.5 0 2; wait 0.1; tap SecondarySkill; wait 0.3; key 1; spawn LemurianBody 2 0 2.4; "
                + "aimat 0.48 0.96 2.4; wait 0.2; tap PrimarySkill; wait 0.3; state; aimat 2 1 2.4; key I; wait 0.1; tap PrimarySkill; wait 0.3; state; "
                + "key Escape; wait 0.1; tap PrimarySkill; wait 0.1; state", Play.Quiet + "[Inventario]\nKitInicial = wooden_sword,stone\n");
            Assert.Contains("block 0 0 2 stone", o);
            var hp = Read.All(o, "LemurianBody");
            Assert.Equal(new[] { 80f, 80f }, hp.Take(2));
            Assert.True(hp[2] < 70f);
        }

        [Theory]
        [InlineData("sharpness:5", 58.5f, 16.5f)]     // 4 + 0.5 x 5 + 0.5 points
        [InlineData("sweeping_edge:3", 50.4f, 26.4f)] // sweep 1 + 4 x (0.25 + 3 x 0.2)
        [InlineData("fire_aspect:2", 39f, 12f)]       // burns half of the 24 over 4 s
        [InlineData("knockback:2", 36f, 12f)]
        public void EnchantedSwordSwing(string ench, float lemurian, float beetle)
        {
            // The kit is emptied so that the given sword is the one held, and the single state 1 s
            // after the tap shows everything the swing did, burning included.
            var o = Play.Run("give wooden_sword 1 " + ench + "; " + Two + "tap PrimarySkill; wait 1; state",
                Play.Quiet + "[Inventario]\nKitInicial = \n");
            // Adding 1 hp back to each loss undoes the 1 hp/s regeneration over the 1 s wait.
            Assert.InRange(Read.Loss(o, "LemurianBody", 1) + 1f, lemurian - 0.6f, lemurian + 0.6f);
            Assert.InRange(Read.Loss(o, "BeetleBody", 1) + 1f, beetle - 0.3f, beetle + 0.3f);
            var p = Read.All(o, "LemurianBody", "pos \\S+ \\S+");
            Assert.True(p[1] - p[0] > 2f == (ench == "knockback:2"), "pushed to " + p[1]);
        }

        [Fact]
        public void ShieldInTheOffHandBlocksAZombieInFront()
        {
            // Tapping SpecialSkill moves the shield to the off hand, and after key 2 the sword is
            // held. Holding SecondarySkill then blocks the zombie for 3 s, so the player's health
            // must stay at 130.
            var o = Play.Run("wait 0.1; tap SpecialSkill; wait 0.1; key 2; spawn McZombieBody 0 0 3; aimat 0 1 3; press SecondarySkill; wait 3; state",
                Read.NoHunger + "[Inventario]\nKitInicial = shield,wooden_sword\n");
            Assert.Contains("offhand shield x1", o);
            Assert.Contains("held wooden_sword blocking", o);
            Assert.Equal(130f, Read.All(o, "player SteveBody")[0]);
            Assert.InRange(Regex.Matches(o, "sound snd_shield_block").Count, 1, 3); // once a hit, one hit a second at most
        }

        [Fact]
        public void ShieldTakesAHitFromBehindAndHalfOfABossHitInFront()
        {
            // Hit returns the first health below 130 among 25 states taken 0.1 s apart, which is
            // the damage of the first hit that got through. Aiming 0 0 -1 turns the shield away
            // from the zombie.
            float Hit(string kind, string aim) => 130f - Read.All(Play.Run("wait 0.1; spawn McZombieBody 0 0 2 " + kind + "; aim " + aim
                + "; press SecondarySkill" + string.Concat(Enumerable.Repeat("; wait 0.1; state", 25)), Read.NoHunger + "[Inventario]\nKitInicial = shield\n"),
                "player SteveBody").First(h => h < 130f);
            float behind = Hit("", "0 0 -1");
            Assert.True(behind > 5f);
            // A boss zombie hit in front, with the shield up, must cost half of a normal hit from
            // behind, within 0.3 hp.
            Assert.Equal(behind / 2f, Hit("boss", "0 0 1"), 0.3f);
        }

        [Fact]
        public void FeatherFallingBootsCutFallDamage()
        {
            // The boots are given, and the tap with slot 1 selected is expected to put them on. A
            // fall from y 40 then has 2.5 s to land before the player's health is read.
            float Loss(string ench) => 130f - Read.All(Play.Run("wait 0.1; give leather_boots 1 " + ench
                + "; key 1; wait 0.1; tap SecondarySkill; wait 0.1; tp 0 40 0; wait 2.5; state", Read.NoHunger + "[Inventario]\nKitInicial = \n"), "player SteveBody")[0];
            float plain = Loss(""), four = Loss("feather_falling:4");
            Assert.True(plain > 30f);
            Assert.InRange(four / plain, 0.45f, 0.55f); // 1 - 4 x 12 %
        }
    }
}
