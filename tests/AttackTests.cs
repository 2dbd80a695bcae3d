/*
 * Tests the Thunderbrand weapons' attacks in two ways. Some run a command script through
 * ExampleRun.Run in a folder from ExampleRun.NewDir, with settings changed by ExampleRun.Edit, and
 * match the returned text with regular expressions. Others call private members of
 * ThunderbrandStrike through Harmony's AccessTools and Traverse, working on the shared local
 * player. The direct tests change static fields, the player's current attack and its weapon, and
 * put what they change back in a finally block, because every test in the "game" collection sees
 * the same player and statics.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MaceThunderbrand.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so the static fields changed below are
    /// never seen by two tests at once.
    /// </summary>
    [Collection("game")]
    public class AttackTests
    {
        private readonly GameFixture game;
        public AttackTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Only a line whose damage is lightning alone matches, so a swing's "blunt 55.0, lightning
        /// 27.5" line is passed over, and the first match wins; for "Grunt took 18.0 damage
        /// (lightning 18.0)" the result is 18.0. The name goes into the pattern unescaped.
        /// </summary>
        static float Took(string output, string who)
        {
            Match m = Regex.Match(output, "\\[Game\\] " + who + " took ([0-9.]+) damage \\(lightning [0-9.]+\\)");
            Assert.True(m.Success, who + " took no strike damage in:\n" + output);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void SecondaryStrikesTheGroundUnderTheHeadAndHitsEnemiesInRadius()
        {
            string dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Debug.VerboseLog = true");
            string output = ExampleRun.Run(dir, "equip MaceIron_Thunderbrand\nsecondary\nwait 1.2\nattack\nwait 1.2\n"
                + "equip SledgeIron_Thunderbrand\nsecondary\nwait 1.2\n");
            // Cutting the sledge part's length off the end leaves only the mace commands' output,
            // so the single-strike check further down counts the mace's strikes alone.
            string sledge = ExampleRun.After(output, "> equip SledgeIron_Thunderbrand");
            output = output.Substring(0, output.Length - sledge.Length);
            Assert.Contains("[Secondary] a Thunderbrand secondary attack was started with priority", output);
            // Captures the x, y and z of the first strike; the pattern asks for a 4 m radius.
            Match at = Regex.Match(output, "\\[Strike\\] lightning at \\(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\\), radius 4.0");
            Assert.True(at.Success, output);
            // Under the head held low in front in the right hand (x 0.35) as the blow lands, 0.1 m above the ground.
            Vector3 point = new Vector3(float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture),
                float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(at.Groups[3].Value, CultureInfo.InvariantCulture));
            // Equal with a precision of 3 decimal places, so the ground is taken as y 0 here.
            Assert.Equal(0.1f, point.y, 3);
            Assert.InRange(point.x, 0.2f, 0.5f);
            Assert.InRange(point.z, 0.5f, 1.5f);
            Assert.Contains("[Camera] shake at", output);

            // 27.5 lightning, skill factor 0.802 (Clubs level 1 after the swing's own hit), falloff 1 -> 0.45 at 4 m.
            string strike = ExampleRun.After(output, "[Strike] lightning at");
            // With the strike at (0.35, 0.1, 1.0), Grunt is 1.33 m away, falloff 1 - 0.55 x 0.33 =
            // 0.82, expected 22.06 x 0.82 = 18.0; Brute is 1.98 m away, falloff 0.73, expected
            // 16.1, so the nearer one takes more.
            foreach (var (name, center) in new[] { ("Grunt", new Vector3(0f, 0.9f, 2f)), ("Brute", new Vector3(1.2f, 0.9f, 2.6f)) })
            {
                // Mathf.Lerp clamps its last argument to 0..1, so any distance of 4 m or more
                // would give the 0.45 floor.
                float expected = 27.5f * 0.802f * Mathf.Lerp(1f, 0.45f, Vector3.Distance(point, center) / 4f);
                Assert.InRange(Took(strike, name), expected - 0.7f, expected + 0.7f);
            }
            Assert.True(Took(strike, "Grunt") > Took(strike, "Brute"));
            Assert.DoesNotContain("Lurker took", output);
            Assert.DoesNotContain("Goat took", output);
            // Exactly one strike: the secondary strikes once and the primary swing after it
            // strikes not at all.
            Assert.Single(Regex.Matches(output, "\\[Strike\\] lightning at"));
            // The primary slot is back: the next main attack is the plain swing.
            Assert.Contains("[Attack] Player starts swing_mace", strike);

            // The sledge's slam (the spawn fix-up's secondary) strikes in front too, past the longer handle.
            Assert.Matches("\\[Strike\\] lightning at \\(0\\.[2-5], 0\\.1, 1\\.[0-9]\\)", sledge);
        }

        [Fact]
        public void PrimaryHitSparksAndShocks()
        {
            string output = ExampleRun.Run(ExampleRun.NewDir(), "equip MaceIron_Thunderbrand\nattack\nwait 0.5\nstate\n");
            // 82.5 is the swing's 55 blunt plus 27.5 lightning, with no skill factor applied to
            // the first hit.
            Assert.Contains("Grunt took 82.5 damage (blunt 55.0, lightning 27.5)", output);
            // The text after "effects:" is the state command's list of effects, each with its
            // count.
            string effects = ExampleRun.After(output, "effects:");
            Assert.Contains("ThunderbrandSparks x1", effects);
            Assert.Contains("ThunderbrandShock x1", effects);
            Assert.Contains("ShockSparks x1", effects);
            Assert.DoesNotContain("[Strike]", output);
        }

        /// <summary>
        /// Calls the private static ThunderbrandStrike.IsSecondary with (player, attack, weapon);
        /// an exception inside it reaches the test wrapped in a TargetInvocationException.
        /// </summary>
        static bool IsSecondary(Player p, Attack a, ItemDrop.ItemData w)
        {
            return (bool)AccessTools.Method(typeof(ThunderbrandStrike), "IsSecondary").Invoke(null, new object[] { p, a, w });
        }

        [Fact]
        public void IsSecondaryGoesByTheRecordThenTheFlagThenTheAnimation()
        {
            Player p = Player.m_localPlayer;
            var looked = Traverse.Create(typeof(ThunderbrandStrike)).Field("secondaryFlagLooked");
            var flag = Traverse.Create(typeof(ThunderbrandStrike)).Field("secondaryFlag");
            // Every static and player field the test changes is saved first and restored in
            // finally, since later tests share them.
            bool known = SecondaryPriorityPatch.LastKnown, was = SecondaryPriorityPatch.LastWasSecondary, isSec = p.m_currentAttackIsSecondary;
            object savedLooked = looked.GetValue(), savedFlag = flag.GetValue();
            // A weapon whose main and secondary attacks have different animations, and an attack
            // that plays the secondary one.
            var w = new ItemDrop.ItemData();
            w.m_shared.m_attack.m_attackAnimation = "swing_mace";
            w.m_shared.m_secondaryAttack.m_attackAnimation = "mace_secondary";
            var sec = new Attack { m_attackAnimation = "mace_secondary" };
            try
            {
                SecondaryPriorityPatch.LastKnown = true;
                SecondaryPriorityPatch.LastWasSecondary = false;
                p.m_currentAttackIsSecondary = true;
                // A known record that the last attack was primary wins even over the player's
                // secondary flag.
                Assert.False(IsSecondary(p, sec, w));
                SecondaryPriorityPatch.LastKnown = false;
                // Without a record, the player's m_currentAttackIsSecondary decides.
                Assert.True(IsSecondary(p, sec, w));
                p.m_currentAttackIsSecondary = false;
                Assert.False(IsSecondary(p, sec, w));
                // A game without the flag: the animation decides, a shared one counts as primary.
                looked.SetValue(true);
                flag.SetValue(null);
                Assert.True(IsSecondary(p, sec, w));
                Assert.False(IsSecondary(p, new Attack { m_attackAnimation = "swing_mace" }, w));
                w.m_shared.m_attack.m_attackAnimation = "mace_secondary";
                // With both attacks of the weapon on "mace_secondary", the animation no longer
                // tells them apart and the attack counts as primary.
                Assert.False(IsSecondary(p, sec, w));
            }
            finally
            {
                SecondaryPriorityPatch.LastKnown = known;
                SecondaryPriorityPatch.LastWasSecondary = was;
                p.m_currentAttackIsSecondary = isSec;
                looked.SetValue(savedLooked);
                flag.SetValue(savedFlag);
            }
        }

        [Fact]
        public void FindImpactNeedsGroundWithinReachAndSkipsThePlayer()
        {
            var find = AccessTools.Method(typeof(ThunderbrandStrike), "FindImpact");
            Player p = Player.m_localPlayer;
            // The third slot is the out Vector3; Invoke writes the impact point back into it.
            object[] args = { p, new Vector3(60f, 2f, 60f), null };
            Assert.True((bool)find.Invoke(null, args));
            // Over open ground the impact is 0.1 m above it; from 2.2 m no ground is found, so the
            // reach lies between 2 and 2.2 m.
            Assert.Equal(new Vector3(60f, 0.1f, 60f), (Vector3)args[2]);
            args = new object[] { p, new Vector3(60f, 2.2f, 60f), null };
            Assert.False((bool)find.Invoke(null, args));
            // Straight over the player: its own body is passed through to the ground below.
            Vector3 over = p.transform.position + Vector3.up * 1.5f;
            args = new object[] { p, over, null };
            Assert.True((bool)find.Invoke(null, args));
            // A y this low shows the cast went through the player's own collider to the ground
            // under it.
            Assert.True(((Vector3)args[2]).y < p.transform.position.y + 0.2f);
        }

        [Fact]
        public void ShockIsHeldBackBySuppressAndLastsAndExtends()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData held = p.GetCurrentWeapon();
            // A bare Character far from the scene's other characters, so only this test's shocks
            // reach it.
            GameObject go = new GameObject("ShockDummy");
            go.transform.position = new Vector3(40f, 0f, 40f);
            Character target = go.AddComponent<Character>();
            Attack attack = p.m_currentAttack;
            try
            {
                game.Host.Do("equip MaceIron_Thunderbrand");
                p.m_currentAttack = new Attack { m_duration = 100f };
                HitData hit = new HitData();
                hit.m_damage.m_lightning = 5f;
                hit.m_point = go.transform.position + Vector3.up;
                hit.m_dir = Vector3.forward;
                hit.SetAttacker(p);
                ThunderbrandStrike.Suppress = true;
                // With Suppress set, OnDamage adds no crackle at all.
                ThunderbrandFX.OnDamage(hit, target);
                Assert.Empty(go.GetComponentsInChildren<ShockedCrackle>(true));
                ThunderbrandStrike.Suppress = false;
                ThunderbrandFX.OnDamage(hit, target);
                ShockedCrackle first = Assert.Single(go.GetComponentsInChildren<ShockedCrackle>(true));

                // Shocked again 3 s later: the same crackle runs on to 4 s after that.
                Engine.Run(3f);
                // At 3 s the crackle would run out at 4 s; shocking again reuses it and moves its
                // end to 7 s.
                ThunderbrandShock.Shock(target, Plugin.ShockSeconds.Value);
                Assert.Same(first, Assert.Single(go.GetComponentsInChildren<ShockedCrackle>(true)));
                Engine.Run(3.5f);
                // At 6.5 s the crackle is still live, so Extend succeeds; at 7.5 s it is fading
                // and Extend refuses.
                Assert.True(first.Extend(0f));
                Engine.Run(1f);
                Assert.False(first.Extend(0f));
                // A shock on a fading crackle starts a fresh one.
                ThunderbrandShock.Shock(target, 1f);
                // The new shock adds a second crackle next to the fading one instead of reviving
                // it.
                Assert.Equal(2, go.GetComponentsInChildren<ShockedCrackle>(true).Length);
            }
            finally
            {
                ThunderbrandStrike.Suppress = false;
                p.m_currentAttack = attack;
                // Puts the weapon held before the test back, or unequips the mace when nothing was
                // held.
                if (held != null) p.EquipItem(held, false);
                else p.UnequipItem(p.GetCurrentWeapon(), false);
                // Unity's Destroy only takes effect after the current frame, which is why a frame
                // is run after it.
                Object.Destroy(go);
                Engine.Frame();
            }
        }
    }
}
