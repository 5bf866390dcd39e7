/*
 * Test helpers: loads the plug-in once the way the loader does, puts every settings entry back to
 * its default before each test, and builds each test's scene far from the others.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterEnemyAI.Tests;

public class Scene
{
    internal static readonly Plugin Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    internal static readonly List<string> Log = new();
    private static float nextX;

    public readonly Vector3 Origin;
    public readonly Player Player;

    static Scene() => ManualLogSource.LogEvent += Log.Add;

    public Scene()
    {
        ZNet.instance = null;
        foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            object? value = field.GetValue(null);
            (value as ISynced)?.ClearServer();
            object? entry = value is ISynced ? value.GetType().GetField("Entry")!.GetValue(value) : value as ConfigEntryBase;
            entry?.GetType().GetProperty("Value")!.SetValue(entry, ((ConfigEntryBase)entry).DefaultValue);
        }
        MessageHud.instance = null;
        ZoneSystem.instance.m_groundHeight = 0f;
        Log.Clear();
        nextX += 1000f;
        Origin = new Vector3(nextX, 0f, 0f);
        Player = Spawn<Player>("Player", 0f, 0f);
        Player.m_localPlayer = Player;
    }

    public static void Set<T>(string section, string key, T value) => ((ConfigEntry<T>)Plugin.Config[section, key]).Value = value;

    public T Spawn<T>(string name, float x, float z) where T : Character
    {
        GameObject go = new(name);
        go.transform.position = Origin + new Vector3(x, 0f, z);
        return go.AddComponent<T>();
    }

    public MonsterAI Creature(string name, float x, float z) => Creature<Character>(name, x, z);

    public MonsterAI Creature<T>(string name, float x, float z) where T : Character =>
        Spawn<T>(name + "(Clone)", x, z).gameObject.AddComponent<MonsterAI>();

    /// <summary>Plays the game for the given seconds in 0.1 s frames: AI update, then motion.</summary>
    public static void Run(float seconds, params MonsterAI[] ais)
    {
        for (int frame = 0; frame < Math.Round(seconds * 10f); frame++)
        {
            Time.Advance(0.1f);
            foreach (MonsterAI ai in ais)
            {
                ai.UpdateAI(0.1f);
                ai.GetComponent<Character>().UpdateMotion(0.1f);
            }
        }
    }

    /// <summary>Degrees of pos around the player from where the player faces (+z).</summary>
    public float Bearing(Vector3 pos) => Mathf.Abs(Mathf.Atan2(pos.x - Player.transform.position.x, pos.z - Player.transform.position.z) * Mathf.Rad2Deg);

    public float Distance(MonsterAI ai) => Utils.DistanceXZ(ai.transform.position, Player.transform.position);
}
