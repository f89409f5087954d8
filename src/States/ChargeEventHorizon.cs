/*
 * Charges a skill: plays a charge animation, sound and a mouth effect, then hands off to
 * FireEventHorizon once the attack-speed-scaled duration passes. The spawned effect is held in a
 * field so OnExit can remove it however the state ends.
 */
using UnityEngine;
using EntityStates;
using RoR2;

namespace VoidLemurian.States
{
    public class ChargeEventHorizon : LemurianSkillState
    {
        public static float baseDuration = 0.8f;
        public static float chargeEffectScale = 2.5f;

        private float duration;

        private GameObject chargeInstance;

        public override void OnEnter()
        {
            base.OnEnter();
            // Higher attack speed shortens the charge, e.g. attack speed 2 gives 0.8 / 2 = 0.4
            // seconds.
            duration = ChargeEventHorizon.baseDuration / this.attackSpeedStat;
            // Aim mode runs one second past the charge, outlasting this state.
            base.StartAimMode(this.duration + 1f, false);
            base.PlayCrossfade("Gesture, Additive", "ChargeMegaFireball", "ChargeMegaFireball.playbackRate", this.duration, 0.1f);
            Util.PlaySound(VoidAssets.HorizonChargeSound, base.gameObject);
            chargeInstance = SpawnAtMouth(VoidAssets.HorizonCharge, chargeEffectScale);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority advances the state machine.
            if (base.isAuthority && base.fixedAge >= duration)
            {
                base.outer.SetNextState(new FireEventHorizon());
            }
        }

        public override void OnExit()
        {
            // Runs on every exit, including interruption, so the charge effect never outlives the
            // state.
            if (chargeInstance)
            {
                EntityState.Destroy(chargeInstance);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
