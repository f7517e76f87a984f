// Stand-in for the R2API modding library (R2API, R2API.Networking, R2API.ContentManagement):
// messages, damage dealt through the server, prefab cloning, language tokens, content registration, skins and
// the stat hook.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        internal static readonly ManualLogSource Log = new ManualLogSource("R2API.Networking");

        public static bool RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new()
            => Registered.Add(typeof(TMessage));
    }

    public static class NetworkingHelpers
    {
        static NetworkingHelpers() => NetworkingAPI.RegisterMessageType<DamageMessage>();

        // The server deals the damage at once; anywhere else it goes to the server as a message, which deals it there.
        public static void DealDamage(this DamageInfo damage, HurtBox target, bool callDamage, bool callHitEnemy, bool callHitWorld)
        {
            var hc = target ? target.healthComponent : null;
            if (NetworkServer.active) Deal(damage, hc, callDamage, callHitEnemy, callHitWorld);
            else new DamageMessage { damage = damage, target = Id(hc ? hc.gameObject : null), callDamage = callDamage, callHitEnemy = callHitEnemy, callHitWorld = callHitWorld }
                .Send(NetworkDestination.Server);
        }

        static void Deal(DamageInfo damage, HealthComponent hc, bool callDamage, bool callHitEnemy, bool callHitWorld)
        {
            if (!hc) return;
            if (callDamage) hc.TakeDamage(damage);
            if (callHitEnemy) GlobalEventManager.instance.OnHitEnemy(damage, hc.gameObject);
            if (callHitWorld) GlobalEventManager.instance.OnHitAll(damage, hc.gameObject);
        }

        static NetworkInstanceId Id(GameObject g)
        {
            var id = g ? g.GetComponent<NetworkIdentity>() : null;
            return id ? id.netId : NetworkInstanceId.Invalid;
        }

        // The damage, its target's network object and which calls to make.
        class DamageMessage : INetMessage
        {
            public DamageInfo damage = new DamageInfo();
            public NetworkInstanceId target;
            public bool callDamage, callHitEnemy, callHitWorld;

            public void Serialize(NetworkWriter w)
            {
                w.Write(Id(damage.attacker)); w.Write(Id(damage.inflictor)); w.Write(damage.damage); w.Write(damage.crit);
                w.Write(damage.position); w.Write(damage.force); w.Write(damage.procCoefficient); w.Write((uint)damage.damageType.damageType);
                w.Write((byte)damage.damageType.damageSource); w.Write((byte)damage.damageColorIndex); w.Write(target);
                w.Write(callDamage); w.Write(callHitEnemy); w.Write(callHitWorld);
            }

            public void Deserialize(NetworkReader r)
            {
                damage.attacker = Util.FindNetworkObject(r.ReadNetworkId()); damage.inflictor = Util.FindNetworkObject(r.ReadNetworkId());
                damage.damage = r.ReadSingle(); damage.crit = r.ReadBoolean(); damage.position = r.ReadVector3(); damage.force = r.ReadVector3();
                damage.procCoefficient = r.ReadSingle();
                damage.damageType = new DamageTypeCombo((DamageType)r.ReadUInt32(), (DamageSource)r.ReadByte());
                damage.damageColorIndex = (DamageColorIndex)r.ReadByte(); target = r.ReadNetworkId();
                callDamage = r.ReadBoolean(); callHitEnemy = r.ReadBoolean(); callHitWorld = r.ReadBoolean();
            }

            public void OnReceived()
            {
                var o = Util.FindNetworkObject(target);
                Deal(damage, o ? o.GetComponent<HealthComponent>() : null, callDamage, callHitEnemy, callHitWorld);
            }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        // Serializes the message and hands a fresh deserialized copy to each receiver this host is:
        // the server (Server) and its own client (Clients). A receiver's exception is logged there.
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            Type type = message.GetType();
            if (!NetworkingAPI.Registered.Contains(type))
                throw new InvalidOperationException("Message type " + type.FullName + " was not registered with NetworkingAPI.RegisterMessageType.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            // Delivery stays inside this process in this stub: a message for the server is handled
            // here only when this host is the server, and a message for clients only by this
            // host's own client. R2API itself sends the bytes over the network to the server or to
            // every connected client.
            if ((destination & NetworkDestination.Server) != 0 && NetworkServer.active) Deliver(type, bytes);
            if ((destination & NetworkDestination.Clients) != 0 && NetworkClient.active) Deliver(type, bytes);
        }

        static void Deliver(Type type, byte[] bytes)
        {
            try
            {
                var copy = (INetMessage)Activator.CreateInstance(type);
                copy.Deserialize(new NetworkReader(bytes));
                copy.OnReceived();
            }
            catch (Exception e)
            {
                NetworkingAPI.Log.LogError("handling " + type.Name + ": " + e);
            }
        }
    }
}

