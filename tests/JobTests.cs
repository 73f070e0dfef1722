using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace BountyHunters.Tests
{
  /// <summary>One test a job of shared/jobs.md, through the plug-in as the mod loader starts it.</summary>
  public class JobTests
  {
    [Fact]
    public void Start_BindsTheSettingsFromTheConfigFile_PatchesTheGame_AndLogsThatItLoaded()
    {
      // Creating the first World runs its static constructor, which loads the plug-in against the
      // written config file. That constructor captures the settings and log at that moment, so
      // these checks see the file's values even though each World constructor later resets them.
      new World();
      Assert.Equal(new object[] { true, false, 40, 0.8f, Plugin.TextColorMode.Neutral }, World.StartSettings);
      Assert.Contains("[Info   :Bounty Hunters] [BountyHunters] Bounty Hunters 1.0.0 loaded", World.StartLog);
      // The patched methods are compared as a sorted list of Type.Method names, so the check does
      // not depend on patch order.
      Assert.Equal(
        new[] { "EnemyHealth.Awake", "RoundDirector.Update", "ShopManager.GetAllItemsFromStatsManager", "ShopManager.ShopCheck", "ShopManager.ShopInitialize", "StatsManager.GetRunStatCurrency", "StatsManager.GetRunStatTotalHaul", "StatsManager.SaveFileGetTotalHaul" },
        Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name));
      Assert.Equal("SemiFunc.StatSetRunCurrency", Plugin.DescribeMethod(Plugin.StatSetRunCurrencyMethod));
      Assert.NotNull(Plugin.EnemyHealthOnDeathField);
    }

    [Fact]
    public void Tracking_GivesEachTypeASlotInFirstSeenOrder_HearsDeathEvents_AndDropsEnemiesThatLeft()
    {
      var world = new World();
      world.Spawn("Reaper");
      EnemyHealth apex = world.Spawn("Apex Predator");
      world.Spawn("Reaper");
      world.Spawn("Robe");
      // Only three lines are listed for four spawns: the second Reaper shares the first one's
      // line, and the order follows the first spawn of each type.
      world.CloseExtractions(100000);
      Assert.Equal("0 / 25K EARNED\nReaper  $5K\nApex Predator  $2K\nRobe  $5K", World.Hud);

      // One blow leaves polling no falling sample, so only the death event can pay it.
      apex.Hurt(100);
      // Index 3 is the Robe, the fourth spawn. Removing it from the spawned list counts as the
      // enemy leaving, so the next update drops its line.
      world.Enemies.enemiesSpawned.RemoveAt(3);
      world.Play(0.5f);
      Assert.Equal("2K / 25K EARNED\nReaper  $5K\nApex Predator  +$2K", World.Hud);
    }

    [Fact]
    public void Bounty_PaysKillsOnceEveryExtractionIsClosed_UniqueThenRepeat_NeverPastTheCap()
    {
      var world = new World();
      EnemyHealth[] headmen = Enumerable.Range(0, 5).Select(_ => world.Spawn("Headman")).ToArray();
      world.Play(0.5f);
      // This kill comes before the extractions close, so it pays nothing.
      world.Kill(headmen[0]);
      world.CloseExtractions(47300);
      foreach (EnemyHealth headman in headmen.Skip(1))
        world.Kill(headman);

      // The cap is 47,300 × 25% = 11,825, floored to 11,000. The four later kills pay 5,000 as the
      // type's first paid kill, then 5,000 as a repeat, then the 1,000 the cap has left. The
      // fourth kill finds nothing left and is logged as capped.
      Assert.Equal(new[] { "+5K", "+5K", "+1K" }, Regex.Matches(World.Log, @"\[Big message\] \{moneyeyes\} (\S+)").Select(match => match.Groups[1].Value));
      Assert.Equal(new[] { "5,000 unique", "5,000 repeat", "1,000 repeat" }, Regex.Matches(World.Log, @"awarded=(\S+) \| type=(\w+)").Select(match => match.Groups[1].Value + " " + match.Groups[2].Value));
      Assert.Contains("[Kill] enemy=Headman | status=capped", World.Log);
      Assert.Equal("11K / 11K EARNED\nx3  Headman  +$11K", World.Hud);
    }

    [Fact]
    public void Hud_ListsEnemiesOnceTheHaulShows_WithPreviewPaidRepeatAndNext_AndHidesWhenTextIsOff()
    {
      var world = new World();
      EnemyHealth[] headmen = Enumerable.Range(0, 3).Select(_ => world.Spawn("Headman")).ToArray();
      EnemyHealth apex = world.Spawn("Apex Predator");
      world.Play(0.5f);
      Assert.Null(World.Hud);
      world.CloseExtractions(100000);
      // With every extraction closed but the tax haul text empty, the HUD still stays hidden.
      world.TaxHaul.text = "";
      world.Play(0.1f);
      Assert.Null(World.Hud);
      world.TaxHaul.text = "$100000";

      world.Kill(headmen[0]);
      // "next $5K" appears while another Headman is still alive. It is gone after the third and
      // last one dies.
      Assert.Equal("5K / 25K EARNED\nHeadman  +$5K  next $5K\nApex Predator  $2K", World.Hud);
      world.Kill(headmen[1]);
      Assert.Equal("10K / 25K EARNED\nx2  Headman  +$10K  next $5K\nApex Predator  $2K", World.Hud);
      world.Kill(headmen[2]);
      Assert.Equal("15K / 25K EARNED\nx3  Headman  +$15K\nApex Predator  $2K", World.Hud);

      // Turning the text off hides the HUD but does not stop the kill from being paid and logged.
      Plugin.ShowBountyText.Value = false;
      world.Kill(apex);
      Assert.Null(World.Hud);
      Assert.Contains("[Kill] enemy=Apex Predator | awarded=2,000", World.Log);
    }

    [Fact]
    public void Injection_AddsTheBountyToTheHaulOnceKillsStop_AndSetsTheRunCurrency()
    {
      var world = new World();
      EnemyHealth reaper = world.Spawn("Reaper");
      world.CloseExtractions(47300);
      reaper.Hurt(100);
      world.Play(0.3f);
      // After 0.3 s the haul is still 47,300, so the 5,000 has not been added yet.
      Assert.Equal(47300, world.Round.totalHaul);

      world.Play(1f);
      world.Play(1f);
      // Two seconds later, all three haul fields carry 47,300 + 5,000.
      Assert.Equal(new[] { 52300, 52300, 52300 }, new[] { world.Round.totalHaul, world.Round.currentHaul, world.Round.extractionHaul });
      // The run currency is the haul in thousands, floored: 52,300 becomes 52.
      Assert.Equal(52, world.Stats.runStats["currency"]);
    }

    [Fact]
    public void ShopHandoff_ReadsTheTargetWhileArmed_SyncsTheCurrency_AndClearsOnceTheShopPulledItsItems()
    {
      var world = new World();
      world.PayAReaperAndInjectIt();
      string save = Path.GetTempFileName();
      File.WriteAllText(save, "20000");
      world.Stats.runStats["totalHaul"] = 30000;
      world.Stats.runStats["currency"] = 3;

      SemiFunc.InLevel = false;
      // Outside a level, initializing the shop arms the handoff. The stats getters and the
      // save-file read then return the 52,300 target in place of the stored 30,000, 3 and "20000".
      world.Shop.ShopInitialize();
      Assert.Equal(52300, world.Stats.GetRunStatTotalHaul());
      Assert.Equal(52, world.Stats.GetRunStatCurrency());
      Assert.Equal("52300", world.Stats.SaveFileGetTotalHaul(Path.GetDirectoryName(save), Path.GetFileName(save)));
      world.Shop.ShopCheck();
      Assert.Equal(52, world.Stats.runStats["currency"]);

      // Once the shop has pulled its items, the stored values show through again. Currency stays
      // 52 because ShopCheck wrote it into the run stats.
      world.Shop.GetAllItemsFromStatsManager();
      Assert.Equal(30000, world.Stats.GetRunStatTotalHaul());
      Assert.Equal("20000", world.Stats.SaveFileGetTotalHaul(Path.GetDirectoryName(save), Path.GetFileName(save)));
      Assert.Equal(52, world.Stats.GetRunStatCurrency());
    }

    [Fact]
    public void Orbs_NoEnemyDropsOneWhileEveryExtractionIsClosed()
    {
      var world = new World();
      EnemyHealth[] reapers = Enumerable.Range(0, 3).Select(_ => world.Spawn("Reaper")).ToArray();
      world.Play(0.5f);
      reapers[0].Hurt(100);
      GameObject orb = GameObject.Find("Enemy Valuable");
      Assert.NotNull(orb);
      // GameObject.Find skips inactive objects, so hiding the first orb lets the later checks see
      // only new drops.
      orb.SetActive(false);

      world.CloseExtractions(47300);
      reapers[1].Hurt(100);
      Assert.Null(GameObject.Find("Enemy Valuable"));

      // Reopening an extraction lets orbs drop again.
      world.Round.allExtractionPointsCompleted = false;
      world.Play(0.1f);
      reapers[2].Hurt(100);
      Assert.NotNull(GameObject.Find("Enemy Valuable"));
    }

    [Fact]
    public void Multiplayer_AClientRunsOnlyWhileTheHostsBeaconIsInTheRoom()
    {
      var world = new World();
      world.Spawn("Reaper");
      var room = new Room();
      PhotonNetwork.CurrentRoom = room;
      PhotonNetwork.IsMasterClient = true;
      world.Play(0.1f);
      // The host writes exactly one custom property into the room.
      Assert.Single(room.CustomProperties);

      PhotonNetwork.IsMasterClient = false;
      world.CloseExtractions(47300);
      // A client in a room that carries that property runs normally.
      Assert.Equal("0 / 11K EARNED\nReaper  $5K", World.Hud);

      PhotonNetwork.CurrentRoom = new Room();
      world.Play(0.1f);
      // A new room without the property hides the client's HUD.
      Assert.Null(World.Hud);
    }

    [Fact]
    public void Disable_HidesTheHudAndClearsLevelAndShopState()
    {
      var world = new World();
      world.PayAReaperAndInjectIt();
      Assert.Equal(52300, world.Stats.GetRunStatTotalHaul());

      Plugin.Enabled.Value = false;
      world.Play(0.1f);
      Assert.Null(World.Hud);
      // The stored total haul was never set, so 0 shows that the 52,300 target is no longer
      // served.
      Assert.Equal(0, world.Stats.GetRunStatTotalHaul());
      Assert.Equal(0, BountyBridge.GetOverlayLockedBountyTotal());
    }

    [Fact]
    public void KillFeed_NamesTheEnemies_AndItsDeathEventsPayEachKillOnce()
    {
      var world = new World();
      DenisUIKillFeed.EnemyDeathEvents.OnEnemyDeath = new DenisUIKillFeed.EnemyDeathEvent();
      DenisUIKillFeed.Plugin.SetCustomEnemyName("Trudge", "Slowpoke");
      EnemyHealth trudge = world.Spawn("Trudge");
      // The kill feed's event fires on the same death that polling sees, yet the haul grows by
      // 5,000 only once.
      trudge.onDeath.AddListener(() => DenisUIKillFeed.EnemyDeathEvents.OnEnemyDeath.Invoke(null, null, "Trudge"));
      world.CloseExtractions(47300);
      Assert.Contains("Connected to Kill Feed death events", World.Log);
      Assert.Equal("0 / 11K EARNED\nSlowpoke  $5K", World.Hud);

      world.Kill(trudge);
      world.Play(1f);
      Assert.Equal("5K / 11K EARNED\nSlowpoke  +$5K", World.Hud);
      Assert.Equal(52300, world.Round.totalHaul);
    }

    [Fact]
    public void Bridge_ExportsWhetherThePlugInRuns_TheLockedBounty_AndTheShopTarget()
    {
      var world = new World();
      world.PayAReaperAndInjectIt();
      Assert.True(BountyBridge.ShouldOverlayShowBounty());
      Assert.Equal(5000, BountyBridge.GetOverlayLockedBountyTotal());
      Assert.Equal(52300, BountyBridge.GetFinalShopTargetMoney());

      PhotonNetwork.CurrentRoom = new Room();
      // With no host property in the new room, the bridge reports no export and zero amounts.
      Assert.False(BountyBridge.HasOverlayExport);
      Assert.Equal(0, BountyBridge.GetOverlayLockedBountyTotal());
      Assert.Equal(0, BountyBridge.GetFinalShopTargetMoney());
    }
  }
}
