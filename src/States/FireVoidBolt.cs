/*
 * Fires one VoidBolt projectile from the mouth toward the point under the crosshair. Animation,
 * sound, recoil and spread bloom run on every instance, and the projectile is fired only on the
 * authority. The state returns to main after the duration scaled by attack speed.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // A single void bolt from the mouth.
  public class FireVoidBolt : LemurianSkillState {
    public static float baseDuration = 0.45f;
    public static float damageCoefficient = 2.6f;
    public static float force = 300f;

    private float duration;

    /// <summary>
    /// The damage calculation reads this property rather than the field, so a subclass can change
    /// the coefficient while reusing the rest of the state.
    /// </summary>
    protected virtual float DamageCoefficient => damageCoefficient;

    public override void OnEnter() {
      base.OnEnter();
      duration = baseDuration / attackSpeedStat;
      Ray aimRay = GetMouthAimRay();
      StartAimMode(2f);
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration);
      Util.PlaySound(VoidAssets.BoltSound, gameObject);
      EffectManager.SimpleMuzzleFlash(VoidAssets.BoltMuzzleflash, gameObject, MouthMuzzle, false);
      AddRecoil(-0.6f, -1f, -0.3f, 0.3f);
      characterBody.AddSpreadBloom(0.3f);

      if (isAuthority) {
        // At base values the bolt deals 2.6 × damageStat, for example 26 at a damageStat of 10.
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
          projectilePrefab = LemurianProjectiles.VoidBolt,
          position = aimRay.origin,
          rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
          owner = gameObject,
          damage = damageStat * DamageCoefficient,
          force = force,
          crit = RollCrit()
        });
      }
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (isAuthority && fixedAge >= duration) {
        outer.SetNextStateToMain();
      }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
