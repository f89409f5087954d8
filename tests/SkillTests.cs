/*
 * Checks the survivor's movement and attack skills by executing them and inspecting the
 * projectiles, hits and buffs that result. Each test pins crit chance to zero, or to a known
 * value, so damage stays deterministic. Projectiles are found through Live and hits through
 * HitsOn. World.Step and World.Advance move time forward, so each assertion is tied to how long a
 * windup, duration or cooldown lasts.
 */
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using VoidLemurian.States;
using Xunit;

namespace VoidLemurian.Tests;

public class SkillTests : GameTest
{
    [Fact]
    public void HoldingJumpWhileFallingBrakesTowardGlideSpeed()
    {
        // Builds a fresh player 20 units up with the given vertical speed, runs one step, and
        // returns the new vertical speed.
        float FallAfterOneStep(bool jump, float fall)
        {
            var body = Player();
            body.transform.position = new Vector3(0f, 20f, 0f);
            body.characterMotor.velocity = new Vector3(0f, fall, 0f);
            body.inputBank.jump.down = jump;
            World.Step();
            return body.characterMotor.velocity.y;
        }
        // From a fall of 20, holding jump slows the fall by 40/60 more in one step than not
        // holding it.
        Assert.Equal(40f / 60f, FallAfterOneStep(true, -20f) - FallAfterOneStep(false, -20f), 4);
        // At or under glide speed, and when rising, the fall is left alone.
        Assert.Equal(FallAfterOneStep(false, -4f), FallAfterOneStep(true, -4f));
        Assert.Equal(FallAfterOneStep(false, 5f), FallAfterOneStep(true, 5f));
    }

    [Fact]
    public void VoidBoltFiresOneHomingBoltFromTheMouthForItsCoefficient()
    {
        var body = Player();
        // Zero crit keeps the projectile damage at exactly 2.6 times the body's damage.
        body.baseCrit = 0f;
        Assert.True(body.skillLocator.primary.ExecuteIfReady());
        var bolt = Assert.Single(Live<ProjectileController>());
        Assert.StartsWith("VoidLemurianBoltProjectile", bolt.name);
        Assert.NotNull(bolt.GetComponent<ProjectileSteerTowardTarget>());
        Assert.Equal(2.6f * body.damage, bolt.GetComponent<ProjectileDamage>().damage, 4);
        Assert.Same(body.gameObject, bolt.owner);
        var mouth = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ChildLocator>().FindChild("MuzzleMouth");
        // The bolt spawns exactly at the MuzzleMouth child of the model.
        Assert.Equal(0f, Vector3.Distance(mouth.position, bolt.transform.position), 4);
        // Toward the crosshair point, not along the mouth's own line.
        Aim(body, new Vector3(0f, 0f, 20f));
        // Waiting a second lets the primary come off cooldown before the second shot.
        World.Advance(1f);
        body.skillLocator.primary.ExecuteIfReady();
        var second = Live<ProjectileController>().Last();
        var expected = (new Vector3(0f, 0f, 20f) - mouth.position).normalized;
        // A dot product of 1 means the bolt faces straight along the line from the mouth to the
        // aimed point.
        Assert.Equal(1f, Vector3.Dot(expected, second.transform.forward), 4);
    }

    [Fact]
    public void VoidBarrageFiresAStraightFanWithOneCritRoll()
    {
        var body = Player("VoidBarrage");
        // At 50% crit, three independent rolls would disagree 75% of the time, so one shared crit
        // value across the bolts shows a single roll.
        body.baseCrit = 50f;
        Assert.True(body.skillLocator.primary.ExecuteIfReady());
        var bolts = Live<ProjectileController>();
        Assert.Equal(3, bolts.Length);
        Assert.All(bolts, b => Assert.Null(b.GetComponent<ProjectileSteerTowardTarget>()));
        Assert.All(bolts, b => Assert.Equal(1.2f * body.damage, b.GetComponent<ProjectileDamage>().damage, 4));
        Assert.Single(bolts.Select(b => b.GetComponent<ProjectileDamage>().crit).Distinct());
        // Each bolt's yaw in degrees, taken from its forward x and z, in spawn order.
        var angles = bolts.Select(b => System.MathF.Atan2(b.transform.forward.x, b.transform.forward.z) / Mathf.Deg2Rad).ToArray();
        // The fan is symmetric at 7 degrees on each side of the aim, listed from left to right.
        Assert.Equal(-7f, angles[0], 1);
        Assert.Equal(0f, angles[1], 1);
        Assert.Equal(7f, angles[2], 1);
    }

