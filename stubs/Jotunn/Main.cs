// Stand-in for the Jotunn modding library: its plug-in, which hooks the game's start to register custom content.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private static bool patched;

        private void Awake()
        {
            // A new start of the loader is a new game process: the managers start empty.
            PrefabManager.Reset();
            ItemManager.Reset();
            if (patched) return;
            patched = true;
            Harmony harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(AfterZNetSceneAwake)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(AfterObjectDBAwake)));
        }

        private static void AfterZNetSceneAwake(ZNetScene __instance)
        {
            PrefabManager.Instance.RegisterAll(__instance);
        }

        private static void AfterObjectDBAwake(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance);
            PrefabManager.Instance.FireVanillaPrefabsAvailable();
        }
    }

    public static class Logger
    {
        public static void LogInfo(object data) { System.Console.WriteLine("[Info   :Jotunn] " + data); }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, so nothing is checked when peers connect. Jotunn stores
        /// them and enforces mod presence and version on connection.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}
