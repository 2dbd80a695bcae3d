/*
 * Installs a Harmony postfix on the game's item-attach method so each newly attached item object
 * can be sized as soon as it exists. Apply searches VisEquipment's own methods for an AttachItem
 * that returns a GameObject and takes an int first, then patches that method. The postfix hands
 * that int and the created object to GearGlow.OnAttached. If no method matches or patching throws,
 * Apply only logs and returns, so the game runs unpatched.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MaceThunderbrand
{
    // Marker component for a shield that was already sized.
    public class ShieldSized : MonoBehaviour { }

    // Hooks the game's item attachment so an attached item can be sized right after it is created.
    internal static class ShieldAttachPatch
    {
        /// <summary>
        /// Static, so a failing postfix warns only once per session instead of on every attach.
        /// </summary>
        private static bool failLogged;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = null;
                // DeclaredOnly skips inherited methods, while the other flags accept any access
                // level and both static and instance methods.
                foreach (MethodInfo m in typeof(VisEquipment).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "AttachItem" || m.ReturnType != typeof(GameObject)) continue;
                    ParameterInfo[] pi = m.GetParameters();
                    // The first overload whose first parameter is an int wins; the rest of its
                    // signature is not checked.
                    if (pi.Length >= 1 && pi[0].ParameterType == typeof(int)) { target = m; break; }
                }
                if (target == null)
                {
                    Plugin.Log.LogInfo("[Shields] this game version's VisEquipment has no AttachItem(int, ...); shields are sized after the game's own update instead");
                    return;
                }
                // Postfix is private static, hence the NonPublic lookup.
                MethodInfo postfix = typeof(ShieldAttachPatch).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                Plugin.Verbose("[Shields] size hook installed on VisEquipment.AttachItem");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Shields] could not hook the shield attach (" + ex.GetType().Name + ": " + ex.Message + "); shields are sized after the game's own update instead");
            }
        }

        /// <summary>
        /// Harmony supplies the patched call's arguments by position in __args and its return value
        /// in __result, so this works whatever the remaining parameters are.
        /// </summary>
        private static void Postfix(object[] __args, GameObject __result)
        {
            try
            {
                if (__result == null || __args == null || __args.Length == 0 || !(__args[0] is int))
                    return;
                GearGlow.OnAttached((int)__args[0], __result);
            }
            catch (Exception ex)
            {
                if (!failLogged)
                {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Shields] sizing an attached shield failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