    [Fact]
    public void NullBreathTicksThirteenTimesForTheTotalAndNullifiesTheCone()
    {
        var body = Player();
        body.baseCrit = 0f;
        var inCone = Monster(0f, 10f);
        var besideIt = Monster(8f, 10f);
        // One enemy sits 8 units to the side of the cone and one 34 units straight ahead, beyond
        // the reach of the breath.
        var pastReach = Monster(0f, 34f);
        // High health keeps the in-cone enemy alive for all 13 ticks.
        inCone.baseMaxHealth = inCone.healthComponent.health = 10000f;
        Aim(body, inCone.corePosition);
        Assert.True(body.skillLocator.secondary.ExecuteIfReady());
        World.Advance(0.2f);
        // No damage lands in the first 0.2 seconds.
        Assert.Empty(hits);
        World.Advance(2f);
        var ticks = HitsOn(inCone);
        Assert.Equal(13, ticks.Count);
        // Thirteen ticks summing to 10 times damage gives about 0.769 times damage per tick.
        Assert.Equal(10f * body.damage, ticks.Sum(t => t.damageDealt), 2);
        // Every tick must carry the 32768 bit of its damage type, whatever other bits are set.
        Assert.All(ticks, t => Assert.Equal((DamageType)32768, t.damageInfo.damageType.damageType & (DamageType)32768));
        Assert.All(ticks, t => Assert.Equal(0.5f, t.damageInfo.procCoefficient));
        Assert.Empty(HitsOn(besideIt));
        Assert.Empty(HitsOn(pastReach));
    }
}

public class SpecialTests : GameTest
{
    [Fact]
    public void VoidRiftMovesAlongTheAimCleansesDodgesAndBurstsOnEmerging()
    {
        var body = Player();
        body.baseCrit = 0f;
        var enemy = Monster(0f, 16f);
        // Collapses the player, with the enemy as attacker, so the cast can be seen to cleanse it.
        LemurianPassive.InflictCollapse(body.gameObject, enemy.gameObject);
        Assert.True(body.HasBuff(DLC1Content.Buffs.Fracture));
        body.inputBank.aimDirection = new Vector3(0f, 0.5f, 1f);
        Assert.True(body.skillLocator.utility.ExecuteIfReady());
        Assert.False(body.HasBuff(DLC1Content.Buffs.Fracture));
        // The overlay marks the rift and must be gone when the rift ends.
        Assert.NotNull(body.GetComponentInChildren<TemporaryOverlay>());
        World.Advance(0.1f);
        // An aim with a 0.5 upward component lifts the body within 0.1 seconds.
        Assert.True(body.transform.position.y > 0.5f);
        // Intangible: a blast right on it while it rifts does nothing.
        new BlastAttack { attacker = enemy.gameObject, teamIndex = TeamIndex.Monster, position = body.corePosition, radius = 5f, baseDamage = 50f }.Fire();
        Assert.Empty(HitsOn(body));
        World.Advance(0.5f);
        // The body has moved more than 10 units along z by 0.6 seconds into the rift.
        Assert.True(body.transform.position.z > 10f);
        Assert.Null(body.GetComponentInChildren<TemporaryOverlay>());
        var burst = Assert.Single(HitsOn(enemy));
        // The emerging burst deals 4 times damage to the enemy standing on the path, 16 units
        // ahead.
        Assert.Equal(4f * body.damage, burst.damageDealt, 3);
        Assert.Equal(DamageType.Nullify, burst.damageInfo.damageType.damageType);
        Assert.Equal(DamageSource.Utility, burst.damageInfo.damageType.damageSource);
        // Hittable again once it emerged, also from a rift cut short.
        World.Advance(6f);
        Assert.True(body.skillLocator.utility.ExecuteIfReady());
        // Forcing the Body state machine back to main cuts the second rift short. The extra hit
        // checked next shows that the burst still fires and that the body can be damaged again.
        EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextStateToMain();
        Assert.Equal(2, HitsOn(enemy).Count);
        Hit(body, enemy, 1f);
        Assert.Single(HitsOn(body));
    }

