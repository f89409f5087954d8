/*
 * On the server, spawns whelpsPerCast ally whelps at random points around the caster's feet,
 * showing a flash at each spot. Each whelp is registered with SummonTracker under the "whelp" key,
 * with maxWhelps as the cap. The state itself only plays animation and sound, then hands back to
 * main once the duration scaled by attack speed has passed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // Calls void whelps as allies around the caster.
  public class BroodCall : LemurianSkillState {
    public static float baseDuration = 0.8f;
    public static int whelpsPerCast = 2;
    public static int maxWhelps = 2;
    public static float whelpLifetime = 0f;

    private float duration;

    public override void OnEnter() {
      base.OnEnter();
      duration = baseDuration / attackSpeedStat;
      PlayAnimation("Gesture, Additive", "FireMegaFireball", "FireMegaFireball.playbackRate", duration);
      Util.PlaySound(VoidAssets.BroodSound, gameObject);

      if (NetworkServer.active) {
        for (int i = 0; i < whelpsPerCast; i++) {
          // A normalized random direction times a random length places each whelp on a ring 3 to 5
          // units out from the feet.
          Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(3f, 5f);
          Vector3 spot = Build.GroundPoint(characterBody.footPosition + new Vector3(ring.x, 0f, ring.y));
          CharacterMaster whelp = Build.Summon(Summons.WhelpMaster, characterBody, spot, whelpLifetime, true);
          SummonTracker.Track(characterBody, "whelp", whelp, maxWhelps);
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

    /// <summary>
    /// Skill priority makes this state easier to cut off than the casts that return PrioritySkill.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
