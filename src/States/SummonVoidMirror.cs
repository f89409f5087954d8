/*
 * On the server, places a MirrorMaster decoy sideOffset units to the right of the flattened aim
 * and registers it with SummonTracker under "mirror" with a cap of 1. It also gives the caster
 * Cloak and CloakSpeed for cloakDuration. The state lasts duration (0.2 s) regardless of attack
 * speed, then the authority returns to main.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // A void mirror decoy beside the caster, plus a short cloak.
  public class SummonVoidMirror : BaseState {
    public static float duration = 0.2f;
    public static float mirrorLifetime = 12f;
    public static float cloakDuration = 3f;
    public static float sideOffset = 4f;

    public override void OnEnter() {
      base.OnEnter();
      Util.PlaySound(VoidAssets.BlinkStartSound, gameObject);
      // With transmit false this flash stays local, while the flash at the mirror's spot is sent
      // to clients.
      EffectManager.SpawnEffect(VoidAssets.BlinkMuzzleflash, new EffectData { origin = Util.GetCorePosition(gameObject) }, transmit: false);

      if (NetworkServer.active) {
        // Without an input bank, the body's forward direction stands in for the aim.
        Vector3 flatAim = inputBank ? inputBank.aimDirection : transform.forward;
        flatAim.y = 0f;
        Vector3 side = Vector3.Cross(Vector3.up, flatAim.normalized);
        Vector3 spot = Build.GroundPoint(characterBody.footPosition + side * sideOffset);
        CharacterMaster mirror = Build.Summon(Summons.MirrorMaster, characterBody, spot, mirrorLifetime, true);
        SummonTracker.Track(characterBody, "mirror", mirror, 1);
        EffectManager.SpawnEffect(VoidAssets.BlinkMuzzleflash, new EffectData { origin = spot + Vector3.up }, transmit: true);
        characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, cloakDuration);
        characterBody.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, cloakDuration);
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
