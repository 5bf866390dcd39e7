/*
 * Checks when a chasing creature drops the player and what happens after each give-up. The
 * triggers tested here are losing sight, a stretch without combat, straying too far, and having no
 * path to the player. Each test spawns a creature and runs one frame so it targets the player. It
 * then changes view range, height or position and plays on. The asserts read the target, the alert
 * flag, the game's update-target timer and the per-creature AiState. All settings start at their
 * defaults, so the timings asserted here follow those defaults.
 */
using UnityEngine;
using Xunit;

namespace BetterEnemyAI.Tests;

public class ChaseTests : Scene
{
    [Fact]
    public void UnsensedTargetIsGivenUpIgnoredAndTheCreatureWalksBack()
    {
        MonsterAI troll = Creature("Troll", 0f, -15f);
        Run(0.1f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
        // With no view range the troll can't see the player, and the assertions show it gives up
        // within the next 10.1 s.
        troll.m_viewRange = 0f;
        Run(10.1f, troll);
        Assert.Null(troll.GetTargetCreature());
        Assert.False(troll.IsAlerted());
        // The upper bound is the ignore time set at the give-up, as in the last test where a 20 s
        // setting gives 19.5–20; the half-second margin covers frames run after it.
        Assert.InRange(troll.m_updateTargetTimer, 7.5f, 8f);
        Assert.True(AiState.Get(troll).Returning);
        troll.m_viewRange = 30f;
        // Runs at most 60 frames (6 s) and stops as soon as the walk back ends; the view range is
        // back to 30 m, yet the target stays empty because the player is still ignored.
        for (int frame = 0; frame < 60 && AiState.Get(troll).Returning; frame++) Run(0.1f, troll);
        Assert.Null(troll.GetTargetCreature());
        // Ends within 2.2 m of its spawn point, 15 m behind the player.
        Assert.True(Utils.DistanceXZ(troll.transform.position, Origin + new Vector3(0f, 0f, -15f)) <= 2.2f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GiveUpReasonsGoToTheLogOnlyWithDebugLog(bool debugLog)
    {
        Set("1 - General", "DebugLog", debugLog);
        // Turns off the walk back so that only the log line differs between the two cases.
        Set("3 - Chase", "ReturnAfterGiveUp", false);
        MonsterAI troll = Creature("Troll", 0f, -15f);
        Run(0.1f, troll);
        troll.m_viewRange = 0f;
        Run(10.1f, troll);
        Assert.False(AiState.Get(troll).Returning);
        Assert.Equal(debugLog, Log.Exists(l => l.EndsWith("Troll gave up the chase: couldn't see or hear the target")));
    }

    [Fact]
    public void CombatThatStopsEndsTheChase()
    {
        Set("1 - General", "DebugLog", true);
        // Zero switches off the unreachable rule, leaving the no-combat rule as the only way to
        // drop the raised player.
        Set("3 - Chase", "GiveUpWhenUnreachableSeconds", 0f);
        Player.transform.position += Vector3.up * 3f;
        MonsterAI troll = Creature("Troll", 0f, -5f);
        // The player 3 m up can't be fought; the target is kept through 19 s and is gone by 21 s,
        // matching the 20 s in the log line.
        Run(19f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
        Run(2f, troll);
        Assert.Null(troll.GetTargetCreature());
        Assert.Contains(Log, l => l.EndsWith("Troll gave up the chase: no combat for 20 s"));
    }

    [Fact]
    public void StrayingTooFarEndsTheChaseExceptWhileFighting()
    {
        MonsterAI troll = Creature("Troll", 0f, -15f);
        Run(0.1f, troll);
        // Moving both by 70 m keeps them together but puts the troll 70 m from where it spawned,
        // past the 60 m default chase distance.
        Player.transform.position += new Vector3(0f, 0f, 70f);
        troll.transform.position += new Vector3(0f, 0f, 70f);
        // A troll just hurt counts as fighting and keeps the target; once 10 s have passed since
        // the hit, it drops it.
        troll.m_timeSinceHurt = 0f;
        Run(0.1f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
        troll.m_timeSinceHurt = 10f;
        Run(0.1f, troll);
        Assert.Null(troll.GetTargetCreature());
    }

    [Fact]
    public void UnreachableTargetIsGivenUpAndSkippedUntilAPathExists()
    {
        Player.transform.position += Vector3.up * 3f;
        MonsterAI troll = Creature("Troll", 0f, -10f);
        // Under the default 6 s unreachable limit, the target is kept through 6 s and dropped by 8
        // s.
        Run(6f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
        Run(2f, troll);
        Assert.Null(troll.GetTargetCreature());
        Assert.Same(Player, AiState.Get(troll).GaveUpOn);
        // Another 10 s, well past the ignore time, still brings no target, and the player's own
        // skip flag is untouched, so the skip lives in the creature's state.
        Run(10f, troll);
        Assert.Null(troll.GetTargetCreature());
        Assert.False(Player.m_aiSkipTarget);

        // With the player back at ground level a path exists, and the troll takes the target again
        // within 2 s.
        Player.transform.position -= Vector3.up * 3f;
        Run(2f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
    }

    [Fact]
    public void PlayerBuildingsKeepStructureAttackersOnTheChase()
    {
        // Same raised player, but with a Piece 3 m from it; the troll keeps the target for 10 s,
        // past the 6 s that dropped it without the wall.
        Player.transform.position += Vector3.up * 3f;
        GameObject wall = new("Wall");
        wall.transform.position = Origin + new Vector3(3f, 0f, 0f);
        wall.AddComponent<Piece>();
        MonsterAI troll = Creature("Troll", 0f, -10f);
        Run(10f, troll);
        Assert.Same(Player, troll.GetTargetCreature());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RaidMonstersAreOnlyStoppedWhenAllowedAndKeepHunting(bool allowed)
    {
        Set("1 - General", "AffectRaidMonsters", allowed);
        MonsterAI raider = Creature("Troll", 0f, -15f);
        raider.m_huntPlayer = true;
        Run(0.1f, raider);
        raider.m_viewRange = 0f;
        Run(10.1f, raider);
        // The target is dropped only when raid monsters are affected; either way the creature
        // stays alerted and doesn't walk back.
        Assert.Equal(allowed, raider.GetTargetCreature() == null);
        Assert.True(raider.IsAlerted());
        Assert.False(AiState.Get(raider).Returning);
    }

    [Fact]
    public void GameDroppingTheTargetKeepsTheLongerIgnoreTimeAndWalksBack()
    {
        // Both plug-in timers are off, so only the game's own loss of the target ends the chase;
        // the ignore timer then holds the 20 s setting.
        Set("3 - Chase", "GiveUpWhenNotSensedSeconds", 0f);
        Set("3 - Chase", "GiveUpWhenNoCombatSeconds", 0f);
        Set("3 - Chase", "IgnoreAfterGiveUpSeconds", 20f);
        MonsterAI troll = Creature("Troll", 0f, -15f);
        Run(0.1f, troll);
        troll.m_viewRange = 0f;
        Run(30.1f, troll);
        Assert.Null(troll.GetTargetCreature());
        Assert.InRange(troll.m_updateTargetTimer, 19.5f, 20f);
        Assert.True(AiState.Get(troll).Returning);
    }
}
