/*
 * Builds PNG skins in memory and writes them into a fresh game's SteveSkins folder, or into the
 * game root for names starting with '/'. Then it runs a script and reads the texture, size, colour
 * and mesh each printed model part wears. The tests cover the skin chosen in the config, switching
 * with the inventory button, widening 64x32 skins, slim-arm detection and the BracoFino override.
 * They also cover falling back on a missing or oversized file and rebuilding another player's skin
 * from MsgSkinChunk pieces.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Job 3: skins from BepInEx/config/SteveSkins, chosen in the config or with the inventory's skin
    // button, and another player's skin sent in pieces.
    public class SkinTests
    {
        const uint Red = 0xff0000ff, Green = 0x00ff00ff, Blue = 0x0000ffff;
        /// <summary>
        /// Opens the inventory and clicks the skin button.
        /// </summary>
        const string Button = "key I; click 900 220; wait 0.1; ";

        // A PNG of w x h RGBA pixels (colour by x, y from the top), with `pad` zero bytes after its end.
        static byte[] Png(int w, int h, Func<int, int, uint> px, int pad = 0)
        {
            var raw = new MemoryStream();
            // leaveOpen keeps raw readable after the zlib stream is disposed, which is what
            // flushes the compressed rows into it.
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++)
                {
                    z.WriteByte(0);
                    // Each row starts with filter byte 0. Reversing BitConverter's bytes writes
                    // each pixel big-endian on a little-endian machine, so Red 0xff0000ff becomes
                    // the bytes ff 00 00 ff, which is R 255, G 0, B 0, A 255.
                    for (int x = 0; x < w; x++) z.Write(BitConverter.GetBytes(px(x, y)).Reverse().ToArray());
                }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                uint c = ~0u;
                // A bitwise CRC-32 over the type and data. (uint)-(int)(c & 1) is all ones only
                // when the low bit is set, so the polynomial is XORed in only then.
                foreach (var b in td) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
                o.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
                o.Write(td);
                o.Write(BitConverter.GetBytes(~c).Reverse().ToArray());
            }
            // Width and height are big-endian, followed by bit depth 8, colour type 6 (RGBA) and
            // zero for compression, filter and interlace.
            Chunk("IHDR", BitConverter.GetBytes(w).Reverse().Concat(BitConverter.GetBytes(h).Reverse()).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", raw.ToArray());
            Chunk("IEND", new byte[0]);
            // The padding grows the file without changing the decoded image; the oversized-skin
            // test depends on it.
            o.Write(new byte[pad]);
            return o.ToArray();
        }

        static byte[] Flat(uint c, int h = 64, int pad = 0) => Png(64, h, (x, y) => c, pad);
        /// <summary>
        /// Sets the 2x12 area at x 54..55, y 20..31 to fully transparent. The slim-arm checks
        /// expect a file painted this way to be read as slim-armed.
        /// </summary>
        static byte[] Slim(uint c) => Png(64, 64, (x, y) => x >= 54 && x < 56 && y >= 20 && y < 32 ? 0u : c);

        // A game folder with these skins in its SteveSkins folder; the run's output.
        static string Run(string script, string config, params (string name, byte[] png)[] skins)
        {
            var game = Path.Combine(Path.GetTempPath(), "steve-skin-" + Guid.NewGuid().ToString("N"));
            var dir = Path.Combine(game, "BepInEx", "config", "SteveSkins");
            Directory.CreateDirectory(dir);
            // A name such as "/r.png" lands at the game root, outside SteveSkins, so it is not a
            // local skin but can be read by the `data=` of a chunk message.
            foreach (var (name, png) in skins) File.WriteAllBytes(name.StartsWith("/") ? game + name : Path.Combine(dir, name), png);
            var o = Play.Run(script, Play.Quiet + "[Skin]\n" + config, "", game);
            // Whatever the script does, a steve.png must exist in SteveSkins after the run.
            Assert.True(File.Exists(Path.Combine(dir, "steve.png")));
            return o;
        }

        // What a part of each model printed wears: "texture size #colour" and its mesh.
        static string[] Part(string o, string part, string cmd = "model") => ModelTests.Out(o, cmd)
            .Select(s => s.Split('\n').First(l => l.Contains("/" + part + "Mesh "))).ToArray();

        [Fact]
        public void TheChosenSkinPaintsSteveAndTheButtonSwitchesToTheNext()
        {
            // Red is chosen in the config. One button press moves on to the next skin, steve,
            // whose head reads #808080ff and whose name the button shows.
            var o = Run("wait 0.1; model; " + Button + "model; screen", "Arquivo = red.png\n", ("red.png", Flat(Red)));
            Assert.EndsWith("tex texSteveSkinCustom 64x64 #ff0000ff", Part(o, "Head")[0]);
            Assert.Contains("texSteveSkinCustom", o.Split("> screen")[1]);
            Assert.EndsWith("tex texSteveSkinCustom 64x64 #808080ff", Part(o, "Head")[1]);
            Assert.Contains("text \"Skin: steve\"", o);
        }

        [Fact]
        public void OldSkinsAreWidenedAndSlimArmsDetected()
        {
            // a.png is a 64x32 skin and must come out as 64x64 on the head, arm and leg with its
            // green kept and normal arms. b.png, reached with the button, must get both slim arm
            // meshes.
            var o = Run("wait 0.1; model; " + Button + "model", "Arquivo = a.png\n", ("a.png", Flat(Green, 32)), ("b.png", Slim(Blue)));
            foreach (var p in new[] { "Head", "ArmL", "LegL" }) Assert.EndsWith("64x64 #00ff00ff", Part(o, p)[0]);
            Assert.Contains("mesh meshSteveArmL ", Part(o, "ArmL")[0]);
            Assert.Contains("mesh meshSteveArmRSlim ", Part(o, "ArmR")[1]);
            Assert.Contains("mesh meshSteveArmLSlim ", Part(o, "ArmL")[1]);
        }

        [Fact]
        public void BracoFinoForcesTheArms()
        {
            // BracoFino 2 gives normal arms to a slim-painted skin, and BracoFino 1 gives slim
            // arms to a wide one.
            Assert.Contains("mesh meshSteveArmR ", Part(Run("wait 0.1; model", "Arquivo = s.png\nBracoFino = 2\n", ("s.png", Slim(Blue))), "ArmR")[0]);
            Assert.Contains("mesh meshSteveArmRSlim ", Part(Run("wait 0.1; model", "Arquivo = r.png\nBracoFino = 1\n", ("r.png", Flat(Red))), "ArmR")[0]);
        }

        [Fact]
        public void AMissingOrTooLargeSkinFallsBackToTheBundledOne()
        {
            // none.png does not exist, and big.png carries 60000 bytes of padding. Both must leave
            // the bundled grey skin on the head, though the button still names big as the
            // selection.
            var o = Run("wait 0.1; model; " + Button + "model; screen", "Arquivo = none.png\n", ("big.png", Flat(Red, 64, 60000)));
            Assert.All(Part(o, "Head"), l => Assert.EndsWith("tex texSteveSkinCustom 64x64 #808080ff", l));
            Assert.Contains("text \"Skin: big\"", o);
        }

        [Fact]
        public void AnotherPlayersSkinIsPutTogetherFromItsPieces()
        {
            const string chunk = "send MsgSkinChunk version=1 total=2 slim=true ";
            // then a small PNG of a 2048x2048 image, which is refused before it is decoded
            var huge = Png(2048, 2048, (x, y) => Green);
            // Rounds up, so for example 1801 bytes need (1801 + 899) / 900 = 3 pieces of up to 900
            // bytes.
            int n = (huge.Length + 899) / 900;
            var big = string.Concat(Enumerable.Range(0, n).Select(i => $"send MsgSkinChunk body=SteveBody version=2 total={n} index={i} data=big.png@{i * 900}+900; "));
            // Piece 1 of 2 arrives alone and the other player keeps the bundled skin (other[0]).
            // Once piece 0 arrives the red slim skin shows (other[1]), while the local model stays
            // grey. The version 2 pieces of the 2048x2048 image must not replace it (other[2]).
            var o = Run("join 3 0 3; wait 0.1; " + chunk + "body=SteveBody index=1 data=r.png@900; wait 0.1; model SteveBody; "
                + chunk + "body=SteveBody index=0 data=r.png@0+900; wait 0.1; model SteveBody; model; " + big + "wait 0.1; model SteveBody", "",
                ("/r.png", Flat(Red, 64, 1000)), ("/big.png", huge));
            var other = Part(o, "Head", "model SteveBody");
            Assert.EndsWith("tex texSteve_skin_steve.png 64x64 #808080ff", other[0]);
            Assert.EndsWith("tex texSteveSkinCustom 64x64 #ff0000ff", other[1]);
            Assert.EndsWith("tex texSteveSkinCustom 64x64 #ff0000ff", other[2]);
            Assert.Contains("meshSteveArmRSlim", Part(o, "ArmR", "model SteveBody")[1]);
            Assert.EndsWith("#808080ff", Part(o, "Head")[0]);
            Assert.DoesNotContain("Exception", o);
        }
    }
}
