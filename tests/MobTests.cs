using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // The example host fed line by line, so a script can go on from what it printed (a wolf's place,
    // whether the last bone tamed it).
    sealed class Live : IDisposable
    {
        readonly Process p;

        public Live(string config)
        {
            p = Play.Start(Play.Game(config), "", true);
            p.StandardInput.WriteLine("seed 1");
        }

        // Runs the lines and returns what they printed.
        public string Do(string script)
        {
            p.StandardInput.WriteLine(script.Replace("; ", "\n") + "\nsync");
            var o = new StringBuilder();
            for (string l; (l = p.StandardOutput.ReadLine()) != null && l != "error: unknown command 'sync'";) o.AppendLine(l);
            return o.ToString();
        }

        public void Dispose() { p.StandardInput.WriteLine("quit"); if (!p.WaitForExit(60000)) p.Kill(true); p.Dispose(); }

        // Health, full health, x, y, z of each `state` line of the player ("player") or of a body by name.
        public static float[][] Nums(string o, string what) => o.Split('\n').Where(l => l.StartsWith(what) || l.StartsWith("body " + what))
            .Select(l => Regex.Match(l, @"health ([-\d.]+)/([-\d.]+)").Groups.Values.Skip(1).Concat(Regex.Match(l, @"pos (\S+) (\S+) (\S+)").Groups.Values.Skip(1))
                .Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
    }

    // Jobs 28 (Minecraft mobs) and 29 (wolves), with the SteveWolf class (issue 5).
    public class MobTests
    {
        const string Base = "[Mundo]\nGerarBlocos = false\n[Fome]\nAtivar = false\n", Cfg = Base + "[Mobs]\nAtivar = false\n[Inventario]\nKitInicial = ";

        static float Dist(float[] a, float[] b) => new UnityEngine.Vector2(a[2] - b[2], a[4] - b[4]).magnitude;
        static string I(FormattableString f) => FormattableString.Invariant(f);

        // Bones in hand on the wolf until it is tamed: the player steps up to it and taps Secondary.
        static float[] Tame(Live h)
        {
            for (int i = 0; i < 30; i++)
            {
                var w = Live.Nums(h.Do("key 2; state"), "McWolfBody")[0];
                var o = h.Do(I($"tp {w[2]} 0 {w[4] - 2}; aimat {w[2]} 0.5 {w[4]}; tap SecondarySkill; wait 0.2; state"));
                Assert.Contains("slot 1 bone x" + (63 - i), o);   // one bone a try
                if (o.Contains("team Player health")) { Assert.Contains("mob Wolf tamed sitting", o); return Live.Nums(o, "McWolfBody")[0]; }
                Assert.DoesNotContain("tamed", o);
            }
            throw new Exception("30 bones did not tame the wolf");
        }

        // Job 28: the nine mobs are built; a herd 4 s into the stage; hostiles from 30 s, 20-40 m away, up to the cap;
        // the seeded script places them the same way on a second run.
        [Fact]
        public void AnimalsComeInHerdsAndHostilesEveryIntervalUpToTheCap()
        {
            string script = "wait 3.9; state; wait 0.2; state; wait 25.8; state; wait 0.2; state" + string.Concat(Enumerable.Repeat("; wait 3; state", 5)),
                config = Base + "[Mobs]\nAnimais = 5\nLimiteDeInimigos = 2\nSegundosEntreInimigos = 1\n";
            var o = Play.Run(script, config);
            Assert.Contains("9 mobs do Minecraft prontos.", o);
            var s = Play.States(o);
            Assert.Equal(s, Play.States(Play.Run(script, config)));
            int Count(int i, string kinds) => Regex.Matches(s[i], "mob (" + kinds + ")").Count;
            const string Animal = "Pig|Cow|Chicken|Sheep|Wolf", Hostile = "Zombie|Skeleton|Creeper|Spider";
            Assert.Equal(new[] { 0, 5, 0 }, new[] { Count(0, "\\w+"), Count(1, Animal), Count(2, Hostile) });
            Assert.InRange(Count(3, Hostile), 1, 2);
            foreach (Match m in Regex.Matches(s[3], @"pos (\S+) 0 (\S+) mob (" + Hostile + ")"))
                Assert.InRange(new UnityEngine.Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).magnitude, 18.5f, 41f);
            var later = Enumerable.Range(4, 5).Select(i => Count(i, Hostile)).ToArray();
            Assert.True(later.All(n => n <= 2) && later.Contains(2), string.Join(",", later));
        }

        // Job 28: minutes on, the wandering herd is still on the stage's ground, kept in by its walls.
        [Fact]
        public void TheHerdStaysOnTheStage()
        {
            var herd = Regex.Matches(Play.Run("wait 160; state", Base), @"pos (\S+) (\S+) (\S+) mob (Pig|Cow|Chicken|Sheep|Wolf)").Select(m => m.Groups.Values
                .Skip(1).Take(3).Select(g => Math.Abs(float.Parse(g.Value, CultureInfo.InvariantCulture))).ToArray()).ToArray();
            Assert.NotEmpty(herd);
            Assert.All(herd, p => Assert.True(p[0] < 101f && p[1] < 3f && p[2] < 101f, string.Join(" ", p)));
        }

        // Zombies walk up and hit, spiders leap at the player, skeletons back off to keep their distance.
        [Fact]
        public void HostilesChaseLeapOrKeepTheirDistance()
        {
            float[][] Run(string kind, int z)
            {
                var o = Play.Run(I($"wait 0.1; spawn {kind} 0 0 {z}") + string.Concat(Enumerable.Repeat("; wait 0.1; state", 40)), Cfg + "\n");
                return Play.States(o).Select(x => Live.Nums(x, "player").Concat(Live.Nums(x, kind)).SelectMany(v => v).ToArray()).ToArray();
            }
            var zombie = Run("McZombieBody", 8);
            Assert.Contains(zombie, a => Dist(a, a.Skip(5).ToArray()) < 2.5f);
            Assert.True(zombie[^1][0] < 130f);
            var spider = Run("McSpiderBody", 9);
            Assert.Contains(spider, a => a[8] > 0.8f);
            var skeleton = Run("McSkeletonBody", 3);
            Assert.True(Dist(skeleton[^1], skeleton[^1].Skip(5).ToArray()) > 5.5f);
        }

        // A creeper hisses, swells for 1.5 s and blows up: the player is hurt, blocks within 3 m break,
        // and it dies without loot. Stepping away (past 7 m) calls the fuse off.
        [Fact]
        public void CreeperFuseBlastBreaksNearBlocksAndDiesWithoutLoot()
        {
            const string Creeper = "tp 0 0 0; spawn McCreeperBody 0 0 5; wait 1.2; state; ";
            var s = Play.States(Play.Run("wait 0.1; aimat 1.5 0 3.5; tap SecondarySkill; wait 0.3; aimat 0 0 -4; tap SecondarySkill; wait 0.3; "
                + Creeper + "wait 4; state; " + Creeper + "tp 0 0 -30; wait 2; state", Cfg + "stone:2\n"));
            Assert.Contains("sound snd_fuse_1.wav", s[0]);
            Assert.Contains("block 1 0 3", s[0]);
            Assert.DoesNotContain("snd_explode", s[0]);
            Assert.Contains("sound snd_explode_1.wav", s[1]);
            Assert.True(Live.Nums(s[1], "player")[0][0] < 110f);
            Assert.Contains("block 0 0 -5", s[1]);
            Assert.DoesNotContain("block 1 0 3", s[1]);
            Assert.DoesNotContain("mob Creeper", s[1]);
            Assert.DoesNotContain("drop gunpowder", s[1]);
            Assert.Contains("sound snd_fuse_1.wav", s[2]);
            Assert.Contains("mob Creeper", s[3]);
            Assert.DoesNotContain("snd_explode", s[3]);
        }

        // Animals run from what hurt them; a killed mob drops its loot and gives 1-3 XP.
        [Fact]
        public void AnimalsFleeWhenHurtAndDropTheirLoot()
        {
            using var h = new Live(Cfg + "diamond_sword\n");
            string Hit(string kind, string then)
            {
                var a = Live.Nums(h.Do("spawn " + kind + " 0 0 3; wait 1; state"), kind)[0];
                return h.Do(I($"tp {a[2]} 0 {a[4] - 2}; aimat {a[2]} 0.5 {a[4]}; tap PrimarySkill; ") + then);
            }
            var o = Hit("McCowBody", "wait 2.5; state");
            Assert.Matches(@"(drop|slot \d) beef x[1-3]\b", o);
            Assert.Matches(@"points [1-3]/7", o);
            Assert.DoesNotContain("mob Cow", o);
            Assert.Contains("sound snd_cow_hurt_1.wav", o);
            h.Do("key 2");
            o = Hit("McPigBody", "wait 0.1; state");
            var pig = Live.Nums(o, "McPigBody")[0];
            Assert.True(pig[0] < pig[1]);
            Assert.True(Dist(Live.Nums(o, "player")[0], Live.Nums(h.Do("wait 2; state"), "McPigBody")[0]) > Dist(Live.Nums(o, "player")[0], pig) + 5f);
        }

        // Job 29 and issue 5: bones tame a wolf (sitting, on the player's team); Secondary makes it stand
        // and sit; a standing wolf follows, comes back when far and fights monsters near its owner, not animals.
        [Fact]
        public void TamedWolfSitsOnUseFollowsComesBackAndDefends()
        {
            using var h = new Live(Cfg + "stick,bone:64\n");
            h.Do("wait 0.1; spawn McWolfBody 0 0 2; wait 0.1");
            var w = Tame(h);
            var o = h.Do(I($"tp {w[2]} 0 {w[4] + 12}; wait 3; state; model McWolfBody"));
            Assert.True(Dist(w, Live.Nums(o, "McWolfBody")[0]) < 0.3f);          // a sitting wolf stays
            Assert.Contains("tex texSteve_mob_wolf_tame.png", o);
            Assert.DoesNotContain("Collar off", o);
            var bones = Regex.Match(o, @"bone x\d+\n").Value;
            o = h.Do(I($"tp {w[2]} 0 {w[4] - 2}; aimat {w[2]} 0.5 {w[4]}; tap SecondarySkill; wait 0.1; state"));
            Assert.Contains("mob Wolf tamed\n", o);
            Assert.Contains(bones, o);                                            // sitting up takes no bone
            o = h.Do(I($"tp {w[2]} 0 {w[4] + 12}; wait 4; state"));
            Assert.True(Dist(Live.Nums(o, "player")[0], Live.Nums(o, "McWolfBody")[0]) < 5f);
            o = h.Do("tp 60 0 60; wait 0.1; state");
            Assert.True(Dist(Live.Nums(o, "player")[0], Live.Nums(o, "McWolfBody")[0]) < 3f);
            o = h.Do("spawn McPigBody 62 0 62; spawn LemurianBody 60 0 78; wait 3; state");
            Assert.Contains("health 80/80", o);                                   // beyond 14 m of the owner
            o = h.Do("tp 60 0 68; wait 4; state");
            Assert.True(Live.Nums(o, "LemurianBody")[0][0] < 80f);
            Assert.Contains("health 45/45", o);                                   // animals are left alone
        }

        // Job 29 and issue 5: a wild wolf hit by the player turns angry and bites back until 30 s after
        // the last hit; once calm it takes bones, and meat heals its owner's wolf.
        [Fact]
        public void HitWolfTurnsAngryCalmsAfterThirtySecondsAndMeatHealsItOnceTamed()
        {
            using var h = new Live(Cfg + "diamond_chestplate,bone:64,porkchop:8\n[Sobrevivencia]\nArmaduraPorPonto = 40\n");
            var o = h.Do("wait 0.1; key 1; aim 0 -1 0; tap SecondarySkill; spawn McWolfBody 0 0 2; wait 0.1; aimat 0 0.5 2; tap PrimarySkill; wait 0.1; state");
            Assert.Contains("health 30/36", o);
            Assert.Contains("mob Wolf angry", o);
            Assert.Contains("tex texSteve_mob_wolf_angry.png", h.Do("model McWolfBody"));
            o = h.Do(string.Concat(Enumerable.Repeat("tp 0 0 0; wait 2; state; ", 5)));
            Assert.True(Live.Nums(o, "player").Min(p => p[0]) < 130f);        // it bites
            var w = Live.Nums(o, "McWolfBody")[^1];
            o = h.Do(I($"aimat {w[2]} 0.5 {w[4]}; tap PrimarySkill; wait 0.1; state; ") + string.Concat(Enumerable.Repeat("tp 0 0 0; wait 3.2; ", 9)) + "state; wait 2; state");
            var s = Play.States(o);
            Assert.Contains("health 24/36", s[0]);
            Assert.Contains("mob Wolf angry", s[1]);
            Assert.DoesNotContain("angry", s[2]);
            w = Tame(h);
            o = h.Do(I($"key 3; aimat {w[2]} 0.5 {w[4]}; tap SecondarySkill; wait 0.1; state"));
            Assert.Contains("health 29.4/36", o);                                 // porkchop: 3 points of 20
            Assert.Contains("slot 2 porkchop x7", o);
            Assert.Contains("mob Wolf tamed sitting", o);
        }
    }
}
