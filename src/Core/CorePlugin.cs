/*
 * A loader plug-in that logs its version and API level on load and keeps its logger in a static
 * field, through which RequireApi lets other plug-ins check the level they need.
 */
using BepInEx;
using BepInEx.Logging;

namespace BrasaVo.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.core";
        public const string PluginName = "BrasaVo Core";
        public const string PluginVersion = BrasaVo.ModVersion.Value;

        // The API level this Core offers; a plug-in that needs a higher one stays off.
        public const int Api = 2;

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded, API " + Api);
        }

        /// <summary>
        /// Log is used only on refusal, so that path needs Awake to have run; asking for 3 against
        /// 2 returns false.
        /// </summary>
        public static bool RequireApi(string pluginName, int api)
        {
            if (api <= Api) return true;
            Log.LogError(pluginName + " needs BrasaVo Core API " + api + " but this Core offers " + Api +
                "; " + pluginName + " stays off");
            return false;
        }
    }
}
