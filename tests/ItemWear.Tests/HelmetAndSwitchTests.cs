/*
 * Helmet light and night vision: a light mod on a worn helmet drains while switched on,
 * refills from carried fuel and otherwise goes out with its HeadLight part or NightVision screen
 * effect off. Switch-on gate: the radial menu leaves an empty light with no fuel, or a jammed
 * one, off and says why, switches it on when fuel is carried, and toggles burning-shaft mods
 * itself. Also the helmet rules: fuel order and amount, jam on refuel, interval catch-up, no
 * drain while off.
 */
using UnityEngine;
using Xunit;

namespace ItemWear.Tests
{
    /// <summary>
    /// Each test builds a fresh player through TestHost, wears or holds one light, runs the host's
    /// frames for set amounts of game time and then reads the result back from the item (UseTimes,
    /// Activated), the player's cvars, carried stacks and the tooltips GameManager collected.
    /// </summary>
    public class HelmetAndSwitchTests
    {
        [Fact]
        public void HelmetLightDrainsRefillsFromBagThenGoesOut()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass fat = TestHost.Item("fatJ5a");
            // Max 60 at 20 uses per 1 s interval means three intervals empty the lamp; a refill
            // costs 2 fat, so the 3 fat carried pay for one refill and leave 1.
            ItemValue lamp = Wear(player, 0, TestHost.Item("modArmorHelmetLightJ5a", "LightDrainPerTick", "20",
                "LightDrainInterval", "1", "LightFuelItem", "fatJ5a", "LightFuelAmount", "2", "DegradationMax", "60"));
            Transform headLight = TestHost.Child(player.transform, "HeadLight");
            player.bag.SetSlot(0, new ItemStack(new ItemValue(fat.Id), 3));

            // 1.5 s holds one whole interval: 20 uses.
            GameHost.RunSeconds(1.5f);
            Assert.Equal(20f, lamp.UseTimes);
            // Two more seconds reach 60, the maximum; the refill takes 2 fat and resets to 0 while
            // the light stays on.
            GameHost.RunSeconds(2f);
            Assert.Equal(0f, lamp.UseTimes);
            Assert.Equal(1, player.bag.GetItemCount(new ItemValue(fat.Id)));
            Assert.Equal(0f, player.GetCVar("HelmetLightOff"));
            Assert.True(headLight.gameObject.activeSelf);

            // Four more seconds empty it again; the single fat left is less than the 2 a refill
            // needs, so none is taken, UseTimes stays at 60 and the light goes out.
            GameHost.RunSeconds(4f);
            Assert.False(lamp.Activated);
            Assert.Equal(60f, lamp.UseTimes);
            Assert.Equal(1f, player.GetCVar("HelmetLightOff"));
            Assert.False(headLight.gameObject.activeSelf);
            Assert.Equal(1, player.bag.GetItemCount(new ItemValue(fat.Id)));
        }

        [Fact]
        public void NightVisionWithDefaultsDrainsAndGoesOutWithoutFuel()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            // The mod sits in a helmet in equipment slot 8 with no properties, so drain, interval
            // and maximum all come from defaults.
            ItemValue nvg = Wear(player, 8, TestHost.Item("modArmorNightVisionJ5b"));
            // The effect starts at full intensity so the test can see the mod set it to 0 once it
            // runs out.
            player.ScreenEffectManager.SetScreenEffect("NightVision", 1f, 0f);

