/*
 * Fires boltCount BarrageBolt projectiles from the mouth in a horizontal fan centered on the
 * crosshair, each dealing damageCoefficient times damageStat. Visuals run on every instance, the
 * projectiles only on the authority, which also ends the state after the scaled duration.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // A three-bolt fan from the mouth.
  public class FireVoidBarrage : LemurianSkillState {
    public static float baseDuration = 0.6f;
    public static float damageCoefficient = 1.2f;
    public static float force = 200f;
    public static int boltCount = 3;
    public static float spreadDegrees = 7f;

    private float duration;

    public override void OnEnter() {
      base.OnEnter();
      duration = baseDuration / attackSpeedStat;
      Ray aimRay = GetMouthAimRay();
      StartAimMode(2f);
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration);
      Util.PlaySound(VoidAssets.BoltSound, gameObject);
      EffectManager.SimpleMuzzleFlash(VoidAssets.BoltMuzzleflash, gameObject, MouthMuzzle, false);
      AddRecoil(-0.8f, -1.2f, -0.4f, 0.4f);
      characterBody.AddSpreadBloom(0.5f);

      if (isAuthority) {
        // One crit roll covers the whole volley, so either every bolt crits or none does.
        bool crit = RollCrit();
        for (int i = 0; i < boltCount; i++) {
          // Rotating about world up spreads the bolts only in yaw and keeps the vertical aim
          // angle. With 3 bolts at 7°, i = 0, 1 and 2 give -7°, 0° and +7°.
          Vector3 aim = Quaternion.AngleAxis((i - (boltCount - 1) * 0.5f) * spreadDegrees, Vector3.up) * aimRay.direction;
          ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
            projectilePrefab = LemurianProjectiles.BarrageBolt,
            position = aimRay.origin,
            rotation = Util.QuaternionSafeLookRotation(aim),
            owner = gameObject,
            damage = damageStat * damageCoefficient,
            force = force,
            crit = crit
          });
        }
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
