/*
 * Checks where creatures place themselves between attacks. A ground creature returns to the
 * player's front arc and holds a distance band. A flyer retreats forward and above a roof. A
 * humanoid backs off for a run-up when it is too close. Setting m_timeSinceAttacking to 0 puts a
 * creature just after an attack, and AiState shows whether it is repositioning or waiting on a
 * run-up.
 */
using UnityEngine;
using Xunit;

namespace BetterEnemyAI.Tests;

public class CirclingTests : Scene
{
    [Fact]
    public void GroundCreatureBehindTheTargetWalksBackToItsFront()
    {
        // Starting 3 m behind the player (bearing about 170°), the wolf must end within 63°, which
        // is 0.7 of the 90° default front arc, and at 1.75–3 m.
        MonsterAI wolf = Creature("Wolf", 0.5f, -3f);
        wolf.m_timeSinceAttacking = 0f;
        Run(1.5f, wolf);
        Assert.True(Bearing(wolf.transform.position) < 90f * 0.7f);
        Assert.InRange(Distance(wolf), 1.75f, 3f);
    }

    [Fact]
    public void GroundCreatureInFrontHoldsInItsBandAndStepsBackWhenTooClose()
    {
        MonsterAI wolf = Creature("Wolf", 0f, 2.5f);
        Character body = wolf.GetComponent<Character>();
        wolf.m_timeSinceAttacking = 0f;
        Run(0.1f, wolf);
        // At 2.5 m straight in front it stands still and faces the player, who lies toward -z.
        Assert.Equal(Vector3.zero, body.m_moveDir);
        Assert.True(wolf.transform.forward.z < -0.99f);

        // At 1 m it is too close and steps away along +z.
        wolf.transform.position = Origin + new Vector3(0f, 0f, 1f);
        Run(0.1f, wolf);
        Assert.True(body.m_moveDir.z > 0.99f);
    }

    [Fact]
    public void ChargerNeverRepositions()
    {
        // A humanoid holding a weapon with an AI range of 2–4 m stands 2.5 m away, inside that
        // range; it neither repositions nor moves.
        MonsterAI brute = Creature<Humanoid>("Brute", 0f, -2.5f);
        Humanoid body = (Humanoid)brute.GetComponent<Character>();
        body.m_inventory.m_items.Add(new ItemDrop.ItemData { m_shared = { m_aiAttackRangeMin = 2f, m_aiAttackRange = 4f } });
        body.m_currentWeapon = body.m_inventory.m_items[0];
        brute.m_timeSinceAttacking = 0f;
        Run(0.1f, brute);
        Assert.False(AiState.Get(brute).Repositioning);
        Assert.Equal(Vector3.zero, body.m_moveDir);
    }

    [Fact]
    public void FlyerRetreatsToTheRetreatDistanceInFrontAndAboveTheRoof()
    {
        Player.transform.position = Origin + new Vector3(0f, 5f, 0f);
        // An 80 × 80 m slab on the piece layer, from height 4 to 5, forms a roof under the player
        // standing at 5.
        Physics.colliders.Add(new BoxCollider { min = Origin + new Vector3(-40f, 4f, -40f), max = Origin + new Vector3(40f, 5f, 40f), layer = LayerMask.NameToLayer("piece") });
        MonsterAI squito = Creature("Deathsquito", 0.5f, -1f);
        squito.GetComponent<Character>().m_flying = true;
        squito.transform.position += Vector3.up * 5f;
        squito.m_timeSinceAttacking = -10f;
        Run(8f, squito);
        // For a 6 m retreat distance the accepted band is 6 × 0.9 − 1.6 = 3.8 m to 6 × 1.2 + 1.6 =
        // 8.8 m; the flyer must also stay within 100° of the player's facing and more than 3 m
        // above the roof top.
        Assert.InRange(Distance(squito), 6f * 0.9f - 1.6f, 6f * 1.2f + 1.6f);
        Assert.True(Bearing(squito.transform.position) < 100f);
        Assert.True(squito.transform.position.y > 8f);
    }

    [Fact]
    public void HoverModeStopsTheFlyersCircling()
    {
        Set("2 - Circling", "FlyingAfterAttack", FlyingMode.Hover);
        MonsterAI bat = Creature("Bat", 0f, 3f);
        bat.GetComponent<Character>().m_flying = true;
        bat.m_timeSinceAttacking = 0f;
        Run(0.1f, bat);
        // Hover clears the game's circle-while-charging flag for the flyer, and it holds still.
        Assert.False(bat.m_circulateWhileChargingFlying);
        Assert.Equal(Vector3.zero, bat.GetComponent<Character>().m_moveDir);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PeriodicCirclingIsSuppressedOnlyWhenSet(bool suppressed)
    {
        Set("2 - Circling", "NoPeriodicCircling", suppressed);
        MonsterAI wolf = Creature("Wolf", 0f, 6f);
        // With the pause timer at 11, the wolf 6 m in front heads straight at the player (-z) only
        // when periodic circling is suppressed.
        wolf.m_pauseTimer = 11f;
        Run(0.1f, wolf);
        bool closingIn = wolf.GetComponent<Character>().m_moveDir.z < -0.99f;
        Assert.Equal(suppressed, closingIn);
    }

    [Fact]
    public void UnarmedHumanoidBacksOffBeyondItsMinimumRangeBeforeItsRunUp()
    {
        MonsterAI goblin = Creature<Humanoid>("Goblin", 0f, 2f);
        Humanoid body = (Humanoid)goblin.GetComponent<Character>();
        // The item goes into the inventory but is never equipped, so the goblin is unarmed; its 4
        // m minimum range is past the 2 m it starts at.
        body.m_inventory.m_items.Add(new ItemDrop.ItemData { m_shared = { m_aiAttackRangeMin = 4f, m_aiAttackRange = 6f } });
        goblin.m_updateWeaponTimer = 10f;
        // After 0.2 s the run-up is pending and no attack has started; 0.5 s later the goblin is
        // at least 4.5 m off and has attacked once.
        Run(0.2f, goblin);
        Assert.True(AiState.Get(goblin).RunUpPending);
        Assert.Equal(0, goblin.m_attacks);
        Run(0.5f, goblin);
        Assert.True(Distance(goblin) >= 4.5f);
        Assert.Equal(1, goblin.m_attacks);
    }

    [Fact]
    public void StuckBackOffIsLeftToTheGame()
    {
        Set("1 - General", "DebugLog", true);
        MonsterAI goblin = Creature<Humanoid>("Goblin", 0f, 2f);
        Humanoid body = (Humanoid)goblin.GetComponent<Character>();
        // With zero run speed the back-off can't gain ground; within 2.5 s this is logged and the
        // pending run-up is dropped.
        body.m_runSpeed = 0f;
        body.m_inventory.m_items.Add(new ItemDrop.ItemData { m_shared = { m_aiAttackRangeMin = 4f } });
        goblin.m_updateWeaponTimer = 10f;
        Run(2.5f, goblin);
        Assert.Contains(Log, line => line.Contains("Goblin can't back off for a run-up"));
        Assert.False(AiState.Get(goblin).RunUpPending);
    }
}
