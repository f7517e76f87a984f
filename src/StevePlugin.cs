/*
 * Reads the plugin's settings into static fields of the other Steve classes, starts those
 * subsystems, registers three network message types, and builds a playable survivor. The survivor
 * is built from clones of the Merc body and lobby display prefabs. Their original meshes are
 * hidden and replaced by a box-figure rig built in code, and each of the four skill slots gets a
 * one-variant skill family. Awake runs all of this once. Its configuration values must be assigned
 * before the code that reads them runs. Update then forwards each frame to the drop, survival and
 * mob updates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using EntityStates;
using R2API;
using R2API.Networking;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace SteveSurvivor
{
    /// <summary>
    /// O plugin: le a configuracao, registra as mensagens de rede e monta o Steve como sobrevivente
    /// (clonando o corpo do Mercenario, trocando o modelo por um boneco de blocos e instalando as habilidades).
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class StevePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid, Name and Version feed the BepInPlugin attribute above. RigName names the child
        /// object that SetupModel creates to hold the figure's parts.
        /// </summary>
        public const string Guid = "com.local.stevesurvivor";
        public const string Name = "SteveSurvivor";
        public const string Version = "0.10.0";
        public const string RigName = "SteveRig";

        /// <summary>
        /// One colour used in three places: the body colour, the survivor's primary colour and the
        /// first colour of the default skin icon.
        /// </summary>
        static readonly Color SteveColor = new Color(0.33f, 0.62f, 0.85f);

        /// <summary>
        /// Folder that holds the plugin's assembly. It is set first in Awake and then handed to
        /// SteveModel, SteveAudio.Init and SteveCrafting.Load.
        /// </summary>
        string dir;

        /// <summary>
        /// Each Config.Bind call creates the key with its default and description if it is absent
        /// and returns the stored entry. Only .Value is copied into the static fields, so an edit
        /// to the config file while the game is running does not reach them. Statements run
        /// strictly top to bottom. A setting bound after the call that uses it is not seen by that
        /// call, so move binds together with the Install or Init they feed.
        /// </summary>
        void Awake()
        {
            // Info.Location is the path of the plugin's assembly file. SteveModel.Dir is set
            // before CreateSurvivor runs, because CreateSurvivor loads textures through
            // SteveModel.
            dir = System.IO.Path.GetDirectoryName(Info.Location);
            SteveModel.Dir = dir;
            // Any exception in the binds, the installs or CreateSurvivor lands in the outer catch
            // at the end. Every statement after the failing one is skipped, so one failure early
            // on leaves the survivor unregistered.
            try
            {
                SteveAudio.Volume = Config.Bind("Sons", "Volume", 0.8f, "Volume dos sons do Minecraft, de 0 a 1.").Value;
                SteveAudio.Enabled = Config.Bind("Sons", "Ativar", true, "Toca os sons do Minecraft.").Value;
                SteveAudio.Init(dir);
                SteveFx.Enabled = Config.Bind("Efeitos", "Particulas", true, "Particulas do Minecraft (varredura, critico, explosao, portal).").Value;
                SteveController.ShowIndicator = Config.Bind("Interface", "IndicadorDeAtaque", true, "Mostra a barra de recarga do ataque do Minecraft embaixo da mira.").Value;
                SteveInventory.StartKit = Config.Bind("Inventario", "KitInicial", "bread:6,wooden_sword,bow,arrow:48", "Itens com que o Steve comeca a partida: nomes do Minecraft separados por virgula, com :quantidade opcional (ex.: bread:6,wooden_sword,bow,arrow:48).").Value;
                SteveGui.InventoryKey = Config.Bind("Controles", "TeclaInventario", KeyCode.I, "Abre o inventario (no Minecraft e o E, mas no Risk of Rain 2 o E e interagir).").Value;
                SteveGui.DropKey = Config.Bind("Controles", "TeclaSoltar", KeyCode.G, "Joga o item da mao no chao (com Ctrl, a pilha toda). No Minecraft e o Q, mas no RoR2 o Q e o equipamento.").Value;
                SteveDrops.Enabled = Config.Bind("Inventario", "InimigosSoltamItens", true, "Inimigos derrotados soltam materiais do Minecraft.").Value;
                // The configured chance is clamped into 0..1. A value of 1.4 becomes 1 (always
                // drop) and -0.2 becomes 0 (never drop).
                SteveDrops.DropChance = Mathf.Clamp01(Config.Bind("Inventario", "ChanceDeSoltar", 0.6f, "Chance (0 a 1) de um inimigo comum soltar um item (elites tentam 3 vezes, chefes 6).").Value);
                SteveDrops.Install();
                SteveCrafting.Load(dir);
                // The block settings (Generate, Trees, Rocks, Sands, Dirts) are all assigned
                // before SteveBlocks.Install is called below.
                SteveBlocks.Generate = Config.Bind("Mundo", "GerarBlocos", true, "Gera arvores, rochas com minerios e areia em cada fase quando ha algum Steve na partida.").Value;
                SteveBlocks.Trees = Config.Bind("Mundo", "Arvores", 24, "Quantas arvores por fase.").Value;
                SteveBlocks.Rocks = Config.Bind("Mundo", "Rochas", 22, "Quantas rochas (com minerios) por fase.").Value;
                SteveBlocks.Sands = Config.Bind("Mundo", "Areia", 8, "Quantos montes de areia por fase.").Value;
                SteveBlocks.Dirts = Config.Bind("Mundo", "Terra", 10, "Quantos montes de terra por fase.").Value;
                // The radius is in metres; the description explains the default of 0.28.
                SteveController.Radius = Config.Bind("Combate", "LarguraDoSteve", 0.28f, "Raio da colisao do Steve em metros (0,28 = 0,6 bloco do Minecraft, passa num vao de 1 bloco).").Value;
                // SteveBlocks.Install is given the plugin instance itself rather than just values.
                SteveBlocks.Install(this);
                SteveSurvival.ArmorPerPoint = Config.Bind("Sobrevivencia", "ArmaduraPorPonto", 4f, "Armadura do RoR2 por ponto de protecao do Minecraft (diamante completo = 20 pontos x 4 = 80, mais a resistencia).").Value;
                SteveSurvival.CurePerFood = Config.Bind("Sobrevivencia", "CuraPorPontoDeFome", 0.04f, "Fracao da vida maxima curada por ponto de fome da comida (bife assado = 8 pontos x 0,04 = 32%).").Value;
                // Mathf.Max puts a floor of 0.5 s on the smelt time. A configured 0 or a negative
                // number becomes 0.5.
                SteveSurvival.SmeltSeconds = Mathf.Max(0.5f, Config.Bind("Sobrevivencia", "SegundosPorItemNaFornalha", 5f, "Tempo para a fornalha cozinhar 1 item (no Minecraft sao 10 s).").Value);
                // ArmorPerPoint, CurePerFood and SmeltSeconds are assigned before
                // SteveSurvival.Install runs.
                SteveSurvival.Install();
                SteveShots.Install();
                SteveWolf.Install();
                // Message types are registered in Awake, before any networked session exists. The
                // three registrations cover MsgXp, MsgUi and MsgUiAll.
                NetworkingAPI.RegisterMessageType<MsgXp>();
                NetworkingAPI.RegisterMessageType<MsgUi>();
                NetworkingAPI.RegisterMessageType<MsgUiAll>();
                // SteveHunger.Enabled must be set before CreateSurvivor, because the "atributos"
                // stage reads it to decide whether the body gets natural regeneration.
                SteveHunger.Enabled = Config.Bind("Fome", "Ativar", true, "Barra de fome do Minecraft: a vida volta com a barra cheia, so come com fome, sem comida a vida cai.").Value;
                SteveHunger.ExhaustionScale = Config.Bind("Fome", "Cansaco", 0.5f, "Quanto correr, pular e bater gastam a fome (1 = como no Minecraft; o RoR2 corre muito mais).").Value;
                SteveSleep.Cooldown = Config.Bind("Cama", "Intervalo", 120f, "Segundos entre um descanso na cama e outro (dormir recupera toda a vida).").Value;
                SteveTnt.Damage = Config.Bind("TNT", "Dano", 25f, "Dano da TNT acesa, em multiplos do dano de quem acendeu (25 = 2500%).").Value;
                SteveTnt.Radius = Config.Bind("TNT", "Raio", 12f, "Raio do dano da explosao (metros).").Value;
                SteveTnt.BlockRadius = Config.Bind("TNT", "RaioDeBlocos", 5f, "Raio (em blocos) em que a explosao quebra os blocos do Minecraft.").Value;
                // The fuse is given in seconds; the other TNT values are a damage multiplier and
                // two radii, as their descriptions say.
                SteveTnt.Fuse = Config.Bind("TNT", "Pavio", 4f, "Segundos de pavio da TNT acesa com o isqueiro (no jogo sao 4).").Value;
                SteveDrops.ElytraChance = Mathf.Clamp01(Config.Bind("Inventario", "ChanceDeElitros", 0.25f, "Chance (0 a 1) de um chefe derrotado soltar os elitros.").Value);
                // The handler ignores its Stage argument and empties the furnaces at the start of
                // every stage.
                Stage.onStageStartGlobal += _ => SteveSurvival.ClearFurnaces();
                // Logs the recipe count only after SteveCrafting.Load has run above.
                Logger.LogInfo("Steve: " + SteveCrafting.Count + " receitas do Minecraft carregadas.");
                // DamagePerPoint is a plain multiplier. With the default of 0.5, an item worth 6
                // points gives 6 × 0.5 = 3.0, which the description reads as 300%.
                SteveItems.DamagePerPoint = Config.Bind("Combate", "DanoPorPonto", 0.5f, "Dano do RoR2 por ponto de dano do Minecraft (espada de ferro = 6 pontos x 0,5 = 300%).").Value;
                Logger.LogInfo("Steve: " + SteveAudio.Loaded + " sons carregados.");
                SteveFirstPerson.Key = Config.Bind("Controles", "TeclaCamera", KeyCode.F5, "Alterna entre terceira e primeira pessoa (o F5 do Minecraft).").Value;
                // Builds and registers the survivor. It runs after the hunger, item and controller
                // settings above because it reads some of them, such as SteveHunger.Enabled.
                CreateSurvivor();
                // The mob settings are assigned after the survivor exists, but still before
                // SteveMobs.Install in the inner block below.
                SteveMobs.Enabled = Config.Bind("Mobs", "Ativar", true, "Gera animais e inimigos do Minecraft nas fases quando ha algum Steve na partida.").Value;
                SteveMobs.Animals = Config.Bind("Mobs", "Animais", 10, "Quantos animais (porco, vaca, galinha, ovelha) aparecem no comeco de cada fase.").Value;
                SteveMobs.HostileMax = Config.Bind("Mobs", "LimiteDeInimigos", 6, "Maximo de inimigos do Minecraft (zumbi, esqueleto, creeper, aranha) vivos ao mesmo tempo.").Value;
                SteveMobs.HostileInterval = Config.Bind("Mobs", "SegundosEntreInimigos", 60f, "Segundos entre cada inimigo do Minecraft que aparece perto dos jogadores (as vezes vem 2).").Value;
                // This inner try has its own message. A mob failure is logged and Awake goes on to
                // the skins instead of falling into the outer catch.
                try
                {
                    SteveMobs.Install();
                    // SteveMobs.Defs.Count is read only after a successful Install, so the count
                    // reflects what Install set up.
                    Logger.LogInfo("Steve: " + SteveMobs.Defs.Count + " mobs do Minecraft prontos.");
                }
                catch (Exception e)
                {
                    Logger.LogError("Falha ao criar os mobs do Minecraft: " + e);
                }
                // Skins get a separate try in the same way. A failure here is logged without
                // affecting the survivor that is already registered.
                try
                {
                    SteveSkin.Install(this);
                }
                catch (Exception e)
                {
                    Logger.LogError("Falha nas skins do Steve: " + e);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Falha ao criar o Steve: " + e);
            }
        }

        /// <summary>
        /// Runs every frame for as long as the plugin object lives, even if Awake stopped partway.
        /// It calls SteveDrops.ServerUpdate, SteveSurvival.Tick with the frame's delta time, and
        /// SteveMobs.ServerUpdate, in that order. There is no try here: an exception is logged by
        /// Unity, ends that frame's Update, and Update is called again on the next frame.
        /// </summary>
        void Update()
        {
            SteveDrops.ServerUpdate();
            SteveSurvival.Tick(Time.deltaTime);
            SteveMobs.ServerUpdate();
        }

        // cada etapa da criacao avisa o nome no erro, para saber onde parou
        void Step(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                throw new Exception("etapa '" + what + "' falhou", e);
            }
        }

        /// <summary>
        /// body and display are locals captured by the stage lambdas, so the stages share them
        /// through closure. "clonar corpo base" must run first, since every later stage
        /// dereferences body. The lobby stage must come before registration, which stores display
        /// in the SurvivorDef.
        /// </summary>
        void CreateSurvivor()
        {
            GameObject body = null;
            GameObject display = null;

            Step("clonar corpo base", () =>
            {
                // WaitForCompletion blocks until the Addressables load finishes, so the prefab is
                // ready in the very next statement.
                GameObject merc = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab").WaitForCompletion();
                // The body clone is made with network registration (true). The display clone below
                // passes false because it is only shown in the lobby.
                body = PrefabAPI.InstantiateClone(merc, "SteveBody", true);
            });

            Step("textos", () =>
            {
                // Each token is registered once here, and the SurvivorDef and CharacterBody refer
                // to these tokens by string further down.
                LanguageAPI.Add("STEVE_BODY_NAME", "Steve");
                LanguageAPI.Add("STEVE_BODY_SUBTITLE", "O Minerador");
                LanguageAPI.Add("STEVE_DESCRIPTION", "Steve, do Minecraft, com os controles do jogo.\n\n<style=cSub>Botao esquerdo: golpe com a barra de recarga do Minecraft (cheia: caindo = CRITICO, correndo = EMPURRAO, no chao com espada = VARREDURA); mirando um bloco, segure para minerar.\nBotao direito: usar - coloca blocos, abre a mesa de trabalho e a fornalha, atira com o arco, come, arremessa perolas do Ender, usa foguetes, veste armaduras, acende TNT com o isqueiro e, com um escudo na mao, defende.\nShift: agachar (lento, nao cai das beiradas). R: troca de mao (mao secundaria).\nI: inventario com criacao 2x2, armaduras e mao secundaria; G solta o item.\nElitros (chefes podem soltar): pule no ar para planar; foguetes dao impulso.\nFome: a vida volta com a barra cheia; coma quando ela baixar. Experiencia (matando e minerando) encanta itens na mesa de encantamentos e na bigorna. Cama: descanse para recuperar a vida. Lobo: dome com ossos.</style>");
                LanguageAPI.Add("STEVE_OUTRO", "..e assim ele voltou para casa, com o inventario cheio.");
                LanguageAPI.Add("STEVE_OUTRO_FAILURE", "..e assim ele perdeu tudo o que carregava.");
                LanguageAPI.Add("STEVE_SKIN_NAME", "Steve");
            });

            Step("atributos", () =>
            {
                CharacterBody characterBody = body.GetComponent<CharacterBody>();
                characterBody.baseNameToken = "STEVE_BODY_NAME";
                characterBody.subtitleNameToken = "STEVE_BODY_SUBTITLE";
                // Health grows linearly with level. With 130 base and 39 per level, a level-3
                // Steve has 130 + 2 × 39 = 208 maximum health.
                characterBody.baseMaxHealth = 130f;
                characterBody.levelMaxHealth = 39f;
                // com a fome ligada, a vida so volta pela barra de fome
                characterBody.baseRegen = SteveHunger.Enabled ? 0f : 1.5f;
                // Both the base and the per-level regeneration are zeroed when hunger is on, so no
                // level-up brings passive healing back.
                characterBody.levelRegen = SteveHunger.Enabled ? 0f : 0.3f;
                characterBody.baseDamage = 12f;
                characterBody.levelDamage = 2.4f;
                characterBody.baseArmor = 10f;
                characterBody.baseJumpCount = 1;
                characterBody.bodyColor = SteveColor;
                characterBody.portraitIcon = SteveModel.Portrait();
                // The body supplies no default crosshair prefab.
                characterBody.defaultCrosshairPrefab = null;
                // Each component is added only when the clone does not already carry it, so none
                // of the five ends up on the body twice.
                if (!body.GetComponent<SteveController>())
                {
                    body.AddComponent<SteveController>();
                }
                if (!body.GetComponent<SteveGuard>())
                {
                    body.AddComponent<SteveGuard>();
                }
                if (!body.GetComponent<SteveGui>())
                {
                    body.AddComponent<SteveGui>();
                }
                if (!body.GetComponent<SteveMiner>())
                {
                    body.AddComponent<SteveMiner>();
                }
                if (!body.GetComponent<SteveFirstPerson>())
                {
                    body.AddComponent<SteveFirstPerson>();
                }
            });

            // InstallSkills needs the body's SkillLocator, so this stage must run after the body
            // clone exists.
            Step("habilidades", () => InstallSkills(body));

            Step("modelo do corpo", () =>
            {
                // ModelLocator.modelTransform is the body's visual model child. Its renderers are
                // the ones SetupModel hides and replaces.
                SetupModel(body.GetComponent<ModelLocator>().modelTransform.gameObject);
            });

            Step("modelo do lobby", () =>
            {
                GameObject mercDisplay = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercDisplay.prefab").WaitForCompletion();
                display = PrefabAPI.InstantiateClone(mercDisplay, "SteveDisplay", false);
                // The search includes inactive children (true). It prefers the object carrying a
                // CharacterModel, then the first Animator's object, and falls back to the display
                // root itself.
                CharacterModel displayModel = display.GetComponentInChildren<CharacterModel>(true);
                GameObject modelObject = displayModel
                    ? displayModel.gameObject
                    : display.GetComponentInChildren<Animator>(true)?.gameObject ?? display;
                SetupModel(modelObject);
            });

            Step("registrar sobrevivente", () =>
            {
                SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
                survivor.cachedName = "Steve";
                survivor.bodyPrefab = body;
                survivor.displayPrefab = display;
                survivor.displayNameToken = "STEVE_BODY_NAME";
                survivor.descriptionToken = "STEVE_DESCRIPTION";
                survivor.outroFlavorToken = "STEVE_OUTRO";
                survivor.mainEndingEscapeFailureFlavorToken = "STEVE_OUTRO_FAILURE";
                survivor.primaryColor = SteveColor;
                // The sort position decides where Steve appears in the character select list
                // relative to other survivors' positions.
                survivor.desiredSortPosition = 101f;
                // A refusal from AddBody is only logged. The survivor definition is still
                // submitted in the next step.
                if (!ContentAddition.AddBody(body))
                {
                    Logger.LogError("AddBody recusou o corpo do Steve.");
                }
                if (!ContentAddition.AddSurvivorDef(survivor))
                {
                    Logger.LogError("AddSurvivorDef recusou o Steve.");
                }
            });

            Logger.LogInfo("Steve registrado como sobrevivente.");
        }

        /// <summary>
        /// Builds, registers and returns one SkillDef. All names derive from key: "SWORD" yields
        /// tokens STEVE_SWORD_NAME and STEVE_SWORD_DESC and the internal names "SteveSWORD". The
        /// machine argument names the entity state machine that runs the activation state.
        /// </summary>
        static SkillDef Skill(string key, string name, string desc, Sprite icon, Type state, string machine,
            float cooldown, int stock, InterruptPriority prio, bool combat, bool mustPress)
        {
            LanguageAPI.Add("STEVE_" + key + "_NAME", name);
            LanguageAPI.Add("STEVE_" + key + "_DESC", desc);
            SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = "Steve" + key;
            skill.skillName = "Steve" + key;
            skill.skillNameToken = "STEVE_" + key + "_NAME";
            skill.skillDescriptionToken = "STEVE_" + key + "_DESC";
            skill.icon = icon;
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            skill.interruptPriority = prio;
            skill.baseRechargeInterval = cooldown;
            skill.baseMaxStock = stock;
            skill.rechargeStock = 1;
            // sem recarga, a habilidade nao gasta carga nenhuma
            skill.requiredStock = cooldown > 0f ? 1 : 0;
            skill.stockToConsume = cooldown > 0f ? 1 : 0;
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.canceledFromSprinting = false;
            skill.cancelSprintingOnActivation = false;
            // fullRestockOnAssign gives the slot its full stock whenever this skill is assigned to
            // it.
            skill.fullRestockOnAssign = true;
            skill.isCombatSkill = combat;
            // With mustKeyPress true (SNEAK and SWAP), holding the button does not fire the skill
            // again; a fresh press is needed.
            skill.mustKeyPress = mustPress;
            skill.keywordTokens = Array.Empty<string>();
            ContentAddition.AddSkillDef(skill);
            return skill;
        }

        /// <summary>
        /// Creates a family with one variant, registers it, then writes it into the slot's private
        /// _skillFamily field by reflection. The field is looked up by name on every call. If it
        /// cannot be found, the exception is turned by Step into a failed "habilidades" stage.
        /// </summary>
        static void Family(GenericSkill slot, string name, SkillDef skill)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = skill,
                    viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null)
                }
            };
            ContentAddition.AddSkillFamily(family);
            // o slot do corpo clonado ainda aponta para a familia do Mercenario
            FieldInfo field = typeof(GenericSkill).GetField("_skillFamily",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null)
            {
                throw new Exception("campo _skillFamily nao encontrado");
            }
            field.SetValue(slot, family);
        }

        /// <summary>
        /// Registers the entity states the skills use, creates the shield-block buff, then gives
        /// each of the four slots its own family.
        /// </summary>
        void InstallSkills(GameObject body)
        {
            // added is overwritten by each call and never read.
            bool added;
            ContentAddition.AddEntityState<SteveAttack>(out added);
            ContentAddition.AddEntityState<SteveUse>(out added);
            ContentAddition.AddEntityState<SteveSneak>(out added);
            ContentAddition.AddEntityState<SteveGlide>(out added);
            ContentAddition.AddEntityState<SteveSwap>(out added);
            ContentAddition.AddEntityState<SteveSleep>(out added);

            // The buff is created once and kept in a static on SteveGuard. It is hidden from the
            // HUD and does not stack, so applying it again does not raise its count.
            SteveGuard.BlockedBuff = ScriptableObject.CreateInstance<BuffDef>();
            SteveGuard.BlockedBuff.name = "SteveShieldBlocked";
            SteveGuard.BlockedBuff.isHidden = true;
            SteveGuard.BlockedBuff.canStack = false;
            ContentAddition.AddBuffDef(SteveGuard.BlockedBuff);

            SkillLocator skills = body.GetComponent<SkillLocator>();
            // The default-tier sword's file supplies the primary skill icon. SetupModel repeats
            // the same lookup for the mesh held in the hand.
            SteveItems.Sword sword = SteveItems.Swords[SteveItems.DefaultTier];
            // Primary, secondary and special share the "Weapon" state machine and interrupt one
            // another by priority: the primary uses Any, while secondary and special use Skill.
            // Sneak runs on "Body", so crouching can go on while a Weapon state runs.
            Family(skills.primary, "StevePrimaryFamily", Skill("SWORD", "Atacar / Minerar",
                "Botao esquerdo do Minecraft: golpe com o item da mao (espada: dano do material; mao vazia: soco). A barra de recarga enche entre golpes (dano de <style=cIsDamage>20% a 100%</style>). Com a barra cheia: caindo = <style=cIsDamage>critico x1,5</style>; correndo = <style=cIsUtility>empurrao</style>; no chao = <style=cIsDamage>varredura</style> em volta. Mirando um bloco, segure para <style=cIsUtility>minerar</style>.",
                SteveModel.SpriteOf(sword.file, 8), typeof(SteveAttack), "Weapon", 0f, 1, InterruptPriority.Any, true, false));
            Family(skills.secondary, "SteveSecondaryFamily", Skill("USE", "Usar",
                "Botao direito do Minecraft: abre a mesa de trabalho e a fornalha mirada; <style=cIsUtility>coloca blocos</style>; acende a TNT com o isqueiro; com o arco, segure e solte para <style=cIsDamage>atirar</style>; come (<style=cIsHealing>cura</style>); arremessa a perola do Ender (<style=cIsUtility>teletransporta</style>); usa foguetes (impulso ao planar); veste armaduras. Com o <style=cIsUtility>escudo</style> em uma das maos, segure para defender. A mao principal tem prioridade, depois a secundaria.",
                SteveModel.SpriteOf("block_crafting_table_front.png", 8), typeof(SteveUse), "Weapon", 0f, 1, InterruptPriority.Skill, false, false));
            Family(skills.utility, "SteveUtilityFamily", Skill("SNEAK", "Agachar",
                "Shift do Minecraft: segure para agachar. Anda a <style=cIsUtility>30%</style> da velocidade, nao corre e <style=cIsUtility>nao cai das beiradas</style>. Agachado, o botao direito coloca blocos em vez de abrir a mesa ou a fornalha.",
                SteveModel.SpriteOf("item_leather_boots.png", 8), typeof(SteveSneak), "Body", 0f, 1, InterruptPriority.Any, false, true));
            Family(skills.special, "SteveSpecialFamily", Skill("SWAP", "Trocar de Mao",
                "O F do Minecraft: troca o item da mao principal com o da <style=cIsUtility>mao secundaria</style> (o espaco ao lado do boneco no inventario). Bom para levar o escudo, uma tocha ou comida na outra mao.",
                SteveModel.SpriteOf("item_torch.png", 8), typeof(SteveSwap), "Weapon", 0f, 1, InterruptPriority.Skill, false, true));
        }

        /// <summary>
        /// Called once for the body's model and once for the lobby display's model. It hides the
        /// model's original meshes, then builds a rig of six box parts, a held item and an optional
        /// shield. The new renderers become the model's base renderer list and its only skin.
        /// </summary>
        void SetupModel(GameObject model)
        {
            // as malhas do modelo base, que o boneco de blocos substitui
            var originalRenderers = new List<Renderer>();
            // Renderers are gathered before the rig is added. If they were gathered later, the
            // figure's own MeshRenderers would be in the list and get switched off below.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                originalRenderers.Add(renderer);
            }

            // The base material is chosen only once, on the first call (the body model): it is the
            // first SkinnedMeshRenderer with a shared material. The display call reuses it, and
            // the Merc material asset is the fallback.
            if (!SteveModel.Base)
            {
                foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skinned.sharedMaterial)
                    {
                        SteveModel.Base = skinned.sharedMaterial;
                        break;
                    }
                }
            }
            if (!SteveModel.Base)
            {
                SteveModel.Base = Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMerc.mat").WaitForCompletion();
            }

            Texture2D skinTexture = SteveModel.Tex("skin_steve.png");
            Material skinMat = SteveModel.MakeMaterial(skinTexture, "matSteveSkin", true);
            // The rig is parented without keeping world position and copies the model's layer, as
            // every part created below does.
            GameObject rig = new GameObject(RigName);
            rig.transform.SetParent(model.transform, false);
            rig.layer = model.layer;
            var infos = new List<CharacterModel.RendererInfo>();

            // uma parte do boneco: a caixa da pele e a camada externa um pouco maior, em pixels do Minecraft
            Transform Part(string name, Vector3 pivot, Vector3 min, Vector3 size, int baseU, int baseV,
                int overlayU, int overlayV, float overlayInflate)
            {
                GameObject part = new GameObject(name);
                part.layer = model.layer;
                part.transform.SetParent(rig.transform, false);
                // Because the pivot goes on the part transform and the mesh sits in a child,
                // SteveAnimator can rotate a part around its pivot joint.
                part.transform.localPosition = pivot * SteveModel.PX;
                var vertices = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triangles = new List<int>();
                SteveModel.AddBox(vertices, uvs, triangles, min, size, baseU, baseV, 0f, 64, 64);
                SteveModel.AddBox(vertices, uvs, triangles, min, size, overlayU, overlayV, overlayInflate, 64, 64);
                GameObject meshObject = new GameObject(name + "Mesh") { layer = model.layer };
                meshObject.transform.SetParent(part.transform, false);
                meshObject.AddComponent<MeshFilter>().sharedMesh = SteveModel.MakeMesh("meshSteve" + name, vertices, uvs, triangles);
                MeshRenderer meshRenderer = meshObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = skinMat;
                // Every renderer created here is recorded in infos, which later becomes both the
                // CharacterModel's base renderer list and the skin's renderer list.
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = meshRenderer,
                    defaultMaterial = skinMat,
                    defaultShadowCastingMode = ShadowCastingMode.On
                });
                return part.transform;
            }

            // Reuses a SteveAnimator already on the model or adds one. The six returned part
            // transforms are handed to it.
            SteveAnimator animator = model.GetComponent<SteveAnimator>() ?? model.AddComponent<SteveAnimator>();
            // The head overlay grows by 0.5 pixel; the other five parts use 0.25. Arms pivot at x
            // ±5, y 22 and legs at x ±1.9, y 12. Limb boxes start at y -10 or -12 with a height of
            // 12.
            animator.head = Part("Head", new Vector3(0f, 24f, 0f), new Vector3(-4f, 0f, -4f), new Vector3(8f, 8f, 8f), 0, 0, 32, 0, 0.5f);
            animator.bodyPart = Part("Body", new Vector3(0f, 24f, 0f), new Vector3(-4f, -12f, -2f), new Vector3(8f, 12f, 4f), 16, 16, 16, 32, 0.25f);
            animator.armR = Part("ArmR", new Vector3(5f, 22f, 0f), new Vector3(-1f, -10f, -2f), new Vector3(4f, 12f, 4f), 40, 16, 40, 32, 0.25f);
            animator.armL = Part("ArmL", new Vector3(-5f, 22f, 0f), new Vector3(-3f, -10f, -2f), new Vector3(4f, 12f, 4f), 32, 48, 48, 48, 0.25f);
            animator.legR = Part("LegR", new Vector3(1.9f, 12f, 0f), new Vector3(-2f, -12f, -2f), new Vector3(4f, 12f, 4f), 0, 16, 0, 32, 0.25f);
            animator.legL = Part("LegL", new Vector3(-1.9f, 12f, 0f), new Vector3(-2f, -12f, -2f), new Vector3(4f, 12f, 4f), 16, 48, 0, 48, 0.25f);

            // o item da mao direita, comecando pela espada padrao
            GameObject heldItem = new GameObject("HeldItem");
            heldItem.layer = model.layer;
            // Parenting the held item to the right arm makes it follow every swing of that arm.
            // Its offset of (1, -9.5, 0.5) pixels is also scaled by PX.
            heldItem.transform.SetParent(animator.armR, false);
            heldItem.transform.localPosition = new Vector3(1f, -9.5f, 0.5f) * SteveModel.PX;
            heldItem.transform.localRotation = Quaternion.Euler(0f, -90f, -45f);
            heldItem.AddComponent<MeshFilter>();
            MeshRenderer heldRenderer = heldItem.AddComponent<MeshRenderer>();
            // If SteveItems.Get fails, the held item keeps an empty MeshFilter and is not added to
            // infos, but its transform is still given to the animator below.
            if (SteveItems.Get(SteveItems.Swords[SteveItems.DefaultTier].file, out Mesh swordMesh, out Material swordMat))
            {
                heldItem.GetComponent<MeshFilter>().sharedMesh = swordMesh;
                heldRenderer.sharedMaterial = swordMat;
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = heldRenderer,
                    defaultMaterial = swordMat,
                    defaultShadowCastingMode = ShadowCastingMode.On
                });
            }
            animator.item = heldItem.transform;

            // The shield is built only when its texture loads. Otherwise it is never created and
            // animator.shield is left unassigned.
            Texture2D shieldTexture = SteveModel.Tex("entity_shield.png");
            if (shieldTexture)
            {
                GameObject shield = new GameObject("Shield");
                shield.layer = model.layer;
                shield.transform.SetParent(animator.armL, false);
                shield.transform.localPosition = new Vector3(-1f, -7f, 3f) * SteveModel.PX;
                shield.transform.localRotation = Quaternion.identity;
                // The shield is scaled to 0.8 on top of the arm's transform.
                shield.transform.localScale = Vector3.one * 0.8f;
                shield.AddComponent<MeshFilter>().sharedMesh = SteveModel.ShieldMesh();
                MeshRenderer shieldRenderer = shield.AddComponent<MeshRenderer>();
                Material shieldMat = SteveModel.MakeMaterial(shieldTexture, "matSteveShield", true);
                shieldRenderer.sharedMaterial = shieldMat;
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = shieldRenderer,
                    defaultMaterial = shieldMat,
                    defaultShadowCastingMode = ShadowCastingMode.On
                });
                animator.shield = shield.transform;
            }

            // desliga as malhas do modelo base, tambem pela skin, para nenhuma skin religa-las
            var activations = new List<SkinDefParams.GameObjectActivation>();
            foreach (Renderer renderer in originalRenderers)
            {
                renderer.gameObject.SetActive(false);
                activations.Add(new SkinDefParams.GameObjectActivation
                {
                    gameObject = renderer.gameObject,
                    shouldActivate = false
                });
            }

            // The base renderer list is replaced outright, so only the rig's parts, held item and
            // shield remain in it.
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel)
            {
                characterModel.baseRendererInfos = infos.ToArray();
            }

            // A skin is made only when the model has a ModelSkinController. Its name includes
            // model.name so the body and display skins get different names. The controller's skin
            // list is replaced by this single skin.
            ModelSkinController skinController = model.GetComponent<ModelSkinController>();
            if (skinController)
            {
                SkinDef skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo
                {
                    Name = "skinSteveDefault_" + model.name,
                    NameToken = "STEVE_SKIN_NAME",
                    Icon = Skins.CreateSkinIcon(SteveColor, new Color(0.4f, 0.27f, 0.17f),
                        new Color(0.22f, 0.2f, 0.55f), new Color(0.6f, 0.42f, 0.3f)),
                    RootObject = model,
                    BaseSkins = Array.Empty<SkinDef>(),
                    RendererInfos = infos.ToArray(),
                    MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(),
                    GameObjectActivations = activations.ToArray(),
                    ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                    MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
                });
                skinController.skins = new[] { skin };
            }

            // The log reports how many renderers were added and how many base renderers were
            // hidden, for each model processed.
            Logger.LogInfo("Boneco do Steve montado em " + model.name + " (" + infos.Count + " partes, "
                + originalRenderers.Count + " malhas do modelo base desligadas)");
        }
    }
}
