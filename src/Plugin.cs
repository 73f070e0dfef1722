/*
 * Holds the plug-in's settings and the static state that its Harmony patches share. Per-level
 * bounty bookkeeping is cleared by ResetLevelState, and shop handoff values are cleared by
 * ResetShopHandoffState. Awake binds five config entries, resolves the run-currency methods and
 * the onDeath field by reflection, and then applies the assembly's Harmony patches. The enemy
 * readers return 0, false or null for a null object instead of throwing, and the round director
 * readers return 0 or false when there is no director. In a Photon room, the host publishes a room
 * property that lets clients pass ShouldRunClientLogic.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace BountyHunters
{
  /// <summary>
  /// The class the mod loader creates. It holds the settings, the per-level and shop handoff state
  /// that the patches share, and the readers for the game members that are not public.
  /// </summary>
  [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
  public class Plugin : BaseUnityPlugin
  {
    /// <summary>
    /// The GUID names the config file (BepInEx/config/BountyHunters.cfg) and the Harmony instance,
    /// and it prefixes the beacon key.
    /// </summary>
    internal const string PluginGuid = "BountyHunters";
    internal const string PluginName = "Bounty Hunters";
    internal const string PluginVersion = "1.0.0";
    /// <summary>The room property by which the host tells clients that it runs this plug-in.</summary>
    private const string HostActivationBeaconKey = PluginGuid + ".host";
    /// <summary>
    /// A time marker far below any real Time.time value. A deadline set to it has already passed,
    /// and an elapsed time measured from it is very large.
    /// </summary>
    internal const float NotYet = -100000f;

    internal enum TextColorMode { Colored, Neutral }

    /// <summary>
    /// This static field hides the base class's instance Logger so that static helpers can log. It
    /// is null until Awake, which is why DebugLog uses ?.
    /// </summary>
    internal static new ManualLogSource Logger;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ShowBountyText;
    /// <summary>
    /// Bind applies no range here; the 25 to 100 range appears only in the description.
    /// </summary>
    internal static ConfigEntry<int> BountyCapPercent;
    internal static ConfigEntry<float> UiScale;
    internal static ConfigEntry<TextColorMode> TextColor;

    /// <summary>
    /// Either method stays null when SemiFunc has no member of that name; DescribeMethod then logs
    /// "null".
    /// </summary>
    internal static MethodInfo StatGetRunCurrencyMethod;
    internal static MethodInfo StatSetRunCurrencyMethod;
    internal static FieldInfo EnemyHealthOnDeathField;

    // The game's enemy fields are internal, so they are read by name.
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemyField = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    /// <summary>
    /// Each FieldRef is created when the class is first used. The readers below check for a null
    /// object before calling one.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyParent, bool> ParentSpawnedField = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> EnemyHealthField = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyHasHealthField = AccessTools.FieldRefAccess<Enemy, bool>("HasHealth");
    private static readonly AccessTools.FieldRef<EnemyHealth, int> HealthCurrentField = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    private static readonly AccessTools.FieldRef<EnemyHealth, bool> HealthDeadField = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");

    /// <summary>Each woken enemy with the orb setting it woke with.</summary>
    private static readonly Dictionary<EnemyHealth, bool> SpawnValuableByEnemyHealth = new Dictionary<EnemyHealth, bool>();

    internal static GameObject Root;
    internal static TextMeshProUGUI Text;

    // Per-level state, put back by ResetLevelState.
    internal static readonly Dictionary<int, EnemyViewState> EnemyViews = new Dictionary<int, EnemyViewState>();
    internal static readonly List<string> EnemySlots = new List<string>();
    /// <summary>
    /// Like the other per-level maps and sets, this one ignores case, so "headman" and "Headman"
    /// share one entry.
    /// </summary>
    internal static readonly Dictionary<string, int> StableOrderByEnemyName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, int> LockedBountyByEnemyName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, int> KillCountByEnemyName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, int> LastRenderedBountyByEnemyName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, float> StickyDisplayUntilByEnemyName = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, float> MoneyFlashUntilByEnemyName = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, float> MoneyBounceUntilByEnemyName = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> ClaimedUniqueEnemyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> EncounteredRewardableEnemyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> LoggedSimpleRewardMissingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static int AccumulatedLockedBountyTotal;
    internal static int InjectedLockedBountyTotal;
    internal static int UniqueBountyEarnedTotal;
    internal static int RepeatBountyEarnedTotal;
    /// <summary>
    /// -1 means no snapshot yet. Because a taken snapshot is clamped to 0 or more, 0 is a valid
    /// snapshot.
    /// </summary>
    internal static int LevelStartHaulSnapshot = -1;
    internal static bool FinalPhaseEntered;
    internal static bool InitialEnemyPoolPopulated;
    internal static bool LoggedSpawnTableEnemyNamesThisLevel;
    internal static float FinalPhaseEnteredAt = NotYet;
    internal static float LastFinalPhaseLogTime = NotYet;
    internal static float LastLockedBountyAt = NotYet;
    internal static float LastEnemyObserveAt = NotYet;
    internal static float ContractCompletedAt = NotYet;
    internal static float HudShowStartedAt = NotYet;
    internal static float HudContentHoldUntil = NotYet;
    internal static string LastHudRenderedText;

    // Shop handoff state, put back by ResetShopHandoffState.
    internal static bool ShopMoneyOverrideArmed;
    internal static int PersistedShopLockedBountyTotal;
    internal static int PersistedShopInjectedBountyTotal;
    internal static int PersistedShopTargetMoney;

    /// <summary>The enemy types that never pay.</summary>
    internal static readonly HashSet<string> NoBountyEnemyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Gnome", "Bang" };

    private void Awake()
    {
      // The logger is set first so that the DebugLog call further down in Awake can write.
      Logger = base.Logger;
      Enabled = Config.Bind("General", "Enabled", true, "Turns the plug-in on or off.");
      ShowBountyText = Config.Bind("General", "ShowBountyText", true, "Shows the bounty HUD; tracking and payment run either way.");
      BountyCapPercent = Config.Bind("General", "BountyCapPercent", 25, "Share of the haul gained in a level that bounties may pay, 25 to 100.");
      UiScale = Config.Bind("General", "UiScale", 1f, "Size of the bounty HUD, 0.7 to 1.");
      TextColor = Config.Bind("General", "TextColor", TextColorMode.Colored, "Colored or Neutral HUD text.");

      StatGetRunCurrencyMethod = AccessTools.Method(typeof(SemiFunc), "StatGetRunCurrency");
      // The set method is looked up by its single int parameter, so an overload with other
      // parameters is not picked.
      StatSetRunCurrencyMethod = AccessTools.Method(typeof(SemiFunc), "StatSetRunCurrency", new[] { typeof(int) });
      EnemyHealthOnDeathField = AccessTools.Field(typeof(EnemyHealth), "onDeath");
      DebugLog("[BountyHunters] Run currency get=" + DescribeMethod(StatGetRunCurrencyMethod) + " | set=" + DescribeMethod(StatSetRunCurrencyMethod) + " | onDeath=" + (EnemyHealthOnDeathField != null));

      // Patching comes last, so the settings and the reflection results above are ready before any
      // patched method runs.
      new Harmony(PluginGuid).PatchAll();
      Logger.LogInfo($"[BountyHunters] {PluginName} {PluginVersion} loaded");
    }

    internal static void DebugLog(string message) => Logger?.LogDebug(message);

    internal static string DescribeMethod(MethodInfo method) => method == null ? "null" : method.DeclaringType?.Name + "." + method.Name;

    /// <summary>Null for a static method, else the declaring type's static instance.</summary>
    internal static object ResolveInvocationTarget(MethodInfo method) =>
      method.IsStatic ? null : AccessTools.Field(method.DeclaringType, "instance")?.GetValue(null);

    internal static Enemy GetEnemyFromParent(EnemyParent enemyParent) => enemyParent == null ? null : ParentEnemyField(enemyParent);
    internal static EnemyHealth GetEnemyHealth(Enemy enemy) => enemy == null ? null : EnemyHealthField(enemy);
    internal static bool GetEnemyHasHealth(Enemy enemy) => enemy != null && EnemyHasHealthField(enemy);
    internal static bool GetParentSpawned(EnemyParent enemyParent) => enemyParent != null && ParentSpawnedField(enemyParent);
    internal static int GetEnemyHealthCurrent(EnemyHealth enemyHealth) => enemyHealth == null ? 0 : HealthCurrentField(enemyHealth);
    internal static bool GetEnemyHealthDead(EnemyHealth enemyHealth) => enemyHealth != null && HealthDeadField(enemyHealth);

    internal static float ReadTotalHaul() => TryReadRoundDirectorFloat("totalHaul");

    /// <summary>0 when there is no round director or no such field.</summary>
    internal static float TryReadRoundDirectorFloat(string fieldName)
    {
      if (RoundDirector.instance == null)
        return 0f;
      Traverse field = Traverse.Create(RoundDirector.instance).Field(fieldName);
      // Convert.ToSingle widens the stub's int field, for example 47300 to 47300f.
      return field.FieldExists() ? Convert.ToSingle(field.GetValue()) : 0f;
    }

    /// <summary>Adds delta to the field, written back in the field's own type.</summary>
    internal static void AddToRoundDirectorFloat(Traverse traverse, string fieldName, float delta)
    {
      Traverse field = traverse.Field(fieldName);
      object value = field.GetValue();
      // The sum is converted back to the field's type. For an int field holding 47300 and a delta
      // of 1500.4, the sum 48800.4 is rounded to 48800. If the field's value is null,
      // value.GetType() throws.
      field.SetValue(Convert.ChangeType(Convert.ToDouble(value) + delta, value.GetType()));
    }

    internal static bool AllExtractionClosed() =>
      RoundDirector.instance != null && Traverse.Create(RoundDirector.instance).Field("allExtractionPointsCompleted").GetValue<bool>();

    /// <summary>True while the game's "Tax Haul" text is showing.</summary>
    internal static bool IsHaulPresentationReady()
    {
      GameObject taxHaul = GameObject.Find("Tax Haul");
      TMP_Text text = taxHaul != null ? taxHaul.GetComponent<TMP_Text>() : null;
      return text != null && !string.IsNullOrWhiteSpace(text.text);
    }

    /// <summary>
    /// Removes the bounty already added to the haul. For example, a total of 50,000 with 2,700
    /// injected gives 47,300. The result can be negative; the snapshot below clamps it to 0.
    /// </summary>
    internal static int GetCurrentHaulWithoutInjectedBounty() => Mathf.RoundToInt(ReadTotalHaul()) - InjectedLockedBountyTotal;

    /// <summary>
    /// Takes the level's start haul once per level, and joins the enemy pool and the Kill Feed
    /// into the level.
    /// </summary>
    internal static void EnsureLevelStartHaulSnapshot()
    {
      // The snapshot and the Kill Feed connection happen once per level, until ResetLevelState
      // sets the snapshot back to -1. The pool population below runs on every call.
      if (LevelStartHaulSnapshot < 0)
      {
        LevelStartHaulSnapshot = Mathf.Max(0, GetCurrentHaulWithoutInjectedBounty());
        DebugLog(string.Format("[BountyDebug] Level start haul snapshot={0:N0}", LevelStartHaulSnapshot));
        BountyKillFeedIntegration.TryConnectToDeathEvents();
      }
      BountyTracking.PopulateInitialEnemyPool();
    }

    internal static void SyncHostActivationBeacon()
    {
      // Only the master client in a room sets the property, and only once, because an existing key
      // causes an early return.
      if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(HostActivationBeaconKey))
        return;
      // Clients check only whether the key exists; the version string stored as its value is not
      // read in this class.
      PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [HostActivationBeaconKey] = PluginVersion });
      DebugLog("[BountyHunters] Host activation beacon set");
    }

    /// <summary>Single-player and the host always run; a client runs while the host's beacon is in the room.</summary>
    internal static bool ShouldRunClientLogic() =>
      !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(HostActivationBeaconKey);

    internal static void RegisterEnemyHealthForOrbControl(EnemyHealth enemyHealth)
    {
      // The first registration wins, so the stored value is the enemy's own setting before any
      // policy change.
      if (enemyHealth != null && !SpawnValuableByEnemyHealth.ContainsKey(enemyHealth))
        SpawnValuableByEnemyHealth[enemyHealth] = enemyHealth.spawnValuable;
    }

    /// <summary>No orbs while every extraction is closed; otherwise each enemy's own setting.</summary>
    internal static void ApplyOrbSpawnPolicy(bool extractionFinal)
    {
      foreach (KeyValuePair<EnemyHealth, bool> entry in SpawnValuableByEnemyHealth)
        entry.Key.spawnValuable = !extractionFinal && entry.Value;
    }

    internal static void ResetLevelState()
    {
      EnemyViews.Clear();
      EnemySlots.Clear();
      StableOrderByEnemyName.Clear();
      LockedBountyByEnemyName.Clear();
      KillCountByEnemyName.Clear();
      LastRenderedBountyByEnemyName.Clear();
      StickyDisplayUntilByEnemyName.Clear();
      MoneyFlashUntilByEnemyName.Clear();
      MoneyBounceUntilByEnemyName.Clear();
      ClaimedUniqueEnemyTypes.Clear();
      EncounteredRewardableEnemyTypes.Clear();
      LoggedSimpleRewardMissingNames.Clear();
      AccumulatedLockedBountyTotal = InjectedLockedBountyTotal = UniqueBountyEarnedTotal = RepeatBountyEarnedTotal = 0;
      // Setting the snapshot back to -1 makes the next EnsureLevelStartHaulSnapshot take a new
      // snapshot and reconnect to the Kill Feed.
      LevelStartHaulSnapshot = -1;
      FinalPhaseEntered = InitialEnemyPoolPopulated = LoggedSpawnTableEnemyNamesThisLevel = false;
      // Every time marker goes back to NotYet, so every deadline measured from it counts as
      // already passed.
      FinalPhaseEnteredAt = LastFinalPhaseLogTime = LastLockedBountyAt = LastEnemyObserveAt = NotYet;
      ContractCompletedAt = HudShowStartedAt = HudContentHoldUntil = NotYet;
      LastHudRenderedText = null;
    }

    internal static void ResetShopHandoffState()
    {
      ShopMoneyOverrideArmed = false;
      // All three amounts return to 0 and the override is disarmed.
      PersistedShopLockedBountyTotal = PersistedShopInjectedBountyTotal = PersistedShopTargetMoney = 0;
    }
  }
}
