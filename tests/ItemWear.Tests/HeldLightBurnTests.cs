/*
 * Held lights: a lit torch, candle, switched-on flashlight or gun flashlight
 * burns down once per drain interval over the host's frames, goes out with its cvar set and its
 * flame and light hidden when empty with no fuel, refills from fuel in the bag or toolbelt (and
 * may jam doing so), and adds nothing to the stealth light level once depleted. Also the rules
 * these rest on: interval catch-up, fuel order and amount, toggle against untoggled lights, jam.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ItemWear.Tests
{
    /// <summary>
    /// Each test builds a fresh player through TestHost, holds a light made by HoldLight with
    /// property pairs from Burn10Of30 or Burn, moves the host clock with GameHost.Frame or
    /// RunSeconds, then checks the item's UseTimes and Activated, the player's cvars, whether the
    /// held model still shines, and how much fuel is left. The helpers share nextTag, which gives
    /// every held item a name no earlier call used. Fuel counts are read through Carried, which
    /// adds the toolbelt and the bag together, and model visibility through Shines.
    /// </summary>
    public class HeldLightBurnTests
    {
        /// <summary>
        /// Appended to every item name HoldLight asks TestHost for, so each call gets names, and
        /// properties, that no earlier call in any test used.
        /// </summary>
        private static int nextTag;

        /// <summary>Drain 10 per 1 s and 30 uses, on the kind's default fuel, which a new player lacks.</summary>
        private static readonly string[] Burn10Of30 =
        {
            "LightDrainPerTick", "10", "LightDrainInterval", "1", "DegradationMax", "30"
        };

        /// <summary>
        /// The last row passes no properties and expects the defaults: 100 per tick up to 600.
        /// </summary>
        [Theory]
        [InlineData("torch", true, 10f, 30f)]
        [InlineData("candle", true, 10f, 30f)]
        [InlineData("flashlight", true, 10f, 30f)]
        [InlineData("gun", true, 10f, 30f)]
        [InlineData("torch", false, 100f, 600f)]
        public void LitHeldLightBurnsOncePerIntervalUpToItsMax(string kind, bool withProperties, float perTick, float max)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue light = HoldLight(player, kind, true, withProperties ? Burn10Of30 : new string[0]);

            // The first frame drains once at once, before any interval has passed.
            GameHost.Frame();
            Assert.Equal(perTick, light.UseTimes);
            Assert.Equal(1f, player.GetCVar("$LightDrainPerSecond"));
            // 0.9 s is under one interval, so there is still only one drain.
            GameHost.RunSeconds(0.9f);
            Assert.Equal(perTick, light.UseTimes);
            // At 1.5 s in total the second whole interval has passed.
            GameHost.RunSeconds(0.6f);
            Assert.Equal(2 * perTick, light.UseTimes);
            // This runs past the time needed to reach max (4 s for 10/30, 7 s for 100/600), so
            // UseTimes must stop at max and not overshoot.
            GameHost.RunSeconds(max / perTick + 1f);
            Assert.Equal(max, light.UseTimes);
        }

        [Theory]
        [InlineData("torch", null, "TorchOff")]
        [InlineData("candle", null, "CandleOff")]
        [InlineData("flashlight", null, "HeldFlashlightOff")]
        [InlineData("gun", null, "GunFlashlightOff")]
        [InlineData("oilLamp", "candle", "CandleOff")]
        public void EmptyLightWithNoFuelGoesOutAndStaysDark(string kind, string lightKind, string cvar)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            // The oilLamp row has no kind of its own, so LightKind candle is what makes it expect
            // the CandleOff cvar; Burn still includes the 10/30 drain.
            ItemValue light = HoldLight(player, kind, true, lightKind == null ? Burn10Of30 : Burn("LightKind", lightKind));
            Transform model = player.inventory.HeldModel();
            Assert.True(Shines(model));

            // Drains at 0, 1 and 2 s bring 30 uses to the max, and with no fuel carried the light
            // goes out.
            GameHost.RunSeconds(4f);
            Assert.Equal(30f, light.UseTimes);
            Assert.False(light.Activated);
            Assert.Equal(1f, player.GetCVar(cvar));
            Assert.False(Shines(model));
            // Two more seconds must not relight it.
            GameHost.RunSeconds(2f);
            Assert.False(Shines(model));
        }

        [Theory]
        [InlineData("torch")]
        [InlineData("candle")]
        public void LateUpdateHidesTheFlameOfANewModelOfAnEmptyLight(string kind)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            HoldLight(player, kind, true, Burn10Of30);
            GameHost.RunSeconds(4f);

            // A new lit model stands in for the held one after the light has already gone out.
            Transform model = LitModel(kind);
            player.inventory.SetHeldModel(model);
            // The clock moves but no GameHost frame runs, so hiding the flame is left to the
            // direct LateUpdate call.
            Time.Advance(0.25f);
            player.LateUpdate();
            Assert.False(Shines(model));
        }

        [Fact]
        public void EmptyTorchRefillsFromCarriedFuelUntilTooLittleIsLeft()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue cloth = new ItemValue(TestHost.Item("clothBurn").Id);
            // Each refill takes two cloths, and three are carried, so there is fuel for one refill
            // only.
            ItemValue torch = HoldLight(player, "torch", true, Burn("LightFuelItem", "clothBurn", "LightFuelAmount", "2"));
            player.bag.SetSlot(0, new ItemStack(cloth.Clone(), 2));
            player.inventory.SetItem(1, new ItemStack(cloth.Clone(), 1));

            GameHost.Frame();
            // Drains at 1 s and 2 s reach 30, the refill takes two cloths and sets UseTimes back
            // to 0, and one cloth is left.
            GameHost.RunSeconds(2.5f);
            Assert.Equal(0f, torch.UseTimes);
            Assert.Equal(1, Carried(player, cloth));
            Assert.Equal(0f, player.GetCVar("TorchOff"));

            // Drains at 3, 4 and 5 s empty it again, and the one cloth left is less than the
            // amount of 2, so the torch goes out and keeps that cloth.
            GameHost.RunSeconds(4f);
            Assert.Equal(30f, torch.UseTimes);
            Assert.False(torch.Activated);
            Assert.Equal(1f, player.GetCVar("TorchOff"));
            Assert.Equal(1, Carried(player, cloth));
        }

        [Fact]
        public void LightEmptiedAgainWithinTheRefuelCooldownRefillsOnceItPasses()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue cloth = new ItemValue(TestHost.Item("clothCooldown").Id);
            // At 30 per half second, each tick empties the 30-use torch outright, so it is empty
            // again right after every refill.
            ItemValue torch = HoldLight(player, "torch", true,
                Burn("LightDrainPerTick", "30", "LightDrainInterval", "0.5", "LightFuelItem", "clothCooldown"));
            player.bag.SetSlot(0, new ItemStack(cloth.Clone(), 2));

            // Both cloths are expected to be spent within 3 s.
            GameHost.RunSeconds(3f);
            Assert.Equal(0, Carried(player, cloth));
        }

        [Theory]
        [InlineData("RealismRefuelBreakChance", "100%", null, true)]
        [InlineData("BreakChance", "1", "Jammed, repair it.", true)]
        [InlineData("RealismRefuelBreakChance", "0", null, false)]
        public void RefuelRollsTheBreakChanceAndAJammedLightTakesNoFuel(string key, string chance, string localized, bool jams)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue cloth = new ItemValue(TestHost.Item("clothJam").Id);
            ItemValue torch = HoldLight(player, "torch", true, Burn("LightFuelItem", "clothJam", key, chance));
            torch.UseTimes = 30f;
            player.bag.SetSlot(0, new ItemStack(cloth.Clone(), 3));
            if (localized != null)
            {
                Localization.Entries["ttItemNeedsRepair"] = localized;
            }
            try
            {
                GameHost.RunSeconds(0.5f);
            }
            finally
            {
                // Removing the entry in finally keeps the custom text from leaking into later
                // tests, even if the run throws.
                Localization.Entries.Remove("ttItemNeedsRepair");
            }

            // One cloth goes whether or not the roll jams.
            Assert.Equal(2, Carried(player, cloth));
            if (!jams)
            {
                // Without a jam, the refill reset UseTimes to 0 and one tick has drained it by 10.
                Assert.Equal(10f, torch.UseTimes);
                Assert.Empty(GameManager.Instance.Tooltips);
                return;
            }
            // With no localized entry, the built-in text is shown.
            Assert.Equal(new[] { localized ?? "Item jammed. Repair required." }, GameManager.Instance.Tooltips);
            // A jammed torch stays empty, goes out and takes none of the two cloths left.
            GameHost.RunSeconds(2f);
            Assert.Equal(30f, torch.UseTimes);
            Assert.False(torch.Activated);
            Assert.Equal(1f, player.GetCVar("TorchOff"));
            Assert.Equal(2, Carried(player, cloth));
        }

        [Theory]
        [InlineData("flashlight", false, 0.5f)]
        [InlineData("flashlight", true, 0f)]
        [InlineData("torch", false, 0.5f)]
        [InlineData("torch", true, 0f)]
        public void DepletedHeldLightAddsNothingToTheLightLevel(string kind, bool depleted, float level)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            // The torch is marked always active and the flashlight activatable; both are set true,
            // so the only thing that differs between rows is UseTimes.
            string shinesWhen = kind == "torch" ? "AlwaysActive" : "Activatable";
            ItemValue light = HoldLight(player, kind, true, Burn("LightValue", "0.5", shinesWhen, "true"));
            // 29 of 30 uses still gives the full 0.5, and only exactly 30 gives 0.
            light.UseTimes = depleted ? 30f : 29f;

            Assert.Equal(level, player.inventory.GetLightLevel());
        }

        /// <summary>
        /// After the first drain, a 0.5 s frame adds nothing and a 3.5 s frame adds three whole
        /// intervals, 30. A 40 s frame stops at ten intervals, 100; the 1000 max keeps that cap
        /// from hiding it.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 0f)]
        [InlineData(3.5f, 30f)]
        [InlineData(40f, 100f)]
        public void LongFrameDrainsEachWholeIntervalUpToTenAtOnce(float frameSeconds, float drained)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue torch = HoldLight(player, "torch", true, Burn("DegradationMax", "1000"));
            GameHost.Frame();

            GameHost.Frame(frameSeconds);
            Assert.Equal(10f + drained, torch.UseTimes);
        }

        /// <summary>
        /// Oil is listed first and costs 2, fat costs 1. With 3 oil, two oil go and the fat is
        /// untouched. With only 1 oil, oil is skipped and one fat goes.
        /// </summary>
        [Theory]
        [InlineData(3, 5, 1, 5)]
        [InlineData(1, 5, 1, 4)]
        public void RefillTakesTheFirstListedFuelCarriedInItsAmount(int oil, int fat, int oilLeft, int fatLeft)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue oilValue = new ItemValue(TestHost.Item("oilOrder").Id);
            ItemValue fatValue = new ItemValue(TestHost.Item("fatOrder").Id);
            ItemValue torch = HoldLight(player, "torch", true,
                Burn("LightFuelItems", "oilOrder;fatOrder", "LightFuelAmount", "2,1"));
            torch.UseTimes = 30f;
            // The fuels sit in different places, oil in the toolbelt and fat in the bag, so the
            // order comes from the list, not from where each one is carried.
            player.inventory.SetItem(1, new ItemStack(oilValue, oil));
            player.bag.SetSlot(0, new ItemStack(fatValue, fat));

            GameHost.Frame();
            Assert.Equal(0f, torch.UseTimes);
            Assert.Equal(oilLeft, Carried(player, oilValue));
            Assert.Equal(fatLeft, Carried(player, fatValue));
        }

        [Theory]
        [InlineData("flashlight", null, false)]
        [InlineData("gun", null, false)]
        [InlineData("torch", null, true)]
        [InlineData("torch", "true", false)]
        public void SwitchedOffLightBurnsAndRefillsOnlyWhenItNeedsNoToggle(string kind, string requiresToggle, bool burns)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemValue cloth = new ItemValue(TestHost.Item("clothToggle").Id);
            ItemValue light = HoldLight(player, kind, false, requiresToggle == null
                ? Burn("LightFuelItem", "clothToggle")
                : Burn("LightFuelItem", "clothToggle", "RequiresToggle", requiresToggle));

            // A light that burns drains at 0 and 1 s, 20 in all.
            GameHost.RunSeconds(1.5f);
            Assert.Equal(burns ? 20f : 0f, light.UseTimes);
            light.UseTimes = 30f;
            // Given one cloth and set to empty, only a light that burns takes the cloth and
            // refills to 0.
            player.bag.SetSlot(0, new ItemStack(cloth, 1));
            GameHost.Frame();
            Assert.Equal(burns ? 0 : 1, Carried(player, cloth));
            Assert.Equal(burns ? 0f : 30f, light.UseTimes);
        }

        /// <summary>The drain 10 per 1 s, 30 uses properties, followed by more that may override them.</summary>
        private static string[] Burn(params string[] more)
        {
            return Burn10Of30.Concat(more).ToArray();
        }

        /// <summary>How many of an item the player carries in the toolbelt and the bag.</summary>
        private static int Carried(EntityPlayerLocal player, ItemValue item)
        {
            // The sum lets the tests ignore which of the two places the fuel was taken from.
            return player.inventory.GetItemCount(item) + player.bag.GetItemCount(item);
        }

        /// <summary>True while a light under the model shines or a flame under it plays.</summary>
        private static bool Shines(Transform model)
        {
            // The true argument includes inactive children, and the activeInHierarchy check then
            // counts a light under a deactivated parent as dark.
            foreach (Light l in model.GetComponentsInChildren<Light>(true))
            {
                if (l.enabled && l.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            // A flame counts only while its particle system is playing and active in the
            // hierarchy.
            foreach (ParticleSystem ps in model.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.isPlaying && ps.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A held model as the host builds it for an item: a light and a playing flame.</summary>
        private static Transform LitModel(string name)
        {
            Transform root = new GameObject(name).transform;
            // The child names match the ones ShowLight looks up on a held model.
            TestHost.Child(root, "lightSource").gameObject.AddComponent<Light>();
            TestHost.Child(root, "Flames").gameObject.AddComponent<ParticleSystem>().Play();
            return root;
        }

        /// <summary>
        /// Holds a fresh light of a kind (torch, candle, flashlight, a gun with a flashlight mod, or
        /// any other name, which then needs a LightKind) and returns the item value that burns:
        /// the held item or the gun's mod. A toggle light's model shows its light only while it is
        /// switched on.
        /// </summary>
        private static ItemValue HoldLight(EntityPlayerLocal player, string kind, bool on, params string[] props)
        {
            string tag = "Burn" + nextTag++;
            if (kind == "gun")
            {
                // Only the mod gets the burn properties and the switch state, and the gun itself
                // is held switched on, so the mod's state alone decides the row.
                ItemClass mod = TestHost.Item("modGunFlashlight" + tag, props);
                ItemValue modValue = new ItemValue(mod.Id) { Activated = on };
                TestHost.Hold(player, TestHost.Item("gunPistol" + tag), true).modifications = new[] { modValue };
                ShowLight(player, on);
                return modValue;
            }

            // Names other than flashlight and torch are used as they stand, such as candle or
            // oilLamp.
            string name = kind == "flashlight" ? "meleeToolFlashlight02" : kind == "torch" ? "meleeToolTorch" : kind;
            ItemValue held = TestHost.Hold(player, TestHost.Item(name + tag, props), on);
            // Torches and candles keep their flame; only a flashlight's model is made a toggle
            // light's.
            if (kind == "flashlight")
            {
                ShowLight(player, on);
            }
            return held;
        }

        /// <summary>
        /// Makes the held model a toggle light's: no flame, and a light shown only while the item
        /// is switched on, as the host shows it.
        /// </summary>
        private static void ShowLight(EntityPlayerLocal player, bool on)
        {
            Transform model = player.inventory.HeldModel();
            // A toggle light's model has no flame, so Shines depends only on the light.
            Object.Destroy(model.Find("Flames").gameObject);
            // Setting the light object's active state to the switch state makes Shines follow it.
            model.Find("lightSource").gameObject.SetActive(on);
        }
    }
}
