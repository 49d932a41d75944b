/*
 * Max uses by quality: ItemValue.MaxUseTimes / MaxUseTimesUI of lights read the DegradationMax
 * tier of their quality (600 without one), wall fuel-light block items follow the same list and
 * other items keep the host's value. Quality display: ShowQuality blocks give their item a
 * quality bar and stack 1, light items that want the bar get quality, and flame and wall-fuel
 * items hide their quality number behind the amber bar in the toolbelt and the item info window.
 */
using UnityEngine;
using Xunit;

namespace ItemWear.Tests
{
    public class QualityTests
    {
        /// <summary>
        /// Six max-use values, one per quality tier. Quality q reads entry q−1, clamped into the
        /// list: quality 3 reads 500, quality 0 reads 300, and quality 9 reads 800.
        /// </summary>
        private const string Tiers = "300,400,500,600,700,800";
        /// <summary>
        /// The amber bar colour, written as the "r,g,b,a" text that
        /// CachedStringFormatterXuiRgbaColor produces.
        /// </summary>
        private const string Amber = "232,168,72,255";

        [Fact]
        public void MaxUseTimesReadsTheQualityTierOfLightsAndWallFuelItems()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass torch = TestHost.Item("meleeToolTorch", "DegradationMax", Tiers, "ShowQualityBar", "true");
            // The belt item is later read back as 500, the tier that quality 3 picks from Tiers.
            TestHost.Hold(player, torch, true, 3);
            NewBlock("wallTorchLightPlayer", "DegradationMax", Tiers);
            // The wall item has no DegradationMax of its own; its 500 comes from the block
            // registered with the same name.
            ItemValue wall = new ItemValue(NewBlockItem("wallTorchLightPlayer").Id) { Quality = 3 };
            // The pistol declares DegradationMax too, but it is not a light, so it keeps the 250
            // from DegradationBase.
            ItemClass pistol = TestHost.Item("gunPistol", "DegradationBase", "250", "DegradationMax", Tiers);
            ItemValue gun = new ItemValue(pistol.Id) { Quality = 3 };
            // One gun type with and without a flashlight mod: each keeps its own max, whichever
            // is asked first.
            ItemClass rifle = TestHost.Item("gunRifle", "DegradationBase", "250", "ShowQualityBar", "true");
            // This rifle item has no DegradationMax, so once its flashlight mod makes it count as
            // a light, it falls back to 600. The same rifle without the mod keeps 250.
            ItemValue lit = new ItemValue(rifle.Id) { Quality = 2 };
            lit.modifications = new[] { new ItemValue(TestHost.Item("modGunFlashlight").Id) };
            ItemValue plain = new ItemValue(rifle.Id) { Quality = 2 };
            // One frame lets the per-frame hooks run before any value is read.
            GameHost.Frame();

            ItemValue belt = player.inventory.GetItem(0).itemValue;
            Assert.Equal((500, 500), (belt.MaxUseTimes, belt.MaxUseTimesUI));
            Assert.Equal((500, 500), (wall.MaxUseTimes, wall.MaxUseTimesUI));
            Assert.Equal((250, 250), (gun.MaxUseTimes, gun.MaxUseTimesUI));
            // The lit value is read before the plain one. If the plain one also came out 600, the
            // first answer would be leaking into the second.
            Assert.Equal((600, 250), (lit.MaxUseTimes, plain.MaxUseTimes));
        }

        /// <summary>
        /// Rows cover quality below range (0 reads 300), above range (9 reads 800), a short list (5
        /// clamps to 600), no list at all, and a list holding a non-number. The last row gives the
        /// 600 fallback, not the third entry.
        /// </summary>
        [Theory]
        [InlineData(Tiers, 0, 300)]
        [InlineData(Tiers, 9, 800)]
        [InlineData("300,600", 5, 600)]
        [InlineData(null, 3, 600)]
        [InlineData("300,400,abc,600", 3, 600)]
        public void TierRuleClampsQualityAndFallsBackTo600(string degradationMax, int quality, int expected)
        {
            // A new world is started before the torch is registered, so each row's DegradationMax
            // stands alone.
            TestHost.NewWorld();
            ItemClass torch = degradationMax == null
                ? TestHost.Item("meleeToolTorch", "ShowQualityBar", "true")
                : TestHost.Item("meleeToolTorch", "ShowQualityBar", "true", "DegradationMax", degradationMax);
            ItemValue iv = new ItemValue(torch.Id) { Quality = (ushort)quality };

            // Both the use-time max and its UI value must agree for each row.
            Assert.Equal((expected, expected), (iv.MaxUseTimes, iv.MaxUseTimesUI));
        }

        [Fact]
        public void ShowQualityBlockAndTorchOfQuality3InToolbeltAndInfoWindow()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            NewBlock("candleTableLightPlayer", "ShowQuality", "true");
            // The item asks for a stack of 10. The ShowQuality block beside it should cut that to
            // 1.
            ItemClass candle = NewBlockItem("candleTableLightPlayer", "Stacknumber", "10");
            ItemClass torch = TestHost.Item("meleeToolTorch", "DegradationMax", Tiers, "ShowQualityBar", "true");
            ItemClass pistol = TestHost.Item("gunPistol", "DegradationBase", "250", "ShowQualityBar", "true");
            TestHost.Hold(player, torch, true, 3);
            // The pistol in slot 1 is neither a flame nor a wall-fuel item, so it should show its
            // quality number.
            player.inventory.SetItem(1, new ItemStack(new ItemValue(pistol.Id) { Quality = 3 }, 1));
            GameHost.Frame();

