/*
 * Checks setting sync between a server ZNet and a client ZNet built in the same process. While
 * connected the client uses the server's values, and after leaving it uses its own. The server
 * pushes its edits, and a version mismatch is warned about once on each side. Both peers share one
 * set of config entries here, so what a read returns depends on ZNet.instance and on what the
 * server has sent.
 */
using UnityEngine;
using Xunit;

namespace BetterEnemyAI.Tests;

public class SyncTests : Scene
{
    private readonly ZNet server, client;

    public SyncTests()
    {
        server = new GameObject("Server").AddComponent<ZNet>();
        server.m_isServer = true;
        client = new GameObject("Client").AddComponent<ZNet>();
        client.m_uid = 7;
        client.m_playerName = "Ann";
    }

    [Fact]
    public void ClientUsesTheHostsValuesUntilItLeavesAndGetsTheHostsEdits()
    {
        Set("3 - Chase", "MaxChaseDistance", 80f);
        Set("2 - Circling", "FlyingAfterAttack", FlyingMode.Hover);
        // Values set before connecting are what the client receives; its local edits afterwards
        // don't change what it reads.
        ZNet.Connect(server, client);
        ZNet.instance = client;
        Set("3 - Chase", "MaxChaseDistance", 30f);
        Set("2 - Circling", "FlyingAfterAttack", FlyingMode.Vanilla);
        Assert.Equal(80f, BetterEnemyAI.Plugin.MaxChaseDistance.Value);
        Assert.Equal(FlyingMode.Hover, BetterEnemyAI.Plugin.FlyingAfterAttack.Value);

        ZNet.instance = server;
        Set("3 - Chase", "MaxChaseDistance", 45f);
        Assert.Equal(45f, BetterEnemyAI.Plugin.MaxChaseDistance.Value);

        // After 21 s no warning about a peer lacking the plug-in appears, so the handshake has
        // completed.
        Time.Advance(21f);
        Assert.DoesNotContain(Log, line => line.Contains("doesn't have BetterEnemyAI"));
        ZNet.instance = client;
        Set("2 - Circling", "FlyingAfterAttack", FlyingMode.Hover);
        Assert.Equal(FlyingMode.Vanilla, BetterEnemyAI.Plugin.FlyingAfterAttack.Value);
        // Leaving the server drops the server's values, and the client's own Hover shows.
        client.OnDestroy();
        Assert.Equal(FlyingMode.Hover, BetterEnemyAI.Plugin.FlyingAfterAttack.Value);
    }

    [Fact]
    public void VersionMismatchIsWarnedOnceAndBadValuesAreSkipped()
    {
        new GameObject("Hud").AddComponent<MessageHud>();
        ZNet.Connect(server, client);
        ZNet.instance = client;
        for (int i = 0; i < 2; i++)
        {
            // The packet holds a version, a count, and that many section/key and value pairs; it
            // is sent twice so the single mismatch warning can be checked.
            ZPackage pkg = new();
            pkg.Write("1.5.4");
            pkg.Write(3);
            pkg.Write("3 - Chase/MaxChaseDistance");
            pkg.Write("12");
            pkg.Write("3 - Chase/GiveUpWhenUnreachableSeconds");
            pkg.Write("soon");
            pkg.Write("9 - Gone/Old");
            pkg.Write("1");
            server.GetPeers()[0].m_rpc.Invoke("BetterEnemyAI_Config", pkg);
        }
        Assert.Equal(12f, BetterEnemyAI.Plugin.MaxChaseDistance.Value);
        // The unreadable value is skipped and the 6 s default stays; the unknown key is ignored.
        Assert.Equal(6f, BetterEnemyAI.Plugin.GiveUpWhenUnreachable.Value);
        Assert.Contains(Log, line => line.Contains("Could not apply server value for 3 - Chase/GiveUpWhenUnreachableSeconds"));
        Assert.Single(Log.FindAll(line => line.Contains("server has 1.5.4, you have 1.5.5")));
        Time.Advance(1f);
        // After the time advances, the mismatch notice has reached the HUD exactly once.
        Time.Advance(3f);
        Assert.Equal(new[] { "BetterEnemyAI version mismatch: server has 1.5.4, you have 1.5.5." }, MessageHud.instance!.m_shown);

        ZNet.instance = server;
        // On the server side, a client announcing a newer version produces a notice naming that
        // client's player.
        client.GetPeers()[0].m_rpc.Invoke("BetterEnemyAI_Hello", "1.5.6");
        Assert.Contains("Ann has BetterEnemyAI 1.5.6, the server has 1.5.5.", MessageHud.instance.m_shown);
        client.OnDestroy();
    }
}
