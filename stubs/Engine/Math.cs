// Stand-in for the Unity engine's maths and value types, Random, and Physics (one floor: the plane
// y = 0 on the world layer).
using System;

namespace UnityEngine {
  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public float magnitude => Mathf.Sqrt(x * x + y * y);
    public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : default;
    public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
    public static Vector2 operator /(Vector2 v, float d) => new Vector2(v.x / d, v.y / d);
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    /// <summary>
    /// Trailing zeros are dropped here, giving (1, 0, 0.5), while Unity prints a fixed count of
    /// decimals.
    /// </summary>
    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
  }

  public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float degrees, Vector3 axis) {
      Vector3 n = axis.normalized * Mathf.Sin(degrees * Mathf.Deg2Rad / 2f);
      return new Quaternion(n.x, n.y, n.z, Mathf.Cos(degrees * Mathf.Deg2Rad / 2f));
    }

    public static Quaternion LookRotation(Vector3 forward) {
      Vector3 f = forward.normalized;
      Vector3 r = Vector3.Cross(Vector3.up, f).normalized;
      if (r.magnitude < 0.5f) r = Vector3.right;
      Vector3 u = Vector3.Cross(f, r);
      // Rotation matrix with columns r, u, f, turned into a quaternion.
      float trace = r.x + u.y + f.z;
      if (trace > 0f) {
        float s = Mathf.Sqrt(trace + 1f) * 2f;
        return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
      }
      if (r.x > u.y && r.x > f.z) {
        float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
        return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
      }
      if (u.y > f.z) {
        float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
        return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
      }
      float t = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
      return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
    }

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
      a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
      a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
      a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v) {
      var u = new Vector3(q.x, q.y, q.z);
      Vector3 t = 2f * Vector3.Cross(u, v);
      return v + q.w * t + Vector3.Cross(u, t);
    }
  }

  public static class Mathf {
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Infinity = float.PositiveInfinity;
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Abs(float f) => Math.Abs(f);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    /// <summary>
    /// An empty list throws here, from Enumerable.Min and Max, while Unity's Mathf.Min and Max
    /// return 0.
    /// </summary>
    public static float Min(params float[] values) => System.Linq.Enumerable.Min(values);
    public static float Max(params float[] values) => System.Linq.Enumerable.Max(values);
    public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    public static float MoveTowards(float current, float target, float maxDelta) =>
      Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1f, 1f, 1f);
    public static Color Lerp(Color x, Color y, float t) {
      t = Mathf.Clamp01(t);
      return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public static void RGBToHSV(Color c, out float h, out float s, out float v) {
      float max = Mathf.Max(c.r, c.g, c.b), delta = max - Mathf.Min(c.r, c.g, c.b);
      v = max;
      s = max > 0f ? delta / max : 0f;
      if (delta <= 0f) h = 0f;
      else if (max == c.r) h = ((c.g - c.b) / delta + 6f) % 6f / 6f;
      else if (max == c.g) h = ((c.b - c.r) / delta + 2f) / 6f;
      else h = ((c.r - c.g) / delta + 4f) / 6f;
    }

    public static Color HSVToRGB(float h, float s, float v) {
      float sector = h * 6f % 6f, f = sector - (int)sector;
      float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
      switch ((int)sector) {
        case 0: return new Color(v, t, p);
        case 1: return new Color(q, v, p);
        case 2: return new Color(p, v, t);
        case 3: return new Color(p, q, v);
        case 4: return new Color(t, p, v);
        default: return new Color(v, p, q);
      }
    }

    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    /// <summary>
    /// Also drops trailing zeros, where Unity prints three decimals.
    /// </summary>
    public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
  }

  public struct Color32 {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }

  public struct Ray {
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float distance) => origin + direction * distance;
  }

  public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
  }

  public struct LayerMask {
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
  }

  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

  public static class Physics {
    public const int WorldLayer = 11;

    /// <summary>
    /// Only the y = 0 plane can be hit, and only from above. Colliders such as CapsuleCollider are
    /// never tested, the trigger query is ignored and the hit names no collider, unlike Unity's
    /// scene raycast.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) {
      hit = default;
      Vector3 d = direction.normalized;
      if ((layerMask & (1 << WorldLayer)) == 0 || d.y >= 0f || origin.y < 0f) return false;
      float distance = origin.y / -d.y;
      if (distance > maxDistance) return false;
      hit = new RaycastHit { point = origin + d * distance, normal = Vector3.up, distance = distance };
      hit.point.y = 0f;
      return true;
    }

    public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
      Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, query);
  }

  public static class Random {
    static System.Random random = new System.Random();
    /// <summary>
    /// Backed by System.Random, so a given seed produces a different sequence from Unity's
    /// generator.
    /// </summary>
    public static void InitState(int seed) => random = new System.Random(seed);
    /// <summary>
    /// Lies in [0, 1) here, while Unity's value can also be exactly 1.
    /// </summary>
    public static float value => (float)random.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;

    public static Vector2 insideUnitCircle {
      get {
        float angle = Range(0f, 2f * Mathf.PI), radius = Mathf.Sqrt(value);
        return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
      }
    }
  }
}
