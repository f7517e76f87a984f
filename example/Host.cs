/*
 * Runs the SteveSurvivor plugin without the real loader or game shell and reports what a player
 * would see. Start sets the screen size and network flags, optionally loads RiskOfOptions, finds
 * the plugin type in SteveSurvivor.dll, fills Chainloader.Pending with its info, config and
 * logger, adds the plugin as a component and begins a run. Run then takes one text command per
 * call and turns it into key, button, move or aim input, teleports, spawns, network messages, or a
 * printed report. Time passes only through HostLoop.Frame, called by Frames and by the one-frame
 * commands. Start must come before any Run, and Dispose comes last: it unhooks the log copy, ends
 * the run and resets the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using SteveSurvivor;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    // Does the loader's and the game's part around the plugin: loads it, starts a run, feeds input
    // frame by frame and prints what a player would see.
    public class ExampleHost : IDisposable
    {
        readonly string gameDir, survivor;
        readonly bool riskOfOptions;
        readonly TextWriter output;
        /// <summary>
        /// Null until Start assigns the component created from the plugin type.
        /// </summary>
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// Set only by the quit command; Program's read loop stops as soon as it is true.
        /// </summary>
        public bool Done;

        /// <summary>
        /// Only stores settings and hooks the log copy; nothing is loaded until Start.
        /// </summary>
        public ExampleHost(string gameDir, string survivor, bool riskOfOptions, TextWriter output)
        {
            this.gameDir = gameDir; this.survivor = survivor; this.riskOfOptions = riskOfOptions; this.output = output;
            // The log already goes to the console; any other writer gets a copy.
            if (!ReferenceEquals(output, System.Console.Out)) ManualLogSource.Logged += OnLog;
        }

        /// <summary>
        /// Each log line reaches the extra writer as "[level:source] text".
        /// </summary>
        void OnLog(string level, string source, string text) => output.WriteLine("[" + level + ":" + source + "] " + text);

        public void Dispose()
        {
            // The event is static, so without this a later host would keep writing to this writer.
            ManualLogSource.Logged -= OnLog;
            // Ending the run may throw; the error is caught so that HostLoop.Reset below still
            // runs.
            try { HostGame.EndRun(); } catch (Exception e) { output.WriteLine("error: " + e.Message); }
            HostLoop.Reset();
        }

        /// <summary>
        /// The plugin and RiskOfOptions DLLs are looked up next to this assembly, not in the game
        /// folder.
        /// </summary>
        public static string Dir => Path.GetDirectoryName(typeof(ExampleHost).Assembly.Location);

        public void Start()
        {
            // A fixed 1280x720 keeps the GUI coordinates used by mouse, click and screen stable;
            // Mouse flips y against Screen.height.
            Screen.width = 1280; Screen.height = 720;
            // Both flags on lets this one process act as server and client at once.
            NetworkServer.active = true; NetworkClient.active = true;
            // An installed mod is loaded by the loader before the plugin that looks it up.
            var roo = Path.Combine(Dir, "RiskOfOptions.dll");
            // Loaded only when asked for and present; otherwise the options command reports that
            // Risk of Options is not installed.
            if (riskOfOptions && File.Exists(roo)) Assembly.LoadFrom(roo);

            var dll = Path.Combine(Dir, "SteveSurvivor.dll");
            // The first type that derives from BaseUnityPlugin and carries BepInPlugin; if there
            // is none, First throws and Start fails.
            var type = Assembly.LoadFrom(dll).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            // Config goes under gameDir/BepInEx/config, so the plugin's SteveSkins folder is
            // created there as well.
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Chainloader.Pending.Info = new PluginInfo { Location = dll, Metadata = meta };
            // The config file takes the plugin GUID as its name, for example GUID x gives x.cfg;
            // true lets it be saved as soon as it is created.
            Chainloader.Pending.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Chainloader.Pending.Logger = new ManualLogSource(meta.Name);
            // Pending is filled first, then the plugin component is added to a new GameObject
            // named after the plugin.
            Plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);

            // The run uses the survivor name given to the constructor; join later spawns extra
            // players with the same name.
            HostGame.StartRun(survivor);
        }

        /// <summary>
        /// Null when there is no local player, no master, or no body yet; commands that need it
        /// fail, and Run prints the error.
        /// </summary>
        public CharacterBody Body => HostGame.LocalPlayer && HostGame.LocalPlayer.master ? HostGame.LocalPlayer.master.GetBody() : null;

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on every locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// At most two decimals, with trailing zeros dropped: 3.14159 gives "3.14" and 2.0 gives
        /// "2".
        /// </summary>
        static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => N(v.x) + " " + N(v.y) + " " + N(v.z);
        /// <summary>
        /// Reads three tokens in a row starting at index i, for example a[1], a[2] and a[3] for "tp
        /// 1 2 3".
        /// </summary>
        static Vector3 V3(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        /// <summary>
        /// A single digit maps to the AlphaN keys, so "3" gives Alpha3; any other text is a KeyCode
        /// name matched without case, so "space" gives Space.
        /// </summary>
        static KeyCode Key(string s) =>
            s.Length == 1 && char.IsDigit(s[0]) ? KeyCode.Alpha0 + (s[0] - '0') : (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        /// <summary>
        /// The Rewired player of the local user, which press, release and tap drive by action name.
        /// </summary>
        Rewired.Player InputPlayer => HostGame.LocalPlayer.networkUser.localUser.inputPlayer;

        /// <summary>
        /// Each frame stands for 0.02 s and at least one always runs: wait 1 gives 50 frames, and
        /// wait 0.001 gives 1.
        /// </summary>
        public void Frames(float seconds)
        {
            for (int i = Mathf.Max(1, Mathf.RoundToInt(seconds / 0.02f)); i > 0; i--) HostLoop.Frame();
        }

        // Runs one command line; errors are printed and the host goes on.
        public void Run(string commandLine)
        {
            // A null separator splits on any whitespace, and dropping empty entries keeps repeated
            // spaces from creating empty arguments.
            var a = commandLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // A blank line does nothing and does not advance time.
            if (a.Length == 0) return;
            try
            {
                // Only the command name is lowercased; key, button and item names keep their case.
                switch (a[0].ToLowerInvariant())
                {
                    case "wait": Frames(F(a[1])); break;
                    // The key is down for exactly one frame and then released.
                    case "key": Input.SetKey(Key(a[1]), true); HostLoop.Frame(); Input.SetKey(Key(a[1]), false); break;
                    // The key stays down across later commands until a matching release.
                    case "hold": Input.SetKey(Key(a[1]), true); break;
                    // A release whose argument parses as a KeyCode lets go of a key; any other
                    // argument falls through to the Rewired button case below.
                    case "release" when Enum.TryParse<KeyCode>(a[1], true, out _):
                        Input.SetKey(Key(a[1]), false); break;
                    case "press": InputPlayer.SetButton(a[1], true); break;
                    case "release": InputPlayer.SetButton(a[1], false); break;
                    case "tap": InputPlayer.SetButton(a[1], true); HostLoop.Frame(); InputPlayer.SetButton(a[1], false); break;
                    // Persists until the next move; for example "move 0 1" keeps the character
                    // walking.
                    case "move": HostGame.Move = new Vector2(F(a[1]), F(a[2])); break;
                    // The given direction is normalized, so "aim 0 0 5" and "aim 0 0 1" aim the
                    // same way.
                    case "aim": HostGame.Aim = V3(a, 1).normalized; break;
                    case "aimat":
                        var b = Body;
                        // Uses the input bank's aim origin when there is one, so the aim direction
                        // starts where shots leave.
                        var from = b.inputBank ? b.inputBank.aimOrigin : b.aimOrigin;
                        HostGame.Aim = (V3(a, 1) - from).normalized;
                        break;
                    case "mouse": Mouse(F(a[1]), F(a[2])); break;
                    case "click":
                        // The "shift" and "right" flags may appear anywhere after the coordinates,
                        // for example "click 100 200 right shift".
                        bool shift = a.Contains("shift");
                        Mouse(F(a[1]), F(a[2]));
                        HostLoop.Click(new Vector2(F(a[1]), F(a[2])), a.Contains("right") ? 1 : 0, shift);
                        // Shift is held only for the single frame that follows the queued click.
                        if (shift) Input.SetKey(KeyCode.LeftShift, true);
                        HostLoop.Frame();
                        if (shift) Input.SetKey(KeyCode.LeftShift, false);
                        break;
                    // The scroll value is applied for one frame.
                    case "scroll": Input.SetScroll(F(a[1])); HostLoop.Frame(); break;
                    case "tp": TeleportHelper.TeleportBody(Body, V3(a, 1)); break;
                    case "spawn":
                        // spawn NAME x y z, with optional elite and boss words that set the flags
                        // on the spawned body.
                        var s = HostGame.SpawnBody(a[1], V3(a, 2));
                        if (s) { s.isElite = a.Contains("elite"); s.isBoss = a.Contains("boss"); }
                        output.WriteLine(s ? "spawned " + s.name + " at " + V(s.transform.position) : "error: cannot spawn " + a[1]);
                        break;
                    case "stage": HostGame.NextStage(); break;
                    // give KEY [count] [extra]: count defaults to 1 and the extra token, when
                    // present, is passed as the stack's third value, e.g. "give bow 2".
                    case "give": SteveInventory.Of(Body).Add(new McStack(McItems.Id(a[1]), a.Length > 2 ? int.Parse(a[2]) : 1, a.Length > 3 ? a[3] : null)); break;
                    // One integer seeds both Unity's Random and the game's rng; a negative value
                    // is sign-extended by the cast to ulong, so -1 becomes 2^64-1.
                    case "seed": UnityEngine.Random.InitState(int.Parse(a[1])); RoR2Application.rng = new Xoroshiro128Plus((ulong)int.Parse(a[1])); break;
                    // The command name is the console variable's name, so "volume_sfx 50" sets
                    // volume_sfx to "50".
                    case "volume_master": case "volume_sfx": RoR2.Console.instance.FindConVar(a[0]).SetString(a[1]); break;
                    case "survivors": Survivors(); break;
                    case "state": State(); break;
                    case "screen": Screen_(); break;
                    case "options": Options(null); break;
                    // The remaining tokens are joined with single spaces, so button names that
                    // contain spaces still match.
                    case "option": Options(string.Join(" ", a.Skip(1))); break;
                    case "join":
                        // join x y z adds another player using the same survivor as the host.
                        var j = HostGame.JoinPlayer(survivor, V3(a, 1));
                        output.WriteLine(j ? "joined " + j.name + " at " + V(j.transform.position) : "error: cannot join");
                        break;
                    case "model": Model(a.Length > 1 ? a[1] : null); break;
                    case "effects": Effects(); break;
                    case "camera": Camera_(); break;
                    case "send": Send(a); break;
                    case "quit": Done = true; break;
                    default: output.WriteLine("error: unknown command '" + a[0] + "'"); break;
                }
            }
            catch (Exception e)
            {
                // Calls made through reflection, such as a Risk of Options button press, arrive
                // wrapped; the inner exception is the one shown.
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                output.WriteLine("error: " + a[0] + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        // GUI space has its origin top-left; Input.mousePosition is in screen pixels from the bottom-left.
        static void Mouse(float x, float y) => Input.mousePosition = new Vector3(x, Screen.height - y, 0f);

        /// <summary>
        /// Prints "none" for a missing texture and "WxH" otherwise, for example "64x64".
        /// </summary>
        static string Tex(Texture t) => t ? t.width + "x" + t.height : "none";

        // Another body (not the player's) whose name starts with the given one.
        CharacterBody Other(string name) => UnityEngine.Object.FindObjectsOfType<CharacterBody>()
            .FirstOrDefault(b => b != Body && b.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

        // The model a player sees of a body (the player's own, another body by name, or "display" for the
        // lobby): its skins, the renderers it lists, then each renderer and rig part with its pose, mesh and
        // texture (size and colour at the centre of the mesh's first face).
        void Model(string who)
        {
            Transform model;
            // "display" takes the lobby display prefab of the survivor whose cachedName matches,
            // ignoring case, including inactive children.
            if (who == "display")
            {
                var def = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d => d && string.Equals(d.cachedName, survivor, StringComparison.OrdinalIgnoreCase));
                var cm = def && def.displayPrefab ? def.displayPrefab.GetComponentInChildren<CharacterModel>(true) : null;
                model = cm ? cm.transform : null;
            }
            else
            {
                // With no argument the model is the player's own; otherwise it is the first other
                // body whose name starts with the argument.
                var b = who == null ? Body : Other(who);
                model = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            }
            if (!model) { output.WriteLine("error: no model"); return; }
            var charModel = model.GetComponent<CharacterModel>();
            // The renderers the CharacterModel manages; matching ones are tagged "listed" in the
            // lines below.
            var listed = charModel && charModel.baseRendererInfos != null ? charModel.baseRendererInfos.Select(i => i.renderer).ToList() : new List<Renderer>();
            var skins = model.GetComponent<ModelSkinController>();
            output.WriteLine("model " + model.name + " listed " + listed.Count + " skins "
                + (skins && skins.skins != null ? string.Join(",", skins.skins.Select(x => x ? x.name : "null")) : "none"));
            // Inactive transforms are included, and any that are hidden this way are tagged "off".
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                var r = t.GetComponent<Renderer>();
                var path = t.name;
                // The path is relative to the model root, so root/Arm/Hand is printed as
                // "Arm/Hand".
                for (var p = t.parent; p && p != model; p = p.parent) path = p.name + "/" + path;
                // The root itself is skipped; other transforms are printed only if they have a
                // renderer or their path starts with the plugin's rig name.
                if (t == model || (!r && !path.StartsWith(StevePlugin.RigName))) continue;
                var e = t.localRotation.eulerAngles;
                // Folds 0..360 degrees into -180..180, so 350 prints as -10.
                float A(float x) => x > 180f ? x - 360f : x;
                var line = "  " + path + (t.gameObject.activeInHierarchy ? "" : " off") + " rot " + N(A(e.x)) + " " + N(A(e.y)) + " " + N(A(e.z))
                    + " pos " + V(t.localPosition);
                if (r)
                {
                    // A skinned renderer's mesh, otherwise the mesh of a MeshFilter on the same
                    // object.
                    var mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : t.GetComponent<MeshFilter>()?.sharedMesh;
                    var tex = r.sharedMaterial ? r.sharedMaterial.mainTexture as Texture2D : null;
                    line += (r.enabled ? "" : " hidden") + (listed.Contains(r) ? " listed" : "") + " mesh " + (mesh ? mesh.name : "none")
                        + " material " + (r.sharedMaterial ? r.sharedMaterial.name : "none") + " tex " + (tex ? tex.name + " " + Tex(tex) : "none");
                    var uvs = mesh ? mesh.uv : null;
                    if (tex && uvs != null && uvs.Length > 2)
                    {
                        // The midpoint of the first and third UVs, e.g. (0,0) and (0.5,0.5) give
                        // (0.25,0.25), which lands at pixel 16,16 of a 64x64 texture.
                        var uv = (uvs[0] + uvs[2]) / 2f;
                        // Clamping keeps a UV of exactly 1 on the last pixel instead of one past
                        // the edge.
                        var c = (Color32)tex.GetPixel(Mathf.Clamp((int)(uv.x * tex.width), 0, tex.width - 1), Mathf.Clamp((int)(uv.y * tex.height), 0, tex.height - 1));
                        // Printed as RGBA hex, so opaque red is "#ff0000ff".
                        line += " #" + c.r.ToString("x2") + c.g.ToString("x2") + c.b.ToString("x2") + c.a.ToString("x2");
                    }
                }
                output.WriteLine(line);
            }
        }

        // Effects in the world: live particles by name (with the texture shown and the shader), the floating screen panels over
        // other players, and the camera shakes.
        void Effects()
        {
            // Particles that share name, texture and shader form one group, printed once with its
            // count, such as "x12".
            foreach (var g in UnityEngine.Object.FindObjectsOfType<SteveParticle>().GroupBy(p => p.name + " tex " + (p.material && p.material.mainTexture ? p.material.mainTexture.name : "none")
                + " shader " + (p.material && p.material.shader ? p.material.shader.name : "none")))
                output.WriteLine("fx " + g.Key + " x" + g.Count());
            // Only active objects named StevePanel count as panels.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "StevePanel" && t.gameObject.activeInHierarchy))
            {
                var r = t.GetComponentInChildren<MeshRenderer>();
                var tex = r && r.sharedMaterial ? r.sharedMaterial.mainTexture : null;
                output.WriteLine("panel at " + V(t.position) + " tex " + (tex ? tex.name : "none"));
            }
            foreach (var s in UnityEngine.Object.FindObjectsOfType<ShakeEmitter>())
                output.WriteLine("shake amplitude " + N(s.wave.amplitude) + " radius " + N(s.radius) + " at " + V(s.transform.position));
        }

        // The player's view: where the camera is and whether it is first person, how many of the body
        // model's renderers draw only their shadow, and what is drawn under the camera (the hand) with
        // its texture.
        void Camera_()
        {
            var body = Body;
            // If there is no main camera, the next use throws and Run prints the error.
            var cam = Camera.main;
            var ctp = body ? body.GetComponent<CameraTargetParams>() : null;
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Counts include inactive renderers, so the shadow total is out of every renderer the
            // model has.
            var rs = model ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            output.WriteLine("camera at " + V(cam.transform.position) + (ctp && ctp.currentCameraParamsData.isFirstPerson.value ? " first" : " third")
                + " person, model shadows only " + rs.Count(r => r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) + "/" + rs.Length);
            // Renderers that are children of the camera, such as the first-person hand.
            foreach (var r in cam.GetComponentsInChildren<MeshRenderer>())
            {
                var tex = r.sharedMaterial ? r.sharedMaterial.mainTexture : null;
                output.WriteLine("view " + r.name + (r.enabled ? "" : " hidden") + " tex " + (tex ? tex.name : "none"));
            }
        }

        // A message as another player's client sends it to the server: `send MsgHeld body=SteveBody item=bow off=0`.
        // A body is named as in `model`, items by key, arrays comma-separated, bytes as FILE[@START[+LEN]] of the game folder.
        void Send(string[] a)
        {
            // The type name is looked up in the plugin's assembly under SteveSurvivor; passing
            // true makes an unknown name throw.
            var type = typeof(McItems).Assembly.GetType("SteveSurvivor." + a[1], true);
            // The message type must have a public parameterless constructor.
            var msg = (R2API.Networking.Interfaces.INetMessage)Activator.CreateInstance(type);
            foreach (var kv in a.Skip(2))
            {
                // Each remaining token must be field=value, and the field must be public.
                int i = kv.IndexOf('=');
                var f = type.GetField(kv.Substring(0, i));
                f.SetValue(msg, Value(f.FieldType, kv.Substring(i + 1)));
            }
            // Sent to the server exactly as a client's copy of the message would be.
            R2API.Networking.Interfaces.NetMessageExtensions.Send(msg, R2API.Networking.NetworkDestination.Server);
        }

        object Value(Type t, string s)
        {
            // A number is used as a raw network id; any other text names a body the way model
            // does.
            if (t == typeof(NetworkInstanceId)) return uint.TryParse(s, out var n) ? new NetworkInstanceId(n) : Other(s).netId;
            // A number is used as an item id; any other text is an item key resolved by
            // McItems.Id.
            if (t == typeof(short)) return short.TryParse(s, out var v) ? v : McItems.Id(s);
            // Each comma-separated element is parsed like a single short, so "1,bow" mixes an id
            // and a key.
            if (t == typeof(short[])) return s.Split(',').Select(x => (short)Value(typeof(short), x)).ToArray();
            if (t == typeof(string[])) return s.Split(',');
            // Every other type goes through Convert.ChangeType with the invariant culture.
            if (t != typeof(byte[])) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            // FILE@START+LEN: "a.bin@10+5" gives bytes 10 to 14, "a.bin+5" gives the first 5, and
            // "a.bin" gives the whole file.
            var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.*?)(?:@(\d+))?(?:\+(\d+))?$");
            // The path is relative to the game folder.
            var bytes = File.ReadAllBytes(Path.Combine(gameDir, m.Groups[1].Value));
            int start = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            int len = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : bytes.Length - start;
            // Skip and Take stop at the end of the file, so a length past the end gives fewer
            // bytes.
            return bytes.Skip(start).Take(len).ToArray();
        }

        void Survivors()
        {
            // Each survivor is printed with its name, subtitle, primary colour, portrait size and
            // description, followed by its four skills.
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
            {
                var body = def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
                output.WriteLine("survivor " + Language.GetString(def.displayNameToken)
                    + " | " + (body ? Language.GetString(body.subtitleNameToken) : "")
                    + " | colour " + N(def.primaryColor.r) + " " + N(def.primaryColor.g) + " " + N(def.primaryColor.b)
                    + " | portrait " + Tex(body ? body.portraitIcon : null));
                // Descriptions that run over several lines are indented under the first.
                output.WriteLine("  description: " + Language.GetString(def.descriptionToken).Replace("\n", "\n    "));
                var sl = def.bodyPrefab ? def.bodyPrefab.GetComponent<SkillLocator>() : null;
                if (!sl) continue;
                // The slots are printed in a fixed order, and empty ones show as "none".
                var slots = new[] { ("primary", sl.primary), ("secondary", sl.secondary), ("utility", sl.utility), ("special", sl.special) };
                foreach (var (slot, gs) in slots)
                {
                    var sd = gs ? gs.skillDef : null;
                    if (!sd) { output.WriteLine("  " + slot + ": none"); continue; }
                    output.WriteLine("  " + slot + ": " + Language.GetString(sd.skillNameToken) + " | icon " + Tex(sd.icon ? sd.icon.texture : null));
                    output.WriteLine("    " + Language.GetString(sd.skillDescriptionToken));
                }
            }
        }

        /// <summary>
        /// The item key, or "#id" when the id is unknown, then the count and any enchantment in
        /// brackets, e.g. "bow x1".
        /// </summary>
        static string Stack(McStack st) =>
            (st.Item != null ? st.Item.key : "#" + st.id) + " x" + st.count + (st.Enchanted ? " [" + st.ench + "]" : "");

        /// <summary>
        /// Indexed by the controller's uiKind; any value past the end of this table is printed as a
        /// number.
        /// </summary>
        static readonly string[] ScreenKinds = { "none", "inventory", "crafting", "furnace", "smoker", "enchanting", "anvil" };
        /// <summary>
        /// Names for inv.armor indices 0 to 3, in that order.
        /// </summary>
        static readonly string[] ArmorSlots = { "helmet", "chest", "legs", "boots" };

        /// <summary>
        /// Its return value is treated as a byte count and clamped to the buffer; if the DLL or the
        /// function is missing, the sound lines are skipped.
        /// </summary>
        [DllImport("winmm.dll")] static extern int winmm_take_played(byte[] buffer, int size);

        void State()
        {
            var body = Body;
            // The reports on blocks, drops and bodies below still run without a player body.
            if (!body) { output.WriteLine("player: no body"); }
            else
            {
                var hc = body.healthComponent;
                output.WriteLine("player " + body.name + " pos " + V(body.transform.position)
                    + " health " + N(hc ? hc.health : 0) + "/" + N(hc ? hc.fullHealth : 0) + (hc && !hc.alive ? " dead" : "")
                    + " armor " + N(body.armor) + " moveSpeed " + N(body.moveSpeed) + " level " + N(body.level));
                // The inventory lives on the master, not on the body.
                var inv = body.master ? body.master.GetComponent<SteveInventory>() : null;
                var ctrl = body.GetComponent<SteveController>();
                if (inv)
                {
                    output.WriteLine("food " + inv.food + " saturation " + N(inv.saturation) + " xp level " + inv.xpLevel
                        + " points " + N(inv.xpPoints) + "/" + inv.XpToNext + " selected " + inv.selected);
                    for (int i = 0; i < SteveInventory.Size; i++)
                        if (!inv.slots[i].Empty) output.WriteLine("slot " + i + " " + Stack(inv.slots[i]));
                    for (int i = 0; i < 4; i++)
                        if (!inv.armor[i].Empty) output.WriteLine("armor " + ArmorSlots[i] + " " + Stack(inv.armor[i]));
                    if (!inv.offhand.Empty) output.WriteLine("offhand " + Stack(inv.offhand));
                    if (!inv.cursor.Empty) output.WriteLine("cursor " + Stack(inv.cursor));
                }
                if (ctrl)
                {
                    // Only the flags that are true are printed, by name.
                    var flags = new[] { ("eating", ctrl.eating), ("sneaking", ctrl.sneaking), ("blocking", ctrl.blocking),
                        ("gliding", ctrl.gliding), ("sleeping", ctrl.sleeping), ("noSprint", ctrl.noSprint) }
                        .Where(f => f.Item2).Select(f => f.Item1);
                    output.WriteLine("screen " + (ctrl.uiKind < ScreenKinds.Length ? ScreenKinds[ctrl.uiKind] : ctrl.uiKind.ToString())
                        + " held " + (McItems.Get(ctrl.heldId)?.key ?? "none") + " " + string.Join(" ", flags));
                }
            }

            // Placed blocks are the world-layer objects SteveBlocks builds; the registry gives their key.
            var here = body ? body.transform.position : Vector3.zero;
            // Colliders are reduced to their cells and deduplicated, so a block with several
            // colliders counts once.
            var blocks = UnityEngine.Object.FindObjectsOfType<BoxCollider>().Where(c => c.gameObject.name.StartsWith("SteveBlock_"))
                .Select(c => SteveBlocks.Cell(c.transform.position)).Distinct().ToList();
            // Blocks within 32 units of the player, or of the origin when there is no body, sorted
            // nearest first.
            var near = blocks.Where(c => (SteveBlocks.Center(c) - here).magnitude <= 32f)
                .OrderBy(c => (SteveBlocks.Center(c) - here).sqrMagnitude).ToList();
            output.WriteLine("blocks " + blocks.Count + " near " + near.Count);
            foreach (var c in near)
                output.WriteLine("block " + c.x + " " + c.y + " " + c.z + " " + (McItems.Get(SteveBlocks.At(c))?.key ?? "?"));
            // The aimed block's outline, the mining crack (its texture is the stage) and primed TNT.
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                // The cell is computed for every object but printed only for the three names
                // checked below.
                var c = SteveBlocks.Cell(g.transform.position);
                if (g.name == "SteveOutline") output.WriteLine("outline " + c.x + " " + c.y + " " + c.z);
                // Removing the "texSteve_" prefix from the crack texture's name leaves its stage.
                if (g.name == "SteveCrack") output.WriteLine("crack " + c.x + " " + c.y + " " + c.z + " "
                    + g.GetComponent<MeshRenderer>()?.sharedMaterial?.mainTexture?.name?.Replace("texSteve_", ""));
                if (g.name == "SteveTntPrimed") output.WriteLine("primed tnt at " + V(g.transform.position));
            }

            // Ground drops show their item key (or "#id"), count, position, and a "stuck" tag.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<SteveDropEntity>())
                output.WriteLine("drop " + (McItems.Get(d.item)?.key ?? "#" + d.item) + " x" + d.count + " at " + V(d.transform.position) + (d.stuck ? " stuck" : ""));

            foreach (var other in UnityEngine.Object.FindObjectsOfType<CharacterBody>())
            {
                // Every body except the player's own, with team, health and position, plus mob
                // details when there are any.
                if (other == body) continue;
                var hc = other.healthComponent;
                var line = "body " + other.name + " team " + (other.teamComponent ? other.teamComponent.teamIndex.ToString() : "?")
                    + " health " + N(hc ? hc.health : 0) + "/" + N(hc ? hc.fullHealth : 0) + " pos " + V(other.transform.position);
                var mob = other.GetComponent<McMob>();
                if (mob) line += " mob " + mob.kind + (mob.tamed ? " tamed" : "") + (mob.sitting ? " sitting" : "") + (mob.angry ? " angry" : "");
                output.WriteLine(line);
            }

            try
            {
                // A 64 KiB buffer for the played-sound list.
                var buf = new byte[1 << 16];
                var n = winmm_take_played(buf, buf.Length);
                // Text is read as UTF-8 with one path per line, and only each file name is
                // printed.
                foreach (var s in Encoding.UTF8.GetString(buf, 0, Mathf.Clamp(n, 0, buf.Length)).Split('\n'))
                    if (s.Trim().Length > 0) output.WriteLine("sound " + Path.GetFileName(s.Trim()));
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
        }

        // Bitmap-font glyph advance, as the GUI code lays text out (in font pixels).
        static int Advance(char ch) => "i.,:!l".IndexOf(ch) >= 0 ? 3 : ch == ' ' ? 4 : 6;

        void Screen_()
        {
            // Each entry is text (a run of glyphs) or an image (a texture name), with its rect and
            // colour.
            var lines = new List<(bool text, string what, Rect r, Color c)>();
            // Draw calls come in drawing order, which the merging and shadow checks below rely on.
            foreach (var d in GUI.Drawn)
            {
                // Anything not drawn from the font texture is kept as an image entry.
                if (d.texture == null || !d.texture.EndsWith("font_ascii.png"))
                {
                    lines.Add((false, d.texture, d.rect, d.color));
                    continue;
                }
                // 16x16 grid, rows counted from the top; texCoords y counts from the bottom.
                int col = Mathf.RoundToInt(d.texCoords.x * 16f), row = 15 - Mathf.RoundToInt(d.texCoords.y * 16f);
                // For example, texCoords (0.0625, 0.6875) give column 1 and row 15-11 = 4, which
                // is character 65, "A".
                char ch = (char)Mathf.Clamp(row * 16 + col, 0, 255);
                // A glyph cell is 8 font pixels high, so a rect height of 16 means 2 screen pixels
                // per font pixel.
                float s = d.rect.height / 8f;
                // A glyph joins the previous run only if it is text with the same colour, y and
                // height.
                if (lines.Count > 0 && lines[^1].text && lines[^1].c == d.color && Mathf.Abs(lines[^1].r.y - d.rect.y) < 0.01f
                    && Mathf.Abs(lines[^1].r.height - d.rect.height) < 0.01f)
                {
                    var last = lines[^1];
                    // Measures from the end of the previous glyph's advance: with s=2, a last
                    // glyph at x 100, width 16 and advance 6 ends at 112, so a glyph at 120 has a
                    // gap of 8.
                    float gap = d.rect.x - (last.r.x + last.r.width - 8f * s + Advance(last.what[^1]) * s);
                    int spaces = Mathf.RoundToInt(gap / (4f * s));
                    // In that example the gap of 8 becomes one space; a gap below -0.5 or more
                    // than 3 spaces starts a new run.
                    if (gap > -0.5f && spaces <= 3)
                    {
                        // The run's rect is widened to the right edge of the new glyph.
                        lines[^1] = (true, last.what + new string(' ', Mathf.Max(0, spaces)) + ch,
                            new Rect(last.r.x, last.r.y, d.rect.x + d.rect.width - last.r.x, d.rect.height), last.c);
                        continue;
                    }
                }
                lines.Add((true, ch.ToString(), d.rect, d.color));
            }
            for (int i = 0; i < lines.Count; i++)
            {
                var (text, what, r, c) = lines[i];
                // Images print their texture name and their rect.
                if (!text) { output.WriteLine(what + " " + N(r.x) + " " + N(r.y) + " " + N(r.width) + " " + N(r.height)); continue; }
                // A shadow is the same words one font pixel down-right, drawn just before them.
                float s = r.height / 8f;
                // When this entry is the shadow, it is dropped and only the run after it is
                // printed.
                if (i + 1 < lines.Count && lines[i + 1].text && lines[i + 1].what == what
                    && Mathf.Abs(lines[i + 1].r.x + s - r.x) < 0.01f && Mathf.Abs(lines[i + 1].r.y + s - r.y) < 0.01f) continue;
                // "size" is the number of screen pixels per font pixel.
                output.WriteLine("text \"" + what + "\" " + N(r.x) + " " + N(r.y) + " size " + N(s));
            }
        }

        // Risk of Options: what the plugin registered with ModSettingsManager, read by reflection
        // (the mod is optional and loaded only at run time).
        void Options(string press)
        {
            // The type is looked up in every loaded assembly, so it is found only if Start loaded
            // the mod.
            var manager = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("RiskOfOptions.ModSettingsManager")).FirstOrDefault(t => t != null);
            if (manager == null) { output.WriteLine("error: Risk of Options is not installed"); return; }
            static object Get(object o, string field) => o.GetType().GetField(field).GetValue(o);
            // "Section/Key" for options built from a config entry, "Category/Name" for buttons.
            static string Name(object o) => Get(o, "Category") + "/" + Get(o, "Name");
            // The static Options list holds every option registered so far, from any mod.
            var options = ((IEnumerable)manager.GetField("Options").GetValue(null)).Cast<object>().ToList();
            if (press == null)
            {
                foreach (var d in ((IDictionary)manager.GetField("Descriptions").GetValue(null)).Values) output.WriteLine("description " + d);
                foreach (var o in options) output.WriteLine(o.GetType().Name + " " + Name(o));
                return;
            }
            // A button matches by its full Category/Name or by its name alone, so "Pasta das
            // skins" matches "Skin/Pasta das skins".
            var button = options.FirstOrDefault(o => o.GetType().Name == "GenericButtonOption" && (Name(o) == press || Name(o).EndsWith("/" + press)));
            if (button == null) { output.WriteLine("error: no button '" + press + "'"); return; }
            // Pressing by reflection wraps any error, which Run unwraps.
            button.GetType().GetMethod("Press").Invoke(button, null);
            output.WriteLine("pressed " + press);
            // One frame runs after the press so that its effects show in the next report.
            HostLoop.Frame();
        }
    }
}
