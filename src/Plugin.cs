/*
 * BepInEx entry point. On Awake it stores the logger and instance in statics, binds the
 * configuration, and then applies every Harmony patch in the assembly. Config binding comes first
 * because the patches read PPRConfig entries as soon as they run.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace PPR
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID    = "com.SolmeLix.PPR";
        public const string PluginName    = "PPR";
        public const string PluginVersion = "1.2.6";

        internal static ManualLogSource Log;
        internal static Plugin          Instance;
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PPRConfig.Init(Config);
            _harmony.PatchAll();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }
    }
}
