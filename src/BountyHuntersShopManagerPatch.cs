using HarmonyLib;

namespace BountyHunters
{
  /// <summary>
  /// Most of these hooks only log the handoff state. ShopCheck and GetAllItemsFromStatsManager are
  /// the two that change it.
  /// </summary>
  [HarmonyPatch(typeof(ShopManager))]
  internal static class BountyHuntersShopManagerPatch
  {
    [HarmonyPatch("ShopInitialize")]
    [HarmonyPrefix]
    private static void ShopInitialize_Prefix()
    {
      Plugin.DebugLog(string.Format("[BountyDebug] ShopInitialize prefix | armed={0} | lockedBounty={1:N0} | currentTotalHaul={2:N0}", Plugin.ShopMoneyOverrideArmed, BountyMoney.GetAccumulatedLockedBountyTotal(), Plugin.ReadTotalHaul()));
    }

    [HarmonyPatch("ShopInitialize")]
    [HarmonyPostfix]
    private static void ShopInitialize_Postfix(object __instance)
    {
      Plugin.DebugLog(string.Format("[BountyDebug] ShopInitialize postfix | armed={0} | persistedLocked={1:N0} | persistedInjected={2:N0} | persistedTarget={3:N0} | currentTotalHaul={4:N0}", Plugin.ShopMoneyOverrideArmed, Plugin.PersistedShopLockedBountyTotal, Plugin.PersistedShopInjectedBountyTotal, Plugin.PersistedShopTargetMoney, Plugin.ReadTotalHaul()));
    }

    [HarmonyPatch("ShopCheck")]
    [HarmonyPostfix]
    private static void ShopCheck_Postfix(object __instance)
    {
      Plugin.DebugLog(string.Format("[BountyDebug] ShopCheck postfix | armed={0} | lockedBounty={1:N0} | currentTotalHaul={2:N0} | persistedTarget={3:N0}", Plugin.ShopMoneyOverrideArmed, BountyMoney.GetAccumulatedLockedBountyTotal(), Plugin.ReadTotalHaul(), Plugin.PersistedShopTargetMoney));
      // Runs after the game's own ShopCheck has finished. The string names the calling hook.
      BountyMoney.SyncRunCurrencyToPersistedTarget("ShopCheck");
    }

    [HarmonyPatch("GetAllItemsFromStatsManager")]
    [HarmonyPrefix]
    private static void GetAllItemsFromStatsManager_Prefix()
    {
      Plugin.DebugLog(string.Format("[BountyDebug] GetAllItemsFromStatsManager prefix | armed={0} | persistedLocked={1:N0} | persistedInjected={2:N0} | persistedTarget={3:N0} | currentTotalHaul={4:N0}", Plugin.ShopMoneyOverrideArmed, Plugin.PersistedShopLockedBountyTotal, Plugin.PersistedShopInjectedBountyTotal, Plugin.PersistedShopTargetMoney, Plugin.ReadTotalHaul()));
    }

    [HarmonyPatch("GetAllItemsFromStatsManager")]
    [HarmonyPostfix]
    private static void GetAllItemsFromStatsManager_Postfix()
    {
      // The log comes before the reset, so it records the values about to be discarded.
      Plugin.DebugLog(string.Format("[BountyDebug] GetAllItemsFromStatsManager postfix | clearing persisted shop handoff | armed={0} | persistedLocked={1:N0} | persistedInjected={2:N0} | persistedTarget={3:N0}", Plugin.ShopMoneyOverrideArmed, Plugin.PersistedShopLockedBountyTotal, Plugin.PersistedShopInjectedBountyTotal, Plugin.PersistedShopTargetMoney));
      // The persisted shop handoff is cleared only after the shop has pulled items from
      // StatsManager. Clearing it earlier would drop the bounty before the shop reads it.
      Plugin.ResetShopHandoffState();
    }
  }
}
