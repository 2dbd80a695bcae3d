/*
 * Checks the plugin's startup and its config upgrade. The first test uses the shared game to
 * confirm that Awake reached its end: the last config entry is bound, exactly 12 Harmony patches
 * carry the plugin's ID, and the written config has version 3. The second test runs separate
 * sessions to show that a version 1 config has its glow and crack values reset once, while its
 * other edits survive.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace MaceThunderbrand.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void LoaderStartsThePluginToTheEndOfAwake()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.PluginGuid));
            Assert.NotNull(Plugin.Instance);
            // The last entries Awake binds, and the patches it applies on its way.
            Assert.NotNull(Plugin.LeapEnabled);
            string[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            // This exact count fails whenever a patch is added or removed, so it has to change
            // along with Awake.
            Assert.Equal(12, patched.Length);
            Assert.Contains("Player.OnSpawned", patched);
            Assert.Contains("VisEquipment.AttachItem", patched);
            string cfg = File.ReadAllText(ExampleRun.CfgPath(game.Dir));
            Assert.Contains("ConfigVersion = 3", cfg);
            Assert.Contains("[Throw]", cfg);
        }

        [Fact]
        public void OldConfigIsBroughtUpToDateOnce()
        {
            string dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Debug.ConfigVersion = 1", "Visuals.GlowIntensity = 0.9", "Armor.CrackIntensity = 2",
                            "Throw.StaminaCost = 22");
            // An empty script only starts the game, which is enough to run the config upgrade.
            string output = ExampleRun.Run(dir, "");
            Assert.Contains("Brought the saved glow and crack settings up to this version's defaults.", output);
            // Glow and crack move from the edited 0.9 and 2 to 0.12 and 0.45, the version becomes
            // 3, and the stamina cost edit of 22 survives.
            Assert.Equal("0.12", ExampleRun.Value(dir, "Visuals.GlowIntensity"));
            Assert.Equal("0.45", ExampleRun.Value(dir, "Armor.CrackIntensity"));
            Assert.Equal("3", ExampleRun.Value(dir, "Debug.ConfigVersion"));
            Assert.Equal("22", ExampleRun.Value(dir, "Throw.StaminaCost"));

            // At version 3, edited values stay.
            ExampleRun.Edit(dir, "Visuals.GlowIntensity = 0.9");
            output = ExampleRun.Run(dir, "");
            Assert.DoesNotContain("Brought the saved", output);
            Assert.Equal("0.9", ExampleRun.Value(dir, "Visuals.GlowIntensity"));
        }
    }
}