            // Under the defaults 2.5 s give 400 uses; by 4 s the count stops at 600 and, with no
            // fuel carried, NVGOff becomes 1.
            GameHost.RunSeconds(2.5f);
            Assert.Equal(400f, nvg.UseTimes);
            GameHost.RunSeconds(1.5f);
            Assert.False(nvg.Activated);
            Assert.Equal(600f, nvg.UseTimes);
            Assert.Equal(1f, player.GetCVar("NVGOff"));
            Assert.Equal(0f, player.ScreenEffectManager.Intensity["NightVision"]);
        }

        [Fact]
        public void HelmetRefillTakesTheFirstFuelCarriedInItsAmountAndNeedsTheWholeAmount()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass oil = TestHost.Item("oilJ5c");
            ItemClass fat = TestHost.Item("fatJ5c");
            // Fuel names and amounts pair by position: oil costs 3 a refill, fat costs 2.
            ItemValue lamp = Wear(player, 0, TestHost.Item("modArmorHelmetLightJ5c", "LightFuelItems", "oilJ5c,fatJ5c",
                "LightFuelAmount", "3,2", "DegradationMax", "50"));
            lamp.UseTimes = 50f;
            player.bag.SetSlot(0, new ItemStack(new ItemValue(oil.Id), 2));
            player.inventory.SetItem(5, new ItemStack(new ItemValue(fat.Id), 3));

            // Oil is listed first but only 2 are carried, short of its 3, so it is left untouched;
            // fat in the toolbelt has 3, so 2 are taken and 1 left.
            GameHost.Frame();
            Assert.Equal(0f, lamp.UseTimes);
            Assert.Equal(2, player.bag.GetItemCount(new ItemValue(oil.Id)));
            Assert.Equal(1, player.inventory.GetItemCount(new ItemValue(fat.Id)));

            // Spent again with 2 oil and 1 fat, neither fuel has its whole amount: the lamp
            // switches off at 50 and takes no partial stack.
            lamp.UseTimes = 50f;
            GameHost.RunSeconds(2f);
            Assert.False(lamp.Activated);
            Assert.Equal(50f, lamp.UseTimes);
            Assert.Equal(2, player.bag.GetItemCount(new ItemValue(oil.Id)));
            Assert.Equal(1, player.inventory.GetItemCount(new ItemValue(fat.Id)));
        }

        [Fact]
        public void HelmetRefuelCanJamTheLampAndAJammedLampTakesNoMoreFuel()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass fat = TestHost.Item("fatJ5d");
            // A 100% break chance makes the first refuel jam the lamp; with no amount given a
            // refuel costs 1 fat, as the counts below show.
            ItemValue lamp = Wear(player, 0, TestHost.Item("modArmorHelmetLightJ5d", "LightFuelItem", "fatJ5d",
                "RealismRefuelBreakChance", "100%"));
            lamp.UseTimes = 600f;
            player.inventory.SetItem(3, new ItemStack(new ItemValue(fat.Id), 5));
            GameManager.Instance.Tooltips.Clear();

            // Over 3 s of frames only one fat is used and one tooltip shown: once jammed the lamp
            // stays off at 600 and later frames take nothing more.
            GameHost.RunSeconds(3f);
            Assert.Equal(new[] { "Item jammed. Repair required." }, GameManager.Instance.Tooltips);
            Assert.False(lamp.Activated);
            Assert.Equal(600f, lamp.UseTimes);
            Assert.Equal(1f, player.GetCVar("HelmetLightOff"));
            Assert.Equal(4, player.inventory.GetItemCount(new ItemValue(fat.Id)));
        }

        [Fact]
        public void HelmetDrainCatchesUpWholeIntervalsAtMostTenAndNotWhileSwitchedOff()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue lamp = Wear(player, 0, TestHost.Item("modArmorHelmetLightJ5e", "LightDrainPerTick", "1",
                "LightDrainInterval", "1", "DegradationMax", "100"));

            // The first frame sets the starting time for drain; the 2.5 s frame then counts two
            // whole 1 s intervals, 2 uses.
            GameHost.Frame();
            GameHost.Frame(2.5f);
            Assert.Equal(2f, lamp.UseTimes);
            // The 0.5 s left over is not carried: with it, 0.6 s more would make 1.1 s and a third
            // use, yet the count stays at 2.
            GameHost.Frame(0.6f);
            Assert.Equal(2f, lamp.UseTimes);
            // A 25 s frame holds 25 intervals but the catch-up is capped at 10: 2 + 10 = 12.
            GameHost.Frame(25f);
            Assert.Equal(12f, lamp.UseTimes);

            // Time spent switched off is not charged later: 0.5 s after switch-on it still reads
            // 12, at 1.1 s one interval has passed and it reads 13.
            lamp.Activated = false;
            GameHost.RunSeconds(5f);
            lamp.Activated = true;
            GameHost.RunSeconds(0.5f);
            Assert.Equal(12f, lamp.UseTimes);
            GameHost.RunSeconds(0.6f);
            Assert.Equal(13f, lamp.UseTimes);
        }

        [Fact]
        public void RadialKeepsAnEmptyFlashlightOffWithoutFuelAndSwitchesItOnWithFuel()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass paint = TestHost.Item("paintJ6a");
            // Activatable puts it in the radial; it starts off, so the pick is a switch-on
            // attempt.
            ItemValue light = TestHost.Hold(player, TestHost.Item("meleeToolFlashlight02J6a", "Activatable", "true",
                "LightFuelItem", "paintJ6a", "DegradationMax", "50"), activated: false);
            light.UseTimes = 50f;

            Assert.Equal("meleeToolFlashlight02J6a: out of fuel. Need 1x paintJ6a.", PickInRadial(player, 0));
            Assert.False(light.Activated);

            // One paint covers the amount of 1 the tooltip named; the pick shows no tooltip and
            // switches on, and the frames after it refill to 0 and use the paint.
            player.bag.SetSlot(2, new ItemStack(new ItemValue(paint.Id), 1));
            Assert.Null(PickInRadial(player, 0));
            Assert.True(light.Activated);
            GameHost.RunSeconds(0.5f);
            Assert.Equal(0f, light.UseTimes);
            Assert.Equal(0, player.bag.GetItemCount(new ItemValue(paint.Id)));
        }

        [Theory]
        [InlineData("jammed", "meleeToolFlashlight02J6jammed is broken. Repair it to use again.")]
        [InlineData("battery", "meleeToolFlashlight02J6battery: battery empty. Need 1x resource9VBatteryJ6.")]
        [InlineData("localized", "Need 1x fuelJ6 for meleeToolFlashlight02J6localized")]
        [InlineData("helmet", "modArmorHelmetLightJ6helmet: out of fuel. Need 1x resourceAnimalFat.")]
        public void RadialSaysWhyALightStaysOff(string why, string tooltip)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            // Only the helmet case wears its light; it has no LightFuelItem, so its tooltip names
            // resourceAnimalFat. The battery case's fuel item changes the wording to "battery
            // empty".
            ItemValue light = why == "helmet"
                ? Wear(player, 0, TestHost.Item("modArmorHelmetLightJ6" + why, "Activatable", "true"), false)
                : TestHost.Hold(player, TestHost.Item("meleeToolFlashlight02J6" + why, "Activatable", "true",
                    "LightFuelItem", why == "battery" ? "resource9VBatteryJ6" : "fuelJ6"), activated: false);
            // 600 uses spent leaves every case empty, as in the jam test where 600 also needed a
            // refill.
            light.UseTimes = 600f;
            if (why == "jammed")
            {
                // A jammed light keeps the jam flag in its metadata; fuel is carried all the same.
                light.SetMetadata("HnWatchMechFault", 1, "int");
                // Fuel is carried, so the message can come only from the jam flag.
                player.bag.SetSlot(0, new ItemStack(new ItemValue(TestHost.Item("fuelJ6").Id), 5));
            }
            if (why == "localized")
            {
                // {0} is filled with the item name and {1} with amount and fuel, as the expected
                // string shows.
                Localization.Entries["ttLightFuelEmptyNeed"] = "Need {1} for {0}";
            }

            // The entry lives in a shared static table; finally removes it even when the assert
            // fails, so later tests see the default text.
            try
            {
                Assert.Equal(tooltip, PickInRadial(player, 0));
            }
            finally
            {
                Localization.Entries.Remove("ttLightFuelEmptyNeed");
            }
            Assert.False(light.Activated);
        }

        [Fact]
        public void BurningShaftIsRefilledAndToggledByTheModItself()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass gas = TestHost.Item("gasJ6c");
            ItemValue shaft = new ItemValue(TestHost.Item("modMeleeClubBurningShaftJ6c", "Activatable", "true",
                "LightFuelItem", "gasJ6c", "DegradationMax", "50").Id) { UseTimes = 50f };
            // The club has no light properties; radial entry 0 is the shaft mod on it, and the
            // tooltip names the mod.
            TestHost.Hold(player, TestHost.Item("meleeClubJ6c"), activated: false).modifications = new[] { shaft };

            Assert.Equal("modMeleeClubBurningShaftJ6c: out of fuel. Need 1x gasJ6c.", PickInRadial(player, 0));
            Assert.False(shaft.Activated);

            player.bag.SetSlot(2, new ItemStack(new ItemValue(gas.Id), 1));
            // With gas carried the pick refuels at once, before any frame runs, switches the mod
            // on, fires onSelfItemActivate and marks the player's stats changed; the next frame
            // sets BurningShaftLit.
            Assert.Null(PickInRadial(player, 0));
            Assert.True(shaft.Activated);
            Assert.Equal(0f, shaft.UseTimes);
            Assert.Equal(0, player.bag.GetItemCount(new ItemValue(gas.Id)));
            Assert.Equal(new[] { MinEventTypes.onSelfItemActivate }, shaft.FiredEvents);
            Assert.True(player.bPlayerStatsChanged);
            GameHost.Frame();
            Assert.Equal(1f, player.GetCVar("BurningShaftLit"));

            // A second pick on the lit shaft switches it off and adds onSelfItemDeactivate as the
            // second fired event.
            PickInRadial(player, 0);
            Assert.False(shaft.Activated);
            Assert.Equal(MinEventTypes.onSelfItemDeactivate, shaft.FiredEvents[1]);
        }

        /// <summary>Puts a helmet carrying the given mod into an equipment slot and returns the mod.</summary>
        private static ItemValue Wear(EntityPlayerLocal player, int slot, ItemClass modClass, bool activated = true)
        {
            // Each mod gets its own helmet class named from the mod's id.
            ItemClass helmet = TestHost.Item("armorHelmet" + modClass.Id);
            // Activated defaults to true, so the helmet tests drain from the first frame.
            ItemValue mod = new ItemValue(modClass.Id) { Activated = activated };
            player.equipment.SetSlotItem(slot, new ItemValue(helmet.Id) { modifications = new[] { mod } });
            return mod;
        }

        /// <summary>
        /// Lets half a second of frames pass (tooltips are throttled), then opens the radial menu's
        /// activatable page and picks an entry; returns the tooltip it showed, or null.
        /// </summary>
        private static string PickInRadial(EntityPlayerLocal player, int index)
        {
            // These frames also run drain and refill, so a light may change before the pick.
            GameHost.RunSeconds(0.5f);
            // Clearing after the wait keeps tooltips from those frames out of the result.
            GameManager.Instance.Tooltips.Clear();
            XUiC_Radial radial = new XUiC_Radial();
            radial.SetActivatableItemData(player);
            radial.handleActivatableItemCommand(index);
            // Assert.Single fails the test if the pick showed more than one tooltip.
            return GameManager.Instance.Tooltips.Count == 0 ? null : Assert.Single(GameManager.Instance.Tooltips);
        }
    }
}
