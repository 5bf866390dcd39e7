/*
 * Makes the host's config values take precedence over each client's own. Every Synced<T> adds
 * itself to ConfigSync's list when constructed. Once a player's peer info reaches the server, the
 * server packs a version string and each key with its serialized value. The client stores each
 * recognized value as an override that Value returns until that session's ZNet is destroyed, and
 * then answers with a hello carrying its version. The server warns about version mismatches, and
 * about players who send no hello within 20 seconds, and resends everything whenever the host
 * edits a value locally.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/*
 * Server-authoritative settings.
 *
 * The host's values are handed out on connect and used instead of the local ones.
 */
namespace BetterEnemyAI
{
    /// <summary>A config entry whose value comes from the host once one has been received.</summary>
    public class Synced<T> : ISynced
    {
        public readonly ConfigEntry<T> Entry;
        /// <summary>
        /// Listeners are told whenever the effective Value may have changed: a local edit, a server
        /// value arriving, or a server value being dropped.
        /// </summary>
        public event Action Changed;
        private bool hasServerValue;
        private T serverValue;

        public Synced(ConfigEntry<T> entry)
        {
            Entry = entry;
            // A local edit notifies listeners and, on the host, pushes the new values to connected
            // players. On a client, Value keeps returning the server's value while one is held.
            entry.SettingChanged += (_, __) => { RaiseChanged(); ConfigSync.OnLocalChanged(); };
            ConfigSync.Register(this);
        }

        public T Value => hasServerValue ? serverValue : Entry.Value;

        public string Key => Entry.Definition.Section + "/" + Entry.Definition.Key;

        /// <summary>
        /// This sends the local entry, which on the host is the value being shared. A value
        /// received from a server is never forwarded.
        /// </summary>
        public string Serialize() => TomlTypeConverter.ConvertToString(Entry.Value, typeof(T));

        public void ApplyServer(string text)
        {
            // If the conversion throws, neither serverValue nor the flag is assigned, so the
            // previous effective value stays; OnConfig catches and logs the exception.
            serverValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            hasServerValue = true;
            RaiseChanged();
        }

        public void ClearServer()
        {
            // Without a server value there is nothing to revert, so listeners are not woken.
            if (!hasServerValue)
            {
                return;
            }
            hasServerValue = false;
            RaiseChanged();
        }

        private void RaiseChanged() => Changed?.Invoke();
    }

    internal static class ConfigSync
    {
        private const string ConfigRpc = "BetterEnemyAI_Config";
        private const string HelloRpc = "BetterEnemyAI_Hello";
        private const float HelloTimeout = 20f;

        private static readonly List<ISynced> settings = new List<ISynced>();
        /// <summary>
        /// Holds the ids of players who answered with a hello in this session; CheckHello reads it.
        /// </summary>
        private static readonly HashSet<long> peersWithMod = new HashSet<long>();
        private static bool warnedMismatch;

        internal static void Register(ISynced setting) => settings.Add(setting);

        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        internal static void OnLocalChanged()
        {
            if (!IsServer)
            {
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // A peer without an rpc or with id 0 has not delivered its peer info yet;
                // PeerInfoPatch sends to it once that info arrives.
                if (peer.m_rpc != null && peer.m_uid != 0)
                {
                    Send(peer);
                }
            }
        }

        private static void Send(ZNetPeer peer)
        {
            ZPackage pkg = new ZPackage();
            // The package holds the version string, the entry count, then a key string and a value
            // string per entry. OnConfig must read them in exactly this order.
            pkg.Write(Plugin.Version);
            pkg.Write(settings.Count);
            foreach (ISynced setting in settings)
            {
                pkg.Write(setting.Key);
                pkg.Write(setting.Serialize());
            }
            peer.m_rpc.Invoke(ConfigRpc, pkg);
        }

        private static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            string serverVersion = pkg.ReadString();
            int count = pkg.ReadInt();
            Dictionary<string, string> values = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                values[key] = pkg.ReadString();
            }

