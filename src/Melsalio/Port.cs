/*
 * Collects the COM names from serial registry entries whose name contains usbser or
 * prolificserial, joined with '|', returning an empty string when none match and null when the
 * registry key is absent.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;

namespace Melsalio
{
	public class Port
	{
		// Regresa los puertos USB de serie existentes.
		public static string List()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
			{
				if (key == null) return null;
				string list = "";
				foreach (string name in key.GetValueNames())
				{
					if (!name.ToLower().Contains("usbser") && !name.ToLower().Contains("prolificserial")) continue;
					string port = Convert.ToString(key.GetValue(name)).ToUpper();
					if (port.StartsWith("COM"))
					{
						if (list.Length > 0) list += "|";
						list += port;
					}
				}
				return list;
			}
		}
	}
}
