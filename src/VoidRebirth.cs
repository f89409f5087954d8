using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian {
  // Passive: once per stage, a fatal hit brings the survivor back as a void
  // whelp after a short delay.
  internal static class VoidRebirth {
    /// <summary>
    /// Seconds between the fatal hit and the whelp respawn, counted in fixed time.
    /// </summary>
    public const float RespawnDelay = 2f;
    /// <summary>
    /// Seconds of the Immune buff given to the whelp when it appears.
    /// </summary>
    public const float SpawnProtection = 3f;

    private static Hook tryReviveHook;

    public static void Hook() {
      MethodInfo method = typeof(CharacterMaster).GetMethod(
        "TryReviveOnBodyDeath", BindingFlags.Instance | BindingFlags.NonPublic);
      if (method == null) {
        VoidLemurianPlugin.Log.LogError("CharacterMaster.TryReviveOnBodyDeath not found; Void Rebirth is disabled.");
        return;
      }
      tryReviveHook = new Hook(method, typeof(VoidRebirth).GetMethod(
        nameof(TryReviveOnBodyDeath), BindingFlags.NonPublic | BindingFlags.Static));
    }

    /// <summary>
    /// Runs the game's own revive first, so normal revives take precedence and rebirth is used only
    /// when nothing else saved the body.
    /// </summary>
    private static bool TryReviveOnBodyDeath(System.Func<CharacterMaster, CharacterBody, bool> orig, CharacterMaster self, CharacterBody body) {
      bool revived = orig(self, body);
      // Only player masters whose dead body is this survivor with the rebirth passive selected
      // qualify; everything else keeps the original result.
      if (revived
          || !self.playerCharacterMasterController || !body
          || body.bodyIndex != LemurianSurvivor.BodyIndex
          || !LemurianPassive.HasSkill(body, LemurianSurvivor.RebirthPassive)) {
        return revived;
      }
      // The tracker lives on the master, which outlives the body, so the once-per-stage record
      // survives death.
      RebirthTracker tracker = self.GetComponent<RebirthTracker>();
      if (!tracker) {
        tracker = self.gameObject.AddComponent<RebirthTracker>();
      }
      // Returning true reports the death as a revive while the tracker waits out the delay.
      return tracker.TryBegin(body);
    }
  }

  // Waits out the respawn delay on the server, then respawns the master as a
  // whelp while keeping the original body prefab for later respawns.
  public class RebirthTracker : MonoBehaviour {
    private Stage usedOnStage;
    private bool pending;
    private float respawnTime;

    /// <summary>
    /// Allows one rebirth per Stage instance; with no stage loaded the check is skipped and the
    /// call always succeeds.
    /// </summary>
    public bool TryBegin(CharacterBody body) {
      if (Stage.instance && usedOnStage == Stage.instance) {
        return false;
      }
      usedOnStage = Stage.instance;
      pending = true;
      // Example: a fatal hit at fixed time 100 respawns at 102.
      respawnTime = Time.fixedTime + VoidRebirth.RespawnDelay;
      return true;
    }

    private void FixedUpdate() {
      // Only the server respawns; on clients the pending flag stays set but does nothing.
      if (!pending || !NetworkServer.active || Time.fixedTime < respawnTime) {
        return;
      }
      // Cleared before respawning so a failed respawn is never retried every tick.
      pending = false;
      CharacterMaster master = GetComponent<CharacterMaster>();

      GameObject originalBodyPrefab = master.bodyPrefab;
      // Respawn uses bodyPrefab, so it is swapped to the whelp just for this call.
      master.bodyPrefab = Summons.WhelpBody;
      CharacterBody whelp = master.Respawn(master.deathFootPosition, Quaternion.identity, true);
      // Setting bodyPrefab back to the saved prefab keeps later respawns from reusing the
      // whelp body.
      master.bodyPrefab = originalBodyPrefab;

      if (!whelp) {
        return;
      }
      whelp.AddTimedBuff(RoR2Content.Buffs.Immune, VoidRebirth.SpawnProtection);
      if (VoidAssets.RezEffect) {
        EffectManager.SpawnEffect(VoidAssets.RezEffect, new EffectData {
          origin = whelp.corePosition,
          rotation = whelp.transform.rotation
        }, transmit: true);
      }
    }
  }
}
