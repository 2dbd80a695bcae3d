/*
 * Runs scripted sessions in new directories with verbose logging and checks the Thunderbrand leap
 * only by parsing the log text: "[Leap]" and "[Strike]" lines and the positions, height, speed and
 * stamina that the "state" command prints. Scripts are newline-separated commands, and extra
 * settings go in as config lines after the logging flag. The tests cover height, trail and landing
 * strike, no leap without the mace, the cooldown and the stamina cost.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MaceThunderbrand.Tests
{
    public class LeapTests
    {
        const string Jump = "key Space\n";

        static string Run(string script, params string[] settings)
        {
            return ExampleRun.RunInNewDir(script, new[] { "Debug.VerboseLog = true" }.Concat(settings).ToArray());
        }

        static float[] Numbers(string output, string pattern)
        {
            // Group 1 of each match is parsed with the invariant culture so "." is the decimal
            // point on any locale; no matches gives an empty array.
            return Regex.Matches(output, pattern).Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void LeapReachesTheHeightWithATrailAndStrikesOnLandingWithoutFallDamage()
        {
            string output = Run("equip MaceIron_Thunderbrand\nwait 0.5\n" + Jump + "wait 1.2\nstate\nwait 2\nstate\n");
            Assert.Contains("[Leap] leap from y=0.0 to y=7.1 (7.1 m)", output);
            // The lazy gap binds the first "player at" line to the nearest height line after it;
            // groups are player y and z, vertical speed, and trail y and z.
            Match apex = Regex.Match(output, @"player at \(\S+, (\S+), (\S+)\)[\s\S]*?\nheight \S+ vertical speed (\S+) trail at \(\S+, (\S+), (\S+)\)");
            Assert.True(apex.Success, output);
            float[] a = Enumerable.Range(1, 5).Select(i => float.Parse(apex.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.InRange(a[0], 6.7f, 7.3f);
            // A vertical speed near zero shows this state was taken at the apex.
            Assert.InRange(a[2], -1f, 1f);
            // ForwardSpeed (10 m/s) the way the player faces (+z); the trail is at the player.
            Assert.InRange(a[1], 10f, 16f);
            // The trail must sit 0.5–1.1 m above the player and from 1 m behind to 0.5 m ahead
            // along z.
            Assert.InRange(a[3] - a[0], 0.5f, 1.1f);
            Assert.InRange(a[4] - a[1], -1f, 0.5f);

            // Only the text after landing is searched, so the strike and the positions are the
            // landing ones.
            string landed = ExampleRun.After(output, "[Leap] landed after");
            float[] strike = Numbers(landed, @"\[Strike\] lightning at \(\S+, \S+, (\S+)\)");
            float[] z = Numbers(landed, @"player at \(\S+, \S+, (\S+)\)");
            Assert.Single(strike);
            // The single strike must land from 2 m behind to 0.5 m ahead of the player's last z.
            Assert.InRange(strike[0], z.Last() - 2f, z.Last() + 0.5f);
            Assert.Contains("replays its own impact", landed);
            Assert.DoesNotContain("fell", output);
            Assert.Contains("health 100.00", landed);
        }

        [Fact]
        public void NoLeapWithoutAThunderbrandInHand()
        {
            string output = Run("wait 0.5\n" + Jump + "wait 0.8\nstate\nwait 1\nequip MaceIron\nwait 0.5\n" + Jump + "wait 0.8\nstate\n");
            // One jump bare-handed and one with the plain iron mace both happen, neither leaps,
            // and both heights stay ordinary.
            Assert.Equal(2, ExampleRun.Count(output, "[Game] Player jumps"));
            Assert.DoesNotContain("[Leap] leap from", output);
            Assert.All(Numbers(output, @"\nheight (\S+)"), h => Assert.InRange(h, 0.5f, 3.5f));
        }

        [Fact]
        public void JumpWithinTheCooldownIsPlain()
        {
            // Lands 2.4 s after the take-off; the second jump comes 1 s later, the third after the 3 s cooldown.
            string output = Run("equip MaceIron_Thunderbrand\nwait 0.5\n" + Jump + "wait 3.4\n" + Jump + "wait 0.8\nstate\nwait 3\n" + Jump + "wait 1\n",
                                "Leap.CooldownSeconds = 3");
            Assert.Equal(3, ExampleRun.Count(output, "[Game] Player jumps"));
            // Three jumps but two leaps: the middle jump falls inside the cooldown.
            Assert.Equal(2, ExampleRun.Count(output, "[Leap] leap from"));
            Assert.InRange(Numbers(output, @"\nheight (\S+)").Single(), 0.5f, 3.5f);
        }

        [Fact]
        public void LeapSpendsItsStaminaAndIsPlainWithoutIt()
        {
            // 100 - 10 for the jump leaves 90 >= 85: a leap that spends 85; the next jump finds too little.
            string output = Run("equip MaceIron_Thunderbrand\nwait 0.5\n" + Jump + "wait 0.1\nstate\nwait 3.5\n" + Jump + "wait 0.8\nstate\n",
                                "Leap.ExtraStaminaCost = 85");
            Assert.Equal(2, ExampleRun.Count(output, "[Game] Player jumps"));
            Assert.Equal(1, ExampleRun.Count(output, "[Leap] leap from"));
            float[] stamina = Numbers(output, @"stamina (\S+) holding");
            // 100 − 10 − 85 = 5, checked to one decimal place.
            Assert.Equal(5f, stamina[0], 1);
            float[] heights = Numbers(output, @"\nheight (\S+)");
            // The second state follows the jump that found too little stamina, so its height is a
            // plain jump's.
            Assert.InRange(heights[1], 0.5f, 3.5f);
        }
    }
}
