using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Melsalio
{
	public class Network
	{
		// Returns the list of available network interfaces.
		public static JArray List()
		{
			// Looks for an up Ethernet or Wireless address with gateway in its route.
			JArray list = new JArray();
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Verifica que la tarjeta esté activa.
				if (ni.OperationalStatus != OperationalStatus.Up) continue;
				// Verifica que sea de tipo Ethernet o Wireless.
				if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && 
				    ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
				// Vacía la información de red.
				JObject json = new JObject();
				IPInterfaceProperties ip = ni.GetIPProperties();
				// Selecciona la primer dirección IPv4.
				foreach (UnicastIPAddressInformation ua in ip.UnicastAddresses) 
				{
					if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					json.Add("ip", ua.Address.ToString());
					json.Add("mask", ua.IPv4Mask.ToString());
					json.Add("pattern", pattern(ua.Address.ToString(), ua.IPv4Mask.ToString()));
					break;
				}
				// Selecciona la primer ruta IPv4.
				foreach (GatewayIPAddressInformation gi in ip.GatewayAddresses)
				{
					if (gi.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					json.Add("gateway", gi.Address.ToString());
					break;
				}
				// Selecciona los primeros dos DNS primer IPv4.
				foreach (System.Net.IPAddress dns in ip.DnsAddresses)
				{
					if (dns.AddressFamily != AddressFamily.InterNetwork) continue;
					// Takes the first two IPv4 DNS servers, filling dns1 and then dns2.
					if (json.GetValue("dns1") == null)
					{
						json.Add("dns1", dns.ToString());
					}
					else
					{
						json.Add("dns2", dns.ToString());
						break;
					}
				}
				// Agrega el contenido de la interface.
				list.Add (json);
			}
			return list;
		}

		private static string pattern(string ip, string mask)
		{
			string[] a = ip.Split(new char[] { '.' });
			string[] n = mask.Split(new char[] { '.' });
			for (int i = 0; i < n.Length; i++)
			{
				n[i] = n[i].Equals("0") ? "x" : a.Length < (i - 1) ? "?" : a[i];
			}
			return String.Join(".", n);
		}
	}
}
