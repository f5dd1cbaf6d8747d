/*
 * Reads the settings file once, at construction, from the current working directory into a game
 * server list, a network power IP, a list of ports and a host flag. A missing or unreadable file
 * is logged as an error and leaves empty values with IsHost false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{
    public class BifrostNetworkSettings
    {
        public static readonly string SETTINGS_FILE_NAME = "settings.ini";
        private const string GAME_SERVERS_PREFIX = "GameServers";
        private const string NETWORK_POWER_IP_PREFIX = "NetworkPowerIP";
        private const string NETWORK_POWER_PORTS_PREFIX = "NetworkPowerPorts";
        private const string SEPARATOR = ",";
        private const string COMMENT = "//";

        private const string SERVER_HOST_PREFIX = "HostMode";

        public List<string> GameServers { get; }
        public string NetworkPowerIP { get; }
        public List<string> NetworkPowerPorts { get; }
        public bool IsHost { get; }

        /// <summary>
        /// Returns the first configured server, or an empty string when none is configured.
        /// </summary>
        public string GetGameServer()
        {
            if (GameServers.Count <= 0)
            {
                return "";
            }
            return GameServers[0];
        }

        public BifrostNetworkSettings()
        {
            GameServers = new List<string>();
            NetworkPowerIP = "";
            NetworkPowerPorts = new List<string>();

            if (!File.Exists(SETTINGS_FILE_NAME))
            {
                Log.LogError($"[BifrostNetworkSettings] [{SETTINGS_FILE_NAME}] file not found!");
                return;
            }

            List<string> lines;
            try
            {
                lines = File.ReadAllLines(SETTINGS_FILE_NAME).ToList();
            }
            catch (Exception e)
            {
                Log.LogError($"[BifrostNetworkSettings] Error while reading from the settings file! {e}");
                return;
            }

            // Only lines with "//" in the first column are dropped, and this happens before
            // whitespace is stripped.
            lines.RemoveAll(s => s.StartsWith(COMMENT));

            for (int i = 0; i < lines.Count; i++)
            {
                // Example: "GameServers = srv1, srv2" becomes "GameServerssrv1,srv2". Removing the
                // key then leaves "srv1,srv2", which splits into two entries. Values therefore
                // cannot keep spaces, tabs or '='.
                lines[i] = lines[i].Replace(" ", string.Empty).Replace("\t", string.Empty).Replace("=", string.Empty);
            }

            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;

                if (line.StartsWith(GAME_SERVERS_PREFIX))
                {
                    // Replace removes the key text wherever it occurs in the line, not just at its
                    // start.
                    var servers = line.Replace(GAME_SERVERS_PREFIX, string.Empty);
                    if (!string.IsNullOrEmpty(servers))
                    {
                        // A later GameServers line replaces the earlier list instead of extending
                        // it.
                        GameServers = servers.Split(SEPARATOR.ToCharArray()).ToList();
                    }
                }
                else if (line.StartsWith(NETWORK_POWER_IP_PREFIX))
                {
                    var ip = line.Replace(NETWORK_POWER_IP_PREFIX, string.Empty);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        NetworkPowerIP = ip;
                    }
                }
                else if (line.StartsWith(NETWORK_POWER_PORTS_PREFIX))
                {
                    var ports = line.Replace(NETWORK_POWER_PORTS_PREFIX, string.Empty);
                    if (!string.IsNullOrEmpty(ports))
                    {
                        NetworkPowerPorts = ports.Split(SEPARATOR.ToCharArray()).ToList();
                    }
                }
                else if (line.StartsWith(SERVER_HOST_PREFIX))
                {
                    // Any line starting with HostMode sets the flag, whatever value follows the
                    // key.
                    IsHost = true;
                }
            }

            return;
        }

    }
}
