// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, the world
// of live objects with its message loop and clock, and Unity's copying of prefabs. Plain: no scene,
// no rendering; what an object does is logged through Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SerializeField : Attribute { }

  public class Object {
    internal bool destroyed;
    string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }

    // Unity's null test: a destroyed object counts as null.
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

    public static bool operator ==(Object a, Object b) {
      bool aNull = !a, bNull = !b;
      return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;

    public static GameObject Instantiate(GameObject original) => Cloner.Copy(original, original.name + "(Clone)", true);

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
      GameObject copy = Cloner.Copy(original, original.name + "(Clone)", false);
      copy.transform.position = position;
      copy.transform.rotation = rotation;
      World.Wake(copy);
      return copy;
    }

    /// <summary>
    /// Destroys at once here; Unity waits until the end of the frame, so the object still answers
    /// as alive until then.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj) {
      if (!obj) return;
      if (obj is GameObject go) {
        Component[] all = go.GetComponentsInChildren<Component>(true);
        // Every OnDestroy runs while the whole tree still stands.
        foreach (Component c in all) if (c.gameObject.live) World.Send(c, "OnDestroy");
        go.transform.SetParent(null);
        foreach (Component c in all) {
          c.destroyed = true;
          c.gameObject.destroyed = true;
          World.objects.Remove(c.gameObject);
        }
      } else if (obj is Component c) {
        if (c.gameObject.live) World.Send(c, "OnDestroy");
        c.gameObject.components.Remove(c);
        c.destroyed = true;
      } else {
        obj.destroyed = true;
      }
    }

    // Host-only: a live object that a new stage keeps.
    public static void DontDestroyOnLoad(Object obj) => World.kept.Add(obj as GameObject ?? ((Component)obj).gameObject);

    /// <summary>
    /// Components on inactive objects are returned too, where Unity leaves them out.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Component =>
      World.objects.ToArray().SelectMany(g => g.GetComponents<T>()).ToArray();
  }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    internal bool live;
    /// <summary>
    /// A writable field here: changing it sends no OnEnable or OnDisable, and World.Step checks
    /// only the object's own flag, so children of an inactive parent keep updating, unlike Unity's
    /// SetActive and activeInHierarchy.
    /// </summary>
    public bool activeSelf = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name) : this(name, true) { }

    internal GameObject(string name, bool live) {
      this.name = name;
      transform = new Transform();
      Attach(transform);
      if (live) {
        this.live = true;
        World.objects.Add(this);
      }
    }

    public Transform transform { get; }
    public GameObject gameObject => this;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type) {
      var component = (Component)Activator.CreateInstance(type, true);
      Attach(component);
      // Start runs at once here, right after Awake; Unity sends OnEnable between them and delays
      // Start until before the object's first update.
      if (live) World.Wake(component);
      return component;
    }

    internal void Attach(Component component) {
      component.gameObject = this;
      components.Add(component);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
      var found = new List<T>();
      if (includeInactive || activeSelf) {
        found.AddRange(components.OfType<T>());
        foreach (Transform child in transform.children.ToArray()) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
      }
      return found.ToArray();
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
  }

  public class Behaviour : Component {
    public bool enabled = true;
  }

  public class MonoBehaviour : Behaviour { }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
  }

  public class Transform : Component, IEnumerable {
    internal readonly List<Transform> children = new List<Transform>();
    Transform parentTransform;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// Keeps the local position, so the world position moves; Unity's SetParent keeps the world
    /// position by default.
    /// </summary>
    public void SetParent(Transform newParent) {
      parentTransform?.children.Remove(this);
      parentTransform = newParent;
      newParent?.children.Add(this);
    }

    public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

    public Vector3 position {
      get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
      set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation {
      get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
      set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point) {
      Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
      return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
  }

  // Host-only: the live objects, their messages and the fixed-step clock.
  public static class World {
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

    public static GameObject[] liveObjects => objects.ToArray();

    // Advances the world by whole fixed steps of 1/60 s.
    public static void Advance(float seconds) {
      for (int i = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); i > 0; i--) Step();
    }

    public static void Step() {
      Time.steps++;
      foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" }) {
        foreach (GameObject go in objects.ToArray()) {
          foreach (Component c in go.components.ToArray()) {
            if (c && go.activeSelf && (!(c is Behaviour b) || b.enabled)) Send(c, message);
          }
        }
      }
    }

    internal static void Wake(GameObject root) {
      Component[] all = root.GetComponentsInChildren<Component>(true);
      foreach (Component c in all) {
        if (!c.gameObject.live) objects.Add(c.gameObject);
        c.gameObject.live = true;
      }
      foreach (Component c in all) Send(c, "Awake");
      foreach (Component c in all) Send(c, "Start");
    }

    internal static void Wake(Component c) {
      Send(c, "Awake");
      Send(c, "Start");
    }

    internal static void Send(Component c, string message) {
      if (!c) return;
      Type type = c.GetType();
      if (!messages.TryGetValue((type, message), out MethodInfo method)) {
        for (Type t = type; method == null && t != typeof(Component); t = t.BaseType) {
          method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        }
        messages[(type, message)] = method;
      }
      try {
        method?.Invoke(c, null);
      } catch (TargetInvocationException e) {
        // As in Unity, a failing message is logged and the world goes on.
        Debug.LogError($"{message} of {type.Name} on {c.name}: {e.InnerException}");
      }
    }
  }

  // Unity's copying: fresh components, public and [SerializeField] fields copied, references inside
  // the copied tree pointed at their copies, references to assets and outside objects kept.
  static class Cloner {
    public static GameObject Copy(GameObject source, string name, bool live) {
      var map = new Dictionary<Object, Object>();
      var pairs = new List<(Component, Component)>();
      GameObject root = Create(source, null, map, pairs);
      root.name = name;
      foreach (var (from, to) in pairs) CopyFields(from, to, map);
      if (live) World.Wake(root);
      return root;
    }

    static GameObject Create(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
      var copy = new GameObject(source.name, false) { activeSelf = source.activeSelf };
      map[source] = copy;
      foreach (Component c in source.components) {
        Component made = c is Transform ? copy.transform : (Component)Activator.CreateInstance(c.GetType(), true);
        if (!(c is Transform)) copy.Attach(made);
        map[c] = made;
        pairs.Add((c, made));
      }
      copy.transform.SetParent(parent);
      foreach (Transform child in source.transform.children) Create(child.gameObject, copy.transform, map, pairs);
      return copy;
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map) {
      for (Type t = from.GetType(); t != typeof(Component) && t != typeof(ValueType) && t != typeof(object); t = t.BaseType) {
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))) {
            f.SetValue(to, Remap(f.GetValue(from), map));
          }
        }
      }
    }

    static object Remap(object value, Dictionary<Object, Object> map) {
      switch (value) {
        case null: return null;
        case string _: return value;
        case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
        case Array array:
          Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
          for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
          return newArray;
        case IList list when value.GetType().IsGenericType:
          var newList = (IList)Activator.CreateInstance(value.GetType());
          foreach (object item in list) newList.Add(Remap(item, map));
          return newList;
      }
      // Any other reference, such as a dictionary or a plain class instance, comes back as the
      // same object, so the original and the copy share it. Unity instead deep-copies a
      // serializable class and leaves a dictionary at the copy's own initial value.
      Type type = value.GetType();
      // A struct arrives boxed as its own copy, so its fields are remapped in place.
      if (type.IsValueType && !type.IsPrimitive && !type.IsEnum) CopyFields(value, value, map);
      return value;
    }
  }

  public static class Time {
    internal static long steps;
    public static float fixedDeltaTime => 1f / 60f;
    /// <summary>
    /// Always one fixed step here; in Unity this is the real frame time outside FixedUpdate.
    /// </summary>
    public static float deltaTime => fixedDeltaTime;
    public static float fixedTime => (float)(steps / 60.0);
  }

  public class UnityException : Exception {
    public UnityException(string message) : base(message) { }
  }

  // Every log line of the engine, the game and the loader; kept so that a run can be read back.
  public static class Debug {
    public static readonly List<string> lines = new List<string>();
    public static bool echo = true;

    public static void Log(object message) => Write(message?.ToString());
    public static void LogWarning(object message) => Write("[Warning:Unity] " + message);
    public static void LogError(object message) => Write("[Error:Unity] " + message);

    internal static void Write(string line) {
      lines.Add(line);
      if (echo) Console.WriteLine(line);
    }
  }
}

namespace UnityEngine.Networking {
  public static class NetworkServer {
    // The player is the host.
    public static bool active => true;
  }
}
