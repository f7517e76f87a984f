// Stand-in for the game's code (RoR2): the body, master and survivor catalogs, the language token
// table, survivor and skin definitions, the model components (ModelLocator, CharacterModel,
// ModelSkinController), ViewablesCatalog nodes, the UI event system's cursor count, the namespaces
// the plugin imports (RoR2.ContentManagement, RoR2.Audio, RoR2.Networking), and the engine's
// asset loader by address (UnityEngine.AddressableAssets), which hands out the assets of Prefabs.cs.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    // A prefab catalog keyed by the prefab's name. Registering a prefab under a name that is already
    // there replaces the older one at the same index (a host that loads the plugin again gets the
    // new prefab). The game's own prefabs are registered on first use.
    internal sealed class PrefabList
    {
        readonly List<GameObject> items = new List<GameObject>();
        public int Count { get { GameContent.Ensure(); return items.Count; } }

        public int Register(GameObject prefab)
        {
            GameContent.Ensure();
            if (!prefab) throw new ArgumentNullException(nameof(prefab));
            int i = IndexOf(prefab.name);
            if (i >= 0) items[i] = prefab; else { i = items.Count; items.Add(prefab); }
            return i;
        }

        public int IndexOf(string name)
        {
            GameContent.Ensure();
            if (name != null)
                for (int i = 0; i < items.Count; i++)
                    if (items[i] && items[i].name == name) return i;
            return -1;
        }

        public GameObject Get(int i) { GameContent.Ensure(); return i >= 0 && i < items.Count ? items[i] : null; }
    }

    public static class BodyCatalog
    {
        static readonly PrefabList bodies = new PrefabList();
        public static int bodyCount => bodies.Count;
        public static void Register(GameObject bodyPrefab) => bodies.Register(bodyPrefab);
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodies.IndexOf(bodyName);
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => bodies.Get((int)bodyIndex);
        public static GameObject FindBodyPrefab(string bodyName) => bodies.Get(bodies.IndexOf(bodyName));
    }

    public static class MasterCatalog
    {
        static readonly PrefabList masters = new PrefabList();
        public static void Register(GameObject masterPrefab) => masters.Register(masterPrefab);
        public static GameObject FindMasterPrefab(string masterName) => masters.Get(masters.IndexOf(masterName));
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public string cachedName;
        public float desiredSortPosition;
        public bool hidden;
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        // In registration order (the game's own first). A def with the cached name of one already
        // there replaces it.
        public static IEnumerable<SurvivorDef> allSurvivorDefs { get { GameContent.Ensure(); return defs.ToArray(); } }

        public static void Register(SurvivorDef def)
        {
            GameContent.Ensure();
            if (!def) throw new ArgumentNullException(nameof(def));
            int i = defs.FindIndex(d => d && d.cachedName == def.cachedName && def.cachedName != null);
            if (i >= 0) defs[i] = def; else defs.Add(def);
        }
    }

    // The token table: LanguageAPI.Add and the game's own texts fill it; an unknown token reads as itself.
    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static void Set(string token, string value) { if (token != null) strings[token] = value; }
        public static string GetString(string token)
        {
            GameContent.Ensure();
            return token != null && strings.TryGetValue(token, out var s) ? s : token;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();

        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
        [Serializable] public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }
    }

    // Where a body's model is: modelBaseTransform (turned by CharacterDirection) holds modelTransform.
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    // The model's renderers with their default materials, and the body it shows.
    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public readonly List<Node> children = new List<Node>();
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name; this.isFolder = isFolder; this.parent = parent;
                parent?.children.Add(this);
            }
        }
    }
}

namespace RoR2.UI
{
    // An open window counts itself here; the cursor shows while the count is above zero.
    public class MPEventSystem : MonoBehaviour
    {
        public int cursorOpenerCount;
        public bool isCursorVisible => cursorOpenerCount > 0;
    }
}

// The plugin imports these namespaces but uses none of their types; a namespace exists in the
// built assembly only through a type it holds.
namespace RoR2.ContentManagement { internal static class Imported { } }
namespace RoR2.Audio { internal static class Imported { } }
namespace RoR2.Networking { internal static class Imported { } }

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // A load that finished at once: the asset, or null with Failed when the key names no asset of the type.
    public struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsDone => true;
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status) { Result = result; Status = status; }
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var asset = RoR2.GameContent.Load(key as string);
            if (asset is TObject t) return new AsyncOperationHandle<TObject>(t, AsyncOperationStatus.Succeeded);
            Debug.LogError("Addressables: no " + typeof(TObject).Name + " at key '" + key + "'");
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);
        }
    }
}
