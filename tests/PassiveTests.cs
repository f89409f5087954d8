/*
 * Checks the two passives through hits and deaths in a simulated world. Devouring Abyss collapses
 * enemies at a rate scaled by the hit's fourth argument, heals on killing collapsed enemies, and
 * lands a burst when a collapse runs out. Void Rebirth turns a dying player survivor into a whelp
 * once per stage. The tests also check the cases where neither passive acts.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace VoidLemurian.Tests;

public class PassiveTests : GameTest
{
    /// <summary>
    /// A collapse shows on the victim as Fracture buff stacks, so the stack count is the number of
    /// collapses.
    /// </summary>
    static int Collapses(CharacterBody victim) => victim.GetBuffCount(DLC1Content.Buffs.Fracture);

    [Fact]
    public void DevouringAbyssCollapsesByProcChanceAndHealsOnCollapsedKills()
    {
        var body = Player("DevouringAbyss");
        var target = Monster(0f, 10f);
        // Health is raised so that 400 hits of 1 never kill the target and every hit gets its
        // roll.
        target.baseMaxHealth = target.healthComponent.health = 100000f;
        for (int i = 0; i < 400; i++) Hit(target, body, 1f);
        // The band is centred on 60 of 400 hits, and the half-scaled band below is centred on 30,
        // so halving the fourth argument should halve the collapse rate.
        Assert.InRange(Collapses(target), 40, 80);
        var halfProc = Monster(0f, 12f);
        halfProc.baseMaxHealth = halfProc.healthComponent.health = 100000f;
        for (int i = 0; i < 400; i++) Hit(halfProc, body, 1f, 0.5f);
        Assert.InRange(Collapses(halfProc), 15, 45);

        // Killing a collapsed enemy heals 5% of the survivor's own maximum health.
        var victim = Monster(3f, 10f);
        // The collapse is put on directly, so the heal check does not depend on a random roll.
        LemurianPassive.InflictCollapse(victim.gameObject, body.gameObject);
        body.healthComponent.health = 50f;
        Hit(victim, body, 1000f, 0f);
        // Worked case: health starts at 50, and the kill adds 5% of full health, for example 5
        // when full health is 100.
        Assert.Equal(50f + 0.05f * body.healthComponent.fullHealth, body.healthComponent.health, 3);
        // The collapse itself lands 400% of the attacker's damage when it runs out.
        var ticked = Monster(-3f, 10f);
        ticked.baseMaxHealth = ticked.healthComponent.health = 1000f;
        LemurianPassive.InflictCollapse(ticked.gameObject, body.gameObject);
        // Advancing 3.1 seconds lets the collapse run out on a target with enough health to
        // survive the burst.
        World.Advance(3.1f);
        // Single also proves that nothing else hit this target while the collapse was running.
        Assert.Equal(4f * body.damage, HitsOn(ticked).Single().damageDealt, 3);
    }

    [Fact]
    public void DevouringAbyssSkipsDotTicksZeroProcHitsAndOtherPassives()
    {
        var body = Player("DevouringAbyss");
        var target = Monster(0f, 10f);
        target.baseMaxHealth = target.healthComponent.health = 100000f;
        for (int i = 0; i < 200; i++)
        {
            Hit(target, body, 1f, 0f);
            // A damage-over-time tick from the same attacker, which must never roll a collapse.
            target.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = body.gameObject, dotIndex = DotController.DotIndex.Bleed });
        }
        Assert.Equal(0, Collapses(target));

        var reborn = Player("VoidRebirth");
        // Reuses the same target with a player on the other passive, whose hits must not collapse
        // anything.
        for (int i = 0; i < 200; i++) Hit(target, reborn, 1f);
        Assert.Equal(0, Collapses(target));

        // A kill of an enemy that is not collapsed heals nothing.
        body.healthComponent.health = 50f;
        // The zero fourth argument keeps the killing blow from collapsing the victim, so no heal
        // is owed.
        Hit(Monster(3f, 10f), body, 1000f, 0f);
        Assert.Equal(50f, body.healthComponent.health);
    }

    [Fact]
    public void VoidRebirthRevivesTheSurvivorAsAWhelpOncePerStage()
    {
        var body = Player("VoidRebirth");
        var master = body.master;
        // Items given before death are later checked on the whelp.
        master.inventory.GiveItem((ItemIndex)7, 3);
        var enemy = Monster(0f, 10f);
        body.transform.position = new Vector3(5f, 0f, 5f);
        Hit(body, enemy, 10000f);
        // A destroyed Unity object compares as false, so this checks that the body is gone.
        Assert.False(body);
        World.Advance(1.9f);
        Assert.Null(master.GetBody());
        // The whelp appears between 1.9 and 2.1 seconds after death.
        World.Advance(0.2f);
        var whelp = master.GetBody();
        // Later respawns use the survivor again, not the whelp.
        Assert.Same(LemurianSurvivor.BodyPrefab, master.bodyPrefab);
        Assert.Equal(BodyCatalog.FindBodyIndex(Summons.WhelpBody), whelp.bodyIndex);
        // Comparing ToString output compares rounded components rather than exact floats.
        Assert.Equal(new Vector3(5f, 0f, 5f).ToString(), whelp.footPosition.ToString());
        Assert.Equal(3, whelp.inventory.GetItemCount((ItemIndex)7));
        Assert.True(whelp.HasBuff(RoR2Content.Buffs.Immune));
        Hit(whelp, enemy, 10000f);
        // The whelp survives a lethal hit because it is still Immune.
        Assert.True(whelp.healthComponent.alive);
        World.Advance(3.1f);
        Assert.False(whelp.HasBuff(RoR2Content.Buffs.Immune));

        // The next stage brings back the Void Lemurian, and with it a new rebirth.
        Run.StartStage();
        body = master.GetBody();
        Assert.Equal(LemurianSurvivor.BodyIndex, body.bodyIndex);
        Assert.Same(LemurianSurvivor.BodyPrefab, master.bodyPrefab);
        Hit(body, Monster(0f, 10f), 10000f);
        World.Advance(2.1f);
        Assert.Equal(BodyCatalog.FindBodyIndex(Summons.WhelpBody), master.GetBody().bodyIndex);
    }

    [Fact]
    public void VoidRebirthNeedsTheSurvivorWithThePassiveAndAFreshStage()
    {
        var enemy = Monster(0f, 10f);
        var body = Player("VoidRebirth");
        Hit(body, enemy, 10000f);
        World.Advance(2.1f);
        // The whelp dies on the same stage: no second rebirth.
        var whelp = body.master.GetBody();
        // Waits out the whelp's immunity so that the next hit kills it.
        World.Advance(3.1f);
        Hit(whelp, enemy, 10000f);
        World.Advance(2.1f);
        Assert.Null(whelp.master.GetBody());

        var devouring = Player("DevouringAbyss");
        Hit(devouring, enemy, 10000f);
        World.Advance(2.1f);
        Assert.Null(devouring.master.GetBody());

        // A non-player master with the survivor body and the passive is not reborn.
        var monster = Run.SpawnMonster(LemurianSurvivor.MasterPrefab, new Vector3(0f, 0f, 20f));
        // Gives the monster the rebirth passive on its first skill slot, so only its lack of a
        // player master can stop the rebirth.
        monster.GetBody().GetComponents<RoR2.Skills.GenericSkill>()[0].SetSkill(LemurianSurvivor.RebirthPassive);
        Hit(monster.GetBody(), Player(), 10000f);
        World.Advance(2.1f);
        Assert.False(monster);
    }
}
