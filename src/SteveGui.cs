/*
 * Runs the local player's item interface: each frame Update copies the held item, offhand and
 * armor to the controller, sends them to the server only when they change, ticks hunger, and
 * handles hotbar keys, scrolling and dropping. OnGUI draws the hotbar and HUD bars every frame
 * and, while open, one container screen chosen by the mode flags that OpenTable, OpenFurnace,
 * OpenEnchant, OpenAnvil or the inventory key set before calling SetOpen. SetOpen is the single
 * open/close path: it reports a screen kind to the server, balances the UI cursor count, and on
 * close returns crafting, enchanting, anvil and cursor stacks to the inventory, throwing whatever
 * does not fit. Slot clicks on every screen go through ClickArray, which moves stacks between a
 * slot array and the inventory cursor. Text uses a bitmap font atlas through Glyphs, and the
 * player figure is drawn by mapping projected skin quads through per-face GUI matrices.
 */
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // Painel de inventario, hotbar e HUD via OnGUI.
    public class SteveGui : MonoBehaviour
    {
        /// <summary>
        /// Static, so one binding is shared by every instance of this component; checked with
        /// GetKeyDown in Update.
        /// </summary>
        public static KeyCode InventoryKey = KeyCode.I;
        public static KeyCode DropKey = KeyCode.G;
        public bool open;
        CharacterBody body;
        SteveController ctrl;
        SteveInventory inv;
        /// <summary>
        /// Start at -1 so the first comparison in Update differs from the offhand value, which is 0
        /// or an item id, and a MsgHeld is sent on the first frame that has an inventory.
        /// </summary>
        short lastSentHeld = -1, lastSentOff = -1;
        /// <summary>
        /// Always nine entries in row-major order; the 2x2 screen only uses indices 0 to 3 through
        /// Grid and GridPos, but SetOpen(false) returns all nine.
        /// </summary>
        public readonly McStack[] craft = new McStack[9];   // grade 3x3
        /// <summary>
        /// Shared by all instances and filled once by Load; a falsy texture makes the matching draw
        /// call skip itself.
        /// </summary>
        static Texture2D invTex, tableTex, hotbar, selection, font;
        static Texture2D furnaceTex, litTex, burnTex;
        static Texture2D armorFull, armorHalf, armorEmpty;
        bool furnaceMode;
        Vector3Int furnaceCell;
        /// <summary>
        /// Stays null until the first Update with an inventory; that null is what forces the first
        /// armor send.
        /// </summary>
        short[] lastArmor;
        string[] lastArmorEnch;
        public bool table;        // grade 3x3 (vs 2x2)

        /// <summary>
        /// Both lookups may come back null; every later use checks ctrl or body before touching it.
        /// </summary>
        void Awake() { body = GetComponent<CharacterBody>(); ctrl = GetComponent<SteveController>(); }
        /// <summary>
        /// True only for a player-controlled body that this client has authority over, so copies of
        /// the component on other players' bodies neither read input nor draw anything.
        /// </summary>
        bool Local => body && body.hasEffectiveAuthority && body.isPlayerControlled;

        void Update()
        {
            if (!Local) return;
            // The inventory is looked up lazily and retried every frame, because it may not exist
            // yet when Awake runs.
            if (!inv) inv = SteveInventory.Of(body);
            if (!inv) return;
            if (ctrl)
            {
                // These controller fields are rewritten every frame, before the pause and open
                // checks below, so they stay current even while a screen is open.
                ctrl.HasLocalInventory = true;                  // braco nao depende do replicado
                ctrl.heldId = inv.Held.id;
                ctrl.heldEnch = inv.Held.ench;
                ctrl.offId = inv.offhand.Empty ? (short)0 : inv.offhand.id;
            }
            // Hunger ticks ahead of the pause and open-screen returns, so it advances on every
            // frame that reaches this point.
            SteveHunger.Tick(body, inv, ctrl, Time.deltaTime);

            // mao + escudo para a camera de terceira pessoa
            short off = inv.offhand.Empty ? (short)0 : inv.offhand.id;
            // Sends only on change; for example, scrolling from a sword to an empty slot sends
            // once, and holding still afterwards sends nothing.
            if (inv.Held.id != lastSentHeld || off != lastSentOff)
            {
                lastSentHeld = inv.Held.id; lastSentOff = off;
                new MsgHeld { body = body.netId, item = inv.Held.id, off = off }.Send(R2API.Networking.NetworkDestination.Server);
            }

            // armadura visivel nos outros jogadores
            bool armorChanged = lastArmor == null;
            if (lastArmor == null) { lastArmor = new short[4]; lastArmorEnch = new string[4]; }
            for (int i = 0; i < 4; i++)
                if (lastArmor[i] != inv.armor[i].id || lastArmorEnch[i] != inv.armor[i].ench)
                {
                    armorChanged = true;
                    // An enchantment-only change resends the armor but plays no sound; an id
                    // change plays the equip sound only when the new piece is not empty, and an
                    // elytra uses the leather sound name.
                    bool idChanged = lastArmor[i] != inv.armor[i].id;
                    lastArmor[i] = inv.armor[i].id; lastArmorEnch[i] = inv.armor[i].ench;
                    if (idChanged && !inv.armor[i].Empty)
                        SteveAudio.Play("equip_" + (inv.armor[i].Item.armorMat == "elytra" ? "leather" : inv.armor[i].Item.armorMat));
                }
            // At most one SendArmor per frame, however many of the four slots changed.
            if (armorChanged) SteveSurvival.SendArmor(body, inv);

            // Pause blocks only the input handling; the network sync above has already run this
            // frame.
            if (PauseManager.isPaused) return;
            if (Input.GetKeyDown(InventoryKey))
            {
                // Flags are reset only when opening, so the key opens the 3x3 grid when a crafting
                // table is held and the plain 2x2 inventory otherwise; closing leaves the flags
                // for SetOpen to clean up.
                if (!open) { table = inv.Held.Item != null && inv.Held.Item.key == "crafting_table"; furnaceMode = false; enchMode = false; anvilMode = false; }
                SetOpen(!open);
            }
            if (open && Input.GetKeyDown(KeyCode.Escape)) SetOpen(false);
            // While any screen is open, hotbar keys, scrolling and dropping are ignored.
            if (open) return;
            for (int i = 0; i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) inv.selected = i;
            float sc = Input.mouseScrollDelta.y;
            // Adding 8 modulo 9 steps one slot left with wrap-around: slot 0 goes to 8; scrolling
            // down steps right, so slot 8 goes to 0. Deltas within 0.1 of zero are ignored.
            if (sc > 0.1f) inv.selected = (inv.selected + 8) % 9;
            else if (sc < -0.1f) inv.selected = (inv.selected + 1) % 9;
            if (Input.GetKeyDown(DropKey) && !inv.Held.Empty)
            {
                // Holding either Control key drops the whole held stack; otherwise one item is
                // taken from the selected slot.
                bool stack = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                McStack taken = inv.Take(inv.selected, stack ? inv.Held.count : 1);
                // Thrown along the aim direction at speed 7 with an upward push of 2.
                SteveDrops.Throw(body, taken, Aim() * 7f + Vector3.up * 2f);
            }
        }

        /// <summary>
        /// Falls back to the transform's forward vector when the body has no input bank.
        /// </summary>
        Vector3 Aim() => body.inputBank ? body.inputBank.aimDirection : transform.forward;

        /// <summary>
        /// Does nothing while any screen is already open, so it never switches an open screen to
        /// the table.
        /// </summary>
        public void OpenTable()
        {
            if (open) return;
            table = true; furnaceMode = false; enchMode = false; anvilMode = false;
            SetOpen(true);
        }

        /// <summary>
        /// Like OpenTable it refuses while open; the cell is stored before SetOpen so the kind sent
        /// there can tell a smoker from a furnace.
        /// </summary>
        public void OpenFurnace(Vector3Int cell)
        {
            if (open) return;
            table = false; furnaceMode = true; furnaceCell = cell; enchMode = false; anvilMode = false;
            SetOpen(true);
            SteveSurvival.ClientOpen(cell);
        }

        void SetOpen(bool value)
        {
            // Makes repeated calls harmless; OnDisable and OnDestroy both close, and without this
            // guard the cursor count would be decremented twice and the grids emptied twice.
            if (open == value) return;
            open = value;
            if (ctrl) ctrl.uiOpen = value;
            // Kind codes: 0 closed, 1 inventory, 2 crafting table, 3 furnace, 4 smoker, 5
            // enchanting, 6 anvil. furnaceMode is tested first, then enchMode, anvilMode and
            // table, so a stale table flag does not hide another mode.
            byte kind = !value ? (byte)0 : furnaceMode
                ? (SteveBlocks.At(furnaceCell) == McItems.Id("smoker") ? (byte)4 : (byte)3)
                : enchMode ? (byte)5 : anvilMode ? (byte)6 : table ? (byte)2 : (byte)1;
            if (body) new MsgUi { body = body.netId, kind = kind }.Send(R2API.Networking.NetworkDestination.Server);
            // One increment per open and one decrement per close, kept in pairs by the guard
            // above; any exception is swallowed so the item returns below still happen.
            try                                                   // cursor do mouse equilibrado
            {
                RoR2.UI.MPEventSystem ev = RoR2.MPEventSystemManager.primaryEventSystem;
                if (ev) ev.cursorOpenerCount += value ? 1 : -1;
            }
            catch (System.Exception) { }
            // inv.Add returns the count that did not fit; that remainder is thrown with its
            // enchantment kept and the slot is cleared either way.
            if (!value && inv)                                    // devolve itens da grade
            {
                for (int i = 0; i < craft.Length; i++) if (!craft[i].Empty)
                {
                    int left = inv.Add(craft[i]);
                    if (left > 0) SteveDrops.Throw(body, new McStack(craft[i].id, left, craft[i].ench), Aim() * 4f);
                    craft[i] = McStack.None;
                }
            }
            // Besides returning the enchanting and anvil slots, this clears enchMode and
            // anvilMode, so the next key-opened screen starts from those flags off.
            if (!value && inv) ReturnExtraSlots();                // grades de encanto/bigorna
            // The cursor stack goes back last, after the grids have taken their inventory space,
            // and any overflow is thrown a little harder than grid leftovers.
            if (!value && inv && !inv.cursor.Empty)
            {
                int left = inv.Add(inv.cursor);
                if (left > 0) SteveDrops.Throw(body, new McStack(inv.cursor.id, left, inv.cursor.ench), Aim() * 5f);
                inv.cursor = McStack.None;
            }
        }

        /// <summary>
        /// Closing on disable and on destroy keeps the cursor count balanced and hands back items
        /// still held by the screen.
        /// </summary>
        void OnDisable() { SetOpen(false); }
        void OnDestroy() { SetOpen(false); }

        /// <summary>
        /// font is assigned last, so it serves as the loaded flag; if it stays falsy, every texture
        /// is looked up again on the next call.
        /// </summary>
        static void Load()
        {
            if (font) return;
            invTex = SteveModel.Tex("gui_inventory.png");
            tableTex = SteveModel.Tex("gui_crafting_table.png");
            furnaceTex = SteveModel.Tex("gui_furnace.png");
            litTex = SteveModel.Tex("gui_furnace_lit.png");
            burnTex = SteveModel.Tex("gui_furnace_burn.png");
            armorFull = SteveModel.Tex("gui_armor_full.png");
            armorHalf = SteveModel.Tex("gui_armor_half.png");
            armorEmpty = SteveModel.Tex("gui_armor_empty.png");
            hotbar = SteveModel.Tex("gui_hotbar.png");
            selection = SteveModel.Tex("gui_hotbar_selection.png");
            font = SteveModel.Tex("font_ascii.png");
        }

        /// <summary>
        /// Integer UI scale from screen height in 360-pixel steps: 1080 rows gives 3, 720 gives 2,
        /// 500 rounds to 1, and anything lower is held at 1.
        /// </summary>
        static float Scale() => Mathf.Max(1f, Mathf.Round(Screen.height / 360f));

        // ---------------- render ----------------
        void OnGUI()
        {
            // Nothing is drawn for a dead body, not even the hotbar.
            if (!Local || !inv) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            Load();
            float s = Scale();
            DrawHotbar(s);
            // The cursor is drawn last so the arrow sits on top of the screen and of the stack
            // following the mouse.
            if (open) { DrawInventory(s); DrawCursor(s); }
        }

        void DrawHotbar(float s)
        {
            if (!hotbar) return;
            // The hotbar is 182 by 22 atlas pixels, centered horizontally and lifted 4 scaled
            // pixels above the bottom edge.
            float w = 182 * s, h = 22 * s;
            float x = Screen.width / 2f - w / 2f, y = Screen.height - h - 4 * s;
            GUI.DrawTexture(new Rect(x, y, w, h), hotbar);
            for (int i = 0; i < 9; i++)
                DrawStack(inv.slots[i], x + (3 + 20 * i) * s, y + 3 * s, s);
            // The HUD is positioned from the hotbar's origin, so XP, armor and food move with it.
            DrawHud(x, y, s);
            if (selection)
                GUI.DrawTexture(new Rect(x + (-1 + 20 * inv.selected) * s, y - 1 * s, 24 * s, 23 * s), selection);
            McItem held = inv.Held.Item;
            if (held != null && !open)
                Shadow(new Rect(0, y - 22 * s, Screen.width, 12 * s), held.name, s, TextAnchor.MiddleCenter);
        }

        // posicao (em pixels 16x padrao) dos 36 slots do inventario do jogador.
        static Vector2 SlotPos(int i) => i < 9
            ? new Vector2(8 + i * 18, 142)
            : new Vector2(8 + (i - 9) % 9 * 18, 84 + (i - 9) / 9 * 18);

        /// <summary>
        /// Edge length of the crafting grid: 3 on the crafting table, 2 in the player inventory.
        /// </summary>
        int GridSize => table ? 3 : 2;
        /// <summary>
        /// Row-major index to atlas position: on the table, index 4 gives column 1, row 1, so (48,
        /// 35); in the 2x2 grid index 3 gives (116, 36).
        /// </summary>
        Vector2 GridPos(int i)
        {
            int n = GridSize, gx = i % n, gy = i / n;
            return table ? new Vector2(30 + gx * 18, 17 + gy * 18) : new Vector2(98 + gx * 18, 18 + gy * 18);
        }
        /// <summary>
        /// Atlas pixel position of the crafting output slot, which differs between the two
        /// backgrounds.
        /// </summary>
        Vector2 ResultPos => table ? new Vector2(124, 35) : new Vector2(154, 28);

        /// <summary>
        /// Copies the first n*n craft entries so the matcher sees a compact n-by-n grid, and so
        /// Consume can work on the copy before it is written back into craft.
        /// </summary>
        McStack[] Grid()
        {
            int n = GridSize;
            McStack[] g = new McStack[n * n];
            for (int i = 0; i < n * n; i++) g[i] = craft[i];
            return g;
        }

        /// <summary>
        /// Only one mode draws; furnace, enchanting and anvil are checked in that order and replace
        /// the crafting screen completely.
        /// </summary>
        void DrawInventory(float s)
        {
            if (furnaceMode) { DrawFurnace(s); return; }
            if (enchMode) { DrawEnchant(s); return; }
            if (anvilMode) { DrawAnvil(s); return; }
            Texture2D tex = table ? tableTex : invTex;
            if (!tex) return;
            float w = 176 * s, h = 166 * s;
            float x0 = Screen.width / 2f - w / 2f, y0 = Screen.height / 2f - h / 2f;
            // Converts a position in 176x166 atlas pixels into a 16-by-16 scaled screen rectangle
            // inside the panel.
            Rect Slot(Vector2 p) => new Rect(x0 + p.x * s, y0 + p.y * s, 16 * s, 16 * s);

            // A 55% black overlay dims the whole screen behind the panel.
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // atlas 256x256: fundo do recipiente 176x166 alinhado ao canto superior-esquerdo
            GUI.DrawTextureWithTexCoords(new Rect(x0, y0, w, h), tex,
                new Rect(0, 1f - 166f / 256f, 176f / 256f, 166f / 256f));

            // The title sits over the 3x3 grid on the table, and over the 2x2 grid otherwise.
            if (table) Shadow(new Rect(x0 + 28 * s, y0 + 6 * s, 80 * s, 10 * s), "Criacao", s, TextAnchor.UpperLeft, false);
            else
            {
                Shadow(new Rect(x0 + 97 * s, y0 + 6 * s, 80 * s, 10 * s), "Criacao", s, TextAnchor.UpperLeft, false);
                // DrawDoll changes GUI.matrix for each face and resets it only at its end, so if
                // it throws midway the matrix is reset here, keeping the rest of the screen
                // undistorted.
                try { DrawDoll(x0, y0, s, Event.current.mousePosition); }   // player viewer + skin picker
                catch (Exception) { GUI.matrix = Matrix4x4.identity; }
                DrawSkinButton(x0, y0, s);
            }
            Shadow(new Rect(x0 + 8 * s, y0 + 72 * s, 80 * s, 10 * s), "Inventario", s, TextAnchor.UpperLeft, false);
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            // Hover codes: 0 to 35 inventory, 100 plus index for the grid, 200 result, 400 plus
            // slot for armor, 500 offhand; if rectangles overlapped, the later loop would win.
            int hoverIdx = -1;
            McStack hoverStack = McStack.None;

            // ---- hitboxes + estados ----
            for (int i = 0; i < SteveInventory.Size; i++)
            {
                Rect r = Slot(SlotPos(i));
                if (r.Contains(mouse)) { hoverIdx = i; hoverStack = inv.slots[i]; Hi(r); }
                DrawStack(inv.slots[i], r.x, r.y, s);
            }
            int n = GridSize;
            for (int i = 0; i < n * n; i++)
            {
                Rect r = Slot(GridPos(i));
                if (r.Contains(mouse)) { hoverIdx = 100 + i; hoverStack = craft[i]; Hi(r); }
                DrawStack(craft[i], r.x, r.y, s);
            }
            if (!table) for (int a = 0; a < 4; a++)
            {
                // Four armor slots in a column at x 8, with y 8, 26, 44 and 62.
                Rect r = Slot(new Vector2(8, 8 + a * 18));
                if (r.Contains(mouse)) { hoverIdx = 400 + a; hoverStack = inv.armor[a]; Hi(r); }
                DrawStack(inv.armor[a], r.x, r.y, s);
            }
            if (!table)
            {
                // The offhand slot exists only on the plain inventory screen, like the armor
                // column.
                Rect r = Slot(new Vector2(77, 62));
                if (r.Contains(mouse)) { hoverIdx = 500; hoverStack = inv.offhand; Hi(r); }
                DrawStack(inv.offhand, r.x, r.y, s);
            }
            // Matched again on every GUI event, so the preview follows each change to the grid at
            // once.
            McStack result = SteveCrafting.Match(Grid(), n);
            Rect rr = Slot(ResultPos);
            if (rr.Contains(mouse)) { hoverIdx = 200; hoverStack = result; Hi(rr); }
            DrawStack(result, rr.x, rr.y, s);
            // Shared highlight for hovered slots, drawn before the stack so the item stays visible
            // through the white wash.
            void Hi(Rect rect)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.45f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // ---- cliques ----
            if (e.type == EventType.MouseDown)
            {
                // Used only for the drop case below: a click inside the panel on no slot does
                // nothing.
                bool onPanel = new Rect(x0, y0, w, h).Contains(mouse);
                // The offhand is wrapped in a one-element array so ClickArray can be reused, and
                // the result is copied back. The tests run from 500 downward because the ranges
                // nest: 400 and up, 200, 100 and up, then any slot.
                if (hoverIdx == 500) { var oa = new[] { inv.offhand }; ClickArray(oa, 0, e.button, false, false); inv.offhand = oa[0]; }
                else if (hoverIdx >= 400) ClickArmor(hoverIdx - 400);
                else if (hoverIdx == 200) TakeResult(result, e.shift);
                else if (hoverIdx >= 100) ClickArray(craft, hoverIdx - 100, e.button, false, false);
                else if (hoverIdx >= 0) ClickArray(inv.slots, hoverIdx, e.button, e.shift, true);
                else if (!onPanel && !inv.cursor.Empty)
                {
                    // A right click outside the panel throws one item from the cursor; any other
                    // button throws the whole cursor stack.
                    int amt = e.button == 1 ? 1 : inv.cursor.count;
                    SteveDrops.Throw(body, new McStack(inv.cursor.id, amt, inv.cursor.ench), Aim() * 7f + Vector3.up * 2f);
                    inv.cursor.count -= amt;
                    if (inv.cursor.count <= 0) inv.cursor = McStack.None;
                }
                // Every mouse-down on this screen is consumed, including ones that hit nothing.
                e.Use();
            }

            // ---------------- tooltip de encantamento ----
            if (hoverIdx >= 0 && inv.cursor.Empty && !hoverStack.Empty)
            {
                string lbl = SteveEnchant.Label(hoverStack);
                // Box width assumes 6 pixels per character: a 10-character label at scale 2 gives
                // 10*6*2 + 16 = 136 pixels.
                Vector2 sz = new Vector2(lbl.Length * 6 * s + 8 * s, 14 * s);
                Rect box = new Rect(mouse.x + 12 * s, mouse.y - 12 * s, sz.x, sz.y);
                GUI.color = new Color(0.06f, 0f, 0.06f, 0.94f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = Color.white;
                Shadow(new Rect(box.x + 4 * s, box.y + 3 * s, sz.x, 10 * s), lbl, s, TextAnchor.UpperLeft);
            }

            // ---------------- cursor segue o mouse ----------------
            if (!inv.cursor.Empty) DrawStack(inv.cursor, mouse.x - 8 * s, mouse.y - 8 * s, s);
        }

        void TakeResult(McStack result, bool shift)
        {
            // Clicking an empty output slot does nothing.
            if (result.Empty) return;
            int n = GridSize;
            if (shift)                                  // crafta tudo que couber no inventario
            {
                // Shift crafts at most 64 times; each round matches again and stops when the
                // result empties or changes id, consumes one set of ingredients through a copied
                // grid, and stops after throwing anything the inventory could not hold.
                for (int it = 0; it < 64; it++)
                {
                    McStack r2 = SteveCrafting.Match(Grid(), n);
                    if (r2.Empty || r2.id != result.id) break;
                    int left = inv.Add(r2.id, r2.count);
                    McStack[] g2 = Grid();
                    SteveCrafting.Consume(g2);
                    for (int i = 0; i < g2.Length; i++) craft[i] = g2[i];
                    if (left > 0) { SteveDrops.Throw(body, r2.id, left, Aim() * 4f); break; }
                }
                // The sound plays once per shift click, however many rounds ran.
                SteveAudio.Play("pop");
                return;
            }
            // A plain click needs an empty cursor or the same id with room: 60 on the cursor plus
            // a result of 4 with a stack size of 64 gives 64 and is allowed, while a result of 5
            // is refused and nothing is consumed.
            if (!inv.cursor.Empty && (inv.cursor.id != result.id || inv.cursor.count + result.count > result.Item.maxStack)) return;
            // The cursor stack is rebuilt from id and count, with no enchantment passed in.
            inv.cursor = new McStack(result.id, (inv.cursor.Empty ? 0 : inv.cursor.count) + result.count);
            McStack[] g = Grid();
            // Ingredients are consumed only after the cursor has taken the result, and the copy is
            // then written back into the first n*n craft entries.
            SteveCrafting.Consume(g);
            for (int i = 0; i < g.Length; i++) craft[i] = g[i];
        }

        /// <summary>
        /// Swaps the cursor with an armor slot; a non-empty cursor must be armor made for this
        /// exact slot, and an empty cursor simply picks the piece up.
        /// </summary>
        void ClickArmor(int slot)
        {
            McStack c = inv.cursor;
            if (!c.Empty && (c.Item.kind != McKind.Armor || c.Item.armorSlot != slot)) return;
            McStack old = inv.armor[slot];
            inv.armor[slot] = c;
            inv.cursor = old;
        }

        // ---------------- fornalha / defumador ----------------
        void DrawFurnace(float s)
        {
            if (!furnaceTex) return;
            short blockId = SteveBlocks.At(furnaceCell);
            bool smoker = blockId == McItems.Id("smoker");
            // If the block at the stored cell is no longer a furnace or smoker, the screen closes
            // and items are returned through SetOpen.
            if (blockId != McItems.Id("furnace") && !smoker) { SetOpen(false); return; }   // bloco destruido
            LoadMore();
            // Smoker art is used only when it loaded; otherwise the furnace textures stand in.
            var tex = smoker && smokerTex ? smokerTex : furnaceTex;
            var lit = smoker && smokerLit ? smokerLit : litTex;
            var burn = smoker && smokerBurn ? smokerBurn : burnTex;
            SteveSurvival.Furnace f = SteveSurvival.At(furnaceCell);
            float w = 176 * s, h = 166 * s;
            float x0 = Screen.width / 2f - w / 2f, y0 = Screen.height / 2f - h / 2f;
            Rect Slot(Vector2 p) => new Rect(x0 + p.x * s, y0 + p.y * s, 16 * s, 16 * s);
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(new Rect(x0, y0, w, h), tex,
                new Rect(0, 1f - 166f / 256f, 176f / 256f, 166f / 256f));

            Shadow(new Rect(x0, y0 + 6 * s, w, 10 * s), smoker ? "Defumador" : "Fornalha", s, TextAnchor.MiddleCenter, false);
            Shadow(new Rect(x0 + 8 * s, y0 + 72 * s, 80 * s, 10 * s), "Inventario", s, TextAnchor.UpperLeft, false);
            if (f.Lit && lit)                                             // chama apaga de baixo pra cima
            {
                // The flame height follows the remaining burn share, with the divisor kept at
                // least 0.01 to avoid dividing by zero; burnLeft 5 of burnMax 10 gives ceil(6.5)+1
                // = 8 of 14 rows, drawn up from y 50 using the bottom part of the texture.
                float flame = Mathf.Ceil(Mathf.Clamp01(f.burnLeft / Mathf.Max(f.burnMax, 0.01f)) * 13f) + 1f;
                GUI.DrawTextureWithTexCoords(new Rect(x0 + 56 * s, y0 + (50f - flame) * s, 14 * s, flame * s), lit,
                    new Rect(0, 0, 1f, flame / 14f));
            }
            if (f.cook > 0 && burn)                                       // seta acende da esquerda pra direita
            {
                // The arrow width is cook times 24 rounded up, so a cook of 0.5 shows 12 of 24
                // pixels, cut from the texture's left side.
                float wd = Mathf.Ceil(f.cook * 24f);
                GUI.DrawTextureWithTexCoords(new Rect(x0 + 79 * s, y0 + 34 * s, wd * s, 16 * s), burn,
                    new Rect(0, 0, wd / 24f, 1f));
            }

            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            int hover = -1;
            McStack hoverStack = McStack.None;
            for (int i = 0; i < SteveInventory.Size; i++)
            {
                Rect r = Slot(SlotPos(i));
                if (r.Contains(mouse)) { hover = i; hoverStack = inv.slots[i]; }
                DrawStack(inv.slots[i], r.x, r.y, s);
            }
            // Furnace slot positions in order input, fuel, output, which map to hover codes 300,
            // 301 and 302.
            Vector2[] FP = { new Vector2(56, 17), new Vector2(56, 53), new Vector2(116, 35) };
            // Drawn from this array, while edits go to f's fields directly and are sent afterwards
            // by ClientEdit.
            McStack[] fs = { f.input, f.fuel, f.output };
            for (int i = 0; i < 3; i++)
            {
                Rect r = Slot(FP[i]);
                if (r.Contains(mouse)) { hover = 300 + i; hoverStack = fs[i]; }
                DrawStack(fs[i], r.x, r.y, s);
            }
            if (hover >= 0)
            {
                Rect hi = hover >= 300 ? Slot(FP[hover - 300]) : Slot(SlotPos(hover));
                GUI.color = new Color(1f, 1f, 1f, 0.45f);
                GUI.DrawTexture(hi, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            if (e.type == EventType.MouseDown)
            {
                // Any click on the three furnace slots marks the state for sending; the shift
                // paths below set it too when they move items in.
                bool furnSync = hover >= 300;               // mexeu no forno? sincroniza servidor
                if (hover == 302)                          // resultado
                {
                    if (!f.output.Empty)
                    {
                        // Shift puts the output into the inventory and leaves any remainder in the
                        // slot; otherwise an empty cursor takes all, and a matching cursor takes
                        // all only if the total fits one stack.
                        if (e.shift)
                        {
                            int left = inv.Add(f.output.id, f.output.count);
                            f.output = left > 0 ? new McStack(f.output.id, left) : McStack.None;
                        }
                        else if (inv.cursor.Empty) { inv.cursor = f.output; f.output = McStack.None; }
                        else if (inv.cursor.id == f.output.id && inv.cursor.count + f.output.count <= f.output.Item.maxStack)
                        { inv.cursor.count += f.output.count; f.output = McStack.None; }
                    }
                }
                else if (hover >= 300)
                {
                    // Input and fuel are copied into a temporary array so ClickArray can edit
                    // them, then written back to f.
                    var arr = new[] { f.input, f.fuel };
                    ClickArray(arr, hover - 300, e.button, false, false);
                    f.input = arr[0]; f.fuel = arr[1];
                }
                else if (hover >= 0)
                {
                    McStack st = inv.slots[hover];
                    // Shift-click from the inventory moves the whole stack into the input when it
                    // has a smelting recipe, the smoker only accepts food, and the input is empty
                    // or the same item; counts are added together.
                    if (e.shift && !st.Empty && inv.cursor.Empty &&
                        SteveCrafting.Smelt.ContainsKey(st.id) &&
                        (!smoker || st.Item.kind == McKind.Food) && (f.input.Empty || f.input.id == st.id))
                    { f.input = new McStack(st.id, (f.input.Empty ? 0 : f.input.count) + st.count); inv.slots[hover] = McStack.None; furnSync = true; }
                    else if (e.shift && !st.Empty && inv.cursor.Empty && st.Item.fuel > 0 && (f.fuel.Empty || f.fuel.id == st.id))
                    { f.fuel = new McStack(st.id, (f.fuel.Empty ? 0 : f.fuel.count) + st.count); inv.slots[hover] = McStack.None; furnSync = true; }
                    else ClickArray(inv.slots, hover, e.button, e.shift, true);
                }
                // Sent once per click after every change above has been applied to f.
                if (furnSync) SteveSurvival.ClientEdit(furnaceCell, f);
                e.Use();
            }
            if (hover >= 0 && inv.cursor.Empty && !hoverStack.Empty)
            {
                string lbl = SteveEnchant.Label(hoverStack);
                Vector2 sz = new Vector2(lbl.Length * 6 * s + 8 * s, 14 * s);
                Rect box = new Rect(mouse.x + 12 * s, mouse.y - 12 * s, sz.x, sz.y);
                GUI.color = new Color(0.06f, 0f, 0.06f, 0.94f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = Color.white;
                Shadow(new Rect(box.x + 4 * s, box.y + 3 * s, sz.x, 10 * s), lbl, s, TextAnchor.UpperLeft);
            }
            if (!inv.cursor.Empty) DrawStack(inv.cursor, mouse.x - 8 * s, mouse.y - 8 * s, s);
        }

        /// <summary>
        /// Moves stacks between arr[slot] and the inventory cursor. The inventory flag marks arr as
        /// the player's own slots, which turns on armor auto-equip and half-to-half shift moves.
        /// </summary>
        void ClickArray(McStack[] arr, int slot, int button, bool shift, bool inventory)
        {
            McStack st = arr[slot];
            // A shift-clicked armor piece goes straight to its armor slot when that slot is empty,
            // except on the furnace screen.
            if (shift && inventory && inv.cursor.Empty && !st.Empty && st.Item.kind == McKind.Armor && !furnaceMode
                && inv.armor[st.Item.armorSlot].Empty)
            { inv.armor[st.Item.armorSlot] = st; arr[slot] = McStack.None; return; }   // equipa na armadura
            // The slot is emptied before inserting so its own space is not counted as a target;
            // any remainder is put back.
            if (shift && inv.cursor.Empty && !st.Empty)
            {
                arr[slot] = McStack.None;
                int left;
                if (inventory)                                   // exatamente a outra metade (9-35 / 0-8)
                {
                    // A hotbar slot such as 3 sends items into 9 up to Size; a main slot such as
                    // 20 sends them into 0 to 8.
                    int from = slot < 9 ? 9 : 0, to = slot < 9 ? SteveInventory.Size : 9;
                    left = Insert(st, from, to);
                }
                else left = inv.Add(st);                        // caixa -> inventario inteiro
                if (left > 0) arr[slot] = new McStack(st.id, left, st.ench);
                return;
            }
            // Left click: pick up, place, merge when id and enchantment match and there is room,
            // otherwise swap. Merging 30 into a slot of 50 with a stack size of 64 moves 14 and
            // leaves 16 on the cursor.
            if (button == 0)
            {
                if (inv.cursor.Empty) { inv.cursor = st; arr[slot] = McStack.None; return; }
                if (st.Empty) { arr[slot] = inv.cursor; inv.cursor = McStack.None; return; }
                if (st.id == inv.cursor.id && st.ench == inv.cursor.ench && st.count < st.Item.maxStack)
                {
                    int max = st.Item.maxStack;
                    int move = Mathf.Min(inv.cursor.count, max - st.count);
                    st.count += move; inv.cursor.count -= move;
                    arr[slot] = st;
                    if (inv.cursor.count <= 0) inv.cursor = McStack.None;
                    return;
                }
                arr[slot] = inv.cursor; inv.cursor = st; return;
            }
            if (button == 1)
            {
                if (inv.cursor.Empty && !st.Empty)
                {
                    // Right click with an empty cursor takes half rounded up: a stack of 5 leaves
                    // 2 in the slot and 3 on the cursor, and a stack of 1 empties the slot.
                    int half = (st.count + 1) / 2;
                    inv.cursor = new McStack(st.id, half, st.ench);
                    st.count -= half; arr[slot] = st.count > 0 ? st : McStack.None;
                    return;
                }
                // Right click with a full cursor places one item into an empty slot or a matching
                // stack that has room.
                if (!inv.cursor.Empty && (st.Empty || (st.id == inv.cursor.id && st.ench == inv.cursor.ench && st.count < st.Item.maxStack)))
                {
                    arr[slot] = new McStack(inv.cursor.id, (st.Empty ? 0 : st.count) + 1, inv.cursor.ench);
                    inv.cursor.count--;
                    if (inv.cursor.count <= 0) inv.cursor = McStack.None;
                }
            }
        }

        /// <summary>
        /// Inserts into slots from..to-1 in two passes, first topping up stacks with the same id,
        /// then filling empty slots, and returns what did not fit. Enchanted stacks on either side
        /// are never merged.
        /// </summary>
        int Insert(McStack st, int from, int to)
        {
            int left = st.count, max = st.Item.maxStack;
            for (int i = from; i < to && left > 0; i++)              // completa stacks existentes
                if (inv.slots[i].id == st.id && !st.Enchanted && !inv.slots[i].Enchanted
                    && inv.slots[i].count < max)
                {
                    int mv = Mathf.Min(left, max - inv.slots[i].count);
                    inv.slots[i].count += mv; left -= mv;
                }
            for (int i = from; i < to && left > 0; i++)              // slots vazios
                if (inv.slots[i].Empty)
                {
                    // An empty slot takes at most one full stack, so 100 items with a stack size
                    // of 64 fill two empty slots as 64 and 36.
                    inv.slots[i] = new McStack(st.id, Mathf.Min(left, max), st.ench);
                    left -= Mathf.Min(left, max);
                }
            return left;
        }

        /// <summary>
        /// Draws an item icon at a scaled 16-pixel size; an empty stack or a missing texture draws
        /// nothing.
        /// </summary>
        public static void DrawStack(McStack st, float x, float y, float s)
        {
            if (st.Empty) return;
            McItem it = st.Item;
            Texture2D t = it != null ? SteveModel.Tex(it.tex) : null;
            if (t) GUI.DrawTexture(new Rect(x, y, 16 * s, 16 * s), t);
            if (t && st.Enchanted)
            {
                // The purple overlay pulses between alpha 0.1 and 0.5 using a sine of time times
                // 3.
                GUI.color = new Color(0.65f, 0.35f, 1f, 0.3f + 0.2f * Mathf.Sin(Time.time * 3f));
                GUI.DrawTexture(new Rect(x, y, 16 * s, 16 * s), t);
                GUI.color = Color.white;
            }
            // The count is right-aligned to end at x+17: "64" is 12 scaled pixels wide, so it
            // starts at x+5. A count of 1 is not shown.
            if (st.count > 1)
            {
                string n = st.count.ToString(); float tw = n.Length * 6 * s;
                Text(x + 17 * s - tw, y + 9 * s, n, s);
            }
        }

        // fonte bitmap: grade 16x16 de caracteres de 8px, ordem CP437.
        static void Glyphs(float x, float y, string text, float s, Color c)
        {
            // Nothing is drawn until the font atlas has loaded.
            if (!font) return;
            GUI.color = c;
            foreach (char ch in text)
            {
                // Characters above 255 become '?'. Code g maps to column g%16 and row g/16 counted
                // from the top, with v flipped because texture coordinates start at the bottom:
                // 'A' (65) gives u = 1/16 and v = 1 - 5/16 = 11/16.
                int g = ch < 256 ? ch : '?';
                // Spaces are not drawn but still move the pen.
                if (ch != ' ')
                {
                    float u = (g % 16) / 16f, v = 1f - (g / 16 + 1) / 16f;
                    GUI.DrawTextureWithTexCoords(new Rect(x, y, 8 * s, 8 * s), font,
                        new Rect(u, v, 1f / 16f, 1f / 16f));
                }
                // Advance widths are 3 for narrow characters, 4 for space and 6 otherwise, times
                // s; Shadow and TextWidth repeat this table and must stay in step with it.
                x += (ch == 'i' || ch == '.' || ch == ',' || ch == ':' || ch == '!' || ch == 'l' ? 3 :
                      ch == ' ' ? 4 : 6) * s;
            }
            GUI.color = Color.white;
        }
        /// <summary>
        /// Draws a dark gray copy offset by one scaled pixel down and right, then white text on
        /// top.
        /// </summary>
        public static void Text(float x, float y, string text, float s)
        {
            Glyphs(x + s, y + s, text, s, new Color(0.25f, 0.25f, 0.25f));
            Glyphs(x, y, text, s, Color.white);
        }
        /// <summary>
        /// Text with a drop shadow, centered when the anchor is MiddleCenter and left-aligned for
        /// any other anchor. With shadow false, the text is drawn once in dark gray, as the screen
        /// titles use it.
        /// </summary>
        static void Shadow(Rect r, string text, float s, TextAnchor anchor, bool shadow = true)
        {
            float width = 0;
            foreach (char ch in text) width += (ch == 'i' || ch == '.' || ch == ',' || ch == ':' || ch == '!' || ch == 'l' ? 3 :
                      ch == ' ' ? 4 : 6) * s;
            float x = anchor == TextAnchor.MiddleCenter ? r.x + r.width / 2 - width / 2 : r.x;
            if (shadow) Text(x, r.y, text, s);
            else Glyphs(x, r.y, text, s, new Color(0.25f, 0.25f, 0.25f));
        }

        static string toastText;
        static float toastUntil;
        /// <summary>
        /// One shared message; a new call replaces the current text and restarts its three-second
        /// timer. DrawHud shows it.
        /// </summary>
        public static void Toast(string text) { toastText = text; toastUntil = Time.time + 3f; }

        // ---------------- barras do HUD (xp + comida) ----------------
        static Texture2D xpBg, xpBar, foodFull, foodHalf, foodEmpty;
        static Texture2D enchTex, anvilTex, anvilField, slotTex, slotOff, slotHi;
        static readonly Texture2D[] lvTex = new Texture2D[3], lvOff = new Texture2D[3];
        static Texture2D smokerTex, smokerLit, smokerBurn;
        /// <summary>
        /// xpBg is the loaded flag: if it loads, the rest is not looked up again, and if it is
        /// falsy, everything is looked up on the next call.
        /// </summary>
        static void LoadMore()
        {
            if (xpBg) return;
            xpBg = SteveModel.Tex("gui_experience_bar_background.png");
            xpBar = SteveModel.Tex("gui_experience_bar_progress.png");
            foodFull = SteveModel.Tex("gui_food_full.png");
            foodHalf = SteveModel.Tex("gui_food_half.png");
            foodEmpty = SteveModel.Tex("gui_food_empty.png");
            enchTex = SteveModel.Tex("gui_enchanting_table.png");
            anvilTex = SteveModel.Tex("gui_anvil.png");
            anvilField = SteveModel.Tex("gui_anvil_text_field.png");
            slotTex = SteveModel.Tex("gui_ench_enchantment_slot.png");
            slotOff = SteveModel.Tex("gui_ench_enchantment_slot_disabled.png");
            slotHi = SteveModel.Tex("gui_ench_enchantment_slot_highlighted.png");
            smokerTex = SteveModel.Tex("gui_smoker.png");
            smokerLit = SteveModel.Tex("gui_smoker_lit.png");
            smokerBurn = SteveModel.Tex("gui_smoker_burn.png");
            // Level icons 1 to 3 with their disabled versions, indexed 0 to 2 to match the
            // enchanting options.
            for (int i = 0; i < 3; i++)
            { lvTex[i] = SteveModel.Tex("gui_ench_level_" + (i + 1) + ".png"); lvOff[i] = SteveModel.Tex("gui_ench_level_" + (i + 1) + "_disabled.png"); }
        }

        // texto com contorno preto
        static void ColorText(float x, float y, string t, float s, Color c)
        {
            // Four black copies shifted one scaled pixel left, right, up and down make the outline
            // before the colored pass.
            Glyphs(x + s, y, t, s, Color.black); Glyphs(x - s, y, t, s, Color.black);
            Glyphs(x, y + s, t, s, Color.black); Glyphs(x, y - s, t, s, Color.black);
            Glyphs(x, y, t, s, c);
        }
        /// <summary>
        /// Same advance table as Glyphs, used to center or right-align text.
        /// </summary>
        static float TextWidth(string t, float s)
        {
            float w = 0;
            foreach (char ch in t) w += (ch == 'i' || ch == '.' || ch == ',' || ch == ':' || ch == '!' || ch == 'l' ? 3 :
                      ch == ' ' ? 4 : 6) * s;
            return w;
        }

        /// <summary>
        /// Takes the hotbar's top-left corner, so every HUD element is placed relative to the
        /// hotbar.
        /// </summary>
        void DrawHud(float x, float y, float s)
        {
            LoadMore();
            // barra de XP logo acima da hotbar
            if (xpBg)
            {
                GUI.DrawTexture(new Rect(x, y - 7 * s, 182 * s, 5 * s), xpBg);
                // Progress is clamped to 0..1, and a non-positive XpToNext shows an empty bar; the
                // fill and its texture are both cut to the same fraction.
                float p = inv.XpToNext > 0 ? Mathf.Clamp01(inv.xpPoints / inv.XpToNext) : 0f;
                if (xpBar && p > 0)
                    GUI.DrawTextureWithTexCoords(new Rect(x, y - 7 * s, 182 * s * p, 5 * s), xpBar, new Rect(0, 0, p, 1));
                if (inv.xpLevel > 0)
                {
                    string lv = inv.xpLevel.ToString();
                    // The level number is centered on the bar's midpoint, 91 of 182 pixels, and
                    // drawn 13 pixels above the hotbar.
                    ColorText(x + 91 * s - TextWidth(lv, s) / 2f, y - 13 * s, lv, s, new Color(0.5f, 1f, 0.125f));
                }
            }
            float topRow = y - 18 * s;                      // comida a direita + armadura a esquerda
            // armadura (cima-esquerda da hotbar)
            int ap = inv.ArmorPoints();
            // Ten icons worth 2 points each, drawn only when armor points are above 0: 7 points
            // give three full icons, one half icon and six empty ones.
            if (ap > 0 && armorFull) for (int i = 0; i < 10; i++)
                {
                    Texture2D icon = ap >= i * 2 + 2 ? armorFull : (ap == i * 2 + 1 ? armorHalf : armorEmpty);
                    if (icon) GUI.DrawTexture(new Rect(x + i * 8 * s, topRow, 9 * s, 9 * s), icon);
                }
            // comida (cima-direita da hotbar)
            if (SteveHunger.Enabled && foodFull)
            {
                // The icons shake only while saturation is zero or below.
                bool starving = inv.saturation <= 0f;
                for (int i = 0; i < 10; i++)               // mais a direita = mais saciado
                {
                    // Icons run right to left from x+173: food 13 gives full icons for i 0 to 5, a
                    // half icon at i 6 and only the empty background after that.
                    Texture2D t = inv.food >= i * 2 + 2 ? foodFull : (inv.food == i * 2 + 1 ? foodHalf : null);
                    // Each icon lifts by one scaled pixel on frames where (frameCount/3 + 7i) % 11
                    // is 0, so the shake is spread across icons over time.
                    float sh = (starving && ((Time.frameCount / 3 + i * 7) % 11 == 0)) ? -s : 0f;  // tremor de fome
                    Rect rect = new Rect(x + (173 - i * 8) * s, topRow + sh, 9 * s, 9 * s);
                    if (foodEmpty) GUI.DrawTexture(rect, foodEmpty);
                    if (t) GUI.DrawTexture(rect, t);
                }
            }
            // toast central
            if (toastText != null && Time.time < toastUntil)
            {
                // Fully opaque until the last half second, then fading: with 0.25 s left alpha is
                // 0.5.
                float alpha = Mathf.Clamp01((toastUntil - Time.time) / 0.5f);
                Color c = new Color(1, 1, 1, alpha);
                float tw = TextWidth(toastText, s);
                // The shadow is offset one scaled pixel and shares the fade alpha, and the text is
                // centered over the hotbar 14 pixels above the icon row.
                Glyphs(x + 91 * s - tw / 2f + s, topRow - 14 * s + s, toastText, s, new Color(0.25f, 0.25f, 0.25f, alpha));
                Glyphs(x + 91 * s - tw / 2f, topRow - 14 * s, toastText, s, c);
            }
            // dormindo: escurece a tela aos poucos
            if (ctrl && ctrl.sleeping)
            {
                // The overlay darkens over two seconds after sleep starts and stops at 85%
                // opacity.
                float t = Mathf.Clamp01((Time.time - ctrl.sleepStart) / 2f);
                GUI.color = new Color(0, 0, 0.02f, t * 0.85f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Built from CursorArt on first use and kept for all instances.
        /// </summary>
        static Texture2D cursorTex;
        // seta de mouse em pixel art (contorno preto + branco)
        static readonly string[] CursorArt =
        {
            "B...........",
            "BB..........",
            "BWB.........",
            "BWWB........",
            "BWWWB.......",
            "BWWWWB......",
            "BWWWWWB.....",
            "BWWWWWWB....",
            "BWWWWWWWB...",
            "BWWWWWWWWB..",
            "BWWWWWWWWWB.",
            "BWWWWWWBBBBB",
            "BWWWBWWB....",
            "BWWBBWWB....",
            "BWB..BWWB...",
            "BB...BWWB...",
            "B.....BWWB..",
            "......BWWB..",
            ".......BB...",
        };

        // cursor desenhado por cima da UI
        static void DrawCursor(float s)
        {
            // OnGUI runs for several event types; drawing only on Repaint avoids repeated draws
            // per frame.
            if (Event.current.type != EventType.Repaint) return;
            if (!cursorTex)
            {
                int w = CursorArt[0].Length, hgt = CursorArt.Length;
                cursorTex = new Texture2D(w, hgt, TextureFormat.RGBA32, false);
                // Point filtering keeps the pixel edges hard when the arrow is scaled up.
                cursorTex.filterMode = FilterMode.Point;
                for (int r = 0; r < hgt; r++)
                    for (int cI = 0; cI < w; cI++)
                    {
                        // 'W' becomes white, 'B' black, and any other character transparent.
                        char ch = CursorArt[r][cI];
                        // Row 0 of the art is the top line, but SetPixel counts rows from the
                        // bottom, so rows are flipped.
                        cursorTex.SetPixel(cI, hgt - 1 - r,
                            ch == 'W' ? Color.white : ch == 'B' ? Color.black : new Color(0, 0, 0, 0));
                    }
                cursorTex.Apply();
            }
            // escala 0.75x da UI. Hotspot = topo-esquerda, como qualquer cursor.
            float cs = Mathf.Max(1f, Mathf.Round(s * 0.75f));
            Vector2 m = Event.current.mousePosition;
            GUI.DrawTexture(new Rect(m.x, m.y, cursorTex.width * cs, cursorTex.height * cs), cursorTex);
        }

        // ---------------- player viewer na tela de crafting ----------------
        class DollPart { public Vector3 pivot; public bool head;
            /// <summary>
            /// The three lists are filled by SteveModel.AddBox and read four vertices per face in
            /// DrawDoll; head marks parts that get the head rotation.
            /// </summary>
            public List<Vector3> V = new List<Vector3>(); public List<Vector2> UV = new List<Vector2>(); public List<int> T = new List<int>(); }
        /// <summary>
        /// Shared cache of the figure's parts, built by BuildDoll and rebuilt when the slim setting
        /// no longer matches dollSlim.
        /// </summary>
        static List<DollPart> doll;
        static bool dollSlim;

        // acumula uma caixa no pivot local (em pixels de modelo; escala no uso)
        internal static void AddDollBox(Vector3 pivot, Vector3 min, Vector3 size, int u, int v, int ou, int ov, float over, bool head = false)
        {
            // The pivot is converted to model units with SteveModel.PX, while min and size stay in
            // model pixels for AddBox.
            DollPart p = new DollPart { pivot = pivot * SteveModel.PX, head = head };
            // Each part gets a base box at (u, v) with no inflation and a second overlay box at
            // (ou, ov) inflated by over, all into the same lists.
            SteveModel.AddBox(p.V, p.UV, p.T, min, size, u, v, 0f);
            SteveModel.AddBox(p.V, p.UV, p.T, min, size, ou, ov, over, 64, 64);
            doll.Add(p);
        }

        /// <summary>
        /// Builds six parts: body, two arms, two legs and head. Slim skins use 3-pixel arms, and
        /// each arm's min is chosen so its inner edge stays against the body: the right arm covers
        /// 4 to 7 or 4 to 8 from the center, the left arm -7 to -4 or -8 to -4.
        /// </summary>
        static void BuildDoll()
        {
            doll = new List<DollPart>();
            dollSlim = SteveSkin.LocalSlim;
            int arm = dollSlim ? 3 : 4;
            AddDollBox(new Vector3(0, 24, 0), new Vector3(-4, -12, -2), new Vector3(8, 12, 4), 16, 16, 16, 32, 0.25f);       // corpo
            AddDollBox(new Vector3(5, 22, 0), new Vector3(-1, -10, -2), new Vector3(arm, 12, 4), 40, 16, 40, 32, 0.25f);      // braco D
            AddDollBox(new Vector3(-5, 22, 0), new Vector3(dollSlim ? -2 : -3, -10, -2), new Vector3(arm, 12, 4), 32, 48, 48, 48, 0.25f); // braco E
            AddDollBox(new Vector3(1.9f, 12, 0), new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 0, 16, 0, 32, 0.25f);      // perna D
            AddDollBox(new Vector3(-1.9f, 12, 0), new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 16, 48, 0, 48, 0.25f);    // perna E
            AddDollBox(new Vector3(0, 24, 0), new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0, 32, 0, 0.5f, true);        // cabeca
        }

        /// <summary>
        /// Three projected corners set the face's screen parallelogram, uv picks the skin region,
        /// and z is the average depth used for sorting.
        /// </summary>
        struct DollFace { public Vector2 tl, tr, bl; public Rect uv; public float z; }
        static readonly List<DollFace> dollFaces = new List<DollFace>();
        /// <summary>
        /// Draws the player figure in the inventory panel, turning body and head toward the mouse
        /// and painting faces from back to front with the current skin.
        /// </summary>
        void DrawDoll(float x0, float y0, float s, Vector2 mouse)
        {
            // Runs only on Repaint, so faces are projected and sorted once per frame.
            if (Event.current.type != EventType.Repaint) return;
            // Falls back to the default skin texture when no local skin is set; with neither,
            // nothing is drawn.
            Texture2D skin = SteveSkin.Local ? SteveSkin.Local : SteveModel.Tex("skin_steve.png");
            if (!skin) return;
            if (doll == null || dollSlim != SteveSkin.LocalSlim) BuildDoll();
            // One model pixel spans 1.9 scaled pixels, cx is the horizontal center of the figure
            // and feet its ground line inside the panel.
            float unit = 1.9f * s, cx = x0 + 51 * s, feet = y0 + 75 * s;      // centro da janela do jogador
            // The aim point is 28 model pixels above the feet, so mouse offsets are measured from
            // about the middle of the figure.
            float aimY = feet - 28f * unit;                 // ~centro vertical do boneco
            float dx = (mouse.x - cx) / s, dy = (mouse.y - aimY) / s;
            // Atan keeps the angles bounded at about ±31°. At dx = 40, the body turns about 15.7°
            // and the head about 31.4°, because qHead's yaw, headYaw - yaw, is applied on top of
            // qBody.
            float yaw = -Mathf.Atan(dx / 40f) * 20f;        // cabeca segue o mouse
            float headYaw = -Mathf.Atan(dx / 40f) * 40f;
            // Pitch uses the same Atan form as the body yaw, so it also stays within about ±31
            // degrees.
            float pitch = Mathf.Atan(dy / 40f) * 20f;
            var qBody = Quaternion.Euler(0, yaw, 0);
            var qHead = Quaternion.Euler(pitch, headYaw - yaw, 0);
            // Projects a rotated point orthographically: z is dropped, x is mirrored around cx and
            // y grows upward from the feet, with PX divided out so the unit factor applies.
            Vector2 S(Vector3 p) => new Vector2(cx - p.x / SteveModel.PX * unit, feet - p.y / SteveModel.PX * unit);
            dollFaces.Clear();
            foreach (var p in doll)
            {
                // Only head parts get the head rotation, applied around their own pivot; every
                // part then gets the body rotation.
                Quaternion q = (p.head ? qHead : Quaternion.identity);
                // Each face takes four consecutive vertices; i + 3 < Count skips a trailing
                // incomplete group.
                for (int i = 0; i + 3 < p.V.Count; i += 4)
                {
                    Vector3 a = qBody * (p.pivot + q * p.V[i]), b = qBody * (p.pivot + q * p.V[i + 1]);
                    Vector3 c = qBody * (p.pivot + q * p.V[i + 2]), d = qBody * (p.pivot + q * p.V[i + 3]);
                    // Only corners a, b and d go into the face, because three points fix the
                    // parallelogram; the uv rectangle comes from corners 0 and 2.
                    var ua = p.UV[i]; var uc = p.UV[i + 2];
                    dollFaces.Add(new DollFace { tl = S(a), tr = S(b), bl = S(d),
                        uv = new Rect(ua.x, uc.y, uc.x - ua.x, ua.y - uc.y), z = (a.z + b.z + c.z + d.z) * 0.25f });
                }
            }
            // Painter's order: faces are sorted by average z ascending, so those with larger z are
            // drawn later and end up on top.
            dollFaces.Sort((m, n) => m.z.CompareTo(n.z));
            var prev = GUI.matrix;
            foreach (var f in dollFaces)
            {
                Vector2 e1 = f.tr - f.tl, e2 = f.bl - f.tl;   // imagem -> face -> tela
                // A face seen almost edge-on has a near-zero cross product and is skipped, since
                // its matrix would collapse the texture.
                if (Mathf.Abs(e1.x * e2.y - e1.y * e2.x) < 0.01f) continue;
                Matrix4x4 m = Matrix4x4.identity;
                // The affine matrix maps the unit square to the face: (1, 0) lands on tr, (0, 1)
                // on bl and (0, 0) on tl, and it is combined with the saved GUI matrix.
                m.m00 = e1.x; m.m01 = e2.x; m.m03 = f.tl.x; m.m10 = e1.y; m.m11 = e2.y; m.m13 = f.tl.y;
                GUI.matrix = prev * m;
                GUI.DrawTextureWithTexCoords(new Rect(0, 0, 1, 1), skin, f.uv);
            }
            // The saved matrix is restored so the rest of the panel draws unscaled.
            GUI.matrix = prev;
        }

        // troca de skin local, ao vivo
        void DrawSkinButton(float x0, float y0, float s)
        {
            string lbl = "Skin: " + SteveSkin.Name;
            float w = Mathf.Max(TextWidth(lbl, s), TextWidth("clique para trocar", s)) + 10 * s;
            // The button sits just right of the 176-pixel panel and is wide enough for the longer
            // of its two lines.
            float h = 26 * s, bx = x0 + 180 * s, by = y0 + 2 * s;
            Rect r = new Rect(bx, by, w, h);
            var e = Event.current;
            bool hov = r.Contains(e.mousePosition);
            GUI.color = hov ? new Color(0.35f, 0.35f, 0.5f, 0.95f) : new Color(0.15f, 0.15f, 0.2f, 0.9f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            Text(r.x + 5 * s, r.y + 4 * s, lbl, s);
            Glyphs(r.x + 5 * s, r.y + 15 * s, "clique para trocar", s, new Color(0.7f, 0.7f, 0.7f));
            // A left click moves to the next skin; if the slim setting changes, DrawDoll rebuilds
            // the figure on the next repaint.
            if (hov && e.type == EventType.MouseDown && e.button == 0)
            {
                SteveSkin.Next();
                SteveAudio.Play("pop");
                e.Use();
            }
        }

        // ======================== encantamento + bigorna ========================
        bool enchMode, anvilMode;
        /// <summary>
        /// Block cell of the enchanting table, used to check that the table still exists, to count
        /// bookshelves and to place the particles.
        /// </summary>
        Vector3Int enchCell;
        readonly McStack[] enchSlots = new McStack[2], anvilSlots = new McStack[2];   // [1] = material
        /// <summary>
        /// Cached option costs and hint names, recomputed in DrawEnchant only when enchSig changes.
        /// </summary>
        int[] enchCosts = new int[3];
        string[] enchHints = new string[3];
        /// <summary>
        /// Key of the tool id and enchant seed for the cached costs; setting it to null forces a
        /// recompute on the next draw.
        /// </summary>
        string enchSig;

        /// <summary>
        /// Clears the cached signature so costs reflect the bookshelves around this table, then
        /// opens with the book sound.
        /// </summary>
        public void OpenEnchant(Vector3Int cell)
        {
            if (open) return;
            table = false; furnaceMode = false; anvilMode = false; enchMode = true; enchCell = cell; enchSig = null;
            SetOpen(true);
            SteveAudio.Play("book_open");
        }
        public void OpenAnvil(Vector3Int cell)
        {
            if (open) return;
            table = false; furnaceMode = false; enchMode = false; anvilMode = true;
            SetOpen(true);
        }

        /// <summary>
        /// Empties both extra slot pairs into the inventory, throwing leftovers with their
        /// enchantment kept, then turns off both modes.
        /// </summary>
        void ReturnExtraSlots()
        {
            foreach (var arr in new[] { enchSlots, anvilSlots })
                for (int i = 0; i < arr.Length; i++) if (!arr[i].Empty)
                    {
                        int left = inv.Add(arr[i]);
                        if (left > 0) SteveDrops.Throw(body, new McStack(arr[i].id, left, arr[i].ench), Aim() * 4f);
                        arr[i] = McStack.None;
                    }
            enchMode = false; anvilMode = false;
        }

        /// <summary>
        /// Counts bookshelves in the 5x5 ring at distance 2 around the table, on its own level and
        /// one level up; that ring has 16 cells per level, so at most 32 are checked, and the
        /// result is capped at 15.
        /// </summary>
        int Shelves()
        {
            short shelf = McItems.Id("bookshelf"); int n = 0;
            for (int y = 0; y <= 1; y++)
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        // Skips the inner 3x3 area, leaving only cells where dx or dz is ±2.
                        if (Mathf.Abs(dx) < 2 && Mathf.Abs(dz) < 2) continue;
                        if (SteveBlocks.At(new Vector3Int(enchCell.x + dx, enchCell.y + y, enchCell.z + dz)) == shelf) n++;
                    }
            return Mathf.Min(n, 15);
        }

        // fundo escuro + janela de 176x166 (centro); devolve o retangulo
        Rect BgRect(float s, out float x0, out float y0)
        {
            float w = 176 * s, h = 166 * s;
            x0 = Screen.width / 2f - w / 2f; y0 = Screen.height / 2f - h / 2f;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            return new Rect(x0, y0, w, h);
        }

        /// <summary>
        /// Draws and highlights the inventory slots. It returns the hovered index or -1, and writes
        /// the hovered stack through the ref value only when a slot is hovered.
        /// </summary>
        int DrawInvSlots(float x0, float y0, float s, Vector2 mouse, ref McStack hoverStack)
        {
            int hover = -1;
            for (int i = 0; i < SteveInventory.Size; i++)
            {
                Vector2 p = SlotPos(i);
                Rect r = new Rect(x0 + p.x * s, y0 + p.y * s, 16 * s, 16 * s);
                if (r.Contains(mouse)) { hover = i; hoverStack = inv.slots[i]; HiRect(r); }
                DrawStack(inv.slots[i], r.x, r.y, s);
            }
            return hover;
        }

        static void HiRect(Rect r) { GUI.color = new Color(1, 1, 1, 0.45f); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white; }

        /// <summary>
        /// Shows the enchantment label only when the cursor is empty and the hovered stack is not,
        /// then draws the cursor stack under the mouse.
        /// </summary>
        void TooltipAndCursor(int hover, McStack hoverStack, Vector2 mouse, float s)
        {
            if (hover >= 0 && inv.cursor.Empty && !hoverStack.Empty)
            {
                string lbl = SteveEnchant.Label(hoverStack);
                Rect box = new Rect(mouse.x + 12 * s, mouse.y - 12 * s, TextWidth(lbl, s) + 8 * s, 14 * s);
                GUI.color = new Color(0.06f, 0f, 0.06f, 0.94f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = Color.white;
                Shadow(new Rect(box.x + 4 * s, box.y + 3 * s, box.width, 10 * s), lbl, s, TextAnchor.UpperLeft);
            }
            if (!inv.cursor.Empty) DrawStack(inv.cursor, mouse.x - 8 * s, mouse.y - 8 * s, s);
        }

        void DrawEnchant(float s)
        {
            LoadMore();
            if (!enchTex) return;
            // Closes, returning the slots, if the block at enchCell is no longer an enchanting
            // table.
            if (SteveBlocks.At(enchCell) != McItems.Id("enchanting_table")) { SetOpen(false); return; }
            float x0, y0;
            GUI.DrawTextureWithTexCoords(BgRect(s, out x0, out y0), enchTex, new Rect(0, 1f - 166f / 256f, 176f / 256f, 166f / 256f));
            Shadow(new Rect(x0 + 12 * s, y0 + 5 * s, 100 * s, 10 * s), "Encantar", s, TextAnchor.UpperLeft, false);
            Shadow(new Rect(x0 + 8 * s, y0 + 72 * s, 80 * s, 10 * s), "Inventario", s, TextAnchor.UpperLeft, false);

            Event e = Event.current; Vector2 mouse = e.mousePosition;
            McStack hoverStack = McStack.None;
            int hover = DrawInvSlots(x0, y0, s, mouse, ref hoverStack);
            // Tool slot at (15, 47) with hover code 300, lapis slot at (35, 47) with 301.
            Vector2[] EP = { new Vector2(15, 47), new Vector2(35, 47) };
            for (int i = 0; i < 2; i++)
            {
                Rect r = new Rect(x0 + EP[i].x * s, y0 + EP[i].y * s, 16 * s, 16 * s);
                if (r.Contains(mouse)) { hover = 300 + i; hoverStack = enchSlots[i]; HiRect(r); }
                DrawStack(enchSlots[i], r.x, r.y, s);
            }

            // custos das 3 opcoes (1 a 3 niveis / lapis)
            McStack tool = enchSlots[0];
            McItem toolIt = tool.Item;
            // Only a single, not yet enchanted item with enchantability above 0 gets options.
            bool canEnch = toolIt != null && toolIt.enchantability > 0 && !tool.Enchanted && tool.count == 1;
            // Costs and bookshelves are counted again only when the tool id or seed changes, so a
            // bookshelf placed while the screen is open has no effect until then.
            string sig = canEnch ? tool.id + "|" + inv.enchantSeed : "";
            if (sig != enchSig)
            {
                enchSig = sig;
                enchCosts = canEnch ? SteveEnchant.Costs(toolIt, Shelves(), inv.enchantSeed) : new int[3];
                for (int i = 0; i < 3; i++)
                {
                    // Each option uses seed + i * 7919, the same offset DoEnchant uses, so the
                    // previewed hint matches what is applied.
                    var g = enchCosts[i] > 0 ? SteveEnchant.Generate(toolIt, enchCosts[i], inv.enchantSeed + i * 7919) : null;
                    // The hint names the first generated enchantment and adds " ..." when more
                    // follow.
                    enchHints[i] = (g != null && g.Count > 0) ? SteveEnchant.Name(g[0].Key, g[0].Value) + (g.Count > 1 ? " ..." : "") : null;
                }
            }
            // Lapis only counts when the second slot actually holds lapis lazuli.
            int lapis = enchSlots[1].id == McItems.Id("lapis_lazuli") ? enchSlots[1].count : 0;
            int click = -1;
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(x0 + 60 * s, y0 + (14 + 19 * i) * s, 108 * s, 19 * s);
                int cost = enchCosts[i];
                // Option i needs its cost in levels and i + 1 lapis: the third option with cost 8
                // needs level 8 and 3 lapis.
                bool avail = canEnch && cost > 0 && inv.xpLevel >= cost && lapis >= i + 1;
                bool hov = avail && r.Contains(mouse);
                var optionTex = !avail ? slotOff : (hov ? slotHi : slotTex);
                if (optionTex) GUI.DrawTexture(r, optionTex);
                if (cost > 0)
                {
                    var lv = avail ? lvTex[i] : lvOff[i];
                    if (lv) GUI.DrawTexture(new Rect(x0 + 61 * s, y0 + (15 + 19 * i) * s, 16 * s, 16 * s), lv);
                    if (enchHints[i] != null)
                        Glyphs(x0 + 79 * s, y0 + (16 + 19 * i) * s, enchHints[i], s * 0.75f,
                            avail ? new Color(0.41f, 0.38f, 0.29f) : new Color(0.25f, 0.20f, 0.20f));
                    string c = cost.ToString();
                    Glyphs(x0 + 166 * s - TextWidth(c, s), y0 + (24 + 19 * i) * s, c, s,
                        avail ? new Color(0.50f, 1f, 0.125f) : new Color(0.25f, 0.4f, 0.1f));
                    // A click is recorded only on an available, hovered option with a cost.
                    if (hov && e.type == EventType.MouseDown) click = i;
                }
            }
            if (e.type == EventType.MouseDown)
            {
                // The lapis slot only takes clicks with an empty cursor or lapis; the tool slot
                // takes an empty cursor, a single item, or anything when it is empty.
                if (click >= 0) DoEnchant(click);
                else if (hover == 301)
                { if (inv.cursor.Empty || inv.cursor.id == McItems.Id("lapis_lazuli")) ClickArray(enchSlots, 1, e.button, false, false); }
                else if (hover == 300)
                { if (inv.cursor.Empty || inv.cursor.count == 1 || enchSlots[0].Empty) ClickArray(enchSlots, 0, e.button, false, false); }
                else if (hover >= 0) ClickArray(inv.slots, hover, e.button, e.shift, true);
                e.Use();
            }
            TooltipAndCursor(hover, hoverStack, mouse, s);
        }

        /// <summary>
        /// Checks the level against the full cost but charges only i + 1 levels and i + 1 lapis:
        /// the second option costs 2 levels and 2 lapis.
        /// </summary>
        void DoEnchant(int i)
        {
            McStack tool = enchSlots[0];
            McItem it = tool.Item;
            int cost = enchCosts[i];
            if (it == null || cost <= 0 || inv.xpLevel < cost) return;
            var gen = SteveEnchant.Generate(it, cost, inv.enchantSeed + i * 7919);
            if (gen.Count == 0) return;                        // item sem encanto aplicavel
            // A book turns into an enchanted book; any other tool keeps its id and receives the
            // formatted enchantments.
            short outId = it.key == "book" ? McItems.Id("enchanted_book") : tool.id;
            enchSlots[0] = new McStack(outId, 1, SteveEnchant.Format(gen));
            inv.xpLevel = Mathf.Max(0, inv.xpLevel - (i + 1));
            enchSlots[1].count -= i + 1;
            if (enchSlots[1].count <= 0) enchSlots[1] = McStack.None;
            // A fresh seed, and a null signature, make the next draw compute new costs and hints.
            inv.enchantSeed = UnityEngine.Random.Range(1, int.MaxValue);
            enchSig = null;
            SteveAudio.Play("enchant");
            // The particle burst is placed just above the table's center.
            if (body) SteveFx.Burst("particle_enchanted_hit.png", SteveBlocks.Center(enchCell) + Vector3.up * 0.6f,
                14, 2f, 0.8f, 0.2f, new Color(0.7f, 0.5f, 1f));
        }

        void DrawAnvil(float s)
        {
            LoadMore();
            if (!anvilTex) return;
            float x0, y0;
            GUI.DrawTextureWithTexCoords(BgRect(s, out x0, out y0), anvilTex, new Rect(0, 1f - 166f / 256f, 176f / 256f, 166f / 256f));
            Shadow(new Rect(x0 + 60 * s, y0 + 6 * s, 110 * s, 10 * s), "Bigorna", s, TextAnchor.UpperLeft, false);
            Shadow(new Rect(x0 + 8 * s, y0 + 72 * s, 80 * s, 10 * s), "Inventario", s, TextAnchor.UpperLeft, false);
            if (anvilField) GUI.DrawTexture(new Rect(x0 + 59 * s, y0 + 20 * s, 110 * s, 16 * s), anvilField);
            // Only the base item's name is shown in the field.
            if (!anvilSlots[0].Empty) Text(x0 + 62 * s, y0 + 24 * s, anvilSlots[0].Item.name, s);

            Event e = Event.current; Vector2 mouse = e.mousePosition;
            McStack hoverStack = McStack.None;
            int hover = DrawInvSlots(x0, y0, s, mouse, ref hoverStack);
            // Result and cost are recomputed on every GUI event from the two input slots.
            McStack res = SteveEnchant.Combine(anvilSlots[0], anvilSlots[1], out int cost);
            // Costs of 40 or more are refused as too expensive; below that, the player's level
            // must reach the cost.
            bool tooMuch = cost >= 40, avail = !res.Empty && !tooMuch && inv.xpLevel >= cost;
            // Item, material and result slots, with hover codes 300, 301 and 302.
            Vector2[] AP = { new Vector2(27, 47), new Vector2(76, 47), new Vector2(134, 47) };
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(x0 + AP[i].x * s, y0 + AP[i].y * s, 16 * s, 16 * s);
                McStack st = i < 2 ? anvilSlots[i] : res;
                if (r.Contains(mouse)) { hover = 300 + i; hoverStack = st; HiRect(r); }
                DrawStack(st, r.x, r.y, s);
            }
            if (!res.Empty)
            {
                string c = tooMuch ? "Muito caro!" : "Custo: " + cost + " niveis";
                Glyphs(x0 + 168 * s - TextWidth(c, s), y0 + 69 * s, c, s,
                    avail ? new Color(0.50f, 1f, 0.125f) : new Color(1f, 0.38f, 0.38f));
            }
            if (e.type == EventType.MouseDown)
            {
                if (hover == 302)                                       // resultado
                {
                    // Taking the result needs an empty cursor; it consumes the base item and one
                    // material and deducts the full cost in levels.
                    if (avail && inv.cursor.Empty)
                    {
                        inv.cursor = res; anvilSlots[0] = McStack.None;
                        anvilSlots[1].count -= 1;                       // material consome 1
                        if (anvilSlots[1].count <= 0) anvilSlots[1] = McStack.None;
                        inv.xpLevel -= cost;
                        SteveAudio.Play("anvil_use");
                    }
                }
                else if (hover >= 300) ClickArray(anvilSlots, hover - 300, e.button, false, false);
                else if (hover >= 0) ClickArray(inv.slots, hover, e.button, e.shift, true);
                e.Use();
            }
            TooltipAndCursor(hover, hoverStack, mouse, s);
        }
    }
}
