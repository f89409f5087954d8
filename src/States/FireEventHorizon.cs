/*
 * Fires a single HorizonOrb from the mouth toward the crosshair point and, on the authority,
 * shoves the caster backward along the aim line. The state then holds for the duration scaled by
 * attack speed before the authority returns to main.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // One heavy orb from the mouth that pushes the caster back.
  public class FireEventHorizon : LemurianSkillState {
    public static float baseDuration = 0.6f;
    public static float selfKnockback = 1500f;

    private float duration;

    public override void OnEnter() {
      base.OnEnter();
      duration = baseDuration / attackSpeedStat;
      // Taken once on entry, so the orb and the knockback share this direction.
      Ray aimRay = GetMouthAimRay();
      StartAimMode(2f);
      // The animation runs 1.5 times the state's length, so it is still playing when the state
      // ends.
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration * 1.5f);
      Util.PlaySound(VoidAssets.HorizonFireSound, gameObject);
      EffectManager.SimpleMuzzleFlash(VoidAssets.HorizonMuzzleflash, gameObject, MouthMuzzle, false);
      AddRecoil(-3f, -4f, -1f, 1f);

      if (isAuthority) {
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
          projectilePrefab = LemurianProjectiles.HorizonOrb,
          position = aimRay.origin,
          rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
          owner = gameObject,
          damage = damageStat * LemurianProjectiles.HorizonOrbDamage,
          force = 2000f,
          crit = RollCrit()
        });
        if (characterMotor) {
          // The force points opposite the aim: firing level pushes the caster back horizontally,
          // and firing downward lifts it.
          characterMotor.ApplyForce(-aimRay.direction * selfKnockback, true, false);
        }
      }
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (isAuthority && fixedAge >= duration) {
        outer.SetNextStateToMain();
      }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}
