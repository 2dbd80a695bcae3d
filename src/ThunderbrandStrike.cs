/*
 * Turns a Thunderbrand's secondary swing into a ground lightning strike. A Harmony postfix on
 * Attack.OnAttackTrigger calls OnAttackTrigger, which keeps only the local player's secondary
 * swing with a Thunderbrand. It takes the head's tip, casts down from it with FindImpact, and
 * passes the ground point to Explode. Explode rate-limits strikes, plays visuals, calls
 * ThunderbrandNet.Blast and damages enemies in a sphere. Suppress is set during that damage so the
 * impact hook in ThunderbrandFX adds no second shock.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>Hooks the vanilla attack trigger so a secondary swing can call down a strike.</summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class SecondaryStrikePatch
    {
        private static void Postfix(Attack __instance)
        {
            // A failure is logged here instead of escaping into the game's attack trigger.
            try { ThunderbrandStrike.OnAttackTrigger(__instance); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Strike] secondary attack hook failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    internal static class ThunderbrandStrike
    {
        /// <summary>
        /// Starts at -10 so the very first strike passes the 0.3 s gate.
        /// </summary>
        private static float lastStrike = -10f;
        /// <summary>
        /// Holds each missing effect name once, so each one is logged only once.
        /// </summary>
        private static readonly HashSet<string> missingLogged = new HashSet<string>();
        /// <summary>True while DealDamage hits its targets, so the impact hook adds no shock or
        /// sparks of its own.</summary>
        internal static bool Suppress;

        // The flag the vanilla sequenced path itself honours, when the version still has it.
        private static FieldInfo secondaryFlag;
        /// <summary>
        /// Marks the lookup as done, so the reflection search runs once even when the field does
        /// not exist.
        /// </summary>
        private static bool secondaryFlagLooked;

        /// <summary>Runs the whole strike: visuals, the blast to other clients, and local damage.</summary>
        internal static void Explode(Player owner, ItemDrop.ItemData weapon, Vector3 point)
        {
            if (!Plugin.StrikeEnabled.Value || owner == null || weapon == null) return;
            if (Time.time - lastStrike < 0.3f) return; // one bolt per swing, not one per hit cast
            lastStrike = Time.time;
            // The radius is at least 0.5, whatever the setting.
            float radius = Mathf.Max(0.5f, Plugin.StrikeRadius.Value);
            Plugin.Verbose("[Strike] lightning at " + point.ToString("0.0") + ", radius " + radius.ToString("0.0"));
            SpawnVisuals(point, radius);
            ThunderbrandNet.Blast(point, radius);
            DealDamage(owner, weapon, point, radius);
        }

        private static void DealDamage(Player owner, ItemDrop.ItemData weapon, Vector3 point, float radius)
        {
            // The weapon's own lightning damage, scaled.
            float lightning = weapon.GetDamage().m_lightning * Plugin.StrikeDamageMultiplier.Value;
            // With no lightning on the weapon or a zero multiplier, nothing is damaged, but
            // Explode has already played the visuals.
            if (lightning <= 0f) return;

            // Cleared in finally, so an exception from c.Damage cannot leave impact effects
            // switched off.
            Suppress = true;
            try
            {
                HashSet<Character> hit = new HashSet<Character>();
                // Characters only.
                Collider[] cols = Physics.OverlapSphere(point, radius, ThrowSystem.CharMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cols.Length; i++)
                {
                    Character c = cols[i].GetComponentInParent<Character>();
                    // The set counts a character with several colliders once, and the owner is
                    // never hit.
                    if (c == null || c == owner || !hit.Add(c)) continue;
                    if (!BaseAI.IsEnemy(owner, c)) continue;

                    Vector3 center = c.GetCenterPoint();
                    float dist = Vector3.Distance(point, center);
                    // Falloff runs from 1 at the center to 0.45 at the edge. With radius 4 and
                    // distance 2, it gives 0.725.
                    float falloff = Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(dist / radius));

                    Vector3 dir = center - point;
                    // Every push gets an upward share of at least 15% of its length. A flat
                    // (3,0,0) becomes (3,0.45,0) before normalizing.
                    dir.y = Mathf.Max(dir.y, 0.15f * dir.magnitude);
                    // A target centered on the point gets a straight-up push.
                    if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
                    dir.Normalize();

                    HitData hd = new HitData();
                    hd.m_damage = new HitData.DamageTypes();
                    hd.m_damage.m_lightning = lightning;
                    // Lightning is scaled by falloff and then by the Clubs skill roll. For
                    // example, 30 × 0.725 = 21.75 before the skill factor.
                    hd.m_damage.Modify(falloff);
                    hd.m_damage.Modify(owner.GetRandomSkillFactor(Skills.SkillType.Clubs));
                    hd.m_pushForce = Plugin.StrikePush.Value * falloff;
                    hd.m_staggerMultiplier = 1.5f;
                    hd.m_skill = Skills.SkillType.Clubs;
                    hd.m_dodgeable = false;
                    hd.m_blockable = false;
                    hd.m_dir = dir;
                    hd.m_point = center;
                    hd.SetAttacker(owner);
                    // This passes through the patched Character.Damage, where OnDamage returns
                    // early because Suppress is set.
                    c.Damage(hd);

                    // The shock the impact hook would add, which Suppress holds back here.
                    ThunderbrandShock.ShockShared(c);
                }
            }
            finally
            {
                Suppress = false;
            }
        }

        internal static void SpawnVisuals(Vector3 point, float radius)
        {
            // Each visual stage has its own try, so one failing still lets the rest play.
            try { StrikeFx.Spawn(point, radius); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Strike] the bolt failed: " + e.GetType().Name + ": " + e.Message);
            }

            try
            {
                ShockArcs.SpawnGroundCharge(point, radius, Plugin.StrikeEffectLifetime.Value);
                Volt.SparkBurst(point + Vector3.up * 0.1f, Vector3.up, 70, radius * 0.8f, radius * 2.4f,
                    0.04f, 0.1f, 0.3f, 0.8f, 75f, 0.6f);
                Volt.Flash(point + Vector3.up * 1f, Plugin.StrikeLight.Value, radius * 2.6f, 0.45f);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Strike] ground charge failed: " + e.GetType().Name + ": " + e.Message);
            }

            if (Plugin.StrikeUseVanillaEffects.Value)
            {
                try { SpawnVanillaEffects(point); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[Strike] vanilla lightning effects failed: " + e.GetType().Name + ": " + e.Message);
                }
            }

            try
            {
                if (GameCamera.instance != null)
                {
                    // AddShake is called by name through Traverse; any error is ignored.
                    Traverse.Create(GameCamera.instance).Method("AddShake", point, 25f, 1.5f, false).GetValue();
                }
            }
            catch (System.Exception) { }
        }

        private static void SpawnVanillaEffects(Vector3 point)
        {
            string names = Plugin.StrikeVanillaEffects.Value;
            // A comma-separated list of prefab names; blank entries are skipped.
            if (string.IsNullOrEmpty(names) || ZNetScene.instance == null) return;
            foreach (string raw in names.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    if (missingLogged.Add(name)) Plugin.Verbose("[Strike] the game has no effect called " + name);
                    continue;
                }
                // Created unparented through an EffectList, with no rotation.
                EffectList list = new EffectList();
                list.m_effectPrefabs = new EffectList.EffectData[]
                {
                    new EffectList.EffectData { m_prefab = prefab, m_enabled = true }
                };
                GameObject[] made = list.Create(point, Quaternion.identity, null, 1f, -1);
                if (made == null) continue;
                // Effects live at least 3 s, or the strike lifetime plus 2. A lifetime of 2 gives
                // 4 s, and 0.5 gives 3 s.
                float life = Mathf.Max(3f, Plugin.StrikeEffectLifetime.Value + 2f);
                for (int i = 0; i < made.Length; i++)
                {
                    GameObject go = made[i];
                    if (go == null) continue;
                    // Turn off any Aoe so the effect itself deals no damage.
                    Aoe[] aoes = go.GetComponentsInChildren<Aoe>(true);
                    for (int j = 0; j < aoes.Length; j++) aoes[j].enabled = false;
                    // TimedRemoval removes networked effects through ZNetScene.
                    go.AddComponent<TimedRemoval>().Seconds = life;
                }
            }
        }

        /// <summary>
        /// Checks three sources in order: the record from SecondaryPriorityPatch, then the Humanoid
        /// flag by reflection, then an animation comparison.
        /// </summary>
        private static bool IsSecondary(Player player, Attack attack, ItemDrop.ItemData weapon)
        {
            if (SecondaryPriorityPatch.LastKnown) return SecondaryPriorityPatch.LastWasSecondary;
            if (!secondaryFlagLooked)
            {
                secondaryFlagLooked = true;
                secondaryFlag = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
            }
            if (secondaryFlag != null)
            {
                object v = secondaryFlag.GetValue(player);
                // Only a bool value is accepted; anything else falls through to the animation
                // check.
                if (v is bool) return (bool)v;
            }
            // No flag on this version: go by the animation, unless primary and secondary share it.
            string anim = attack.m_attackAnimation;
            if (string.IsNullOrEmpty(anim)) return false;
            Attack primary = weapon.m_shared.m_attack;
            // When primary and secondary share an animation, the result is false, so such weapons
            // never strike on this path.
            if (primary != null && primary.m_attackAnimation == anim) return false;
            return anim == weapon.m_shared.m_secondaryAttack.m_attackAnimation;
        }

        /// <summary>Called from the vanilla Attack.OnAttackTrigger hook, which fires for the
        /// primary and secondary alike. Only the local player's secondary swing with a
        /// Thunderbrand calls down a strike where the head points at the ground.</summary>
        internal static void OnAttackTrigger(Attack attack)
        {
            if (!Plugin.StrikeEnabled.Value || !Plugin.StrikeOnSecondary.Value) return;
            Traverse ta = Traverse.Create(attack);
            // The attack's character and weapon are read by field name through Traverse.
            Player player = ta.Field("m_character").GetValue<Humanoid>() as Player;
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = ta.Field("m_weapon").GetValue<ItemDrop.ItemData>();
            if (!ThrowSystem.IsThunderbrandItem(weapon)) return;
            if (weapon.m_shared == null || weapon.m_shared.m_secondaryAttack == null) return;
            // Only a secondary swing.
            if (!IsSecondary(player, attack, weapon)) return;

            // This is the fallback tip: 1 unit up and 1.5 ahead of the player, used when there is
            // no head component.
            Vector3 tip = player.transform.position + Vector3.up + player.transform.forward * 1.5f;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            GameObject rightItem = vis != null ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            if (rightItem != null)
            {
                ThunderbrandHead head = rightItem.GetComponent<ThunderbrandHead>();
                // The same head-local tip ThunderbrandHead uses for its trail, in world space.
                if (head != null) tip = rightItem.transform.TransformPoint(head.TipLocal);
            }

            Vector3 impact;
            // With nothing under the tip within reach, there is no strike at all.
            if (!FindImpact(player, tip, out impact)) return;
            Explode(player, weapon, impact);
        }

        private static bool FindImpact(Player player, Vector3 tip, out Vector3 point)
        {
            point = tip;
            // Straight down from just above the tip; the nearest hit that is not the player wins.
            const float len = 2.6f;
            // The ray starts 0.5 above the tip and is 2.6 long, so it reaches 2.1 below the tip.
            Ray ray = new Ray(tip + Vector3.up * 0.5f, Vector3.down);
            RaycastHit[] hits = Physics.RaycastAll(ray, len,
                ThrowSystem.SolidMask | ThrowSystem.CharMask, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                // The player's own colliders are skipped. RaycastAll gives no order, so the
                // nearest hit is found by hand.
                if (hits[i].collider.GetComponentInParent<Player>() == player) continue;
                if (hits[i].distance < bestDist)
                {
                    bestDist = hits[i].distance;
                    // The strike point is lifted 0.1 off the surface.
                    point = hits[i].point + Vector3.up * 0.1f;
                    found = true;
                }
            }
            return found;
        }
    }
}
