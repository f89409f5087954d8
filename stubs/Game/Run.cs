// Stand-in for the game's content, catalogues, language, skins and stages, and the host-only calls
// that do the game's part of a run: raise the load, start a stage, spawn the player and monsters.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2 {
  public class SurvivorDef : ScriptableObject {
    public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
    public GameObject bodyPrefab, displayPrefab;
    public Color primaryColor;
    public float desiredSortPosition;
  }

  public static class BodyCatalog {
    // A registered body prefab's index; BodyIndex.None for any other.
    public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)ContentAddition.bodyPrefabs.IndexOf(bodyPrefab);
  }

  public static class RoR2Application {
    // Raised by the host once after the plug-ins loaded.
    public static Action onLoad;
  }

  public static class Language {
    internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
  }

  public class SkinDef : ScriptableObject {
    public string nameToken;
    public Sprite icon;
    public GameObject rootObject;
    public SkinDef[] baseSkins;
    public SkinDefParams skinDefParams;
  }

  public class SkinDefParams : ScriptableObject {
    public CharacterModel.RendererInfo[] rendererInfos;
    public MeshReplacement[] meshReplacements;
    public GameObjectActivation[] gameObjectActivations;
    public ProjectileGhostReplacement[] projectileGhostReplacements;
    public MinionSkinReplacement[] minionSkinReplacements;

    public struct MeshReplacement {
      public Renderer renderer;
      public Mesh mesh;
      public UnityEngine.AddressableAssets.AssetReference meshAddress;
    }

    public struct GameObjectActivation {
      public GameObject gameObject;
      public bool shouldActivate;
    }

    public struct ProjectileGhostReplacement {
      public GameObject projectilePrefab, projectileGhostReplacementPrefab;
    }

    public struct MinionSkinReplacement {
      public GameObject minionBodyPrefab;
      public SkinDef minionSkin;
    }
  }

  public class Stage : MonoBehaviour {
    public static Stage instance { get; private set; }
    void Awake() => instance = this;
  }

  // Host-only: the game's part of a run.
  public static class Run {
    static int stageCount;

    // Clears the world but for kept objects and players' masters; those masters spawn their body
    // anew.
    public static Stage StartStage() {
      foreach (GameObject go in World.liveObjects) {
        if (go && !go.transform.parent && !World.kept.Contains(go) && !go.GetComponent<PlayerCharacterMasterController>()) Object.Destroy(go);
      }
      UnityEngine.Debug.Log($"stage {++stageCount}");
      Stage stage = new GameObject("Stage").AddComponent<Stage>();
      foreach (CharacterMaster master in Object.FindObjectsOfType<CharacterMaster>()) {
        master.Respawn(Vector3.zero, Quaternion.identity);
      }
      return stage;
    }

    public static CharacterMaster SpawnPlayer(GameObject bodyPrefab, Vector3 position, params SkillDef[] variants) {
      var go = new GameObject("PlayerMaster");
      go.AddComponent<Inventory>();
      go.AddComponent<MinionOwnership>();
      go.AddComponent<PlayerCharacterMasterController>();
      CharacterMaster master = go.AddComponent<CharacterMaster>();
      master.bodyPrefab = bodyPrefab;
      master.teamIndex = TeamIndex.Player;
      master.loadout.AddRange(variants);
      master.SpawnBody(position, Quaternion.identity);
      return master;
    }

    // A monster facing the world's origin.
    public static CharacterMaster SpawnMonster(GameObject masterPrefab, Vector3 position) {
      CharacterMaster master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
      master.teamIndex = TeamIndex.Monster;
      master.SpawnBody(position, Util.QuaternionSafeLookRotation(-position));
      return master;
    }
  }
}
