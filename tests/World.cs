using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and patches globally, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BountyHunters.Tests
{
  /// <summary>
  /// Loads the plug-in once, as the mod loader does, with a config file beside it; each test then
  /// gets a reset plug-in and a new stand-in game in a level, driven frame by frame.
  /// </summary>
  internal sealed class World
  {
    private const float FrameSeconds = 0.05f;
    private static readonly StringWriter Output = new StringWriter();
    internal static readonly string StartLog;
    internal static readonly object[] StartSettings;

    internal readonly RoundDirector Round;
    internal readonly EnemyDirector Enemies;
    internal readonly StatsManager Stats;
    internal readonly ShopManager Shop;
    internal readonly TextMeshProUGUI TaxHaul;

    static World()
    {
      Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
      File.WriteAllText(Path.Combine("BepInEx", "config", "BountyHunters.cfg"),
        "[General]\nEnabled = true\nShowBountyText = false\nBountyCapPercent = 40\nUiScale = 0.8\nTextColor = Neutral\n");
      Console.SetOut(Output);
      new GameObject("BepInEx_Manager").AddComponent<Plugin>();
      StartLog = Output.ToString();
      StartSettings = new object[] { Plugin.Enabled.Value, Plugin.ShowBountyText.Value, Plugin.BountyCapPercent.Value, Plugin.UiScale.Value, Plugin.TextColor.Value };
    }

    internal World()
    {
      CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
      Output.GetStringBuilder().Clear();
      foreach (string name in new[] { "Game Hud", "Tax Haul", "Bounty Hunters UI", "Enemy Valuable" })
        for (GameObject old = GameObject.Find(name); old != null; old = GameObject.Find(name))
          old.SetActive(false);
      Plugin.Root = null;
      Plugin.Text = null;
      Plugin.ResetLevelState();
      Plugin.ResetShopHandoffState();
      Plugin.Enabled.Value = true;
      Plugin.ShowBountyText.Value = true;
      Plugin.BountyCapPercent.Value = 25;
      Plugin.UiScale.Value = 1f;
      Plugin.TextColor.Value = Plugin.TextColorMode.Colored;
      PhotonNetwork.CurrentRoom = null;
      PhotonNetwork.IsMasterClient = false;
      DenisUIKillFeed.EnemyDeathEvents.OnEnemyDeath = null;
      BountyTracking.IsKillFeedDeathTrackingActive = false;
      typeof(BountyKillFeedIntegration).GetField("isDeathTrackingConnected", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

      SemiFunc.InLevel = true;
      new GameObject("Game Hud");
      TaxHaul = new GameObject("Tax Haul").AddComponent<TextMeshProUGUI>();
      TaxHaul.font = new TMP_FontAsset();
      Round = new GameObject("Round Director").AddComponent<RoundDirector>();
      Enemies = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
      Stats = new GameObject("Stats Manager").AddComponent<StatsManager>();
      Shop = new GameObject("Shop Manager").AddComponent<ShopManager>();
    }

    internal static string Log => Output.ToString();

    /// <summary>The HUD as a player reads it, without its markup; null while hidden.</summary>
    internal static string Hud => Plugin.Root != null && Plugin.Root.activeSelf ? Regex.Replace(Plugin.Text.text, "<[^>]+>", "") : null;

    internal EnemyHealth Spawn(string enemyName) => Enemies.SpawnEnemy(enemyName, 100).GetComponent<EnemyHealth>();

    internal void Play(float seconds)
    {
      for (int frame = 0; frame < Mathf.RoundToInt(seconds / FrameSeconds); frame++)
      {
        Time.time += FrameSeconds;
        Time.unscaledTime += FrameSeconds;
        Round.Update();
      }
    }

    /// <summary>The level runs a moment, then every extraction closes with the haul.</summary>
    internal void CloseExtractions(int haul)
    {
      Play(0.1f);
      Round.totalHaul = Round.currentHaul = Round.extractionHaul = haul;
      Round.allExtractionPointsCompleted = true;
      TaxHaul.text = "$" + haul;
      Play(0.5f);
    }

    /// <summary>A Reaper killed after the extractions closed with 47,300: 5K paid and injected.</summary>
    internal void PayAReaperAndInjectIt()
    {
      EnemyHealth reaper = Spawn("Reaper");
      CloseExtractions(47300);
      reaper.Hurt(100);
      Play(1f);
    }

    /// <summary>Hurts the enemy to death over several frames.</summary>
    internal void Kill(EnemyHealth enemy)
    {
      for (int hit = 0; hit < 3; hit++)
      {
        enemy.Hurt(40);
        Play(0.2f);
      }
      Play(0.2f);
    }
  }
}
