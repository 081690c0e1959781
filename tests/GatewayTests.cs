/*
 * Tests Gateway's Tcp and Exadigm senders, its log, and its Clover and Datacap entries with
 * nothing outside the process. Each Terminal call starts a loopback listener on a free port. That
 * listener serves exactly one connection on its own thread and answers with "ACK:" plus the bytes
 * it read, so every Send needs a fresh Terminal. ClosedPort gives an address where nothing
 * listens. Async sends and Clover are checked through a Recorder passed in as the callback, whose
 * Next gives the function name and arguments of a call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Kiosko.Tests
{
    public class GatewayTests
    {
        // A terminal on 127.0.0.1 that answers one request with "ACK:" and what it received.
        private static string Terminal()
        {
            // Port 0 lets the system pick a free port, which is read back when the address is
            // returned. This way terminals never collide, even the 64 open at once below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Start has already run, so a client that connects before this thread reaches
            // AcceptTcpClient is queued rather than refused.
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // One Read of up to 5000 bytes, which is enough for the 4000-character
                    // requests below.
                    byte[] data = new byte[5000];
                    int read = client.GetStream().Read(data, 0, data.Length);
                    byte[] reply = Encoding.ASCII.GetBytes("ACK:").Concat(data.Take(read)).ToArray();
                    client.GetStream().Write(reply, 0, reply.Length);
                }
                listener.Stop();
            }).Start();
            return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Binds a free port and releases it at once, so a connection there is refused, which Send
        /// reports as ERROR_CONNECTION.
        /// </summary>
        private static string ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        private static string Send(string gateway, string url, string args)
        {
            return gateway == "tcp" ? Gateway.Tcp.Send(url, args, false) : Gateway.Exadigm.Send(url, args);
        }

        [Theory]
        [InlineData("exadigm")]
        [InlineData("tcp")]
        public void SendReturnsTheReplyOrAnError(string gateway)
        {
            Assert.Equal("ACK:PING", Send(gateway, Terminal(), "PING"));
            // An address followed by "|" and a number still reaches the same terminal and gets the
            // same reply.
            Assert.Equal("ACK:PING", Send(gateway, Terminal() + "|2000", "PING"));
            Assert.Equal("ERROR_CONNECTION", Send(gateway, ClosedPort(), "PING"));
            // With no port after the address, the result is ERROR_READ rather than
            // ERROR_CONNECTION.
            Assert.Equal("ERROR_READ", Send(gateway, "127.0.0.1", "PING"));

            // Calls that overlap each get their own reply.
            string[] requests = Enumerable.Range(0, 64).Select(i => new string((char)('0' + i), 4000)).ToArray();
            string[] replies = new string[requests.Length];
            // Each thread starts its own terminal and writes only its own slot; the joins finish
            // every write before the check.
            Thread[] calls = Enumerable.Range(0, requests.Length).Select(i => new Thread(() => replies[i] = Send(gateway, Terminal(), requests[i]))).ToArray();
            foreach (Thread call in calls) call.Start();
            foreach (Thread call in calls) call.Join();
            Assert.Equal(requests.Select(r => "ACK:" + r), replies);
        }

        [Fact]
        public void TcpBase64GoesThroughBothWays()
        {
            byte[] request = { 0x02, 0x00, 0xFF, 0x03 };
            string reply = Gateway.Tcp.Send(Terminal(), Convert.ToBase64String(request), true);
            // 0x00 and 0xFF are not text, so an exact match shows that with base64 set, both
            // request and reply travel as raw bytes. The reply decodes to "ACK:" followed by the
            // four bytes sent.
            Assert.Equal(Encoding.ASCII.GetBytes("ACK:").Concat(request), Convert.FromBase64String(reply));
        }

        [Fact]
        public void SendAsyncReportsTheReplyThroughTheCallback()
        {
            Recorder page = new Recorder();
            Gateway.Exadigm.SendAsync(Terminal(), "PING", page);
            Tuple<string, object[]> call = page.Next();
            // Exadigm's async reply always goes to gw_exadigm, while Tcp's goes to the op it is
            // given.
            Assert.Equal("gw_exadigm", call.Item1);
            Assert.Equal(new object[] { "ACK:PING" }, call.Item2);

            Gateway.Tcp.SendAsync(Terminal(), "PONG", page, "on_reply");
            call = page.Next();
            Assert.Equal("on_reply", call.Item1);
            Assert.Equal(new object[] { "ACK:PONG" }, call.Item2);
        }

        [Fact]
        public void LogWritesOneLineADay()
        {
            // A fresh folder under temp, so today's log file holds only this one entry; the whole
            // folder is deleted at the end.
            Gateway.Log.root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Gateway.Log.log("sale\tapproved" + Environment.NewLine + "ref 12");
            string file = Path.Combine(Gateway.Log.root, "logs", "gw." + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string line = File.ReadAllLines(file).Single();
            // The tab and the line break are stripped, so one entry stays one line. "sale", a tab,
            // "approved", a newline and "ref 12" become "saleapprovedref 12" after the stamp of
            // two-digit fields.
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d saleapprovedref 12$", line);
            Directory.Delete(Gateway.Log.root, true);
        }

        [Fact]
        public void CloverReportsOnlyWhenNothingIsSent()
        {
            Recorder page = new Recorder();
            // callback is static, so this replaces whatever the window set.
            Gateway.Clover.callback = page;
            // With no connection yet, DISCONNECT and STATUS each answer the page at once with an
            // empty string.
            Gateway.Clover.Send("DISCONNECT", "");
            Tuple<string, object[]> call = page.Next();
            Assert.Equal("gw_clover", call.Item1);
            Assert.Equal(new object[] { "" }, call.Item2);
            Gateway.Clover.Send("STATUS", "");
            Assert.Equal("gw_clover", page.Next().Item1);

            // Once connected, neither CONNECT nor STATUS has left a call for the page by the time
            // Send returns.
            Gateway.Clover.Send("CONNECT", "");
            Gateway.Clover.Send("STATUS", "");
            Assert.Equal(0, page.Calls.Count);
            // Clover's state is static and shared with later tests, so the connection is dropped
            // again.
            Gateway.Clover.Send("DISCONNECT", "");
        }

        [Fact]
        public void DatacapAnswersNothingWithoutCom()
        {
            // Without COM there is no DSIEMVX object, and Send answers with an empty string.
            Assert.Equal("", Gateway.Datacap.Send("GetDevicesInfo", ""));
        }
    }
}
