/*
 * Tests printing through CUPS by playing the printer: a loopback TCP listener on Port receives
 * whatever the queue sends. Received starts listening, runs the print call, accepts one connection
 * and reads it to the end. The tests check that List names the queue, that plain text arrives as
 * PostScript, that raw data arrives byte for byte, and that printing to an unknown queue returns
 * false.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Melsalio;
using Xunit;

namespace Kiosko.Tests
{
    // Printing through CUPS: .ci/run makes the queue "kiosko", whose device is a socket on Port.
    public class PrinterTests
    {
        private const string Queue = "kiosko";
        private const int Port = 9109;

        // Runs print, and returns what the printer received on its socket.
        private static string Received(Func<bool> print)
        {
            // The listener is started before print runs, so the connection the queue makes on Port
            // has a socket waiting for it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            try
            {
                Assert.True(print());
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                // The wait is bounded at 30 seconds, so a job that never arrives fails the test
                // instead of hanging it.
                Assert.True(accept.Wait(30000), "the printer received no job");
                using (TcpClient client = accept.Result)
                using (MemoryStream data = new MemoryStream())
                {
                    client.ReceiveTimeout = 30000;
                    // CopyTo keeps reading until the sender closes the connection, and
                    // ReceiveTimeout bounds each read at 30 seconds.
                    client.GetStream().CopyTo(data);
                    // Each character of the raw receipt is below 128, so ASCII decoding keeps it
                    // unchanged for the exact comparison.
                    return Encoding.ASCII.GetString(data.ToArray());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ListNamesTheQueue()
        {
            // List returns the queue names in one string separated by '|'.
            Assert.Contains(Queue, Printer.List().Split('|'));
        }

        [Fact]
        public void RegularPrintArrivesAsPostScript()
        {
            string job = Received(() => Printer.Print("ticket", Queue, "reg", "Line one\nLine two"));
            Assert.StartsWith("%!PS", job);
        }

        [Fact]
        public void RawPrintArrivesByteForByte()
        {
            // The string holds control characters, including a NUL, so an exact match shows that
            // nothing was converted or dropped on the way.
            string receipt = "\x1b@RECEIPT 0001\r\nTOTAL 12.50\r\n\x1dV\x00";
            using (Kiosko window = new Kiosko("testapp"))
            {
                Assert.Equal(receipt, Received(() => window.PrinterPrint("receipt", Queue, "raw", receipt)));
            }
        }

        [Fact]
        public void RawPrintToAMissingQueueFails()
        {
            Assert.False(Printer.Print("receipt", "no-such-queue", "raw", "x"));
        }
    }
}
