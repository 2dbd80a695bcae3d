using System;
using System.Collections.Generic;
using UnityEngine;

namespace MaceThunderbrand
{
    // Shows another player's leap trail, and has mine shown to them. Without this the trail only ever
    // renders on the thrower's own screen.
    //
    // Everyone holds their own copy of the world, and exactly one peer owns each object while every other peer
    // receives its state over the network. So the leap is written into the caster's ZDO by its owner, and each
    // remote watcher reads it back.
    //
    // One int is all "leaping" needs: 1 while on, 0 when off.
    internal static class LeapNet
    {
        /// <summary>
        /// ZDO key the owner writes and every watcher reads; both sides must use the same string or
        /// remote trails never appear.
        /// </summary>
        private const string KLeap = "MaceThunderbrand_Leap";
        /// <summary>
        /// Compared squared against the player-to-player offset, so 120 m becomes 14400 with no
        /// square root per frame.
        /// </summary>
        private const float SeeRange = 120f;

        // Mine, on or off, on change only.
        private static bool published;

        /// <summary>
        /// Each of these logs at most once per session, so a failure repeated every frame cannot
        /// flood the log.
        /// </summary>
        private static bool seenLogged, failLogged;

        // ---- My own leap ------------------------------------------------------------------------------------

        internal static void Publish(Player p, bool on)
        {
            // With no player there is nothing left to reset, so the flag is cleared and a later
            // off call stays silent.
            if (p == null) { published = false; return; }

            // Only worth saying when sharing is on. But never turn it off when nothing was said,
            // which would otherwise send a reset on every swap.
            if (on && !Plugin.ShareMyEffects.Value) return;
            if (!on && !published) return;

            try
            {
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A peer that does not own this ZDO returns here, leaving published unchanged, so
                // the next change tries again.
                if (zdo == null || !zdo.IsOwner()) return; // only the peer who owns me has a say

                // Written only on a change of state, so an unchanged leap costs no network
                // traffic.
                zdo.Set(KLeap, on ? 1 : 0);
                published = on;
            }
            catch (Exception e) { LogFailure("share the leap", e); }
        }

        // ---- Other players' leaps ---------------------------------------------------------------------------

        private static readonly Dictionary<Player, LeapTrail> shown = new Dictionary<Player, LeapTrail>();
        /// <summary>
        /// Collected first and removed afterwards, because removing from shown while iterating it
        /// would throw.
        /// </summary>
        private static readonly List<Player> gone = new List<Player>();

        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            // A null list stands for "show nothing": no local player yet, or showing others
            // switched off.
            List<Player> all = me != null && Plugin.ShowOthersEffects.Value ? Player.GetAllPlayers() : null;

            if (all == null)
            {
                // Stops every trail at once when showing others is turned off or the local player
                // goes away.
                if (shown.Count > 0) RemoveAll();
                return;
            }

            // Only the players who are here.
            foreach (Player p in all)
            {
                if (p == null || p == me) continue;
                // Caught per player, so one broken player object cannot stop the rest from
                // updating.
                try { Follow(me, p); }
                catch (Exception e) { LogFailure("show another player's leap", e); }
            }

            // Clean up after anyone who has left, whatever the reason.
            gone.Clear();
            foreach (KeyValuePair<Player, LeapTrail> kv in shown)
                if (kv.Key == null || !all.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (Player p in gone)
            {
                LeapTrail t;
                // The trail may already be gone or stopped; a null entry is still removed from
                // shown.
                if (shown.TryGetValue(p, out t) && t != null) t.Stop();
                shown.Remove(p);
            }
        }

        private static void Follow(Player me, Player p)
        {
            ZNetView view = p.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

            // A remote player's ZDO is written by whoever owns them. Their own view is left alone; only the
            // caster decides, and only the caster says when the leap ends.
            bool on = zdo != null && zdo.GetInt(KLeap, 0) > 0;

            LeapTrail t;
            bool shownAlready = shown.TryGetValue(p, out t);

            // The caster's flag going to 0 is the only thing that removes the entry, so a trail
            // stopped for range stays listed.
            if (!on) { if (shownAlready) { if (t != null) t.Stop(); shown.Remove(p); } return; }

            bool near = (p.transform.position - me.transform.position).sqrMagnitude <= SeeRange * SeeRange;
            // Once listed, a player leaving range only stops the trail; coming back in range
            // during the same leap does not start a new one.
            if (shownAlready) { if (t != null && !t.Stopped && !near) t.Stop(); return; }
            if (!near) return;

            LeapTrail trail = LeapTrail.Create(p.transform);
            // Create may return null, and then nothing is stored, so a later tick tries again.
            if (trail == null) return;
            shown[p] = trail;

            if (!seenLogged)
            {
                seenLogged = true;
                // Logged for the first player only, as proof that sharing works, and never again
                // that session.
                Plugin.Verbose("[Net] showing " + p.GetPlayerName() + "'s leap");
            }
        }

        private static void RemoveAll()
        {
            foreach (KeyValuePair<Player, LeapTrail> kv in shown)
                if (kv.Value != null) kv.Value.Stop();
            shown.Clear();
        }

        private static void LogFailure(string what, Exception e)
        {
            // Only the first failure of any kind is logged; later ones are dropped silently.
            if (failLogged) return;
            failLogged = true;
            Plugin.Log.LogWarning("[Net] could not " + what + ": " + e.GetType().Name + ": " + e.Message);
        }
    }
}
