/*
 * Adjusts where a shield sits on the back and returns lightning damage when a shield block
 * succeeds. ShieldBackFit resets its transform to the local position captured first, then pushes
 * it along the owning character's back, up and right axes by configured amounts each LateUpdate.
 * ShieldBlockPatch wraps Humanoid.BlockAttack: the prefix records the incoming total damage, and
 * after a successful block by the local player holding a shield and the Thunderbrand, it damages a
 * nearby enemy attacker with a share of it and plays impact and shock effects.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    public class ShieldBackFit : MonoBehaviour
    {
        /// <summary>
        /// Captured on the first LateUpdate that finds an owner, before any offset has been
        /// applied.
        /// </summary>
        private Vector3 baseLocal;
        private bool captured;
        private Character owner;

        private void LateUpdate()
        {
            if (owner == null)
            {
                owner = GetComponentInParent<Character>();
                // Does nothing until the object sits under a Character.
                if (owner == null) return;
            }

            if (!captured)
            {
                baseLocal = transform.localPosition;
                captured = true;
            }

            // Restoring the base first keeps the offset from piling up frame after frame and lets
            // setting changes take effect at once.
            transform.localPosition = baseLocal;

            Transform t = owner.transform;
            // A world-space offset: positive values move the shield backwards, upwards and to the
            // owner's right.
            Vector3 push = -t.forward * Plugin.ShieldBackOffset.Value
                         + t.up * Plugin.ShieldBackLift.Value
                         + t.right * Plugin.ShieldBackSide.Value;
            if (push.sqrMagnitude > 0.000001f) transform.position += push;
        }

        private void OnDestroy()
        {
            // Puts the shield back where it was found.
            if (captured) transform.localPosition = baseLocal;
        }
    }

    [HarmonyPatch]
    internal static class ShieldBlockPatch
    {
        private static bool failedLogged;
        /// <summary>
        /// Starts far in the past so the first block can always shock.
        /// </summary>
        private static float lastShock = -10f;

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Humanoid), "BlockAttack");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Prefix(HitData __0, out float __state)
        {
            // Totals the hit's damage before BlockAttack runs; Postfix scales the return shock
            // from this figure.
            __state = __0 != null ? __0.GetTotalDamage() : 0f;
        }

        private static void Postfix(Humanoid __instance, HitData __0, Character __1, bool __result, float __state)
        {
            // A failing shock is logged once and never breaks the block itself.
            try { OnBlocked(__instance, __0, __1, __result, __state); }
            catch (Exception e)
            {
                if (!failedLogged) { failedLogged = true; Plugin.Log.LogWarning("[Shields] shock on block failed: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        private static void OnBlocked(Humanoid blocker, HitData hit, Character attacker, bool blocked, float incoming)
        {
            if (!blocked || !Plugin.ShieldShockOnBlock.Value || Plugin.ShieldShockRatio.Value <= 0f) return;
            Player player = blocker as Player;
            if (player == null || player != Player.m_localPlayer) return;

            Traverse t = Traverse.Create(player);
            // The current blocker is read through reflection and must be a shield.
            ItemDrop.ItemData blockItem = t.Method("GetCurrentBlocker").GetValue() as ItemDrop.ItemData;
            if (blockItem == null || blockItem.m_shared == null || blockItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;

            if (!Plugin.GearWithMace.Value) return;
            if (!ThrowSystem.IsThunderbrandItem(player.GetCurrentWeapon())) return;

            // The attacker must be a living enemy other than the player, no more than 6 m away.
            if (attacker == null || attacker == player || attacker.IsDead()) return;
            if (!BaseAI.IsEnemy(player, attacker)) return;
            Vector3 from = player.transform.position;
            if (Vector3.Distance(from, attacker.transform.position) > 6f) return;

            // A shared 0.35 s cooldown for all blocks.
            if (Time.time - lastShock < 0.35f) return;
            lastShock = Time.time;

            // Incoming 60 with ratio 0.25 and max 20 deals 15; incoming 2 gives 0.5, raised to the
            // floor of 1, and a max below 1 counts as 1.
            float dmg = Mathf.Clamp(incoming * Plugin.ShieldShockRatio.Value, 1f, Mathf.Max(1f, Plugin.ShieldShockMax.Value));
            Vector3 point = attacker.GetCenterPoint();
            Vector3 dir = point - from;
            dir.y = 0f;
            // Falls back to the player's facing when the attacker is straight above or below.
            if (dir.sqrMagnitude < 0.0001f) dir = player.transform.forward;
            dir.Normalize();

            // Pure lightning that cannot be dodged or blocked, with no push and no skill.
            HitData extra = new HitData();
            extra.m_damage = default(HitData.DamageTypes);
            extra.m_damage.m_lightning = dmg;
            extra.m_point = point;
            extra.m_dir = dir;
            extra.m_pushForce = 0f;
            extra.m_dodgeable = false;
            extra.m_blockable = false;
            extra.m_skill = Skills.SkillType.None;
            extra.SetAttacker(player);
            // Suppress is set only around this Damage call and cleared in finally, even if Damage
            // throws.
            ThunderbrandStrike.Suppress = true;
            try { attacker.Damage(extra); } finally { ThunderbrandStrike.Suppress = false; }

            // The burst uses the blocked hit's point when it is set, otherwise the attacker's
            // centre.
            Vector3 burst = hit != null && hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : point;
            ThunderbrandFX.SpawnImpactShared(burst, -dir + Vector3.up * 0.4f);
            ThunderbrandShock.ShockShared(attacker);
        }
    }
}
