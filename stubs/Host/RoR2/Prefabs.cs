// Stand-in for the game's assets (RoR2 content): the prefabs, materials and shader that the plugin
// loads by address, built in code from the stand-in components: the survivor body and its lobby
// display, two monster bodies with their AI masters, the body material and the effects shader; the
// game's own catalog entries and texts for them; and the plain melee swing their primary skill runs.
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    internal static class GameContent
    {
        static bool built;
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Builds the game's content once, on the first load or catalog use.
        internal static void Ensure()
        {
            if (built) return;
            built = true;
            Build();
        }

        internal static Object Load(string key)
        {
            Ensure();
            return key != null && assets.TryGetValue(key, out var a) ? a : null;
        }

        static void Build()
        {
            var standard = new Shader("Host/Character", "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_EmTex",
                "_EmPower", "_EmColor", "_FresnelRamp", "_SpecularStrength", "_Cutoff", "_Cull");
            var cloud = new Shader("HGCloudRemap", "_MainTex", "_TintColor", "_DisableRemapOn", "_CloudsOn", "_VertexColorOn",
                "_VertexAlphaOn", "_SrcBlend", "_DstBlend", "_Cull", "_Boost", "_AlphaBoost", "_AlphaBias") { renderQueue = 3000 };
            assets["RoR2/Base/Shaders/HGCloudRemap.shader"] = cloud;

            var matMerc = Mat("matMerc", standard, new Color(0.3f, 0.35f, 0.45f));
            assets["RoR2/Base/Merc/matMerc.mat"] = matMerc;
            var swing = Family("MeleeSwing", "HOST_MELEE_NAME", "HOST_MELEE_DESC");
            Language.Set("HOST_MELEE_NAME", "Slash");
            Language.Set("HOST_MELEE_DESC", "Strike the enemies in front for <style=cIsDamage>150% damage</style>.");

            var merc = Body("MercBody", "MERC", "mdlMerc", matMerc, 0.5f, 1.8f, 110f, 12f, 7f, 20f, swing);
            assets["RoR2/Base/Merc/MercBody.prefab"] = merc;
            var display = Prefab("MercDisplay");
            Model(display.transform, "mdlMerc", matMerc, 0.5f, 1.8f, null);
            assets["RoR2/Base/Merc/MercDisplay.prefab"] = display;
            Language.Set("MERC_BODY_NAME", "Merc");
            Language.Set("MERC_BODY_SUBTITLE", "Blade for Hire");
            Language.Set("MERC_DESCRIPTION", "A swordsman who fights up close.");
            Language.Set("MERC_OUTRO_FLAVOR", "..and so he left, blade still drawn.");
            Language.Set("MERC_MAIN_ENDING_ESCAPE_FAILURE_FLAVOR", "..and so he vanished, one fight too many.");
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = "Merc";
            def.cachedName = "Merc";
            def.bodyPrefab = merc;
            def.displayPrefab = display;
            def.displayNameToken = "MERC_BODY_NAME";
            def.descriptionToken = "MERC_DESCRIPTION";
            def.outroFlavorToken = "MERC_OUTRO_FLAVOR";
            def.mainEndingEscapeFailureFlavorToken = "MERC_MAIN_ENDING_ESCAPE_FAILURE_FLAVOR";
            def.primaryColor = new Color(0.4f, 0.8f, 0.9f);
            def.desiredSortPosition = 50f;
            BodyCatalog.Register(merc);
            SurvivorCatalog.Register(def);

            // Unlike the game, where the Lemurian's primary is a fireball and the Beetle's a
            // headbutt, both monsters here use the same melee swing as the Merc.
            Monster("Lemurian", Mat("matLemurian", standard, new Color(0.6f, 0.45f, 0.7f)), 0.6f, 2f, 80f, 11f, 6f, swing);
            Monster("Beetle", Mat("matBeetle", standard, new Color(0.5f, 0.35f, 0.25f)), 0.8f, 1.6f, 80f, 12f, 6f, swing);
        }

        static void Monster(string key, Material mat, float radius, float height, float hp, float damage, float speed, SkillFamily primary)
        {
            var body = Body(key + "Body", key.ToUpperInvariant(), "mdl" + key, mat, radius, height, hp, damage, speed, 0f, primary);
            Language.Set(key.ToUpperInvariant() + "_BODY_NAME", key);
            var master = Prefab(key + "Master");
            master.AddComponent<NetworkIdentity>();
            var cm = master.AddComponent<CharacterMaster>();
            cm.bodyPrefab = body;
            cm.teamIndex = TeamIndex.Monster;
            var ai = master.AddComponent<EntityStateMachine>();
            ai.customName = "AI";
            ai.initialStateType = ai.mainStateType = new SerializableEntityStateType(typeof(Idle));
            master.AddComponent<NetworkStateMachine>().stateMachines = new[] { ai };
            master.AddComponent<BaseAI>();
            master.AddComponent<AISkillDriver>();
            assets["RoR2/Base/" + key + "/" + key + "Body.prefab"] = body;
            assets["RoR2/Base/" + key + "/" + key + "Master.prefab"] = master;
            BodyCatalog.Register(body);
            MasterCatalog.Register(master);
        }

        // A prefab root: marked before anything is added, so nothing on it wakes.
        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            HostLoop.MarkPrefab(go);
            return go;
        }

        static GameObject Child(Transform parent, string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        static Material Mat(string name, Shader shader, Color color)
        {
            var tex = new Texture2D(4, 4) { name = "tex" + name.Substring(3) + "Diffuse" };
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = color;
            tex.SetPixels(px);
            tex.Apply();
            var m = new Material(shader) { name = name };
            m.SetTexture("_MainTex", tex);
            m.SetColor("_Color", Color.white);
            return m;
        }

        static readonly FieldInfo familyField = typeof(GenericSkill).GetField("_skillFamily",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static SkillFamily Family(string name, string nameToken, string descToken)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name;
            skill.skillNameToken = nameToken;
            skill.skillDescriptionToken = descToken;
            skill.activationState = new SerializableEntityStateType(typeof(MeleeSwing));
            skill.activationStateMachineName = "Weapon";
            skill.interruptPriority = InterruptPriority.Any;
            skill.baseRechargeInterval = 0f;
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            skill.requiredStock = 0;
            skill.stockToConsume = 0;
            skill.isCombatSkill = true;
            skill.mustKeyPress = false;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(nameToken, false, null) } };
            return family;
        }

        static GameObject Body(string name, string token, string modelName, Material mat, float radius, float height,
            float hp, float damage, float speed, float armor, SkillFamily primary)
        {
            var go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var dir = go.AddComponent<CharacterDirection>();
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = radius; cap.height = height; cap.center = new Vector3(0f, height * 0.5f, 0f);
            var kcc = go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            kcc.Capsule = cap; kcc.CapsuleRadius = radius; kcc.CapsuleHeight = height; kcc.CapsuleYOffset = height * 0.5f;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token + "_BODY_NAME";
            body.subtitleNameToken = token + "_BODY_SUBTITLE";
            body.baseMaxHealth = hp; body.levelMaxHealth = hp * 0.3f;
            body.baseRegen = 1f; body.levelRegen = 0.2f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            body.baseArmor = armor;
            body.baseJumpCount = 1;
            go.AddComponent<TeamComponent>();
            var hc = go.AddComponent<HealthComponent>();
            var pivot = Child(go.transform, "CameraPivot").transform;
            pivot.localPosition = cap.center;   // the camera turns about the body's centre
            go.AddComponent<CameraTargetParams>().cameraPivotTransform = pivot;

            var modelBase = Child(go.transform, "ModelBase");
            var model = Model(modelBase.transform, modelName, mat, radius, height, body);
            model.AddComponent<FootstepHandler>();
            var hurt = Child(model.transform, "HurtBox", LayerIndex.entityPrecise.intVal);
            var hurtCap = hurt.AddComponent<CapsuleCollider>();
            hurtCap.radius = radius; hurtCap.height = height; hurtCap.center = new Vector3(0f, height * 0.5f, 0f);
            var hurtBox = hurt.AddComponent<HurtBox>();
            hurtBox.healthComponent = hc;
            hurtBox.isBullseye = true;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            hurtBox.hurtBoxGroup = group;
            var locator = go.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            dir.targetTransform = modelBase.transform;

            var bodyMachine = Machine(go, "Body", typeof(GenericCharacterMain));
            var weaponMachine = Machine(go, "Weapon", typeof(Idle));
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = Skill(go, primary);
            // Unlike the game's Merc, which has skills in all four slots, this stub gives
            // secondary, utility and special a GenericSkill with no family.
            skills.secondary = Skill(go, null);
            skills.utility = Skill(go, null);
            skills.special = Skill(go, null);

            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            var sfx = go.AddComponent<SfxLocator>();
            sfx.deathSound = "Play_" + token.ToLowerInvariant() + "_death";
            return go;
        }

        static EntityStateMachine Machine(GameObject go, string customName, System.Type state)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = customName;
            m.initialStateType = m.mainStateType = new SerializableEntityStateType(state);
            return m;
        }

        static GenericSkill Skill(GameObject go, SkillFamily family)
        {
            var s = go.AddComponent<GenericSkill>();
            familyField.SetValue(s, family);
            return s;
        }

        // A model object (CharacterModel, skin controller, Animator) with a mesh child drawn with mat,
        // and its one default skin.
        static GameObject Model(Transform parent, string name, Material mat, float radius, float height, CharacterBody body)
        {
            var model = Child(parent, name);
            var cm = model.AddComponent<CharacterModel>();
            cm.body = body;
            model.AddComponent<Animator>();
            var meshObject = Child(model.transform, name.Substring(3) + "Mesh");
            var smr = meshObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Box("mesh" + name.Substring(3), new Vector3(radius * 2f, height, radius * 2f));
            smr.sharedMaterial = mat;
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = mat, defaultShadowCastingMode = ShadowCastingMode.On } };

            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.name = "skin" + name.Substring(3) + "Default_params";
            p.rendererInfos = cm.baseRendererInfos;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name.Substring(3) + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = p;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            Language.Set("DEFAULT_SKIN", "Default");
            return model;
        }

        // A box standing on the origin.
        static Mesh Box(string name, Vector3 size)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3(((i & 1) - 0.5f) * size.x, ((i >> 1) & 1) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            var m = new Mesh { name = name, vertices = v };
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 2, 6, 7, 2, 7, 3, 0, 1, 5, 0, 5, 4 };
            m.RecalculateNormals();
            return m;
        }
    }
}

namespace EntityStates
{
    // The game bodies' primary: after a short wind-up, a blast in front of the body hits the enemies there.
    public class MeleeSwing : BaseState
    {
        const float baseDuration = 0.6f, damageCoefficient = 1.5f, reach = 1.5f, radius = 1.8f;
        float duration;
        bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            StartAimMode(duration, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.4f) { fired = true; Fire(); }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        void Fire()
        {
            if (!NetworkServer.active || !characterBody) return;
            var forward = GetAimRay().direction;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f) forward = characterBody.transform.forward;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = characterBody.corePosition + forward.normalized * reach,
                radius = radius,
                baseDamage = damageStat * damageCoefficient,
                baseForce = 600f,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                crit = RollCrit(),
                damageType = DamageType.Generic
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
