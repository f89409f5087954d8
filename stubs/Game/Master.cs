// Stand-in for the game's masters: spawning and respawning bodies, death and the hookable revive,
// inventories, minions (MasterSummon, ownership, suicide timer) and the AI drivers (plain: no AI runs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2 {
  public enum ItemIndex { None = -1 }

  public class CharacterMaster : MonoBehaviour {
    static readonly MethodInfo tryRevive = typeof(CharacterMaster).GetMethod(nameof(TryReviveOnBodyDeath), BindingFlags.Instance | BindingFlags.NonPublic);

    public GameObject bodyPrefab;
    public TeamIndex teamIndex = TeamIndex.Monster;
    internal readonly List<Skills.SkillDef> loadout = new List<Skills.SkillDef>();
    CharacterBody body;

    public Vector3 deathFootPosition { get; private set; }
    public Inventory inventory => GetComponent<Inventory>();
    public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

    public CharacterBody GetBody() => body ? body : null;

    public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) {
      GameObject go = Instantiate(bodyPrefab, position, rotation);
      body = go.GetComponent<CharacterBody>();
      body.master = this;
      body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
      TeamComponent team = go.GetComponent<TeamComponent>();
      if (team) team.teamIndex = teamIndex;
      InputBankTest input = go.GetComponent<InputBankTest>();
      if (input) input.aimDirection = rotation * Vector3.forward;
      foreach (Skills.GenericSkill slot in go.GetComponents<Skills.GenericSkill>()) {
        Skills.SkillDef chosen = loadout.FirstOrDefault(d => slot.skillFamily && slot.skillFamily.variants.Any(v => v.skillDef == d));
        if (chosen) slot.SetSkill(chosen);
      }
      string skills = string.Join(", ", go.GetComponents<Skills.GenericSkill>().Where(s => s.skillDef).Select(s => s.skillDef.skillName));
      UnityEngine.Debug.Log($"spawn {go.name} ({teamIndex}) at {position}" + (skills.Length > 0 ? $" with {skills}" : ""));
      return body;
    }

    public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false) {
      if (body) Destroy(body.gameObject);
      return SpawnBody(footPosition, rotation);
    }

    // Kills the body and removes the master for good.
    public void TrueKill() {
      UnityEngine.Debug.Log($"true kill: {name}");
      if (body) body.healthComponent.Suicide();
      if (this) Destroy(gameObject);
    }

    internal void OnBodyDeath(CharacterBody dead) {
      deathFootPosition = dead.footPosition;
      bool revived = TryReviveOnBodyDeath(dead);
      Destroy(dead.gameObject);
      // An AI master goes with its body; a player's master stays for the run.
      if (!revived && !playerCharacterMasterController) Destroy(gameObject);
    }

    // Hookable: the stand-in has no revive of its own, so the original revives nobody.
    private bool TryReviveOnBodyDeath(CharacterBody body) =>
      Hook.Chain<CharacterMaster, CharacterBody, bool>(tryRevive, (self, dead) => false)(this, body);
  }

  /// <summary>
  /// Empty here, unlike the game's, which carries a player's input to its body. Here it only marks
  /// a master as a player's, and OnBodyDeath and Run.StartStage check for it.
  /// </summary>
  public class PlayerCharacterMasterController : MonoBehaviour { }

  public class MinionOwnership : MonoBehaviour {
    public CharacterMaster ownerMaster;
  }

  public class Inventory : MonoBehaviour {
    public static readonly Func<ItemIndex, bool> defaultItemCopyFilterDelegate = item => true;
    readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

    public event Action onInventoryChanged;

    public int GetItemCount(ItemIndex item) => items.TryGetValue(item, out int count) ? count : 0;

    public void GiveItem(ItemIndex item, int count = 1) {
      items[item] = GetItemCount(item) + count;
      UnityEngine.Debug.Log($"item {(int)item} x{count} to {name}");
      onInventoryChanged?.Invoke();
    }

    public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter) {
      items.Clear();
      foreach (var pair in other.items.Where(p => filter(p.Key))) items[pair.Key] = pair.Value;
      onInventoryChanged?.Invoke();
    }
  }

  public class MasterSummon {
    public GameObject masterPrefab, summonerBodyObject;
    public Vector3 position;
    public Quaternion rotation;
    public bool ignoreTeamMemberLimit;
    public Inventory inventoryToCopy;

    /// <summary>
    /// ignoreTeamMemberLimit is never read, so this stub always summons. The game's Perform gives
    /// null when the team is at its member limit and the flag is not set.
    /// </summary>
    public CharacterMaster Perform() {
      CharacterMaster master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
      master.teamIndex = TeamComponent.GetObjectTeam(summonerBodyObject);
      CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
      if (summoner && summoner.master) {
        MinionOwnership ownership = master.minionOwnership ? master.minionOwnership : master.gameObject.AddComponent<MinionOwnership>();
        ownership.ownerMaster = summoner.master;
      }
      if (inventoryToCopy) master.inventory.CopyItemsFrom(inventoryToCopy, Inventory.defaultItemCopyFilterDelegate);
      UnityEngine.Debug.Log($"summon {master.name} for {(summoner ? summoner.name : "nobody")}");
      master.SpawnBody(position, rotation);
      return master;
    }
  }

  public class MasterSuicideOnTimer : MonoBehaviour {
    public float lifeTimer;
    float age;

    void FixedUpdate() {
      age += Time.fixedDeltaTime;
      if (age >= lifeTimer) GetComponent<CharacterMaster>().TrueKill();
    }
  }
}

namespace RoR2.CharacterAI {
  public class BaseAI : MonoBehaviour { }

  public class AISkillDriver : MonoBehaviour {
    public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
    public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
    public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
    public enum ButtonPressType { Hold, Abstain, TapContinuous }

    public string customName;
    public SkillSlot skillSlot;
    public bool requireSkillReady, selectionRequiresTargetLoS, activationRequiresTargetLoS, shouldSprint;
    public TargetType moveTargetType;
    public float minDistance, maxDistance;
    public MovementType movementType;
    public AimType aimType;
    public ButtonPressType buttonPressType;
  }
}
