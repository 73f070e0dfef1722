using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace BountyHunters
{
  /// <summary>
  /// Detects kills three ways: by polling health, by hooking the enemy's death UnityEvent, and from
  /// the kill feed. Every path ends in RegisterKillEvent.
  /// </summary>
  internal static class BountyTracking
  {
        private static float lastFullCheckTime = 0f;
        /// <summary>
        /// A full scan runs at most every 0.15 s of scaled time. Time.time stops while timeScale is
        /// 0, so scans pause with the game.
        /// </summary>
        private const float FULL_CHECK_INTERVAL = 0.15f;
        internal static bool IsKillFeedDeathTrackingActive { get; set; }

        private static bool ShouldRunFullCheck()
        {
            // The stamp moves only when a scan is allowed, so calls in between do not push the
            // window back.
            if (Time.time - lastFullCheckTime >= FULL_CHECK_INTERVAL)
            {
                lastFullCheckTime = Time.time;
                return true;
            }
            return false;
        }
    internal static void PopulateInitialEnemyPool()
    {
      // The flag is set only after a director with a spawn list is found, so an early call with no
      // director tries again later.
      if (Plugin.InitialEnemyPoolPopulated)
        return;
      EnemyDirector instance = EnemyDirector.instance;
      if (instance == null || instance.enemiesSpawned == null)
        return;
      foreach (EnemyParent enemy in instance.enemiesSpawned)
      {
        if (enemy != null)
        {
          // Blank names become "Monster" so the enemy still gets a slot and an order index.
          string enemyName = string.IsNullOrWhiteSpace(enemy.enemyName) ? "Monster" : enemy.enemyName;
          if (!Plugin.EnemySlots.Contains(enemyName, StringComparer.OrdinalIgnoreCase))
          {
            Plugin.EnemySlots.Add(enemyName);
            // The order index is the count before insertion, so types get 0, 1, 2… in first-seen
            // order.
            if (!Plugin.StableOrderByEnemyName.ContainsKey(enemyName))
              Plugin.StableOrderByEnemyName[enemyName] = Plugin.StableOrderByEnemyName.Count;
          }
          bool eligible = IsEligibleForBounty(enemyName);
          TrackEncounteredEnemyType(enemyName, eligible);
        }
      }
      Plugin.InitialEnemyPoolPopulated = true;
      Plugin.DebugLog(string.Format("[BountyHunters] Populated initial enemy pool: {0} enemy types", Plugin.EnemySlots.Count));
    }

    internal static void MaybeLogSpawnTableEnemyNames()
    {
      Plugin.LoggedSpawnTableEnemyNamesThisLevel = true;
    }

    internal static bool IsEligibleForBounty(string enemyName)
    {
      // A blank name counts as eligible. Other names are trimmed before the exclusion lookup.
      if (string.IsNullOrWhiteSpace(enemyName))
        return true;
      return !Plugin.NoBountyEnemyNames.Contains(enemyName.Trim());
    }

    internal static void TrackEncounteredEnemyType(string enemyName, bool eligible)
    {
      if (!eligible || string.IsNullOrWhiteSpace(enemyName))
        return;
      // A missing table entry and a zero reward are treated the same: the type is not recorded.
      if (!BountyRewardTable.TryGetReward(enemyName, out int reward) || reward <= 0)
        return;
      Plugin.EncounteredRewardableEnemyTypes.Add(enemyName);
    }

    internal static void ObserveEnemies()
    {
      if (!ShouldRunFullCheck())
        return;
        
      // Holds the IDs seen this scan. Views whose enemy left enemiesSpawned are dropped after the
      // loop.
      var seen = new HashSet<int>();
      EnemyDirector instance = EnemyDirector.instance;
      if (instance == null || instance.enemiesSpawned == null)
        return;
        
      foreach (EnemyParent enemyParent in instance.enemiesSpawned)
      {
        if (enemyParent != null)
        {
          int instanceId = enemyParent.gameObject.GetInstanceID();
          seen.Add(instanceId);
          string enemyName = string.IsNullOrWhiteSpace(enemyParent.enemyName) ? "Monster" : enemyParent.enemyName;
          bool eligible = IsEligibleForBounty(enemyName);
          TrackEncounteredEnemyType(enemyName, eligible);
          Enemy enemy = Plugin.GetEnemyFromParent(enemyParent);
          EnemyHealth enemyHealth = Plugin.GetEnemyHealth(enemy);
          // Without a health component, hp stays 0 and dead stays false, so polling can never pay
          // for that enemy.
          bool hasHealth = enemyHealth != null && Plugin.GetEnemyHasHealth(enemy);
          bool spawned = Plugin.GetParentSpawned(enemyParent);
          int currentHp = hasHealth ? Plugin.GetEnemyHealthCurrent(enemyHealth) : 0;
          bool dead = hasHealth && Plugin.GetEnemyHealthDead(enemyHealth);
          bool alive = spawned && !dead;

          if (!Plugin.StableOrderByEnemyName.ContainsKey(enemyName))
            Plugin.StableOrderByEnemyName[enemyName] = Plugin.StableOrderByEnemyName.Count;
          if (!Plugin.EnemySlots.Contains(enemyName, StringComparer.OrdinalIgnoreCase))
            Plugin.EnemySlots.Add(enemyName);

          if (Plugin.EnemyViews.TryGetValue(instanceId, out EnemyViewState state))
          {
            // Damage evidence needs two live samples with hp falling, for example 100 then 60.
            // Going from 100 straight to dead within one interval sets nothing, so polling won't
            // pay for that kill.
            if (currentHp > 0 && !dead)
            {
              state.HadAliveHealthSample = true;
              if (state.LastHealth > 0 && currentHp < state.LastHealth)
                state.HadDamageEvidence = true;
            }
            
            // The !WasDead check makes this fire only on the first scan that sees the enemy dead.
            bool shouldFireDeath = Plugin.FinalPhaseEntered 
              && eligible 
              && !state.DeathAnnounced 
              && state.HadAliveHealthSample 
              && state.HadDamageEvidence 
              && dead 
              && !state.WasDead;
            if (dead && !state.WasDead)
              Plugin.DebugLog(string.Format("[Death] {0} | final={1} | eligible={2} | announced={3} | aliveHad={4} | damageHad={5} | confirmed={6} | killFeedActive={7}", enemyName, Plugin.FinalPhaseEntered, eligible, state.DeathAnnounced, state.HadAliveHealthSample, state.HadDamageEvidence, shouldFireDeath, IsKillFeedDeathTrackingActive));
              
            // FALLBACK: Only process if Kill Feed is NOT active
            if (shouldFireDeath && !IsKillFeedDeathTrackingActive)
            {
              Plugin.DebugLog("[Death] " + enemyName + " - Processing kill (Kill Feed inactive)");
              RegisterKillEvent(enemyName);
              // This also blocks the death-event handler from paying for the same death again.
              state.DeathAnnounced = true;
            }
            // Reviving clears the per-life flags so the same object can pay again.
            if (alive)
            {
              state.RewardGrantedThisLife = false;
              state.DeathAnnounced = false;
            }
            state.Name = enemyName;
            state.Alive = alive;
            state.Spawned = spawned;
            state.Dead = dead;
            // WasDead and LastHealth carry this scan's values into the next comparison.
            state.WasDead = dead;
            state.CurrentHp = currentHp;
            state.LastHealth = currentHp;
            state.EligibleForBounty = eligible;
            // Recomputed by display name, so every instance of a type shows as locked once any one
            // of them has paid.
            state.BountyLocked = Plugin.LockedBountyByEnemyName.TryGetValue(enemyName, out int lockedReward) && lockedReward > 0;
          }
          else
          {
            // Damage evidence starts false, so polling needs at least two further live scans
            // before it can pay.
            var newState = new EnemyViewState
            {
              Name = enemyName,
              Alive = alive,
              Spawned = spawned,
              Dead = dead,
              WasDead = dead,
              CurrentHp = currentHp,
              LastHealth = currentHp,
              EligibleForBounty = eligible,
              BountyLocked = Plugin.LockedBountyByEnemyName.TryGetValue(enemyName, out int lockedReward) && lockedReward > 0,
              RewardGrantedThisLife = false,
              HadAliveHealthSample = currentHp > 0 && !dead,
              HadDamageEvidence = false,
              DeathAnnounced = false
            };
            Plugin.EnemyViews[instanceId] = newState;
            // UnityEvent subscription for instant death detection
            try
            {
              if (enemyHealth != null && Plugin.EnemyHealthOnDeathField != null)
              {
                var onDeathEvent = Plugin.EnemyHealthOnDeathField.GetValue(enemyHealth) as UnityEvent;
                if (onDeathEvent != null)
                {
                  // The listener captures this state object, so it sees the flags that polling
                  // later writes to the same entry.
                  UnityAction deathAction = () => HandleEnemyDeathFromEvent(newState);
                  onDeathEvent.AddListener(deathAction);
                }
              }
            }
            catch (Exception ex)
            {
              Plugin.DebugLog("[BountyDebug] Failed to subscribe to enemy death event: " + ex.Message);
            }
          }
        }
      }

      // The keys are copied first because the dictionary cannot be modified while its keys are
      // being enumerated.
      var staleKeys = Plugin.EnemyViews.Keys.Where(id => !seen.Contains(id)).ToList();
      foreach (int key in staleKeys)
        Plugin.EnemyViews.Remove(key);
    }

    /// <summary>
    /// Skips when the Kill Feed's death events pay the kills, or when the death was already
    /// announced and polling has also seen it dead. If this event fires first it pays, and the
    /// DeathAnnounced flag then stops polling from paying again.
    /// </summary>
    private static void HandleEnemyDeathFromEvent(EnemyViewState state)
    {
      if (state == null || IsKillFeedDeathTrackingActive)
        return;
      
      // Only process during final phase
      if (!Plugin.FinalPhaseEntered)
        return;
      if (!state.EligibleForBounty)
        return;
        
      // Check if already processed
      if (state.DeathAnnounced && state.Dead)
        return;
        
      Plugin.DebugLog("[Death] " + state.Name + " - Death event from UnityEvent (instant detection)");
      RegisterKillEvent(state.Name);
      state.DeathAnnounced = true;
    }

    /// <summary>
    /// No per-instance state is kept here, so each call with an eligible name registers one kill.
    /// </summary>
    internal static void OnEnemyDeathFromKillFeed(string normalizedEnemyName)
    {
      if (!Plugin.FinalPhaseEntered)
        return;
      if (!IsEligibleForBounty(normalizedEnemyName))
        return;
        
      RegisterKillEvent(normalizedEnemyName);
    }

    internal static void RegisterKillEvent(string enemyName)
    {
      float now = Time.unscaledTime;
      // The display stays up for 18 s of unscaled time, so pausing the game does not shorten it.
      Plugin.StickyDisplayUntilByEnemyName[enemyName] = now + 18f;
      if (!Plugin.StableOrderByEnemyName.ContainsKey(enemyName))
        Plugin.StableOrderByEnemyName[enemyName] = Plugin.StableOrderByEnemyName.Count;
      if (!Plugin.EnemySlots.Contains(enemyName, StringComparer.OrdinalIgnoreCase))
        Plugin.EnemySlots.Add(enemyName);
      if (BountyRewardTable.TryGetReward(enemyName, out int reward))
      {
        // The type is claimed before the cap check, so a capped or zero award still uses up its
        // unique claim.
        bool uniqueClaim = Plugin.ClaimedUniqueEnemyTypes.Add(enemyName);
        if (!BountyEconomy.CanAwardBounty())
        {
          Plugin.DebugLog(string.Format("[Kill] enemy={0} | status=capped | simple={1:N0} | {2}", enemyName, reward, BountyEconomy.GetEconomyStatus()));
          return;
        }

        int adjustedReward = BountyEconomy.GetAwardedBountyAmount(reward);
        string claimType = uniqueClaim ? "unique" : "repeat";
        // A zero or negative award shows no popup and adds no lock or kill count.
        if (adjustedReward <= 0)
        {
          Plugin.DebugLog(string.Format("[Kill] enemy={0} | status=zero-award | simple={1:N0} | {2}", enemyName, reward, BountyEconomy.GetEconomyStatus()));
          return;
        }

        LockBountyReward(enemyName, adjustedReward, now, uniqueClaim);
        
        // Read after LockBountyReward has incremented it, so the count includes this kill.
        Plugin.KillCountByEnemyName.TryGetValue(enemyName, out int kills);
        Plugin.DebugLog(string.Format("[Kill] enemy={0} | awarded={1:N0} | type={2} | kills={3} | {4}", enemyName, adjustedReward, claimType, kills, BountyEconomy.GetEconomyStatus()));
        return;
      }

      // Only log missing rewards once per enemy name to avoid spam
      if (Plugin.LoggedSimpleRewardMissingNames.Add(enemyName))
        Plugin.Logger.LogWarning("[BountyHunters] NO REWARD for enemy '" + enemyName + "' - check EnemyNameDirectory mapping");
    }

    internal static void LockBountyReward(string enemyName, int reward, float now, bool uniqueClaim)
    {
      // Clamped so a negative value can never lower the running totals.
      int newReward = Mathf.Max(0, reward);
      
      // Show on-screen message for bounty earned
      if (newReward > 0)
      {
        // A failed popup is caught so the reward is still recorded below.
        try
        {
          string formattedAmount = BountyHuntersHudPatch.FormatCompactMoney(newReward);
          SemiFunc.UIBigMessage("+" + formattedAmount, "{moneyeyes}", 25f, Color.green, Color.green);
        }
        catch (Exception ex)
        {
          Plugin.DebugLog("[BountyDebug] Failed to show bounty popup: " + ex.Message);
        }
      }
      
      // Add to existing total if enemy already has locked bounty
      if (Plugin.LockedBountyByEnemyName.ContainsKey(enemyName))
      {
        Plugin.LockedBountyByEnemyName[enemyName] += newReward;
      }
      else
      {
        Plugin.LockedBountyByEnemyName[enemyName] = newReward;
      }
      // Case-insensitive, so every tracked instance of this type is marked.
      foreach (EnemyViewState enemyViewState in Plugin.EnemyViews.Values.Where(x => string.Equals(x.Name, enemyName, StringComparison.OrdinalIgnoreCase)))
        enemyViewState.BountyLocked = true;
      if (uniqueClaim)
        Plugin.UniqueBountyEarnedTotal += newReward;
      else
        Plugin.RepeatBountyEarnedTotal += newReward;
      
      // Track kill counts (multiple kills = multiple bounties)
      if (Plugin.KillCountByEnemyName.ContainsKey(enemyName))
      {
        Plugin.KillCountByEnemyName[enemyName] += 1;
      }
      else
      {
        Plugin.KillCountByEnemyName[enemyName] = 1;
      }
      
      // Always accumulate, never replace
      Plugin.AccumulatedLockedBountyTotal += newReward;
      // The persisted copy mirrors the running total. Arming here makes the StatsManager patches
      // adjust money from the first paid kill on.
      Plugin.PersistedShopLockedBountyTotal = Plugin.AccumulatedLockedBountyTotal;
      Plugin.LastLockedBountyAt = now;
      Plugin.ShopMoneyOverrideArmed = true;
    }

    internal static void ObserveFinalPhaseEconomy()
    {
      float now = Time.unscaledTime;
      // The first call marks entry and its time. After that, the tick log runs at most every 1.5 s
      // of unscaled time.
      if (!Plugin.FinalPhaseEntered)
      {
        Plugin.FinalPhaseEntered = true;
        Plugin.FinalPhaseEnteredAt = now;
        Plugin.LastFinalPhaseLogTime = now;
        Plugin.DebugLog("[BountyDebug] Final phase entered | simpleMode=true");
      }

      if (now - Plugin.LastFinalPhaseLogTime < 1.5f)
        return;

      int aliveEligibleCount = 0;
      foreach (EnemyViewState state in Plugin.EnemyViews.Values)
      {
        if (state == null) continue;
        if (state.Alive && state.EligibleForBounty) aliveEligibleCount++;
      }

      Plugin.DebugLog("[BountyDebug] Tick | simpleMode=true | alive=" + aliveEligibleCount.ToString() + " | locked=" + Plugin.LockedBountyByEnemyName.Count.ToString());
      Plugin.LastFinalPhaseLogTime = now;
    }
  }
}
