/*
 * Builds five projectile prefabs by cloning vanilla ones, retuning their parts and registering
 * each one. Create runs them in a set order: BarrageBolt is cloned from VoidBolt, and HorizonOrb
 * spawns Singularity as its child, so both of those sources must already exist. Singularity and
 * NullDomain each get a controller that deals periodic damage on the server through BlastAttacks
 * scaled from the projectile's own damage. The coefficient constants here are read by those
 * controllers.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian;

// Projectiles for the new skills, built as clones of vanilla ones.
internal static class LemurianProjectiles
{
    /// <summary>
    /// Filled in by Create; null until it has run.
    /// </summary>
    public static GameObject VoidBolt;
    public static GameObject BarrageBolt;
    public static GameObject HorizonOrb;
    public static GameObject Singularity;
    public static GameObject NullDomain;

    /// <summary>
    /// The orb passes 3/9 ≈ 0.333 of its damage to its child singularity, so an orb with 100 damage
    /// makes a singularity with about 33.3, whose pulses then deal about 16.7 each and whose
    /// implosion deals about 333.
    /// </summary>
    public const float HorizonOrbDamage = 3f;
    public const float SingularityPulseDamage = 0.5f;
    public const float SingularityImplodeDamage = 10f;
    public const float SingularityRadius = 14f;
    public const float SingularityDuration = 3f;
    public const float NullDomainPulseDamage = 0.4f;
    public const float NullDomainExplosionDamage = 10f;
    /// <summary>
    /// Fraction of combined health at or below which NullDomain's final blast kills a non-boss
    /// target outright.
    /// </summary>
    public const float NullDomainExecuteThreshold = 0.3f;

    public static void Create()
    {
        CreateVoidBolt();
        CreateBarrageBolt();
        CreateSingularity();
        CreateHorizonOrb();
        CreateNullDomain();
    }

    /// <summary>
    /// Generic damage type tagged only with the skill slot it came from.
    /// </summary>
    public static DamageTypeCombo FromSkill(DamageSource source)
    {
        return new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source);
    }

    private static void CreateVoidBolt()
    {
        VoidBolt = PrefabAPI.InstantiateClone(
            Asset.Load<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallProjectile.prefab"),
            "VoidLemurianBoltProjectile");
        var simple = VoidBolt.GetComponent<ProjectileSimple>();
        simple.desiredForwardSpeed = 120f;
        // At 120 units per second for 2 seconds, the bolt reaches about 240 units before it
        // expires.
        simple.lifetime = 2f;
        VoidBolt.GetComponent<ProjectileDamage>().damageType = FromSkill(DamageSource.Primary);
        var controller = VoidBolt.GetComponent<ProjectileController>();
        // The ghost is cloned unnetworked and scaled by 1.6, so only this bolt's visual grows and
        // the vanilla ghost is left untouched.
        var ghost = PrefabAPI.InstantiateClone(controller.ghostPrefab, "VoidLemurianBoltGhost", false);
        ghost.transform.localScale *= 1.6f;
        controller.ghostPrefab = ghost;
        ContentAddition.AddProjectile(VoidBolt);
    }

    private static void CreateBarrageBolt()
    {
        // Same bolt but flying straight instead of steering toward a target.
        BarrageBolt = PrefabAPI.InstantiateClone(VoidBolt, "VoidLemurianBarrageProjectile");
        // DestroyImmediate takes the component off before the prefab is registered on the next
        // lines.
        Object.DestroyImmediate(BarrageBolt.GetComponent<ProjectileSteerTowardTarget>());
        BarrageBolt.GetComponent<ProjectileSimple>().desiredForwardSpeed = 140f;
        ContentAddition.AddProjectile(BarrageBolt);
    }

    private static void CreateNullDomain()
    {
        // Death-bomb clone: pulses while alive, then a final detonation that never hits
        // its owner.
        NullDomain = PrefabAPI.InstantiateClone(
            Asset.Load<GameObject>("RoR2/Base/Nullifier/NullifierDeathBombProjectile.prefab"),
            "VoidLemurianNullDomain");
        NullDomain.GetComponent<ProjectileDamage>().damageType = FromSkill(DamageSource.Special);
        // Only the final detonation uses these settings: ten times the projectile's damage at full
        // strength across the radius, with no child projectiles.
        var explosion = NullDomain.GetComponent<ProjectileImpactExplosion>();
        explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
        explosion.blastDamageCoefficient = NullDomainExplosionDamage;
        explosion.blastProcCoefficient = 1f;
        explosion.falloffModel = BlastAttack.FalloffModel.None;
        explosion.fireChildren = false;
        // The controller adds the pulses and the execute that the vanilla bomb lacks.
        NullDomain.AddComponent<NullDomainController>();
        ContentAddition.AddProjectile(NullDomain);
    }

    private static void CreateSingularity()
    {
        Singularity = PrefabAPI.InstantiateClone(
            Asset.Load<GameObject>("RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab"),
            "VoidLemurianSingularity");
        // A pulling vortex that ends in an implosion.
        Object.DestroyImmediate(Singularity.GetComponent<ProjectileExplosion>());
        // With the vanilla explosion and fuse gone, the controller alone decides when and how the
        // singularity ends.
        Object.DestroyImmediate(Singularity.GetComponent<ProjectileFuse>());
        // Lifetime is one second longer than the controller's duration, so the projectile is not
        // removed before it implodes at three seconds.
        Singularity.GetComponent<ProjectileSimple>().lifetime = SingularityDuration + 1f;
        Singularity.GetComponent<ProjectileDamage>().damageType = FromSkill(DamageSource.Special);
        var radial = Singularity.GetComponent<RadialForce>();
        radial.radius = SingularityRadius;
        // A negative magnitude draws bodies toward the center instead of pushing them out.
        radial.forceMagnitude = -1800f;
        foreach (var curve in Singularity.GetComponentsInChildren<ObjectScaleCurve>(true))
        {
            // Only curves longer than one second are retimed, so the main growth matches the
            // three-second duration while short flourishes keep their timing.
            if (curve.timeMax > 1f)
            {
                curve.timeMax = SingularityDuration;
            }
        }
        Singularity.AddComponent<SingularityController>();
        ContentAddition.AddProjectile(Singularity);
    }

    private static void CreateHorizonOrb()
    {
        HorizonOrb = PrefabAPI.InstantiateClone(
            Asset.Load<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectile.prefab"),
            "VoidLemurianHorizonOrb");
        HorizonOrb.GetComponent<ProjectileSimple>().desiredForwardSpeed = 65f;
        HorizonOrb.GetComponent<ProjectileDamage>().damageType = FromSkill(DamageSource.Special);
        var impact = HorizonOrb.GetComponent<ProjectileImpactExplosion>();
        // With no hit, the orb detonates after 1.4 seconds, about 91 units out at 65 units per
        // second.
        impact.lifetime = 1.4f;
        impact.blastRadius = 7f;
        impact.fireChildren = true;
        impact.childrenProjectilePrefab = Singularity;
        impact.childrenCount = 1;
        impact.childrenDamageCoefficient = HorizonOrbDamage / 9f;
        // Zero angle offsets spawn the single child singularity aligned with the orb instead of at
        // a random spread.
        impact.minAngleOffset = Vector3.zero;
        impact.maxAngleOffset = Vector3.zero;
        ContentAddition.AddProjectile(HorizonOrb);
    }
}

// Pulses damage on the server for its duration, then implodes and inflicts collapse.
public class SingularityController : MonoBehaviour
{
    private ProjectileController projectileController;
    private ProjectileDamage projectileDamage;
    /// <summary>
    /// Seconds this instance has been alive on the server; it drives both the pulse cutoff and the
    /// implosion.
    /// </summary>
    private float age;
    private float pulseTimer;
    /// <summary>
    /// Stops the implosion from firing again in the frames before Destroy takes effect.
    /// </summary>
    private bool imploded;
    private const float PulseInterval = 1f / 3f;

    private void Awake()
    {
        projectileController = GetComponent<ProjectileController>();
        projectileDamage = GetComponent<ProjectileDamage>();
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active || imploded)
        {
            return;
        }
        // pulseTimer starts at zero, so the first pulse fires on the first server step; with
        // 0.02-second steps, pulses land near 0.02, 0.35, … 2.69, and the one due near 3.02 falls
        // past the 2.83 cutoff.
        age += Time.fixedDeltaTime;
        pulseTimer -= Time.fixedDeltaTime;
        // The implosion takes the place of a pulse due at the very end, so the duration holds nine.
        if (pulseTimer <= 0f && age < LemurianProjectiles.SingularityDuration - PulseInterval / 2f)
        {
            pulseTimer += PulseInterval;
            Blast(LemurianProjectiles.SingularityPulseDamage, 0.3f, BlastAttack.FalloffModel.None);
        }
        if (age >= LemurianProjectiles.SingularityDuration)
        {
            imploded = true;
            Implode();
            Destroy(gameObject);
        }
    }

    private void Implode()
    {
        // The effect is scaled to the blast radius, so the visual matches the area hit.
        EffectManager.SpawnEffect(VoidAssets.ImplodeEffect, new EffectData
        {
            origin = transform.position,
            scale = LemurianProjectiles.SingularityRadius
        }, true);
        var result = Blast(LemurianProjectiles.SingularityImplodeDamage, 1f, BlastAttack.FalloffModel.None);
        var owner = projectileController.owner;
        // Collapse needs an attacker object; without an owner the implosion still damages but
        // inflicts no Fracture.
        if (!owner)
        {
            return;
        }
        foreach (var hit in result.hitPoints)
        {
            // Only targets still alive after the implosion's damage get Fracture.
            if (hit.hurtBox && hit.hurtBox.healthComponent && hit.hurtBox.healthComponent.alive)
            {
                LemurianPassive.InflictCollapse(hit.hurtBox.healthComponent.gameObject, owner);
            }
        }
    }

    /// <summary>
    /// Damage is the projectile's damage times the coefficient, over the full radius; the team
    /// falls back to the owner's team when there is no team filter.
    /// </summary>
    private BlastAttack.Result Blast(float coefficient, float procCoefficient, BlastAttack.FalloffModel falloff)
    {
        var owner = projectileController.owner;
        return new BlastAttack
        {
            attacker = owner,
            inflictor = gameObject,
            teamIndex = projectileController.teamFilter ? projectileController.teamFilter.teamIndex : TeamComponent.GetObjectTeam(owner),
            position = transform.position,
            radius = LemurianProjectiles.SingularityRadius,
            baseDamage = projectileDamage.damage * coefficient,
            baseForce = 0f,
            crit = projectileDamage.crit,
            damageType = LemurianProjectiles.FromSkill(DamageSource.Special),
            damageColorIndex = DamageColorIndex.Void,
            falloffModel = falloff,
            procCoefficient = procCoefficient,
            attackerFiltering = AttackerFiltering.NeverHitSelf
        }.Fire();
    }
}

// A stream of small pulses, then a final detonation; non-boss targets at or below the
// execute threshold die on the spot.
public class NullDomainController : MonoBehaviour
{
    private ProjectileController projectileController;
    private ProjectileDamage projectileDamage;
    private ProjectileImpactExplosion explosion;
    /// <summary>
    /// Starts at a full interval, so the first pulse comes a third of a second after spawn rather
    /// than at once.
    /// </summary>
    private float pulseTimer = PulseInterval;
    private const float PulseInterval = 1f / 3f;

    private void Awake()
    {
        projectileController = GetComponent<ProjectileController>();
        projectileDamage = GetComponent<ProjectileDamage>();
        explosion = GetComponent<ProjectileImpactExplosion>();
        // Hooking the explosion event lets the execute check run on the final blast's hit list;
        // OnDestroy removes the handler again.
        explosion.OnProjectileExplosion += OnExplosion;
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        pulseTimer -= Time.fixedDeltaTime;
        if (pulseTimer > 0f)
        {
            return;
        }
        // Adding the interval instead of resetting it keeps the third-of-a-second rhythm even when
        // a step overshoots.
        pulseTimer += PulseInterval;

        var owner = projectileController.owner;
        new BlastAttack
        {
            attacker = owner,
            inflictor = gameObject,
            teamIndex = projectileController.teamFilter ? projectileController.teamFilter.teamIndex : TeamComponent.GetObjectTeam(owner),
            position = transform.position,
            radius = explosion.blastRadius,
            baseDamage = projectileDamage.damage * LemurianProjectiles.NullDomainPulseDamage,
            baseForce = 0f,
            crit = projectileDamage.crit,
            damageType = LemurianProjectiles.FromSkill(DamageSource.Special),
            damageColorIndex = DamageColorIndex.Void,
            falloffModel = BlastAttack.FalloffModel.None,
            procCoefficient = 0.25f,
            attackerFiltering = AttackerFiltering.NeverHitSelf
        }.Fire();
    }

    private void OnExplosion(BlastAttack attack, BlastAttack.Result result)
    {
        var owner = projectileController.owner;
        foreach (var hit in result.hitPoints)
        {
            var victim = hit.hurtBox ? hit.hurtBox.healthComponent : null;
            // Bosses and champions only take the blast damage; others at or below the
            // threshold are executed.
            if (victim && victim.alive && victim.body && !victim.body.isBoss && !victim.body.isChampion
                && victim.combinedHealthFraction <= LemurianProjectiles.NullDomainExecuteThreshold)
            {
                // With a threshold of 0.3, a hit target at 25% combined health dies, while one at
                // 35% lives on.
                victim.Suicide(owner, gameObject, DamageType.VoidDeath);
            }
        }
    }

    private void OnDestroy()
    {
        if (explosion)
        {
            explosion.OnProjectileExplosion -= OnExplosion;
        }
    }
}
