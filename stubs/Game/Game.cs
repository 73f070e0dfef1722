// Stand-in for the game: the classes and members that the plug-in patches and reads, and the few
// that the example calls to play a level and a shop visit. The game's own rounds, enemies and shop
// are not rebuilt. Methods that a Harmony patch targets are never inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class RoundDirector : MonoBehaviour
{
  public static RoundDirector instance;
  public int totalHaul;
  public int currentHaul;
  public int extractionHaul;
  public bool allExtractionPointsCompleted;

  private void Awake() => instance = this;

  /// <summary>One frame of the round; the host calls it.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Update() { }
}

public class EnemyDirector : MonoBehaviour
{
  public static EnemyDirector instance;
  public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

  private void Awake() => instance = this;

  /// <summary>Spawns an enemy with full health into the level.</summary>
  public EnemyParent SpawnEnemy(string enemyName, int health)
  {
    var gameObject = new GameObject(enemyName);
    EnemyParent parent = gameObject.AddComponent<EnemyParent>();
    parent.enemyName = enemyName;
    parent.Enemy = gameObject.AddComponent<Enemy>();
    parent.Enemy.Health = gameObject.AddComponent<EnemyHealth>();
    parent.Enemy.Health.healthCurrent = health;
    parent.Enemy.HasHealth = true;
    parent.Spawned = true;
    enemiesSpawned.Add(parent);
    return parent;
  }
}

public class EnemyParent : MonoBehaviour
{
  public string enemyName;
  internal bool Spawned;
  internal Enemy Enemy;
}

public class Enemy : MonoBehaviour
{
  internal EnemyHealth Health;
  internal bool HasHealth;
}

public class EnemyHealth : MonoBehaviour
{
  internal int healthCurrent;
  internal bool dead;
  public UnityEvent onDeath = new UnityEvent();
  /// <summary>Whether the enemy drops an orb (an "Enemy Valuable" object) when it dies.</summary>
  public bool spawnValuable = true;

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() { }

  /// <summary>At 0 health the enemy dies: its death event fires and it drops an orb if it may.</summary>
  public void Hurt(int damage)
  {
    if (dead)
      return;
    healthCurrent = Math.Max(0, healthCurrent - damage);
    if (healthCurrent > 0)
      return;
    dead = true;
    onDeath.Invoke();
    if (spawnValuable)
      new GameObject("Enemy Valuable");
  }
}

public static class SemiFunc
{
  /// <summary>Whether a level is being played (not the shop or the lobby); set by the host.</summary>
  public static bool InLevel;

  public static bool RunIsLevel() => InLevel;

  public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) => Console.WriteLine($"[Big message] {emoji} {message}");

  public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

  public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
}

public class StatsManager : MonoBehaviour
{
  public static StatsManager instance;
  /// <summary>The run's stats: "currency" in thousands, "totalHaul" in money.</summary>
  public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0, ["totalHaul"] = 0 };

  private void Awake() => instance = this;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public int GetRunStatCurrency() => runStats["currency"];

  [MethodImpl(MethodImplOptions.NoInlining)]
  public int GetRunStatTotalHaul() => runStats["totalHaul"];

  /// <summary>The total haul as the save file holds it, as text.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public string SaveFileGetTotalHaul(string folderName, string fileName) => File.ReadAllText(Path.Combine(folderName, fileName)).Trim();
}

/// <summary>The shop's own work (items, prices) is not rebuilt; the host calls these steps.</summary>
public class ShopManager : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ShopInitialize() { }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ShopCheck() { }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void GetAllItemsFromStatsManager() { }
}
