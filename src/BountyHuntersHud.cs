/*
 * Adds a bounty layer on top of each level's haul. The HUD postfix runs every frame while a level
 * is active: it tracks enemies, and once every extraction has closed it adds the locked bounty
 * into the round's haul floats and draws a per-enemy HUD list. BountyEconomy sets the limit on
 * what can be locked. It is a percentage of the haul extracted since the level started, with
 * injected bounty left out, floored to whole thousands. BountyMoney injects only the part not yet
 * injected and keeps the shop target money for later, while BountyRewardTable supplies base
 * rewards per normalized enemy name. Most shared state lives in static Plugin fields that these
 * classes read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BountyHunters
{
    /// <summary>
    /// Read-only accessors gated on Plugin.ShouldRunClientLogic, so callers get 0 or false instead
    /// of live totals when client logic is off.
    /// </summary>
    internal static class BountyBridge
    {
        public static bool HasOverlayExport => Plugin.ShouldRunClientLogic();
        public static int GetOverlayLockedBountyTotal() => HasOverlayExport ? BountyMoney.GetAccumulatedLockedBountyTotal() : 0;
        public static bool ShouldOverlayShowBounty() => HasOverlayExport && GetOverlayLockedBountyTotal() > 0;
        public static int GetFinalShopTargetMoney() => HasOverlayExport ? Plugin.PersistedShopTargetMoney : 0;
    }

    internal static class BountyEconomy
    {
        /// <summary>
        /// Example: with the percent at 25 and a base haul of 123,456, the raw cap is 30,864, which
        /// floors to 30,000. A null config entry falls back to 25, and values outside 25..100 are
        /// clamped to that range.
        /// </summary>
        internal static int GetBountyCap()
        {
            float capPercent = Mathf.Clamp(Plugin.BountyCapPercent?.Value ?? 25, 25, 100) / 100f;
            return FloorToBountyStep(Mathf.Max(0, Mathf.RoundToInt(GetBaseExtractedHaul() * capPercent)));
        }

        /// <summary>
        /// Used both to decide whether awards are possible and to limit each award and preview.
        /// </summary>
        internal static int GetRemainingBountyCap()
        {
            // Never negative; once all locked bounty reaches the cap, the remainder is 0.
            return Mathf.Max(0, GetBountyCap() - GetTotalLockedBounty());
        }

        /// <summary>
        /// The injected bounty is left out of the current haul so that adding bounty to the haul
        /// never raises its own cap. Example: start snapshot 40,000 and current 100,000 give
        /// 60,000, and a current value below the snapshot gives 0.
        /// </summary>
        internal static int GetBaseExtractedHaul()
        {
            int levelStartHaul = Mathf.Max(0, Plugin.LevelStartHaulSnapshot);
            int currentHaulWithoutInjectedBounty = Plugin.GetCurrentHaulWithoutInjectedBounty();
            return Mathf.Max(0, currentHaulWithoutInjectedBounty - levelStartHaul);
        }

        /// <summary>
        /// Has the same value as GetBountyCap; the cap-progress and cap-reached checks go through
        /// this name.
        /// </summary>
        internal static int GetMissionTotalBountyCeiling()
        {
            return GetBountyCap();
        }

        /// <summary>
        /// Integer division truncates toward zero, and non-positive amounts return 0 first, so the
        /// result is never negative. Example: 4,999 becomes 4,000 and 999 becomes 0.
        /// </summary>
        internal static int FloorToBountyStep(int amount)
        {
            if (amount <= 0)
            {
                return 0;
            }

            return (amount / 1000) * 1000;
        }

        /// <summary>
        /// True whenever any remainder exists, even one under 1,000 that GetAwardedBountyAmount
        /// would floor to 0.
        /// </summary>
        internal static bool CanAwardBounty()
        {
            return GetRemainingBountyCap() > 0;
        }

        /// <summary>
        /// Example: base 5,000 with 3,500 of cap left gives min 3,500, floored to 3,000. With 800
        /// left the award is 0 even though CanAwardBounty is true.
        /// </summary>
        internal static int GetAwardedBountyAmount(int baseRewardAmount)
        {
            if (baseRewardAmount <= 0)
            {
                return 0;
            }

            int remaining = GetRemainingBountyCap();
            if (remaining <= 0)
            {
                return 0;
            }

            return FloorToBountyStep(Mathf.Min(baseRewardAmount, remaining));
        }

        internal static int GetTotalLockedBounty()
        {
            return Plugin.AccumulatedLockedBountyTotal;
        }

        /// <summary>
        /// A cap of 0, as when nothing has been extracted yet, never counts as reached, even though
        /// no award is possible then.
        /// </summary>
        internal static bool IsCapReached()
        {
            int cap = GetMissionTotalBountyCeiling();
            return cap > 0 && GetTotalLockedBounty() >= cap;
        }

        /// <summary>
        /// Works out total, cap and reached together so that the HUD header and the preview use one
        /// consistent snapshot.
        /// </summary>
        internal static (int current, int cap, bool reached) GetCapProgress()
        {
            int current = GetTotalLockedBounty();
            int cap = GetMissionTotalBountyCeiling();
            bool reached = cap > 0 && current >= cap;
            return (current, cap, reached);
        }

        /// <summary>
        /// Builds a single-line debug summary with numbers grouped by thousands, like "30,000".
        /// </summary>
        internal static string GetEconomyStatus()
        {
            return
                $"cap={GetBountyCap():N0} | " +
                $"remaining={GetRemainingBountyCap():N0} | " +
                $"unique={Plugin.UniqueBountyEarnedTotal:N0} | " +
                $"repeat={Plugin.RepeatBountyEarnedTotal:N0} | " +
                $"total={GetTotalLockedBounty():N0} | " +
                $"haul={GetBaseExtractedHaul():N0}";
        }
    }

    /// <summary>
    /// Talks to an optional kill feed assembly only through reflection, so this mod loads and runs
    /// whether or not that assembly is present.
    /// </summary>
    internal static class BountyKillFeedIntegration
    {
        /// <summary>
        /// Caches the result of the first assembly lookup; null means it has not been checked yet.
        /// </summary>
        private static bool? isKillFeedAvailable = null;
        /// <summary>
        /// Set only after a listener is attached, so failed attempts can be tried again on later
        /// calls.
        /// </summary>
        private static bool isDeathTrackingConnected = false;

        internal static bool IsKillFeedAvailable
        {
            get
            {
                // The type lookup runs once per session, and every later read returns the cached
                // answer.
                if (isKillFeedAvailable.HasValue)
                {
                    return isKillFeedAvailable.Value;
                }

                try
                {
                    Type killFeedType = Type.GetType("DenisUIKillFeed.Plugin, DenisUIKillFeed");
                    isKillFeedAvailable = killFeedType != null;
                    return isKillFeedAvailable.Value;
                }
                catch
                {
                    isKillFeedAvailable = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Blank input gives "Unknown". The kill feed's custom name wins only when it is non-empty
        /// and not "Unknown"; in every other case, including reflection errors, the canonical name
        /// comes back unchanged.
        /// </summary>
        internal static string GetDisplayName(string canonicalEnemyName)
        {
            if (string.IsNullOrWhiteSpace(canonicalEnemyName))
            {
                return "Unknown";
            }

            if (!IsKillFeedAvailable)
            {
                return canonicalEnemyName;
            }

            try
            {
                var pluginType = Type.GetType("DenisUIKillFeed.Plugin, DenisUIKillFeed");
                if (pluginType == null)
                {
                    return canonicalEnemyName;
                }

                var getCustomEnemyNameMethod = pluginType.GetMethod("GetCustomEnemyName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (getCustomEnemyNameMethod == null)
                {
                    return canonicalEnemyName;
                }

                // Calls the public static method with the canonical name as its only argument; a
                // result that is not a string turns into null through as.
                var customName = getCustomEnemyNameMethod.Invoke(null, new object[] { canonicalEnemyName }) as string;
                if (!string.IsNullOrEmpty(customName) && customName != "Unknown")
                {
                    return customName;
                }
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("[BountyHunters] Failed to get custom enemy name from Kill Feed: " + ex.Message);
            }

            return canonicalEnemyName;
        }

        /// <summary>
        /// Every early return leaves the connected flag false, so BountyTracking keeps its own
        /// death detection and a later call can try again.
        /// </summary>
        internal static void TryConnectToDeathEvents()
        {
            if (isDeathTrackingConnected)
            {
                return;
            }

            try
            {
                var enemyDeathEventsType = Type.GetType("DenisUIKillFeed.EnemyDeathEvents, DenisUIKillFeed");
                if (enemyDeathEventsType == null)
                {
                    Plugin.DebugLog("[BountyHunters] Kill Feed not installed - using independent enemy death tracking");
                    return;
                }

                var onEnemyDeathProperty = enemyDeathEventsType.GetProperty("OnEnemyDeath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (onEnemyDeathProperty == null)
                {
                    Plugin.DebugLog("[BountyHunters] Kill Feed.OnEnemyDeath property not found - falling back to independent tracking");
                    return;
                }

                // Reads the static OnEnemyDeath property value; AddListener is then looked up on
                // that object's runtime type.
                var onEnemyDeathEvent = onEnemyDeathProperty.GetValue(null);
                if (onEnemyDeathEvent == null)
                {
                    Plugin.DebugLog("[BountyHunters] Kill Feed.OnEnemyDeath event is null - falling back to independent tracking");
                    return;
                }

                var addListenerMethod = onEnemyDeathEvent.GetType().GetMethod("AddListener");
                if (addListenerMethod == null)
                {
                    Plugin.DebugLog("[BountyHunters] Could not find AddListener method - falling back to independent tracking");
                    return;
                }

                // Create a generic action that can handle the event
                Action<object, object, string> deathCallback = (enemy, parent, name) => {
                    OnEnemyDeathFromKillFeed(name);
                };

                addListenerMethod.Invoke(onEnemyDeathEvent, new object[] { deathCallback });

                // Tells BountyTracking that deaths now arrive from the kill feed; both flags are
                // set only after AddListener has succeeded.
                BountyTracking.IsKillFeedDeathTrackingActive = true;
                isDeathTrackingConnected = true;
                Plugin.DebugLog("[BountyHunters] ✅ Connected to Kill Feed death events");
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("[BountyHunters] Failed to connect to Kill Feed death events: " + ex.Message);
                Plugin.DebugLog("[BountyHunters] Falling back to independent enemy death tracking");
            }
        }

        /// <summary>
        /// Drops blank names before forwarding, so BountyTracking never receives an empty enemy
        /// name from this route.
        /// </summary>
        private static void OnEnemyDeathFromKillFeed(string normalizedEnemyName)
        {
            if (string.IsNullOrWhiteSpace(normalizedEnemyName))
            {
                return;
            }

            Plugin.DebugLog("[BountyHunters] Enemy death event from Kill Feed: " + normalizedEnemyName);
            BountyTracking.OnEnemyDeathFromKillFeed(normalizedEnemyName);
        }

        internal static bool IsDeathTrackingConnected => isDeathTrackingConnected;
    }

    /// <summary>
    /// Per-enemy state held in Plugin.EnemyViews. UpdateHud reads Alive, EligibleForBounty and Name
    /// from it to build the set of living enemies it shows.
    /// </summary>
    internal sealed class EnemyViewState
    {
        public bool Alive;
        public bool Spawned;
        public bool Dead;
        public int CurrentHp;
        public int LastHealth;
        public bool HadAliveHealthSample;
        public bool HadDamageEvidence;
        public bool WasDead;
        public bool DeathAnnounced;
        public bool BountyLocked;
        public bool RewardGrantedThisLife;
        /// <summary>
        /// Default display name until one is assigned.
        /// </summary>
        public string Name = "Monster";
        /// <summary>
        /// Starts true; an enemy marked false is left out of the HUD's living set.
        /// </summary>
        public bool EligibleForBounty = true;
    }

    internal static class BountyMoney
    {
        /// <summary>
        /// Example: a 5,000 reward with 3,500 of cap left previews 3,000. A missing or zero table
        /// entry previews 0, which hides the preview in FormatMobLine.
        /// </summary>
        internal static int GetRewardPreviewForEnemy(string enemyName)
        {
            if (!BountyRewardTable.TryGetReward(enemyName, out int reward) || reward <= 0)
            {
                return 0;
            }

            // The preview shows what a kill would pay, limited by the cap left and floored to
            // thousands as the award is; it stays at 0 when the total is at or above the cap.
            var (current, cap, _) = BountyEconomy.GetCapProgress();
            int remaining = cap - current;
            return BountyEconomy.FloorToBountyStep(Math.Min(reward, Math.Max(0, remaining)));
        }

        /// <summary>
        /// Sets the run currency, kept in thousands, to the stored shop target. Example: a target
        /// of 123,456 rounds to 123.
        /// </summary>
        internal static void SyncRunCurrencyToPersistedTarget(string source)
        {
            try
            {
                int targetMoney = Plugin.PersistedShopTargetMoney;
                if (targetMoney <= 0)
                {
                    Plugin.DebugLog($"[BountyDebug] Run currency sync skipped | source={source} | reason=no-persisted-target");
                    return;
                }

                int targetK = Mathf.RoundToInt(targetMoney / 1000f);
                // Both reflected stat methods must have been found; if either is missing the sync
                // is logged and skipped rather than half-applied.
                if (Plugin.StatGetRunCurrencyMethod == null || Plugin.StatSetRunCurrencyMethod == null)
                {
                    Plugin.DebugLog(
                        $"[BountyDebug] Run currency sync unavailable | source={source} | " +
                        $"get={Plugin.DescribeMethod(Plugin.StatGetRunCurrencyMethod)} | " +
                        $"set={Plugin.DescribeMethod(Plugin.StatSetRunCurrencyMethod)}");
                    return;
                }

                object getTarget = Plugin.ResolveInvocationTarget(Plugin.StatGetRunCurrencyMethod);
                object setTarget = Plugin.ResolveInvocationTarget(Plugin.StatSetRunCurrencyMethod);
                // The reads before and after the set are there only for the log line; they do not
                // affect what gets written.
                int before = Convert.ToInt32(Plugin.StatGetRunCurrencyMethod.Invoke(getTarget, Array.Empty<object>()));
                Plugin.StatSetRunCurrencyMethod.Invoke(setTarget, new object[] { targetK });
                int after = Convert.ToInt32(Plugin.StatGetRunCurrencyMethod.Invoke(getTarget, Array.Empty<object>()));
                Plugin.DebugLog(
                    $"[BountyDebug] Run currency sync applied | source={source} | " +
                    $"persistedTarget={targetMoney:N0} | targetK={targetK:N0} | before={before:N0} | after={after:N0}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BountyDebug] Run currency sync failed | source={source} | error={ex.Message}");
            }
        }

        internal static int GetAccumulatedLockedBountyTotal()
        {
            return Plugin.AccumulatedLockedBountyTotal;
        }

        /// <summary>
        /// Adds only the difference between the locked total and what has already been injected, so
        /// repeated calls never count bounty twice. Example: 8,000 locked with 5,000 already
        /// injected adds 3,000 to each haul field.
        /// </summary>
        internal static void InjectLockedBountyIntoFinalHaul(string source)
        {
            int accumulated = GetAccumulatedLockedBountyTotal();
            int delta = accumulated - Plugin.InjectedLockedBountyTotal;
            Plugin.DebugLog(
                $"[BountyDebug] Haul injection attempt | source={source} | lockedBounty={accumulated:N0} | " +
                $"alreadyInjected={Plugin.InjectedLockedBountyTotal:N0} | deltaToInject={delta:N0} | totalHaulNow={Plugin.ReadTotalHaul():N0}");

            // Nothing is recorded when RoundDirector is missing, so the same delta is still
            // pending on the next call.
            if (RoundDirector.instance == null)
            {
                return;
            }

            if (delta <= 0)
            {
                Plugin.DebugLog(
                    $"[BountyDebug] Haul injection skipped | source={source} | reason=no-new-bounty | " +
                    $"lockedBounty={accumulated:N0} | alreadyInjected={Plugin.InjectedLockedBountyTotal:N0}");
                return;
            }

            try
            {
                var traverse = Traverse.Create(RoundDirector.instance);

                float beforeTotalHaul = Plugin.ReadTotalHaul();
                float beforeCurrentHaul = Plugin.TryReadRoundDirectorFloat("currentHaul");
                float beforeExtractionHaul = Plugin.TryReadRoundDirectorFloat("extractionHaul");

                // The same delta goes into total, current and extraction haul so the three figures
                // stay consistent with each other.
                Plugin.AddToRoundDirectorFloat(traverse, "totalHaul", delta);
                Plugin.AddToRoundDirectorFloat(traverse, "currentHaul", delta);
                Plugin.AddToRoundDirectorFloat(traverse, "extractionHaul", delta);

                float afterTotalHaul = Plugin.ReadTotalHaul();
                float afterCurrentHaul = Plugin.TryReadRoundDirectorFloat("currentHaul");
                float afterExtractionHaul = Plugin.TryReadRoundDirectorFloat("extractionHaul");

                // The injected counter is advanced only after the writes succeed; an exception
                // leaves it unchanged and the injection is tried again.
                Plugin.InjectedLockedBountyTotal += delta;
                Plugin.PersistedShopLockedBountyTotal = accumulated;
                Plugin.PersistedShopInjectedBountyTotal = Plugin.InjectedLockedBountyTotal;
                // The shop target is the post-injection total haul, rounded, and
                // GetShopAdjustedTotalHaul and the currency sync read it later.
                Plugin.PersistedShopTargetMoney = Mathf.RoundToInt(afterTotalHaul);
                Plugin.ShopMoneyOverrideArmed = accumulated > 0;

                Plugin.DebugLog(
                    $"[BountyDebug] Haul injection applied | source={source} | deltaInjected={delta:N0} | lockedBounty={accumulated:N0} | alreadyInjectedNow={Plugin.InjectedLockedBountyTotal:N0} | " +
                    $"persistedShopLocked={Plugin.PersistedShopLockedBountyTotal:N0} | persistedShopInjected={Plugin.PersistedShopInjectedBountyTotal:N0} | persistedShopTargetMoney={Plugin.PersistedShopTargetMoney:N0} | " +
                    $"totalHaul {beforeTotalHaul:N0}->{afterTotalHaul:N0} | currentHaul {beforeCurrentHaul:N0}->{afterCurrentHaul:N0} | extractionHaul {beforeExtractionHaul:N0}->{afterExtractionHaul:N0}");

                SyncRunCurrencyToPersistedTarget(source);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BountyDebug] Haul injection failed | source={source} | error={ex.Message}");
            }
        }

        /// <summary>
        /// Any positive stored target replaces the base value; the armed flag only appears in the
        /// log here.
        /// </summary>
        internal static int GetShopAdjustedTotalHaul(int baseValue)
        {
            int adjusted = Plugin.PersistedShopTargetMoney > 0 ? Plugin.PersistedShopTargetMoney : baseValue;
            Plugin.DebugLog(
                $"[BountyDebug] Shop haul override query | armed={Plugin.ShopMoneyOverrideArmed} | base={baseValue:N0} | " +
                $"persistedLocked={Plugin.PersistedShopLockedBountyTotal:N0} | persistedInjected={Plugin.PersistedShopInjectedBountyTotal:N0} | persistedTarget={Plugin.PersistedShopTargetMoney:N0} | adjusted={adjusted:N0}");
            return adjusted;
        }

        /// <summary>
        /// Gives the stored target in thousands, rounded, and never below 0. Example: 42,600
        /// becomes 43.
        /// </summary>
        internal static int GetShopAdjustedCurrencyK(int baseValue)
        {
            int adjusted = Plugin.PersistedShopTargetMoney > 0
                ? Mathf.Max(0, Mathf.RoundToInt(Plugin.PersistedShopTargetMoney / 1000f))
                : baseValue;
            Plugin.DebugLog(
                $"[BountyDebug] Shop currency override query | armed={Plugin.ShopMoneyOverrideArmed} | base={baseValue:N0} | " +
                $"persistedTarget={Plugin.PersistedShopTargetMoney:N0} | adjustedK={adjusted:N0}");
            return adjusted;
        }
    }

    [HarmonyPatch(typeof(RoundDirector))]
    internal static class BountyHuntersHudPatch
    {
        /// <summary>
        /// Runs after every RoundDirector.Update. The checks are ordered so that disabled,
        /// non-client and non-level states clear level and shop-handoff state before any tracking
        /// runs.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix()
        {
            if (Plugin.Enabled != null && !Plugin.Enabled.Value)
            {
                SetInactive("mod-disabled");
                Plugin.ResetLevelState();
                Plugin.ResetShopHandoffState();
                return;
            }

            Plugin.SyncHostActivationBeacon();

            if (!Plugin.ShouldRunClientLogic())
            {
                SetInactive("client-logic-disabled");
                Plugin.ResetLevelState();
                Plugin.ResetShopHandoffState();
                return;
            }

            // Hiding the text only turns the HUD off; tracking, final-phase economy and injection
            // keep going, and the UpdateHud call below is skipped by its own check.
            if (Plugin.ShowBountyText != null && !Plugin.ShowBountyText.Value)
            {
                SetInactive("text-hidden-config");
            }
            if (!SemiFunc.RunIsLevel())
            {
                SetInactive("not-in-level");
                Plugin.ResetLevelState();
                Plugin.ResetShopHandoffState();
                return;
            }
            // Until the game HUD and its "Tax Haul" text template exist, everything below waits,
            // including the level-start haul snapshot.
            if (!EnsureHud())
            {
                return;
            }

            Plugin.EnsureLevelStartHaulSnapshot();
            BountyTracking.MaybeLogSpawnTableEnemyNames();

            // Limits the enemy scan to about 20 times per second of unscaled time.
            if (Time.unscaledTime - Plugin.LastEnemyObserveAt >= 0.05f)
            {
                Plugin.LastEnemyObserveAt = Time.unscaledTime;
                BountyTracking.ObserveEnemies();
            }

            // The orb spawn policy is applied every frame from the current extraction state,
            // before the early return for open extraction.
            bool extractionFinal = Plugin.AllExtractionClosed();
            Plugin.ApplyOrbSpawnPolicy(extractionFinal);

            // Resetting FinalPhaseEntered here means that reopening extraction makes the final
            // phase start again later.
            if (!extractionFinal)
            {
                SetInactive("extraction-open");
                Plugin.FinalPhaseEntered = false;
                return;
            }

            BountyTracking.ObserveFinalPhaseEconomy();
            MaybeInjectLate();

            if (!Plugin.IsHaulPresentationReady())
            {
                SetInactive("haul-not-ready");
                return;
            }

            if (Plugin.ShowBountyText == null || Plugin.ShowBountyText.Value)
            {
                UpdateHud();
            }
        }

        /// <summary>
        /// Injects only when new locked bounty exists and 0.35 seconds have passed since the last
        /// lock, so kills that come close together are added in one batch.
        /// </summary>
        private static void MaybeInjectLate()
        {
            if (BountyMoney.GetAccumulatedLockedBountyTotal() <= Plugin.InjectedLockedBountyTotal)
            {
                return;
            }

            if (Time.unscaledTime - Plugin.LastLockedBountyAt < 0.35f)
            {
                return;
            }

            BountyMoney.InjectLockedBountyIntoFinalHaul("RoundDirector.Update:auto-final-phase");
        }

        /// <summary>
        /// Creates the HUD text object only once, under "Game Hud", using the font of the "Tax
        /// Haul" text. It returns false, without creating anything, while the HUD, the template or
        /// its font is missing.
        /// </summary>
        private static bool EnsureHud()
        {
            GameObject hud = GameObject.Find("Game Hud");
            GameObject taxHaul = GameObject.Find("Tax Haul");
            var template = taxHaul != null ? taxHaul.GetComponent<TMP_Text>() : null;

            if (hud == null || template == null || template.font == null)
            {
                return false;
            }

            if (Plugin.Root == null)
            {
                Plugin.Root = new GameObject("Bounty Hunters UI");
                Plugin.Root.transform.SetParent(hud.transform, false);
                Plugin.Text = Plugin.Root.AddComponent<TextMeshProUGUI>();
                Plugin.Text.font = template.font;
                Plugin.Text.color = Color.white;
                // Starts hidden; UpdateHud turns it on only when it has rows to show.
                Plugin.Root.SetActive(false);
                Plugin.Text.fontSize = 16;
                Plugin.Text.enableWordWrapping = false;
                Plugin.Text.alignment = TextAlignmentOptions.TopLeft;
                Plugin.Text.horizontalAlignment = HorizontalAlignmentOptions.Left;
                Plugin.Text.verticalAlignment = VerticalAlignmentOptions.Top;
                Plugin.Text.raycastTarget = false;
                Plugin.Text.margin = Vector4.zero;
                Plugin.Text.characterSpacing = 0.0f;
                Plugin.Text.wordSpacing = 0.0f;
                Plugin.Text.lineSpacing = 0.0f;
                Plugin.Text.fontStyle = FontStyles.Normal;

                // Pinned to the top-left corner, 10 units right and 120 down, and UpdateHud slides
                // it in from this base.
                RectTransform rect = Plugin.Root.GetComponent<RectTransform>();
                rect.pivot = new Vector2(0f, 1f);
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(10f, -120f);
                rect.sizeDelta = new Vector2(520f, 220f);
            }

            return true;
        }

        /// <summary>
        /// Builds the header and one row for each slot that is alive or holds locked bounty, then
        /// handles the fade after the cap is reached, the slide-in, and a short hold that stops the
        /// HUD from flickering when rows disappear for a moment.
        /// </summary>
        private static void UpdateHud()
        {
            if (Plugin.Text == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            float scale = GetUiScale();
            int headerSize = Mathf.RoundToInt(20f * scale);
            int rowSize = Mathf.RoundToInt(16f * scale);
            // Names are compared without case, matching the reward table and the locked-bounty
            // lookups.
            var aliveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in Plugin.EnemyViews)
            {
                var view = kvp.Value;
                if (!view.Alive || !view.EligibleForBounty)
                {
                    continue;
                }

                aliveNames.Add(view.Name);
            }

            var stickyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sticky entries count only while their stored time is still in the future.
            foreach (var kvp in Plugin.StickyDisplayUntilByEnemyName)
            {
                if (kvp.Value > now)
                {
                    stickyNames.Add(kvp.Key);
                }
            }

            var lockedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in Plugin.LockedBountyByEnemyName)
            {
                lockedNames.Add(kvp.Key);
            }

            // Before the final phase, the HUD stays hidden when there is nothing alive, locked or
            // sticky to show.
            if (!Plugin.FinalPhaseEntered && aliveNames.Count == 0 && lockedNames.Count == 0 && stickyNames.Count == 0)
            {
                SetInactive("no-alive-locked-sticky-before-final-phase");
                return;
            }

            // For 0.2 seconds after the final phase begins, with nothing locked or sticky, the HUD
            // is left exactly as it was, so it neither redraws nor hides. Values at or below
            // -99999 count as unset.
            if (Plugin.FinalPhaseEntered && Plugin.FinalPhaseEnteredAt > -99999f && now < Plugin.FinalPhaseEnteredAt + 0.2f &&
                lockedNames.Count == 0 && stickyNames.Count == 0)
            {
                return;
            }

            string headerColor = IsNeutralMode() ? "#A8A8A8B8" : "#FE6000";
            var (currentTotal, cap, reached) = BountyEconomy.GetCapProgress();
            // The completion time is recorded only at the first frame the cap is reached; it is
            // cleared whenever the total is below the cap.
            if (reached)
            {
                if (Plugin.ContractCompletedAt <= -99999f)
                {
                    Plugin.ContractCompletedAt = now;
                }
            }
            else
            {
                Plugin.ContractCompletedAt = Plugin.NotYet;
            }

            string headerTextColor = reached ? "#7DFF7D" : headerColor;
            float completionElapsed = Plugin.ContractCompletedAt <= -99999f ? 0f : now - Plugin.ContractCompletedAt;
            // Five seconds of full display plus the 0.35 second fade make 5.35 seconds, after
            // which the HUD is hidden.
            if (reached && completionElapsed >= 5.35f)
            {
                SetInactive("contract-complete-faded");
                return;
            }

            var lines = new List<string>();
            lines.Add($"<color={headerTextColor}><size={headerSize}><b>{FormatCompactMoney(currentTotal)} / {FormatCompactMoney(cap)} EARNED</b></size></color>");
            // Compares each locked amount with the last drawn one so that only increases start the
            // flash and bounce timers that FormatMobLine reads.
            foreach (var kvp in Plugin.LockedBountyByEnemyName)
            {
                int previous = Plugin.LastRenderedBountyByEnemyName.TryGetValue(kvp.Key, out int oldValue) ? oldValue : 0;
                if (kvp.Value > previous)
                {
                    Plugin.MoneyFlashUntilByEnemyName[kvp.Key] = now + 0.26f;
                    Plugin.MoneyBounceUntilByEnemyName[kvp.Key] = now + 0.24f;
                }

                Plugin.LastRenderedBountyByEnemyName[kvp.Key] = kvp.Value;
            }

            // Rows follow the order of Plugin.EnemySlots, not the order of the dictionaries.
            foreach (string enemySlot in Plugin.EnemySlots)
            {
                bool isAlive = aliveNames.Contains(enemySlot);
                bool hasLocked = Plugin.LockedBountyByEnemyName.TryGetValue(enemySlot, out int locked) && locked > 0;
                if (isAlive || hasLocked)
                {
                    lines.Add(FormatMobLine(enemySlot, isAlive));
                }
            }

            // Only the header is present. If text was drawn within the last 0.35 seconds the old
            // content stays up; otherwise the HUD is hidden.
            if (lines.Count <= 1)
            {
                if (Plugin.Root != null && Plugin.Root.activeSelf && now < Plugin.HudContentHoldUntil && !string.IsNullOrEmpty(Plugin.LastHudRenderedText))
                {
                    return;
                }

                SetInactive($"no-renderable-lines | alive={aliveNames.Count} | locked={lockedNames.Count} | sticky={stickyNames.Count}");
                return;
            }

            bool wasActive = Plugin.Root.activeSelf;
            Plugin.Root.SetActive(true);
            if (!wasActive)
            {
                Plugin.HudShowStartedAt = now;
            }

            float alpha = 1f;
            // Example: 5.175 seconds after completion the fade is 0.5, so alpha is 0.5.
            if (reached && completionElapsed > 5f)
            {
                float fade = Mathf.Clamp01((completionElapsed - 5f) / 0.35f);
                alpha = 1f - fade;
            }

            Plugin.Text.alpha = alpha;

            // A cubic ease-out over 0.18 seconds from when the HUD became visible. Example:
            // halfway through, the ease is 0.875 and the offset is -3.5.
            float showRaw = Mathf.Clamp01(Mathf.Max(0f, now - Plugin.HudShowStartedAt) / 0.18f);
            float showEase = 1f - Mathf.Pow(1f - showRaw, 3f);
            float slideX = Mathf.Lerp(-28f, 0f, showEase);
            Plugin.Root.GetComponent<RectTransform>().anchoredPosition = new Vector2(10f + slideX, -120f);

            // All rows but the header get the scaled row size; a paid amount's own size, scaled
            // too, sits inside it.
            string renderedText = string.Join("\n", lines.Select((line, index) => index == 0 ? line : $"<size={rowSize}>{line}</size>"));

            Plugin.Text.text = renderedText;
            Plugin.LastHudRenderedText = renderedText;
            // Refreshes the hold window that the branch above uses for frames with only a header.
            Plugin.HudContentHoldUntil = now + 0.35f;
        }

        /// <summary>
        /// Lookup with int.MaxValue for unknown names, so they would sort last.
        /// </summary>
        private static int GetStableOrder(string enemyName)
        {
            return Plugin.StableOrderByEnemyName.TryGetValue(enemyName, out int value) ? value : int.MaxValue;
        }

        /// <summary>The UiScale setting, held to 0.7..1.</summary>
        private static float GetUiScale() => Mathf.Clamp(Plugin.UiScale?.Value ?? 1f, 0.7f, 1f);

        /// <summary>
        /// True only when the TextColor setting exists and is set to Neutral; neutral mode uses
        /// greys with alpha in place of the default colors.
        /// </summary>
        private static bool IsNeutralMode()
        {
            return Plugin.TextColor != null && Plugin.TextColor.Value == Plugin.TextColorMode.Neutral;
        }

        /// <summary>
        /// Chooses one of four row shapes in order: alive with kills and a nonzero preview shows
        /// the earned amount plus the next award; any locked bounty shows the earned amount,
        /// flashing and bouncing after a rise; alive with no kills shows the grey preview; anything
        /// else shows only the name, greyed when dead.
        /// </summary>
        private static string FormatMobLine(string enemyName, bool isAlive)
        {
            Plugin.KillCountByEnemyName.TryGetValue(enemyName, out int kills);
            Plugin.LockedBountyByEnemyName.TryGetValue(enemyName, out int bounty);
            string displayName = BountyKillFeedIntegration.GetDisplayName(enemyName);

            bool neutral = IsNeutralMode();
            string multiplierColor = neutral ? "#9C9C9CAA" : "#707070";
            string aliveMonsterColor = neutral ? "#FFFFFFCC" : "#ffffff";
            string deadMonsterColor = neutral ? "#B0B0B099" : "#aaaaaa";
            // The "xN" prefix appears only from the second kill on.
            string multiplierPrefix = kills >= 2 ? $"<color={multiplierColor}>x{kills}</color>  " : string.Empty;

            if (isAlive && kills > 0)
            {
                int repeatNextPreview = BountyMoney.GetRewardPreviewForEnemy(enemyName);
                if (repeatNextPreview > 0)
                {
                    return $"{multiplierPrefix}<color={aliveMonsterColor}>{displayName}</color>  <b><color=#06FD06>+${FormatCompactMoney(bounty)}</color></b>  <color={multiplierColor}>next ${FormatCompactMoney(repeatNextPreview)}</color>";
                }
            }

            if (bounty > 0)
            {
                bool flashing = Plugin.MoneyFlashUntilByEnemyName.TryGetValue(enemyName, out float flashUntil) && Time.unscaledTime < flashUntil;
                bool bouncing = Plugin.MoneyBounceUntilByEnemyName.TryGetValue(enemyName, out float bounceUntil) && Time.unscaledTime < bounceUntil;
                string cashColor = flashing ? "#7DFF7D" : "#06FD06";
                // Bounce makes the amount 18 instead of 16 before UI scaling; this size sits
                // inside the row size tag.
                int bounceSize = Mathf.RoundToInt((bouncing ? 18f : 16f) * GetUiScale());
                return $"{multiplierPrefix}<color={aliveMonsterColor}>{displayName}</color>  <b><size={bounceSize}><color={cashColor}>+${FormatCompactMoney(bounty)}</color></size></b>";
            }

            if (isAlive && kills == 0)
            {
                int preview = BountyMoney.GetRewardPreviewForEnemy(enemyName);
                if (preview > 0)
                {
                    return $"{multiplierPrefix}<color={aliveMonsterColor}>{displayName}</color>  <color={multiplierColor}>${FormatCompactMoney(preview)}</color>";
                }
            }

            string monsterColor = isAlive ? aliveMonsterColor : deadMonsterColor;
            return $"{multiplierPrefix}<color={monsterColor}>{displayName}</color>";
        }

        /// <summary>
        /// Example: 999 becomes "999", 1,500 becomes "1.5K", 25,000 becomes "25K" and 3,400,000
        /// becomes "3.4M". At 10 or more units, or on whole values, the number is rounded with no
        /// decimal.
        /// </summary>
        internal static string FormatCompactMoney(int value)
        {
            if (value >= 1000000)
            {
                float millions = value / 1000000f;
                return millions >= 10f || Mathf.Approximately(millions, Mathf.Round(millions))
                    ? $"{Mathf.RoundToInt(millions)}M"
                    : $"{millions:0.#}M";
            }

            if (value >= 1000)
            {
                float thousands = value / 1000f;
                return thousands >= 10f || Mathf.Approximately(thousands, Mathf.Round(thousands))
                    ? $"{Mathf.RoundToInt(thousands)}K"
                    : $"{thousands:0.#}K";
            }

            return value.ToString("N0");
        }

        /// <summary>
        /// Only hides the root object. It does nothing before EnsureHud has created it, and the
        /// reason text is not used here.
        /// </summary>
        private static void SetInactive(string reason)
        {
            if (Plugin.Root == null)
            {
                return;
            }

            Plugin.Root.SetActive(false);
        }
    }

    internal static class BountyRewardTable
    {
        /// <summary>
        /// Trims the raw name and normalizes it through EnemyNameDirectory; blank input or a
        /// normalized "Unknown" gives false with reward 0. Entries set to 0 still return true, and
        /// callers treat that as no reward.
        /// </summary>
        internal static bool TryGetReward(string rawEnemyName, out int reward)
        {
            if (string.IsNullOrWhiteSpace(rawEnemyName))
            {
                reward = 0;
                return false;
            }

            string normalized = EnemyNameDirectory.Normalize(rawEnemyName.Trim());
            if (normalized == "Unknown")
            {
                reward = 0;
                return false;
            }

            return RewardsByEnemyName.TryGetValue(normalized, out reward);
        }

        /// <summary>
        /// Base rewards by normalized name in three groups, with names compared without case.
        /// </summary>
        internal static readonly Dictionary<string, int> RewardsByEnemyName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Apex Predator"]      = 2000,
            ["Bella"]              = 2000,
            ["Birthday Boy"]       = 2000,
            ["Elsa"]               = 2000,
            ["Peeper"]             = 2000,
            ["Shadow Child"]       = 2000,
            ["Spewer"]             = 2000,
            ["Tick"]               = 2000,
            ["Gnome"]              = 0,

            ["Animal"]             = 3000,
            ["Bowtie"]             = 3000,
            ["Chef"]               = 3000,
            ["Hidden"]             = 3000,
            ["Mentalist"]          = 3000,
            ["Rugrat"]             = 3000,
            ["Upscream"]           = 3000,
            ["Gambit"]             = 3000,
            ["Heart Hugger"]       = 3000,
            ["Oogly"]              = 3000,
            ["Headgrab"]           = 3000,
            ["Bang"]               = 0,

            ["Cleanup Crew"]       = 5000,
            ["Clown"]              = 5000,
            ["Headman"]            = 5000,
            ["Huntsman"]           = 5000,
            ["Loom"]               = 5000,
            ["Reaper"]             = 5000,
            ["Robe"]               = 5000,
            ["Trudge"]             = 5000,
        };
    }

    /// <summary>
    /// Each EnemyHealth is registered when it wakes, and the orb policy is applied again so enemies
    /// that spawn after extraction closes get the current policy too.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth))]
    internal static class BountyHuntersEnemyHealthPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void Awake_Postfix(EnemyHealth __instance)
        {
            Plugin.RegisterEnemyHealthForOrbControl(__instance);
            Plugin.ApplyOrbSpawnPolicy(Plugin.AllExtractionClosed());
        }
    }
}
