/*
 * Loads a Minecraft-format skin PNG from the SteveSkins config folder, checks it and turns it into
 * a square texture with point filtering, detects slim arms, and keeps the result as Local. Install
 * must run first, since it sets Folder and the config entries that Load reads; Load then runs
 * again whenever the file or slim setting changes. Each successful load increments Version and
 * sends the raw PNG, in chunks, to the server, which relays every chunk to all clients. Receivers
 * put the chunks back together per body and decode them into Remote. Options are added to Risk of
 * Options through reflection when that mod is loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HG;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    /// <summary>
    /// Skin do sobrevivente.
    ///
    /// Na pasta BepInEx/config/SteveSkins coloque PNGs de skin do Minecraft.
    /// Cada jogador usa a propria skin, e a escolhida eh enviada aos outros
    /// jogadores pela rede.
    /// </summary>
    public static class SteveSkin
    {
        public static ConfigEntry<string> Selected;
        public static ConfigEntry<int> SlimMode;
        public static string Folder;

        public static Texture2D Local;
        public static bool LocalSlim;
        /// <summary>
        /// Incremented on every successful load and sent with each chunk, cast to short.
        /// </summary>
        public static int Version;

        /// <summary>
        /// Skins of other players' bodies, keyed by body network id; textures that get replaced are
        /// destroyed.
        /// </summary>
        public static readonly Dictionary<NetworkInstanceId, (Texture2D tex, bool slim, int ver)> Remote =
            new Dictionary<NetworkInstanceId, (Texture2D, bool, int)>();

        static BepInEx.BaseUnityPlugin plugin;
        /// <summary>
        /// Chunks received so far for each body, indexed by chunk number, until all of them have
        /// arrived.
        /// </summary>
        static readonly Dictionary<NetworkInstanceId, byte[][]> pending = new Dictionary<NetworkInstanceId, byte[][]>();

        /// <summary>
        /// Bytes per message: a 2000-byte PNG goes out as 900, 900 and 200.
        /// </summary>
        const int Chunk = 900;
        const int MaxBytes = 60000; // tamanho maximo do PNG de skin
        const int MaxSide = 1024;   // largura e altura maximas da skin (64 x 16, HD)

        public static void Install(BepInEx.BaseUnityPlugin p)
        {
            plugin = p;
            // One type carries chunks from the client to the server; the other relays them to the
            // clients.
            NetworkingAPI.RegisterMessageType<MsgSkinChunk>();
            NetworkingAPI.RegisterMessageType<MsgSkinChunkAll>();

            Folder = Path.Combine(BepInEx.Paths.ConfigPath, "SteveSkins");
            try
            {
                Directory.CreateDirectory(Folder);
                // a skin que vem com o mod eh copiada para a pasta
                string bundled = Path.Combine(SteveModel.Dir, "skin_steve.png");
                string dest = Path.Combine(Folder, "steve.png");
                // Copied only when absent, so a user's edited steve.png is never overwritten.
                if (File.Exists(bundled) && !File.Exists(dest)) File.Copy(bundled, dest);
            }
            catch (System.Exception) { }

            Selected = p.Config.Bind("Skin", "Arquivo", "steve.png",
                "Skin do Steve: nome do PNG na pasta BepInEx/config/SteveSkins (skins do Minecraft 64x64 ou 64x32).");
            SlimMode = p.Config.Bind("Skin", "BracoFino", 0,
                "0 = automatico (pela skin), 1 = braco fino (Alex), 2 = braco normal (Steve).");
            // Changing either setting reloads the skin at once.
            Selected.SettingChanged += (_, __) => Load();
            SlimMode.SettingChanged += (_, __) => Load();
            Load();
            // Registered last, so the entries bound above are present in the config.
            RiskOfOptions.Register(p);
        }

        public static List<string> List()
        {
            var names = new List<string>();
            try
            {
                // A missing or unreadable folder leaves the list empty.
                foreach (var f in Directory.GetFiles(Folder, "*.png"))
                    names.Add(Path.GetFileName(f));
            }
            catch (System.Exception) { }
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>proxima skin da lista (o botao do Risk of Options).</summary>
        public static void Next()
        {
            var names = List();
            if (names.Count == 0) return;
            // A current value that is not in the list gives -1, so the next skin is the first; the
            // last one wraps around to index 0.
            int i = names.FindIndex(n => string.Equals(n, Selected.Value, System.StringComparison.OrdinalIgnoreCase));
            Selected.Value = names[(i + 1) % names.Count];
        }

        /// <summary>nome curto da skin atual (multiplayer).</summary>
        public static string Name => Path.GetFileNameWithoutExtension(Selected != null ? Selected.Value : "steve");

        public static void Load()
        {
            byte[] bytes = null;
            try
            {
                // A null setting is treated as an empty name, which matches no file.
                string chosen = Path.Combine(Folder, Selected.Value ?? "");
                if (File.Exists(chosen)) bytes = File.ReadAllBytes(chosen);
            }
            catch (System.Exception) { }
            // A missing, unreadable or oversized file (over 60000 bytes) falls back to the bundled
            // skin.
            if (bytes == null || bytes.Length > MaxBytes)
            {
                string fallback = Path.Combine(SteveModel.Dir, "skin_steve.png");
                bytes = File.Exists(fallback) ? File.ReadAllBytes(fallback) : null;
            }

            bool slim;
            Texture2D tex = Decode(bytes, out slim);
            // If nothing decodes, the previous skin and Version stay as they were.
            if (!tex) return;
            // 1 forces slim and 2 forces normal arms; 0 or any other value keeps what Decode
            // detected.
            if (SlimMode.Value == 1) slim = true;
            else if (SlimMode.Value == 2) slim = false;

            // The old texture is destroyed before the new one takes its place.
            if (Local) Object.Destroy(Local);
            Local = tex;
            LocalSlim = slim;
            Version++;
            // The raw bytes are kept so that SendLocal can send them again later.
            localBytes = bytes;
            SendLocal();
        }

        /// <summary>PNG (formato do Minecraft, 64x64 ou o 64x32 antigo) -&gt; textura pronta.</summary>
        public static Texture2D Decode(byte[] png, out bool slim)
        {
            // Every rejected input leaves slim false.
            slim = false;
            // largura e altura lidas do cabecalho do PNG (IHDR) antes de decodificar: um PNG pequeno
            // pode declarar uma imagem enorme
            if (png == null || png.Length < 24 || System.Text.Encoding.ASCII.GetString(png, 12, 4) != "IHDR"
                || Side(png, 16) > MaxSide || Side(png, 20) > MaxSide) return null;

            var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Accepts a square image or one twice as wide as it is tall, at least 64 wide, such as
            // 64x64, 64x32 or 128x128.
            if (!ImageConversion.LoadImage(src, png) || src.width < 64 || (src.height != src.width && src.height * 2 != src.width))
            {
                Object.Destroy(src);
                return null;
            }

            // Pixels per skin unit: 64 wide gives 1, and 128 wide gives 2.
            int u = src.width / 64;
            Texture2D tex = src;
            if (src.height * 2 == src.width)
            {
                // skin antiga do Minecraft (64x32): a textura vira 64x64 e a perna e o braco
                // esquerdos recebem uma copia dos direitos.
                var big = new Texture2D(src.width, src.width, TextureFormat.RGBA32, false);
                // A new Color32 array is all zero, so the lower half starts fully transparent.
                var blank = new Color32[src.width * src.width];
                big.SetPixels32(blank);
                // Unity counts y from the bottom, so the old image goes into the top half.
                big.SetPixels(0, src.width - src.height, src.width, src.height, src.GetPixels());
                Copy(big, 0, 16, 16, 48, 16, 16, u); // perna esquerda: copia da direita
                Copy(big, 40, 16, 32, 48, 16, 16, u); // braco esquerdo: copia do direito
                big.Apply();
                Object.Destroy(src);
                tex = big;
            }
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "texSteveSkinCustom";

            // braco fino: colunas 54-55 do braco direito vazias
            slim = true;
            // Skin rows count from the top: with u=1 and height 64, row 20 is pixel row 43. Any
            // sampled pixel with alpha above 0.1 means normal arms.
            for (int y = 20; y < 32 && slim; y++)
                for (int x = 54; x < 56 && slim; x++)
                    if (tex.GetPixel(x * u, tex.height - 1 - y * u).a > 0.1f) slim = false;
            return tex;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value, the byte order PNG uses for width and height.
        /// </summary>
        static uint Side(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

        static void Copy(Texture2D t, int sx, int sy, int dx, int dy, int w, int h, int u)
        {
            // Coordinates are skin units from the top-left; sy 16 and h 16 with u=1 and height 64
            // give pixel y 32.
            var px = t.GetPixels(sx * u, t.height - (sy + h) * u, w * u, h * u);
            t.SetPixels(dx * u, t.height - (dy + h) * u, w * u, h * u, px);
        }

        // ---------------- rede ----------------

        static byte[] localBytes;

        /// <summary>manda a skin local para todo mundo (via servidor).</summary>
        public static void SendLocal()
        {
            // Nothing is sent until a skin has loaded or while no client is active.
            if (localBytes == null || !NetworkClient.active) return;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                // Only masters this process has authority over, whose bodies carry a
                // SteveController.
                if (!pc || !pc.master || !pc.master.hasAuthority) continue;
                var body = pc.master.GetBody();
                if (!body || !body.GetComponent<SteveController>()) continue;
                // Rounds up, so 60000 bytes gives 67 chunks, which fits in a byte.
                int total = (localBytes.Length + Chunk - 1) / Chunk;
                for (int i = 0; i < total; i++)
                {
                    int len = Mathf.Min(Chunk, localBytes.Length - i * Chunk);
                    var piece = new byte[len];
                    System.Array.Copy(localBytes, i * Chunk, piece, 0, len);
                    new MsgSkinChunk { body = body.netId, version = (short)Version, index = (byte)i, total = (byte)total, slim = LocalSlim, data = piece }.Send(NetworkDestination.Server);
                }
            }
        }

        public static void Receive(NetworkInstanceId body, short version, byte index, byte total, bool slim, byte[] data)
        {
            var go = Util.FindNetworkObject(body);
            var cb = go ? go.GetComponent<CharacterBody>() : null;
            if (!cb || cb.hasEffectiveAuthority) return; // corpo desconhecido, ou o dono que ja tem a propria skin
            // Rejects a zero or out-of-range index and totals above the 67 chunks that 60000 bytes
            // need.
            if (total == 0 || index >= total || total > (MaxBytes + Chunk - 1) / Chunk) return;
            if (data == null || data.Length > Chunk) return;

            // A body's first chunk, or a chunk with a different total, starts a new array.
            if (!pending.TryGetValue(body, out var parts) || parts.Length != total)
                pending[body] = parts = new byte[total][];
            parts[index] = data;
            // Waits until every part has arrived.
            foreach (var p in parts) if (p == null) return;

            var all = new List<byte>();
            foreach (var p in parts) all.AddRange(p);
            // Removed before decoding, so a PNG that fails to decode does not stay pending.
            pending.Remove(body);
            Texture2D tex = Decode(all.ToArray(), out _);
            // The old texture goes only when the new one decodes; on failure the body keeps its
            // previous skin.
            if (tex && Remote.TryGetValue(body, out var old) && old.tex) Object.Destroy(old.tex);
            // The slim flag comes from the sender's message, not from detection on this side.
            if (tex) Remote[body] = (tex, slim, version);
        }

        /// <summary>registra as opcoes no Risk of Options por reflexao (so se o mod estiver instalado).</summary>
        static class RiskOfOptions
        {
            public static void Register(BepInEx.BaseUnityPlugin p)
            {
                try
                {
                    // The manager type is searched for in every loaded assembly; if none has it,
                    // registration is skipped.
                    System.Type manager = null;
                    foreach (var loaded in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        manager = loaded.GetType("RiskOfOptions.ModSettingsManager");
                        if (manager != null) break;
                    }
                    if (manager == null) return;

                    var asm = manager.Assembly;
                    var baseOption = asm.GetType("RiskOfOptions.Options.BaseOption");
                    // The overload that takes an option together with the mod's GUID and name.
                    var addOption = manager.GetMethod("AddOption", new[] { baseOption, typeof(string), typeof(string) });
                    string guid = p.Info.Metadata.GUID;
                    string name = p.Info.Metadata.Name;

                    void Add(object opt)
                    {
                        // A null option, from a type that could not be found, is skipped.
                        if (opt != null) addOption.Invoke(null, new object[] { opt, guid, name });
                    }
                    object Opt(string type, object entry)
                    {
                        var t = asm.GetType("RiskOfOptions.Options." + type);
                        // Each option type is created with the config entry as its only argument.
                        return t != null ? System.Activator.CreateInstance(t, new object[] { entry }) : null;
                    }

                    Add(Opt("StringInputFieldOption", Selected));

                    var button = asm.GetType("RiskOfOptions.Options.GenericButtonOption");
                    // Three buttons in the Skin category: one calls Next, one opens the folder,
                    // and one calls Load.
                    if (button != null)
                    {
                        Add(System.Activator.CreateInstance(button, new object[] { "Proxima skin", "Skin",
                            "Troca para a proxima skin da pasta SteveSkins.", "Trocar",
                            new UnityEngine.Events.UnityAction(Next) }));
                        Add(System.Activator.CreateInstance(button, new object[] { "Pasta das skins", "Skin",
                            "Abre a pasta BepInEx/config/SteveSkins (coloque la os PNG de skin do Minecraft).", "Abrir",
                            new UnityEngine.Events.UnityAction(() =>
                            {
                                // Opens the folder with the system shell; any failure is ignored.
                                try { System.Diagnostics.Process.Start(Folder); }
                                catch (System.Exception) { }
                            }) }));
                        Add(System.Activator.CreateInstance(button, new object[] { "Recarregar skin", "Skin",
                            "Le de novo o PNG escolhido (depois de editar a skin).", "Recarregar",
                            new UnityEngine.Events.UnityAction(Load) }));
                    }

                    // o resto da config aparece com o tipo certo de campo
                    foreach (var key in p.Config.Keys)
                    {
                        ConfigEntryBase entry = p.Config[key];
                        // Selected is skipped here because it was already added as a text field
                        // above.
                        if ((object)entry == Selected) continue;
                        // Each entry gets the field that matches its type; entries of any other
                        // type are left out.
                        if (entry is ConfigEntry<bool>) Add(Opt("CheckBoxOption", entry));
                        else if (entry is ConfigEntry<int>) Add(Opt("IntFieldOption", entry));
                        else if (entry is ConfigEntry<float>) Add(Opt("FloatFieldOption", entry));
                        else if (entry is ConfigEntry<string>) Add(Opt("StringInputFieldOption", entry));
                        else if (entry is ConfigEntry<KeyCode>) Add(Opt("ChoiceOption", entry));
                    }

                    // The null-conditional skips the description if this method is missing.
                    manager.GetMethod("SetModDescription", new[] { typeof(string), typeof(string), typeof(string) })
                        ?.Invoke(null, new object[] { "Steve (Minecraft) como sobrevivente. Skin: coloque PNGs de skin do Minecraft em BepInEx/config/SteveSkins.", guid, name });
                }
                catch (System.Exception e)
                {
                    // Any reflection failure is only logged, and the mod keeps running without the
                    // options.
                    Debug.LogWarning("Steve: nao deu para registrar no Risk Of Options: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// A chunk on its way from a client to the server, which relays it unchanged to every client as
    /// MsgSkinChunkAll.
    /// </summary>
    public class MsgSkinChunk : INetMessage
    {
        public NetworkInstanceId body;
        public short version;
        public byte index, total;
        public bool slim;
        public byte[] data = new byte[0];
        /// <summary>
        /// Deserialize reads the fields in the same order: body, version, index, total, slim, then
        /// the data with its length.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(version); w.Write(index); w.Write(total); w.Write(slim); w.WriteBytesAndSize(data, data.Length); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); version = r.ReadInt16(); index = r.ReadByte(); total = r.ReadByte(); slim = r.ReadBoolean(); data = r.ReadBytesAndSize(); }
        public void OnReceived() { new MsgSkinChunkAll { body = body, version = version, index = index, total = total, slim = slim, data = data }.Send(NetworkDestination.Clients); }
    }

    /// <summary>
    /// The relayed chunk has the same layout as MsgSkinChunk; on each client it is passed to
    /// SteveSkin.Receive.
    /// </summary>
    public class MsgSkinChunkAll : INetMessage
    {
        public NetworkInstanceId body;
        public short version;
        public byte index, total;
        public bool slim;
        public byte[] data = new byte[0];
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(version); w.Write(index); w.Write(total); w.Write(slim); w.WriteBytesAndSize(data, data.Length); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); version = r.ReadInt16(); index = r.ReadByte(); total = r.ReadByte(); slim = r.ReadBoolean(); data = r.ReadBytesAndSize(); }
        public void OnReceived() { SteveSkin.Receive(body, version, index, total, slim, data); }
    }
}
