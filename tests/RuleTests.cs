/*
 * These tests isolate the rules the jobs depend on, often by setting plug-in state directly
 * instead of playing a level. They cover the cap formula, award limits, reward lookups and name
 * normalization, and the conditions that make a kill pay nothing. They also cover when polling
 * counts a death, how injection adds only new amounts, the stats pass-through cases, money
 * formatting and HUD styling and timing.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BountyHunters.Tests
{
  /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
  public class RuleTests
  {
    [Fact]
    public void Cap_HoldsThePercentTo25Through100_CountsOnlyTheLevelsOwnHaul_AndFloorsToThousands()
    {
      var world = new World();
      world.Round.totalHaul = 60000;
      Plugin.LevelStartHaulSnapshot = 12700;
      Plugin.InjectedLockedBountyTotal = 4000;
      Plugin.BountyCapPercent.Value = 10;
      // The level's own haul is 60,000 − 12,700 − 4,000 = 43,300. A percent of 10 is raised to 25,
      // so the cap is 10,825, floored to 10,000.
      Assert.Equal(10000, BountyEconomy.GetBountyCap());
      Plugin.BountyCapPercent.Value = 150;
      // A percent of 150 is lowered to 100, so the cap is 43,300, floored to 43,000.
      Assert.Equal(43000, BountyEconomy.GetBountyCap());
      Plugin.LevelStartHaulSnapshot = 70000;
      // A start snapshot above the haul makes the level's own haul negative, and the cap becomes
      // 0.
      Assert.Equal(0, BountyEconomy.GetBountyCap());
    }

    [Fact]
    public void Award_IsLimitedByTheCapLeft_FlooredToThousands_AndAZeroCapIsNeverReached()
    {
      var world = new World();
      world.Round.totalHaul = 47300;
      Plugin.LevelStartHaulSnapshot = 0;
      Plugin.AccumulatedLockedBountyTotal = 9500;
      // The cap is 11,000. With 9,500 paid, 1,500 is left, so the 3,000 reward is cut to 1,500 and
      // floored to 1,000.
      Assert.Equal(1000, BountyEconomy.GetAwardedBountyAmount(3000));
      Plugin.AccumulatedLockedBountyTotal = 10200;
      // Only 800 is left, which floors to 0.
      Assert.Equal(0, BountyEconomy.GetAwardedBountyAmount(3000));
      Plugin.AccumulatedLockedBountyTotal = 11000;
      Assert.False(BountyEconomy.CanAwardBounty());
      Assert.True(BountyEconomy.IsCapReached());

      world.Round.totalHaul = 3000;
      Plugin.AccumulatedLockedBountyTotal = 0;
      // A 3,000 haul gives a cap of 750, floored to 0. A zero cap does not count as reached.
      Assert.False(BountyEconomy.IsCapReached());
    }

    [Fact]
    public void Rewards_AliasesShareOneEntry_AndUnknownOrZeroNamesNeverPay()
    {
      new World();
      Assert.True(BountyRewardTable.TryGetReward("EnemyDuck", out int alias));
      // The lookup ignores surrounding spaces and letter case, and an alias resolves to the same
      // entry as the display name.
      Assert.True(BountyRewardTable.TryGetReward(" apex predator ", out int display));
      Assert.Equal(new[] { 2000, 2000 }, new[] { alias, display });
      // Normalizing twice gives the same result as normalizing once.
      Assert.Equal("Heart Hugger", EnemyNameDirectory.Normalize(EnemyNameDirectory.Normalize("HeartHugger")));
      Assert.False(BountyRewardTable.TryGetReward("Nobody", out _));
      Assert.False(BountyRewardTable.TryGetReward("Unknown", out _));
      Assert.True(BountyRewardTable.TryGetReward("EnemyBang", out int zero));
      // A name with a zero reward is still found by the lookup, which returns 0.
      Assert.Equal(0, zero);
    }

    [Fact]
    public void Kills_PayNothingBeforeTheFinalPhase_ForExcludedUnknownOrZeroNames_AndWarnOncePerUnknownName()
    {
      var world = new World();
      world.Round.totalHaul = 47300;
      Plugin.LevelStartHaulSnapshot = 0;
      // This kill comes before the final phase, so it pays nothing.
      BountyTracking.OnEnemyDeathFromKillFeed("Headman");
      Plugin.FinalPhaseEntered = true;
      // An excluded name, a zero reward and an unknown name all pay nothing. The repeated unknown
      // name is warned about only once.
      foreach (string enemyName in new[] { "Gnome", "EnemyBang", "Nobody", "Nobody" })
        BountyTracking.OnEnemyDeathFromKillFeed(enemyName);
      Assert.Equal(0, Plugin.AccumulatedLockedBountyTotal);
      Assert.Single(Regex.Matches(World.Log, "NO REWARD for enemy 'Nobody'"));

      BountyTracking.OnEnemyDeathFromKillFeed("Headman");
      Assert.Equal(5000, Plugin.AccumulatedLockedBountyTotal);
    }

    [Fact]
    public void Polling_PaysADeathOnlyAfterHealthWasSeenFalling()
    {
      var world = new World();
      EnemyHealth worn = world.Spawn("Reaper");
      EnemyHealth fresh = world.Spawn("Robe");
      world.CloseExtractions(100000);

      // Deaths that fire no death event, so polling alone sees them.
      worn.healthCurrent = 60;
      // The first poll sees the Reaper at 60 of 100. The Robe goes from 100 to dead between two
      // polls, is never seen falling, and is not paid.
      world.Play(0.3f);
      worn.healthCurrent = fresh.healthCurrent = 0;
      worn.dead = fresh.dead = true;
      world.Play(0.3f);
      Assert.Equal("5K / 25K EARNED\nReaper  +$5K", World.Hud);
    }

    [Fact]
    public void Injection_AddsOnlyTheNewDelta_AndRecordsNothingWhileNoRoundDirectorExists()
    {
      var world = new World();
      world.Round.totalHaul = world.Round.currentHaul = world.Round.extractionHaul = 40000;
      Plugin.AccumulatedLockedBountyTotal = 5000;
      RoundDirector.instance = null;
      // With no round director, injection records nothing as injected.
      BountyMoney.InjectLockedBountyIntoFinalHaul("test");
      Assert.Equal(0, Plugin.InjectedLockedBountyTotal);

      RoundDirector.instance = world.Round;
      BountyMoney.InjectLockedBountyIntoFinalHaul("test");
      Plugin.AccumulatedLockedBountyTotal = 7000;
      // The first injection adds 5,000, reaching 45,000. After the total grows to 7,000, only the
      // 2,000 difference is added, and the repeated call adds nothing.
      BountyMoney.InjectLockedBountyIntoFinalHaul("test");
      BountyMoney.InjectLockedBountyIntoFinalHaul("test");
      Assert.Equal(new[] { 47000, 47000, 47000 }, new[] { world.Round.totalHaul, world.Round.currentHaul, world.Round.extractionHaul });
      Assert.Equal(47000, Plugin.PersistedShopTargetMoney);
      Assert.Equal(47, world.Stats.runStats["currency"]);
    }

    [Fact]
    public void StatsPatches_PassThroughWhileArmedWithoutATarget_AndLeaveSaveTextThatDoesNotParse()
    {
      var world = new World();
      world.Stats.runStats["totalHaul"] = 30000;
      world.Stats.runStats["currency"] = 30;
      Plugin.ShopMoneyOverrideArmed = true;
      // Armed with no target, the getters return the stored values.
      Assert.Equal(30000, world.Stats.GetRunStatTotalHaul());
      Assert.Equal(30, world.Stats.GetRunStatCurrency());

      Plugin.PersistedShopTargetMoney = 52300;
      string save = Path.GetTempFileName();
      File.WriteAllText(save, "lots");
      // Save text that does not parse as a number is returned as it is.
      Assert.Equal("lots", world.Stats.SaveFileGetTotalHaul(Path.GetDirectoryName(save), Path.GetFileName(save)));
    }

    [Fact]
    public void Hud_WritesMoneyCompactly()
    {
      var world = new World();
      world.CloseExtractions(10000000);
      world.Spawn("Reaper");
      world.Play(0.2f);
      // The cap of 2,500,000 is written as 2.5M.
      Assert.Equal("0 / 2.5M EARNED\nReaper  $5K", World.Hud);
      world.Round.totalHaul = 4000000;
      world.Play(0.1f);
      // A 4,000,000 haul gives a 1,000,000 cap, written as 1M.
      Assert.StartsWith("0 / 1M EARNED", World.Hud);
      world.Round.totalHaul = 3000;
      world.Play(0.1f);
      // A 3,000 haul gives a cap of 750, floored to 0.
      Assert.StartsWith("0 / 0 EARNED", World.Hud);
    }

    [Fact]
    public void Hud_AppliesScaleAndNeutralColours_FlashesNewPay_AndFadesOutAfterTheCapIsReached()
    {
      var world = new World();
      Plugin.UiScale.Value = 0.8f;
      Plugin.TextColor.Value = Plugin.TextColorMode.Neutral;
      EnemyHealth reaper = world.Spawn("Reaper");
      world.Spawn("Robe");
      world.CloseExtractions(20000);
      // At a scale of 0.8 the header uses size 16 and the enemy lines use size 13, with the
      // neutral colours.
      Assert.StartsWith("<color=#A8A8A8B8><size=16><b>0 / 5K EARNED", Plugin.Text.text);
      Assert.Contains("\n<size=13><color=#FFFFFFCC>Reaper", Plugin.Text.text);

      // This kill reaches the cap: the new pay flashes, then the HUD stays 5 s and fades out.
      reaper.Hurt(100);
      world.Play(0.1f);
      Assert.Contains("<color=#7DFF7D>+$5K", Plugin.Text.text);
      world.Play(0.3f);
      Assert.Contains("<color=#06FD06>+$5K", Plugin.Text.text);
      // The HUD is still shown 5.1 s after the kill. It is hidden after another 0.5 s.
      world.Play(4.7f);
      Assert.NotNull(World.Hud);
      world.Play(0.5f);
      Assert.Null(World.Hud);
    }
  }
}
