using EntityStates;
using UnityEngine;

namespace VoidLemurian.States {
  // Glide: holding jump mid-air slows the fall down to a glide speed.
  public class VoidLemurianMain : GenericCharacterMain {
    public static float glideFallSpeed = 4.5f;
    public static float glideBraking = 40f;

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Only the authority changes velocity, and the motor then syncs it.
      if (!isAuthority || !characterMotor || !inputBank) {
        return;
      }
      // Acts only while falling faster than glide speed, so rising jumps and slow falls are left
      // alone.
      if (inputBank.jump.down && !characterMotor.isGrounded && characterMotor.velocity.y < -glideFallSpeed) {
        // Braking per second rather than per tick, so the settle into glide speed
        // takes the same time at every tickrate.
        characterMotor.velocity.y = Mathf.MoveTowards(characterMotor.velocity.y, -glideFallSpeed, glideBraking * GetDeltaTime());
      }
    }
  }
}
