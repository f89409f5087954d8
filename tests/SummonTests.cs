/*
 * Checks the summoning skills and the bookkeeping behind them. Summoned masters are found by name
 * prefix, then checked for position, team, owner and copied items. Timed advances test cooldowns
 * and lifetimes. The tests also cover how items given to the owner later reach living summons, and
 * how SummonTracker enforces a per-group cap, dropping dead summons before killing the oldest
 * living one.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using VoidLemurian.States;
using Xunit;

namespace VoidLemurian.Tests;

public class SummonTests : GameTest
{
    /// <summary>
    /// Returns every live master whose name starts with the prefix, so groups of summons can be
    /// counted.
    /// </summary>
    static CharacterMaster[] Minions(string prefix) =>
        Live<CharacterMaster>().Where(m => m.name.StartsWith(prefix)).ToArray();

    [Fact]
    public void BroodCallRaisesTwoWhelpsNearbyAndRecastReplacesThem()
    {
        var body = Player("BroodCall");
        body.master.inventory.GiveItem((ItemIndex)2, 4);
        Assert.True(body.skillLocator.secondary.ExecuteIfReady());
        var first = Minions("VoidLemurianWhelpMaster");
        Assert.Equal(2, first.Length);
        foreach (var whelp in first)
        {
            var whelpBody = whelp.GetBody();
            // Each whelp lands between 3 and 5 units from the owner, on the ground plane.
            Assert.InRange(Vector3.Distance(whelpBody.footPosition, body.footPosition), 3f, 5f);
            Assert.Equal(0f, whelpBody.footPosition.y);
            Assert.Equal(TeamIndex.Player, whelpBody.teamIndex);
            Assert.Same(body.master, whelp.minionOwnership.ownerMaster);
            // Whelps copy the owner's item stack of 4.
            Assert.Equal(4, whelp.inventory.GetItemCount((ItemIndex)2));
            // Without a suicide timer the whelps stay until they are replaced or killed.
            Assert.Null(whelp.GetComponent<MasterSuicideOnTimer>());
        }
        World.Advance(13f);
        Assert.True(body.skillLocator.secondary.ExecuteIfReady());
        var second = Minions("VoidLemurianWhelpMaster");
        Assert.Equal(2, second.Length);
        // After the 13-second wait, the recast leaves exactly two whelps and none of the first
        // pair, so it replaces them rather than adding more.
        Assert.Empty(second.Intersect(first));
    }

    [Fact]
    public void VoidMirrorSplitsACloneCloaksAndBurstsWhenItDies()
    {
        var body = Player("VoidMirror");
        body.baseCrit = 0f;
        body.master.inventory.GiveItem((ItemIndex)1);
        Assert.True(body.skillLocator.utility.ExecuteIfReady());
        var mirror = Assert.Single(Minions("VoidLemurianMirrorMaster"));
        Assert.Equal(4f, Vector3.Distance(mirror.GetBody().footPosition, body.footPosition), 3);
        Assert.Equal(1, mirror.inventory.GetItemCount((ItemIndex)1));
        Assert.True(body.HasBuff(RoR2Content.Buffs.Cloak) && body.HasBuff(RoR2Content.Buffs.CloakSpeed));
        var near = Monster(4f, 8f);
        var far = Monster(4f, 20f);
        // The burst follows the owner's damage, not the mirror's.
        body.baseDamage = 20f;
        World.Advance(3.1f);
        Assert.False(body.HasBuff(RoR2Content.Buffs.Cloak));
        // The mirror lasts between 11.9 and 12.1 seconds.
        World.Advance(8.8f);
        Assert.True(mirror);
        World.Advance(0.2f);
        Assert.False(mirror);
        // The enemy 8 units away takes one hit credited to the owner, and the one 20 units away
        // takes none.
        var burst = Assert.Single(HitsOn(near));
        Assert.Equal(4f * body.damage, burst.damageDealt, 3);
        Assert.Same(body.gameObject, burst.attacker);
        Assert.Empty(HitsOn(far));
    }

    [Fact]
    public void MirrorBurstFallsBackOnTheMirrorWithoutALivingOwner()
    {
        var body = Player("VoidMirror");
        body.skillLocator.utility.ExecuteIfReady();
        var mirror = Minions("VoidLemurianMirrorMaster").Single().GetBody();
        mirror.baseDamage = 100f;
        var near = Monster(4f, 6f);
        Object.Destroy(body.gameObject);
        mirror.master.TrueKill();
        // With the owner destroyed, the burst falls back on the mirror: 4 times its base damage of
        // 100 gives 400.
        Assert.Equal(400f, HitsOn(near).Single().damageDealt, 3);
    }

    [Fact]
    public void BarnacleNestPlantsTwoBarnaclesAcrossTheAimAndRecastMovesThem()
    {
        var body = Player("BarnacleNest");
        body.master.inventory.GiveItem((ItemIndex)3);
        Aim(body, new Vector3(0f, 0f, 10f));
        Assert.True(body.skillLocator.special.ExecuteIfReady());
        var barnacles = Minions("VoidBarnacleAllyMaster");
        Assert.Equal(2, barnacles.Length);
        var spots = barnacles.Select(b => b.GetBody().footPosition).OrderBy(p => p.x).ToArray();
        // Aiming at (0, 0, 10) puts the two barnacles 2 units to each side, across the aim.
        Assert.Equal(new Vector3(-2f, 0f, 10f).ToString(), spots[0].ToString());
        Assert.Equal(new Vector3(2f, 0f, 10f).ToString(), spots[1].ToString());
        Assert.All(barnacles, b => Assert.Equal(1, b.inventory.GetItemCount((ItemIndex)3)));
        Assert.All(barnacles, b => Assert.Equal(TeamIndex.Player, b.GetBody().teamIndex));

        World.Advance(21f);
        body.inputBank.aimDirection = Vector3.right;
        Assert.True(body.skillLocator.special.ExecuteIfReady());
        var moved = Minions("VoidBarnacleAllyMaster");
        Assert.Equal(2, moved.Length);
        // After the 21-second wait, aiming along +x moves both barnacles to x = 40 while keeping
        // the count at two.
        Assert.All(moved, b => Assert.Equal(40f, b.GetBody().footPosition.x, 3));
    }

    [Fact]
    public void WhelpKitSpitsBitesAndRiftsWithItsPassiveAndDrivers()
    {
        var owner = Player("BroodCall");
        owner.skillLocator.secondary.ExecuteIfReady();
        var whelp = Minions("VoidLemurianWhelpMaster")[0].GetBody();
        whelp.baseCrit = 0f;
        var skills = whelp.skillLocator;
        Assert.Equal("VoidLemurianWhelpSpit", skills.primary.skillDef.skillName);
        Assert.Same(LemurianSurvivor.VoidRiftSkill, skills.utility.skillDef);
        // The whelp has no special slot at all.
        Assert.Null(skills.special);
        Assert.True(skills.passiveSkill.enabled);
        Assert.Equal("What Remains", Language.GetString(skills.passiveSkill.skillNameToken));
        Assert.IsType<VoidLemurianMain>(EntityStateMachine.FindByCustomName(whelp.gameObject, "Body").state);

        Assert.True(skills.primary.ExecuteIfReady());
        var bolt = Assert.Single(Live<ProjectileController>());
        Assert.StartsWith("VoidLemurianBoltProjectile", bolt.name);
        Assert.Equal(2f * whelp.damage, bolt.GetComponent<ProjectileDamage>().damage, 4);
        World.Advance(1f);
        Assert.True(skills.secondary.ExecuteIfReady());
        // The bite runs on the Weapon state machine rather than replacing the body state.
        Assert.IsType<EntityStates.LemurianMonster.Bite>(EntityStateMachine.FindByCustomName(whelp.gameObject, "Weapon").state);
        Vector3 start = whelp.footPosition;
        Assert.True(skills.utility.ExecuteIfReady());
        World.Advance(0.5f);
        // The rift carries the whelp more than 5 units in half a second.
        Assert.True(Vector3.Distance(start, whelp.footPosition) > 5f);

        var drivers = Summons.WhelpMaster.GetComponents<AISkillDriver>();
        // The AI takes its drivers in list order, so this order is part of how the whelp behaves.
        Assert.Equal(new[] { "Bite", "Spit", "ReturnWhenFar", "Chase", "ReturnToLeader", "Idle" }, drivers.Select(d => d.customName));
    }

    [Fact]
    public void SummonsFollowTheOwnersItemsUntilTheyAreGone()
    {
        var body = Player("BroodCall");
        body.skillLocator.secondary.ExecuteIfReady();
        var whelps = Minions("VoidLemurianWhelpMaster");
        // Items given after summoning still reach each whelp.
        body.master.inventory.GiveItem((ItemIndex)5, 2);
        body.master.inventory.GiveItem((ItemIndex)6);
        Assert.All(whelps, w => Assert.Equal(2, w.inventory.GetItemCount((ItemIndex)5)));
        Assert.All(whelps, w => Assert.Equal(1, w.inventory.GetItemCount((ItemIndex)6)));

        whelps[0].TrueKill();
        body.master.inventory.GiveItem((ItemIndex)5);
        Assert.Equal(3, whelps[1].inventory.GetItemCount((ItemIndex)5));
        // After one whelp is gone, the next gift still reaches the survivor, and nothing logs an
        // error for the dead one.
        Assert.DoesNotContain(Debug.lines, l => l.StartsWith("[Error"));
    }

    [Fact]
    public void SummonTrackerDropsTheDeadFirstAndKillsTheOldestPastTheCap()
    {
        var body = Player("BroodCall");
        var masters = Enumerable.Range(0, 3).Select(_ => Build.Summon(Summons.WhelpMaster, body, Vector3.zero, 0f, false)).ToArray();
        SummonTracker.Track(body, "whelp", masters[0], 2);
        SummonTracker.Track(body, "whelp", masters[1], 2);
        // The second dies on its own: the third fits without killing the first.
        Object.Destroy(masters[1].GetBody().gameObject);
        // Trace with a cap of 2: masters 0 and 1 are tracked, 1 dies, and tracking 2 drops the
        // dead entry first, leaving 0 and 2.
        SummonTracker.Track(body, "whelp", masters[2], 2);
        Assert.True(masters[0].GetBody());
        // A fourth pushes out the oldest living one; other groups keep their own count.
        var fourth = Build.Summon(Summons.WhelpMaster, body, Vector3.zero, 0f, false);
        // The fourth one goes past the cap, so the oldest living whelp, master 0, is killed,
        // leaving 2 and the fourth. The mirror group keeps its own count of 1.
        SummonTracker.Track(body, "whelp", fourth, 2);
        SummonTracker.Track(body, "mirror", Build.Summon(Summons.MirrorMaster, body, Vector3.zero, 0f, false), 1);
        Assert.False(masters[0]);
        Assert.True(masters[2] && fourth);
    }
}
