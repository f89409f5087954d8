/*
 * Runs three phases timed from fixedAge, after which the authority returns to main. A prep
 * animation plays for the scaled entry duration. A breath of fixed length breathDuration then
 * fires a wide BulletAttack from the mouth tickFrequency times per second, followed by a scaled
 * exit. The breath effect is spawned at the mouth, follows it through FollowTransform and is
 * turned toward the aim every frame, and StopBreathing or OnExit destroys it.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace VoidLemurian.States {
  // A short breath from the mouth that hits repeatedly while it lasts.
  public class NullBreath : LemurianSkillState {
    public static float baseEntryDuration = 0.25f;
    public static float baseExitDuration = 0.4f;
    public static float breathDuration = 1.6f;
    public static float totalDamageCoefficient = 10f;
    public static float tickFrequency = 8f;
    public static float procCoefficientPerTick = 0.5f;
    public static float maxDistance = 26f;
    public static float radius = 3.5f;
    public static float force = 100f;
    public static float effectScale = 1.5f;

    private float entryDuration;
    private float exitDuration;
    private float tickDamageCoefficient;
    private float tickTimer;
    private bool breathing;
    private bool finishedBreathing;
    private bool isCrit;
    private GameObject breathInstance;

    public override void OnEnter() {
      base.OnEnter();
      entryDuration = baseEntryDuration / attackSpeedStat;
      exitDuration = baseExitDuration / attackSpeedStat;
      // Total damage is split over the expected tick count: 1.6 × 8 = 12.8 rounds to 13, so each
      // tick deals about 0.77 × damageStat. The Max keeps the divisor at 1 or more when the
      // product rounds to 0.
      tickDamageCoefficient = totalDamageCoefficient / Mathf.Max(1, Mathf.RoundToInt(breathDuration * tickFrequency));
      characterBody.SetAimTimer(entryDuration + breathDuration + 1f);
      // Rolled once, so every tick of one breath shares the same crit result.
      isCrit = RollCrit();
      PlayAnimation("Gesture, Override", "PrepFlamebreath", "PrepFlamebreath.playbackRate", entryDuration);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Without finishedBreathing the breath would restart after it ends, since fixedAge stays
      // past entryDuration.
      if (!breathing && !finishedBreathing && fixedAge >= entryDuration) {
        StartBreathing();
      }
      if (breathing) {
        tickTimer -= GetDeltaTime();
        // At most one tick fires per FixedUpdate. Adding the interval instead of resetting the
        // timer carries any overshoot into the next wait.
        if (tickTimer <= 0f) {
          tickTimer += 1f / tickFrequency;
          FireTick();
        }
        // Only the entry and exit phases scale with attack speed; the breath always lasts
        // breathDuration.
        if (fixedAge >= entryDuration + breathDuration) {
          StopBreathing();
        }
      }
      if (isAuthority && fixedAge >= entryDuration + breathDuration + exitDuration) {
        outer.SetNextStateToMain();
      }
    }

    public override void Update() {
      base.Update();
      if (breathInstance) {
        breathInstance.transform.rotation = Util.QuaternionSafeLookRotation(GetAimRay().direction);
      }
    }

    private void StartBreathing() {
      breathing = true;
      // Starting at zero makes the first tick fire on this same FixedUpdate.
      tickTimer = 0f;
      Util.PlaySound(VoidAssets.BreathStartSound, gameObject);
      PlayAnimation("Gesture, Override", "Flamebreath", "Flamebreath.playbackRate", breathDuration);
      breathInstance = SpawnAtMouth(VoidAssets.BreathEffect, effectScale);
      ScaleParticleSystemDuration sizing = breathInstance ? breathInstance.GetComponent<ScaleParticleSystemDuration>() : null;
      if (sizing) {
        sizing.newDuration = breathDuration;
      }
    }

    private void StopBreathing() {
      breathing = false;
      finishedBreathing = true;
      Util.PlaySound(VoidAssets.BreathEndSound, gameObject);
      PlayCrossfade("Gesture, Override", "ExitFlamebreath", "ExitFlamebreath.playbackRate", exitDuration, 0.1f);
      DestroyBreath();
    }

    private void FireTick() {
      // Tick timing runs on every instance, but hits are fired only by the authority.
      if (!isAuthority) {
        return;
      }
      Ray aimRay = GetMouthAimRay();
      new BulletAttack {
        owner = gameObject,
        weapon = gameObject,
        origin = aimRay.origin,
        aimVector = aimRay.direction,
        minSpread = 0f,
        maxSpread = 2f,
        damage = tickDamageCoefficient * damageStat,
        force = force,
        muzzleName = MouthMuzzle,
        hitEffectPrefab = VoidAssets.BreathImpact,
        isCrit = isCrit,
        radius = radius,
        falloffModel = BulletAttack.FalloffModel.None,
        stopperMask = LayerIndex.world.mask,
        procCoefficient = procCoefficientPerTick,
        maxDistance = maxDistance,
        smartCollision = true,
        damageType = new DamageTypeCombo(DamageType.Nullify, DamageTypeExtended.Generic, DamageSource.Secondary),
        damageColorIndex = DamageColorIndex.Void
      }.Fire();
    }

    private void DestroyBreath() {
      if (breathInstance) {
        Destroy(breathInstance);
        breathInstance = null;
      }
    }

    public override void OnExit() {
      // If breathing is still true here, the state was cut short mid-breath, so the end sound
      // StopBreathing would have played is played now.
      if (breathing) {
        Util.PlaySound(VoidAssets.BreathEndSound, gameObject);
      }
      // Clears the override layer whether the state ends normally or is interrupted.
      PlayCrossfade("Gesture, Override", "BufferEmpty", 0.1f);
      DestroyBreath();
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
  }
}
