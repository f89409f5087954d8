/*
 * Drives a short dash as an entity state. OnEnter plays a sound and an effect, strips debuffs on
 * the server, raises the model's hurt-box deactivation counter, and adds an overlay and a
 * following effect, keeping each in a field. FixedUpdate then sets the body's velocity along the
 * normalised aim on every step, until the authority ends the state once fixedAge reaches duration.
 * OnExit undoes every piece kept in those fields, stops the body and, on the server, fires a blast
 * at the body's centre.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian.States {
  // Rifts along the aim, intangible and cleansed of debuffs, then emerges in a
  // Nullifying burst.
  public class VoidRift : BaseState {
    public static float duration = 0.3f;
    public static float speedCoefficient = 6f;
    public static float damageCoefficient = 4f;
    public static float burstRadius = 8f;

    private HurtBoxGroup hurtBoxGroup;
    private TemporaryOverlay overlay;
    private GameObject vfxInstance;

    public override void OnEnter() {
      base.OnEnter();
      Util.PlaySound(VoidAssets.BlinkStartSound, gameObject);
      EffectManager.SpawnEffect(VoidAssets.BlinkMuzzleflash, new EffectData { origin = Util.GetCorePosition(gameObject) }, transmit: false);
      if (NetworkServer.active) {
        Util.CleanseBody(characterBody, true, false, false, true, true, false);
      }
      Transform model = GetModelTransform();
      if (model) {
        // Switching the hurt boxes off makes the body untargetable and lets attacks pass through.
        hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
        if (hurtBoxGroup) {
          // A counter rather than a flag, so the decrement in OnExit leaves other holders of the
          // counter in force.
          hurtBoxGroup.hurtBoxesDeactivatorCounter++;
        }
        CharacterModel characterModel = model.GetComponent<CharacterModel>();
        if (characterModel && VoidAssets.BlinkOverlay) {
          overlay = model.gameObject.AddComponent<TemporaryOverlay>();
          overlay.originalMaterial = VoidAssets.BlinkOverlay;
          overlay.AddToCharacterModel(characterModel);
        }
      }
      if (VoidAssets.BlinkVfx) {
        vfxInstance = Object.Instantiate(VoidAssets.BlinkVfx, transform.position, transform.rotation);
        vfxInstance.AddComponent<FollowTransform>().target = transform;
      }
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Follows the full aim, so looking up rises.
      if (characterMotor && inputBank) {
        // Set on every step, so it overrides gravity and any other motion: with a move speed of 7
        // the body moves at 42 units per second, about 12.6 units over the 0.3-second duration.
        characterMotor.velocity = inputBank.aimDirection.normalized * (moveSpeedStat * speedCoefficient);
      }
      if (isAuthority && fixedAge >= duration) {
        outer.SetNextStateToMain();
      }
    }

    public override void OnExit() {
      // Undone here, so an interrupted rift also emerges.
      if (hurtBoxGroup) {
        hurtBoxGroup.hurtBoxesDeactivatorCounter--;
      }
      if (overlay) {
        Destroy(overlay);
      }
      if (vfxInstance) {
        Destroy(vfxInstance);
      }
      if (characterMotor) {
        // Zeroed so the dash speed does not carry into the next state.
        characterMotor.velocity = Vector3.zero;
      }
      Util.PlaySound(VoidAssets.BlinkEndSound, gameObject);
      Vector3 position = characterBody.corePosition;
      EffectManager.SpawnEffect(VoidAssets.RiftExplosion, new EffectData { origin = position, scale = burstRadius }, transmit: true);
      if (NetworkServer.active) {
        // Falloff None gives flat damage across the whole 8-unit radius: a damage stat of 12 deals
        // 48 to every target in range before a crit.
        new BlastAttack {
          attacker = gameObject, inflictor = gameObject,
          teamIndex = TeamComponent.GetObjectTeam(gameObject), position = position,
          radius = burstRadius, baseDamage = damageStat * damageCoefficient,
          baseForce = 800f, crit = RollCrit(),
          damageType = new DamageTypeCombo(DamageType.Nullify, DamageTypeExtended.Generic, DamageSource.Utility),
          damageColorIndex = DamageColorIndex.Void, falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 1f,
          attackerFiltering = AttackerFiltering.NeverHitSelf
        }.Fire();
      }
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}
