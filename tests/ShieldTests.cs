/*
 * Tests the shield features through two routes. Run-based tests start a separate session with
 * edited config and read its log for round-shield scaling and for the damage, clamping and rate
 * limit of the shock on block. In-game tests use the shared fixture's player: they read the worn
 * shield instance from a private VisEquipment field through Harmony's Traverse, and check that the
 * back shield's offset and scale follow setting changes within two frames. They also check that
 * the mod stands back while a plugin is registered under the sword firebrand GUID. Wear and the
 * finally blocks reset equipment and settings.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MaceThunderbrand.Tests
{
    [Collection("game")]
    public class ShieldTests
    {
        private readonly GameFixture game;
        public ShieldTests(GameFixture game) { this.game = game; }

        [Fact]
        public void RoundShieldsAreBroughtToOneSizeAndTheTallOneIsKept()
        {
            string dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Debug.VerboseLog = true");
            string output = ExampleRun.Run(dir, "equip ShieldTower\nequip ShieldSilver\nequip ShieldWood\nwait 0.5\nstate\n");
            // Worked numbers: the target lies between the Silver face (0.6) and the Banded face
            // (0.8). At setting 0.75 the target is 0.6 + 0.2·0.75 = 0.75, so Silver scales by
            // 0.75/0.6 = 1.25 and Wood by 0.75/0.7 ≈ 1.07. The tower's roundness of 0.5 leaves it
            // unscaled.
            Assert.Contains("[Shields] Silver face 0.600, Banded face 0.800 -> round shields are brought to 0.750", output);
            Assert.Contains("[Shields] ShieldTower: size 0.849, roundness 0.50 -> size kept", output);
            Assert.Contains("[Shields] ShieldSilver: size 0.600, roundness 1.00 -> round, scaled x1.25", output);
            Assert.Contains("[Shields] ShieldWood: size 0.700, roundness 1.00 -> round, scaled x1.07", output);
            // Half a second of frames later the worn shield is still scaled once.
            Assert.Contains("shield attach(Clone) scale 1.07 ", ExampleRun.After(output, "> state"));

            // Above 1 the size goes past the Banded face, up to the 1.5 the setting is clamped to.
            ExampleRun.Edit(dir, "Shields.RoundShieldSize = 1.5");
            output = ExampleRun.Run(dir, "equip ShieldSilver\n");
            // With setting 1.5 the target is 0.6 + 0.2·1.5 = 0.9, so Silver scales by 0.9/0.6 =
            // 1.50.
            Assert.Contains("-> round shields are brought to 0.900", output);
            Assert.Contains("[Shields] ShieldSilver: size 0.600, roundness 1.00 -> round, scaled x1.50", output);
        }

        [Fact]
        public void BlockingWithAThunderbrandShocksTheAttacker()
        {
            string output = ExampleRun.Run(ExampleRun.NewDir(),
                "equip MaceIron_Thunderbrand\nequip ShieldBanded\nblock on\nhit\nstate\nequip MaceIron\nwait 0.5\nhit\n");
            // The substring cut at "> state" keeps the damage check to what the blocked hit itself
            // produced.
            string first = ExampleRun.After(output, "> hit");
            Assert.Contains("Grunt took 4.0 damage (lightning 4.0) from Player", first.Substring(0, first.IndexOf("> state")));
            Assert.Contains("ThunderbrandShock x1", ExampleRun.After(output, "> state"));
            Assert.Contains("ThunderbrandSparks", ExampleRun.After(output, "> state"));
            // Once the plain mace is equipped, a blocked hit causes no lightning, so the shock
            // depends on holding the Thunderbrand.
            Assert.DoesNotContain("lightning", ExampleRun.After(output, "> equip MaceIron\n"));
        }

        [Fact]
        public void ShockIsClampedAndRateLimited()
        {
            string dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Shields.ShockOnBlockRatio = 1", "Shields.ShockOnBlockMax = 5");
            string output = ExampleRun.Run(dir, "equip MaceIron_Thunderbrand\nequip ShieldBanded\nblock on\nhit\nhit\nwait 0.4\nhit\n");
            // Splitting on "> hit" gives pieces 1–3 for the three hits. With ratio 1 the shock is
            // capped at the max of 5. A second block straight after deals nothing, and one after a
            // 0.4 s wait deals the full 5 again.
            string[] hits = output.Split("> hit");
            Assert.Contains("Grunt took 5.0 damage (lightning 5.0)", hits[1]);
            Assert.DoesNotContain("Grunt took", hits[2]);
            Assert.Contains("Grunt took 5.0 damage (lightning 5.0)", hits[3]);

            dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Shields.ShockOnBlockRatio = 0.01");
            output = ExampleRun.Run(dir, "equip MaceIron_Thunderbrand\nequip ShieldBanded\nblock on\nhit\n");
            // Even with a ratio of 0.01, the log shows 1.0 lightning damage.
            Assert.Contains("Grunt took 1.0 damage (lightning 1.0)", output);

            // The same directory keeps the 0.01 ratio edit; turning ShockOnBlock off then removes
            // the damage entirely.
            ExampleRun.Edit(dir, "Shields.ShockOnBlock = false");
            output = ExampleRun.Run(dir, "equip MaceIron_Thunderbrand\nequip ShieldBanded\nblock on\nhit\n");
            Assert.DoesNotContain("Grunt took", output);
        }

        GameObject Worn(string field)
        {
            // Reads a VisEquipment instance field by name through reflection, because the test
            // needs the spawned attachment object itself.
            return Traverse.Create(game.Host.Player.GetComponent<VisEquipment>()).Field(field).GetValue<GameObject>();
        }

        // The shield's offset from its joint in the player's frame: back, up, right.
        Vector3 Offset(GameObject shield)
        {
            Transform t = game.Host.Player.transform;
            Vector3 d = shield.transform.position - shield.transform.parent.position;
            // Projects the displacement from the parent joint onto the player's axes, negating
            // forward so that a shield hanging behind the player gives a positive x; the values
            // are in world units.
            return new Vector3(-Vector3.Dot(d, t.forward), Vector3.Dot(d, t.up), Vector3.Dot(d, t.right));
        }

        void Wear(string shield)
        {
            Player p = game.Host.Player;
            // A sheathe from an earlier step can leave hand items hidden, so they are shown before
            // the left item is unequipped. A frame then passes before the new shield goes on;
            // passing null only empties the hand.
            if (p.m_hiddenLeftItem != null || p.m_hiddenRightItem != null) p.ShowHandItems();
            p.UnequipItem(p.m_leftItem);
            Engine.Frame();
            if (shield != null) game.Host.Do("equip " + shield);
        }

        [Fact]
        public void ShieldOnTheBackFollowsTheSettingsLive()
        {
            try
            {
                Wear("ShieldWood");
                game.Host.Do("sheathe");
                Engine.Frame();
                GameObject back = Worn("m_leftBackItemInstance");
                Assert.StartsWith("attach_back", back.name);
                // The 0.09 here is the default back offset, the same value the finally block
                // restores.
                Assert.Equal(0.09f, Offset(back).x, 3);
                Plugin.ShieldBackOffset.Value = 0.3f;
                Plugin.ShieldBackLift.Value = 0.1f;
                Plugin.ShieldBackSide.Value = -0.05f;
                // Two frames pass before the new offsets are checked; the same pattern is used
                // after ShieldDefer changes.
                Engine.Frame();
                Engine.Frame();
                Vector3 o = Offset(back);
                Assert.Equal(0.3f, o.x, 3);
                Assert.Equal(0.1f, o.y, 3);
                Assert.Equal(-0.05f, o.z, 3);
                // The round-shield scale of 1.07 still applies on the back.
                Assert.Equal(1.07f, back.transform.lossyScale.x, 2);
            }
            finally
            {
                Plugin.ShieldBackOffset.Value = 0.09f;
                Plugin.ShieldBackLift.Value = 0f;
                Plugin.ShieldBackSide.Value = 0f;
                Wear(null);
            }
        }

        [Fact]
        public void SwordFirebrandIsLeftTheShieldsWhileDeferring()
        {
            // Adding a bare PluginInfo under the firebrand GUID makes the plugin appear loaded.
            // The private firebrandState is set to 0 before and after, so each run starts from the
            // same state.
            Traverse state = Traverse.Create(typeof(Plugin)).Field("firebrandState");
            Chainloader.PluginInfos["cynotia.swordfirebrand"] = new BepInEx.PluginInfo();
            state.SetValue(0);
            try
            {
                Wear("ShieldWood");
                game.Host.Do("sheathe");
                Engine.Frame();
                GameObject back = Worn("m_leftBackItemInstance");
                // While deferring, the shield keeps scale 1, gets no ShieldBackFit and sits with
                // zero back offset.
                Assert.Equal(1f, back.transform.lossyScale.x, 3);
                Assert.Null(back.GetComponent<ShieldBackFit>());
                Assert.Equal(0f, Offset(back).x, 3);

                // With LeaveToSwordFirebrand off this mod does both again, on the shield already worn.
                Plugin.ShieldDefer.Value = false;
                Engine.Frame();
                Engine.Frame();
                Assert.Equal(1.07f, back.transform.lossyScale.x, 2);
                Assert.Equal(0.09f, Offset(back).x, 3);
            }
            finally
            {
                Chainloader.PluginInfos.Remove("cynotia.swordfirebrand");
                state.SetValue(0);
                Plugin.ShieldDefer.Value = true;
                Wear(null);
            }
        }
    }
}
