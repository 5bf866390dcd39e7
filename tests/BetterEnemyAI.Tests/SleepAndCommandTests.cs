/*
 * Checks that a creature being tamed stops keeping the player from sleeping. It also checks the
 * bea_creatures console command, which lists nearby creatures with the reason each is or isn't
 * affected.
 */
using Xunit;

namespace BetterEnemyAI.Tests;

public class SleepAndCommandTests : Scene
{
    /// <summary>
    /// Only a creature with a Tameable, tameness above zero, not hungry and not yet tamed stops
    /// counting, and only while TamingDoesntBlockSleep is on.
    /// </summary>
    [Theory]
    [InlineData("being tamed", false)]
    [InlineData("setting off", true)]
    [InlineData("hungry", true)]
    [InlineData("no tameness", true)]
    [InlineData("tamed", false)]
    [InlineData("wild", true)]
    public void OnlyCreaturesBeingTamedStopBlockingSleep(string creature, bool blocksSleep)
    {
        if (creature == "setting off") Set("1 - General", "TamingDoesntBlockSleep", false);
        MonsterAI boar = Creature("Boar", 0f, 5f);
        Character body = boar.GetComponent<Character>();
        body.m_tamed = creature == "tamed";
        if (body.m_tamed) body.m_faction = Character.Faction.Players;
        if (creature != "wild")
        {
            Tameable tameable = body.gameObject.AddComponent<Tameable>();
            tameable.m_tameness = creature == "no tameness" ? 0 : 40;
            tameable.m_hungry = creature == "hungry";
        }
        // Puts the last-targeted time out of reach, so only targeting during the 0.3 s run can
        // count.
        Player.m_lastTargetedTime = float.NegativeInfinity;
        Run(0.3f, boar);
        Assert.Equal(blocksSleep, Player.EnemiesNearby());
    }

    [Fact]
    public void ConsoleCommandListsNearbyCreaturesWithTheirReasons()
    {
        Terminal console = new UnityEngine.GameObject("Console").AddComponent<Terminal>();
        Set("1 - General", "ExcludedCreatures", "Neck");
        Set("4 - Per creature", "CreatureOverrides", "Troll: MaxChaseDistance=80; Greyling: Enabled=false");
        Creature("Wolf", 1f, 1f);
        Creature("Wolf", 2f, 1f).GetComponent<Character>().m_tamed = true;
        Creature("Troll", 3f, 3f);
        Creature("Neck", -3f, 3f);
        Creature("Greyling", -4f, 3f);
        Creature("Eikthyr", 0f, 8f).GetComponent<Character>().m_boss = true;
        Creature("IoV_HafdisDuelist", 0f, -8f);
        Creature("Boar", 40f, 0f);

        // An argument that isn't a number gives the 40 m default; the boar exactly 40 m away is
        // listed, and rows are sorted by name with a count for each name.
        console.TryRunCommand("bea_creatures abc");
        Assert.Equal(new[] { "Creatures within 40 m:", "  Boar x1 - affected", "  Eikthyr x1 - boss, not affected",
            "  Greyling x1 - turned off in CreatureOverrides", "  IoV_HafdisDuelist x1 - driven by another mod, not affected",
            "  Neck x1 - excluded", "  Troll x1 - affected, has CreatureOverrides", "  Wolf x2 - friendly, not affected" }, console.m_output);

        console.m_output.Clear();
        Set("1 - General", "Enabled", false);
        // A radius of 2.5 m prints as 3 m and keeps both wolves (about 1.4 and 2.2 m away) but not
        // the troll at about 4.2 m; with the mod off, "mod is off" replaces every other reason.
        console.TryRunCommand("bea_creatures 2.5");
        Assert.Equal(new[] { "Creatures within 3 m:", "  Wolf x2 - mod is off" }, console.m_output);

        console.m_output.Clear();
        // A radius of 0.4 prints as 0 m with no creatures; with no local player, the command only
        // asks the user to join a world.
        console.TryRunCommand("bea_creatures 0.4");
        Player.m_localPlayer = null;
        console.TryRunCommand("bea_creatures");
        Assert.Equal(new[] { "No creatures within 0 m.", "Join a world first." }, console.m_output);
    }
}
