// Stand-in for the game's code (RoR2): what the game does around a run, for the example host:
// starting a run with a local player of a chosen survivor, loading a flat stage (ground and wall colliders, node
// graph, scene info, director, stage events), moving to the next stage, ending the run, the player's
// stick and aim, and spawning a monster by name as the dev console does.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class HostGame
    {
        public const float GroundHalfSize = 100f, NodeSpacing = 5f;

        // The local player's stick (x = world x, y = world z) and aim direction, read every physics step.
        public static Vector2 Move { get; set; }
        public static Vector3 Aim { get; set; } = Vector3.forward;
        public static PlayerCharacterMasterController LocalPlayer { get; private set; }

        static readonly List<GameObject> runObjects = new List<GameObject>();   // outlive stage changes
        static int sceneFirstId = int.MaxValue;   // objects made since the stage loaded belong to it
        static int stageCount;

        public static void StartRun(string survivorName)
        {
            EndRun();
            var def = FindSurvivor(survivorName);
            if (!def || !def.bodyPrefab) throw new ArgumentException("no survivor named '" + survivorName + "'");
            NetworkServer.active = true; NetworkClient.active = true;
            if (!Console.instance) new GameObject("Console").AddComponent<Console>();
            if (!MPEventSystemManager.primaryEventSystem)
                MPEventSystemManager.primaryEventSystem = new GameObject("MPEventSystem").AddComponent<RoR2.UI.MPEventSystem>();

            var run = Keep(new GameObject("Run"));
            run.AddComponent<Run>();
            NetworkServer.Spawn(run);

            var masterGo = Keep(new GameObject("PlayerMaster"));
            masterGo.AddComponent<NetworkIdentity>().hasAuthority = true;
            var master = masterGo.AddComponent<CharacterMaster>();
            master.bodyPrefab = def.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            NetworkServer.Spawn(masterGo);
            var pcmc = masterGo.AddComponent<PlayerCharacterMasterController>();
            var user = Keep(new GameObject("NetworkUser")).AddComponent<NetworkUser>();
            var local = new LocalUser { inputPlayer = new Rewired.Player(), currentNetworkUser = user };
            user.localUser = local;
            user.master = master;
            pcmc.networkUser = user;
            LocalUserManager.Add(local);
            LocalPlayer = pcmc;

            LoadStage();

            var rig = Keep(new GameObject("CameraRig")).AddComponent<CameraRigController>();
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.SetParent(rig.transform, false);
            Camera.main = cam;
            rig.sceneCam = cam;
            rig.localUserViewer = local;
            var body = master.GetBody();
            rig.target = body ? body.gameObject : null;
        }

        // The stage is left (everything made in it goes) and a new one is loaded with the players' bodies.
        public static void NextStage()
        {
            if (!Run.instance) throw new InvalidOperationException("no run");
            Run.instance.stageClearCount++;
            UnloadStage();
            LoadStage();
        }

        // The run object goes first (its destroy event fires while the stage still stands), then the stage
        // and the run's players; what existed before the run stays.
        public static void EndRun()
        {
            foreach (var g in runObjects) if (g && g.GetComponent<Run>()) Object.DestroyImmediate(g);
            UnloadStage();
            foreach (var g in runObjects) if (g) Object.DestroyImmediate(g);
            runObjects.Clear();
            LocalUserManager.Clear();
            LocalPlayer = null;
            SceneCatalog.mostRecentSceneDef = null;
            Move = Vector2.zero; Aim = Vector3.forward;
            stageCount = 0;
        }

        // A monster (team Monster) by body or master name, with its master, feet at the position.
        public static CharacterBody SpawnBody(string bodyOrMasterName, Vector3 position)
        {
            var masterPrefab = MasterCatalog.FindMasterPrefab(bodyOrMasterName);
            if (!masterPrefab)
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyOrMasterName);
                if (!bodyPrefab) return null;
                masterPrefab = MasterCatalog.FindMasterPrefab(bodyPrefab.name.Replace("Body", "Master"));
                var m = masterPrefab ? masterPrefab.GetComponent<CharacterMaster>() : null;
                if (!m || m.bodyPrefab != bodyPrefab)
                {
                    // No master of its own: a plain one, made for this spawn.
                    var go = new GameObject(bodyPrefab.name.Replace("Body", "") + "Master");
                    go.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
                    go.AddComponent<CharacterAI.BaseAI>();
                    return Spawn(go, position);
                }
            }
            return Spawn(Object.Instantiate(masterPrefab, position, Quaternion.identity), position);
        }

        // Another player joins the run from his own client: a player master of the survivor that this game has
        // no authority over (his client has), on the player team, his body at the position.
        public static CharacterBody JoinPlayer(string survivorName, Vector3 position)
        {
            var def = FindSurvivor(survivorName);
            if (!def || !def.bodyPrefab || !Run.instance) return null;
            var masterGo = Keep(new GameObject("PlayerMaster"));
            masterGo.AddComponent<NetworkIdentity>().hasAuthority = false;
            var master = masterGo.AddComponent<CharacterMaster>();
            master.bodyPrefab = def.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            NetworkServer.Spawn(masterGo);
            var user = Keep(new GameObject("NetworkUser")).AddComponent<NetworkUser>();
            user.master = master;
            masterGo.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            var body = master.SpawnBody(position, Quaternion.identity);
            if (body) TeleportHelper.TeleportBody(body, position);
            return body;
        }

        static CharacterBody Spawn(GameObject masterGo, Vector3 position)
        {
            var master = masterGo.GetComponent<CharacterMaster>();
            if (!master) { Object.DestroyImmediate(masterGo); return null; }
            master.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(masterGo);
            var body = master.SpawnBody(position, Quaternion.identity);
            if (!body) { Object.DestroyImmediate(masterGo); return null; }
            TeleportHelper.TeleportBody(body, position);
            return body;
        }

        static SurvivorDef FindSurvivor(string name)
        {
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
            {
                if (!def) continue;
                var body = def.bodyPrefab ? def.bodyPrefab.name : "";
                if (string.Equals(def.cachedName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(body, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(body, name + "Body", StringComparison.OrdinalIgnoreCase)) return def;
            }
            return null;
        }

        static GameObject Keep(GameObject g) { runObjects.Add(g); return g; }

        // A flat stage: ground on the world layer covering x, z in [-100, 100] with its top at y = 0, closed in
        // by 50 m walls along its four edges, a ground node every 5 m, the scene's info, director and stage; the
        // players' bodies at the origin.
        static void LoadStage()
        {
            stageCount++;
            var sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.name = sceneDef.cachedName = "stage" + stageCount;
            sceneDef.sceneType = SceneType.Stage;
            SceneCatalog.mostRecentSceneDef = sceneDef;

            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            sceneFirstId = ground.GetInstanceID();
            ground.transform.position = new Vector3(0f, -5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2f * GroundHalfSize, 10f, 2f * GroundHalfSize);
            // Walls close it in as a game stage's terrain does: 1 m out from the rim, so that a body at a rim node is
            // not inside one, each on a 1 m footing that carries the ground out to it.
            foreach (var (x, z) in new[] { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) })
            {
                Wall("Wall", new Vector3(x, 0f, z) * (GroundHalfSize + 2f) + Vector3.up * 20f, x != 0f, 2f, 60f);
                Wall("WallFooting", new Vector3(x, 0f, z) * (GroundHalfSize + 0.5f) + Vector3.down * 5f, x != 0f, 1f, 10f);
            }

            var points = new List<Vector3>();
            for (float x = -GroundHalfSize; x <= GroundHalfSize + 0.01f; x += NodeSpacing)
                for (float z = -GroundHalfSize; z <= GroundHalfSize + 0.01f; z += NodeSpacing)
                    points.Add(new Vector3(x, 0f, z));
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = "GroundNodeGraph";
            graph.SetNodes(points);

            var scene = new GameObject("SceneInfo");
            scene.AddComponent<SceneInfo>().groundNodes = graph;
            scene.AddComponent<DirectorCore>();
            scene.AddComponent<Stage>().sceneDef = sceneDef;

            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc && pc.master ? pc.master.SpawnBody(Vector3.zero, Quaternion.identity) : null;
                if (body) TeleportHelper.TeleportBody(body, Vector3.zero);
            }
        }

        // A box on the world layer along one edge of the stage (across x, or across z), past both corners.
        static void Wall(string name, Vector3 at, bool acrossX, float thick, float high)
        {
            var wall = new GameObject(name) { layer = LayerIndex.world.intVal };
            wall.transform.position = at;
            float length = 2f * GroundHalfSize + 6f;
            wall.AddComponent<BoxCollider>().size = acrossX ? new Vector3(thick, high, length) : new Vector3(length, high, thick);
        }

        // Destroys every root object made since the stage loaded, except the run's own.
        static void UnloadStage()
        {
            if (!Stage.instance) { sceneFirstId = int.MaxValue; return; }
            foreach (var g in HostLoop.objects.ToArray())
                if (g && !g.IsPrefab && g.transform.parent == null && g.GetInstanceID() >= sceneFirstId && !runObjects.Contains(g))
                    Object.DestroyImmediate(g);
            sceneFirstId = int.MaxValue;
        }
    }
}