            // Only locally registered keys are applied. Keys unknown to this build are ignored,
            // and settings the host did not send keep their current value.
            foreach (ISynced setting in settings)
            {
                string text;
                if (!values.TryGetValue(setting.Key, out text))
                {
                    continue;
                }
                try { setting.ApplyServer(text); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Could not apply server value for {setting.Key}: {ex.Message}"); }
            }
            Plugin.Log.LogInfo("Using the server's BetterEnemyAI settings.");

            if (serverVersion != Plugin.Version && !warnedMismatch)
            {
                warnedMismatch = true;
                string message = $"BetterEnemyAI version mismatch: server has {serverVersion}, you have {Plugin.Version}.";
                Plugin.Log.LogWarning(message);
                Plugin.Instance.StartCoroutine(WarnOnceInGame(message, ZNet.instance));
            }
            // The reply is sent even on a mismatch, so the host records this player as having the
            // mod.
            rpc.Invoke(HelloRpc, Plugin.Version);
        }

        private static IEnumerator WarnOnceInGame(string message, ZNet session)
        {
            // Polls once a second until a player and a HUD exist, so the notice is not lost during
            // loading. It gives up after 180 s, or if the ZNet instance differs from the one that
            // received the settings.
            float giveUpAt = Time.time + 180f;
            while (Player.m_localPlayer == null || MessageHud.instance == null)
            {
                if (Time.time > giveUpAt || ZNet.instance != session)
                {
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            // The session is checked again after the pause, because it may have ended during it.
            yield return new WaitForSeconds(3f);
            if (ZNet.instance == session && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
        }

        private static void OnHello(ZRpc rpc, string clientVersion)
        {
            ZNetPeer peer = FindPeer(rpc);
            if (peer == null || peer.m_uid == 0)
            {
                return;
            }
            peersWithMod.Add(peer.m_uid);
            if (clientVersion != Plugin.Version)
            {
                Warn($"{peer.m_playerName} has BetterEnemyAI {clientVersion}, the server has {Plugin.Version}.");
            }
        }

        private static IEnumerator CheckHello(ZNetPeer peer)
        {
            yield return new WaitForSeconds(HelloTimeout);
            // only complain if that player is still around and still hasn't answered
            if (ZNet.instance != null && ZNet.instance.GetPeers().Contains(peer) && !peersWithMod.Contains(peer.m_uid))
            {
                Warn($"{peer.m_playerName} doesn't have BetterEnemyAI installed. Enemies near them will behave like vanilla.");
            }
        }

        private static ZNetPeer FindPeer(ZRpc rpc)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (ReferenceEquals(peer.m_rpc, rpc))
                {
                    return peer;
                }
            }
            return null;
        }

        private static void Warn(string message)
        {
            Plugin.Log.LogWarning(message);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
        }

        // A new connection: the server listens for the client's hello, the client for the settings.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class NewConnectionPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                if (__instance.IsServer())
                {
                    __0.m_rpc.Register<string>(HelloRpc, ConfigSync.OnHello);
                    return;
                }
                __0.m_rpc.Register<ZPackage>(ConfigRpc, ConfigSync.OnConfig);
            }
        }

        // The peer is known once its info has arrived; send it the settings then.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static class PeerInfoPatch
        {
            private static void Postfix(ZNet __instance, ZRpc __0)
            {
                if (!__instance.IsServer())
                {
                    return;
                }
                ZNetPeer peer = ConfigSync.FindPeer(__0);
                if (peer == null || peer.m_uid == 0)
                {
                    return;
                }
                // The player has to confirm again that they have the mod.
                ConfigSync.peersWithMod.Remove(peer.m_uid);
                ConfigSync.Send(peer);
                Plugin.Instance.StartCoroutine(ConfigSync.CheckHello(peer));
            }
        }

        // The session ends: drop the host's values.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class LeavePatch
        {
            private static void Postfix()
            {
                // Each setting that held a host value raises Changed here, so listeners fall back
                // to the local config.
                foreach (ISynced setting in settings)
                {
                    setting.ClearServer();
                }
                peersWithMod.Clear();
                warnedMismatch = false;
            }
        }
    }
}
