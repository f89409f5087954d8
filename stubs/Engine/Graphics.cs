// Stand-in for the Unity engine's pictures, materials, renderers, particles, lights and colliders,
// and for Addressables, which serves the game's asset catalogue. Plain: textures keep real pixels and
// copies move them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum RenderTextureFormat { ARGB32 }
  public enum RenderTextureReadWrite { Default, Linear, sRGB }
  public enum SpritePackingMode { Tight, Rectangle }

  public class Texture : Object {
    internal Color[] pixels;
    internal bool isReadable = true;
    public int width { get; }
    public int height { get; }
    public TextureWrapMode wrapMode;

    protected Texture(int width, int height) {
      this.width = width;
      this.height = height;
      pixels = new Color[width * height];
    }
  }

  public class Texture2D : Texture {
    public Texture2D(int width, int height) : base(width, height) { }
    /// <summary>
    /// The format, mip chain and linear flags are ignored here, while Unity stores them on the
    /// texture.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

    Color[] Readable() => isReadable ? pixels : throw new UnityException($"Texture '{name}' is not readable.");

    public Color[] GetPixels() => (Color[])Readable().Clone();

    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) {
      Color[] source = Readable(), block = new Color[blockWidth * blockHeight];
      for (int row = 0; row < blockHeight; row++) Array.Copy(source, (y + row) * width + x, block, row * blockWidth, blockWidth);
      return block;
    }

    public Color32[] GetPixels32() => Readable().Select(c => (Color32)c).ToArray();
    public void SetPixels(Color[] colors) => Array.Copy(colors, Readable(), pixels.Length);
    public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());

    // Copies from the active render texture.
    public void ReadPixels(Rect source, int destX, int destY) {
      Texture from = RenderTexture.active;
      for (int y = 0; y < (int)source.height; y++)
        for (int x = 0; x < (int)source.width; x++)
          Readable()[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
    }

    /// <summary>
    /// Only the readable flag changes here; Unity also uploads the pixels to the GPU and rebuilds
    /// mipmaps when asked.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) {
      if (makeNoLongerReadable) isReadable = false;
    }
  }

  public class RenderTexture : Texture {
    RenderTexture(int width, int height) : base(width, height) { }
    public static RenderTexture active { get; set; }

    /// <summary>
    /// Always a new texture, with depth, format and colour space ignored, where Unity reuses
    /// textures from a pool; ReleaseTemporary destroys it instead of returning it.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
      new RenderTexture(width, height);

    public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
  }

  public static class Graphics {
    // Copies the source's pixels into the target, nearest sample when the sizes differ.
    public static void Blit(Texture source, RenderTexture dest) {
      for (int y = 0; y < dest.height; y++)
        for (int x = 0; x < dest.width; x++)
          dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
    }
  }

  public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    /// <summary>
    /// Fixed values: a sprite here is never packed in an atlas, while in Unity these follow atlas
    /// packing.
    /// </summary>
    public bool packed => false;
    public SpritePackingMode packingMode => SpritePackingMode.Rectangle;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
      new Sprite { texture = texture, rect = rect, name = texture.name };
  }

  public sealed class Shader : Object {
    /// <summary>
    /// Any name gives a new shader here, unlike Unity, which returns null for a shader it cannot
    /// find.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
  }

  public class Material : Object {
    readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    readonly HashSet<string> keywords = new HashSet<string>();
    public Shader shader;

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source) {
      name = source.name;
      shader = source.shader;
      textures = new Dictionary<string, Texture>(source.textures);
      colors = new Dictionary<string, Color>(source.colors);
      floats = new Dictionary<string, float>(source.floats);
      keywords = new HashSet<string>(source.keywords);
    }

    /// <summary>
    /// True only for properties that have been set on this material, while Unity asks whether the
    /// shader declares the property, set or not.
    /// </summary>
    public bool HasProperty(string property) => textures.ContainsKey(property) || colors.ContainsKey(property) || floats.ContainsKey(property);
    public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
    public void SetTexture(string property, Texture value) => textures[property] = value;
    public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
    public void SetColor(string property, Color value) => colors[property] = value;
    public void SetFloat(string property, float value) => floats[property] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
  }

  public sealed class Mesh : Object { }

  public class Renderer : Component {
    [SerializeField] Material[] materials = new Material[0];

    // A copy of the array, as in Unity: edits stick only once assigned back.
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
  }

  public class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh;
  }

  public class ParticleSystemRenderer : Renderer { }

  public sealed class Light : Behaviour {
    public Color color;
  }

  public sealed class CapsuleCollider : Component {
    public float radius, height;
    public Vector3 center;
  }

  public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
  public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

  public sealed class ParticleSystem : Component {
    [SerializeField] ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
    [SerializeField] MinMaxGradient startColor;

    public MainModule main => new MainModule(this);

    // A handle that writes straight through to its particle system.
    public struct MainModule {
      readonly ParticleSystem system;
      internal MainModule(ParticleSystem system) => this.system = system;
      public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
      public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
    }

    public struct MinMaxGradient {
      public ParticleSystemGradientMode mode;
      public Color color, colorMin, colorMax;
      public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
      public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
    }
  }
}

namespace UnityEngine.Rendering {
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets {
  public class AssetReference {
    public object RuntimeKey { get; set; }
    public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
  }

  public struct AsyncOperationHandle<T> {
    readonly T result;
    internal AsyncOperationHandle(T result) => this.result = result;
    public T WaitForCompletion() => result;
  }

  public static class Addressables {
    // Serves the game's catalogue; an unknown key gives null.
    public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
      new AsyncOperationHandle<T>(RoR2.GameAssets.Load(key) as T);
  }
}
