/*
 * Plays one scripted level and one shop visit against the stub game, so the bounty plug-in's
 * output can be read on the console. Main parses the arguments, creates the plug-in and the named
 * objects it looks up, and spawns the enemies. It then alternates scripted events with calls to
 * Play. With no engine loop, Play advances Time and calls RoundDirector.Update itself, and lastHud
 * keeps the last printed HUD between calls so that only changes are printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace BountyHunters.Example
{
  /// <summary>
  /// Does the host's part: creates the plug-in as the mod loader does, plays one level and a shop
  /// visit through the stand-in game, and prints what a player would see.
  /// Arguments: [--haul N] [--kill-feed] [enemy names...]
  /// </summary>
  internal static class Program
  {
    /// <summary>
    /// Each simulated frame lasts 0.05 s, so Play(round, 1f) runs 20 frames and Play(round, 0.2f)
    /// runs 4.
    /// </summary>
    private const float FrameSeconds = 0.05f;
    /// <summary>
    /// Starts as null, so the first frame of the first Play always prints, even when the result is
    /// "(hidden)".
    /// </summary>
    private static string lastHud;

    private static void Main(string[] args)
    {
      int haul = 47300;
      bool killFeed = false;
      var enemyNames = new List<string>();
      for (int i = 0; i < args.Length; i++)
      {
        // "--haul" takes the next argument as its value; a missing or non-numeric value throws and
        // ends the run.
        if (args[i] == "--haul")
          haul = int.Parse(args[++i], CultureInfo.InvariantCulture);
        else if (args[i] == "--kill-feed")
          killFeed = true;
        else
          enemyNames.Add(args[i]);
      }
      // The default list has Headman twice, so one enemy type appears in the level two times.
      if (enemyNames.Count == 0)
        enemyNames.AddRange(new[] { "Headman", "Apex Predator", "EnemyGnome", "Headman" });

      // The mod loader creates the plug-in; its settings come from BepInEx/config/BountyHunters.cfg.
      new GameObject("BepInEx_Manager").AddComponent<Plugin>();

      new GameObject("Game Hud");
      // This text stays empty until the extractions close, so Plugin.IsHaulPresentationReady is
      // false until then.
      TextMeshProUGUI taxHaul = new GameObject("Tax Haul").AddComponent<TextMeshProUGUI>();
      taxHaul.font = new TMP_FontAsset();
      // Each director's Awake runs inside AddComponent and sets its static instance, which the
      // plug-in's readers use.
      RoundDirector round = new GameObject("Round Director").AddComponent<RoundDirector>();
      EnemyDirector enemyDirector = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
      StatsManager stats = new GameObject("Stats Manager").AddComponent<StatsManager>();
      ShopManager shop = new GameObject("Shop Manager").AddComponent<ShopManager>();
      PrintMoney("Run money before the level", stats);

      SemiFunc.InLevel = true;
      List<EnemyHealth> enemies = enemyNames.Select(name => enemyDirector.SpawnEnemy(name, 100).GetComponent<EnemyHealth>()).ToList();
      Console.WriteLine("== The level starts with: " + string.Join(", ", enemyNames));
      if (killFeed)
      {
        // The Kill Feed mod starts, names one enemy type and reports each death, as that mod does.
        Console.WriteLine($"== The Kill Feed starts and calls {enemyNames[0]} \"The Boss\"");
        DenisUIKillFeed.EnemyDeathEvents.OnEnemyDeath = new DenisUIKillFeed.EnemyDeathEvent();
        DenisUIKillFeed.Plugin.SetCustomEnemyName(enemyNames[0], "The Boss");
        foreach (EnemyParent parent in enemyDirector.enemiesSpawned)
          parent.GetComponent<EnemyHealth>().onDeath.AddListener(() => DenisUIKillFeed.EnemyDeathEvents.OnEnemyDeath.Invoke(parent.GetComponent<Enemy>(), parent, parent.enemyName));
      }
      Play(round, 1f);

      Console.WriteLine($"== {enemyNames[0]} is hurt while the extractions are open");
      // Each enemy spawns with 100 health, so after this hit the first enemy has 60 left and stays
      // alive.
      enemies[0].Hurt(40);
      Play(round, 1f);

      Console.WriteLine($"== Every extraction is closed with a haul of {haul:N0}");
      round.totalHaul = round.currentHaul = round.extractionHaul = haul;
      round.allExtractionPointsCompleted = true;
      // With the invariant culture this gives "$47,300" for the default haul, which makes the Tax
      // Haul text non-empty.
      taxHaul.text = "$" + haul.ToString("N0", CultureInfo.InvariantCulture);
      Play(round, 1f);

      for (int i = 0; i < enemies.Count; i++)
      {
        Console.WriteLine($"== {enemyNames[i]} is hurt to death");
        // Three hits of 40 damage take a fresh enemy from 100 to 60, then 20, then 0. The first
        // enemy already has 60, so it dies on the second hit, and the third hit does nothing
        // because Hurt returns early for a dead enemy.
        for (int hit = 0; hit < 3; hit++)
        {
          enemies[i].Hurt(40);
          Play(round, 0.2f);
        }
      }
      Play(round, 1f);
      Console.WriteLine($"== Round haul after the level: total {round.totalHaul:N0}, current {round.currentHaul:N0}, extraction {round.extractionHaul:N0}");

      SemiFunc.InLevel = false;
      Console.WriteLine("== The shop opens");
      // These three stub methods do nothing themselves; the money is printed between them to show
      // any change made while they run.
      shop.ShopInitialize();
      shop.ShopCheck();
      PrintMoney("Run money in the shop", stats);
      shop.GetAllItemsFromStatsManager();
      PrintMoney("Run money after the shop pulled its items", stats);
    }

    /// <summary>Steps frames for the given seconds and prints the HUD whenever it changes.</summary>
    private static void Play(RoundDirector round, float seconds)
    {
      // The frame count is rounded: 0.2f / 0.05f is just above 4, and RoundToInt turns it into 4
      // frames.
      for (int frame = 0; frame < Mathf.RoundToInt(seconds / FrameSeconds); frame++)
      {
        // Both clocks move forward before Update, so the frame sees the new time.
        Time.time += FrameSeconds;
        Time.unscaledTime += FrameSeconds;
        round.Update();
        GameObject hud = GameObject.Find("Bounty Hunters UI");
        // GameObject.Find skips inactive objects, so a hidden HUD shows as "(hidden)". The regex
        // strips rich-text tags such as color tags and leaves only the visible text.
        string shown = hud == null ? "(hidden)" : Regex.Replace(hud.GetComponent<TMP_Text>().text, "<[^>]+>", "");
        if (shown != lastHud)
          Console.WriteLine("HUD: " + shown.Replace("\n", "\n     "));
        lastHud = shown;
      }
    }

    /// <summary>
    /// The stub keeps currency in thousands, hence the K suffix.
    /// </summary>
    private static void PrintMoney(string when, StatsManager stats) =>
      Console.WriteLine($"== {when}: currency {stats.GetRunStatCurrency()}K, total haul {stats.GetRunStatTotalHaul():N0}");
  }
}
