/*
 * Keeps one character's held item, armor, open-GUI and action state, turns the held item into
 * melee damage, cooldown and charge, opens a glide when jump is pressed in midair, and shows other
 * players a floating panel while a GUI is open. Start resizes the kinematic capsule. Update runs
 * only on the local player's authoritative body. LateUpdate runs only on the other players' copies
 * and owns the panel object and its material, which OnDestroy frees. Charge and SwingProgress are
 * computed from the lastAttack and swingStart timestamps, which are set elsewhere.
 */
using EntityStates;
using Rewired;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    public partial class SteveController : MonoBehaviour
    {
        public short heldId;
        public bool HasLocalInventory;
        public bool uiOpen;
        public bool lookingAtBlock;
        public short[] armorIds;       // capacete, peito, calça, bota
        public bool eating, sneaking;
        public short offId;
        public bool gliding;
        public float glideStart;
        public float pearlReady;
        public bool noSprint, sleeping;
        public byte uiKind;            // 0 nenhuma 1 inventário 2 crafting 3 forja 4 afumadouro 5 encantamentos 6 anvil
        public float sleepStart, nextSleep;

        public const float SwingTime = 0.3f;

        private CharacterBody body;
        private GameObject panel;
        private Material panelMat;
        private byte panelKind;
        public float lastUse = -10f, bowDraw = -1f, boostUntil = -10f;
        public int useHand = 0;
        public string[] armorEnch = new string[4];
        public float lastAttack = -10f;
        public float swingStart = -10f;
        public string heldEnch;

        public int swordTier
        {
            get { var def = McItems.Get(heldId); return def == null ? -1 : def.swordTier; }
        }
        public float HeldDamage
        {
            get
            {
                var def = McItems.Get(heldId);
                // A missing definition, a missing tool type, a bow or a shield all hit for a flat
                // 1, so only real weapons use their listed damage.
                float d = def != null && def.toolType != null && def.toolType != "bow" && def.toolType != "shield" ? def.damage : 1f;
                int sh = SteveEnchant.Level(heldEnch, "sharpness");
                // A base of 6 with level 2 gives 6 + 1 + 0.5 = 7.5, and level 0 leaves the base
                // unchanged.
                return sh > 0 ? d + 0.5f * sh + 0.5f : d;
            }   // Sharpness: +0,5 por nível +0,5
        }
        /// <summary>
        /// Uses the same weapon filter as HeldDamage, so bows, shields and bare hands recharge in
        /// 0.25 s.
        /// </summary>
        public float HeldCooldown { get { var d = McItems.Get(heldId); return d != null && d.toolType != null && d.toolType != "bow" && d.toolType != "shield" ? d.cooldown : 0.25f; } }
        public bool blocking;

        private void Awake() => body = GetComponent<CharacterBody>();

        private void Start()
        {
            var km = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            // The skin is sent only from the owning player's own instance, so each player's skin
            // goes out once.
            if (body && body.hasEffectiveAuthority && body.isPlayerControlled) SteveSkin.SendLocal();
            var c = GetComponent<CapsuleCollider>();
            // The height is kept at least one diameter plus 0.1. With Radius 0.28 the minimum is
            // 0.66, which stops a short collider from producing a degenerate capsule.
            if (km && c) km.SetCapsuleDimensions(Radius, Mathf.Max(c.height, Radius * 2f + 0.1f), c.center.y);
        }

        private void Update()
        {
            // Elytra: apertar pulo no ar, sem pulos sobrando e com ela equipada, abre o glide
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled || gliding || uiOpen || PauseManager.isPaused) return;
            var cm = body.characterMotor;
            // Returns while any jump is still left, so a normal midair jump is used first and
            // gliding starts only when jumpCount has reached maxJumpCount.
            if (!cm || cm.isGrounded || cm.jumpCount < body.maxJumpCount) return;
            var inp = InputPlayer();
            if (inp == null || !inp.GetButtonDown("Jump") || !HasElytra(body)) return;
            var esm = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (esm) esm.SetNextState(new SteveGlide());
        }

        // painel de inventário/crafting/forja/afumadouro que os outros jogadores veem flutuando
        // na frente do cara enquanto ele está com uma GUI aberta, sempre de frente
        private void LateUpdate()
        {
            // Non-authority copies only: the owner sees the real GUI, so the floating panel is for
            // remote viewers and is hidden on death or when uiKind is 0.
            if (!body || uiKind == 0 || body.hasEffectiveAuthority || !body.healthComponent || !body.healthComponent.alive)
            {
                if (panel && panel.activeSelf) panel.SetActive(false);
                return;
            }
            if (!panel)
            {
                panel = new GameObject("StevePanel");
                // Two quads, the second turned 180°, make the panel visible from both front and
                // back.
                for (int i = 0; i < 2; i++)
                {
                    var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The collider is removed so the panel never blocks raycasts or bodies.
                    Destroy(q.GetComponent<Collider>());
                    q.transform.SetParent(panel.transform, false);
                    q.transform.localRotation = Quaternion.Euler(0, i * 180f, 0);
                    q.transform.localScale = new Vector3(0.58f, 0.55f, 1f);
                    q.name = "Side" + i;
                }
            }
            if (panelKind != uiKind || !panelMat) // troca a textura quando muda o tipo de GUI
            {
                panelKind = uiKind;
                // The clamp maps out-of-range kinds to the last texture, and entry 0 is never read
                // because uiKind 0 already returned above.
                var pt = SteveModel.Tex(PanelTex[Mathf.Clamp(uiKind, 1, PanelTex.Length - 1)]);
                if (panelMat) Destroy(panelMat);
                panelMat = pt ? SteveFx.Mat(pt, new Color(1f, 1f, 1f, 0.95f)) : null; // material próprio, destruído no OnDestroy
                if (panelMat)
                {
                    // Crops a 176×166 pixel region of a 256 texture. The offset of 90/256 plus the
                    // 166/256 height reaches exactly 1, which is the top edge in UV space.
                    panelMat.mainTextureScale = new Vector2(176f / 256f, 166f / 256f);
                    panelMat.mainTextureOffset = new Vector2(0f, 90f / 256f);
                    foreach (var r in panel.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = panelMat;
                }
            }
            if (!panel.activeSelf) panel.SetActive(true);
            var d = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            // The direction is flattened to horizontal. When the body faces almost straight up or
            // down, the flattened vector is near zero and falls back to world forward.
            d.y = 0f; d = d.sqrMagnitude > 1e-3f ? d.normalized : Vector3.forward;
            // The panel sits 0.6 ahead of and 0.3 above the core and bobs ±0.03 on a sine wave.
            panel.transform.SetPositionAndRotation(
                body.corePosition + d * (0.6f) + Vector3.up * (0.3f + Mathf.Sin(Time.time * 2f) * 0.03f),
                Quaternion.LookRotation(d));
        }

        private void OnDestroy()
        {
            if (panel) Destroy(panel);
            if (panelMat) Destroy(panelMat);
        }

        public static bool HasElytra(CharacterBody b)
        {
            var inv = SteveInventory.Of(b);
            // Looks at armor slot 1, which is the chest in the armorIds order.
            return inv && inv.armor[1].Item != null && inv.armor[1].Item.key == "elytra";
        }

        // 0..1 da carga do golpe, pelo cooldown da arma em mão dividido pela velocidade de ataque
        public float Charge()
        {
            // A 0.625 s cooldown at attack speed 1.25 gives 0.5 s. Attack speed is floored at 0.1
            // so the division stays bounded.
            float cd = HeldCooldown / Mathf.Max(body ? body.attackSpeed : 1f, 0.1f);
            // With a 0.5 s cooldown, 0.25 s after the last attack this returns 0.5, and it stays
            // at 1 from 0.5 s onward.
            return Mathf.Clamp01((Time.time - lastAttack) / cd);
        }

        public float SwingProgress()
        {
            float t = (Time.time - swingStart) / SwingTime;
            // Returns 0 both before swingStart and once the 0.3 s window ends, so idle and the
            // first frame of a swing look the same.
            return t >= 0f && t < 1f ? t : 0f;
        }

        public Player InputPlayer()
        {
            var master = body ? body.master : null;
            var pc = master ? master.playerCharacterMasterController : null;
            var nu = pc ? pc.networkUser : null;
            // Null for any body that has no local user behind it, such as remote players or AI.
            if (!nu || nu.localUser == null) return null;
            return nu.localUser.inputPlayer;
        }

        // há quanto tempo o botão está segurado; infinito se não estiver
        public float HeldFor(string action)
        {
            try
            {
                var p = InputPlayer();
                // An exception is swallowed and reported as infinity, the same result as a button
                // that is not held.
                if (p != null && p.GetButton(action)) return (float)p.GetButtonTimePressed(action);
            }
            catch (System.Exception) { }
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Start reads this to set the capsule radius.
        /// </summary>
        public static float Radius = 0.28f;

        // mostra a barra de carga do golpe abaixo da mira
        public static bool ShowIndicator = true;

        private static readonly string[] PanelTex = { null, "gui_inventory.png", "gui_crafting_table.png", "gui_furnace.png", "gui_smoker.png", "gui_enchanting_table.png", "gui_anvil.png" };
    }
}
