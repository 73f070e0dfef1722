// Stand-in for the optional Kill Feed mod: its custom enemy names and its enemy death events, with
// only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;

namespace DenisUIKillFeed
{
  public static class Plugin
  {
    private static readonly Dictionary<string, string> CustomEnemyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static void SetCustomEnemyName(string enemyName, string customName) => CustomEnemyNames[enemyName] = customName;

    /// <summary>The custom name set for the enemy, "Unknown" when none is set.</summary>
    public static string GetCustomEnemyName(string enemyName) =>
      CustomEnemyNames.TryGetValue(enemyName, out string customName) ? customName : "Unknown";
  }

  public class EnemyDeathEvent
  {
    private readonly List<Action<object, object, string>> listeners = new List<Action<object, object, string>>();

    public void AddListener(Action<object, object, string> listener) => listeners.Add(listener);

    /// <summary>Tells each listener of one death: the enemy, its parent and its name.</summary>
    public void Invoke(object enemy, object parent, string enemyName)
    {
      foreach (Action<object, object, string> listener in listeners.ToArray())
        listener(enemy, parent, enemyName);
    }
  }

  public static class EnemyDeathEvents
  {
    /// <summary>Null until the Kill Feed has started; the host sets it when it starts the mod.</summary>
    public static EnemyDeathEvent OnEnemyDeath { get; set; }
  }
}
