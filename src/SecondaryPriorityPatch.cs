/*
 * Hooks Humanoid.StartAttack so a Thunderbrand secondary attack asked for by the local player runs
 * ahead of other mods' handling. For local calls the prefix notes whether a secondary was asked
 * for and which attack was current. When priority applies, it moves the weapon's secondary Attack
 * into the primary slot and clears the secondary flag, so the game starts it as a main attack. The
 * postfix detects whether an attack started and logs it, and the finalizer puts the primary back
 * and marks a started attack as secondary. RestoreStale undoes a swap left pending, and
 * LogPatchOwnersOnce lists which Harmony patches sit on related methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    [HarmonyPatch]
    internal static class SecondaryPriorityPatch
    {
        /// <summary>
        /// The swap applied most recently and not yet restored.
        /// </summary>
        private static SecondarySwap pending;
        private static bool announced, failLogged, askedLocal, askedSecondary;
        /// <summary>
        /// The local player's attack before the call, compared by reference in Postfix to tell
        /// whether a new attack started.
        /// </summary>
        private static object attackBefore;

        /// <summary>
        /// LastKnown turns true after the first local call that started an attack, and
        /// LastWasSecondary records what that call asked for.
        /// </summary>
        internal static bool LastKnown, LastWasSecondary;
        private static int attackLines;
        private static bool ownersLogged;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) });
        }

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch class entirely.
            if (TargetMethod() != null) return true;
            Plugin.Log.LogInfo("[Secondary] this game version's Humanoid.StartAttack(Character, bool) was not found; the Thunderbrand secondary cannot be given priority");
            return false;
        }

        /// <summary>
        /// First priority puts this prefix ahead of other prefixes; __1 is the bool argument, taken
        /// by ref so it can be rewritten.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Humanoid __instance, ref bool __1, out SecondarySwap __state)
        {
            __state = null;
            // Cleared on every call, so Postfix only reports calls made for the local player.
            askedLocal = false;
            try
            {
                Player p = __instance as Player;
                if (p != null && p == Player.m_localPlayer)
                {
                    askedLocal = true;
                    askedSecondary = __1;
                    attackBefore = Traverse.Create(p).Field("m_currentAttack").GetValue();
                }
            }
            catch (Exception) { askedLocal = false; }

            // Everything below applies only to secondary requests.
            if (!__1) return;
            try
            {
                if (!Plugin.SecondaryPriority.Value) return;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (!ThrowSystem.IsThunderbrandItem(weapon) || weapon.m_shared == null) return;

                Attack second = weapon.m_shared.m_secondaryAttack;
                if (second == null || string.IsNullOrEmpty(second.m_attackAnimation)) return;

                SecondarySwap swap = new SecondarySwap
                {
                    Shared = weapon.m_shared,
                    Primary = weapon.m_shared.m_attack,
                    AttackBefore = Traverse.Create(player).Field("m_currentAttack").GetValue()
                };
                // m_shared is edited in place, so until Restore runs any read of its m_attack sees
                // the secondary.
                weapon.m_shared.m_attack = second;
                // With the flag cleared, the game starts the swapped-in attack through its
                // main-attack path.
                __1 = false;
                __state = swap;
                // Kept outside __state too, so RestoreStale can undo it if the finalizer never
                // runs.
                pending = swap;
                if (!announced)
                {
                    announced = true;
                    Plugin.Verbose("[Secondary] a Thunderbrand secondary attack was started with priority over other mods (animation " + second.m_attackAnimation + ")");
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a repeated error does not flood the log.
                if (!failLogged)
                {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Secondary] could not give the secondary attack priority: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private static void Postfix(Humanoid __instance)
        {
            if (!askedLocal) return;
            askedLocal = false;
            try
            {
                object current = Traverse.Create(__instance).Field("m_currentAttack").GetValue();
                // A start is recognised only when the current attack is non-null and a different
                // object from the snapshot.
                bool started = current != null && !object.ReferenceEquals(current, attackBefore);

                if (started)
                {
                    LastKnown = true;
                    LastWasSecondary = askedSecondary;
                }

                // At most 60 detail lines are written, and only with verbose logging on.
                if (Plugin.VerboseLog == null || !Plugin.VerboseLog.Value || attackLines >= 60) return;
                Player p = __instance as Player;
                ItemDrop.ItemData weapon = p != null ? p.GetCurrentWeapon() : null;
                if (!ThrowSystem.IsThunderbrandItem(weapon)) return;
                attackLines++;
                Plugin.Verbose("[Attack] " + weapon.m_dropPrefab.name + ": the " + (askedSecondary ? "secondary" : "main") + " attack was asked for; " + (started ? "it started (animation " + Plugin.AttackName(current as Attack) + ")" : "NOTHING started (refused by the game or by another mod)") + "; held as " + weapon.m_shared.m_animationState);
            }
            catch (Exception) { }
        }

        // Whatever StartAttack throws, the secondary attack swapped into the primary slot is always taken out again.
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, Humanoid __instance, SecondarySwap __state)
        {
            // Restore errors are swallowed, and returning the original exception leaves
            // StartAttack's own outcome unchanged.
            try { Restore(__instance, __state); } catch (Exception) { }
            return __exception;
        }

        private static void Restore(Humanoid who, SecondarySwap swap)
        {
            // Done makes Restore run once per swap, whether it is reached from the finalizer or
            // from RestoreStale.
            if (swap == null || swap.Done) return;
            swap.Done = true;
            if (swap.Shared != null) swap.Shared.m_attack = swap.Primary;
            // pending is cleared only when it still refers to this swap, not to a newer one.
            if (object.ReferenceEquals(pending, swap)) pending = null;

            if (who != null)
            {
                Traverse t = Traverse.Create(who);
                object now = t.Field("m_currentAttack").GetValue();
                // An attack that started during the swapped call is flagged secondary, since the
                // game started it as a main attack; with no Humanoid, as from RestoreStale, only
                // the slot is restored.
                if (now != null && !object.ReferenceEquals(now, swap.AttackBefore)) t.Field("m_currentAttackIsSecondary").SetValue(true);
            }
        }

        internal static void RestoreStale()
        {
            if (pending != null) Restore(null, pending);
        }

        internal static void LogPatchOwnersOnce()
        {
            // Runs once, and only with verbose logging on.
            if (ownersLogged || Plugin.VerboseLog == null || !Plugin.VerboseLog.Value) return;
            ownersLogged = true;
            Describe(typeof(Humanoid), "StartAttack");
            Describe(typeof(Player), "PlayerAttackInput");
            Describe(typeof(Player), "SetControls");
            Describe(typeof(Attack), "Start");
            Describe(typeof(Attack), "OnAttackTrigger");
        }

        private static void Describe(Type type, string name)
        {
            string label = type.Name + "." + name;
            try
            {
                MethodBase m = AccessTools.Method(type, name);
                if (m == null) { Plugin.Verbose("[Secondary] hooks on " + label + ": method not in this game version"); return; }
                Patches p = Harmony.GetPatchInfo(m);
                // GetPatchInfo returns null for a method nobody has patched.
                if (p == null) { Plugin.Verbose("[Secondary] hooks on " + label + ": none"); return; }
                StringBuilder sb = new StringBuilder();
                Append(sb, "prefix", p.Prefixes);
                Append(sb, "postfix", p.Postfixes);
                Append(sb, "transpiler", p.Transpilers);
                Append(sb, "finalizer", p.Finalizers);
                Plugin.Verbose("[Secondary] hooks on " + label + ": " + (sb.Length > 0 ? sb.ToString().Trim() : "none"));
            }
            catch (Exception e) { Plugin.Verbose("[Secondary] hooks on " + label + ": could not be listed (" + e.GetType().Name + ")"); }
        }

        private static void Append(StringBuilder sb, string kind, IEnumerable<Patch> list)
        {
            if (list == null) return;
            // Each patch adds an entry like "prefix someOwner (priority 400); ".
            foreach (Patch p in list) sb.Append(kind).Append(' ').Append(p.owner).Append(" (priority ").Append(p.priority).Append("); ");
        }
    }
}