            Assert.True(candle.ShowQualityBar && candle.HasQuality);
            Assert.Equal(1, candle.Stacknumber.Value);
            // For the torch, the quality number and durability text are empty and the bar is
            // amber. The toolbelt and the info window show the same.
            Assert.Equal(new[] { "", "", Amber }, Shown(player.inventory.GetItem(0), false));
            Assert.Equal(new[] { "", "", Amber }, Shown(player.inventory.GetItem(0), true));
            // This checks the bar colour itself, not just the bound text, and formats it the same
            // way the binding does.
            Color32 bar = new XUiC_ItemStack { ItemStack = player.inventory.GetItem(0) }.bindingDurabilityColor();
            Assert.Equal(Amber, new CachedStringFormatterXuiRgbaColor().Format(bar));
            string[] gun = Shown(player.inventory.GetItem(1), false);
            // The first two bindings both read "3" for the pistol, and its bar is not amber.
            Assert.Equal(new[] { "3", "3" }, gun[..2]);
            Assert.NotEqual(Amber, gun[2]);
            Assert.Equal(gun, Shown(player.inventory.GetItem(1), true));
        }

        /// <summary>
        /// In the first row the block does not ask for quality, so the stack stays 10. In the
        /// second the item already asks for the bar, so the block asks for nothing new and the
        /// stack also stays 10.
        /// </summary>
        [Theory]
        [InlineData("false", "false", false, 10)]
        [InlineData("true", "true", true, 10)]
        public void BlockItemInitCapsTheStackOnlyWhenItsBlockNewlyAsksForQuality(
            string showQuality, string itemBar, bool bar, int stack)
        {
            TestHost.NewWorld();
            // The name is suffixed with the row's value, so each row registers its own block and
            // item.
            string name = "cntQualityCrate" + showQuality;
            NewBlock(name, "ShowQuality", showQuality);
            ItemClass crate = NewBlockItem(name, "Stacknumber", "10", "ShowQualityBar", itemBar);

            Assert.Equal((bar, stack), (crate.ShowQualityBar, crate.Stacknumber.Value));
        }

        [Fact]
        public void HasQualityIsRaisedOnlyForLightItemsThatWantTheBar()
        {
            TestHost.NewWorld();
            // The item classes are registered before their blocks ask for quality, so the block's
            // ShowQuality arrives too late to set the candle's bar.
            ItemClass candle = NewBlockItem("candleWallLightPlayerLate");
            ItemClass crate = NewBlockItem("cntQualityCrateLate");
            ItemClass torch = TestHost.Item("meleeToolTorch");
            NewBlock("candleWallLightPlayerLate", "ShowQuality", "true");
            NewBlock("cntQualityCrateLate", "ShowQuality", "true");

            Assert.False(candle.ShowQualityBar);
            // The candle still gets HasQuality. The crate, whose block asks the same, and the
            // torch, which asks for no bar, do not.
            Assert.Equal((true, false, false), (candle.HasQuality, crate.HasQuality, torch.HasQuality));
        }

        [Theory]
        [InlineData("candleHeld", true)]
        [InlineData("modMeleeClubBurningShaft", true)]
        [InlineData("lanternOldPlayer", true)]
        [InlineData("meleeToolFlashlight02", false)]
        public void OnlyFlameAndWallFuelItemsHideTheirQualityNumber(string name, bool hidden)
        {
            TestHost.NewWorld();
            // Names ending in "Player" are registered as block items; the rest as plain items.
            ItemClass ic = name.EndsWith("Player")
                ? NewBlockItem(name, "ShowQualityBar", "true")
                : TestHost.Item(name, "ShowQualityBar", "true");
            ItemStack stack = new ItemStack(new ItemValue(ic.Id) { Quality = 3 }, 1);

            string[] shown = Shown(stack, false);
            // An item counts as hidden only when both texts are empty and the bar is amber. The
            // flashlight row must fail this.
            Assert.Equal(hidden, shown[0] == "" && shown[1] == "" && shown[2] == Amber);
            Assert.Equal(hidden ? "" : "3", shown[1]);
            // The info window must show exactly what the toolbelt slot shows.
            Assert.Equal(shown, Shown(stack, true));
        }

        /// <summary>Registers a block with the given properties under the name.</summary>
        private static Block NewBlock(string name, params string[] keyValues)
        {
            Block block = new Block();
            // The keys and values come in pairs; a trailing key with no value is skipped.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                block.Properties.SetValue(keyValues[i], keyValues[i + 1]);
            }
            return Block.Register(block, name);
        }

        /// <summary>Registers the item class that places the block of the same name.</summary>
        private static ItemClassBlock NewBlockItem(string name, params string[] keyValues)
        {
            ItemClassBlock ic = new ItemClassBlock();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                ic.Properties.SetValue(keyValues[i], keyValues[i + 1]);
            }
            return ItemClass.Register(ic, name);
        }

        /// <summary>
        /// The quality number, durability text and bar colour that a toolbelt slot, or the item
        /// info window, shows for the stack.
        /// </summary>
        private static string[] Shown(ItemStack stack, bool infoWindow)
        {
            // The bindings are read in this order, so the array holds the quality number, then the
            // durability text, then the bar colour.
            string[] names = { "itemcount", "durabilitytext", "durabilitycolor" };
            string[] values = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (infoWindow)
                {
                    // A new window is built for each binding, with its item class taken from the
                    // stack's item value.
                    var window = new XUiC_ItemInfoWindow { itemStack = stack, itemClass = stack.itemValue.ItemClass };
                    window.GetBindingValueInternal(ref values[i], names[i]);
                }
                else
                {
                    new XUiC_ItemStack { ItemStack = stack }.GetBindingValueInternal(ref values[i], names[i]);
                }
            }
            return values;
        }
    }
}
