using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    /// <summary>A synced config value, with the name under which it is sent.</summary>
    public interface ISynced
    {
        event Action Changed;

        string Key { get; }

        string Serialize();

        void ApplyServer(string text);

        void ClearServer();
    }

    /// <summary>
    /// Wraps a config entry so the server's value is used by everyone during play.
    /// Once the server has sent a value, that value is used; otherwise the local one.
    /// </summary>
    public class Synced<T> : ISynced
    {
        public event Action Changed;

        public readonly ConfigEntry<T> Entry;

        T serverValue;

        bool hasServerValue;

        public Synced(ConfigEntry<T> entry)
        {
            Entry = entry;
            // This fires Changed even while a server value hides the local one, so listeners may
            // re-read an unchanged Value. When this game is the server, it also pushes the change
            // to the players.
            entry.SettingChanged += delegate
            {
                RaiseChanged();
                ConfigSync.OnLocalChanged();
            };
            ConfigSync.Register(this);
        }

        public T Value
        {
            // On the server hasServerValue stays false, because only clients register the config
            // channel, so the server always uses its own file.
            get { return hasServerValue ? serverValue : Entry.Value; }
        }

        public string Key
        {
            // For example "2 - Circling/RetreatDistance". The receiver matches settings by this
            // text, so renaming a section or key stops that setting from syncing with other
            // versions.
            get { return Entry.Definition.Section + "/" + Entry.Definition.Key; }
        }

        public string Serialize()
        {
            // This is always the local file value, never a received one.
            return TomlTypeConverter.ConvertToString(Entry.Value, typeof(T));
        }

        public void ApplyServer(string text)
        {
            // If the conversion throws, hasServerValue and the previous server value are left as
            // they were.
            serverValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            hasServerValue = true;
            RaiseChanged();
        }

        public void ClearServer()
        {
            // No event fires when nothing was overridden, so leaving a world without server values
            // doesn't make listeners re-read.
            if (!hasServerValue)
                return;
            hasServerValue = false;
            RaiseChanged();
        }

        void RaiseChanged()
        {
            if (Changed != null)
                Changed();
        }
    }

    /// <summary>
    /// Sends the server's config to the players' game when they join and whenever it
    /// changes on the server, and keeps it until they leave, so everyone runs the same
    /// settings. The players' own values in their config file are left untouched.
    /// </summary>
    static class ConfigSync
    {
        const string HelloRpc = "BetterEnemyAI_Hello"; // on the server: "I have the mod"
        const string ConfigRpc = "BetterEnemyAI_Config"; // on the client: use this
        const float HelloTimeout = 20f;

        static readonly List<ISynced> settings = new List<ISynced>();

        /// <summary>
        /// Uids of peers that answered with Hello. Cleared when ZNet is destroyed.
        /// </summary>
        static readonly HashSet<long> peersWithMod = new HashSet<long>();

        internal static void Register(ISynced setting)
        {
            // Settings are sent in registration order, but the receiver looks them up by Key, so
            // the order doesn't matter.
            settings.Add(setting);
        }

        static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }


        /// <summary>The server's setting changed: update everyone right away.</summary>
        internal static void OnLocalChanged()
        {
            if (!IsServer)
                return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc != null)
                    Send(peer);
            }
        }

        /// <summary>Sends one player the server's values.</summary>
        static void Send(ZNetPeer peer)
        {
            var pkg = new ZPackage();
            // Layout: the version, the count, then Key and value strings in pairs. OnConfig reads
            // them in exactly this order.
            pkg.Write(Plugin.Version); // the mod version first, to warn someone whose version doesn't match
            pkg.Write(settings.Count);
            foreach (var setting in settings)
            {
                pkg.Write(setting.Key);
                pkg.Write(setting.Serialize());
            }
            peer.m_rpc.Invoke(ConfigRpc, pkg);
        }

        // Receiving on the player's side: switch to the server's values.

        static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            var serverVersion = pkg.ReadString();
            int n = pkg.ReadInt();
            var received = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                // If a key repeats, the last value is kept.
                received[key] = pkg.ReadString();
            }

            foreach (var setting in settings)
            {
                string text;
                if (!received.TryGetValue(setting.Key, out text))
                    continue; // a different mod version without this setting: the local value stays
                // A value that fails to convert is logged and skipped, and the remaining settings
                // are still applied.
                try
                {
                    setting.ApplyServer(text);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not apply server value for " + setting.Key + ": " + e.Message);
                }
            }

            Plugin.Log.LogInfo("Using the server's BetterEnemyAI settings.");

            // The values are applied even when the versions differ; the mismatch only produces a
            // warning.
            if (serverVersion != Plugin.Version)
            {
                Warn("BetterEnemyAI version mismatch: server has " + serverVersion + ", you have " + Plugin.Version + ".");
            }

            // This is sent after applying and only clients run it, so it is what CheckHello waits
            // for on the server.
            rpc.Invoke(HelloRpc, Plugin.Version); // let the server know you have the mod, and which version
        }

        static void OnHello(ZRpc rpc, string clientVersion)
        {
            var peer = FindPeer(rpc);
            if (peer == null)
                return;
            peersWithMod.Add(peer.m_uid);
            if (clientVersion != Plugin.Version)
            {
                Warn(peer.m_playerName + " has BetterEnemyAI " + clientVersion + ", the server has " + Plugin.Version + ".");
            }
        }

        static IEnumerator CheckHello(ZNetPeer peer)
        {
            yield return new WaitForSeconds(HelloTimeout);
            // This runs after the wait, by which time the world may be gone or the player may have
            // left. Both cases end without a warning.
            if (ZNet.instance != null && ZNet.instance.GetPeers().Contains(peer) && !peersWithMod.Contains(peer.m_uid))
            {
                Warn(peer.m_playerName + " doesn't have BetterEnemyAI installed. Enemies near them will behave like vanilla.");
            }
        }

        internal static ZNetPeer FindPeer(ZRpc rpc)
        {
            // Needs ZNet.instance. Returns null when the connection belongs to no listed peer.
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (ReferenceEquals(peer.m_rpc, rpc))
                    return peer;
            }
            return null;
        }

        static void Warn(string message)
        {
            Plugin.Log.LogWarning(message);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
            }
        }

        // Patches: register the connections and hook into joining/leaving.

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        static class NewConnectionPatch
        {
            // Every connection gets the channel of its side: the server listens for it to
            // say "I have the mod", the client for the server's values.
            static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                // The server never registers the config channel, so it never takes server values.
                // A client never handles Hello.
                if (__instance.IsServer())
                    __0.m_rpc.Register<string>(HelloRpc, OnHello);
                else
                    __0.m_rpc.Register<ZPackage>(ConfigRpc, OnConfig);
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        static class PeerInfoPatch
        {
            // When players join the world: send them the current values and check that
            // they have the mod (after a while in case they don't).
            static void Postfix(ZNet __instance, ZRpc __0)
            {
                if (!__instance.IsServer())
                    return;
                var peer = FindPeer(__0);
                // An unknown connection gets neither the values nor the Hello check.
                if (peer == null)
                    return;
                Send(peer);
                // Waits HelloTimeout (20 s) for the reply before warning.
                Plugin.Instance.StartCoroutine(CheckHello(peer));
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        static class LeavePatch
        {
            // Players go back to their own values when they leave a world.
            static void Postfix()
            {
                // On the server nothing was overridden, so this changes nothing there.
                foreach (var setting in settings)
                    setting.ClearServer(); // back to the player's own values
                peersWithMod.Clear();
            }
        }
    }
}
