using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 15 (hunger and eating), 18 (armor) and 27 (bed).
    public class SurvivalTests
    {
        // Cansaco 400: a swing costs 0.1 x 400 = 40 exhaustion = 10 points (saturation 5 first, then food).
        const string Swing = "aim 0 1 0; tap PrimarySkill; wait 0.7; ";
        const string Eat = "press SecondarySkill; wait 1.7; release SecondarySkill; wait 0.1; ";
        // A creeper blast: about a third of Steve's health, and the creeper is gone.
        const string Blast = "wait 0.1; spawn McCreeperBody 3 0 0; wait 4; tp 0 0 0; ";
        // A bed placed in front of Steve (cell 2 0 0), and a tap on it.
        const string Bed = "aimat 2.4 0 0; tap SecondarySkill; wait 0.2; ";
        const string Rest = "aimat 2.4 0.3 0.48; tap SecondarySkill; wait 0.5; state; ";


        // The text after each `state`, and the player's health in each.
        static float[] Hp(string o) => Regex.Matches(o, @"player \S+ pos \S+ \S+ \S+ health ([\d.]+)")
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void HungrySteveEatsTheHeldBreadIn1_6Seconds()
        {
            var s = Play.States(Play.Run("wait 0.1; " + Swing + "state; key 1; press SecondarySkill; wait 1.5; state; wait 0.2; state",
                Play.Quiet + "[Fome]\nCansaco = 400\n"));
            Assert.Contains("food 15 saturation 0", s[0]);
            Assert.Contains("slot 0 bread x6", s[1]);
            Assert.Contains("held bread eating", s[1]);
            Assert.Contains("sound snd_eat_", s[1]);
            Assert.Contains("food 20 saturation 6", s[2]); // bread: 5 food, 6 saturation
            Assert.Contains("slot 0 bread x5", s[2]);
            Assert.Contains("sound snd_burp_", s[2]);
        }

        [Fact]
        public void EatingNeedsHungerAndTheWholeChew()
        {
            var s = Play.States(Play.Run("wait 0.1; key 1; press SecondarySkill; wait 2; state; release SecondarySkill; "
                + Swing + "press SecondarySkill; wait 1.2; release SecondarySkill; wait 0.5; state", Play.Quiet + "[Fome]\nCansaco = 400\n"));
            Assert.Contains("food 20 saturation 5", s[0]); // full: the bread is only held
            Assert.DoesNotContain("eating", s[0]);
            Assert.DoesNotContain("snd_eat", s[0]);
            Assert.Contains("food 15 saturation 0", s[1]); // let go before 1.6 s: nothing eaten
            Assert.Contains("slot 0 bread x6", s[1]);
        }

        [Fact]
        public void FoodLevelDecidesWhetherHealthDrainsReturnsSlowlyOrFast()
        {
            var o = Play.Run("wait 0.1; " + Swing + Swing + Swing + "press Sprint; move 1 0; wait 0.5; state; move 0 0; release Sprint; "
                + "wait 8; state; wait 72; state; key 2; " + Eat + Eat + "state; wait 4.5; state; key 3; " + Eat + "state; wait 4.5; state; "
                + "key 4; " + Eat + "state; wait 1; state",
                Play.Kit("wooden_sword,cooked_beef:2,chicken,bread", "[Fome]\nCansaco = 400\n"));
            var s = Play.States(o);
            var hp = Hp(o);
            Assert.Contains("food 0", s[0]);
            Assert.Contains("moveSpeed 7 ", s[0]); // sprint held, but 6 food or less: no sprint bonus
            Assert.Contains("noSprint", s[0]);
            Assert.InRange(hp[1], 110f, 124f);     // starving: 5 % every 4 s...
            Assert.Equal(13f, hp[2]);              // ...down to 10 %
            Assert.Contains("food 16", s[3]);      // two steaks: 16 food, no regeneration
            Assert.Equal(hp[3], hp[4]);
            Assert.Contains("food 18", s[5]);      // raw chicken: 18, 5 % every 4 s
            Assert.Equal(6.5f, hp[6] - hp[5], 1);
            Assert.Contains("food 20", s[7]);      // bread: full and saturated, 5 % every 0.5 s
            Assert.Equal(13f, hp[8] - hp[7], 1);
            Assert.DoesNotContain("noSprint", s[8]);
        }

        [Fact]
        public void WithHungerOffTheBodyRegeneratesAndFoodHealsByConfig()
        {
            var o = Play.Run(Blast + "press Sprint; move 1 0; wait 1; move 0 0; release Sprint; state; wait 2; state; key 1; " + Eat + "state",
                Play.Kit("bread:6", "[Fome]\nAtivar = false\n[Sobrevivencia]\nCuraPorPontoDeFome = 0.02\n"));
            var hp = Hp(o);
            Assert.Contains("food 20 saturation 5", Play.States(o)[0]); // running costs nothing
            Assert.InRange(hp[1] - hp[0], 2.5f, 3.5f);              // 1.5 hp/s of its own
            Assert.Contains("slot 0 bread x5", Play.States(o)[2]);        // eaten at full food
            Assert.Equal(13f, hp[2] - hp[1] - (hp[1] - hp[0]) * 0.9f, 0); // 5 food x 0.02 x 130, plus 1.8 s of regen
        }

        [Fact]
        public void ArmorPutOnWithSecondaryRaisesArmorAndShowsOnTheModel()
        {
            var o = Play.Run("wait 0.1; aim 0 1 0; key 1; tap SecondarySkill; wait 0.1; key 2; tap SecondarySkill; wait 0.1; key 3; "
                + "tap SecondarySkill; wait 0.1; key 4; tap SecondarySkill; wait 0.1; state; model", Play.Kit("diamond_helmet,diamond_chestplate,diamond_leggings,diamond_boots"));
            Assert.Contains("armor 106 ", o); // 10 + 20 points x 4 + toughness 4 x 2 x 2
            Assert.Contains("armor helmet diamond_helmet x1", o);
            Assert.Contains("armor boots diamond_boots x1", o);
            Assert.Equal(4, Regex.Matches(o, "sound snd_equip_diamond_").Count);
            Assert.Equal(9, Regex.Matches(o, @"/Armor\d .* tex texSteve_armor_diamond").Count); // head, body, arms, legs, feet
        }

        [Fact]
        public void EachSlotAddsPointsTimesConfigAndOnlyDiamondAddsToughness()
        {
            var s = Play.States(Play.Run("wait 0.1; aim 0 1 0; key 1; tap SecondarySkill; key 2; tap SecondarySkill; wait 0.1; state; "
                + "key 3; tap SecondarySkill; wait 0.1; state; key 4; tap SecondarySkill; wait 0.1; state",
                Play.Kit("iron_chestplate,diamond_boots,diamond_chestplate,elytra", "[Sobrevivencia]\nArmaduraPorPonto = 2\n")));
            Assert.Contains("armor 32 ", s[0]);                // 10 + (6 + 3) x 2 + 2 x 2
            Assert.Contains("armor 40 ", s[1]);                // the diamond chestplate takes the iron one's place
            Assert.Contains("slot 2 iron_chestplate x1", s[1]);
            Assert.Contains("armor 20 ", s[2]);                // elytra: no points
            Assert.Contains("slot 3 diamond_chestplate x1", s[2]);
        }

        [Fact]
        public void RestingOnABedHealsFullyThenWaitsTheInterval()
        {
            var o = Play.Run(Blast + Bed + Rest + "screen; wait 2.7; state; screen; aimat 2.4 0 0.48; tap SecondarySkill; wait 0.1; screen",
                Play.Kit("white_bed", "[Fome]\nAtivar = false\n[Cama]\nIntervalo = 30\n"));
            var s = Play.States(o);
            Assert.Contains("sleeping", s[0]);
            Assert.InRange(Hp(o)[0], 0f, 120f);
            Assert.Contains("white 0 0 1280 720", s[0]); // the screen darkens
            Assert.Contains("health 130/130", s[1]);
            Assert.Contains("text \"Voce descansou e recuperou a vida\"", s[1]);
            Assert.Contains("text \"Voce so pode descansar de novo em 30 s\"", s[1]);
        }

        [Fact]
        public void BedRefusesNearHostilesAndMovingOrBeingHurtWakes()
        {
            var o = Play.Run("wait 0.1; " + Bed + "spawn LemurianBody 0 0 7; spawn McPigBody 2 0 -2; " + Rest + "screen; "
                + "tp 2.4 0 -4; wait 0.1; " + Rest + "move 1 0; wait 0.4; move 0 0; state; screen; "
                + Rest + "spawn McCreeperBody 5 0 0.5; wait 2; state; screen", Play.Kit("white_bed"));
            var s = Play.States(o);
            Assert.DoesNotContain("sleeping", s[0]); // the lemurian 7 m away
            Assert.Contains("\"Voce nao pode descansar agora; ha monstros por perto\"", s[0]);
            Assert.Contains("sleeping", s[1]);       // 11 m away; the pig doesn't count
            Assert.DoesNotContain("sleeping", s[2]);
            Assert.Contains("\"Voce acordou\"", s[2]);
            Assert.Contains("sleeping", s[3]);       // woken early: no interval
            Assert.DoesNotContain("sleeping", s[4]); // the creeper's blast
            Assert.Contains("\"Voce acordou\"", s[4]);
            Assert.True(Hp(o)[4] < 130f);
        }
    }
}
