/*
 * Checks what loading the plug-in sets up. A synced setting carries its default, its range and a
 * note that the server's value wins, while a local-only setting has no such note. Harmony patches
 * exactly ten game methods. A second test shows that list settings are parsed again on every edit.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace BetterEnemyAI.Tests;

public class LoadTests : Scene
{
    [Fact]
    public void AwakeBindsSettingsAndAppliesEveryPatch()
    {
        ConfigEntryBase arc = Plugin.Config["2 - Circling", "GroundFrontArc"];
        Assert.Equal(90f, arc.DefaultValue);
        Assert.EndsWith("In multiplayer, the server's value is used.", arc.Description.Description);
        var range = Assert.IsType<AcceptableValueRange<float>>(arc.Description.AcceptableValues);
        Assert.Equal((30f, 180f), (range.MinValue, range.MaxValue));
        ConfigEntryBase debug = Plugin.Config["1 - General", "DebugLog"];
        Assert.Equal(false, debug.DefaultValue);
        Assert.DoesNotContain("server's value", debug.Description.Description);

        // The methods are named as Type.Method and sorted, so the comparison fails whenever the
        // set of patched methods changes.
        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToArray();
        Assert.Equal(new[] { "BaseAI.FindEnemy", "BaseAI.IdleMovement", "BaseAI.RandomMovementArroundPoint", "MonsterAI.UpdateAI", "MonsterAI.UpdateTarget",
            "Player.OnTargeted", "Terminal.InitTerminal", "ZNet.OnDestroy", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo" }, patched.OrderBy(n => n));
    }

    [Fact]
    public void EditingTheListsReparsesThem()
    {
        // Spaces are trimmed, the empty item is skipped and matching ignores case; setting a new
        // list replaces the old one entirely.
        Set("1 - General", "ExcludedCreatures", " Wolf, ,troll");
        Assert.True(BetterEnemyAI.Plugin.IsExcluded("TROLL"));
        Set("1 - General", "ExcludedCreatures", "Boar");
        Assert.False(BetterEnemyAI.Plugin.IsExcluded("Wolf"));

        Set("4 - Per creature", "CreatureOverrides", "Wolf: MaxChaseDistance=5");
        Assert.Equal(5f, CreatureOverrides.Find("wolf").MaxChaseDistance);
    }
}
