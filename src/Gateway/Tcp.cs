/*
 * Sends one request over TCP to a "host:port" address and returns the peer's single reply as a
 * string. Failures come back as the markers "ERROR_CONNECTION" or "ERROR_READ" instead of
 * exceptions. Send blocks and can carry base64-encoded binary, and its address may end in
 * "|timeout". SendAsync sends text only and passes its result to a callback, tagged with the
 * caller's op. Both log the address, the payload and the result to the console.
 */
using Melsalio;
using System;
using System.Net.Sockets;

namespace Gateway {
    public static class Tcp {

        public static string Send(string url, string args, bool  base64) {
            Console.WriteLine(url);
            Console.WriteLine(args);
            // Each call has its own buffer. It caps a request and a reply at 5000 bytes, and a
            // reply is read with a single Read.
            byte[] bytes = new byte[5000];
            TcpClient tcp = null;
            NetworkStream stream = null;

            string response = "";
            try {
                int timeout = 0;
                // A suffix sets the read timeout in milliseconds. For example, "host:9100|2000"
                // becomes url "host:9100" with timeout 2000.
                string[] parts = url.Split('|');
                if (parts.Length > 1) {
                    url = parts[0];
                    timeout = int.Parse(parts[1]);
                }

                // A missing colon or a port that isn't a number throws below, and the outer catch
                // turns that into "ERROR_READ".
                parts = url.Split(':');

                tcp = new TcpClient();
                // Waits at most 3000 ms for the connection. Connected is checked next: a timeout
                // or a refused connection leaves it false.
                try { tcp.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000); } catch (Exception refused) when (refused is SocketException || refused is AggregateException) { }
                if (!tcp.Connected) {
                    response = "ERROR_CONNECTION";
                } else {
                    // With no suffix, or a timeout of 0, the client's default ReceiveTimeout is
                    // kept.
                    if (timeout > 0) {
                        tcp.ReceiveTimeout = timeout;
                    }

                    stream = tcp.GetStream();

                    // Tipo binario
                    if(base64) {
                        // Binary payloads are written straight from the decoded array. Invalid
                        // base64 ends in "ERROR_READ".
                        byte[] array = Convert.FromBase64String(args);
                        stream.Write(array, 0, array.Length);
                    } else {
                        // Throws if args encodes to more than the buffer holds, which gives
                        // "ERROR_READ".
                        int bytesCount = System.Text.Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
                        stream.Write(bytes, 0, bytesCount);
                    }

                    stream.Flush();

                    // Returns 0 if the peer closed without sending, so the response is empty.
                    int read = stream.Read(bytes, 0, bytes.Length);
                    if(base64){
                        response = Convert.ToBase64String(bytes, 0, read);
                    } else {
                        response = System.Text.Encoding.ASCII.GetString(bytes, 0, read);
                    }
                }
            } catch (Exception e) {
                Console.WriteLine(e.StackTrace);
                response = "ERROR_READ";
            } finally {
                // Runs on every path, closing the stream before its client.
                if (stream != null)
                    stream.Close();
                if (tcp != null)
                    tcp.Close();
            }
            Console.WriteLine(response);
            return response;
        }

        /// <summary>
        /// Because the method returns void, the callback is the only way to get the result. It is
        /// called once on every path, after the finally block.
        /// </summary>
        public async static void SendAsync(string url, string args, Melsalio.Callback callback, string op) {
            Console.WriteLine(url);
            Console.WriteLine(args);
            byte[] bytes = new byte[5000];
            TcpClient tcp = null;
            NetworkStream stream = null;

            string response = "";
            try {
                // There is no "|timeout" handling here, so such a suffix makes the port fail to
                // parse.
                string[] parts = url.Split(':');

                tcp = new TcpClient();
                try { tcp.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000); } catch (Exception refused) when (refused is SocketException || refused is AggregateException) { }
                if (!tcp.Connected) {
                    response = "ERROR_CONNECTION";
                } else {
                    stream = tcp.GetStream();

                    // Tipo de texto
                    int bytesCount = System.Text.Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
                    stream.Write(bytes, 0, bytesCount);

                    stream.Flush();

                    int read = await stream.ReadAsync(bytes, 0, bytes.Length);
                    response = System.Text.Encoding.ASCII.GetString(bytes, 0, read);
                }
            } catch (Exception e) {
                Console.WriteLine(e.StackTrace);
                response = "ERROR_READ";
            } finally {
                if (stream != null)
                    stream.Close();
                if (tcp != null)
                    tcp.Close();
            }

            Console.WriteLine(response);
            callback.Callback(op, response);
        }
    }
}
