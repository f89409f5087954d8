/*
 * Runs a charge-up, then at a fixed fraction of the scaled duration switches to the fire
 * animation. On the authority, it launches the NullDomain projectile hovering zoneHeight above the
 * ground point under the aim. FixedUpdate drives the single cast through the hasCast flag and ends
 * the state on the authority once the full duration has passed.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // Charges, then places a void zone above the aimed ground point.
  public class CastNullDomain : LemurianSkillState {
    public static float baseDuration = 0.9f;
    public static float castFraction = 0.4f;
    public static float maxRange = 50f;
    public static float zoneHeight = 1.5f;

    private float duration;
    private bool hasCast;

    public override void OnEnter() {
      base.OnEnter();
      duration = baseDuration / attackSpeedStat;
      // Aim mode outlasts the state by a second so the caster keeps facing the target through the
      // cast.
      StartAimMode(duration + 1f);
      PlayCrossfade("Gesture, Additive", "ChargeMegaFireball", "ChargeMegaFireball.playbackRate", duration * castFraction, 0.1f);
      Util.PlaySound(VoidAssets.HorizonChargeSound, gameObject);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // With base values at attack speed 1 the cast lands at 0.9 × 0.4 = 0.36 s. hasCast is set
      // first so later ticks cannot fire a second zone.
      if (!hasCast && fixedAge >= duration * castFraction) {
        hasCast = true;
        Cast();
      }
      if (isAuthority && fixedAge >= duration) {
        outer.SetNextStateToMain();
      }
    }

    private void Cast() {
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration);
      Util.PlaySound(VoidAssets.HorizonFireSound, gameObject);
      EffectManager.SimpleMuzzleFlash(VoidAssets.HorizonMuzzleflash, gameObject, MouthMuzzle, false);
      // Every instance runs the visuals above, but only the authority fires, so one zone exists
      // per cast.
      if (!isAuthority) {
        return;
      }

      Vector3 spot = Build.AimedGroundPoint(GetAimRay(), maxRange);
      ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
        projectilePrefab = LemurianProjectiles.NullDomain,
        position = spot + Vector3.up * zoneHeight,
        rotation = Quaternion.identity,
        owner = gameObject,
        damage = damageStat,
        force = 0f,
        crit = RollCrit()
      });
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}
