/*
 * The example host. It does what the loader does, creating the plug-in's component so Awake binds
 * the settings and applies the patches, and then plays a few short scenes in the stand-in game so
 * each job of the plug-in shows in the output.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

BetterEnemyAI.Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<BetterEnemyAI.Plugin>();
Console.WriteLine($"Loaded {BetterEnemyAI.Plugin.ModName} {BetterEnemyAI.Plugin.Version}; patched: " +
    string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name)));
((ConfigEntry<bool>)plugin.Config["1 - General", "DebugLog"]).Value = true;

Terminal console = new GameObject("Console").AddComponent<Terminal>();
new GameObject("Hud").AddComponent<MessageHud>();
Player player = Spawn<Player>("Player", 0f, 0f);
Player.m_localPlayer = player;

Console.WriteLine("\n# Circling: a wolf that ends up behind the player walks back to its front instead of circling");
(Character wolf, MonsterAI wolfAi) = Creature<Character>("Wolf(Clone)", 0f, -3f);
wolfAi.m_timeSinceAttacking = 0f;
player.transform.forward = Vector3.forward;
Run(1f, wolfAi);
Console.WriteLine($"Wolf is now at {wolf.transform.position}, in front of the player facing +z");

Console.WriteLine("\n# Circling: a deathsquito backs off to the retreat distance after its attack");
(Character squito, MonsterAI squitoAi) = Creature<Character>("Deathsquito(Clone)", 1f, 1f);
squito.m_flying = true;
squitoAi.m_timeSinceAttacking = 0f;
Run(2f, squitoAi);
Console.WriteLine($"Deathsquito is {Utils.DistanceXZ(squito.transform.position, player.transform.position):0.0} m away");

Console.WriteLine("\n# Console: bea_creatures 20 (a tamed boar and a boss troll near the player as well)");
Creature<Character>("Boar(Clone)", 2f, 2f).character.m_tamed = true;
Creature<Character>("Troll(Clone)", -2f, 2f).character.m_boss = true;
console.TryRunCommand("bea_creatures 20");

Console.WriteLine("\n# Sleep: a boar being tamed next to the player doesn't stop it sleeping");
player.transform.position = new Vector3(500f, 0f, 0f);
(Character boar, MonsterAI boarAi) = Creature<Character>("Boar(Clone)", 502f, 0f);
Tameable taming = boar.gameObject.AddComponent<Tameable>();
taming.m_tameness = 10;
Run(6f, boarAi);
Console.WriteLine($"Boar targets the player: {boarAi.GetTargetCreature() == player}; enemies nearby: {player.EnemiesNearby()}");
boar.m_dead = true;

Console.WriteLine("\n# Chase: a greydwarf gives up on a player standing on a rock and walks back");
player.transform.position = new Vector3(1000f, 3f, 0f);
(Character dwarf, MonsterAI dwarfAi) = Creature<Character>("Greydwarf(Clone)", 1000f, -20f);
Run(12f, dwarfAi);
Console.WriteLine($"Greydwarf target: {(dwarfAi.GetTargetCreature() == null ? "none" : "player")}, at {dwarf.transform.position}");
Run(10f, dwarfAi);
Console.WriteLine($"10 s later it still leaves the player alone: target {(dwarfAi.GetTargetCreature() == null ? "none" : "player")}, at {dwarf.transform.position}");

Console.WriteLine("\n# Config sync: a host shares its settings with a joining client");
ZNet server = new GameObject("Server").AddComponent<ZNet>();
server.m_isServer = true;
ZNet client = new GameObject("Client").AddComponent<ZNet>();
client.m_uid = 42;
client.m_playerName = "Client";
ZNet.Connect(server, client);
ZNet.instance = server;
BetterEnemyAI.Plugin.MaxChaseDistance.Entry.Value = 80f;
ZNet.instance = client;
BetterEnemyAI.Plugin.MaxChaseDistance.Entry.Value = 30f;
Console.WriteLine($"Client's own MaxChaseDistance is 30, in use: {BetterEnemyAI.Plugin.MaxChaseDistance.Value}");
client.OnDestroy();
Console.WriteLine($"After leaving, in use: {BetterEnemyAI.Plugin.MaxChaseDistance.Value}");

static T Spawn<T>(string name, float x, float z) where T : Character
{
    GameObject go = new(name);
    go.transform.position = new Vector3(x, 0f, z);
    return go.AddComponent<T>();
}

static (Character character, MonsterAI ai) Creature<T>(string name, float x, float z) where T : Character
{
    T character = Spawn<T>(name, x, z);
    return (character, character.gameObject.AddComponent<MonsterAI>());
}

static void Run(float seconds, params MonsterAI[] ais)
{
    for (float t = 0f; t < seconds; t += 0.1f)
    {
        Time.Advance(0.1f);
        foreach (MonsterAI ai in ais)
        {
            ai.UpdateAI(0.1f);
            ai.GetComponent<Character>().UpdateMotion(0.1f);
        }
    }
}
