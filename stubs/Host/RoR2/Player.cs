// Stand-in for the game's code (RoR2): masters and the bodies they spawn, minion ownership, the player
// controller with its network user and local user (input copied into the body's InputBankTest each
// frame), the AI components (plain holders), and the camera: rig, target params with overrides.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        CharacterBody bodyInstance;

        public CharacterBody GetBody() => bodyInstance ? bodyInstance : null;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public NetworkInstanceId netId { get { var ni = GetComponent<NetworkIdentity>(); return ni ? ni.netId : NetworkInstanceId.Invalid; } }
        public bool hasAuthority { get { var ni = GetComponent<NetworkIdentity>(); return ni && ni.hasAuthority; } }

        // A copy of bodyPrefab at the given place, owned by this master and on its team, spawned on the network.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (body) body.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            NetworkServer.Spawn(go);
            go.GetComponent<NetworkIdentity>().hasAuthority = hasAuthority;
            bodyInstance = body;
            return body;
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    // A player's master: each physics step the local user's input goes into the body's input bank.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();

        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        void OnDisable() => list.Remove(this);

        void FixedUpdate()
        {
            var user = networkUser ? networkUser.localUser : null;
            var body = master ? master.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (user == null || user.inputPlayer == null || !bank) return;
            var p = user.inputPlayer;
            bool on = !PauseManager.isPaused;
            var move = on ? HostGame.Move : Vector2.zero;
            // The walk direction is given in world x, z; a stick never goes past 1.
            bank.moveVector = Vector3.ClampMagnitude(new Vector3(move.x, 0f, move.y), 1f);
            bank.aimDirection = HostGame.Aim;
            bank.skill1.PushState(on && p.GetButton("PrimarySkill"));
            bank.skill2.PushState(on && p.GetButton("SecondarySkill"));
            bank.skill3.PushState(on && p.GetButton("UtilitySkill"));
            bank.skill4.PushState(on && p.GetButton("SpecialSkill"));
            bank.jump.PushState(on && p.GetButton("Jump"));
            bank.sprint.PushState(on && p.GetButton("Sprint"));
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
        public CharacterMaster master;
    }

    // A player at this machine: its input player and the master/body it controls.
    public class LocalUser
    {
        public Rewired.Player inputPlayer;
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody { get { var m = cachedMaster; return m ? m.GetBody() : null; } }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
        internal static void Add(LocalUser user) => users.Add(user);
        internal static void Clear() => users.Clear();
    }

    // Camera: the rig follows its local user's body (or its target) from the target's camera params,
    // turned to the body's aim; a wall in between pulls it in; shake emitters nearby move it.
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = list.AsReadOnly();

        public GameObject target;
        public Camera sceneCam;
        public LocalUser localUserViewer;

        void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        void OnDisable() => list.Remove(this);

        void LateUpdate()
        {
            var viewed = localUserViewer?.cachedBody;
            if (viewed) target = viewed.gameObject;
            if (!target || !sceneCam) return;
            var body = target.GetComponent<CharacterBody>();
            var ctp = target.GetComponent<CameraTargetParams>();
            var data = ctp ? ctp.currentCameraParamsData : CharacterCameraParamsData.basic;
            var pivot = ctp && ctp.cameraPivotTransform ? ctp.cameraPivotTransform.position : body ? body.corePosition : target.transform.position;
            pivot.y += data.pivotVerticalOffset.value;
            var aim = body && body.inputBank ? body.inputBank.aimDirection : target.transform.forward;
            var rot = Quaternion.LookRotation(aim);
            var offset = rot * data.idealLocalCameraPos.value;
            float dist = offset.magnitude;
            if (dist > 1e-4f && Physics.Raycast(pivot, offset / dist, out var hit, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                offset *= Mathf.Max(0f, hit.distance - data.wallCushion.value) / dist;
            sceneCam.transform.SetPositionAndRotation(pivot + offset + ShakeEmitter.OffsetAt(pivot), rot);
        }
    }

    public struct CharacterCameraParamsData
    {
        public BlendableFloat wallCushion, pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableBool isFirstPerson;

        // A third-person view behind and above the pivot (for targets without params).
        internal static CharacterCameraParamsData basic => new CharacterCameraParamsData
        {
            wallCushion = 0.1f, pivotVerticalOffset = 0.5f, idealLocalCameraPos = new Vector3(0f, 0f, -8f), isFirstPerson = false
        };

        // Each field of `over` with a weight (its alpha x w) pulls this one toward it.
        internal void Blend(CharacterCameraParamsData over, float w)
        {
            float a;
            if ((a = over.wallCushion.alpha * w) > 0f) wallCushion.value = Mathf.Lerp(wallCushion.value, over.wallCushion.value, a);
            if ((a = over.pivotVerticalOffset.alpha * w) > 0f) pivotVerticalOffset.value = Mathf.Lerp(pivotVerticalOffset.value, over.pivotVerticalOffset.value, a);
            if ((a = over.idealLocalCameraPos.alpha * w) > 0f) idealLocalCameraPos.value = Vector3.Lerp(idealLocalCameraPos.value, over.idealLocalCameraPos.value, a);
            if ((a = over.isFirstPerson.alpha * w) >= 0.5f) isFirstPerson.value = over.isFirstPerson.value;
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;

        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public struct CameraParamsOverrideHandle { internal int id; }

        class Override { public int id; public CharacterCameraParamsData data; public float priority, weight, rate; public bool leaving; }
        List<Override> overrides = new List<Override>();
        static int nextId;

        // Blends in over transitionDuration seconds; higher priorities win.
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new Override { id = ++nextId, data = request.cameraParamsData, priority = request.priority, rate = Rate(transitionDuration) };
            overrides.Add(o);
            overrides.Sort((a, b) => a.priority.CompareTo(b.priority));
            return new CameraParamsOverrideHandle { id = o.id };
        }

        // Blends out over transitionDuration seconds, then is gone.
        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            foreach (var o in overrides)
                if (o.id == handle.id) { o.leaving = true; o.rate = Rate(transitionDuration); }
        }

        static float Rate(float duration) => duration > 0f ? 1f / duration : float.PositiveInfinity;

        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                var d = cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
                foreach (var o in overrides) d.Blend(o.data, o.weight);
                return d;
            }
        }

        void Update()
        {
            for (int i = overrides.Count - 1; i >= 0; i--)
            {
                var o = overrides[i];
                o.weight = Mathf.MoveTowards(o.weight, o.leaving ? 0f : 1f, o.rate * Time.deltaTime);
                if (o.leaving && o.weight <= 0f) overrides.RemoveAt(i);
            }
        }
    }
}

namespace RoR2.CharacterAI
{
    // The AI parts of a master prefab. The plugin strips them from its mobs' masters and drives the
    // bodies with its own AI, so here they are plain markers.
    public class BaseAI : MonoBehaviour { }

    public class AISkillDriver : MonoBehaviour { }
}
