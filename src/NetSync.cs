using System;
using System.Globalization;
using BepInEx.Configuration;
using LethalNetworkAPI;
using LethalNetworkAPI.Utils;
using Unity.Netcode;
using UnityEngine;

namespace EnhancedCoilhead
{
    // Keeps clients in step with the machine that hosts the game.
    //
    // Two things are shared, so a lobby does not have to copy config files:
    // the host's current values (sent whenever a client connects and whenever
    // the host changes a value), and the noises each client reports back.
    // The host's game always decides.
    internal static class NetSync
    {
        /// <summary>
        /// Payloads are strings, so the snapshot and noise messages carry their own text format.
        /// </summary>
        private static LNetworkMessage<string> _config;   // host: current values
        private static LNetworkMessage<string> _request;  // client: please send
        private static LNetworkMessage<string> _noise;    // client: I heard this

        public static void Init(ConfigFile config)
        {
            _config = LNetworkMessage<string>.Create("EnhancedCoilhead.Config", null, OnConfigFromServer);
            _request = LNetworkMessage<string>.Create("EnhancedCoilhead.ConfigRequest", OnConfigRequest, null);
            _noise = LNetworkMessage<string>.Create("EnhancedCoilhead.Noise", OnNoiseFromClient, null);

            config.SettingChanged += OnSettingChanged;
            LNetworkUtils.OnNetworkStart += OnNetworkStart;
        }

        /// <summary>
        /// Clearing first ensures a client joining a new host never keeps the previous host's
        /// values.
        /// </summary>
        private static void OnNetworkStart(bool isServer)
        {
            // Every session starts from local values; a client then asks the
            // host for its own.
            Tuning.ClearOverrides();

            if (isServer)
            {
                Plugin.Log.LogInfo("[sync] hosting: clients will receive this machine's config");
                return;
            }

            try
            {
                // The version is sent so the host can log a mismatch; values are still sent when
                // versions differ.
                _request.SendServer(PluginInfo.VERSION);
                Plugin.Log.LogInfo("[sync] connected: requested host config");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[sync] could not request host config: " + ex.Message);
            }
        }

        // Called from the patch on the game's disconnect.
        internal static void OnLocalDisconnect()
        {
            if (Tuning.ClearOverrides())
                Plugin.Log.LogInfo("[sync] left lobby: cleared host config, back to local values");
        }

        private static void OnConfigRequest(string clientVersion, ulong sender)
        {
            if (clientVersion != PluginInfo.VERSION)
            {
                Plugin.Log.LogWarning(
                    $"[sync] client {sender} runs {PluginInfo.NAME} {clientVersion}, host runs {PluginInfo.VERSION}");
            }

            try
            {
                _config.SendClient(Tuning.Snapshot(), sender);
                Plugin.Log.LogInfo($"[sync] sent config to client {sender}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[sync] could not send config to client {sender}: {ex.Message}");
            }
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only the host pushes, and only entries that are synced.
            if (!IsHostOnline())
                return;
            if (e?.ChangedSetting == null || !Tuning.IsSynced(e.ChangedSetting))
                return;

            try
            {
                _config.SendClients(Tuning.Snapshot());
                Plugin.Log.LogInfo($"[sync] {e.ChangedSetting.Definition.Section}.{e.ChangedSetting.Definition.Key} changed: pushed config to all clients");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[sync] could not push config: " + ex.Message);
            }
        }

        private static void OnConfigFromServer(string snapshot)
        {
            // The host keeps its own values.
            if (LNetworkUtils.IsConnected && LNetworkUtils.IsHostOrServer)
                return;

            int n = Tuning.ApplySnapshot(snapshot);
            Plugin.Log.LogInfo($"[sync] applied host config ({n} values)");
        }

        private static bool IsHostOnline()
        {
            return LNetworkUtils.IsConnected && LNetworkUtils.IsHostOrServer;
        }

        // --- noise relay ---------------------------------------------------

        public const int VoiceNoiseId = 75;   // sound of a player speaking
        public const int DropNoiseId = 941;   // an item hitting the ground

        private static bool IsRelayable(int noiseID)
        {
            return noiseID == VoiceNoiseId || noiseID == DropNoiseId;
        }

        // Which noises are worth relaying. Filtering here saves bandwidth; the
        // host applies its own thresholds again on arrival.
        public static bool ShouldRelay(int noiseID, float loudness)
        {
            if (!IsRelayable(noiseID) || !Tuning.NoiseHearing.Value)
                return false;
            float min = noiseID == VoiceNoiseId
                ? Tuning.MinVoiceLoudness.Value
                : Tuning.MinNoiseLoudness.Value;
            return loudness >= min;
        }

        public static void RelayNoise(SpringManAI coil, Vector3 pos, float loudness, int noiseID)
        {
            if (!LNetworkUtils.IsConnected || LNetworkUtils.IsHostOrServer)
                return;

            var inv = CultureInfo.InvariantCulture;
            // Invariant culture and the round-trip format keep floats exact and independent of
            // locale; fields are pipe separated in a fixed order that OnNoiseFromClient expects.
            string data = string.Join("|", new string[]
            {
                coil.NetworkObjectId.ToString(inv),
                pos.x.ToString("R", inv),
                pos.y.ToString("R", inv),
                pos.z.ToString("R", inv),
                loudness.ToString("R", inv),
                noiseID.ToString(inv),
            });

            try
            {
                _noise.SendServer(data);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[sync] could not relay noise {noiseID}: {ex.Message}");
            }
        }

        private static void OnNoiseFromClient(string data, ulong sender)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                string[] parts = data.Split('|');
                ulong id = ulong.Parse(parts[0], inv);
                var pos = new Vector3(
                    float.Parse(parts[1], inv),
                    float.Parse(parts[2], inv),
                    float.Parse(parts[3], inv));
                float loudness = float.Parse(parts[4], inv);
                // Messages without an id count as voice.
                int noiseID = parts.Length >= 6 ? int.Parse(parts[5], inv) : VoiceNoiseId;
                // The host re-checks the id so a client cannot push other noise kinds.
                if (!IsRelayable(noiseID))
                    return;

                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                    return;
                // The id is a network object id; anything that is not a spawned coil is dropped.
                if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
                    return;
                var coil = obj.GetComponent<SpringManAI>();
                if (coil == null)
                    return;

                CoilBrain.Get(coil).Hear(coil, pos, loudness, noiseID, viaClient: true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[sync] bad noise message from client {sender}: {ex.Message}");
            }
        }
    }
}
