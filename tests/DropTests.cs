using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 25 (drops of killed monsters, picked up by walking over them) and 26 (XP from kills).
    public class DropTests
    {
        const string Q = "[Mundo]\nGerarBlocos = false\n[Mobs]\nAtivar = false\n[Fome]\nAtivar = false\n[Inventario]\n";

        // A Lemurian (elite or boss by the tag) 3 m in front, hit until it is dead.
        static string Kill(string tag = "") => "spawn LemurianBody 0 0 3 " + tag + "; wait 0.1; aimat 0 1 3"
            + string.Concat(Enumerable.Repeat("; tap PrimarySkill; wait 1", 5)) + "; wait 2; state; ";


        // The first drop of the item in the text: x, y, z.
        static float[] At(string o, string item) => Regex.Match(o, "drop " + item + @" x\d+ at (\S+) (\S+) (\S+)").Groups.Values.Skip(1)
            .Select(g => float.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void AKilledMonsterDropsAnItemThatLandsBobsAndIsPickedUpByWalkingOver()
        {
            using var h = new Live(Q + "ChanceDeSoltar = 1\nKitInicial = wooden_sword\n");
            var s = Play.States(h.Do("wait 0.1; " + Kill() + "wait 0.6; state; wait 0.6; state"));
            var m = Regex.Match(s[0], @"drop (\w+) x(\d+) ");
            Assert.Single(Regex.Matches(s[0], "drop "));
            string item = m.Groups[1].Value, n = m.Groups[2].Value;
            var a = s.Select(x => At(x, item)).ToArray();
            Assert.All(a, b => Assert.Equal((a[0][0], a[0][2]), (b[0], b[2])));   // landed
            Assert.All(a, b => Assert.InRange(b[1], 0.1f, 0.4f));
            Assert.True(a.Select(b => b[1]).Distinct().Count() > 1);                // and bobs
            var o = h.Do(FormattableString.Invariant($"tp {a[0][0]} 0 {a[0][2]}; wait 0.3; state"));
            Assert.Contains("slot 1 " + item + " x" + n, o);
            Assert.Contains("sound snd_pop_1.wav", o);
            Assert.DoesNotContain("drop ", o);
        }

        // Drops per kill of a plain, an elite and a boss monster (all rolls count, so no chance matters).
        [Theory]
        [InlineData("ChanceDeSoltar = 1\nChanceDeElitros = 1", "", 1, 3, 7, true)]
        [InlineData("ChanceDeSoltar = 0\nChanceDeElitros = 0", "", 0, 0, 6, false)]
        [InlineData("InimigosSoltamItens = false\nChanceDeSoltar = 1", "", 0, 0, 0, false)]
        [InlineData("ChanceDeSoltar = 1\nChanceDeElitros = 1", "--survivor Merc", 0, 0, 0, false)]
        public void RollsPerKindOfMonster(string cfg, string args, int plain, int elite, int boss, bool elytra)
        {
            var s = Play.States(Play.Run("wait 0.1; " + Kill() + Kill("elite") + Kill("boss"), Q + cfg + "\n", args));
            int Drops(int i) => Regex.Matches(s[i], "drop ").Count;
            Assert.Equal(new[] { plain, plain + elite, plain + elite + boss }, new[] { Drops(0), Drops(1), Drops(2) });
            Assert.Equal(elytra, s[2].Contains("drop elytra x1"));
            Assert.All(s, x => Assert.DoesNotContain("body Lemurian", x));   // each one died
        }

        // Picking waits 0.6 s after a drop appears, 1.5 s for the drop's own thrower; unpicked drops go after 5 min.
        [Fact]
        public void PickupWaitsForItsDelayAndUnpickedDropsDespawn()
        {
            var s = Play.States(Play.Run("wait 0.1; aim 0 -1 0; key G; wait 1.2; state; wait 0.4; state; aim 0 0 1; key G; wait 299; state; wait 2; state", Q));
            Assert.Contains("drop wooden_sword", s[0]);
            Assert.DoesNotContain("wooden_sword", s[0].Replace("drop wooden_sword", ""));
            Assert.Contains("slot 1 wooden_sword x1", s[1]);
            Assert.Contains("drop wooden_sword", s[2]);
            Assert.DoesNotContain("drop ", s[3]);

            using var h = new Live(Q + "ChanceDeSoltar = 0\nChanceDeElitros = 1\n");
            var o = h.Do("wait 0.1; spawn LemurianBody 0 0 3 boss; wait 0.1; aimat 0 1 3");
            for (int i = 0; i < 6 && !o.Contains("drop elytra"); i++) o = h.Do("wait 1; tap PrimarySkill; state");
            var e = At(o, "elytra");
            o = h.Do(FormattableString.Invariant($"tp {e[0]} 0 {e[2]}; wait 0.4; state"));
            Assert.Contains("drop elytra", o);
            Assert.DoesNotContain("slot 4", o);
            Assert.Contains("slot 4 elytra x1", h.Do("wait 0.3; state"));
        }

        // A full inventory takes nothing: the picked stack is thrown back down once, with no error, and is
        // picked whole once a slot is free (the kit's 48 arrows, thrown and walked over).
        [Fact]
        public void AFullInventoryThrowsThePickedStackBack()
        {
            using var h = new Live(Q);
            var o = h.Do("wait 0.5; key 4; hold LeftControl; key G; release LeftControl; wait 2; give stone 2304; move 0 1; wait 0.5; move 0 0; wait 0.1; state");
            Assert.Contains("sound snd_pop_1.wav", o);
            Assert.Contains("slot 35 stone x64", o);
            Assert.Single(Regex.Matches(o, "drop "));
            var a = At(o, "arrow");
            o += h.Do(FormattableString.Invariant($"key 4; hold LeftControl; key G; release LeftControl; tp {a[0]} 0 {a[2]}; wait 2; state"));
            Assert.DoesNotContain("Exception", o);
            Assert.Single(Regex.Matches(Play.After(o, "state"), "arrow x"));
            Assert.Contains("slot 3 arrow x48", Play.After(o, "state"));
        }

        // Kills give the killer's Steve XP by orbs: 5 for a monster, 30 for a boss; levels by the curve
        // (7, 9, 11, ...), the chime on reaching level 5, the bar and level on the HUD.
        [Fact]
        public void KillsGiveXpOrbsThatFillTheBarAndLevelUp()
        {
            var s = Play.States(Play.Run("wait 0.1; " + Kill() + Kill("boss") + Kill("boss") + "screen", Q + "ChanceDeSoltar = 0\n"));
            Assert.Contains("xp level 0 points 5/7", s[0]);
            Assert.Contains("sound snd_orb_1.wav", s[0]);
            Assert.Contains("xp level 3 points 8/13", s[1]);
            Assert.DoesNotContain("levelup", s[1]);
            Assert.Contains("xp level 5 points 10/17", s[2]);
            Assert.Contains("sound snd_levelup_1.wav", s[2]);
            Assert.Contains("texSteve_gui_experience_bar_progress.png 458 654 214.12 10", s[2]);
            Assert.Contains("text \"5\"", s[2]);
        }
    }

    [Collection("InProcess")]
    public class XpCurveTests
    {
        // The curve: 2L + 7 to the next level below 15, 5L - 38 from 15, 9L - 158 from 30; the chime on
        // crossing a multiple of 5, once however many levels one amount crosses.
        [Fact]
        public void AddXpFollowsTheCurveAndChimesAtEachFifthLevel()
        {
            var inv = new UnityEngine.GameObject().AddComponent<SteveInventory>();
            Assert.False(inv.AddXp(6.5f));
            Assert.False(inv.AddXp(0.5f + 9 + 11 + 13));
            Assert.Equal((4, 0f), (inv.xpLevel, inv.xpPoints));
            Assert.True(inv.AddXp(15 + 17 + 19 + 21 + 23 + 25 + 27 + 29 + 31 + 33 + 35 + 37 + 1));
            Assert.Equal((16, 1f), (inv.xpLevel, inv.xpPoints));
            inv.xpLevel = 29; inv.xpPoints = 0;
            Assert.True(inv.AddXp(107 + 112 + 120));
            Assert.Equal((31, 120f), (inv.xpLevel, inv.xpPoints));
            Assert.Equal(121, inv.XpToNext);
        }
    }
}
