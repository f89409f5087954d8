// Stand-in for the game's characters: bodies with stats and buffs, health and death, teams, the motor
// (gravity and the floor y = 0, no other physics), the input bank and the model parts that src/ edits.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2 {
  public enum BodyIndex { None = -1 }
  public enum TeamIndex { None = -1, Neutral, Player, Monster, Void }
  public enum HullClassification { Human, Golem, BeetleQueen }

  public class CharacterBody : MonoBehaviour {
    [Flags]
    public enum BodyFlags { None = 0, ImmuneToExecutes = 1, Void = 2, Mechanical = 4 }

    internal static readonly List<CharacterBody> instances = new List<CharacterBody>();
    readonly List<BuffDef> buffs = new List<BuffDef>();
    readonly List<(BuffDef buff, float timer)> timedBuffs = new List<(BuffDef, float)>();

    public string baseNameToken, subtitleNameToken;
    public BodyFlags bodyFlags;
    public Texture portraitIcon;
    public Color bodyColor;
    public GameObject preferredPodPrefab;
    public HullClassification hullClassification;
    public bool isChampion, isBoss, autoCalculateLevelStats = true;
    public float baseMaxHealth = 100f, levelMaxHealth, baseRegen, levelRegen, baseArmor, levelArmor;
    public float baseDamage = 12f, levelDamage, baseAttackSpeed = 1f, baseCrit = 1f, baseMoveSpeed = 7f, levelMoveSpeed;
    public float baseAcceleration = 80f, baseJumpPower = 15f, sprintingSpeedMultiplier = 1.45f;
    public int baseJumpCount = 1;
    public int level = 1;
    public BodyIndex bodyIndex = BodyIndex.None;
    public HurtBox mainHurtBox;

    public CharacterMaster master { get; internal set; }
    public Inventory inventory => master ? master.inventory : null;
    public HealthComponent healthComponent => GetComponent<HealthComponent>();
    public InputBankTest inputBank => GetComponent<InputBankTest>();
    public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
    public SkillLocator skillLocator => GetComponent<SkillLocator>();
    public TeamIndex teamIndex => TeamComponent.GetObjectTeam(gameObject);
    /// <summary>
    /// Only the base and per-level terms count here, unlike the game, whose stats also take in
    /// items and buffs.
    /// </summary>
    public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1);
    public float damage => baseDamage + levelDamage * (level - 1);
    /// <summary>
    /// Level, items and buffs are ignored for attack speed and crit here, though the game folds
    /// items and buffs into both.
    /// </summary>
    public float attackSpeed => baseAttackSpeed;
    public float crit => baseCrit;
    public float moveSpeed => baseMoveSpeed + levelMoveSpeed * (level - 1);
    public Vector3 footPosition => transform.position;
    public Vector3 corePosition => transform.position + Vector3.up;

    // Bodies of other teams that an attack can reach: alive, not the attacker, hurt boxes on.
    internal static CharacterBody[] Targets(TeamIndex attackerTeam, GameObject attacker) =>
      instances.Where(b => b && b.gameObject != attacker && b.teamIndex != attackerTeam && b.healthComponent.alive
        && (!b.mainHurtBox || !b.mainHurtBox.hurtBoxGroup || b.mainHurtBox.hurtBoxGroup.hurtBoxesDeactivatorCounter <= 0)).ToArray();

    void Awake() => instances.Add(this);
    void OnDestroy() => instances.Remove(this);

    public void AddBuff(BuffDef buff) {
      buffs.Add(buff);
      UnityEngine.Debug.Log($"buff {buff.name} on {name}");
    }

    public void RemoveBuff(BuffDef buff) => buffs.Remove(buff);

    /// <summary>
    /// Each call here adds one more stack with its own timer, whereas the game refreshes the timer
    /// of a non-stacking buff that is already present.
    /// </summary>
    public void AddTimedBuff(BuffDef buff, float duration) {
      AddBuff(buff);
      timedBuffs.Add((buff, duration));
    }

    public bool HasBuff(BuffDef buff) => buffs.Contains(buff);
    public int GetBuffCount(BuffDef buff) => buffs.Count(b => b == buff);

    internal void RemoveBuffs(Func<BuffDef, bool> which) {
      buffs.RemoveAll(b => which(b));
      timedBuffs.RemoveAll(t => which(t.buff));
    }

    void FixedUpdate() {
      for (int i = timedBuffs.Count - 1; i >= 0; i--) {
        var (buff, timer) = timedBuffs[i];
        timedBuffs[i] = (buff, timer - Time.fixedDeltaTime);
        if (timer - Time.fixedDeltaTime <= 0f) {
          timedBuffs.RemoveAt(i);
          RemoveBuff(buff);
        }
      }
    }

    public bool RollCrit() => Util.CheckRoll(crit, master);
    /// <summary>
    /// Does nothing in this stub, unlike the game, where it widens the crosshair spread.
    /// </summary>
    public void AddSpreadBloom(float value) { }
    /// <summary>
    /// Does nothing here, whereas the game keeps the body turned toward its aim for the duration.
    /// </summary>
    public void SetAimTimer(float duration) { }
  }

  public class HealthComponent : MonoBehaviour {
    public float health;

    public CharacterBody body => GetComponent<CharacterBody>();
    public float fullHealth => body ? body.maxHealth : 1f;
    public bool alive => health > 0f;
    public float combinedHealthFraction => health / fullHealth;

    void Awake() => health = fullHealth;

    public void TakeDamage(DamageInfo info) {
      if (!alive) return;
      if (body.HasBuff(RoR2Content.Buffs.Immune)) {
        info.rejected = true;
        UnityEngine.Debug.Log($"damage to {name} rejected: immune");
        return;
      }
      // Only the crit doubling applies here, whereas the game also reduces damage by armor and
      // takes it from barrier and shield before health.
      float amount = info.crit ? info.damage * 2f : info.damage;
      health -= amount;
      UnityEngine.Debug.Log($"damage {amount:0.##} to {name} from {(info.attacker ? info.attacker.name : "nobody")} [{info.damageType}]{(info.crit ? " crit" : "")}, health {Mathf.Max(health, 0f):0.#}/{fullHealth:0.#}");
      var report = new DamageReport(info, this, amount);
      GlobalEventManager.onServerDamageDealt?.Invoke(report);
      if (!alive) Die(report);
    }

    public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic) {
      if (!alive) return;
      float amount = health;
      health = 0f;
      UnityEngine.Debug.Log($"{name} killed outright [{damageType}]");
      Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = amount, damageType = damageType }, this, amount));
    }

    void Die(DamageReport report) {
      UnityEngine.Debug.Log($"death: {name}");
      GlobalEventManager.onCharacterDeathGlobal?.Invoke(report);
      CharacterMaster master = body.master;
      if (master) master.OnBodyDeath(body);
      else Destroy(gameObject);
    }

    public float Heal(float amount, ProcChainMask procChainMask) {
      float healed = Mathf.Min(amount, fullHealth - health);
      health += healed;
      UnityEngine.Debug.Log($"heal {healed:0.##} on {name}");
      return healed;
    }

    public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
  }

  public class TeamComponent : MonoBehaviour {
    public TeamIndex teamIndex = TeamIndex.None;

    public static TeamIndex GetObjectTeam(GameObject gameObject) {
      TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
      return team ? team.teamIndex : TeamIndex.None;
    }
  }

  public class TeamFilter : MonoBehaviour {
    public TeamIndex teamIndex = TeamIndex.None;
  }

  public class CharacterMotor : MonoBehaviour {
    public const float Gravity = 30f;
    public Vector3 velocity;
    public float mass = 100f;

    public bool isGrounded => transform.position.y <= 0f && velocity.y <= 0f;

    /// <summary>
    /// Both flags are ignored, so the whole force always becomes a velocity change of force / mass
    /// (1000 along x on mass 100 adds 10), whereas the game's disableAirControlUntilCollision
    /// removes air control until the body hits something.
    /// </summary>
    public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => velocity += force / mass;

    void FixedUpdate() {
      if (!isGrounded) velocity.y -= Gravity * Time.fixedDeltaTime;
      Vector3 next = transform.position + velocity * Time.fixedDeltaTime;
      if (next.y <= 0f) {
        // On the floor a body keeps no momentum of its own.
        next.y = 0f;
        velocity = Vector3.zero;
      }
      transform.position = next;
    }
  }

  public class InputBankTest : MonoBehaviour {
    public Vector3 aimDirection = Vector3.forward;
    public ButtonState jump;

    public Vector3 aimOrigin => GetComponent<CharacterBody>().corePosition;

    public struct ButtonState {
      public bool down;
    }
  }

  public class ModelLocator : MonoBehaviour {
    public Transform modelTransform;
  }

  public class CharacterModel : MonoBehaviour {
    public CharacterBody body;
    public RendererInfo[] baseRendererInfos = new RendererInfo[0];

    public struct RendererInfo {
      public Renderer renderer;
      public Material defaultMaterial;
      public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
      public bool ignoreOverlays;
    }
  }

  // An overlay material shown on a model while the component lives.
  public class TemporaryOverlay : MonoBehaviour {
    public Material originalMaterial;

    public void AddToCharacterModel(CharacterModel characterModel) =>
      UnityEngine.Debug.Log($"overlay {(originalMaterial ? originalMaterial.name : "none")} on {characterModel.name}");
  }

  public class ModelSkinController : MonoBehaviour {
    public SkinDef[] skins = new SkinDef[0];
  }

  public class ChildLocator : MonoBehaviour {
    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;

    public struct NameTransformPair {
      public string name;
      public Transform transform;
    }
  }

  public class HurtBoxGroup : MonoBehaviour {
    public HurtBox[] hurtBoxes = new HurtBox[0];
    // While above zero, the model's hurt boxes are off: nothing hits or targets the body.
    public int hurtBoxesDeactivatorCounter;
  }

  public class HurtBox : MonoBehaviour {
    public HealthComponent healthComponent;
    public HurtBoxGroup hurtBoxGroup;
  }

  public class CharacterDirection : MonoBehaviour { public float turnSpeed; }
  public class Interactor : MonoBehaviour { public float maxInteractionDistance; }
  public class InteractionDriver : MonoBehaviour { }
  public class EquipmentSlot : MonoBehaviour { }
  public class SetStateOnHurt : MonoBehaviour { public bool canBeHitStunned = true; }
  public class CharacterCameraParams : ScriptableObject { }
  public class CameraTargetParams : MonoBehaviour { public CharacterCameraParams cameraParams; }
  public class DeathRewards : MonoBehaviour { }
  public class AimAnimator : MonoBehaviour { }
  public class FootstepHandler : MonoBehaviour { }
  public class AimAssistTarget : MonoBehaviour { }
  public class ScaleParticleSystemDuration : MonoBehaviour { public float newDuration = 1f; }
  public class ObjectScaleCurve : MonoBehaviour { public float timeMax = 1f; }
  public class RadialForce : MonoBehaviour { public float radius, forceMagnitude; }
}

namespace KinematicCharacterController {
  public class KinematicCharacterMotor : UnityEngine.MonoBehaviour {
    public float CapsuleRadius, CapsuleHeight, CapsuleYOffset;

    // Keeps the body's capsule collider in step with the motor.
    public void SetCapsuleDimensions(float radius, float height, float yOffset) {
      CapsuleRadius = radius;
      CapsuleHeight = height;
      CapsuleYOffset = yOffset;
      var capsule = GetComponent<UnityEngine.CapsuleCollider>();
      if (capsule) {
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new UnityEngine.Vector3(0f, yOffset, 0f);
      }
    }
  }
}
