// Stand-in for the game's projectiles: fired through ProjectileManager as live copies that fly in a
// straight line and end after their lifetime; an impact explosion ends in a blast, raises
// OnProjectileExplosion and fires its children. Plain: no collisions, no steering.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2.Projectile {
  public class ProjectileController : MonoBehaviour {
    public GameObject ghostPrefab;
    public GameObject owner;
    public TeamFilter teamFilter => GetComponent<TeamFilter>();
  }

  public class ProjectileDamage : MonoBehaviour {
    public float damage, force;
    public bool crit;
    public DamageTypeCombo damageType;
    public DamageColorIndex damageColorIndex;
  }

  public class ProjectileSimple : MonoBehaviour {
    public float desiredForwardSpeed, lifetime = 5f;
    float age;

    void FixedUpdate() {
      transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
      age += Time.fixedDeltaTime;
      if (age >= lifetime) Destroy(gameObject);
    }
  }

  public class ProjectileSteerTowardTarget : MonoBehaviour {
    public float rotationSpeed = 90f;
  }

  public class ProjectileExplosion : MonoBehaviour {
    public float blastRadius, blastDamageCoefficient = 1f, blastProcCoefficient = 1f;
    public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
    public AttackerFiltering blastAttackerFiltering;
    public bool fireChildren;
    public GameObject childrenProjectilePrefab;
    public int childrenCount;
    public float childrenDamageCoefficient;
    public Vector3 minAngleOffset, maxAngleOffset;

    public event Action<BlastAttack, BlastAttack.Result> OnProjectileExplosion;

    public void Detonate() {
      var controller = GetComponent<ProjectileController>();
      var projectileDamage = GetComponent<ProjectileDamage>();
      var attack = new BlastAttack {
        attacker = controller.owner, inflictor = gameObject, position = transform.position,
        teamIndex = controller.teamFilter ? controller.teamFilter.teamIndex : TeamComponent.GetObjectTeam(controller.owner),
        radius = blastRadius, baseDamage = projectileDamage.damage * blastDamageCoefficient, baseForce = projectileDamage.force,
        crit = projectileDamage.crit, damageType = projectileDamage.damageType, damageColorIndex = projectileDamage.damageColorIndex,
        falloffModel = falloffModel, procCoefficient = blastProcCoefficient, attackerFiltering = blastAttackerFiltering
      };
      BlastAttack.Result result = attack.Fire();
      OnProjectileExplosion?.Invoke(attack, result);
      // Every child fires with the projectile's own rotation, and minAngleOffset and
      // maxAngleOffset are never read. The game turns each child by a random offset between them.
      for (int i = 0; fireChildren && childrenProjectilePrefab && i < childrenCount; i++) {
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
          projectilePrefab = childrenProjectilePrefab, position = transform.position, rotation = transform.rotation,
          owner = controller.owner, damage = projectileDamage.damage * childrenDamageCoefficient, crit = projectileDamage.crit
        });
      }
    }
  }

  public class ProjectileImpactExplosion : ProjectileExplosion {
    public float lifetime;
    float age;

    void FixedUpdate() {
      age += Time.fixedDeltaTime;
      if (age < lifetime) return;
      Detonate();
      Destroy(gameObject);
    }
  }

  public class ProjectileFuse : MonoBehaviour {
    public float fuse = 1f;

    /// <summary>
    /// When the fuse runs out, this stub detonates any ProjectileExplosion and destroys the
    /// projectile. The game's ProjectileFuse instead disables itself and raises its onFuse event.
    /// </summary>
    void FixedUpdate() {
      fuse -= Time.fixedDeltaTime;
      if (fuse > 0f) return;
      GetComponent<ProjectileExplosion>()?.Detonate();
      Destroy(gameObject);
    }
  }

  public struct FireProjectileInfo {
    public GameObject projectilePrefab, owner;
    public Vector3 position;
    public Quaternion rotation;
    public float damage, force;
    public bool crit;
  }

  public class ProjectileManager {
    public static readonly ProjectileManager instance = new ProjectileManager();

    public void FireProjectile(FireProjectileInfo info) {
      GameObject projectile = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
      projectile.GetComponent<ProjectileController>().owner = info.owner;
      TeamFilter filter = projectile.GetComponent<TeamFilter>();
      if (filter) filter.teamIndex = TeamComponent.GetObjectTeam(info.owner);
      var projectileDamage = projectile.GetComponent<ProjectileDamage>();
      projectileDamage.damage = info.damage;
      projectileDamage.force = info.force;
      projectileDamage.crit = info.crit;
      UnityEngine.Debug.Log($"projectile {info.projectilePrefab.name} of {info.damage:0.##}{(info.crit ? " crit" : "")} from {(info.owner ? info.owner.name : "nobody")} toward {info.rotation * Vector3.forward}");
    }
  }
}
