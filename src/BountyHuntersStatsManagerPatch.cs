using HarmonyLib;

namespace BountyHunters
{
  /// <summary>
  /// These postfixes change the game's money values only while Plugin.ShopMoneyOverrideArmed is
  /// set. Otherwise the value passes through unchanged, and only logging happens.
  /// </summary>
  [HarmonyPatch(typeof(StatsManager))]
  internal static class BountyHuntersStatsManagerPatch
  {
    [HarmonyPatch("GetRunStatTotalHaul")]
    [HarmonyPostfix]
    private static void GetRunStatTotalHaul_Postfix(ref int __result)
    {
      // An exception here is logged and not rethrown, so a bounty failure never propagates into
      // the game's stats call.
      try
      {
        int originalTotalHaul = __result;
        bool armed = Plugin.ShopMoneyOverrideArmed;
        if (armed)
          __result = BountyMoney.GetShopAdjustedTotalHaul(__result);
        Plugin.DebugLog(string.Format("[BountyDebug] GetRunStatTotalHaul patch | armed={0} | in={1:N0} | out={2:N0} | persistedTarget={3:N0}", armed, originalTotalHaul, __result, Plugin.PersistedShopTargetMoney));
      }
      catch (System.Exception ex)
      {
        Plugin.Logger.LogError("[BountyDebug] GetRunStatTotalHaul patch failed | error=" + ex.Message);
      }
    }

    [HarmonyPatch("GetRunStatCurrency")]
    [HarmonyPostfix]
    private static void GetRunStatCurrency_Postfix(ref int __result)
    {
      try
      {
        // Unlike the total-haul patch, nothing is logged while unarmed.
        if (!Plugin.ShopMoneyOverrideArmed)
          return;
        int originalCurrency = __result;
        __result = BountyMoney.GetShopAdjustedCurrencyK(__result);
        Plugin.DebugLog(string.Format("[BountyDebug] GetRunStatCurrency patch | in={0:N0} | out={1:N0}", originalCurrency, __result));
      }
      catch (System.Exception ex)
      {
        Plugin.Logger.LogError("[BountyDebug] GetRunStatCurrency patch failed | error=" + ex.Message);
      }
    }

    [HarmonyPatch("SaveFileGetTotalHaul")]
    [HarmonyPostfix]
    private static void SaveFileGetTotalHaul_Postfix(string folderName, string fileName, ref string __result)
    {
      try
      {
        bool armed = Plugin.ShopMoneyOverrideArmed;
        // The save file holds the haul as text. Text that does not parse as an int is returned
        // untouched, armed or not.
        if (!int.TryParse(__result, out int parsed))
        {
          Plugin.DebugLog(string.Format("[BountyDebug] SaveFileGetTotalHaul patch | armed={0} | raw={1} | parseFailed=true | folder={2} | file={3} | persistedTarget={4:N0}", armed, __result, folderName, fileName, Plugin.PersistedShopTargetMoney));
        }
        else
        {
          // When unarmed, adjusted equals parsed, so the log shows identical in and out values and
          // nothing is written back.
          int adjusted = armed ? BountyMoney.GetShopAdjustedTotalHaul(parsed) : parsed;
          if (armed)
            __result = adjusted.ToString();
          Plugin.DebugLog(string.Format("[BountyDebug] SaveFileGetTotalHaul patch | armed={0} | in={1:N0} | out={2:N0} | folder={3} | file={4} | persistedTarget={5:N0}", armed, parsed, adjusted, folderName, fileName, Plugin.PersistedShopTargetMoney));
        }
      }
      catch (System.Exception ex)
      {
        Plugin.Logger.LogError("[BountyDebug] SaveFileGetTotalHaul patch failed | error=" + ex.Message);
      }
    }
  }
}
