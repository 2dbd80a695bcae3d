/*
 * Checks the mod's network side by replaying traffic recorded from a separate run into the shared
 * game. The recording is made once, on first use, by a scripted session that equips the
 * Thunderbrand mace, attacks, uses the secondary and presses F. Watch replays it for 200 frames
 * and notes whether a thrown copy, a strike, or a shock on the first enemy ever appeared. The
 * tests check that these effects show up, that they stay hidden when the player is far away or the
 * display setting is off, and that the local player's own sends are dropped or suppressed. Hooks
 * on Net's RPC and ZDO events record what is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimStandIn;
using Xunit;

namespace MaceThunderbrand.Tests
{
    /// <summary>
    /// Sharing the "game" collection puts this class on the same GameFixture as the other game
    /// tests, and xUnit runs one collection's tests one after another; that matters here because
    /// the tests change global settings and the player's position.
    /// </summary>
    [Collection("game")]
    public class NetTests
    {
        private readonly GameFixture game;
        public NetTests(GameFixture game) { this.game = game; }

        // Run A as its own process: it hits the Grunt, strikes and throws. It plays an empty recording, which makes it
        // another peer (2) than this game (1), so this game can watch it.
        private static readonly Lazy<string> recorded = new Lazy<string>(() =>
        {
            string dir = ExampleRun.NewDir(), file = Path.Combine(dir, "a.net"), none = Path.Combine(dir, "none.net");
            File.WriteAllText(none, "");
            // The waits give each action time to play out before the next one. The run's outgoing
            // traffic goes to a.net, the file that Watch plays back.
            ExampleRun.Run(dir, "equip MaceIron_Thunderbrand\nwait 1\nattack\nwait 1\nsecondary\nwait 1.5\nkey F\nwait 1.5\n",
                           "--net-in", none, "--net-out", file);
            return file;
        });

        /// <summary>
        /// Only exact name matches count, so an object whose name carries a suffix such as
        /// "(Clone)" is not counted.
        /// </summary>
        private static int Live(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);
        }

        /// <summary>Plays the recording to its end; returns what was seen at some frame: the thrown copy, a strike,
        /// a shock on the Grunt.</summary>
        private static (bool thrown, bool strike, bool shockOnGrunt) Watch()
        {
            bool thrown = false, strike = false, shock = false;
            // Reading recorded.Value launches the recording process on first use only; later calls
            // reuse the same file.
            Recording.Start(null, recorded.Value);
            try
            {
                // Each flag is ORed over all 200 frames, so a sighting at any single frame stays
                // true.
                for (int i = 0; i < 200; i++)
                {
                    Engine.Frame();
                    thrown |= UnityEngine.Object.FindObjectsOfType<RemoteThrown>().Length > 0;
                    strike |= Live("ThunderbrandStrike") > 0;
                    shock |= World.Enemies[0].GetComponentsInChildren<Transform>().Any(t => t.name == "ThunderbrandShock");
                }
                // These checks confirm that the replay created a remote player with an ID other
                // than the local one, which is what the empty --net-in file was for.
                Assert.NotNull(Recording.Remote);
                Assert.NotEqual(Net.LocalPeerID, Recording.Remote.GetPlayerID());
            }
            finally { Recording.Stop(); }
            // After the recording stops, three more seconds run; the first test relies on this
            // when it expects no RemoteThrown to remain.
            Engine.Run(3f);
            return (thrown, strike, shock);
        }

        [Fact]
        public void TrafficFromOneRunIsShownInAnother()
        {
            var seen = Watch();
            Assert.True(seen.thrown, "no copy of the thrown mace");
            Assert.True(seen.strike, "no strike");
            Assert.True(seen.shockOnGrunt, "no shock on the Grunt");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<RemoteThrown>());
        }

        [Fact]
        public void OthersEffectsAreShownOnlyInRangeAndWhenAsked()
        {
            Player me = game.Host.Player;
            Rigidbody body = me.GetComponent<Rigidbody>();
            Vector3 home = me.transform.position;
            try
            {
                // A kinematic body keeps physics from moving the player while parked 300 units
                // behind the origin; the finally puts both the position and the physics back.
                body.isKinematic = true;
                me.transform.position = new Vector3(0f, 0f, -300f);
                Assert.Equal((false, false, false), Watch());
            }
            finally { me.transform.position = home; body.isKinematic = false; }

            // The second case keeps the player in range but turns the display setting off.
            Plugin.ShowOthersEffects.Value = false;
            try { Assert.Equal((false, false, false), Watch()); }
            finally { Plugin.ShowOthersEffects.Value = true; }
        }

        [Fact]
        public void OwnEffectsAreNotShownAndSharingCanBeOff()
        {
            var sent = new List<int>();
            var written = new List<string>();
            // A fresh ZPackage is built on the sent bytes and read instead of the sent package
            // itself. It skips a leading long and records the following int, which the asserts
            // compare with kinds such as KindSpark.
            Action<long, string, object[]> onRpc = (t, m, a) => { var p = new ZPackage(((ZPackage)a[0]).GetArray()); p.ReadLong(); sent.Add(p.ReadInt()); };
            // Every ZDO key written is recorded, so the test can check later that none starting
            // with "MaceThunderbrand" was written while sharing was off.
            Action<ZDO, string, object> onZdo = (z, k, v) => written.Add(k);
            Net.RpcSent += onRpc;
            Net.ZdoChanged += onZdo;
            Character grunt = World.Enemies[0];
            try
            {
                Engine.Run(1f);
                // Sent to everybody, it comes back here, and is dropped: no sparks made by it.
                int before = UnityEngine.Object.FindObjectsOfType<Transform>().Length;
                ThunderbrandNet.Spark(new Vector3(0f, 1f, 1f), Vector3.up);
                // Exactly one RPC of the spark kind goes out, and the transform count does not
                // change, so the echo created nothing locally.
                Assert.Equal(new[] { ThunderbrandNet.KindSpark }, sent);
                Assert.Equal(before, UnityEngine.Object.FindObjectsOfType<Transform>().Length);

                // One shock per enemy in 0.7 s.
                sent.Clear();
                // Worked example: a shock at t=0 is sent; one at t=0.4 falls inside 0.7 s and is
                // dropped (count 1); one at t=0.8 is past the window and is sent (count 2).
                ThunderbrandNet.Shock(grunt, 1f);
                Engine.Run(0.4f);
                ThunderbrandNet.Shock(grunt, 1f);
                Assert.Single(sent);
                Engine.Run(0.4f);
                ThunderbrandNet.Shock(grunt, 1f);
                Assert.Equal(2, sent.Count);

                sent.Clear();
                Plugin.ShareMyEffects.Value = false;
                // Waiting one second lets the 0.7 s shock window lapse, so a missing shock below
                // must come from the setting and not the rate limit.
                Engine.Run(1f);
                ThunderbrandNet.Spark(Vector3.one, Vector3.up);
                ThunderbrandNet.Shock(grunt, 1f);
                ThrowNet.Publish(game.Host.Player, "MaceIron_Thunderbrand", 1, Vector3.one, Vector3.forward, 0f);
                LeapNet.Publish(game.Host.Player, true);
                Assert.Empty(sent);
                Assert.DoesNotContain(written, k => k.StartsWith("MaceThunderbrand"));
            }
            finally
            {
                // The setting and the event hooks are always restored so that later tests in the
                // collection see a normal game.
                Plugin.ShareMyEffects.Value = true;
                Net.RpcSent -= onRpc;
                Net.ZdoChanged -= onZdo;
            }
        }
    }
}
