/*
 * On the server, projects the aim onto the ground within maxRange and spawns barnaclesPerCast ally
 * masters in a row across the aim, centered on that point, registering each with SummonTracker
 * under the "barnacle" key. Animation, sound and muzzle flash play on every instance. Only the
 * authority ends the state, once the duration scaled by attack speed has passed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // Roots void barnacles as allies in a row across the aimed ground point.
  public class BarnacleNest : LemurianSkillState {
    public static float baseDuration = 0.8f;
    public static int barnaclesPerCast = 2;
    public static int maxBarnacles = 2;
    public static float barnacleLifetime = 0f;
    public static float maxRange = 40f;
    public static float spacing = 4f;

    private float duration;

    public override void OnEnter() {
      base.OnEnter();
      // At attack speed 2 the 0.8 s base gives 0.4 s.
      duration = baseDuration / attackSpeedStat;
      StartAimMode(2f);
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration);
      Util.PlaySound(VoidAssets.HorizonFireSound, gameObject);
      EffectManager.SimpleMuzzleFlash(VoidAssets.HorizonMuzzleflash, gameObject, MouthMuzzle, false);

      if (NetworkServer.active) {
        Ray aimRay = GetAimRay();
        Vector3 center = Build.AimedGroundPoint(aimRay, maxRange);
        Vector3 flatAim = aimRay.direction;
        flatAim.y = 0f;
        // Crossing world up with the flattened aim gives the horizontal right-hand direction.
        // Aiming straight up or down flattens the aim to zero, so every spot lands on the center.
        Vector3 side = Vector3.Cross(Vector3.up, flatAim.normalized);
        for (int i = 0; i < barnaclesPerCast; i++) {
          // Offsets are centered on zero: with 2 barnacles and spacing 4, i=0 gives -2 and i=1
          // gives +2.
          float offset = (i - (barnaclesPerCast - 1) * 0.5f) * spacing;
          Vector3 spot = Build.GroundPoint(center + side * offset);
          CharacterMaster barnacle = Build.Summon(VoidAssets.BarnacleAllyMaster, characterBody, spot, barnacleLifetime, true);
          SummonTracker.Track(characterBody, "barnacle", barnacle, maxBarnacles);
          EffectManager.SpawnEffect(VoidAssets.BlinkMuzzleflash, new EffectData { origin = spot + Vector3.up }, transmit: true);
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
