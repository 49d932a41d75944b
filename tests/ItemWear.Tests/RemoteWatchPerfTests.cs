/*
 * Remote lights, the companion watch and iw_perf through InitMod and the host's own events: a remote player's "...Off" cvars
 * hide the matching light visuals after its live update (at most every 0.5 s per player); the
 * companion watch's delegates answer and strip or restore the watch glow, and switching the held
 * light resets the watch LCD accent; "iw_perf" typed in the console measures and reports the
 * hooks, parses and clamps its argument and runs one measurement at a time.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WatchHud;
using Xunit;

namespace ItemWear.Tests
{
    public class RemoteWatchPerfTests
    {
        /// <summary>
        /// These are the parts checked against the Off cvars. The combo gun's beam is checked
        /// separately, because it has no entry here.
        /// </summary>
        private static readonly string[] Parts = { "Flames", "lightSource", "LaserSight", "HeadLight" };

        /// <summary>Gives a remote player a model with a flame, a light, a laser, a combo gun line and a head light.</summary>
        private static EntityPlayer RemoteWithLights()
        {
            EntityPlayer remote = TestHost.NewRemotePlayer();
            Transform root = remote.RootTransform;
            // The flame is playing with 5 particles, so the test can later tell whether hiding and
            // showing cleared or stopped it.
            ParticleSystem flame = TestHost.Child(root, "Flames").gameObject.AddComponent<ParticleSystem>();
            flame.Play();
            flame.Emit(5);
            TestHost.Child(root, "lightSource").gameObject.AddComponent<Light>();
            TestHost.Child(root, "LaserSight");
            TestHost.Child(root, "HeadLight");
            Transform combo = TestHost.Child(root, "m9flashlightlasercombo");
            // The beam has two positions, so a later check can see it was left whole.
            TestHost.Child(combo, "beam").gameObject.AddComponent<LineRenderer>().positionCount = 2;
            return remote;
        }

        /// <summary>Whether the named part under the player's root is active.</summary>
        private static bool Shown(EntityPlayer player, string part)
        {
            // This reads activeSelf, so only the part's own flag counts, not its parents'.
            return GameUtils.FindDeepChild(player.RootTransform, part).gameObject.activeSelf;
        }

        /// <summary>Runs frames until the running measurement has printed its report.</summary>
        private static void FinishPerf(float seconds)
        {
            // The run is given 1.5 s beyond the measured length: a 2 s run reports somewhere
            // between 2.9 s and 3.2 s.
            GameHost.RunSeconds(seconds + 1.5f, 0.5f);
        }

        [Theory]
        [InlineData("TorchOff", "Flames")]
        [InlineData("CandleOff", "Flames")]
        [InlineData("BurningShaftOff", "Flames")]
        [InlineData("HeldFlashlightOff", "lightSource")]
        [InlineData("GunFlashlightOff", "lightSource")]
        [InlineData("GunLaserOff", "LaserSight")]
        [InlineData("HelmetLightOff", "HeadLight")]
        [InlineData(null, null)]
        public void RemotePlayerOffCvarHidesOnlyTheMatchingVisual(string cvar, string hidden)
        {
            TestHost.NewPlayer();
            EntityPlayer remote = RemoteWithLights();
            if (cvar != null)
            {
                remote.SetCVar(cvar, 1f);
            }

            GameHost.Frame();

            foreach (string part in Parts)
            {
                // Three different cvars all map to Flames. Each row hides that single part and
                // leaves the other three active.
                Assert.Equal(part != hidden, Shown(remote, part));
            }
            ParticleSystem flame = GameUtils.FindDeepChild(remote.RootTransform, "Flames").GetComponent<ParticleSystem>();
            // A hidden flame must not still be playing with its 5 particles. A shown one must be
            // untouched.
            Assert.Equal(hidden != "Flames", flame.isPlaying && flame.particleCount == 5 && flame.emission.enabled);
            LineRenderer beam = GameUtils.FindDeepChild(remote.RootTransform, "beam").GetComponent<LineRenderer>();
            // Only the laser cvar turns the combo beam off. Otherwise it stays enabled, active and
            // at two positions.
            Assert.Equal(hidden != "LaserSight", beam.enabled && beam.positionCount == 2 && beam.gameObject.activeSelf);

            // Back at 0, the cvar no longer hides anything: what was hidden shows again.
            if (cvar != null)
            {
                remote.SetCVar(cvar, 0f);
            }
            // Half a second is the per-player check interval, so the next live update sees the
            // cvar back at 0.
            GameHost.RunSeconds(0.5f);
            Assert.All(Parts, part => Assert.True(Shown(remote, part)));
            Assert.True(flame.isPlaying && flame.emission.enabled);
            Assert.True(beam.enabled && beam.positionCount == 2 && beam.gameObject.activeSelf);
        }

        [Fact]
        public void RemoteLightsAreCheckedAtMostEveryHalfSecondPerPlayer()
        {
            TestHost.NewPlayer();
            EntityPlayer first = RemoteWithLights();
            first.SetCVar("TorchOff", 1f);
            GameHost.Frame();
            // The second player first appears about 0.25 s after the first, so their half-second
            // checks are offset.
            GameHost.RunSeconds(0.25f);
            EntityPlayer second = RemoteWithLights();
            second.SetCVar("TorchOff", 1f);
            GameHost.Frame();
            Assert.False(Shown(second, "Flames"));

            GameUtils.FindDeepChild(first.RootTransform, "Flames").gameObject.SetActive(true);
            GameUtils.FindDeepChild(second.RootTransform, "Flames").gameObject.SetActive(true);
            // At about 0.15 s after both flames are re-shown, the first player's half second has
            // not passed, so its flame stays shown.
            GameHost.RunSeconds(0.15f);
            Assert.True(Shown(first, "Flames"));
            GameHost.RunSeconds(0.2f);
            // After another 0.2 s, the first player is checked again and hidden. The second
            // player's check is still due about 0.15 s later.
            Assert.False(Shown(first, "Flames"));
            Assert.True(Shown(second, "Flames"));
            GameHost.RunSeconds(0.25f);
            Assert.False(Shown(second, "Flames"));
        }

        [Fact]
        public void WatchDelegatesAnswerAndStripOrRestoreAndItemSwitchResetsLcdAccent()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass torch = TestHost.Item("meleeToolTorch", "DegradationMax", "60,60,60,60,60,60");
            // A quality 1 torch reads 60 uses. At 60 used it counts as depleted; at 10 it does
            // not.
            Assert.True(PocketWatchItemWearCallbacks.IsHeldLightDepleted(new ItemValue(torch.Id) { Quality = 1, UseTimes = 60 }));
            Assert.False(PocketWatchItemWearCallbacks.IsHeldLightDepleted(new ItemValue(torch.Id) { Quality = 1, UseTimes = 10 }));

            Transform watch = new GameObject("watch").transform;
            Renderer face = TestHost.Child(watch, "face").gameObject.AddComponent<Renderer>();
            Material glow = new Material("WatchGlow");
            glow.SetColor("_EmissionColor", new Color(1f, 0.5f, 0f));
            glow.EnableKeyword("_EMISSION");
            face.sharedMaterials = new[] { glow };
            Light backlight = TestHost.Child(watch, "backlight").gameObject.AddComponent<Light>();

            // Passing true strips the glow: emission red drops to 0, the emission keyword turns
            // off and the backlight is disabled. Passing false puts all three back.
            PocketWatchItemWearCallbacks.ApplyWatchBatteryVisualsForHeldRoot(watch, true);
            Assert.Equal(0f, face.materials[0].GetColor("_EmissionColor").r);
            Assert.False(face.materials[0].IsKeywordEnabled("_EMISSION"));
            Assert.False(backlight.enabled);
            PocketWatchItemWearCallbacks.ApplyWatchBatteryVisualsForHeldRoot(watch, false);
            Assert.Equal(1f, face.materials[0].GetColor("_EmissionColor").r);
            Assert.True(face.materials[0].IsKeywordEnabled("_EMISSION"));
            Assert.True(backlight.enabled);

            TestHost.Hold(player, torch);
            GameHost.Frame();
            // The count is taken after the first frame holding the torch. Another frame with the
            // same item must not reset the accent again.
            int resets = PocketWatchLcdHudMaterialAccent.ResetCount;
            GameHost.Frame();
            Assert.Equal(resets, PocketWatchLcdHudMaterialAccent.ResetCount);
            ItemClass other = TestHost.Item("meleeToolTorch", "DegradationMax", "60,60,60,60,60,60");
            // A second torch class in slot 1, activated, so switching to it changes the held
            // light.
            player.inventory.SetItem(1, new ItemStack(new ItemValue(other.Id) { Quality = 1, Activated = true }, 1));
            player.inventory.SetHoldingItemIdx(1);
            GameHost.Frame();
            Assert.True(PocketWatchLcdHudMaterialAccent.ResetCount > resets);
        }

        [Fact]
        public void IwPerfMeasuresAfterSettleAndReportsTheHooksThatRan()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            TestHost.Hold(player, TestHost.Item("meleeToolTorch", "LightDrainPerTick", "1"));
            // The console lines are cleared, so the report's first line lands at index 0.
            SdtdConsole.Instance.Lines.Clear();

            GameHost.RunConsoleCommand("iw_perf 2");
            GameHost.RunSeconds(2.9f);
            // By 2.9 s no report has appeared, even though the run is only 2 s long: measuring
            // starts after a settle delay.
            Assert.DoesNotContain(SdtdConsole.Instance.Lines, l => l.Contains("on the CPU each frame"));
            GameHost.RunSeconds(0.3f);

            var lines = SdtdConsole.Instance.Lines;
            Assert.Matches(@"^iw_perf: timing [1-9]\d* ItemWear hooks.* for 2 s, holding meleeToolTorch", lines[0]);
            // A 2 s run counts about 40 frames, one either way.
            Assert.Matches(@"^iw_perf: ItemWear on the CPU each frame: avg [\d.]+ ms, worst [\d.]+ ms, \d+ of (39|40|41) frames", lines[1]);
            Assert.Contains(lines, l => l.StartsWith("  EntityPlayerLocal.Update postfix") && l.Contains("calls/frame"));
            // Once the report is out, no prefix owned by the perf Harmony id is left on any
            // patched method.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(p => p.Prefixes),
                p => p.owner == "com.rensavex.itemwear.perf");
            Assert.StartsWith("iw_perf: ItemWear takes", Assert.Single(GameManager.Instance.Tooltips));
        }

        [Theory]
        [InlineData("iw_perf", "5")]
        [InlineData("iw_perf soon", "5")]
        [InlineData("iw_perf 1", "2")]
        [InlineData("iw_perf 90", "60")]
        public void IwPerfArgumentDefaultsToFiveAndIsClampedToTwoToSixty(string line, string seconds)
        {
            TestHost.NewPlayer();
            SdtdConsole.Instance.Lines.Clear();

            GameHost.RunConsoleCommand(line);
            FinishPerf(float.Parse(seconds));

            // No item was put in the player's hands, so the report names nothing held.
            Assert.Contains($" for {seconds} s, holding nothing.", SdtdConsole.Instance.Lines[0]);
        }

        [Fact]
        public void IwPerfRefusesASecondRunWhileOneIsMeasuring()
        {
            TestHost.NewPlayer();
            SdtdConsole.Instance.Lines.Clear();

            GameHost.RunConsoleCommand("iw_perf 2");
            GameHost.Frame();
            GameHost.RunConsoleCommand("iw_perf 2");
            // The second command, given while the first run is measuring, only prints the refusal.
            Assert.Equal("iw_perf: already measuring", SdtdConsole.Instance.Lines[^1]);
            FinishPerf(2f);
            // Only the first run ever reports.
            Assert.Single(SdtdConsole.Instance.Lines, l => l.Contains("on the CPU each frame"));

            // Once the first run has reported, a new command starts timing again.
            GameHost.RunConsoleCommand("iw_perf 2");
            Assert.StartsWith("iw_perf: timing", SdtdConsole.Instance.Lines[^1]);
            FinishPerf(2f);
        }
    }
}
