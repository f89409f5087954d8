// Stand-in for R2API, a small working replacement: prefab copies, the content lists that become the
// game's content, language tokens, skin defs and their four-colour icons, the network attribute.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API {
  /// <summary>
  /// registerNetwork is ignored here, and the copy is never registered as a network prefab, which
  /// R2API does when it is true.
  /// </summary>
  public static class PrefabAPI {
    // A prefab copy, outside the world, with the new name.
    public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) => Cloner.Copy(g, nameToSet, false);
  }

  public static class ContentAddition {
    public static readonly List<GameObject> bodyPrefabs = new List<GameObject>(), masterPrefabs = new List<GameObject>(), projectilePrefabs = new List<GameObject>();
    public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
    public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
    public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
    public static readonly List<Type> entityStateTypes = new List<Type>();

    static bool Add<T>(List<T> list, T item) {
      if (item == null || list.Contains(item)) return false;
      list.Add(item);
      return true;
    }

    public static bool AddBody(GameObject bodyPrefab) => Add(bodyPrefabs, bodyPrefab);
    public static bool AddMaster(GameObject masterPrefab) => Add(masterPrefabs, masterPrefab);
    public static bool AddProjectile(GameObject projectilePrefab) => Add(projectilePrefabs, projectilePrefab);
    public static bool AddSkillDef(SkillDef skillDef) => Add(skillDefs, skillDef);
    public static bool AddSkillFamily(SkillFamily skillFamily) => Add(skillFamilies, skillFamily);
    public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(survivorDefs, survivorDef);

    public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState {
      wasAdded = Add(entityStateTypes, typeof(T));
      return new SerializableEntityStateType(typeof(T));
    }
  }

  public static class LanguageAPI {
    public static void Add(string key, string value) => Language.strings[key] = value;
  }

  public class SkinDefParamsInfo {
    public string Name, NameToken;
    public Sprite Icon;
    public GameObject RootObject;
    public CharacterModel.RendererInfo[] RendererInfos;
    public SkinDef[] BaseSkins;
    public SkinDefParams.MeshReplacement[] MeshReplacements;
    public SkinDefParams.GameObjectActivation[] GameObjectActivations;
    public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
    public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
  }

  public static class Skins {
    public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info) {
      SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
      parameters.name = info.Name + "_params";
      parameters.rendererInfos = info.RendererInfos;
      parameters.meshReplacements = info.MeshReplacements;
      parameters.gameObjectActivations = info.GameObjectActivations;
      parameters.projectileGhostReplacements = info.ProjectileGhostReplacements;
      parameters.minionSkinReplacements = info.MinionSkinReplacements;
      SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
      skin.name = info.Name;
      skin.nameToken = info.NameToken;
      skin.icon = info.Icon;
      skin.rootObject = info.RootObject;
      skin.baseSkins = info.BaseSkins;
      skin.skinDefParams = parameters;
      return skin;
    }

    // A square split by its diagonals into four triangles of the given colours.
    public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left) {
      const int size = 128;
      var pixels = new Color[size * size];
      for (int y = 0; y < size; y++) {
        for (int x = 0; x < size; x++) {
          bool aboveMain = y >= x, aboveAnti = y >= size - 1 - x;
          pixels[y * size + x] = aboveMain && aboveAnti ? top : !aboveMain && !aboveAnti ? bottom : aboveAnti ? right : left;
        }
      }
      var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
      texture.SetPixels(pixels);
      texture.Apply();
      return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }
  }
}

namespace R2API.Utils {
  public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
  public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
  public class NetworkCompatibility : Attribute {
    /// <summary>
    /// Both arguments are dropped, where R2API keeps them as properties of the attribute.
    /// </summary>
    public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
  }
}
