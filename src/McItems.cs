/*
 * Builds the table of Minecraft items and blocks once, in the McItems static constructor, and
 * answers lookups and drawing requests against it. Add appends each item to All, so its id is its
 * list position, with slot 0 held by null as "no item", and also indexes it by key. The
 * constructor then sets per-kind fields directly, through Block, or through key-based setters that
 * only take effect once that key has been added. A final pass over All assigns enchantability, and
 * Visual builds a mesh and material per id on first request and caches them.
 */
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // One Minecraft item/block. Ids are the 1-based position in McItems.All.
    public class McItem
    {
        /// <summary>
        /// Equal to the item's index in McItems.All, assigned by Add; 0 is never a real item
        /// because that slot holds null.
        /// </summary>
        public short id;
        public string key, name;
        public string tex;                          // 3D item sprite or side texture
        public string top, bottom;                  // only for cube blocks
        public McKind kind;
        public string toolType;                     // pickaxe/axe/shovel/sword/hoe
        public string harvestTool;                  // the expected tool for this block's drop
        /// <summary>
        /// Holds a key rather than an item, so a block can name an item registered later in the
        /// constructor, as gold_ore does with raw_gold.
        /// </summary>
        public string drop;                         // key the block drops
        public bool cutout;
        /// <summary>
        /// Add overwrites this with its stack argument, which defaults to 64; tools, armor and the
        /// bed pass 1, the ender pearl 16.
        /// </summary>
        public int maxStack = 64;
        // armor
        public int armorPoints;
        public float toughness;
        public string armorMat;                     // leather/iron/golden/diamond/elytra
        // food
        public int food;
        /// <summary>
        /// Set only through the Fuel helper, so it stays 0 for any item without a Fuel call.
        /// </summary>
        public int fuel;
        public string use;                          // special use action (bow/shield/ignite/pearl/rocket)
        public float saturation;
        // tools
        public int swordTier = -1;                  // 0..5 => index into SteveItems.Swords
        public float damage = 1f;                   // attack damage
        public float cooldown = 0.25f;              // swing cooldown between hits
        /// <summary>
        /// Compared against a block's harvestLevel as that field's comment describes; stays -1 for
        /// items that are not tools or swords.
        /// </summary>
        public int miningLevel = -1;                // the highest block mining-level this tool can pick
        // block behaviour
        public float hardness = 1f;                 // break hardness
        /// <summary>
        /// Block receives -1 for blocks without a level requirement, such as logs, sand, dirt and
        /// leaves.
        /// </summary>
        public int harvestLevel = -1;               // required miningLevel to obtain drops
        public string sound = "stone";
        /// <summary>
        /// Visual applies this only when it differs from white and the block's material has a
        /// _Color property.
        /// </summary>
        public Color tint = Color.white;            // flat multiplier for foliage-coloured sprites
        // armor
        public int armorSlot = -1;                  // 0 helmet, 1 chestplate, 2 leggings, 3 boots
        public float height = 1f;                   // visible height in blocks
        // xp / enchanting
        public int xpMin, xpMax;
        /// <summary>
        /// Filled by the final pass over All at the end of the static constructor, after every item
        /// exists.
        /// </summary>
        public int enchantability;                  // 0 = not enchantable
        public int dropMin = 1, dropMax = 1;        // block drop count
    }

    public static class McItems
    {
        /// <summary>
        /// Seeded with null so the first Add gets id 1 and the list index always equals the id.
        /// </summary>
        public static readonly System.Collections.Generic.List<McItem> All = new System.Collections.Generic.List<McItem> { null }; // index = id
        /// <summary>
        /// A repeated key overwrites the entry here, while both items stay in All.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, McItem> byKey = new System.Collections.Generic.Dictionary<string, McItem>();

        /// <summary>
        /// The id is All.Count taken before appending, so registration order fixes every id; moving
        /// one Add call shifts the ids of all items after it.
        /// </summary>
        static McItem Add(string key, string name, string tex, McKind kind, int stack = 64)
        {
            var it = new McItem { id = (short)All.Count, key = key, name = name, tex = tex, kind = kind, maxStack = stack };
            All.Add(it);
            byKey[key] = it;
            return it;
        }

        static McItems()
        {
            // per-key food / fuel / saturation setters (unknown keys are skipped)
            void Food(string key, int value) { var it = Get(key); if (it != null) it.food = value; }
            // Like Food, these look the key up at call time, so each call must come after that
            // key's Add or it silently does nothing.
            void Fuel(string key, int value) { var it = Get(key); if (it != null) it.fuel = value; }
            void Sat(string key, float value) { var it = Get(key); if (it != null) it.saturation = value; }

            // ---------- tools ----------
            var swordKeys = new[] { "wooden_sword", "golden_sword", "stone_sword", "iron_sword", "diamond_sword", "netherite_sword" };
            for (var i = 0; i < swordKeys.Length; i++)
            {
                // Relies on SteveItems.Swords having at least six entries in the same tier order
                // as swordKeys.
                var it = Add(swordKeys[i], SteveItems.Swords[i].name, SteveItems.Swords[i].file, McKind.Sword, 1);
                it.swordTier = i; it.toolType = "sword"; it.damage = SteveItems.Swords[i].damage; it.cooldown = SteveItems.SwordCooldown;  // 1.6 swings per second
                // Mining level by tier in swordKeys order: wooden 0, golden 0, stone 1, iron 2,
                // diamond 3, netherite 4.
                it.miningLevel = new[] { 0, 0, 1, 2, 3, 4 }[i];
            }
            // Tool tiers follow a different order than swordKeys (golden is fourth here, second
            // there), so every per-tier array below is indexed in this order.
            string[] tMat = { "wooden", "stone", "iron", "golden", "diamond" };
            string[] tTier = { "de Madeira", "de Pedra", "de Ferro", "de Ouro", "de Diamante" };
            //                wood stone iron gold diamond => mining level
            int[] mining = { 0, 1, 2, 0, 3 };
            // Indexed like tMat; for example, the golden axe (index 3) gets damage 7.
            float[] axeDmg = { 7, 9, 9, 7, 9 };          // axe used as a club
            float[] axeSpd = { 0.8f, 0.8f, 0.9f, 1f, 1f }; // swings/sec
            float[] pickDmg = { 2, 3, 4, 2, 5 };
            float[] shovelDmg = { 2.5f, 3.5f, 4.5f, 2.5f, 5.5f };
            // Each tier adds a pickaxe, an axe and a shovel in that order, so these 15 ids
            // alternate by tool within each tier.
            for (var i = 0; i < tMat.Length; i++)
            {
                var pick = Add(tMat[i] + "_pickaxe", "Picareta " + tTier[i], "item_" + tMat[i] + "_pickaxe.png", McKind.Tool, 1);
                // A pickaxe's cooldown is 1/1.2, about 0.83 s, for every tier.
                pick.toolType = "pickaxe"; pick.damage = pickDmg[i]; pick.cooldown = 1f / 1.2f; pick.miningLevel = mining[i];
                var axe = Add(tMat[i] + "_axe", "Machado " + tTier[i], "item_" + tMat[i] + "_axe.png", McKind.Tool, 1);
                // Cooldown is the inverse of swings per second: the wooden axe gets 1/0.8 = 1.25
                // s, while the golden and diamond axes get 1 s.
                axe.toolType = "axe"; axe.damage = axeDmg[i]; axe.cooldown = 1f / axeSpd[i]; axe.miningLevel = mining[i];
                var shv = Add(tMat[i] + "_shovel", "Pa " + tTier[i], "item_" + tMat[i] + "_shovel.png", McKind.Tool, 1);
                shv.toolType = "shovel"; shv.damage = shovelDmg[i]; shv.cooldown = 1f; shv.miningLevel = mining[i];
            }

            // ---------- ranged / utility ----------
            var bow = Add("bow", "Arco", "item_bow.png", McKind.Tool, 1); bow.toolType = "bow"; bow.use = "bow";
            // With toolType "shield", this item matches no enchantability branch and stays at 0.
            var shield = Add("shield", "Escudo", "item_shield.png", McKind.Tool, 1); shield.toolType = "shield"; shield.use = "shield";
            Add("torch", "Tocha", "item_torch.png", McKind.Material);
            Add("stick", "Graveto", "item_stick.png", McKind.Material);
            Add("coal", "Carvao", "item_coal.png", McKind.Material);
            Add("raw_iron", "Ferro Bruto", "item_raw_iron.png", McKind.Material);
            Add("iron_ingot", "Barra de Ferro", "item_iron_ingot.png", McKind.Material);
            Add("gold_ingot", "Barra de Ouro", "item_gold_ingot.png", McKind.Material);
            Add("diamond", "Diamante", "item_diamond.png", McKind.Material);
            Add("string", "Linha", "item_string.png", McKind.Material);
            Add("bone", "Osso", "item_bone.png", McKind.Material);
            Add("gunpowder", "Polvora", "item_gunpowder.png", McKind.Material);
            Add("leather", "Couro", "item_leather.png", McKind.Material);
            Add("feather", "Pena", "item_feather.png", McKind.Material);
            Add("flint", "Silex", "item_flint.png", McKind.Material);
            Add("arrow", "Flecha", "item_arrow.png", McKind.Material);
            // Add returns the item, so its use action can be set in the same statement.
            Add("ender_pearl", "Perola do Ender", "item_ender_pearl.png", McKind.Material, 16).use = "pearl";

            // raw food
            Add("rotten_flesh", "Carne Podre", "item_rotten_flesh.png", McKind.Food);
            Add("beef", "Carne Crua", "item_beef.png", McKind.Food);
            Add("porkchop", "Costeleta Crua", "item_porkchop.png", McKind.Food);
            Add("apple", "Maca", "item_apple.png", McKind.Food);

            // ---------- blocks ----------
            var oakLog = Add("oak_log", "Tronco de Carvalho", "block_oak_log.png", McKind.Block); oakLog.top = oakLog.bottom = "block_oak_log_top.png";
            Block(oakLog, 2f, "axe", -1, null, "wood");
            Block(Add("oak_planks", "Tabuas de Carvalho", "block_oak_planks.png", McKind.Block), 2f, "axe", -1, null, "wood");
            Block(Add("cobblestone", "Pedregulho", "block_cobblestone.png", McKind.Block), 2f, "pickaxe", 0, null, "stone");
            var tnt = Add("tnt", "TNT", "block_tnt_side.png", McKind.Block); tnt.top = "block_tnt_top.png"; tnt.bottom = "block_tnt_bottom.png";
            Block(tnt, 0, null, -1, null, "grass");             // instant
            Block(Add("sand", "Areia", "block_sand.png", McKind.Block), 0.5f, "shovel", -1, null, "sand");
            // Drops a key other than its own, so mining stone yields cobblestone.
            Block(Add("stone", "Pedra", "block_stone.png", McKind.Block), 1.5f, "pickaxe", 0, "cobblestone", "stone");
            Block(Add("coal_ore", "Minerio de Carvao", "block_coal_ore.png", McKind.Block), 3f, "pickaxe", 0, "coal", "stone");
            // Level 1 matches the stone tier's miningLevel in the arrays above; wooden and golden
            // tools sit at 0.
            Block(Add("iron_ore", "Minerio de Ferro", "block_iron_ore.png", McKind.Block), 3f, "pickaxe", 1, "raw_iron", "stone");
            Block(Add("gold_ore", "Minerio de Ouro", "block_gold_ore.png", McKind.Block), 3f, "pickaxe", 2, "raw_gold", "stone");
            Block(Add("diamond_ore", "Minerio de Diamante", "block_diamond_ore.png", McKind.Block), 3f, "pickaxe", 2, "diamond", "stone");
            var leaves = Add("oak_leaves", "Folhas de Carvalho", "block_oak_leaves.png", McKind.Block);
            // cutout is handed to MakeMaterial in Visual, which also applies the foliage tint.
            Block(leaves, 0.2f, null, -1, "", "grass"); leaves.tint = new Color(0.28f, 0.71f, 0.09f); leaves.cutout = true;   // foliage tint
            Block(Add("dirt", "Terra", "block_dirt.png", McKind.Block), 0.5f, "shovel", -1, null, "grass");

            // Registered after gold_ore, whose drop already names it; because drops are keys, the
            // order only affects ids.
            Add("raw_gold", "Ouro Bruto", "item_raw_gold.png", McKind.Material);
            Add("charcoal", "Carvao Vegetal", "item_charcoal.png", McKind.Material);
            Add("cooked_beef", "Bife", "item_cooked_beef.png", McKind.Food);
            Add("cooked_porkchop", "Costeleta Cozida", "item_cooked_porkchop.png", McKind.Food);

            // ---------- armor ----------
            string[] aMat = { "leather", "iron", "golden", "diamond" };
            string[] aTier = { "de Couro", "de Ferro", "de Ouro", "de Diamante" };
            // Rows follow aMat and columns follow slotKey: the iron chestplate is armorPts[1][1] =
            // 6, and a full diamond set sums to 3+8+6+3 = 20.
            int[][] armorPts = { new[] { 1, 3, 2, 1 }, new[] { 2, 6, 5, 2 }, new[] { 2, 5, 3, 1 }, new[] { 3, 8, 6, 3 } };
            string[] slotKey = { "helmet", "chestplate", "leggings", "boots" };
            string[] slotName = { "Capacete", "Peitoral", "Calca", "Botas" };
            // Four materials times four slots give 16 consecutive ids, grouped by material:
            // leather helmet to leather boots come first.
            for (var m = 0; m < aMat.Length; m++)
                for (var s = 0; s < 4; s++)
                {
                    var it = Add(aMat[m] + "_" + slotKey[s], slotName[s] + " " + aTier[m], "item_" + aMat[m] + "_" + slotKey[s] + ".png", McKind.Armor, 1);
                    // Only diamond gets toughness 2; every other armor material keeps 0.
                    it.armorSlot = s; it.armorPoints = armorPts[m][s]; it.armorMat = aMat[m]; it.toughness = aMat[m] == "diamond" ? 2 : 0;
                }

            // ---------- food & fuel ----------
            Food("apple", 4);
            // These food values are set after the matching items exist; bread, chicken, mutton and
            // spider eye are added later, so their Food calls come further down.
            Food("beef", 3);
            Food("porkchop", 3);
            Food("rotten_flesh", 4);
            Food("cooked_beef", 8);
            Food("cooked_porkchop", 8);

            // Only items named in Fuel calls get a nonzero fuel value; the crafting table's value
            // comes later, right after its own Add.
            Fuel("coal", 1600);
            Fuel("charcoal", 1600);
            Fuel("oak_log", 300);
            Fuel("oak_planks", 300);
            Fuel("stick", 100);
            Fuel("bow", 300);
            // The wooden sword and the three wooden tools all get 200.
            foreach (var k in new[] { "wooden_sword", "wooden_pickaxe", "wooden_axe", "wooden_shovel" }) Fuel(k, 200);

            // ---------- crafting table / furnace / elytra / fireworks / flint and steel ----------
            var craftingTable = Add("crafting_table", "Mesa de Trabalho", "block_crafting_table_front.png", McKind.Block);
            craftingTable.top = craftingTable.bottom = "block_crafting_table_top.png";
            Block(craftingTable, 2.5f, "axe", -1, null, "wood");
            // Comes after the crafting table's Add because Fuel skips keys that are not registered
            // yet.
            Fuel("crafting_table", 300);
            var furnace = Add("furnace", "Fornalha", "block_furnace_front.png", McKind.Block);
            furnace.top = furnace.bottom = "block_furnace_top.png";
            Block(furnace, 3.5f, "pickaxe", 0, null, "stone");
            // Armor kind with slot 1 and 0 points: it occupies the chest slot, adds nothing to
            // ArmorPoints, and armorMat "elytra" excludes it from armor enchantability.
            var elytra = Add("elytra", "Elitros", "item_elytra.png", McKind.Armor, 1);
            elytra.armorSlot = 1; elytra.armorPoints = 0; elytra.armorMat = "elytra";
            Add("firework_rocket", "Foguete de Artificio", "item_firework_rocket.png", McKind.Material).use = "rocket";
            // toolType stays null here, so the tool enchantability rule skips this item and it
            // stays at 0.
            Add("flint_and_steel", "Isqueiro", "item_flint_and_steel.png", McKind.Tool, 1).use = "ignite";
            Add("paper", "Papel", "item_paper.png", McKind.Material);
            Add("sugar_cane", "Cana-de-Acucar", "item_sugar_cane.png", McKind.Material);

            // breads, wheat, chicken, mutton, spider eye, wool
            Add("bread", "Pao", "item_bread.png", McKind.Food);
            Add("wheat", "Trigo", "item_wheat.png", McKind.Material);
            Add("chicken", "Frango Cru", "item_chicken.png", McKind.Food);
            Add("cooked_chicken", "Frango Assado", "item_cooked_chicken.png", McKind.Food);
            Add("mutton", "Carneiro Cru", "item_mutton.png", McKind.Food);
            Add("cooked_mutton", "Carneiro Assado", "item_cooked_mutton.png", McKind.Food);
            Add("spider_eye", "Olho de Aranha", "item_spider_eye.png", McKind.Food);
            // No harvest tool and level -1, the same as the bed and the leaves.
            Block(Add("white_wool", "La Branca", "block_white_wool.png", McKind.Block), 0.8f, null, -1, null, "grass");

            // These calls must come after the Adds just above; placed before them, Food would find
            // no item and skip silently.
            Food("bread", 5);
            Food("chicken", 2); Food("cooked_chicken", 6);
            Food("mutton", 2); Food("cooked_mutton", 6);
            Food("spider_eye", 2);
            // saturation map
            Sat("apple", 2.4f);
            // SteveHunger.Eat adds these values but caps saturation at the current food value, so
            // cooked_beef's 12.8 counts in full only when food is at least 12.8 after eating.
            Sat("bread", 6f);
            Sat("beef", 1.8f); Sat("cooked_beef", 12.8f);
            Sat("porkchop", 1.8f); Sat("cooked_porkchop", 12.8f);
            Sat("chicken", 1.2f); Sat("cooked_chicken", 7.2f);
            Sat("mutton", 1.2f); Sat("cooked_mutton", 9.6f);
            Sat("rotten_flesh", 0.8f);
            Sat("spider_eye", 3.2f);

            Add("lapis_lazuli", "Lapis-Lazuli", "item_lapis_lazuli.png", McKind.Material);
            // Block returns the same item, which lets the drop range and XP be set on it next.
            var lapisOre = Block(Add("lapis_ore", "Minerio de Lapis-Lazuli", "block_lapis_ore.png", McKind.Block), 3f, "pickaxe", 1, "lapis_lazuli", "stone");
            // Every other block keeps the 1..1 drop default, and its XP stays 0..0 unless set, as
            // it is for the coal and diamond ores at the end.
            lapisOre.dropMin = 4; lapisOre.dropMax = 9; lapisOre.xpMin = 2; lapisOre.xpMax = 5;
            // Hardness 50 with level 3, which is the diamond tier's miningLevel.
            Block(Add("obsidian", "Obsidiana", "block_obsidian.png", McKind.Block), 50f, "pickaxe", 3, null, "stone");
            Add("book", "Livro", "item_book.png", McKind.Material);
            Add("enchanted_book", "Livro Encantado", "item_enchanted_book.png", McKind.Material, 1);
            var bookshelf = Add("bookshelf", "Estante de Livros", "block_bookshelf.png", McKind.Block);
            bookshelf.top = bookshelf.bottom = "block_oak_planks.png";
            // The chained dropMin and the separate dropMax both target bookshelf, giving exactly 3
            // books.
            Block(bookshelf, 1.5f, "axe", -1, "book", "wood").dropMin = 3; bookshelf.dropMax = 3;
            var enchTable = Add("enchanting_table", "Mesa de Encantamentos", "block_enchanting_table_side.png", McKind.Block);
            // height is only stored on the item; Visual still builds the same 1-unit cube mesh for
            // every block.
            enchTable.top = "block_enchanting_table_top.png"; enchTable.bottom = "block_enchanting_table_bottom.png"; enchTable.height = 0.75f;
            Block(enchTable, 5f, "pickaxe", 0, null, "stone");
            var anvil = Add("anvil", "Bigorna", "block_anvil.png", McKind.Block);
            // The bottom face reuses the side texture.
            anvil.top = "block_anvil_top.png"; anvil.bottom = "block_anvil.png";
            Block(anvil, 5f, "pickaxe", 0, null, "stone");
            Block(Add("iron_block", "Bloco de Ferro", "block_iron_block.png", McKind.Block), 5f, "pickaxe", 1, null, "stone");
            var smoker = Add("smoker", "Defumador", "block_smoker_front.png", McKind.Block);
            smoker.top = "block_smoker_top.png"; smoker.bottom = "block_smoker_bottom.png";
            Block(smoker, 3.5f, "pickaxe", 0, null, "stone");
            // Stack size 1; height 0.5625 is 9/16 of a block.
            var bed = Add("white_bed", "Cama Branca", "block_white_bed_head_east.png", McKind.Block, 1);
            bed.top = "block_white_bed_head_up.png"; bed.bottom = "block_bed_down.png"; bed.height = 0.5625f; bed.cutout = true;
            Block(bed, 0.2f, null, -1, null, "wood");
            // Looked up by key again rather than kept from the Block call; the null check matters
            // only if the key was never added.
            var coalOre = Get("coal_ore"); if (coalOre != null) { coalOre.xpMin = 0; coalOre.xpMax = 2; }
            var diamondOre = Get("diamond_ore"); if (diamondOre != null) { diamondOre.xpMin = 3; diamondOre.xpMax = 7; }

            // Runs after every Add, so all items are covered; index 0 is the null placeholder.
            foreach (var it in All)
            {
                if (it == null) continue;
                var key = it.key;
                // Matches swords, and tools with a non-null toolType other than bow or shield; the
                // prefix chain picks the value, so golden_axe gets 22 and wooden_sword gets 15.
                // Armor gets leather 15, iron 9, golden 25 and anything else (diamond) 10. Bow and
                // book get 1, and every other item stays at 0.
                if (it.kind == McKind.Sword || (it.kind == McKind.Tool && it.toolType != null && it.toolType != "bow" && it.toolType != "shield"))
                    it.enchantability = key.StartsWith("wooden") ? 15 : key.StartsWith("stone") ? 5 : key.StartsWith("iron") ? 14 : key.StartsWith("golden") ? 22 : key.StartsWith("diamond") ? 10 : key.StartsWith("netherite") ? 15 : 0;
                else if (it.kind == McKind.Armor && it.armorMat != "elytra")
                    it.enchantability = it.armorMat == "leather" ? 15 : it.armorMat == "iron" ? 9 : it.armorMat == "golden" ? 25 : 10;
                else if (key == "bow" || key == "book")
                    it.enchantability = 1;
            }
        }

        /// <summary>Sets a block's hardness, harvest tool and level, drop and sound.</summary>
        static McItem Block(McItem it, float hardness, string tool, int level, string drop, string sound)
        {
            it.hardness = hardness;
            it.harvestTool = tool;
            it.harvestLevel = level;
            it.drop = drop;
            it.sound = sound;
            // Returns the same item so calls can chain, as lapis_ore and bookshelf do.
            return it;
        }

        /// <summary>
        /// Returns null for 0, for negative ids and for ids past the end, so id 0, which McStack
        /// treats as empty, resolves to no item.
        /// </summary>
        public static McItem Get(int id) => id > 0 && id < All.Count ? All[id] : null;
        public static McItem Get(string key) => byKey.TryGetValue(key, out var it) ? it : null;
        /// <summary>
        /// Unknown keys map to 0, the empty id.
        /// </summary>
        public static short Id(string key) { var it = Get(key); return it != null ? it.id : (short)0; }

        /// <summary>
        /// Keyed by id; an entry is stored even when its mesh or material came back null, so a
        /// failed build is never retried.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, (Mesh, Material)> visuals = new System.Collections.Generic.Dictionary<int, (Mesh, Material)>();
        /// <summary>The 3D mesh + material an item/block is drawn with: a cube with its side, top and bottom
        /// textures for blocks, a thin extruded sprite for items.</summary>
        public static bool Visual(int id, out Mesh mesh, out Material mat)
        {
            // Cleared first so the early false return for an unknown id leaves both outputs null.
            mesh = null; mat = null;
            var it = Get(id);
            if (it == null) return false;
            if (!visuals.TryGetValue(id, out var v))
            {
                if (it.kind == McKind.Block)
                {
                    // Missing faces fall back: the top defaults to the side texture, and the
                    // bottom to the top, then the side. Sand gets all three faces from its side
                    // texture; oak_log gets side, ring, ring.
                    var tex = SteveModel.CubeAtlas(it.tex, it.top ?? it.tex, it.bottom ?? it.top ?? it.tex);
                    // No material is made when the atlas comes back empty; the item key goes into
                    // the material name.
                    var m = tex ? SteveModel.MakeMaterial(tex, "matSteveBlock_" + it.key, it.cutout) : null;
                    if (m && it.tint != Color.white && m.HasProperty("_Color")) m.SetColor("_Color", it.tint);
                    // Every block uses the same 1-unit cube call, whatever its height field says.
                    v = (SteveModel.BlockMesh(1f), m);
                }
                else
                {
                    // Anything that is not a block is resolved through SteveItems by its tex
                    // filename.
                    SteveItems.Get(it.tex, out var sm, out var sma);
                    v = (sm, sma);
                }
                visuals[id] = v;
            }
            mesh = v.Item1; mat = v.Item2;
            // True only when both exist; Unity objects test false when they are null or destroyed.
            return mesh && mat;
        }
    }
}
