/*
 * Loads the mod: binds settings, starts network sync, applies every Harmony patch in the assembly,
 * and clears host-synced values when the game resets its session state.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EnhancedCoilhead {
  // Drops any host-synced settings when the local player leaves a match.
  [HarmonyPatch(typeof(GameNetworkManager), "SetInstanceValuesBackToDefault")]
  internal static class LeaveLobby_Patch {
    [HarmonyPostfix]
    static void Postfix() => NetSync.OnLocalDisconnect();
  }

  [BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
  [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
  public class Plugin : BaseUnityPlugin {
    internal static ManualLogSource Log;

    void Awake() {
      Log = Logger;
      // Tuning is bound before NetSync.Init, which subscribes to changes of the same config.
      Tuning.Bind(Config);
      NetSync.Init(Config);
      new Harmony(PluginInfo.GUID).PatchAll();
      Log.LogInfo(PluginInfo.NAME + " " + PluginInfo.VERSION + " loaded");
    }
  }
}
