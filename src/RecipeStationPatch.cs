/*
 * Runs the plugin's fix-ups after a player spawns by postfixing Player.OnSpawned. It dedupes
 * recipes and lines up the forging stations, then sets up the two-handed attacks, then does
 * one-off diagnostic logging.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MaceThunderbrand
{
    [HarmonyPatch]
    internal static class RecipeStationPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "OnSpawned");
        }

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch, so a game build without OnSpawned is
            // left unpatched instead of failing.
            return TargetMethod() != null;
        }

        private static void Postfix()
        {
            // Each group has its own try, so a failing recipe step still lets the two-handed step
            // run. The diagnostic logging swallows any error without logging.
            try { Plugin.DedupeRecipes(); Plugin.FixRecipeStations(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Cloning] could not line up the forging stations: " + e.GetType().Name + ": " + e.Message); }
            try { Plugin.SyncTwoHanded(); }
            catch (Exception e) { Plugin.Log.LogWarning("[TwoHanded] could not set up the two-handed maces' attacks: " + e.GetType().Name + ": " + e.Message); }
            try { MaceImpact.LogAnimatorOnce(); SecondaryPriorityPatch.LogPatchOwnersOnce(); } catch (Exception) { }
        }
    }
}
