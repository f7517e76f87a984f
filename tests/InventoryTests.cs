/*
 * Plays scripted inventory, hotbar, swap-hand and HUD sessions through Play.Run and asserts on the
 * printed `state` and `screen` dumps. The click coordinates follow the slot layout in the class
 * comment. Many tests slice the output between `> state` echoes to check an intermediate state
 * separately from the final one. TooltipRuleTests checks the hover label in-process.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SteveSurvivor.Tests
{
    // Jobs 10 (inventory and hotbar), 11 (swap hands) and 31 (HUD). The inventory screen at 1280x720,
    // UI scale 2: hotbar slot i at 496+36i,494; storage slot 9+9r+c at 496+36c,378+36r; armor slot a
    // at 496,226+36a; off-hand at 634,334; the 2x2 grid at 676+36x,246+36y, its result at 788,266.
    public class InventoryTests
    {
        static string Run(string kit, string script, string cfg = "") =>
            Play.Run("wait 0.1; " + script, Play.Kit(kit, cfg));


        [Fact]
        public void InventoryMovesItemsAndTheHotbarSelectsAndThrows()
        {
            // Trace: the bow is moved from slot 2 to storage slot 9. Key 5 then scroll 1 leaves
            // slot 3 (arrows) selected. G throws one arrow, leaving 47, and Ctrl+G throws the
            // rest.
            var o = Run("bread:6,wooden_sword,bow,arrow:48",
                "key I; state; screen; click 568 494; click 496 378; key I; key 5; scroll 1; key G; state; hold LeftControl; key G; release LeftControl; wait 0.3; state");
            Assert.Contains("screen inventory", o);
            Assert.Contains("texSteve_gui_inventory.png 464 194 352 332", o);
            // This screen dump is taken before the bow is moved, so it is still drawn at slot 2
            // (568-16, 494-16).
            Assert.Contains("texSteve_item_bow.png 552 478 32 32", o);
            Assert.Contains("slot 3 arrow x47", o);
            var end = Play.After(o, "state");
            Assert.Contains("selected 3", end);
            Assert.Contains("slot 9 bow x1", end);
            Assert.DoesNotContain("slot 3 ", end);
            Assert.Contains("drop arrow x1", end);
            Assert.Contains("drop arrow x47", end);
            Assert.Contains("screen none", end);
        }

        [Fact]
        public void StartKitSkipsUnknownAndEmptyEntriesAndSelectsTheFirstNonFood()
        {
            // Bread with a non-numeric count becomes x1, and unknown or zero-count entries are
            // dropped. Spaces around " diamond : 3" are ignored. 70 arrows split into 64 + 6, and
            // bread being food makes iron_sword in slot 1 the selection.
            var o = Run("bread:abc,nothing:5,stone:0,iron_sword, diamond : 3,arrow:70", "state");
            foreach (var line in new[] { "slot 0 bread x1", "slot 1 iron_sword x1", "slot 2 diamond x3", "slot 3 arrow x64", "slot 4 arrow x6", "selected 1" })
                Assert.Contains(line, o);
            Assert.DoesNotContain("stone", o);
            Assert.DoesNotContain("slot 5 ", o);
        }

        [Fact]
        public void LeftAndRightClicksPickPlaceMergeSwapSplitAndThrow()
        {
            // Trace: 120 arrows fill slots 0-1 as 64 + 56, and sticks are in slot 2.
            // Right-clicking 64 takes half, so 32 stay. Dropping 32 on 56 merges to 64 with 24
            // left on the cursor. Right-clicking the sticks with arrows changes nothing.
            // Right-clicking empty slot 3 places one arrow, leaving 23, which a left-click swaps
            // for the 5 sticks. Those go to slot 4, and a right-click takes 3, leaving 2. Outside
            // the panel, right then left throws 1 stick then the other 2.
            var o = Run("arrow:120,stick:5",
                "key I; click 496 494 right; click 532 494; click 568 494 right; click 604 494 right; click 568 494; click 640 494; " +
                "click 640 494 right; mouse 496 494; wait 0.05; screen; click 100 100 right; click 100 100; wait 0.3; state");
            foreach (var line in new[] { "slot 0 arrow x32", "slot 1 arrow x64", "slot 2 arrow x23", "slot 3 arrow x1", "slot 4 stick x2",
                         "drop stick x1", "drop stick x2" })
                Assert.Contains(line, o);
            Assert.DoesNotContain("cursor", Play.After(o, "state"));
            // the cursor holds sticks, so hovering shows no name; an empty cursor shows it
            Assert.DoesNotContain("text \"Flecha\"", Play.After(o, "screen"));
            o = Run("arrow:5", "key I; mouse 496 494; wait 0.05; screen");
            Assert.Contains("text \"Flecha\" 528 476", o);
        }

        [Fact]
        public void ShiftMovesBetweenHotbarAndStorageAndArmorSlotsTakeOnlyMatchingArmor()
        {
            // Trace: shift moves the first helmet to the armor slot, the second helmet to storage
            // 9 and the bread to storage 10. Storage 9 is then shifted back to hotbar slot 0. The
            // boots clicked onto the helmet slot stay on the cursor, and they go into the boots
            // slot (226 + 3*36 = 334). The helmet is then taken out and placed in the off-hand.
            var o = Run("iron_helmet,iron_helmet,bread:6,iron_boots",
                "key I; click 496 494 shift; click 532 494 shift; click 568 494 shift; click 496 378 shift; " +
                "click 604 494; click 496 226; state; click 496 334; click 496 226; click 634 334; wait 0.1; state");
            var mid = o.Substring(o.IndexOf("> state"), o.LastIndexOf("> state") - o.IndexOf("> state"));
            Assert.Contains("cursor iron_boots x1", mid);
            Assert.Contains("armor helmet iron_helmet x1", mid);
            Assert.Contains("sound snd_equip_iron_1.wav", mid);
            var end = Play.After(o, "state");
            foreach (var line in new[] { "slot 0 iron_helmet x1", "slot 10 bread x6", "armor boots iron_boots x1", "offhand iron_helmet x1" })
                Assert.Contains(line, end);
            Assert.DoesNotContain("armor helmet", end);
            Assert.DoesNotContain("cursor", end);
        }

        [Fact]
        public void ClosingReturnsTheGridAndThrowsTheCursorWhenFull()
        {
            // 2240 stone is 35 stacks of 64, so slot 0 is the only slot not full of stone. One log
            // becomes 4 planks, which are left in grid cell (1,0), and the other log goes onto the
            // cursor. Escape returns the planks to slot 0, and with no room left the log is
            // thrown.
            var o = Run("oak_log:2,stone:2240",
                "key I; click 496 494; click 676 246 right; click 496 494; click 788 266; click 712 246; click 496 494; key Escape; wait 0.3; state");
            var end = Play.After(o, "state");
            Assert.Contains("slot 0 oak_planks x4", end);
            Assert.Contains("slot 35 stone x64", end);
            Assert.Contains("drop oak_log x1", end);
            Assert.Contains("screen none", end);
            Assert.DoesNotContain("cursor", end);
        }

        [Fact]
        public void SwapHandsSwapsTheSelectedSlotWithTheOffhandEmptyOrNot()
        {
            // The sword starts selected in slot 1 and is swapped into the empty off-hand. Key 1
            // then selects the bread, and swapping again trades it for the sword.
            var o = Run("bread:6,wooden_sword", "tap SpecialSkill; wait 0.1; state; key 1; tap SpecialSkill; wait 0.1; state");
            var first = o.Substring(o.IndexOf("> state"), o.LastIndexOf("> state") - o.IndexOf("> state"));
            Assert.Contains("offhand wooden_sword x1", first);
            Assert.DoesNotContain("slot 1 ", first);
            var end = Play.After(o, "state");
            Assert.Contains("slot 0 wooden_sword x1", end);
            Assert.Contains("offhand bread x6", end);
            Assert.Contains("held wooden_sword", end);
        }

        [Fact]
        public void HudShowsHotbarSelectionHeldNameXpLevelArmorAndFood()
        {
            // Holds the attack for 3 s on a spawned Lemurian; two kills supply the experience the
            // final dump checks for.
            var kill = "spawn LemurianBody 0 0 2.5; aimat 0 0.8 2.5; press PrimarySkill; wait 3; release PrimarySkill; ";
            // Shift-clicking slot 1 equips the chestplate. The first dump, taken before that and
            // before any kill, must show no armor icons and no xp progress.
            var o = Run("netherite_sword,iron_chestplate", "screen; key I; click 532 494 shift; key I; " + kill + kill + "wait 3; screen");
            var first = o.Substring(o.IndexOf("> screen"), o.LastIndexOf("> screen") - o.IndexOf("> screen"));
            Assert.DoesNotContain("armor_", first);
            Assert.DoesNotContain("progress", first);
            var end = Play.After(o, "screen");
            foreach (var line in new[] { "texSteve_gui_crosshair.png 625 345 30 30", "texSteve_gui_hotbar.png 458 668 364 44",
                         "texSteve_item_netherite_sword.png 464 674 32 32", "texSteve_gui_hotbar_selection.png 456 666 48 46",
                         "text \"Espada de Netherite\"", "texSteve_gui_experience_bar_progress.png 458 654 121.33 10", "text \"1\" 634 642",
                         "texSteve_gui_armor_full.png 490 632", "texSteve_gui_armor_empty.png 506 632", "texSteve_gui_food_full.png 660 632" })
                Assert.Contains(line, end);
            Assert.Equal(3, Regex.Matches(end, "armor_full").Count);
        }

        [Fact]
        public void HudDarkensWhileSleepingToastsThreeSecondsShakesFoodAndHidesWhenDead()
        {
            // The bed is placed, then used to sleep. The dumps in order are: asleep, right after
            // waking, 3 s later, and two taken 0.06 s apart during a fatal fall. The last comes
            // after a second fall, with the player dead.
            var o = Run("white_bed",
                "aimat 0 0 2; tap SecondarySkill; wait 0.3; aimat 0 0.3 2; tap SecondarySkill; wait 1; screen; wait 2.5; screen; wait 3; screen; " +
                "tp 0 300 0; wait 8; screen; wait 0.06; screen; tp 0 300 0; wait 5; state; screen", "[Fome]\nCansaco = 1000\n");
            // Splitting on the `> screen` echo and skipping the text before the first one puts
            // each dump's output at s[0] to s[5].
            var s = o.Split("> screen").Skip(1).ToArray();
            Assert.Contains("white 0 0 1280 720", s[0]);
            Assert.DoesNotContain("crosshair", s[0]);
            Assert.Contains("text \"Voce descansou e recuperou a vida\"", s[1]);
            Assert.Contains("crosshair", s[2]);
            Assert.DoesNotContain("Voce", s[2]);
            // Food icons normally sit at y 632, so an icon at y 630 means the food row is shaking.
            Assert.DoesNotMatch("food_\\w+.png \\d+ 630", s[2]);
            Assert.Matches("food_\\w+.png \\d+ 630", s[3] + s[4]);
            Assert.Contains("dead", s[4]);
            Assert.DoesNotContain(".png", s[5]);
        }
    }

    // The hover tooltip's text: the item's name with its enchantments (SteveEnchant.Label).
    [Collection("InProcess")]
    public class TooltipRuleTests
    {
        [Fact]
        public void TooltipNamesTheItemWithItsEnchantmentsInRomanNumerals()
        {
            var sword = new McStack(McItems.Id("iron_sword"), 1, "sharpness:5,knockback:1");
            Assert.Equal("Espada de Ferro (Afiacao V, Repulsao I)", SteveEnchant.Label(sword));
        }
    }
}
