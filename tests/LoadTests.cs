/*
 * Starts the game against a new, empty game folder to check what the first run writes and
 * registers, then checks that user-written config values replace the default start kit.
 */
using System.IO;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 1: the plugin loads, writes and reads its config and registers Steve as a survivor.
    public class LoadTests
    {
        [Fact]
        public void FirstStartWritesConfigAndRegistersSteve()
        {
            var game = Path.Combine(Path.GetTempPath(), "steve-load-" + System.Guid.NewGuid().ToString("N"));
            // A fresh temp folder as the game directory means no config exists yet, so the
            // defaults get written.
            var output = Play.Run("survivors; wait 0.1; state", null, "", game);
            Assert.Contains("56 receitas do Minecraft carregadas.", output);
            Assert.Contains("56 sons carregados.", output);
            Assert.Contains("Steve registrado como sobrevivente.", output);
            Assert.Contains("survivor Steve | O Minerador | colour 0.33 0.62 0.85 | portrait 128x128", output);
            Assert.Contains("primary: Atacar / Minerar | icon 128x128", output);
            Assert.Contains("special: Trocar de Mao | icon 128x128", output);
            // Bread x6 in slot 0 comes from the default start kit that the written config also
            // lists.
            Assert.Contains("slot 0 bread x6", output);
            Assert.DoesNotContain("error", output);
            var cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "com.local.stevesurvivor.cfg"));
            foreach (var key in new[] { "[Skin]", "Arquivo = steve.png", "KitInicial = bread:6,wooden_sword,bow,arrow:48", "TeclaInventario = I", "[Mobs]" })
                Assert.Contains(key, cfg);
        }

        [Fact]
        public void ValuesTheUserWroteAreUsedAtTheNextStart()
        {
            // Only the kit line is given, so the default bread must not appear.
            var output = Play.Run("wait 0.1; state", Play.Quiet + "[Inventario]\nKitInicial = stone:3,iron_sword\n");
            Assert.Contains("slot 0 stone x3", output);
            Assert.Contains("slot 1 iron_sword x1", output);
            Assert.DoesNotContain("bread", output);
        }
    }
}