namespace R2API.ContentManagement
{
    // The content added through ContentAddition that has no game catalog of its own here.
    public static class R2APIContentManager
    {
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<Type> EntityStates = new List<Type>();
    }
}

namespace R2API
{
    using R2API.ContentManagement;

    public static class PrefabAPI
    {
        // A copy of the prefab that is itself a prefab: no Awake/OnEnable runs on it.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            bool active = g.activeSelf;
            if (active) g.SetActive(false); // the copy is made inactive, so it wakes nothing
            GameObject copy;
            try { copy = UnityEngine.Object.Instantiate(g); }
            finally { if (active) g.SetActive(true); }
            HostLoop.MarkPrefab(copy);
            copy.SetActive(active);
            copy.name = nameToSet;
            if (registerNetwork && !copy.GetComponent<NetworkIdentity>()) copy.AddComponent<NetworkIdentity>();
            return copy;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Set(key, value);
    }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab)
        {
            if (!bodyPrefab || !bodyPrefab.GetComponent<CharacterBody>()) return false;
            BodyCatalog.Register(bodyPrefab);
            return true;
        }

        public static bool AddMaster(GameObject masterPrefab)
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return false;
            MasterCatalog.Register(masterPrefab);
            return true;
        }

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            if (!survivorDef || !survivorDef.bodyPrefab) return false;
            SurvivorCatalog.Register(survivorDef);
            return true;
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (!buffDef) return false;
            BuffCatalog.Register(buffDef);
            return true;
        }

        public static bool AddSkillDef(SkillDef skillDef) => AddOnce(R2APIContentManager.SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => AddOnce(R2APIContentManager.SkillFamilies, skillFamily);

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !R2APIContentManager.EntityStates.Contains(typeof(T));
            if (wasAdded) R2APIContentManager.EntityStates.Add(typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }

        static bool AddOnce<T>(List<T> list, T item) where T : UnityEngine.Object
        {
            if (!item || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.name = info.Name + "_params";
            p.rendererInfos = info.RendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            p.meshReplacements = info.MeshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>();
            p.gameObjectActivations = info.GameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>();
            p.projectileGhostReplacements = info.ProjectileGhostReplacements ?? Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            p.minionSkinReplacements = info.MinionSkinReplacements ?? Array.Empty<SkinDefParams.MinionSkinReplacement>();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            skin.baseSkins = info.BaseSkins ?? Array.Empty<SkinDef>();
            skin.skinDefParams = p;
            return skin;
        }

        // A square icon split along its diagonals into four triangles of the given colours.
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color[size * size];
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c; // rows count from the bottom
                    px[y * size + x] = Math.Abs(dy) >= Math.Abs(dx) ? (dy > 0 ? top : bottom) : (dx > 0 ? right : left);
                }
            tex.SetPixels(px);
            tex.Apply();
            tex.name = "texSkinIcon";
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            /// <summary>
            /// This stub has only the armour and the total speed multiplier. R2API's arguments also
            /// carry fields for health, damage, attack speed, crit, regeneration and other stats.
            /// </summary>
            public float armorAdd;
            public float moveSpeedTotalMult = 1f;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        static readonly ManualLogSource Log = new ManualLogSource("R2API.RecalculateStats");

        // Runs every handler on fresh arguments; a failing handler is logged and skipped.
        public static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            var handlers = GetStatCoefficients;
            if (handlers == null) return args;
            foreach (StatHookEventHandler h in handlers.GetInvocationList())
            {
                try { h(body, args); }
                catch (Exception e) { Log.LogError(e); }
            }
            return args;
        }
    }
}
