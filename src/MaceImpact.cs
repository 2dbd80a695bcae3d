/*
 * Replays an item's impact visuals at a point, looking the item prefab up in ObjectDB by its drop
 * prefab's name. Play applies the config switch and a 0.3 s throttle, runs PlayLocal, and passes
 * the name, point, normal and flag to ThunderbrandNet.Mace. PlayLocal plays a hit effect list,
 * then follows the smash attack's spawn-on-trigger object and its projectile. SpawnObject and
 * PlayProjectile call each other with a depth counter that caps the chain. Spawned copies get
 * their Aoe components disabled and a timed removal. Describe and LogAnimatorOnce only write
 * verbose diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// Replays a thrown mace's own impact effects where it hit: the item's hit effects, and the
    /// objects and projectile effects its smash attack spawns. The copies are visuals only.
    /// </summary>
    internal static class MaceImpact
    {
        /// <summary>
        /// Starts at -10, so the first Play is never throttled.
        /// </summary>
        private static float lastPlayed = -10f;
        private static bool animatorLogged;
        private static bool playFailedLogged;
        /// <summary>
        /// Holds item names that have already been described. HashSet.Add returns false for a
        /// repeat, which limits logging to once per name.
        /// </summary>
        private static readonly HashSet<string> described = new HashSet<string>();

        private static bool HasEffects(EffectList list)
        {
            return list != null && list.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0;
        }

        /// <summary>
        /// Traverse reads the field by name, including non-public fields. A null target gives the
        /// default value, so a null attack yields null objects downstream.
        /// </summary>
        private static T Get<T>(object target, string field)
        {
            return target == null ? default(T) : Traverse.Create(target).Field(field).GetValue<T>();
        }

        /// <summary>
        /// The secondary attack is used only when it has an animation name set; otherwise the
        /// primary attack is used.
        /// </summary>
        private static Attack SmashOf(ItemDrop.ItemData.SharedData shared)
        {
            Attack a = shared.m_secondaryAttack;
            if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation))
            {
                return a;
            }
            return shared.m_attack;
        }

        /// <summary>
        /// Logs, once per item and when verbose logging is on, the effect lists the item carries
        /// and the objects and effect lists of its attack and that attack's projectile.
        /// </summary>
        private static void Describe(string name, ItemDrop.ItemData.SharedData source, Attack attack)
        {
            if (Plugin.VerboseLog == null || !Plugin.VerboseLog.Value || !described.Add(name))
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            // Includes non-public instance fields, so the log shows every EffectList and
            // GameObject field whatever its access level.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            sb.Append("item effects: ");
            foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(flags))
            {
                if (f.FieldType != typeof(EffectList))
                {
                    continue;
                }
                EffectList list = f.GetValue(source) as EffectList;
                if (HasEffects(list))
                {
                    sb.Append(f.Name).Append("(").Append(list.m_effectPrefabs.Length).Append(") ");
                }
            }
            sb.Append("| attack: ");
            if (attack != null)
            {
                foreach (FieldInfo f in typeof(Attack).GetFields(flags))
                {
                    if (f.FieldType == typeof(GameObject))
                    {
                        GameObject go = f.GetValue(attack) as GameObject;
                        if (go != null)
                        {
                            sb.Append(f.Name).Append("=").Append(go.name).Append(" ");
                        }
                    }
                    else if (f.FieldType == typeof(EffectList))
                    {
                        EffectList list = f.GetValue(attack) as EffectList;
                        if (HasEffects(list))
                        {
                            sb.Append(f.Name).Append("(").Append(list.m_effectPrefabs.Length).Append(") ");
                        }
                    }
                }
            }
            // When attack is null, Get returns null, so the projectile section is skipped.
            GameObject proj = Get<GameObject>(attack, "m_attackProjectile");
            Projectile p = proj != null ? proj.GetComponent<Projectile>() : null;
            if (p != null)
            {
                sb.Append("| projectile ").Append(proj.name).Append(": ");
                foreach (FieldInfo f in typeof(Projectile).GetFields(flags))
                {
                    if (f.FieldType == typeof(GameObject))
                    {
                        GameObject go = f.GetValue(p) as GameObject;
                        if (go != null)
                        {
                            sb.Append(f.Name).Append("=").Append(go.name).Append(" ");
                        }
                    }
                    else if (f.FieldType == typeof(EffectList))
                    {
                        EffectList list = f.GetValue(p) as EffectList;
                        if (HasEffects(list))
                        {
                            sb.Append(f.Name).Append("(").Append(list.m_effectPrefabs.Length).Append(") ");
                        }
                    }
                }
            }
            Plugin.Verbose("[MaceImpact] " + name + " replays its own impact | " + sb.ToString().Trim());
        }

        /// <summary>
        /// Plays the thrown mace's own impact at a point on this machine and sends it to the
        /// other players. Calls within 0.3 s of the last one are ignored.
        /// </summary>
        internal static void Play(ItemDrop.ItemData item, Vector3 point, Vector3 normal, bool onWorld)
        {
            if (!Plugin.MaceImpactOnThrow.Value || item == null || item.m_dropPrefab == null)
            {
                return;
            }
            // The throttle applies across all items and points. For example, a call 0.2 s after
            // the last played one is dropped, and lastPlayed is not moved by it.
            if (Time.time - lastPlayed < 0.3f)
            {
                return;
            }
            lastPlayed = Time.time;
            // Only the drop prefab name is passed on. PlayLocal looks the item up again through
            // ObjectDB, so an item without a drop prefab plays nothing.
            string name = item.m_dropPrefab.name;
            PlayLocal(name, point, normal, onWorld);
            ThunderbrandNet.Mace(name, point, normal, onWorld);
        }

        /// <summary>
        /// Plays the named item's impact at a point on this machine: its terrain or hit effect,
        /// and what its smash attack spawns on trigger and as a projectile.
        /// </summary>
        internal static void PlayLocal(string itemName, Vector3 point, Vector3 normal, bool onWorld)
        {
            if (!Plugin.MaceImpactOnThrow.Value || string.IsNullOrEmpty(itemName) || ObjectDB.instance == null)
            {
                return;
            }
            // A name missing from ObjectDB, or a prefab without ItemDrop shared data, ends the
            // call silently.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
            ItemDrop source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (source == null || source.m_itemData == null || source.m_itemData.m_shared == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = source.m_itemData.m_shared;
            Attack attack = SmashOf(shared);
            Quaternion rot = Quaternion.identity;
            // Any exception in the replay is logged once for the whole session and then swallowed,
            // so the caller continues.
            try
            {
                Describe(itemName, shared, attack);
                // Prefers the terrain list for world hits and the hit list otherwise, falling back
                // to the other list when the first is empty. For example, onWorld with an empty
                // m_hitTerrainEffect plays m_hitEffect.
                EffectList impact = Get<EffectList>(shared, onWorld ? "m_hitTerrainEffect" : "m_hitEffect");
                if (!HasEffects(impact))
                {
                    impact = Get<EffectList>(shared, onWorld ? "m_hitEffect" : "m_hitTerrainEffect");
                }
                if (HasEffects(impact))
                {
                    impact.Create(point, rot, null, 1f, -1, default(ZDOID));
                }
                // Both chains start at depth 0.
                SpawnObject(Get<GameObject>(attack, "m_spawnOnTrigger"), point, rot, 0);
                PlayProjectile(Get<GameObject>(attack, "m_attackProjectile"), point, rot, 0);
            }
            catch (Exception e)
            {
                if (!playFailedLogged)
                {
                    playFailedLogged = true;
                    Plugin.Log.LogWarning("[MaceImpact] could not play the impact effects: "
                                          + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private static void SpawnObject(GameObject prefab, Vector3 point, Quaternion rot, int depth)
        {
            // Each hop between SpawnObject and PlayProjectile adds 1, and any call with a depth
            // above 2 returns. For example: SpawnObject(0) → PlayProjectile(1) → SpawnObject(2) →
            // PlayProjectile(3), which stops. This bounds prefabs that refer back to each other.
            if (prefab == null || depth > 2)
            {
                return;
            }
            // A prefab containing a Projectile, even an inactive one, is not instantiated; only
            // its projectile hit effects are replayed.
            if (prefab.GetComponentInChildren<Projectile>(true) != null)
            {
                PlayProjectile(prefab, point, rot, depth + 1);
                return;
            }
            // Wraps the single prefab in an EffectList, so it is instantiated through the game's
            // effect creation at the point.
            EffectList list = new EffectList();
            list.m_effectPrefabs = new EffectList.EffectData[]
            {
                new EffectList.EffectData { m_prefab = prefab, m_enabled = true },
            };
            GameObject[] spawned = list.Create(point, rot, null, 1f, -1, default(ZDOID));
            if (spawned == null)
            {
                return;
            }
            // The copies deal no damage: their Aoe components are switched off, and each copy
            // is removed after the configured strike effect lifetime.
            float life = Mathf.Max(1f, Plugin.StrikeEffectLifetime.Value);
            foreach (GameObject go in spawned)
            {
                if (go == null)
                {
                    continue;
                }
                // Includes inactive children, so an Aoe that becomes active later is also
                // disabled.
                Aoe[] aoes = go.GetComponentsInChildren<Aoe>(true);
                for (int i = 0; i < aoes.Length; i++)
                {
                    aoes[i].enabled = false;
                }
                // The lifetime is at least 1 s, even when the configured value is lower.
                go.AddComponent<TimedRemoval>().Seconds = life;
            }
        }

        private static void PlayProjectile(GameObject proj, Vector3 point, Quaternion rot, int depth)
        {
            if (proj == null || depth > 2)
            {
                return;
            }
            // Also finds a Projectile on a child object, active or not.
            Projectile p = proj.GetComponentInChildren<Projectile>(true);
            if (p == null)
            {
                return;
            }
            // Both lists are played when present, in this order.
            string[] hitLists = { "m_hitEffects", "m_spawnOnHitEffects" };
            for (int i = 0; i < hitLists.Length; i++)
            {
                EffectList list = Get<EffectList>(p, hitLists[i]);
                if (HasEffects(list))
                {
                    list.Create(point, rot, null, 1f, -1, default(ZDOID));
                }
            }
            // Goes one level deeper, so a spawn-on-hit prefab that holds another projectile can
            // recurse only until the depth cap.
            SpawnObject(Get<GameObject>(p, "m_spawnOnHit"), point, rot, depth + 1);
        }

        /// <summary>Lists the local player's animator parameters, once, when verbose logging is on.</summary>
        internal static void LogAnimatorOnce()
        {
            if (animatorLogged || Plugin.VerboseLog == null || !Plugin.VerboseLog.Value)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            Animator a = local != null ? local.GetComponentInChildren<Animator>() : null;
            if (a == null)
            {
                return;
            }
            // Marked as logged only once an animator is found, so a call made before the player
            // exists still allows a later attempt.
            animatorLogged = true;
            StringBuilder sb = new StringBuilder();
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                // One letter per parameter type; any type that is not a trigger, int or float is
                // labelled b.
                string kind = p.type == AnimatorControllerParameterType.Trigger ? "t"
                    : p.type == AnimatorControllerParameterType.Int ? "i"
                    : p.type == AnimatorControllerParameterType.Float ? "f" : "b";
                sb.Append(p.name).Append("(").Append(kind).Append(") ");
            }
            Plugin.Verbose("[Secondary] player animator parameters: " + sb.ToString().Trim());
        }
    }
}