    [Fact]
    public void EventHorizonOrbLeavesASingularityThatPulsesThenImplodesAndCollapses()
    {
        // The other passive, so that only the implosion collapses.
        var body = Player("VoidRebirth");
        body.baseCrit = 0f;
        Assert.True(body.skillLocator.special.ExecuteIfReady());
        World.Advance(0.75f);
        // Nothing is launched before 0.75 seconds, and the orb exists by 0.85.
        Assert.Empty(Live<ProjectileController>());
        World.Advance(0.1f);
        var orb = Assert.Single(Live<ProjectileController>());
        Assert.Equal(3f * body.damage, orb.GetComponent<ProjectileDamage>().damage, 3);
        // An enemy that survives the implosion, waiting where the orb bursts.
        Vector3 burstPoint = orb.transform.position + orb.transform.forward * (65f * 1.4f);
        var enemy = Monster(burstPoint.x, burstPoint.z);
        // 1000 health lets the enemy survive every hit and so record all of them.
        enemy.baseMaxHealth = enemy.healthComponent.health = 1000f;
        World.Advance(1.5f);
        var singularity = Live<SingularityController>();
        Assert.Single(singularity);
        World.Advance(3.2f);
        Assert.Empty(Live<SingularityController>());
        var taken = HitsOn(enemy).Select(h => h.damageDealt).ToList();
        Assert.Equal(3f * body.damage, taken[0], 3);
        // After the 3-times burst come nine pulses of 0.5 times damage each, rounded to 3 places
        // to absorb float error, and then a 10-times implosion as the eleventh hit.
        Assert.Equal(Enumerable.Repeat(0.5f * body.damage, 9), taken.Skip(1).Take(9).Select(d => (float)System.Math.Round(d, 3)));
        Assert.Equal(10f * body.damage, taken[10], 3);
        Assert.True(enemy.HasBuff(DLC1Content.Buffs.Fracture));
    }

    [Fact]
    public void NullDomainPulsesThenDetonatesAndExecutesTheWeak()
    {
        var body = Player("NullDomain");
        body.baseCrit = 0f;
        var tough = Monster(0f, 12f);
        tough.baseMaxHealth = tough.healthComponent.health = 1000f;
        Aim(body, new Vector3(0f, 0f, 12f));
        Assert.True(body.skillLocator.special.ExecuteIfReady());
        World.Advance(0.5f);
        var zone = Assert.Single(Live<NullDomainController>());
        // The zone forms 1.5 units above the aimed ground point.
        Assert.Equal(new Vector3(0f, 1.5f, 12f).ToString(), zone.transform.position.ToString());
        World.Advance(3.5f);
        var taken = HitsOn(tough).Select(h => h.damageDealt).ToList();
        Assert.Equal(10, taken.Count);
        // Nine pulses of 0.4 times damage, then a 10-times detonation, all survived by the
        // 1000-health enemy.
        Assert.All(taken.Take(9), d => Assert.Equal(0.4f * body.damage, d, 3));
        Assert.Equal(10f * body.damage, taken[9], 3);
        Assert.True(tough.healthComponent.alive);
    }

    [Fact]
    public void SingularityCollapsesNoneOnceItsOwnerIsGone()
    {
        var body = Player("VoidRebirth");
        body.skillLocator.special.ExecuteIfReady();
        World.Advance(0.85f);
        var orb = Live<ProjectileController>().Single();
        Vector3 burstPoint = orb.transform.position + orb.transform.forward * (65f * 1.4f);
        var enemy = Monster(burstPoint.x, burstPoint.z);
        enemy.baseMaxHealth = enemy.healthComponent.health = 1000f;
        World.Advance(2f);
        // The owner is destroyed after the singularity has formed but before it implodes.
        Object.Destroy(body.gameObject);
        World.Advance(3f);
        Assert.Empty(Live<SingularityController>());
        // 120 is 10 times 12, so the implosion still deals the damage set at cast time but leaves
        // no collapse without an owner.
        Assert.Equal(10f * 12f, HitsOn(enemy).Last().damageDealt, 3);
        Assert.False(enemy.HasBuff(DLC1Content.Buffs.Fracture));
    }

    [Fact]
    public void NullDomainSparesBossesChampionsAndEnemiesAboveThreshold()
    {
        var body = Player("NullDomain");
        body.baseCrit = 0f;
        body.baseDamage = 10f;
        // Pulses and detonation deal 9 x 4 + 100 = 136.
        CharacterBody Enemy(float x, float maxHealth, float health)
        {
            var enemy = Monster(x, 12f);
            enemy.baseMaxHealth = maxHealth;
            enemy.healthComponent.health = health;
            return enemy;
        }
        var weak = Enemy(-4f, 150f, 150f);
        // 436 minus 136 leaves 300 of 1000, exactly 30%, and this enemy must still die.
        var atThreshold = Enemy(-2f, 1000f, 436f);
        // 500 minus 136 leaves 364, about 73% of maximum, so it lives.
        var healthy = Enemy(0f, 500f, 500f);
        var boss = Enemy(2f, 150f, 150f);
        boss.isBoss = true;
        var champion = Enemy(4f, 150f, 150f);
        champion.isChampion = true;
        Aim(body, new Vector3(0f, 0f, 12f));
        body.skillLocator.special.ExecuteIfReady();
        World.Advance(4f);
        Assert.False(weak);
        Assert.False(atThreshold);
        Assert.True(healthy && boss && champion);
        // The boss keeps 150 minus 136, which is 14, so it took the damage but was not executed.
        Assert.Equal(14f, boss.healthComponent.health, 3);
    }
}
