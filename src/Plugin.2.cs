/*
 * Declares an interface for values kept under a key, serialized to text and applied or cleared
 * from a server, plus flying modes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    internal interface ISynced
    {
        string Key { get; }
        string Serialize();
        void ApplyServer(string text);
        void ClearServer();
    }

    public enum FlyingMode
    {
        Vanilla,
        HitAndRetreat,
        Hover,
    }
}
