/*
 * Runs the Devouring Abyss passive on the server for bodies of the survivor that have that passive
 * equipped. Their qualifying hits roll to inflict Fracture, here called collapse, and a kill on a
 * collapsed target heals the attacker. Hook subscribes both global events and is meant to be
 * called a single time.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian;

internal static class LemurianPassive
{
    /// <summary>
    /// A percent chance that is scaled by the hit's proc coefficient: 1.0 gives 15%, 0.5 gives
    /// 7.5%.
    /// </summary>
    public const float CollapseChance = 15f;
    /// <summary>
    /// Fraction of the attacker's max health that a collapsed kill restores.
    /// </summary>
    public const float HealFraction = 0.05f;

    /// <summary>
    /// Each call subscribes both handlers again, so calling it twice would double the rolls and the
    /// heals.
    /// </summary>
    public static void Hook()
    {
        GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
    }

    /// <summary>
    /// True only when the skill sits in one of the body's skill slots.
    /// </summary>
    public static bool HasSkill(CharacterBody body, SkillDef skill)
    {
        // Each reference goes through Unity's destroyed-object check.
        return body && body.skillLocator && skill && body.skillLocator.FindSkillByDef(skill);
    }

    private static bool HasDevouringAbyss(CharacterBody body)
    {
        // The BodyIndex.None check stops a false match before catalogs load, when the body and the
        // survivor's index can both still be None.
        return body && body.bodyIndex == LemurianSurvivor.BodyIndex && body.bodyIndex != BodyIndex.None
            && HasSkill(body, LemurianSurvivor.DevouringPassive);
    }

    // Server side: no DoT ticks, no zero-proc hits.
    private static void OnServerDamageDealt(DamageReport report)
    {
        var info = report.damageInfo;
        if (!HasDevouringAbyss(report.attackerBody) || !report.victimBody || info == null || info.rejected)
        {
            return;
        }
        // DoT ticks are excluded so Fracture's own damage cannot roll for more Fracture, and
        // zero-proc hits could never succeed anyway.
        if (report.dotType != DotController.DotIndex.None || info.procCoefficient <= 0f)
        {
            return;
        }
        if (Util.CheckRoll(LemurianPassive.CollapseChance * info.procCoefficient, report.attackerMaster))
        {
            InflictCollapse(report.victim.gameObject, report.attacker);
        }
    }

    /// <summary>
    /// Applies a three-second Fracture at full multiplier; the singularity's implosion also uses
    /// it.
    /// </summary>
    public static void InflictCollapse(GameObject victim, GameObject attacker)
    {
        var inflictInfo = new InflictDotInfo
        {
            victimObject = victim,
            attackerObject = attacker,
            dotIndex = DotController.DotIndex.Fracture,
            duration = 3f,
            damageMultiplier = 1f
        };
        DotController.InflictDot(ref inflictInfo);
    }

    // A collapsed target dying heals the Lemurian for 5% of its max health.
    private static void OnCharacterDeath(DamageReport report)
    {
        if (!HasDevouringAbyss(report.attackerBody) || !report.victimBody)
        {
            return;
        }
        // A target counts as collapsed when the killing blow was the Fracture tick itself or it
        // still carried the Fracture buff when it died.
        var collapsed = report.dotType == DotController.DotIndex.Fracture
            || report.victimBody.HasBuff(RoR2.DLC1Content.Buffs.Fracture);
        if (collapsed && report.attackerBody.healthComponent)
        {
            report.attackerBody.healthComponent.HealFraction(HealFraction, default);
        }
    }
}
