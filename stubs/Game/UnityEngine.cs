// Stand-in for the Unity engine: only the members that the plug-in and the example call. There is
// no scene, renderer or engine loop; the host creates objects, advances Time and calls Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    private static int lastInstanceId;
    private readonly int instanceId = ++lastInstanceId;
    public string name;

    public int GetInstanceID() => instanceId;
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
  }

  public class Behaviour : Component { }

  public class MonoBehaviour : Behaviour { }

  public class Transform : Component
  {
    public Transform parent { get; private set; }
    public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
  }

  /// <summary>The transform of a UI object: it gets one when a UI component is added.</summary>
  public class RectTransform : Transform
  {
    public Vector2 pivot { get; set; }
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
  }

  public sealed class GameObject : Object
  {
    private static readonly List<GameObject> All = new List<GameObject>();
    private readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
      this.name = name;
      transform = Attach(new Transform());
      All.Add(this);
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;

    /// <summary>
    /// Only the object's own activeSelf is checked, and a name containing '/' is matched literally.
    /// Unity also skips objects whose parent is inactive, and it reads '/' as a hierarchy path.
    /// </summary>
    public static GameObject Find(string name) => All.FirstOrDefault(o => o.activeSelf && o.name == name);

    public void SetActive(bool value) => activeSelf = value;

    public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

    /// <summary>Runs the component's Awake at once, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
      T component = Attach(new T());
      if (component is UI.Graphic && !(transform is RectTransform))
      {
        components.Remove(transform);
        transform = Attach(new RectTransform());
      }
      // Only Awake runs, and it is looked up on the added type itself, so a private Awake declared
      // on a base class is missed. Unity also calls OnEnable here and Start before the first
      // Update.
      typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
      return component;
    }

    private T Attach<T>(T component) where T : Component
    {
      component.gameObject = this;
      components.Add(component);
      return component;
    }
  }

  public static class Time
  {
    /// <summary>Scaled game time in seconds; the host advances it.</summary>
    public static float time { get; set; }
    /// <summary>Real time in seconds; the host advances it.</summary>
    public static float unscaledTime { get; set; }
  }

  public static class Mathf
  {
    public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Round(float value) => MathF.Round(value);
    /// <summary>Rounds half to even, as the engine does.</summary>
    public static int RoundToInt(float value) => (int) MathF.Round(value);
    public static float Pow(float value, float power) => MathF.Pow(value, power);
    public static float Lerp(float from, float to, float t) => from + (to - from) * Clamp01(t);
    /// <summary>
    /// Here the tolerance is at least 1e-6 for any magnitude. Unity's tolerance shrinks with the
    /// values, down to a few times float epsilon, so small values compare more loosely here than in
    /// Unity.
    /// </summary>
    public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
  }

  public struct Color
  {
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }

    public static Color green => new Color(0f, 1f, 0f);
    public static Color white => new Color(1f, 1f, 1f);
  }

  public struct Vector2
  {
    public float x, y;

    public Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }
  }

  public struct Vector4
  {
    public float x, y, z, w;

    public static Vector4 zero => new Vector4();
  }

  public static class Debug
  {
    public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);
  }
}

namespace UnityEngine.Events
{
  public delegate void UnityAction();

  public class UnityEvent
  {
    private readonly List<UnityAction> listeners = new List<UnityAction>();

    public void AddListener(UnityAction call) => listeners.Add(call);

    public void Invoke()
    {
      foreach (UnityAction listener in listeners.ToArray())
        listener();
    }
  }
}

namespace UnityEngine.UI
{
  /// <summary>A UI component: the object it is added to gets a RectTransform.</summary>
  public abstract class Graphic : MonoBehaviour
  {
    public Color color { get; set; }
    public bool raycastTarget { get; set; }
  }
}
