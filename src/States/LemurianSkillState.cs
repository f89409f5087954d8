using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace VoidLemurian.States {
  // Shared firing setup for the kit: shots leave the mouth while aiming at
  // the point under the crosshair.
  public abstract class LemurianSkillState : BaseSkillState {
    public const string MouthMuzzle = "MuzzleMouth";
    private const float MaxAimDistance = 1000f;

    // Rebuilds the aim ray so it starts at the mouth and heads for whatever the
    // crosshair ray hits; falls back to the plain aim ray when the mouth is
    // missing or the target lies behind it.
    protected Ray GetMouthAimRay() {
      Ray aim = GetAimRay();
      Transform mouth = FindModelChild(MouthMuzzle);
      if (!mouth) {
        return aim;
      }
      // With no hit, the aim point is 1000 units along the crosshair ray.
      Vector3 target = aim.GetPoint(MaxAimDistance);
      // CharacterRaycast skips the caster's own colliders, so the ray is not stopped by this body.
      if (Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, MaxAimDistance,
          LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) {
        target = hit.point;
      }
      Vector3 direction = target - mouth.position;
      // A target at or behind the mouth relative to the aim would flip the shot backwards, so the
      // plain aim direction is used instead.
      if (Vector3.Dot(direction, aim.direction) <= 0f) {
        direction = aim.direction;
      }
      return new Ray(mouth.position, direction.normalized);
    }

    // Spawns an effect at the mouth, scaled, and keeps it following the mouth.
    protected GameObject SpawnAtMouth(GameObject prefab, float worldScale) {
      Transform mouth = FindModelChild(MouthMuzzle);
      // Returns null when either the prefab or the mouth is missing, so callers must null-check.
      if (!prefab || !mouth) {
        return null;
      }
      GameObject instance = Object.Instantiate(prefab, mouth.position, mouth.rotation);
      instance.transform.localScale = Vector3.one * worldScale;
      // Follows position only, since copyRotation stays false; callers rotate the instance
      // themselves.
      instance.AddComponent<FollowTransform>().target = mouth;
      return instance;
    }
  }

  // Copies a target's position, and optionally its rotation, every frame
  // without parenting to it.
  public class FollowTransform : MonoBehaviour {
    public Transform target;
    public bool copyRotation;

    /// <summary>
    /// Runs in LateUpdate so it reads the target after animation has moved it this frame.
    /// </summary>
    private void LateUpdate() {
      if (!target) {
        return;
      }
      transform.position = target.position;
      if (copyRotation) {
        transform.rotation = target.rotation;
      }
    }
  }
}
