/*
 * Places crafting stations from the start kit, opens their screens and drives them with clicks at
 * fixed screen positions, reading results from `state` and `screen` output. Run starts each game
 * with a kit and a config setting for the furnace's seconds per item. Station places the held
 * block at cell (2,0,0) and opens it, and MineXp gathers XP before the enchanting and anvil tests.
 * FurnaceStateTests serializes a server furnace into MsgFurnaceState, deserializes it and applies
 * it as a client would, then compares the client copy.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 12-14: furnace/smoker, enchanting table and anvil, placed from the start kit and used
    // through their screens (1280x720, GUI scale 2: panel at 464,194).
    public class StationTests
    {
        /// <summary>
        /// The seconds are written with the invariant culture so 0.5 never becomes "0,5" in the
        /// config.
        /// </summary>
        static string Run(string kit, string script, float smelt = 5f) => Play.Run(script, Play.Kit(kit, "[Sobrevivencia]\nSegundosPorItemNaFornalha = " + smelt.ToString(CultureInfo.InvariantCulture) + "\n"));

        // Click positions: inventory hotbar slot i, furnace input/fuel/output.
        static string Slot(int i) => "click " + (496 + 36 * i) + " 494; ";
        /// <summary>
        /// Furnace input, fuel and output slots, in the same coordinates as Slot, where hotbar slot
        /// i sits at x 496 + 36·i: slot 3 is at 604,494.
        /// </summary>
        const string In = "click 592 244; ", Fuel = "click 592 316; ", Out = "click 712 280; ";
        // Place the held block on the ground at cell (2,0,0) and open it with a Secondary tap.
        const string Station = "aimat 2.4 0 0.48; tap SecondarySkill; wait 0.3; aimat 2.4 0.3 0.48; tap SecondarySkill; wait 0.1; ";
        /// <summary>
        /// Turns "click 532 494; " into "click 532 494 shift; ", a shift-click that moves the whole
        /// stack.
        /// </summary>
        static string Shift(int i) => Slot(i).Replace(";", " shift;");

        // 30 diamond ores placed and mined with the pickaxe (slot 0): at least 90 XP, level 5+.
        static string MineXp() => string.Concat(Enumerable.Repeat("key 2; aimat 2.4 0 0.48; tap SecondarySkill; wait 0.25; key 1; "
            + "aimat 2.4 0.48 0.48; press PrimarySkill; wait 0.6; release PrimarySkill; ", 30)) + "wait 1.5; state; ";
        /// <summary>
        /// Takes the nth "xp level" in the output, so n counts every `state` printed so far,
        /// starting with the one at the end of MineXp.
        /// </summary>
        static int Level(string o, int n) => int.Parse(Regex.Matches(o, @"xp level (\d+)")[n].Groups[1].Value);

        [Fact]
        public void FurnaceSmeltsRawIronIntoIngots()
        {
            // With 1 s per item, the first shift-click on the output 2.5 s in finds two ingots and
            // the second, 1 s later, brings slot 0 to three. Slot 0 is free because the furnace
            // was placed from it.
            var o = Run("furnace,raw_iron:3,coal", "wait 0.2; " + Station + Shift(1) + Shift(2)
                + "wait 0.5; screen; wait 2; click 712 280 shift; state; wait 1; click 712 280 shift; state", 1f);
            Assert.Contains("text \"Fornalha\"", o);
            Assert.Contains("texSteve_gui_furnace_lit.png", o);
            Assert.Contains("texSteve_gui_furnace_burn.png", o);
            Assert.Contains("slot 0 iron_ingot x2\n", o);   // 1 s per item from the config
            Assert.Contains("slot 0 iron_ingot x3\n", o);
        }

        [Fact]
        public void SmokerCooksOnlyFoodTwiceAsFast()
        {
            // Shift-clicked raw iron goes to slot 9 instead of the smoker. It is put into the
            // input by hand and, after 1.5 s with coal in the fuel, picked back unchanged. The
            // coal is picked up and put back whole. The beef then cooks at twice the configured
            // rate.
            var o = Run("smoker,raw_iron,beef:4,coal", "wait 0.2; " + Station + Shift(1) + "state; click 496 378; " + In
                + Shift(3) + "wait 1.5; " + In + "state; " + Slot(1) + Fuel + "state; " + Fuel + Shift(2)
                + "wait 1.2; click 712 280 shift; state", 1f);
            Assert.Contains("screen smoker", o);
            Assert.Contains("slot 9 raw_iron x1", o);      // shift-click doesn't put ore in a smoker
            Assert.Contains("cursor raw_iron x1", o);      // put in by hand, it isn't smelted
            Assert.Contains("cursor coal x1", o);          // and no fuel is burnt for it
            Assert.Contains("slot 0 cooked_beef x2\n", o); // 0.5 s per item
        }

        [Fact]
        public void OutputStopsAtAFullStackOrAnotherItemAndCoalLastsEight()
        {
            // At 0.5 s per item, 64 ingots take 32 s, so after 34 s the output is full and the
            // 65th raw iron waits. Coal lasting 8 items means 66 items (65 iron and one beef) burn
            // ceil(66 / 8) = 9 of the 10 coal, which leaves the one coal the last Fuel click picks
            // up.
            var o = Run("furnace,raw_iron:65,coal:10,beef", "wait 0.2; " + Station + Shift(1) + Shift(3) + "wait 34; "
                + Slot(2) + In + "wait 1; " + Out + "state; " + Slot(1) + "wait 0.6; " + Slot(4) + In + "wait 1; " + Out + "state; "
                + Slot(2) + "wait 0.6; " + Out + "state; " + Slot(4) + Fuel + "state", 0.5f);
            Assert.Contains("cursor iron_ingot x64\n", o);  // a 65th waits in the input
            Assert.Contains("cursor iron_ingot x1\n", o);   // beef waits behind the ingot
            Assert.Contains("cursor cooked_beef x1\n", o);
            Assert.Contains("cursor coal x1\n", o);         // 8 coal for 64, a 9th for the rest
        }

        [Fact]
        public void FurnaceContentsAreThrownWhenBrokenAndClearedEachStage()
        {
            // Breaking the furnace with the pickaxe must throw both its raw iron and itself. A
            // second furnace gets the beef, and after `stage` a furnace placed at the same cell
            // must open with no beef anywhere in the output.
            var o = Run("furnace:3,raw_iron:2,beef,diamond_pickaxe", "wait 0.2; " + Station + Shift(1) + "key Escape; key 4; "
                + "aimat 2.4 0.48 0.48; press PrimarySkill; wait 1; release PrimarySkill; wait 0.3; state; key 1; "
                + Station + Shift(2) + "key Escape; stage; wait 0.2; " + Station + "screen");
            Assert.Contains("drop raw_iron x2", o);
            Assert.Contains("drop furnace x1", o);
            Assert.Contains("text \"Fornalha\"", o);
            Assert.DoesNotContain("item_beef", o);
        }

        [Fact]
        public void EnchantingTableTurnsABookIntoAnEnchantedBook()
        {
            // One lapis is right-clicked into place, so option 2, which wants two, fails. The
            // remaining two lapis are then added, and option 1 takes one lapis and one level.
            var o = Run("diamond_pickaxe,diamond_ore:30,enchanting_table,book,lapis_lazuli:3", "wait 0.2; " + MineXp() + "key 3; "
                + Station + Slot(3) + "click 510 304; " + Slot(4) + "click 550 304 right; click 692 279; click 550 304; screen; click 692 241; key Escape; state");
            var m = Regex.Match(o, @"slot \d enchanted_book x1 \[(\w+):(\d)\]");
            Assert.True(m.Success, o);
            Assert.Contains("texSteve_gui_ench_level_1.png", o);
            // option 2 needed 2 lapis; the hint of option 1 names what the book got, it costs 1 level and 1 lapis
            Assert.Contains("text \"" + SteveEnchant.Name(m.Groups[1].Value, int.Parse(m.Groups[2].Value)) + "\"", o);
            Assert.Equal(Level(o, 0) - 1, Level(o, 1));
            Assert.Contains("lapis_lazuli x2", o);
            // After the last `state` no plain book may remain, because it became the enchanted
            // book.
            Assert.DoesNotContain(" book x1", o.Substring(o.LastIndexOf("> state")));
        }

        [Fact]
        public void BookshelvesInTheRingRaiseCostsAndLevelsAreNeeded()
        {
            // The centre of cell c in metres, with 0.96 m cells: C(−2) = −1.5 × 0.96 = −1.44 and
            // C(2) = 2.4.
            static string C(int c) => ((c + .5) * .96).ToString("0.##", CultureInfo.InvariantCulture);
            static string Put(int x, int z, string y = "0") => "aimat " + C(x) + " " + y + " " + C(z) + "; tap SecondarySkill; wait 0.25; ";
            static string Open(int sword) => "aimat 0.48 0.3 0.48; tap SecondarySkill; wait 0.1; " + Slot(sword) + "click 510 304; screen; ";
            // The player stands at cell (1,0), inside the ring and clear of every shelf placed.
            var s = "tp 1.44 0 0.48; wait 0.2; ";
            // 14 of the 16 ring cells at distance 2 of the table cell (0,0,0), one inner shelf
            foreach (var (x, z) in new[] { (-2, -2), (-2, -1), (-2, 0), (-2, 1), (-2, 2), (-1, -2), (-1, 2), (0, -2), (0, 2), (1, -2), (1, 2), (2, -2), (2, 2), (2, 1), (-1, -1) })
                s += Put(x, z);
            // Option 1 fails at level 0, and Escape returns the sword to slot 1, which is freed
            // when the table is placed. The second Open reads the costs again after one more shelf
            // is placed on top of ring cell (2,2).
            s += "key 2; " + Put(0, 0) + Open(2) + "click 692 241; key Escape; key 1; " + Put(2, 2, "0.96") + Open(1) + "key Escape; state";
            var o = Run("bookshelf:17,enchanting_table,iron_sword", s);
            // The third option's cost is the number printed at y 318 with size 2, once for each
            // opened screen.
            var third = Regex.Matches(o, @"text ""(\d+)"" [\d.]+ 318 size 2").Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(2, third.Count);
            Assert.InRange(third[0], 28, 29);   // 14 shelves: the inner one doesn't count
            Assert.Equal(30, third[1]);         // 15 with one on the upper layer
            Assert.Contains("slot 1 iron_sword x1\n", o);   // level 0 can't take option 1
        }

        [Fact]
        public void AnvilMergesAnEnchantedSwordIntoAPlainOne()
        {
            // Enchants the sword in slot 4 and reads the level afterwards. It then places the
            // anvil at cell (0,0,2), puts the plain sword from slot 5 in the first slot and the
            // enchanted one in the second, and takes the result.
            var o = Run("diamond_pickaxe,diamond_ore:30,enchanting_table,anvil,iron_sword:2,lapis_lazuli", "wait 0.2; " + MineXp()
                + "key 3; " + Station + Slot(4) + "click 510 304; " + Slot(6) + "click 550 304; click 692 241; click 510 304; "
                + Slot(4) + "key Escape; state; key 4; aimat 0.48 0 2.4; tap SecondarySkill; wait 0.3; aimat 0.48 0.48 2.4; "
                + "tap SecondarySkill; wait 0.1; " + Slot(5) + "click 534 304; " + Slot(4) + "click 632 304; screen; click 748 304; key Escape; state");
            var ench = Regex.Match(o, @"slot 4 iron_sword x1 \[(.+)\]").Groups[1].Value;
            var cost = int.Parse(Regex.Match(o, @"Custo: (\d+) niveis").Groups[1].Value);
            // The cost is twice the sum of the enchantment levels: a single level 3 enchantment
            // would cost 6 levels.
            Assert.Equal(2 * SteveEnchant.Parse(ench).Sum(kv => kv.Value), cost);
            Assert.Equal(Level(o, 1) - cost, Level(o, 2));
            var last = o.Substring(o.LastIndexOf("> state"));
            Assert.Contains("slot 1 iron_sword x1 [" + ench + "]", last);
            // The merged sword keeps every enchantment, and the plain sword is used up, so only
            // one iron_sword appears after the last `state`.
            Assert.Single(Regex.Matches(last, "iron_sword"));
        }
    }

    // MsgFurnaceState: what the server's furnace holds reaches the client copy that the screen reads.
    [Collection("InProcess")]
    public class FurnaceStateTests
    {
        [Fact]
        public void TheServersFurnaceReachesTheClientCopy()
        {
            var cell = new UnityEngine.Vector3Int(3, 1, -2);
            var server = new SteveSurvival.Furnace
            {
                input = new McStack(McItems.Id("raw_iron"), 5), fuel = McStack.None,
                output = new McStack(McItems.Id("iron_ingot"), 3), burnLeft = 12f, burnMax = 40f, cook = 0.5f
            };
            var w = new UnityEngine.Networking.NetworkWriter();
            MsgFurnaceState.From(cell, server).Serialize(w);
            var msg = new MsgFurnaceState();
            msg.Deserialize(new UnityEngine.Networking.NetworkReader(w));
            // OnReceived runs with NetworkServer.active false, as on a client. The finally puts
            // the flag back even when OnReceived throws.
            bool server0 = UnityEngine.Networking.NetworkServer.active;
            UnityEngine.Networking.NetworkServer.active = false;
            try { msg.OnReceived(); }
            finally { UnityEngine.Networking.NetworkServer.active = server0; }
            var client = SteveSurvival.At(cell);
            // The fuel is McStack.None, so its count is 0. The floats print as 12, 40 and 0.5.
            Assert.Equal("raw_iron 5 | 0 | iron_ingot 3 | 12 40 0.5", client.input.Item.key + " " + client.input.count + " | " + client.fuel.count
                + " | " + client.output.Item.key + " " + client.output.count + " | " + client.burnLeft + " " + client.burnMax + " " + client.cook);
            // Removes the furnace this test created at cell (3,1,−2).
            SteveSurvival.ClearFurnaces();
        }
    }
}
