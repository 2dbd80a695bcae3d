/*
 * Lets the local player throw a mace whose drop prefab name ends in "_Thunderbrand" and recall it.
 * TryThrow validates the weapon and stamina, then either plays an animation and releases after a
 * coroutine delay or releases at once. Release unequips the item and spawns a copy of its attach
 * root carrying ThrownThunderbrand, recorded in ThrowSystem.Active. That component moves itself
 * each frame through the Out, Falling, Stuck and Returning states, damaging enemies it passes and
 * mirroring its pose through ThrowNet. On a catch it re-equips the item, and EquipGuardPatch
 * blocks equipping the item in flight except during that re-equip.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    internal static class ThrowSystem
    {
        // The thrown mace currently in flight (null when none). Used to block re-equipping it
        // from the inventory while it is away.
        internal static ThrownThunderbrand Active;

        // Set while the mod itself returns the thrown mace to hand, so the equip guard lets it through.
        internal static bool AllowEquip;

        // The mace is "in the cast" between the throw animation starting and the projectile leaving the
        // hand. Throwing again during that window is a no-op.
        internal static bool Pending;

        /// <summary>
        /// A value of -1 means the mask has not been built yet; each property builds its mask on
        /// first access.
        /// </summary>
        private static int solidMask = -1;
        private static int charMask = -1;

        internal static int SolidMask
        {
            get
            {
                // Layers that stop the flying mace: world geometry, building pieces, terrain,
                // vehicles and blockers.
                if (solidMask == -1) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");
                return solidMask;
            }
        }

        internal static int CharMask
        {
            get
            {
                // Character layers scanned by the damage sweep, since the solid ray does not
                // include them.
                if (charMask == -1) charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
                return charMask;
            }
        }

        internal static bool IsThunderbrandItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.EndsWith("_Thunderbrand");
        }

        internal static bool InputAllowed()
        {
            Player holder = Player.m_localPlayer;
            if (holder == null || holder.IsDead()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            return true;
        }

        internal static void TryThrow(Player player)
        {
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            if (!IsThunderbrandItem(item) || player.InAttack()) return;
            GameObject prefab = item.m_dropPrefab;
            Transform attachPrefab = Plugin.AttachRoot(prefab);
            // Refused when Plugin.AttachRoot gives back the prefab's own transform or the root
            // lacks a ThunderbrandHead.
            if (attachPrefab == prefab.transform || attachPrefab.GetComponent<ThunderbrandHead>() == null)
            {
                player.Message(MessageHud.MessageType.Center, "This mace can't be thrown");
                return;
            }
            // Checked before stamina is spent, so pressing again during the wind-up costs nothing.
            if (Pending) return;

            float stamina = Plugin.ThrowStamina.Value;
            if (stamina > 0f)
            {
                if (!player.HaveStamina(stamina))
                {
                    player.Message(MessageHud.MessageType.TopLeft, "Not enough stamina");
                    return;
                }
                player.UseStamina(stamina);
            }

            // The coroutine needs the plugin's MonoBehaviour; without it the throw releases at
            // once. Pending is set first so repeat presses stop at the check above.
            if (Plugin.ThrowAnimationEnabled.Value && Plugin.Instance != null)
            {
                Pending = true;
                PlayThrowAnimation(player);
                Plugin.Instance.StartCoroutine(ReleaseAfterDelay(player, item, attachPrefab));
            }
            else
            {
                Release(player, item, attachPrefab);
            }
        }

        private static void PlayThrowAnimation(Player player)
        {
            try
            {
                // The animator field is read by reflection; any failure is only logged and the
                // throw still goes ahead.
                ZSyncAnimation z = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
                if (z != null) z.SetTrigger(Plugin.ThrowAnimationName.Value);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Throw animation failed: " + ex.Message); }
        }

        private static IEnumerator ReleaseAfterDelay(Player player, ItemDrop.ItemData item, Transform attachPrefab)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, Plugin.ThrowReleaseDelay.Value));
            // Cleared before the abort checks, so a cancelled wind-up never leaves throwing
            // blocked.
            Pending = false;
            // Abort if anything changed during the wind-up; the animation simply ends.
            if (player == null || player.IsDead() || Active != null) yield break;
            // Switching weapons during the wind-up cancels the release.
            if (player.GetCurrentWeapon() != item) yield break;
            Release(player, item, attachPrefab);
        }

        private static void Release(Player player, ItemDrop.ItemData item, Transform attachPrefab)
        {
            Vector3 forward = player.GetLookDir();
            // Spawns 0.7 units ahead of the eyes and 0.15 below, so the first ray starts
            // clear of the thrower's own collider.
            Vector3 start = player.GetEyePoint() + forward * 0.7f + Vector3.down * 0.15f;

            // Unequipped before spawning; Finish later checks that the inventory still holds this
            // item before re-equipping it.
            player.UnequipItem(item, false);

            // Clones the held visual (the attach root), not the drop prefab, and activates it in
            // case the source is inactive.
            GameObject go = Object.Instantiate(attachPrefab.gameObject);
            go.name = "ThunderbrandThrown";
            go.SetActive(true);
            ThrownThunderbrand thrown = go.AddComponent<ThrownThunderbrand>();
            thrown.Init(player, item, start, forward);
            Active = thrown;
        }
    }

    /// <summary>
    /// A prefix that returns false skips the original EquipItem, and __result = false reports the
    /// equip as failed. It only acts for the local player and the exact item in flight.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipGuardPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (ThrowSystem.Active != null && !ThrowSystem.AllowEquip && __instance == Player.m_localPlayer && ThrowSystem.Active.Item == item)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Your mace is in flight");
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Drives the spawned mace by hand, with no rigidbody: it moves pos itself, raycasts for solid
    /// hits and sweeps a capsule for enemies.
    /// </summary>
    public class ThrownThunderbrand : MonoBehaviour
    {
        /// <summary>
        /// Out is straight flight, Falling is flight past ThrowRange under gravity, Stuck follows a
        /// solid hit, and Returning homes on the player.
        /// </summary>
        private enum State { Out, Falling, Stuck, Returning }

        private Player player;
        private ItemDrop.ItemData item;
        private ThunderbrandHead head;

        // Orientation: the mace's head axis is aligned with its motion and rolled by the spin angle
        // about the sideways axis.
        private Vector3 headDirLocal = Vector3.up;
        /// <summary>
        /// World direction the head axis is aligned to; during the return it is set opposite to the
        /// motion.
        /// </summary>
        private Vector3 flightDir = Vector3.forward;

        /// <summary>
        /// Midpoint of the head in mesh-local space; Apply places this point, not the transform
        /// origin, at pos.
        /// </summary>
        private Vector3 centerLocal;
        private Vector3 pos;
        private Vector3 velocity;
        private State state;
        private float stateTime;
        /// <summary>
        /// Distance covered while Out, compared with ThrowRange.
        /// </summary>
        private float travelled;
        private float spin;
        /// <summary>
        /// Current homing speed, ramped up in Return.
        /// </summary>
        private float returnSpeed;
        private string itemName = "";
        private bool finished;
        private bool exploded;

        // Set while the recall emote started by this throw may still be playing.
        private bool emoting;
        private static bool emoteFailed; // log a failed recall emote once, then stay quiet

        private readonly HashSet<Character> hitSet = new HashSet<Character>(); // enemies already struck this flight

        internal ItemDrop.ItemData Item { get { return item; } }

        internal void Init(Player p, ItemDrop.ItemData it, Vector3 start, Vector3 dir)
        {
            player = p;
            item = it;
            head = GetComponent<ThunderbrandHead>();
            if (head != null)
            {
                // The head's centre and axis come from ThunderbrandHead; an axis shorter than 0.01
                // keeps the default up.
                centerLocal = (head.BaseLocal + head.TipLocal) * 0.5f;
                Vector3 headAxis = head.TipLocal - head.BaseLocal;
                if (headAxis.sqrMagnitude > 0.0001f)
                    headDirLocal = headAxis.normalized; // head axis in the mesh-local frame
                head.ForceEmit = true; // thrown mace always crackles, even at low glow
            }
            itemName = it != null && it.m_dropPrefab != null ? it.m_dropPrefab.name : "";

            pos = start;
            flightDir = dir.normalized;
            // Velocity stays constant while Out; gravity only applies once Falling.
            velocity = flightDir * Plugin.ThrowSpeed.Value;
            state = State.Out;
            // Pose and network state are pushed at once so the first frame is already correct.
            Apply();
            Share();
        }

        // Mirror the thrown mace to the other players.
        private void Share()
        {
            // Published as 1 to 4 (Out=1, Falling=2, Stuck=3, Returning=4).
            ThrowNet.Publish(player, itemName, (int)state + 1, pos, flightDir, spin);
        }

        internal void StartRecall()
        {
            // Repeated calls do not restart the recall delay or replay the emote.
            if (state == State.Returning || finished) return;
            state = State.Returning;
            stateTime = 0f;
            // Clearing lets enemies struck on the way out be hit again on the way back.
            hitSet.Clear();
            // Starts at 40% of ReturnSpeed with a floor of 8. For example, ReturnSpeed 30 starts
            // at 12 and Return ramps it up by 60 per second, reaching 30 after 0.3 s.
            returnSpeed = Mathf.Max(8f, Plugin.ReturnSpeed.Value * 0.4f);
            if (head != null) head.ForceEmit = true;
            PlayRecallEmote();
        }

        private void PlayRecallEmote()
        {
            // An empty or whitespace setting disables the emote.
            string emote = Plugin.RecallEmote.Value == null ? "" : Plugin.RecallEmote.Value.Trim();
            if (emote.Length == 0 || player == null || player.IsDead()) return;
            try
            {
                // StartEmote is invoked by reflection; emoting is set only if the call did not
                // throw.
                Traverse.Create(player).Method("StartEmote", new object[] { emote, true }).GetValue();
                emoting = true;
            }
            catch (System.Exception ex)
            {
                if (!emoteFailed)
                {
                    emoteFailed = true;
                    Plugin.Log.LogWarning("[Throw] recall emote '" + emote + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void StopRecallEmote()
        {
            if (!emoting || player == null) return;
            emoting = false;
            try
            {
                // StopEmote is called only while some emote is active; errors are ignored because
                // this runs during cleanup.
                if (Traverse.Create(player).Method("InEmote").GetValue<bool>())
                    Traverse.Create(player).Method("StopEmote").GetValue();
            }
            catch (System.Exception) { }
        }

        private void Update()
        {
            // Owner gone, dead or no longer the local player ends the throw without a catch.
            if (player == null || player.IsDead() || player != Player.m_localPlayer) { Finish(false); return; }

            float dt = Time.deltaTime;
            stateTime += dt;
            switch (state)
            {
                case State.Out:
                    Fly(dt, false);
                    break;
                case State.Falling:
                    // Past the maximum throw range the mace drops under gravity.
                    velocity += Physics.gravity * dt;
                    Fly(dt, true);
                    // After 6 s of falling without hitting anything, the mace recalls itself.
                    if (state == State.Falling && stateTime > 6f) StartRecall();
                    break;
                case State.Stuck:
                    // An AutoRecallSeconds of 0 or less leaves a stuck mace in place until
                    // StartRecall is called.
                    if (Plugin.AutoRecallSeconds.Value > 0f && stateTime >= Plugin.AutoRecallSeconds.Value)
                        StartRecall();
                    break;
                case State.Returning:
                    Return(dt);
                    break;
            }

            // Finish has destroyed the object, so it is not posed or published again.
            if (finished) return;

            if (state != State.Stuck) spin += Plugin.SpinSpeed.Value * dt;

            Apply();
            Share();
        }

        private void Fly(float dt, bool falling)
        {
            Vector3 step = velocity * dt;
            float len = step.magnitude;
            if (len < 0.0001f) return;
            Vector3 dirN = step / len;

            // The ray reaches 0.15 past the step so contact is caught slightly early; pos is then
            // set 0.15 back from the hit so the mace rests outside the surface.
            if (Physics.Raycast(pos, dirN, out RaycastHit hit, len + 0.15f, ThrowSystem.SolidMask, QueryTriggerInteraction.Ignore))
            {
                // The sweep stops at the hit point, so enemies behind the wall are not struck.
                SweepDamage(pos, hit.point);
                pos = hit.point - dirN * 0.15f;
                flightDir = dirN;
                Land(hit.point, hit.normal);
                return;
            }
            SweepDamage(pos, pos + step);
            pos += step;
            travelled += len;
            flightDir = dirN;
            if (!falling && travelled >= Plugin.ThrowRange.Value)
            {
                state = State.Falling;
                stateTime = 0f;
                // Halving the speed (30 becomes 15) lets gravity bend the path down quickly.
                velocity *= 0.5f; // slow down, start tipping down
            }
        }

        private void Return(float dt)
        {
            // During RecallDelay the mace hovers in place while the emote plays.
            if (stateTime < Mathf.Max(0f, Plugin.RecallDelay.Value)) return; // emote: hover, charge visible
            Vector3 toPlayer = player.GetCenterPoint() - pos;
            float dist = toPlayer.magnitude;
            // The mace is caught within 1.1 units of the player's centre, or after 12 s of
            // returning (delay included) wherever it is.
            if (dist < 1.1f || stateTime > 12f) { Catch(); return; }
            returnSpeed = Mathf.Min(returnSpeed + Plugin.ReturnSpeed.Value * 2f * dt, Plugin.ReturnSpeed.Value);
            Vector3 dir = toPlayer / dist;
            // The step is capped at the remaining distance, so the mace never overshoots the
            // player.
            float step = Mathf.Min(returnSpeed * dt, dist);
            SweepDamage(pos, pos + dir * step); // hits along the way; the owner doesn't take that damage
            pos += dir * step;
            flightDir = -dir;
        }

        private void Land(Vector3 point, Vector3 normal)
        {
            state = State.Stuck;
            stateTime = 0f;
            velocity = Vector3.zero;
            // The forced glow is dropped while the mace is stuck; StartRecall turns it back on.
            if (head != null) head.ForceEmit = false;
            ThunderbrandFX.SpawnImpactShared(point, normal);
            // The explosion point is lifted 0.2 along the surface normal.
            TryExplode(point + normal * 0.2f, normal, true);
        }

        // One explosion per throw: whichever of hitting the ground or a monster comes first sets it off
        // (unless the strike is disabled or we're already heading back). The impact effect plays regardless.
        private void TryExplode(Vector3 point, Vector3 normal, bool onWorld)
        {
            // onWorld tells MaceImpact whether ground or a monster triggered the explosion.
            if (exploded || state == State.Returning) return;
            exploded = true;
            if (Plugin.StrikeOnThrow.Value) ThunderbrandStrike.Explode(player, item, point);
            MaceImpact.Play(item, point, normal, onWorld);
        }

        // Catching plays a crackle burst before the mace becomes available again.
        private void Catch()
        {
            ThunderbrandFX.SpawnImpact(pos, Vector3.up);
            Finish(true);
        }

        // Damage every enemy caught along this step of the flight, once per flight. The ray test ahead only
        // sees solid geometry, so monsters are picked up by this sweep instead.
        private void SweepDamage(Vector3 from, Vector3 to)
        {
            Vector3 dir = to - from;
            // A zero-length segment falls back to flightDir for the hit direction.
            if (dir.sqrMagnitude < 0.0001f) dir = flightDir;
            dir.Normalize();
            // A capsule of radius 0.6 along the segment catches characters near the path.
            Collider[] cols = Physics.OverlapCapsule(from, to, 0.6f, ThrowSystem.CharMask, QueryTriggerInteraction.Ignore);
            foreach (Collider col in cols)
            {
                Character c = col.GetComponentInParent<Character>();
                // The owner and characters already hit this flight are skipped; the next check
                // keeps only enemies.
                if (c == null || c == player || hitSet.Contains(c)) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                hitSet.Add(c);
                ApplyHit(c, dir);
            }
        }

        // A hit that actually connects: damage (with the configured multiplier), club skill XP and a
        // little crackle at the impact. A hit carrying lightning damage also shocks the target.
        private void ApplyHit(Character target, Vector3 dir)
        {
            HitData hit = new HitData();
            // The item's damage is scaled by the throw multiplier, then by a random Clubs skill
            // factor.
            hit.m_damage = item.GetDamage();
            hit.m_damage.Modify(Plugin.ThrowDamageMultiplier.Value);
            hit.m_damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Clubs));
            hit.m_pushForce = item.m_shared.m_attackForce;
            hit.m_staggerMultiplier = 1f;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_dir = dir;
            hit.m_point = target.GetCenterPoint();
            hit.SetAttacker(player);
            target.Damage(hit);
            player.RaiseSkill(Skills.SkillType.Clubs, 0.3f);
            ThunderbrandFX.SpawnImpactShared(hit.m_point, -dir);
            // Only a hit still carrying more than 0.01 lightning damage shocks the target.
            if (hit.m_damage.m_lightning > 0.01f) ThunderbrandShock.ShockShared(target);
            // If no surface has been hit yet, the first enemy struck sets off the explosion.
            TryExplode(hit.m_point, -dir, false);
        }

        private void Apply()
        {
            Quaternion align = Quaternion.FromToRotation(headDirLocal, flightDir);
            Vector3 side = Vector3.Cross(flightDir, Vector3.up);
            // When flying straight up or down the cross product vanishes, so world right is used
            // as the spin axis.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();

            // The spin rolls the aligned mace about the sideways axis.
            Quaternion rot = Quaternion.AngleAxis(spin, side) * align;
            transform.rotation = rot;
            transform.position = pos;
            // After rotating, the transform is shifted by the head centre's offset from pos so the
            // centre lands on pos. For example, a centre 0.4 above the pivot moves the transform
            // 0.4 down.
            transform.position = pos - (transform.TransformPoint(centerLocal) - pos);
        }

        private void Finish(bool catching)
        {
            // Guards against a second run; OnDestroy repeats the shared cleanup.
            if (finished) return;
            finished = true;
            if (ThrowSystem.Active == this) ThrowSystem.Active = null;
            StopRecallEmote();
            ThrowNet.Clear(player);

            // The mace is re-equipped only on a catch, and only if the inventory still holds it.
            if (catching && player != null && !player.IsDead() && player.GetInventory().ContainsItem(item))
            {
                // The right-hand item is read by reflection; if that hand is occupied, the mace
                // just stays in the inventory.
                if (Traverse.Create(player).Method("GetRightItem").GetValue<ItemDrop.ItemData>() == null)
                {
                    // AllowEquip lets this equip past EquipGuardPatch; the finally resets it even
                    // if EquipItem throws.
                    ThrowSystem.AllowEquip = true;
                    try { player.EquipItem(item, true); }
                    finally { ThrowSystem.AllowEquip = false; }
                }
                else
                {
                    player.Message(MessageHud.MessageType.TopLeft, "Caught your mace");
                }
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction that bypasses Finish, so Active and the network mirror never point at
        /// a destroyed mace.
        /// </summary>
        private void OnDestroy()
        {
            if (ThrowSystem.Active == this) ThrowSystem.Active = null;
            ThrowNet.Clear(player);
        }
    }
}
