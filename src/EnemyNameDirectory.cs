using System.Collections.Generic;

namespace BountyHunters
{
  /// <summary>
  /// Single source of truth for enemy name normalization.
  /// All raw game enemy names map to clean display/reward names.
  /// </summary>
  internal static class EnemyNameDirectory
  {
    /// <summary>
    /// Maps raw game enemy names to normalized display names.
    /// Handles both game identifiers (PascalCase) and display names (spaced).
    /// </summary>
    public static readonly Dictionary<string, string> NameMapping = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
      // Animal
      { "Animal", "Animal" },
      { "EnemyAnimal", "Animal" },
      
      // Bang
      { "Bang", "Bang" },
      { "EnemyBang", "Bang" },
      
      // Beamer / Clown
      { "Beamer", "Clown" },
      { "EnemyBeamer", "Clown" },
      { "Clown", "Clown" },
      
      // Birthday Boy
      { "BirthdayBoy", "Birthday Boy" },
      { "EnemyBirthdayBoy", "Birthday Boy" },
      { "Birthday Boy", "Birthday Boy" },
      
      // Bomb Thrower / Cleanup Crew
      { "BombThrower", "Cleanup Crew" },
      { "Bomb Thrower", "Cleanup Crew" },
      { "EnemyBombThrower", "Cleanup Crew" },
      { "Cleanup Crew", "Cleanup Crew" },
      
      // Bowtie
      { "Bowtie", "Bowtie" },
      { "EnemyBowtie", "Bowtie" },
      
      // Ceiling Eye / Peeper
      { "CeilingEye", "Peeper" },
      { "Ceiling Eye", "Peeper" },
      { "EnemyCeilingEye", "Peeper" },
      { "Peeper", "Peeper" },
      
      // Duck / Apex Predator
      { "Duck", "Apex Predator" },
      { "EnemyDuck", "Apex Predator" },
      { "Apex Predator", "Apex Predator" },
      
      // Elsa
      { "Elsa", "Elsa" },
      { "EnemyElsa", "Elsa" },
      
      // Floater / Mentalist
      { "Floater", "Mentalist" },
      { "EnemyFloater", "Mentalist" },
      { "Mentalist", "Mentalist" },
      
      // Gnome
      { "Gnome", "Gnome" },
      { "EnemyGnome", "Gnome" },
      
      // Head Controller / Headman
      { "HeadController", "Headman" },
      { "Head", "Headman" },
      { "EnemyHeadController", "Headman" },
      { "Headman", "Headman" },
      
      // Head Grabber / Headgrab
      { "HeadGrabber", "Headgrab" },
      { "Head Grabber", "Headgrab" },
      { "EnemyHeadGrabber", "Headgrab" },
      { "Headgrab", "Headgrab" },
      
      // Heart Hugger
      { "HeartHugger", "Heart Hugger" },
      { "EnemyHeartHugger", "Heart Hugger" },
      { "Heart Hugger", "Heart Hugger" },
      
      // Hidden
      { "Hidden", "Hidden" },
      { "EnemyHidden", "Hidden" },
      
      // Hunter / Huntsman
      { "Hunter", "Huntsman" },
      { "EnemyHunter", "Huntsman" },
      { "Huntsman", "Huntsman" },
      
      // Oogly
      { "Oogly", "Oogly" },
      { "EnemyOogly", "Oogly" },
      
      // Robe
      { "Robe", "Robe" },
      { "EnemyRobe", "Robe" },
      
      // Runner / Reaper
      { "Runner", "Reaper" },
      { "EnemyRunner", "Reaper" },
      { "Reaper", "Reaper" },
      
      // Shadow / Loom
      { "Shadow", "Loom" },
      { "EnemyShadow", "Loom" },
      { "Loom", "Loom" },
      
      // Slow Mouth / Spewer
      { "SlowMouth", "Spewer" },
      { "Slow Mouth", "Spewer" },
      { "EnemySlowMouth", "Spewer" },
      { "Spewer", "Spewer" },
      
      // Slow Walker / Trudge
      { "SlowWalker", "Trudge" },
      { "Slow Walker", "Trudge" },
      { "EnemySlowWalker", "Trudge" },
      { "Trudge", "Trudge" },
      
      // Spinny / Gambit
      { "Spinny", "Gambit" },
      { "EnemySpinny", "Gambit" },
      { "Gambit", "Gambit" },
      
      // Thin Man / Shadow Child
      { "ThinMan", "Shadow Child" },
      { "Thin Man", "Shadow Child" },
      { "EnemyThinMan", "Shadow Child" },
      { "Shadow Child", "Shadow Child" },
      
      // Tick
      { "Tick", "Tick" },
      { "EnemyTick", "Tick" },
      
      // Tricycle / Bella
      { "Tricycle", "Bella" },
      { "EnemyTricycle", "Bella" },
      { "Bella", "Bella" },
      
      // Tumbler / Chef
      { "Tumbler", "Chef" },
      { "EnemyTumbler", "Chef" },
      { "Chef", "Chef" },
      
      // Upscream
      { "Upscream", "Upscream" },
      { "EnemyUpscream", "Upscream" },
      
      // Valuable Thrower / Rugrat
      { "ValuableThrower", "Rugrat" },
      { "Valuable Thrower", "Rugrat" },
      { "EnemyValuableThrower", "Rugrat" },
      { "Rugrat", "Rugrat" }
    };

    /// <summary>
    /// Normalizes any raw enemy name to its clean display name.
    /// Returns "Unknown" if not found in the mapping.
    /// </summary>
    public static string Normalize(string rawName)
    {
      // Null or blank input returns "Unknown" without logging a warning.
      if (string.IsNullOrWhiteSpace(rawName))
        return "Unknown";

      // The lookup ignores case but does not trim, so "enemyceilingeye" gives "Peeper" while "
      // Peeper" misses. Every display name is also a key that maps to itself, so normalizing twice
      // gives the same result. A new key that differs from an existing one only by case makes the
      // initializer throw when the type first loads.
      if (NameMapping.TryGetValue(rawName, out string normalized))
        return normalized;

      // Log unmapped names for debugging (helps catch new enemies)
      UnityEngine.Debug.LogWarning($"[BountyHunters] Unknown enemy name: '{rawName}' → Unknown");
      
      // "Unknown" is not a key, so passing it in logs a warning and returns "Unknown". The warning
      // repeats on every call.
      return "Unknown";
    }
    /// <summary>
    /// Gets all unique display names (for reward table population).
    /// </summary>
    public static IEnumerable<string> GetAllDisplayNames()
    {
      // The case-insensitive set collapses the many raw keys to one entry per display name.
      var uniqueNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      foreach (var displayName in NameMapping.Values)
        uniqueNames.Add(displayName);
      var sorted = new List<string>(uniqueNames);
      // The default string comparer is culture-sensitive, so the order can vary with the current
      // culture.
      sorted.Sort();
      // A new list is built on each call, so callers cannot alter the mapping through it.
      return sorted;
    }
  }
}
