/*
 * Runs short play scripts and parses the `model` and `effects` dumps. Out splits the output per
 * command, and Pose reads a rig part's rotation and position from a model dump. The rig tests
 * check parts, meshes and poses for walking, attacking, sneaking, drawing a bow, blocking, eating
 * and gliding. The other-player test sends messages for another body, and the effect tests count
 * particles and read the shake.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 2: the block rig on the body and the lobby display, posed and dressed by SteveAnimator.
    public class ModelTests
    {
        // What each `CMD` printed, in order.
        internal static string[] Out(string o, string cmd) => Regex.Matches(o, "(?m)^> " + Regex.Escape(cmd) + "\n((?:(?!> ).*\n)*)")
            .Select(x => x.Groups[1].Value).ToArray();

        // A rig part's angle (x, y, z = 0, 1, 2) or, from 3 on, its position.
        static float Pose(string model, string part, int i) => float.Parse(Regex.Match(model,
            "  SteveRig/" + part + " rot (\\S+) (\\S+) (\\S+) pos (\\S+) (\\S+) (\\S+)").Groups[i + 1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void BodyAndLobbyGetTheRigAndWalkingSwingsTheLegs()
        {
            // `model display` dumps the lobby model; the first `model` is taken standing and the
            // second after walking for 0.5 s.
            var o = Play.Run("wait 0.3; model display; model; move 0 1; wait 0.5; model");
            Assert.Equal(2, Regex.Matches(o, "Boneco do Steve montado em mdlMerc \\(8 partes, 1 malhas").Count);
            var m = Out(o, "model");
            foreach (var s in m.Take(1).Concat(Out(o, "model display")))
            {
                // The game's own mesh is switched off and the eight-part rig is listed in its
                // place, on both the body and the lobby model.
                Assert.StartsWith("model mdlMerc listed 8 skins skinSteveDefault_mdlMerc\n  MercMesh off ", s);
                foreach (var p in new[] { "Head", "Body", "ArmR", "ArmL", "LegR", "LegL" })
                    Assert.Contains("SteveRig/" + p + "/" + p + "Mesh rot -0 0 0 pos 0 0 0 listed mesh meshSteve" + p + " ", s);
                Assert.Contains("SteveRig/ArmR/HeldItem rot -0 -90 -45 pos 0.06 -0.57 0.03 listed mesh meshSteveItem_item_wooden_sword.png", s);
                Assert.Contains("listed mesh meshSteveShield material matSteveShield", s);
            }
            Assert.Equal(0f, Pose(m[0], "LegR", 0));
            // Standing, the right leg's x angle is exactly 0; walking swings it past 40 degrees
            // either way.
            Assert.True(System.Math.Abs(Pose(m[1], "LegR", 0)) > 40f, m[1]);
        }

        [Fact]
        public void AttackSneakAndBowDrawPoseTheArmsAndBody()
        {
            // Dumps come right after an attack tap, 0.5 s later, while sneaking, and while drawing
            // the bow. Key 3 selects the bow from the default kit.
            var o = Play.Run("wait 1; tap PrimarySkill; wait 0.1; model; wait 0.5; model; press UtilitySkill; wait 0.3; model; "
                + "release UtilitySkill; key 3; wait 0.1; press SecondarySkill; wait 1; model");
            var m = Out(o, "model");
            Assert.True(Pose(m[0], "ArmR", 0) < -60f && Pose(m[1], "ArmR", 0) > -25f, m[0]);
            // Pose index 4 is position y and 5 is z: sneaking lowers the head to 1.19, and drawing
            // the bow puts it back at 1.44.
            Assert.Equal(1.19f, Pose(m[2], "Head", 4));
            Assert.Equal(-0.24f, Pose(m[2], "LegR", 5));
            Assert.Equal(1.44f, Pose(m[3], "Head", 4));
            Assert.Equal(-90f, Pose(m[3], "ArmR", 0));
            Assert.Equal(-90f, Pose(m[3], "ArmL", 0));
            // Drawing for 1 s raises both arms to -90 and shows the bow's pulling_2 texture.
            Assert.Contains("HeldItem rot 0 90 135 pos 0.06 -0.57 0.03 listed mesh meshSteveItem_item_bow_pulling_2.png", m[3]);
        }

        [Fact]
        public void BlockEatAndGlidePoses()
        {
            // The kit is shield, bread and elytra, with hunger turned off. The dumps come while
            // blocking, while eating, and after the elytra is equipped and Jump is tapped twice.
            var m = Out(Play.Run("wait 0.3; press SecondarySkill; wait 0.3; model; release SecondarySkill; key 2; wait 0.3; press SecondarySkill; "
                + "wait 0.5; model; release SecondarySkill; key 3; wait 0.1; tap SecondarySkill; wait 0.3; tap Jump; wait 0.3; tap Jump; wait 0.8; model",
                Play.Quiet + "[Fome]\nAtivar = false\n[Inventario]\nKitInicial = shield,bread,elytra\n"), "model");
            Assert.Equal(-30f, Pose(m[0], "ArmR", 1));
            Assert.True(Pose(m[1], "ArmR", 0) < -60f && Pose(m[1], "ArmR", 1) < -30f, m[1]);
            // Gliding lays the whole rig flat (x 90) and tilts the head to -45.
            Assert.Contains("SteveRig rot 90 -0 0 pos 0 0.96 -0.96", m[2]);
            Assert.Equal(-45f, Pose(m[2], "Head", 0));
        }

        [Fact]
        public void ShieldOffhandArmorAndElytraShowOnTheirParts()
        {
            // Dump 1 has the shield selected. Dump 2 follows equipping the helmet and elytra and
            // swapping the shield to the off-hand. Dump 3 follows selecting stone and swapping
            // again, which brings the shield back to the right hand.
            var o = Play.Run("wait 0.2; model; key 2; wait 0.1; tap SecondarySkill; wait 0.2; key 3; wait 0.1; tap SecondarySkill; wait 0.2; "
                + "key 1; wait 0.1; tap SpecialSkill; wait 0.3; model; key 4; wait 0.1; tap SpecialSkill; wait 0.3; model",
                Play.Quiet + "[Inventario]\nKitInicial = shield,iron_helmet,elytra,stone\n");
            var m = Out(o, "model");
            // With the shield in the main hand the held-item mesh is hidden and the shield mesh is
            // shown on the right arm instead.
            Assert.Contains("ArmR/HeldItem rot -0 -90 -45 pos 0.06 -0.57 0.03 hidden", m[0]);
            Assert.Contains("ArmR/Shield rot -0 0 0 pos 0.06 -0.42 0.18 listed", m[0]);
            Assert.Contains("Head/Armor0 rot -0 0 0 pos 0 0 0 mesh meshSteveArmor material matSteveArmor_armor_iron.png", m[1]);
            Assert.Contains("ArmL/Shield rot -0 0 0 pos -0.06 -0.42 0.18 listed", m[1]);
            Assert.Contains("SteveRig/WingL rot 15 0 -15 pos -0.3 1.44 -0.12 mesh meshSteveWing material matSteveArmor_armor_elytra.png", m[1]);
            // Only the helmet is worn, so no chest-slot armor part appears.
            Assert.DoesNotContain("Armor1", m[1]);
            Assert.Contains("ArmR/Shield", m[2]);
            // A block in the off-hand is drawn as a small cube on the left arm.
            Assert.Contains("ArmL/OffItem rot 20 45 0 pos -0.06 -0.66 0.12 mesh meshSteveBlock material matSteveBlock_stone", m[2]);
        }
    }

    // Job 32: another player's held items, armor and open screen, from the messages his client sends.
    public class OtherPlayerTests
    {
        [Fact]
        public void AnotherPlayersHandsArmorAndScreenPanelAreSeen()
        {
            // The local player's own screen (its MsgUi comes back to him too) shows no panel here.
            var o = Play.Run("key I; join 3 0 3; wait 0.2; send MsgHeld body=SteveBody item=diamond_sword off=shield; "
                + "send MsgArmor body=SteveBody ids=iron_helmet,0,0,golden_boots ench=,,,; send MsgUi body=SteveBody kind=3; wait 0.1; "
                + "model SteveBody; effects; send MsgUi body=SteveBody kind=2; wait 0.1; effects; "
                + "send MsgArmor body=SteveBody ids=0,0,0,0 ench=,,,; send MsgUi body=SteveBody kind=0; wait 0.1; model SteveBody; effects");
            // Each dump is compared per step: after the first messages, after changing the screen
            // kind, and after clearing armor and screen.
            var m = ModelTests.Out(o, "model SteveBody");
            var fx = ModelTests.Out(o, "effects");
            Assert.Contains("ArmR/HeldItem rot -0 -90 -45 pos 0.06 -0.57 0.03 listed mesh meshSteveItem_item_diamond_sword.png", m[0]);
            Assert.Contains("ArmL/Shield rot -0 0 0 pos -0.06 -0.42 0.18 listed", m[0]);
            Assert.Contains("Head/Armor0 rot -0 0 0 pos 0 0 0 mesh meshSteveArmor material matSteveArmor_armor_iron.png", m[0]);
            // Boots show on both legs, so the golden texture appears twice.
            Assert.Equal(2, Regex.Matches(m[0], "Leg./Armor3 .* matSteveArmor_armor_golden.png").Count);
            // Kind 3 shows the furnace panel and kind 2 the crafting table; kind 0 leaves no
            // effect listed.
            Assert.Matches("^panel at 3 1.2\\d* 3.6 tex texSteve_gui_furnace.png$", fx[0].Trim());
            Assert.Contains("tex texSteve_gui_crafting_table.png", fx[1]);
            Assert.DoesNotContain("Armor", m[1]);
            Assert.Equal("", fx[2].Trim());
        }

    }

    // Job 34: particles with the game's HGCloudRemap shader that play out and go; the TNT shake.
    public class EffectTests
    {
        /// <summary>
        /// An iron sword for hits, with TNT and flint and steel in slots 2 and 3.
        /// </summary>
        const string Sword = Play.Quiet + "[Inventario]\nKitInicial = iron_sword,tnt,flint_and_steel\n";
        /// <summary>
        /// Effects are dumped just after the hit and again 1 s later, so the test sees them spawn
        /// and then vanish.
        /// </summary>
        const string Hit = "spawn LemurianBody 0 0 2.5; wait 1; tap PrimarySkill; wait 0.1; effects; wait 1; effects; state";

        [Fact]
        public void ASweepingHitSpawnsParticlesThatGo()
        {
            var fx = ModelTests.Out(Play.Run(Hit, Sword), "effects");
            // A sweep spawns exactly one sweep frame (1-7) and 1 to 6 damage particles, but no
            // crits.
            Assert.Matches("fx SteveFx_particle_sweep_ tex texSteve_particle_sweep_[1-7].png shader HGCloudRemap x1\n", fx[0]);
            Assert.Matches("fx SteveFx_particle_damage.png tex texSteve_particle_damage.png shader HGCloudRemap x[1-6]", fx[0]);
            Assert.DoesNotContain("crit", fx[0]);
            Assert.Equal("", fx[1].Trim());
        }

        [Fact]
        public void AFallingFullHitBurstsCrits()
        {
            // Attacking 0.6 s after a jump lands the hit while falling, which bursts 14 crits and
            // no sweep.
            var o = Play.Run("spawn LemurianBody 0 0 2; wait 1; tap Jump; wait 0.6; aimat 0 0.5 2; tap PrimarySkill; wait 0.05; effects", Sword);
            Assert.Contains("fx SteveFx_particle_crit.png tex texSteve_particle_crit.png shader HGCloudRemap x14", o);
            Assert.DoesNotContain("sweep", ModelTests.Out(o, "effects")[0]);
        }

        [Fact]
        public void TntExplosionPlaysItsFramesAndShakesTheCamera()
        {
            // The TNT is placed and lit, then the player walks back for 2 s. Dumps come at
            // detonation, 0.5 s later and 0.8 s after that.
            var fx = ModelTests.Out(Play.Run("key 2; aimat 0 0 3; tap SecondarySkill; wait 0.3; key 3; tap SecondarySkill; move 0 -1; wait 2; "
                + "move 0 0; wait 2.1; effects; wait 0.5; effects; wait 0.8; effects", Sword), "effects");
            // Explosion frames across all frame numbers add up to 14 particles.
            Assert.Equal(14, Regex.Matches(fx[0], "explosion_\\d+.png shader HGCloudRemap x(\\d+)").Sum(x => int.Parse(x.Groups[1].Value)));
            // 0.5 s later only the late frames 10-15 remain.
            Assert.Matches("explosion_1[0-5].png", fx[1]);
            Assert.Contains("fx SteveFx_particle_generic_0.png tex texSteve_particle_generic_0.png shader HGCloudRemap x26", fx[0]);
            Assert.Contains("shake amplitude 8.4 radius 72", fx[0]);
            Assert.Equal("", fx[2].Trim());
        }

        [Fact]
        public void ParticlesOffSpawnNone()
        {
            // With particles off the sweep sound still plays, but every effects dump is empty.
            var o = Play.Run(Hit, Sword + "[Efeitos]\nParticulas = false\n");
            Assert.Contains("snd_sweep", o);
            Assert.All(ModelTests.Out(o, "effects"), s => Assert.Equal("", s.Trim()));
        }
    }
}
