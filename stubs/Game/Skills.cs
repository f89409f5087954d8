// Stand-in for the game's skills and entity states: skill defs and families, skill slots that start
// their state on the named state machine when a stock is there and the priority allows, the state
// machines that run their states, the base states src/ derives from, and the serialized entity state
// configurations.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using RoR2;
using UnityEngine;

namespace RoR2 {
  public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

  public class SkillLocator : MonoBehaviour {
    public GenericSkill primary, secondary, utility, special;
    public PassiveSkill passiveSkill;

    public GenericSkill FindSkillByDef(SkillDef skillDef) => GetComponents<GenericSkill>().FirstOrDefault(s => s.skillDef == skillDef);

    public struct PassiveSkill {
      public bool enabled;
      public string skillNameToken, skillDescriptionToken;
      public Sprite icon;
    }
  }

  public class ViewablesCatalog {
    public class Node {
      public readonly string name;
      public Node(string name, bool isFolder, Node parent) => this.name = name;
    }
  }

  public class EntityStateConfiguration : ScriptableObject {
    public HG.GeneralSerializer.SerializedFieldCollection serializedFieldsCollection;
  }

  public class EntityStateMachine : MonoBehaviour {
    public string customName;
    public SerializableEntityStateType initialStateType, mainStateType;
    public EntityState state { get; private set; }

    public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
      gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

    // A machine with no initial state starts in its main state.
    void Awake() => SetState((initialStateType.stateType != null ? initialStateType : mainStateType).Instantiate());

    /// <summary>
    /// Switches at once, so the old state's OnExit and the new one's OnEnter run inside the caller.
    /// The game's SetNextState only queues the state and switches on the machine's next update.
    /// </summary>
    public void SetNextState(EntityState next) => SetState(next);
    public void SetNextStateToMain() => SetState(mainStateType.Instantiate());

    public void SetState(EntityState next) {
      EntityState previous = state;
      state = null;
      previous?.OnExit();
      state = next;
      if (next == null) return;
      next.outer = this;
      UnityEngine.Debug.Log($"state {next.GetType().Name} on {customName} of {name}");
      next.OnEnter();
    }

    void FixedUpdate() => state?.FixedUpdate();
    void Update() => state?.Update();

    void OnDestroy() {
      EntityState last = state;
      state = null;
      last?.OnExit();
    }
  }
}

namespace RoR2.Skills {
  public class SkillDef : ScriptableObject {
    public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
    public string[] keywordTokens = new string[0];
    public Sprite icon;
    public SerializableEntityStateType activationState;
    public InterruptPriority interruptPriority;
    public float baseRechargeInterval;
    public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
    public bool fullRestockOnAssign = true, cancelSprintingOnActivation = true, canceledFromSprinting;
    public bool beginSkillCooldownOnSkillEnd, isCombatSkill = true, mustKeyPress;
  }

  public class SkillFamily : ScriptableObject {
    public Variant[] variants = new Variant[0];

    public struct Variant {
      public SkillDef skillDef;
      public ViewablesCatalog.Node viewableNode;
    }
  }

  public class GenericSkill : MonoBehaviour {
    public string skillName, loadoutTitleToken;
#pragma warning disable CS0649 // set by reflection, as in the game
    [SerializeField] private SkillFamily _skillFamily;
#pragma warning restore CS0649
    float rechargeTimer;

    public SkillFamily skillFamily => _skillFamily;
    public SkillDef skillDef { get; private set; }
    public int stock { get; private set; }

    // The family's first variant until the loadout picks another.
    void Awake() {
      if (_skillFamily && _skillFamily.variants.Length > 0) SetSkill(_skillFamily.variants[0].skillDef);
    }

    public void SetSkill(SkillDef def) {
      skillDef = def;
      stock = def.fullRestockOnAssign ? def.baseMaxStock : 0;
    }

    void FixedUpdate() {
      if (!skillDef || stock >= skillDef.baseMaxStock) return;
      rechargeTimer += Time.fixedDeltaTime;
      if (rechargeTimer < skillDef.baseRechargeInterval) return;
      rechargeTimer = 0f;
      stock = Math.Min(stock + skillDef.rechargeStock, skillDef.baseMaxStock);
    }

