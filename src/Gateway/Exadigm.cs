/*
 * Sends an ASCII request over one short-lived TCP connection to a "host:port" address and returns
 * the single reply, or ERROR_CONNECTION or ERROR_READ on failure. Send blocks and returns the
 * text, while SendAsync passes it to the callback tagged "gw_exadigm". Neither keeps state between
 * calls, and each closes its stream and client in finally.
 */
namespace Gateway {
	using System;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>
	/// Each call has its own 5000-byte buffer, which caps a request and a reply.
	/// </summary>
	public static class Exadigm {
		public static string Send(string url, string args) {
		    Console.WriteLine(url);
		    Console.WriteLine(args);
			byte[] bytes = new byte[5000];
			TcpClient tcp = null;
			NetworkStream stream = null;
			string data = "";
            
			try {
                int timeout = 0;
                // An optional "|ms" suffix sets the receive timeout, so "host:9100|2000" connects
                // to host:9100 and waits up to 2000 ms per read.
                string[] parts = url.Split('|');
                if (parts.Length > 1)
                {
                    url = parts[0];
                    timeout = int.Parse(parts[1]);
                }
                
                // A port or timeout that is not a number throws FormatException, which the inner
                // filter does not catch, so the caller gets ERROR_READ rather than
                // ERROR_CONNECTION.
                parts = url.Split(':');
				tcp = new TcpClient();
                // The connect wait is capped at 3000 ms; if it has not finished by then or was
                // refused, Connected is false and the caller gets ERROR_CONNECTION.
                try { tcp.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000); } catch (Exception refused) when (refused is SocketException || refused is AggregateException) { }

				if (!tcp.Connected) {
					data = "ERROR_CONNECTION";
				} else {
                    if (timeout > 0)
                        tcp.ReceiveTimeout = timeout;
					stream = tcp.GetStream();
					// If args encodes to more than 5000 bytes, GetBytes throws and the result is
					// ERROR_READ.
					int length = Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
					stream.Write(bytes, 0, length);
					stream.Flush();
					// Only one Read is made, so the reply is whatever arrived in it, up to 5000
					// bytes.
					int read = stream.Read(bytes, 0, bytes.Length);
					data = Encoding.ASCII.GetString(bytes, 0, read);
				}
			} catch (Exception ex) {
                Console.WriteLine(ex.StackTrace);
				data = "ERROR_READ";
			} finally {
				if (stream != null) stream.Close();
				if (tcp != null) tcp.Close();
			}

		    Console.WriteLine(data);
			return data;
		}

		public static async void SendAsync(string url, string args, Melsalio.Callback callback) {

		    Console.WriteLine(url);
		    Console.WriteLine(args);
			byte[] bytes = new byte[5000];
            TcpClient tcp = null;
			NetworkStream stream = null;
			string data = "";
            
			try {
				// The "|ms" suffix is not split off here, so such an address fails the port parse
				// and reports ERROR_READ.
				string[] parts = url.Split(':');
                tcp = new TcpClient();
                // Until ReadAsync is awaited, everything runs on the caller's thread, including
                // this wait of up to 3000 ms. On connection failure the callback runs before
                // SendAsync returns.
                try { tcp.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000); } catch (Exception refused) when (refused is SocketException || refused is AggregateException) { }

				if (!tcp.Connected) {
					data = "ERROR_CONNECTION";
				} else {
					stream = tcp.GetStream();
					int length = Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
					stream.Write(bytes, 0, length);
					stream.Flush();
					int read = await stream.ReadAsync(bytes, 0, bytes.Length);
					data = Encoding.ASCII.GetString(bytes, 0, read);
				}
			} catch (Exception ex) {
			    Console.WriteLine(ex.StackTrace);
				data = "ERROR_READ";
			} finally {
				if (stream != null) stream.Close();
				if (tcp != null) tcp.Close();
			}
            
            Console.WriteLine(data);
			// The callback also runs after errors, with the error string as its only element.
			callback.Callback("gw_exadigm", new object[] { data });
		}
	}
}
