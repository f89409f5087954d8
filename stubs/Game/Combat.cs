// Stand-in for the game's damage: damage types, reports, the global events, blast and bullet attacks
// (every body of another team in reach, hurt boxes on), Collapse as the one modelled DoT, buffs, and the
// utilities src/ calls. Sounds and effects are logged, not played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2 {
  [Flags]
  public enum DamageType : uint { Generic = 0, AOE = 1 << 3, VoidDeath = 1 << 11, Nullify = 32768 }
  public enum DamageTypeExtended : ulong { Generic = 0 }
  [Flags]
  public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
  public enum DamageColorIndex { Default, Void }
  public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf }
  public struct ProcChainMask { }

  public struct DamageTypeCombo {
    public DamageType damageType;
    public DamageTypeExtended damageTypeExtended;
    public DamageSource damageSource;

    public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource) {
      this.damageType = damageType;
      this.damageTypeExtended = damageTypeExtended;
      this.damageSource = damageSource;
    }

    public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    public override string ToString() => $"{damageType}, {damageSource}";
  }

  public class DamageInfo {
    public float damage, procCoefficient = 1f;
    public bool crit, rejected;
    public GameObject attacker, inflictor;
    public Vector3 position, force;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public DotController.DotIndex dotIndex = DotController.DotIndex.None;
  }

  public class DamageReport {
    public readonly DamageInfo damageInfo;
    public readonly GameObject attacker;
    public readonly CharacterBody attackerBody, victimBody;
    public readonly CharacterMaster attackerMaster, victimMaster;
    public readonly HealthComponent victim;
    public readonly TeamIndex victimTeamIndex;
    public readonly DotController.DotIndex dotType;
    public readonly float damageDealt;

    public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt) {
      this.damageInfo = damageInfo;
      this.victim = victim;
      this.damageDealt = damageDealt;
      attacker = damageInfo.attacker;
      attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
      attackerMaster = attackerBody ? attackerBody.master : null;
      victimBody = victim.body;
      victimMaster = victimBody.master;
      victimTeamIndex = victimBody.teamIndex;
      dotType = damageInfo.dotIndex;
    }
  }

  public static class GlobalEventManager {
    public static Action<DamageReport> onServerDamageDealt;
    public static Action<DamageReport> onCharacterDeathGlobal;
  }

  public class BlastAttack {
    public enum FalloffModel { None, Linear, SweetSpot }

    public GameObject attacker, inflictor;
    public TeamIndex teamIndex;
    public Vector3 position;
    public float radius, baseDamage, baseForce, procCoefficient = 1f;
    public bool crit;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
    public FalloffModel falloffModel;
    public AttackerFiltering attackerFiltering;

    public struct HitPoint {
      public HurtBox hurtBox;
      public Vector3 hitPosition;
    }

    public struct Result {
      public int hitCount;
      public HitPoint[] hitPoints;
    }

    public Result Fire() {
      // Every body whose core is within the radius takes the full baseDamage, and falloffModel,
      // baseForce and attackerFiltering are ignored, unlike the game, where Linear and SweetSpot
      // falloff lower damage away from the centre and force pushes the victims.
      CharacterBody[] hit = CharacterBody.Targets(teamIndex, attacker).Where(b => Vector3.Distance(b.corePosition, position) <= radius).ToArray();
      UnityEngine.Debug.Log($"blast of {baseDamage:0.##} radius {radius:0.#} at {position} by {(attacker ? attacker.name : "nobody")}: {hit.Length} hit");
      var points = hit.Select(b => new HitPoint { hurtBox = b.mainHurtBox, hitPosition = b.corePosition }).ToArray();
      foreach (CharacterBody body in hit) {
        body.healthComponent.TakeDamage(new DamageInfo {
          damage = baseDamage, crit = crit, attacker = attacker, inflictor = inflictor, position = body.corePosition,
          procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex
        });
      }
      return new Result { hitCount = hit.Length, hitPoints = points };
    }
  }

  public class BulletAttack {
    public enum FalloffModel { None, DefaultBullet }

    public GameObject owner, weapon, hitEffectPrefab;
    public Vector3 origin, aimVector;
    public float minSpread, maxSpread, damage, force, radius, procCoefficient = 1f, maxDistance = 200f;
    public string muzzleName;
    public bool isCrit, smartCollision;
    public FalloffModel falloffModel;
    public LayerMask stopperMask;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;

    // Hits every reachable body whose core lies within the radius of the shot's line.
    public void Fire() {
      // Spread, falloff, force, stopperMask and smartCollision are ignored, so walls never block
      // and every body along the line takes full damage, whereas the game spreads the aim between
      // minSpread and maxSpread and lowers damage with distance under DefaultBullet falloff.
      Vector3 direction = aimVector.normalized;
      CharacterBody[] hit = CharacterBody.Targets(TeamComponent.GetObjectTeam(owner), owner).Where(b => {
        float along = Mathf.Clamp(Vector3.Dot(b.corePosition - origin, direction), 0f, maxDistance);
        return Vector3.Distance(origin + direction * along, b.corePosition) <= radius;
      }).ToArray();
      UnityEngine.Debug.Log($"bullet of {damage:0.##} from {(owner ? owner.name : "nobody")}: {hit.Length} hit");
      foreach (CharacterBody body in hit) {
        body.healthComponent.TakeDamage(new DamageInfo {
          damage = damage, crit = isCrit, attacker = owner, inflictor = weapon, position = body.corePosition,
          procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex
        });
      }
    }
  }

  public struct InflictDotInfo {
    public GameObject victimObject, attackerObject;
    public DotController.DotIndex dotIndex;
    public float duration, damageMultiplier;
  }

  // Only Collapse (Fracture) is modelled: the victim carries the buff and, when its duration ends, takes
  // 400% of the attacker's base damage as a tick of that DoT.
  public class DotController : MonoBehaviour {
    public enum DotIndex { None = -1, Bleed, Burn, Fracture }

    readonly List<(GameObject attacker, float timer, float multiplier)> collapses = new List<(GameObject, float, float)>();

    public static void InflictDot(ref InflictDotInfo info) {
      // Any other DoT is dropped here, unlike the game, where Bleed and Burn deal their damage in
      // ticks.
      if (info.dotIndex != DotIndex.Fracture || !info.victimObject) return;
      CharacterBody victim = info.victimObject.GetComponent<CharacterBody>();
      if (!victim) return;
      DotController dots = victim.GetComponent<DotController>();
      if (!dots) dots = victim.gameObject.AddComponent<DotController>();
      dots.collapses.Add((info.attackerObject, info.duration, info.damageMultiplier));
      victim.AddTimedBuff(DLC1Content.Buffs.Fracture, info.duration);
    }

    internal void Clear() => collapses.Clear();

    void FixedUpdate() {
      for (int i = 0; i < collapses.Count; i++) {
        var (attacker, timer, multiplier) = collapses[i];
        collapses[i] = (attacker, timer - Time.fixedDeltaTime, multiplier);
        if (timer - Time.fixedDeltaTime > 0f) continue;
        collapses.RemoveAt(i--);
        CharacterBody attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        GetComponent<HealthComponent>().TakeDamage(new DamageInfo {
          damage = 4f * (attackerBody ? attackerBody.damage : 0f) * multiplier, attacker = attacker,
          procCoefficient = 0f, dotIndex = DotIndex.Fracture, position = transform.position
        });
        if (!this) return;
      }
    }
  }

  public class BuffDef : ScriptableObject {
    public bool isDebuff;

    internal static BuffDef Make(string name, bool isDebuff = false) {
      BuffDef buff = CreateInstance<BuffDef>();
      buff.name = name;
      buff.isDebuff = isDebuff;
      return buff;
    }
  }

  public static class RoR2Content {
    public static class Buffs {
      public static readonly BuffDef Immune = BuffDef.Make("bdImmune");
      public static readonly BuffDef Cloak = BuffDef.Make("bdCloak");
      public static readonly BuffDef CloakSpeed = BuffDef.Make("bdCloakSpeed");
    }
  }

  public static class DLC1Content {
    public static class Buffs {
      public static readonly BuffDef Fracture = BuffDef.Make("bdFracture", true);
    }
  }

  public struct LayerIndex {
    public static readonly LayerIndex world = new LayerIndex { mask = 1 << Physics.WorldLayer };
    public static readonly LayerIndex entityPrecise = new LayerIndex { mask = 1 << 13 };
    public LayerMask mask;
  }

  public class EffectData {
    public Vector3 origin;
    public Quaternion rotation = Quaternion.identity;
    public float scale = 1f;
  }

  public static class EffectManager {
    public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
      UnityEngine.Debug.Log($"effect {(effectPrefab ? effectPrefab.name : "none")} at {effectData.origin} scale {effectData.scale:0.##}");

    public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) =>
      UnityEngine.Debug.Log($"muzzle flash {(effectPrefab ? effectPrefab.name : "none")} at {muzzleName} of {obj.name}");
  }

  public static class Util {
    /// <summary>
    /// effectOriginMaster is ignored, so luck never changes the roll, whereas the game rolls again
    /// for a master with luck and keeps the best or, for negative luck, the worst result.
    /// </summary>
    public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
      percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;

    public static uint PlaySound(string soundString, GameObject gameObject) {
      UnityEngine.Debug.Log($"sound {soundString} on {gameObject.name}");
      // Always returns 0 here, where the game returns the id of the sound it started.
      return 0;
    }

    public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
      forward.magnitude > 1e-5f ? Quaternion.LookRotation(forward) : Quaternion.identity;

    public static Vector3 GetCorePosition(GameObject gameObject) {
      CharacterBody body = gameObject.GetComponent<CharacterBody>();
      return body ? body.corePosition : gameObject.transform.position;
    }

    // Only the floor can be hit, so the caster's own body never stops the ray.
    public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
      Physics.Raycast(ray, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles) {
      // removeCooldownBuffs, removeStun and removeNearbyProjectiles have no effect here, unlike
      // the game, which also ends stun and destroys enemy projectiles close to the body.
      characterBody.RemoveBuffs(buff => buff.isDebuff ? removeDebuffs : removeBuffs);
      DotController dots = characterBody.GetComponent<DotController>();
      if (removeDots && dots) dots.Clear();
      UnityEngine.Debug.Log($"cleanse {characterBody.name}");
    }
  }
}
