using System;

namespace Melsalio
{
	// RING
	// DATE=0812
	// TIME=1055
	// NMBR=...
	// NAME=...

	public static class Modem
	{
		/// <summary>
		/// Set by Connect and used by Received on the serial port's event thread, so Connect must
		/// run before any data can arrive.
		/// </summary>
		private static Callback callback;
		private static System.IO.Ports.SerialPort modem;

		/// <summary>
		/// Returns the first COM name found under any instance of this USB device id in the
		/// registry that is among the present ports, or null when there is none.
		/// </summary>
		private static string Port(string vidpid, string[] ports)
		{
			using (Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\" + vidpid))
			{
				if (r == null) return null;
				foreach (string key in r.GetSubKeyNames ())
				{
					using (Microsoft.Win32.RegistryKey s = r.OpenSubKey(key + "\\Device Parameters"))
					if (s != null)
					{
						string port = Convert.ToString(s.GetValue("PortName"));
						if (port.StartsWith("COM") && Array.IndexOf(ports, port) != -1) return port;
					}
				}
			}
			return null;
		}

		private static string Port()
		{
			// Softtek conectado en USB: VID_0572&PID_1349
			// Softtek USB-Nano-Mini:    VID_0572&PID_1329
			// Hayes conectado en USB:   VID_047E&PID_2892
			string[] ports = System.IO.Ports.SerialPort.GetPortNames();
			if (ports == null || ports.Length == 0) return null;
			// Ids are tried in this order and a registry entry only counts if the port is also
			// currently present, so an unplugged modem's stale entry is skipped.
			foreach (string vidpid in new string[] { "VID_0572&PID_1349", "VID_0572&PID_1329", "VID_047E&PID_2892" })
			{
				string port = Port(vidpid, ports);
				if (port != null) return port;
			}
			return null;
		}
		
		/// <summary>
		/// Pass "AUTO" to detect the port; a null port throws on Equals. Returns false if no port
		/// is found, it cannot open, or the modem never answers OK; then no port is held.
		/// </summary>
		public static bool Connect(Callback callback, string port)
		{
			Modem.callback = callback;
			if (port.Equals("AUTO")) {
				port = Port();
			}
			if (port == null) return false;
			// Closes any previous connection so only one port is held at a time.
			Disconnect ();
			// Abre el puerto.
			try 
			{ 
				modem = new System.IO.Ports.SerialPort(port, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One); 
				modem.Open (); 
			} 
			catch (Exception) { return false; }

			// Prueba.
			string rsp = null;
			// Up to three "AT" probes give the modem time to answer OK after opening.
			for (int t = 0; t < 3; t++)
			{
				rsp = Call ("AT");
				if (rsp != null && rsp.Equals ("OK")) break;
			}
			if (rsp == null || !rsp.Equals ("OK")) { Disconnect (); return false; }

			// Activa el ID.
			foreach (string cmd in new string[] { "AT#CID=1", "AT+VCID=1", "AT#CC1", "AT*ID1", "AT%CCID=1", "AT#CLS=8#CID=1" })
			{
				rsp = Call (cmd);
				if (rsp != null && rsp.Equals ("OK")) break;
			}
			if (rsp == null || !rsp.Equals ("OK")) { Disconnect (); return false; }

			// Notifica mensajes del modem.
			modem.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler (Received);
			return true;
		}

		public static void Disconnect()
		{
			try 
			{
				if (modem != null)
				{
					if (modem.IsOpen)
					{
						modem.DiscardOutBuffer ();
						modem.DiscardInBuffer ();
						modem.Close ();
						modem = null;
					}
				}
			} 
			catch (Exception) {}
		}

		/// <summary>
		/// Each char is converted to one byte; Convert.ToByte throws above 255, and then 0 is
		/// returned. Both buffers are discarded first so the next read only sees the reply to this
		/// command.
		/// </summary>
		private static int Send(string data)
		{
			try
			{
				modem.DiscardOutBuffer ();
				modem.DiscardInBuffer ();
				data += "\r";
				char[] chars = data.ToCharArray ();
				byte[] bytes = new byte[data.Length];
				for (int i = 0; i < chars.Length; i++) bytes [i] = Convert.ToByte (chars [i]);
				modem.Write (bytes, 0, data.Length);
				return data.Length;
			}
			catch(Exception) {}
			return 0;
		}

		/// <summary>
		/// Reads up to ten lines with a 50 ms timeout each and keeps the last non-blank one, so an
		/// echoed command followed by "OK" yields "OK". The first timeout ends the loop.
		/// </summary>
		private static string Call(string data)
		{
			if (Send (data) == 0) return null;
			string rsp = null;
			// Wait for response.
			modem.ReadTimeout = 50;
			for (int tries = 0; tries < 10; tries++)
			{
				string buffer = null;
				try { buffer = modem.ReadLine(); }
				catch (Exception) { break; }
				if (buffer != null) buffer = buffer.Trim ();
				if (buffer.Length > 0) rsp = buffer;
			}
			return rsp;
		}

		/// <summary>
		/// Keeps only DATE, TIME, NMBR and NAME lines and joins them, e.g.
		/// "DATE=0812|TIME=1055|NMBR=…". Chunks starting with RING are dropped, and so are values
		/// containing '='.
		/// </summary>
		private static void Received(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
			string rsp = modem.ReadExisting ();
			if (rsp == null) return;
			if (rsp.StartsWith ("RING")) return;
			string[] lines = rsp.Split ("\n".ToCharArray ());
			string[] keys = { "DATE", "TIME", "NMBR", "NAME" };
			rsp = "";
			foreach (string line in lines)
			{
				string[] array = line.Split ("=".ToCharArray ());
				if (array.Length != 2) continue;
				array [0] = array [0].Trim ();
				if (Array.IndexOf (keys, array [0]) == -1) continue;
				if (rsp.Length > 0) rsp += "|";
				rsp += array [0] + "=" + array [1].Trim ();
			}
			if (rsp.Length == 0) return;
			callback.Callback ("modem_event", rsp);
		}
	}
}
