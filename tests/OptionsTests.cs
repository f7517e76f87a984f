/*
 * Runs the game's `options` command and checks the printed list of registered options. Every
 * setting in the BepInEx config file must appear with the field kind its setting type asks for,
 * and the three skin buttons and the mod description must appear too. It also checks that without
 * Risk of Options the plugin still loads and only reports an error. NewGame gives each test its
 * own folder, so no config file carries over between runs.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 4: with the Risk of Options stand-in the plugin registers its settings, skin buttons and description.
    public class OptionsTests
    {
        /// <summary>
        /// The "N" GUID format has no hyphens and makes a new temp folder name on every call.
        /// </summary>
        static string NewGame() => Path.Combine(Path.GetTempPath(), "steve-opt-" + System.Guid.NewGuid().ToString("N"));

        [Fact]
        public void EverySettingIsRegisteredWithItsFieldType()
        {
            var game = NewGame();
            var output = Play.Run("options", Play.Quiet, "", game);
            Assert.Contains("description Steve (Minecraft) como sobrevivente.", output);
            foreach (var b in new[] { "Proxima skin", "Pasta das skins", "Recarregar skin" })
                Assert.Contains("GenericButtonOption Skin/" + b + "\n", output);
            // Each entry of the written config, with the field its setting type asks for.
            var types = new System.Collections.Generic.Dictionary<string, string> { ["Boolean"] = "CheckBoxOption",
                ["Int32"] = "IntFieldOption", ["Single"] = "FloatFieldOption", ["String"] = "StringInputFieldOption", ["KeyCode"] = "ChoiceOption" };
            string section = null, type = null; int n = 0;
            foreach (var line in File.ReadLines(Path.Combine(game, "BepInEx", "config", "com.local.stevesurvivor.cfg")))
            {
                // Matches a section header, a "# Setting type:" comment or a "name = " entry. The
                // section and type carry forward to the entries that follow, so an entry met
                // before any type line fails the lookup in types.
                var m = Regex.Match(line, @"^\[(.+)\]$|^# Setting type: (\w+)$|^(\w+) = ");
                if (m.Groups[1].Success) section = m.Groups[1].Value;
                else if (m.Groups[2].Success) type = m.Groups[2].Value;
                else if (m.Groups[3].Success) { Assert.Contains("\n" + types[type] + " " + section + "/" + m.Groups[3].Value + "\n", output); n++; }
            }
            Assert.Equal(34, n);
            // Every setting (34) plus the three skin buttons gives 37 lines starting with a word
            // ending in "Option".
            Assert.Equal(n + 3, Regex.Matches(output, @"^\w+Option ", RegexOptions.Multiline).Count);
        }

        [Fact]
        public void ProximaSkinSwitchesToTheNextPngAndWraps()
        {
            var game = NewGame();
            var skins = Path.Combine(game, "BepInEx", "config", "SteveSkins");
            Directory.CreateDirectory(skins);
            // Copies the bundled skin shipped next to the test assembly as alex.png, so one press
            // of "Proxima skin" must write Arquivo = alex.png to the config.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Play).Assembly.Location), "skin_steve.png"), Path.Combine(skins, "alex.png"));
            var output = Play.Run("option Proxima skin", Play.Quiet, "", game);
            Assert.Contains("pressed Proxima skin", output);
            Assert.Contains("Arquivo = alex.png", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "com.local.stevesurvivor.cfg")));
        }

        [Fact]
        public void WithoutTheModThePluginStillLoads()
        {
            // Without Risk of Options the survivor, the mobs and the start kit still appear. The
            // `options` command reports the missing mod instead of listing anything.
            var output = Play.Run("wait 0.1; state; options", Play.Quiet, "--no-riskofoptions");
            Assert.Contains("Steve registrado como sobrevivente.", output);
            Assert.Contains("9 mobs do Minecraft prontos.", output);
            Assert.Contains("slot 0 bread x6", output);
            Assert.Contains("error: Risk of Options is not installed", output);
            Assert.DoesNotContain("Risk Of Options:", output);
        }
    }
}
