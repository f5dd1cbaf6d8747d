/*
 * Gives the backend port and address. YggIP looks up a fixed host name and uses its first IPv4
 * address, and falls back to a fixed IP when the lookup throws or finds no IPv4 address.
 */
using System;
using System.Net.Sockets;
using ZalvaNor.Util;

namespace ZalvaNor.YggBifrost.Networking
{
	public static class YggSettings
	{
		private static string _backendUrl = "backend.example";
		private static string _fallbackIP = "203.0.113.10";
		public static ushort YggPort = 49_234;

		/// <summary>
		/// Every read of this property runs a new DNS lookup.
		/// </summary>
		public static string YggIP => DetermineYggIP();

		private static string DetermineYggIP()
		{
			var result = _fallbackIP;
			try
			{
				var hosts = System.Net.Dns.GetHostEntry(_backendUrl);
				foreach (var host in hosts.AddressList)
				{
					// IPv6 addresses are skipped, and the first IPv4 address found is used.
					if (host.AddressFamily == AddressFamily.InterNetwork)
					{
						result = host.ToString();
						Log.LogInfo($"[YggSettings] Resolved IP for {_backendUrl} via DNS it is: {result}");
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Log.LogWarning($"[YggSettings] Could not determine backend IP from url {_backendUrl}. Using fallback IP {_fallbackIP} instead."+
					$"The problem was: {ex}");
			}
			
			Log.LogInfo($"[YggSettings] The IP for yggdrasil is {result}");
			return result;
		}
	}
}