    public bool ExecuteIfReady() {
      if (!skillDef || stock < skillDef.requiredStock) return false;
      EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
      if (!machine || machine.state != null && machine.state.GetMinimumInterruptPriority() > skillDef.interruptPriority) return false;
      stock -= skillDef.stockToConsume;
      UnityEngine.Debug.Log($"skill {skillDef.skillName} on {name}");
      machine.SetNextState(skillDef.activationState.Instantiate());
      return true;
    }
  }
}

namespace EntityStates {
  public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }

  public struct SerializableEntityStateType {
    public Type stateType;
    public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
    internal EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
  }

  public class EntityState {
    public EntityStateMachine outer;
    public float fixedAge, age;
    int fixedSteps;

    protected GameObject gameObject => outer.gameObject;
    protected Transform transform => outer.transform;
    /// <summary>
    /// Fixed to true here, so every state acts as the authority. In the game it is true only where
    /// the object has network authority.
    /// </summary>
    protected bool isAuthority => true;
    protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
    protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
    protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
    protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
    protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
    protected ModelLocator modelLocator => outer.GetComponent<ModelLocator>();

    public virtual void OnEnter() { }
    public virtual void OnExit() { }
    // Counted in whole steps, so the age carries no rounding drift.
    public virtual void FixedUpdate() => fixedAge = ++fixedSteps * Time.fixedDeltaTime;
    public virtual void Update() => age += Time.deltaTime;
    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

    protected float GetDeltaTime() => Time.fixedDeltaTime;
    protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

    protected Transform FindModelChild(string childName) {
      Transform model = GetModelTransform();
      ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
      return locator ? locator.FindChild(childName) : null;
    }

    protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
    /// <summary>
    /// Only the aim timer is set, and snap is ignored. The game's also turns the character to the
    /// aim direction, and with snap it makes the model's aim jump there.
    /// </summary>
    protected void StartAimMode(float duration = 2f, bool snap = false) => characterBody?.SetAimTimer(duration);

    /// <summary>
    /// Only logs, with playbackRateParam ignored. The game's plays the state on the model's
    /// Animator and sets the rate parameter so the clip lasts duration.
    /// </summary>
    protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) =>
      UnityEngine.Debug.Log($"animation {animationStateName} ({layerName}) for {duration:0.##}s on {gameObject.name}");

    /// <summary>
    /// crossfadeDuration is dropped, unlike the game, which blends into the state over that time.
    /// </summary>
    protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) =>
      PlayAnimation(layerName, animationStateName, playbackRateParam, duration);

    protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) =>
      UnityEngine.Debug.Log($"animation {animationStateName} ({layerName}) on {gameObject.name}");
  }

  public class BaseState : EntityState {
    protected float damageStat => characterBody.damage;
    protected float attackSpeedStat => characterBody.attackSpeed;
    protected float critStat => characterBody.crit;
    protected float moveSpeedStat => characterBody.moveSpeed;
    protected bool RollCrit() => characterBody.RollCrit();
    /// <summary>
    /// Empty here, while the game's adds camera recoil within the given ranges.
    /// </summary>
    protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
  }

  public class BaseSkillState : BaseState { }
  public class GenericCharacterMain : BaseState { }
  public class Idle : EntityState { }
}

namespace EntityStates.LemurianMonster {
  // The game's lemurian bite, plain: the animation, then back to the main state.
  public class Bite : BaseState {
    public static float baseDuration = 1f;

    public override void OnEnter() {
      base.OnEnter();
      PlayAnimation("Gesture", "Bite", "Bite.playbackRate", baseDuration / attackSpeedStat);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (fixedAge >= baseDuration / attackSpeedStat) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}

namespace HG.GeneralSerializer {
  public struct SerializedValue {
    public string stringValue;
    public UnityEngine.Object objectValue;
  }

  public struct SerializedField {
    public string fieldName;
    public SerializedValue fieldValue;
  }

  public struct SerializedFieldCollection {
    public SerializedField[] serializedFields;
  }
}
