/*
 * Checks which creatures the plug-in takes over, and that a creature it stops affecting goes back
 * to the game's own behaviour with the game's values restored.
 */
using Xunit;

namespace BetterEnemyAI.Tests;

public class GateTests : Scene
{
    /// <summary>A wolf in a recharge pause is left to the game's own circling when a rule rejects it.</summary>
    [Fact]
    public void RejectedCreatureKeepsTheGamesCirclingAndGetsItsValuesBack()
    {
        MonsterAI wolf = Creature("Wolf", 0f, -3f);
        wolf.m_timeSinceAttacking = 0f;
        Run(0.1f, wolf);
        // While the wolf is affected its circle interval is held at 0; once excluded, the interval
        // is back to 10 and the game moves it again.
        Assert.Equal(0f, wolf.m_circleTargetInterval);

        Set("1 - General", "ExcludedCreatures", "wolf");
        Run(0.1f, wolf);
        Assert.Equal(10f, wolf.m_circleTargetInterval);
        Assert.NotEqual(UnityEngine.Vector3.zero, wolf.GetComponent<Character>().m_moveDir);
    }

    [Theory]
    [InlineData("on", true)]
    [InlineData("mod off", false)]
    [InlineData("tamed", false)]
    [InlineData("player faction", false)]
    [InlineData("boss", false)]
    [InlineData("boss allowed", true)]
    [InlineData("IOV_einherjar3", false)]
    [InlineData("IoV_HafdisDuelist", false)]
    [InlineData("iov_hafdisduelist", true)]
    [InlineData("excluded", false)]
    [InlineData("Enabled=false", false)]
    public void RulesDecideWhoIsAffected(string rule, bool affected)
    {
        // Names starting with IoV in any case are spawned as given, and the other rows use a Wolf;
        // the IOV_ and IoV_ names count as another mod's creatures, while the all-lowercase name
        // is affected.
        string name = rule.StartsWith("IoV", System.StringComparison.OrdinalIgnoreCase) ? rule : "Wolf";
        MonsterAI ai = Creature(name, 0f, 5f);
        Character wolf = ai.GetComponent<Character>();
        if (rule == "mod off") Set("1 - General", "Enabled", false);
        if (rule == "tamed") wolf.m_tamed = true;
        if (rule == "player faction") wolf.m_faction = Character.Faction.Players;
        // Every boss row sets the flag, but only the row that also allows bosses is affected.
        if (rule.StartsWith("boss")) wolf.m_boss = true;
        if (rule == "boss allowed") Set("1 - General", "AffectBosses", true);
        // The exclusion list matches this Wolf against WOLF, which follows a comma and a space.
        if (rule == "excluded") Set("1 - General", "ExcludedCreatures", "Boar, WOLF");
        if (rule == "Enabled=false") Set("4 - Per creature", "CreatureOverrides", "wolf: Enabled=false");
        Assert.Equal(affected, BetterEnemyAI.Plugin.Affects(wolf, AiState.Get(ai)));
    }
}
