using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 33: each event plays one snd_ take through the winmm stand-in, at Volume x distance x game volume.
    public class SoundTests
    {

        // Bread in hand, Secondary held past the 1.6 s eat (without hunger Steve eats at full food).
        const string Eat = "key 1; press SecondarySkill; wait 1.7; state", NoHunger = Play.Quiet + "[Fome]\nAtivar = false\n";

        [Fact]
        public void EatingPlaysChewsAndBurp()
        {
            // Chews at the mouth (gain 0.97 x Volume 0.8), then the burp.
            var output = Play.Run(Eat, NoHunger);
            Assert.Contains("sound snd_eat_1.wav|773", output);
            Assert.Contains("sound snd_burp_1.wav|800", output);
        }

        [Fact]
        public void ARepeatWithinAFrameIsSwallowed()
        {
            // One charged sword sweep hurts two zombies in the same frame: one zombie_hurt is heard.
            var output = Play.After(Play.Run("spawn McZombieBody 0.6 0 2; spawn McZombieBody -0.6 0 2; aim 0 0 1; wait 1; tap PrimarySkill; wait 0.3; state"), "state");
            Assert.Contains("sound snd_sweep_1.wav|800", output);
            Assert.Equal(2, Regex.Matches(output, "mob Zombie").Count);
            Assert.DoesNotContain("80/80", output);
            Assert.Single(Regex.Matches(output, "snd_zombie_hurt_1"));
        }

        [Fact]
        public void VolumeTimesDistanceTimesGameVolumeAndNothingOutOfRange()
        {
            // Bow at full draw: the shot at the player, the arrow's hit on the ground 5.7 away;
            // Volume 0.5 and game sfx 50 halve each. A second arrow lands while the player is 30 away.
            const string shoot = "aimat 0 0 6; press SecondarySkill; wait 1.2; release SecondarySkill";
            var output = Play.Run("volume_sfx 50; key 3; " + shoot + "; wait 2; state; " + shoot + "; wait 0.02; tp 0 0 -30; wait 2; state",
                Play.Quiet + "[Sons]\nVolume = 0.5\n");
            var near = output.Substring(0, output.LastIndexOf("> state"));
            Assert.Contains("sound snd_pearl_throw_1.wav|240", near);
            Assert.Contains("sound snd_hit_stone_1.wav|190", near);
            var far = Play.After(output, "state");
            Assert.Contains("snd_pearl_throw_1.wav|240", far);
            Assert.DoesNotContain("snd_hit_stone", far);
            Assert.Equal(2, Regex.Matches(far, "drop arrow x1 at 0 0 5.66 stuck").Count);
        }

        [Fact]
        public void SonsAtivarOffLoadsAndPlaysNothing()
        {
            var output = Play.Run(Eat, NoHunger + "[Sons]\nAtivar = false\n");
            Assert.Contains("0 sons carregados.", output);
            Assert.Contains("slot 0 bread x5", output);
            Assert.DoesNotContain("sound ", output);
        }
    }
}
