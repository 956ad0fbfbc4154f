/*
 * Registers a BepInEx plugin that first asks the core library for a compatible API level, then
 * loads its text strings, binds three config entries into UseItemPatch's static settings, and
 * applies the Harmony patches in this assembly. After that, Update passes each frame to
 * UseItemPatch.Tick, which settles presses still held on a stand, and OnDestroy removes the
 * patches again.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;

namespace BrasaVo.ArmorStandSwap
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
    public class ArmorStandSwapPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.armorstandswap";
        public const string PluginName = "BrasaVo Armor Stand Swap";
        public const string PluginVersion = BrasaVo.ModVersion.Value;

        /// <summary>
        /// API level passed to CorePlugin.RequireApi; when that call returns false, Awake stops
        /// before anything is loaded, registered or patched.
        /// </summary>
        private const int RequiredCoreApi = 2;

        private Harmony _harmony;

        private void Awake()
        {
            // Returning here leaves _harmony and every UseItemPatch setting null; the prefix
            // treats a null Enabled as off, and Tick does nothing without a pending press, so
            // Update and OnDestroy stay harmless.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi)) return;
            Texts.Load(typeof(ArmorStandSwapPlugin).Assembly, "Texts.txt");

            UseItemPatch.Enabled = Settings.Register(PluginName, Config.Bind(
                "ArmorStandSwap", "Enabled", true,
                "Pressing E on an armour stand exchanges the pieces the stand is holding, and " +
                "hands over whatever you are wielding. Using a hotbar item on the stand (keys " +
                "1-8) is unchanged."), Scope.Server, null);

            // Alt by default: it is not a movement key the way Shift (sprint) and Ctrl
            // (crouch) are.
            UseItemPatch.FullSwapModifier = Settings.Register(PluginName, Config.Bind(
                "ArmorStandSwap", "FullSwapModifier", ModifierKey.Alt,
                "Blocking while you press E always swaps everything, on every platform and on " +
                "a controller, and you can block with empty hands. This key does the same, for " +
                "the times the game will not count you as blocking: while you are encumbered, " +
                "staggering, mid-swing, dodging, or holding the hammer in placement mode. On a " +
                "Mac it is the Option key. Alt by default because it is not a movement key, " +
                "where Shift is sprint and Ctrl is crouch and either is easy to still be " +
                "holding. Always makes every press a full swap; None leaves only blocking."), Scope.Client, null);

            // Tick reads this every frame while a press is pending, and falls back to one second
            // when it is null.
            UseItemPatch.HoldSeconds = Settings.Register(PluginName, Config.Bind(
                "ArmorStandSwap", "HoldSeconds", 1f,
                "Hold E this long on a stand and it does what the unmodded game does instead " +
                "of swapping: the piece you are looking at drops off the stand. A quicker press " +
                "swaps, once you let go of E."), Scope.Client, null);

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id, such as UseItemPatch on ArmorStand.UseItem.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(ArmorStandSwapPlugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Runs every frame even when Awake stopped early; Tick returns at once when no press is
        /// pending.
        /// </summary>
        private void Update()
        {
            UseItemPatch.Tick();
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have returned before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
