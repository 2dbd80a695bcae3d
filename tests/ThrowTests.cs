/*
 * Tests the mace throw end to end. These tests sit in no collection and each starts its own run,
 * asserting only on the log text. They cover the flight, lightning hit and recall; refusing to
 * equip a mace in flight and catching it into the bag; the stamina check; falling past range,
 * sticking and auto recall; and a strike only on the first hit.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MaceThunderbrand.Tests
{
    public class ThrowTests
    {
        const string Mace = "equip MaceIron_Thunderbrand\n";

        [Fact]
        public void ThrownMaceHitsAnEnemyWithLightningAndIsRecalledToHand()
        {
            string output = ExampleRun.RunInNewDir(Mace + "key F\nwait 0.1\nstate\nwait 0.9\nstate\nkey F\nwait 3\nstate\n");
            string windUp = ExampleRun.After(output, "[Anim] trigger spear_throw");
            // Stamina reads 85 during the wind-up, against the 100 shown when no throw happens, so
            // 15 is spent.
            Assert.Contains("stamina 85.00 holding MaceIron_Thunderbrand", windUp);
            string flight = ExampleRun.After(windUp, "> wait 0.9");
            Assert.Contains("Player unequipped Thunderbrand Iron Mace", flight);
            // Worked example: 44 blunt plus 22 lightning gives the 66 total.
            Assert.Contains("Grunt took 66.0 damage (blunt 44.0, lightning 22.0) from Player", flight);
            // An x of 0.00 (or -0.00) means the mace flew straight ahead of the player.
            Assert.Matches(@"thrown mace at \(-?0\.00, [\d.]+, [\d.]+\) state Out in hand no", flight);
            string back = ExampleRun.After(flight, "> key F");
            Assert.Contains("[Emote] Player starts emote point", back);
            string end = ExampleRun.After(back, "> state");
            Assert.Contains("holding MaceIron_Thunderbrand", end);
            Assert.DoesNotContain("thrown mace", end);
        }

        [Fact]
        public void MaceInFlightCannotBeEquippedAndIsCaughtIntoTheBagWhenTheHandIsFull()
        {
            // The script throws, tries to equip the mace in flight (refused), equips a plain mace,
            // recalls with F so the mace is caught into the bag, and finally equips the
            // Thunderbrand again.
            string output = ExampleRun.RunInNewDir(Mace + "key F\nwait 1\n" + Mace + "state\nequip MaceIron\nkey F\nwait 3\nstate\n" + Mace);
            string refused = ExampleRun.After(output, "> equip MaceIron_Thunderbrand\n[Message] Your mace is in flight");
            Assert.Contains("holding nothing", refused);
            string full = ExampleRun.After(refused, "> equip MaceIron\n[Game] Player equipped Iron Mace");
            Assert.Contains("[Message] Caught your mace", full);
            Assert.Contains("holding MaceIron\n", ExampleRun.After(full, "> state"));
            // Once caught the guard lets the mace be equipped again.
            Assert.Contains("[Game] Player equipped Thunderbrand Iron Mace", ExampleRun.After(full, "Caught your mace"));
        }

        [Fact]
        public void TooLittleStaminaOrAPlainMaceThrowsNothing()
        {
            string output = ExampleRun.RunInNewDir(Mace + "key F\nwait 1\nstate\nequip MaceIron\nkey F\nwait 1\nstate\n", "Throw.StaminaCost = 150");
            // A cost of 150 is above the 100 stamina, so only the Thunderbrand attempt shows the
            // message; the plain mace shows nothing.
            Assert.Equal(1, ExampleRun.Count(output, "[Message] Not enough stamina"));
            Assert.DoesNotContain("spear_throw", output);
            Assert.DoesNotContain("thrown mace", output);
            Assert.Contains("stamina 100.00 holding MaceIron_Thunderbrand", output);
        }

        [Fact]
        public void PastRangeItFallsLandsStaysThenComesBackByItself()
        {
            // With range 6 and one second of auto recall, the states are read at 1.0, 1.6, 2.3 and
            // 2.8 s. They show falling past 6 units, stuck lower and farther away, still stuck at
            // the same spot, and then returning.
            string output = ExampleRun.RunInNewDir(Mace + "face 0 -10\nkey F\nwait 1\nstate\nwait 0.6\nstate\nwait 0.7\nstate\nwait 0.5\nstate\nwait 2\nstate\n",
                                "Throw.Range = 6", "Throw.AutoRecallSeconds = 1");
            // The x, y and z strings are joined into where, so the two Stuck readings can be
            // compared as exact text.
            var states = Regex.Matches(output, @"thrown mace at \((\S+), (\S+), (\S+)\) state (\w+)").Cast<Match>()
                .Select(m => (z: float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), y: float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                              where: m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value, state: m.Groups[4].Value)).ToArray();
            Assert.Equal(new[] { "Falling", "Stuck", "Stuck", "Returning" }, states.Select(s => s.state));
            Assert.InRange(states[0].z, -12f, -6f);
            Assert.True(states[1].z < states[0].z && states[1].y < 0.5f);
            Assert.Equal(states[1].where, states[2].where);
            Assert.Contains("holding MaceIron_Thunderbrand", ExampleRun.After(output, "> wait 2"));
        }

        [Fact]
        public void OnlyTheFirstHitCallsDownTheStrikeAndTheTameGoatIsSpared()
        {
            string output = ExampleRun.RunInNewDir(Mace + "key F\nwait 2.6\nstate\nkey F\nwait 3\n", "Debug.VerboseLog = true");
            Assert.Contains("state Stuck", output);
            // Only one lightning strike and one impact are logged, even though the mace is
            // recalled after sticking.
            Assert.Equal(1, ExampleRun.Count(output, "[Strike] lightning at (0.0, 0.9, 2.0)"));
            Assert.Equal(1, ExampleRun.Count(output, "[MaceImpact]"));
            Assert.Contains("Brute took 17.9 damage (lightning 17.9)", output);
            // The Lurker far down the path takes the mace going out and coming back, never a strike.
            Assert.Equal(2, ExampleRun.Count(output, "Lurker took 66.0 damage (blunt 44.0, lightning 22.0)"));
            // Only two Lurker entries appear in all, so the strike never reaches it.
            Assert.Equal(2, ExampleRun.Count(output, "Lurker took"));
            Assert.DoesNotContain("Goat took", output);
        }
    }
}
