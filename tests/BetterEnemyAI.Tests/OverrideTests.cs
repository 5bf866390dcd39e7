/*
 * Checks parsing of the per-creature override string. Entries are split by ';' and settings by
 * ','. Names and values ignore case, and out-of-range numbers are clamped with a log line. Bad
 * items are logged and skipped, and settings left unset come from the global values.
 */
using Xunit;

namespace BetterEnemyAI.Tests;

public class OverrideTests : Scene
{
    [Fact]
    public void OverridesAreParsedClampedAndFallBackToTheGlobalSettings()
    {
        Set("3 - Chase", "IgnoreAfterGiveUpSeconds", 3f);
        Set("4 - Per creature", "CreatureOverrides", "Wolf: RetreatDistance=80, Chase=Vanilla; Boar: Enabled=off, circling=VANILLA; wolf: flyingafterattack=hover");
        CreatureSettings wolf = CreatureOverrides.Find("WOLF");
        // 80 is past the 50 m top of the range, so it is clamped to 50.
        Assert.Equal(50f, wolf.RetreatDistance);
        Assert.Contains(Log, line => line.Contains("80 is out of range, using 50"));
        // Chase=Vanilla zeroes the four give-up limits and turns chase shortening off; the later
        // lower-case wolf entry adds to the first one rather than replacing it.
        Assert.Equal((0f, 0f, 0f, 0f), (wolf.GiveUpWhenNotSensed, wolf.GiveUpWhenNoCombat, wolf.MaxChaseDistance, wolf.GiveUpWhenUnreachable));
        Assert.False(wolf.ShortensChases);
        Assert.Equal(FlyingMode.Hover, wolf.FlyingAfterAttack);
        Assert.Equal(3f, wolf.IgnoreAfterGiveUp);

        CreatureSettings boar = CreatureOverrides.Find("Boar");
        Assert.False(boar.Enabled);
        Assert.Equal((false, false, FlyingMode.Vanilla), (boar.NoCircleAfterAttack, boar.NoPeriodicCircling, boar.FlyingAfterAttack));
        // A creature with no entry gets the shared Defaults object itself.
        Assert.Same(CreatureSettings.Defaults, CreatureOverrides.Find("Troll"));
    }

    [Fact]
    public void BadEntriesAreWarnedAboutAndSkipped()
    {
        Set("4 - Per creature", "CreatureOverrides",
            "Troll; : Enabled=false; Neck: Speed=2, =1, GroundFrontArc=1,5, FlyingAfterAttack=1, Chase=Fast, Enabled=maybe, FlyingWander=NaN, GroundFrontArc=45");
        // There are nine skipped items, yet the valid ones still apply: the later
        // GroundFrontArc=45 wins, Enabled stays true and MaxChaseDistance falls back to the 60 m
        // global default.
        Assert.Equal(9, Log.FindAll(line => line.Contains("CreatureOverrides: skipped")).Count);
        Assert.Contains(Log, line => line.Contains("skipped 'Neck: Speed=2': unknown setting 'speed'"));
        Assert.Same(CreatureSettings.Defaults, CreatureOverrides.Find("Troll"));
        CreatureSettings neck = CreatureOverrides.Find("Neck");
        Assert.Equal((45f, true), (neck.GroundFrontArc, neck.Enabled));
        Assert.Equal(60f, neck.MaxChaseDistance);
    }

    [Fact]
    public void AiStateRereadsSettingsWhenTheOverridesChange()
    {
        AiState state = AiState.Get(Creature("Wolf", 0f, 5f));
        Assert.Equal("Wolf", state.PrefabName);
        Assert.Same(CreatureSettings.Defaults, state.Settings);
        Set("4 - Per creature", "CreatureOverrides", "Wolf: GroundFrontArc=120");
        // The state reads overrides live, so the new 120° arc shows without building a new state.
        Assert.Equal(120f, state.Settings.GroundFrontArc);
    }
}
