using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// A high leap off a jump while the mace is in hand. A jump input followed by the game's
    /// jump impulse launches the character to the configured height, optionally pushed forward,
    /// and holds the rise until the apex. The recorded fall height is kept at the launch or
    /// current height, so the landing does not count as a fall. Landing can strike lightning
    /// and replay the mace's impact. The leap does not start, and ends, while attached,
    /// swimming, teleporting or dead.
    /// </summary>
    internal static class Leap
    {
        private static FieldInfo bodyField;
        private static FieldInfo airField;
        private static bool resolved;
        private static readonly Dictionary<string, MethodInfo> flagMethods = new Dictionary<string, MethodInfo>();

        private static bool jumpInputFailed;
        private static bool joyInputFailed;
        /// <summary>
        /// Starts far in the past so no jump counts as recent before the first press.
        /// </summary>
        private static float jumpPressed = -10f;
        private static float lastGrounded = -10f;
        private static float lastFlightEnd = -10f;
        private static float prevVy;
        /// <summary>
        /// False until one physics step has recorded prevVy, so the launch test never compares with
        /// a stale speed.
        /// </summary>
        private static bool havePrev;

        private static bool flying;
        private static bool rising;
        private static float launchTime;
        private static float launchY;
        private static float apexY;
        private static float peakY;
        private static float lastY;
        private static float gravity;
        private static int stuckSteps;
        private static ItemDrop.ItemData weapon;
        private static LeapTrail trail;
        private static int logged;
        private static bool failLogged;

        /// <summary>Once per rendered frame: sees a jump input while the input is allowed.</summary>
        internal static void Tick()
        {
            // Runs first so other players' trails update even when the local player cannot leap.
            LeapNet.Tick();
            if (Player.m_localPlayer == null || Plugin.LeapEnabled == null || !Plugin.LeapEnabled.Value)
            {
                return;
            }
            // A jump pressed while input is blocked, such as in a menu, is not recorded.
            if (!ThrowSystem.InputAllowed())
            {
                return;
            }
            if (JumpDown())
            {
                jumpPressed = Time.time;
            }
        }

        private static bool JumpDown()
        {
            bool value = false;
            if (!jumpInputFailed)
            {
                try { value = ZInput.GetButtonDown("Jump"); }
                catch (Exception) { jumpInputFailed = true; }
            }
            if (!value && !joyInputFailed)
            {
                try { value = ZInput.GetButtonDown("JoyJump"); }
                catch (Exception) { joyInputFailed = true; }
            }
            // The Space key is read only when the "Jump" button lookup has thrown.
            return value || (jumpInputFailed && Input.GetKeyDown(KeyCode.Space));
        }

        internal static void FixedTick()
        {
            try
            {
                Step();
            }
            catch (Exception e)
            {
                if (!failLogged)
                {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Leap] error: " + e.GetType().Name + ": " + e.Message);
                }
                flying = false;
                if (trail != null)
                {
                    trail.Stop();
                    trail = null;
                }
            }
        }

        private static void Step()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (flying)
                {
                    Abort();
                }
                // Cleared so the first step with a new player does not compare with the old speed.
                havePrev = false;
                return;
            }
            if (Plugin.LeapEnabled == null || !Plugin.LeapEnabled.Value)
            {
                if (flying)
                {
                    End(p, false);
                }
                return;
            }
            Rigidbody body = BodyOf(p);
            if (body == null)
            {
                return;
            }
            Vector3 vel = body.velocity;
            bool ground = p.IsOnGround();
            if (flying)
            {
                Fly(p, body, vel, ground);
                prevVy = vel.y;
                havePrev = true;
                return;
            }
            if (ground)
            {
                lastGrounded = Time.time;
            }
            // Launches only on the step the game's own jump shows: a jump pressed within 0.45 s,
            // on the ground within 0.35 s, upward speed above 2.5 m/s and a rise of over 1.5 m/s
            // since the last step.
            if (havePrev && Time.time - jumpPressed < 0.45f && Time.time - lastGrounded < 0.35f
                && vel.y > 2.5f && vel.y - prevVy > 1.5f)
            {
                // Cleared so one press cannot launch twice, even when TryLaunch declines.
                jumpPressed = -10f;
                TryLaunch(p, body, vel);
            }
            prevVy = vel.y;
            havePrev = true;
        }

        /// <summary>
        /// Called on the physics frame the game's jump impulse is seen: when the mace is held,
        /// the cooldown has passed and the stamina is there, the vertical speed is raised to
        /// reach the configured height and the flight begins.
        /// </summary>
        private static void TryLaunch(Player p, Rigidbody body, Vector3 vel)
        {
            // The cooldown counts from the end of the last flight, landed or not.
            if (flying || Time.time - lastFlightEnd < Plugin.LeapCooldown.Value)
            {
                return;
            }
            ItemDrop.ItemData it = p.GetCurrentWeapon();
            if (!ThrowSystem.IsThunderbrandItem(it))
            {
                return;
            }
            if (p.IsDead() || Flag(p, "IsAttached") || Flag(p, "IsSwimming") || Flag(p, "IsTeleporting"))
            {
                return;
            }
            float stamina = Plugin.LeapStamina.Value;
            if (stamina > 0f)
            {
                // Stamina is checked before any is spent, so a failed leap costs nothing.
                if (!p.HaveStamina(stamina))
                {
                    return;
                }
                p.UseStamina(stamina);
            }
            float height = Mathf.Clamp(Plugin.LeapHeight.Value, 1f, 40f);
            // At least 9.81, so weaker gravity still gives a launch speed that reaches the height.
            gravity = Mathf.Max(Mathf.Abs(Physics.gravity.y), 9.81f);
            Vector3 at = p.transform.position;
            launchY = at.y;
            apexY = at.y + height;
            peakY = at.y;
            lastY = at.y;
            launchTime = Time.time;
            weapon = it;
            rising = true;
            stuckSteps = 0;
            flying = true;

            Vector3 push = vel;
            // Speed that reaches the height under that gravity; for 10 m, sqrt(2 × 9.81 × 10) ≈
            // 14.0 m/s.
            push.y = Mathf.Sqrt(2f * gravity * height);
            float fwd = Plugin.LeapForward.Value;
            if (fwd > 0.01f)
            {
                Vector3 dir = p.GetMoveDir();
                dir.y = 0f;
                // With no move input, the push goes the way the character faces.
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = p.transform.forward;
                }
                dir.y = 0f;
                dir.Normalize();
                push.x += dir.x * fwd;
                push.z += dir.z * fwd;
            }
            body.velocity = push;

            ThunderbrandFX.SpawnImpactShared(at + Vector3.up * 0.1f, Vector3.up);
            if (Plugin.LeapTrailOn.Value)
            {
                trail = LeapTrail.Create(p.transform);
                LeapNet.Publish(p, true);
            }
            // The launch log is capped with the landing log; the count rises only in End.
            if (logged < 5)
            {
                Plugin.Verbose("[Leap] leap from y=" + at.y.ToString("0.0")
                                 + " to y=" + apexY.ToString("0.0")
                                 + " (" + height.ToString("0.0") + " m), launch speed "
                                 + push.y.ToString("0.0") + " m/s, gravity assumed " + gravity.ToString("0.0"));
            }
        }

        private static void Fly(Player p, Rigidbody body, Vector3 vel, bool ground)
        {
            // A flight over 12 s ends without a landing strike.
            float elapsed = Time.time - launchTime;
            Vector3 at = p.transform.position;
            if (at.y > peakY)
            {
                peakY = at.y;
            }
            if (p.IsDead() || elapsed > 12f || Flag(p, "IsAttached") || Flag(p, "IsSwimming") || Flag(p, "IsTeleporting"))
            {
                End(p, false);
                return;
            }
            // While rising, the vertical speed is held at the speed that reaches the apex under
            // the assumed gravity, until the apex is reached, the body stops climbing or 3 s pass.
            if (rising)
            {
                float left = apexY - at.y;
                // After the first 0.1 s, a step that climbs under 5 mm counts as blocked; three in
                // a row end the rise.
                if (elapsed > 0.1f && at.y - lastY < 0.005f)
                {
                    stuckSteps++;
                }
                else
                {
                    stuckSteps = 0;
                }
                if (left <= 0.05f || stuckSteps >= 3 || elapsed > 3f)
                {
                    rising = false;
                }
                else
                {
                    // Speed that just reaches the apex from here; 2 m below under 9.81 gives about
                    // 6.3 m/s.
                    float vy = Mathf.Sqrt(2f * gravity * left);
                    // Written back only when off by over 0.05 m/s, so small physics changes are
                    // left alone.
                    if (Mathf.Abs(vel.y - vy) > 0.05f)
                    {
                        vel.y = vy;
                        body.velocity = vel;
                    }
                }
            }
            lastY = at.y;
            // The recorded fall start is kept no higher than the launch or the current height,
            // so the landing is not measured as a fall from the apex.
            if (airField != null)
            {
                object fallStart = airField.GetValue(p);
                float fallStartCap = Mathf.Max(launchY, at.y);
                // Only a float value is lowered; a higher recorded fall start is pulled down,
                // never raised.
                if (fallStart is float && (float)fallStart > fallStartCap)
                {
                    airField.SetValue(p, fallStartCap);
                }
            }
            // Landing counts only after 0.3 s, so the take-off step still on the ground does not
            // end the flight.
            if (ground && elapsed > 0.3f)
            {
                // While still rising, the flight ends on the ground only once upward speed is
                // under 1 m/s.
                if (!rising || vel.y < 1f)
                {
                    End(p, true);
                }
            }
        }

        /// <summary>
        /// Finishes the flight. On a landing, when enabled, a lightning strike and the mace's
        /// impact are played where the character stands.
        /// </summary>
        private static void End(Player p, bool landed)
        {
            flying = false;
            // Set on every end, so the cooldown also follows an aborted flight.
            lastFlightEnd = Time.time;
            if (trail != null)
            {
                trail.Stop();
                trail = null;
            }
            LeapNet.Publish(p, false);
            // Taken and cleared before the early returns so no weapon carries into the next
            // flight.
            ItemDrop.ItemData it = weapon;
            weapon = null;
            if (!landed || p == null || it == null)
            {
                return;
            }
            // Raised 5 cm so the effects are not placed inside the ground.
            Vector3 at = p.transform.position + Vector3.up * 0.05f;
            if (logged < 5)
            {
                logged++;
                Plugin.Verbose("[Leap] landed after " + (Time.time - launchTime).ToString("0.0")
                                 + " s; highest point " + (peakY - launchY).ToString("0.0")
                                 + " m above the take-off (wanted " + (apexY - launchY).ToString("0.0") + " m)");
            }
            if (!Plugin.LeapLanding.Value)
            {
                return;
            }
            ThunderbrandFX.SpawnImpactShared(at, Vector3.up);
            ThunderbrandStrike.Explode(p, it, at);
            MaceImpact.Play(it, at, Vector3.up, true);
        }

        /// <summary>The local player is gone: everything about the flight goes.</summary>
        private static void Abort()
        {
            flying = false;
            weapon = null;
            if (trail != null)
            {
                trail.Stop();
                trail = null;
            }
            // Passes null because the player is already gone.
            LeapNet.Publish(null, false);
        }

        private static Rigidbody BodyOf(Player p)
        {
            if (!resolved)
            {
                // Looked up once; when m_body is missing BodyOf returns null forever and the leap
                // never runs.
                resolved = true;
                bodyField = AccessTools.Field(typeof(Character), "m_body");
                airField = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
                if (bodyField == null)
                {
                    Plugin.Log.LogWarning("[Leap] this game version's Character.m_body was not found; the leap is switched off");
                }
                else if (airField == null)
                {
                    Plugin.Log.LogInfo("[Leap] Character.m_maxAirAltitude was not found; the landing may hurt like a fall");
                }
            }
            return bodyField != null ? bodyField.GetValue(p) as Rigidbody : null;
        }

        // Calls a parameterless bool method of Player by name, looked up once; false when this
        // game version has no such method or the call fails.
        private static bool Flag(Player p, string method)
        {
            MethodInfo m;
            if (!flagMethods.TryGetValue(method, out m))
            {
                try
                {
                    m = AccessTools.Method(typeof(Player), method, null, null);
                }
                catch (Exception)
                {
                    m = null;
                }
                // A method with parameters or not returning bool is stored as null, so it reads as
                // false.
                if (m != null && (m.GetParameters().Length != 0 || m.ReturnType != typeof(bool)))
                {
                    m = null;
                }
                // Misses are cached too, so a missing method is looked up only once.
                flagMethods[method] = m;
            }
            if (m == null)
            {
                return false;
            }
            try
            {
                return (bool)m.Invoke(p, null);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
